using System;

namespace Ellemex.MediaLibrary.FolderManagement.States
{
    /// <summary>
    /// A queued object that was dropped before it reached the database: Save has nothing to do.
    /// </summary>
    internal class DeleteState : StateBase
    {
        public DeleteState(IStateSource source) : base(source) {}

        public override void Save(MediaLibrary mediaLibrary)
        {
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
