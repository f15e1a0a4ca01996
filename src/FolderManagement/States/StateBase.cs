namespace Ellemex.MediaLibrary.FolderManagement.States
{
    /// <summary>
    /// Base for the folder database states; each state decides what Save, Remove and Supersede do
    /// and moves its source to the next state.
    /// </summary>
    internal abstract class StateBase : IState
    {
        public abstract void Save(MediaLibrary mediaLibrary);

        public abstract bool Remove();

        public abstract bool Supersede();

        protected StateBase(IStateSource source)
        {
            Source = source;
        }

        protected IStateSource Source { get; private set; }
    }
}
