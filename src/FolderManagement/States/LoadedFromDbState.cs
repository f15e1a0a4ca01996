/*
 * State for a record held in the database. Save writes through the source, while Remove and
 * Supersede switch the source to a pending-removal state and return true.
 */
namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal class LoadedFromDbState : StateBase
    {
        public LoadedFromDbState(IStateSource source)
            : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            Source.Save(mediaLibrary);
        }

        public override bool Remove()
        {
            Source.CurrentState = new RemoveFromDbState(this.Source);

            return true;
        }

        public override bool Supersede()
        {
            // Only this path leads to the state whose next Save deletes the superseded record.
            Source.CurrentState = new RemoveSupercededFromDbState(this.Source);

            return true;
        }
    }
}
