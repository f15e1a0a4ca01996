/*
 * Pending removal of a superseded record. The next Save deletes it through the source and moves to
 * RemovedSupercededFromDbState. Any Remove or Supersede in the meantime throws
 * InvalidOperationException.
 */
using System;

namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal class RemoveSupercededFromDbState : StateBase
    {
        public RemoveSupercededFromDbState(IStateSource source)
            : base(source)
        {
        }

        public override void Save(MediaLibrary mediaLibrary)
        {
            Source.Remove(mediaLibrary);
            // Switching state after the delete makes a later Save do nothing instead of removing
            // the record again.
            Source.CurrentState = new RemovedSupercededFromDbState(Source);
        }

        public override bool Remove()
        {
            throw new InvalidOperationException("Object is already being removed.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object is already being removed.");
        }
    }
}
