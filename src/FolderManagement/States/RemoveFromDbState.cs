using System;
using System.Collections.Generic;

namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal class RemoveFromDbState : StateBase
    {
        public RemoveFromDbState(IStateSource source) : base(source) {}

        public override void Save(MediaLibrary mediaLibrary)
        {
            // The source is removed before the state changes, so if Remove throws the source stays
            // in this state and Save can be retried.
            Source.Remove(mediaLibrary);
            Source.CurrentState = new RemovedFromDbState(Source);
        }

        public override bool Remove()
        {
            // Removing or superseding twice is an error rather than a no-op.
            throw new InvalidOperationException("Object is already being removed.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object is already being removed.");
        }
    }
}
