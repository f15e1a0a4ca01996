using System;

namespace Ellemex.MediaLibrary.FolderManagement.States
{
    /// <summary>
    /// Terminal state of a removed object: Save does nothing, and any further removal request throws.
    /// </summary>
    internal class RemovedFromDbState : StateBase
    {
        public RemovedFromDbState(IStateSource source) : base(source) {}

        public override void Save(MediaLibrary mediaLibrary)
        {
        }

        public override bool Remove()
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }

        public override bool Supersede()
        {
            throw new InvalidOperationException("Object in this state already removed from DB.");
        }
    }
}
