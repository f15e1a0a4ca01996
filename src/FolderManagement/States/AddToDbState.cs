namespace Ellemex.MediaLibrary.FolderManagement.States
{
    /// <summary>
    /// A folder queued to be added; removing or superseding it before Save only sends it to the
    /// delete state.
    /// </summary>
    internal class AddToDbState : StateBase
    {
        public AddToDbState(IStateSource source) : base(source) {}

        public override void Save(MediaLibrary mediaLibrary)
        {
            Source.Save(mediaLibrary);
            Source.CurrentState = new AddedToDbState(Source);
        }

        /// <summary>
        /// Returns false as the folder was never added to the database; the delete state takes
        /// over.
        /// </summary>
        public override bool Remove()
        {
            Source.CurrentState = new DeleteState(Source);
            return false;
        }

        public override bool Supersede()
        {
            Source.CurrentState = new DeleteState(Source);
            return false;
        }
    }
}
