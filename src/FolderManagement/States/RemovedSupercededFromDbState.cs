/*
 * Final state after a superseded record was deleted. Save does nothing, and Remove or Supersede
 * throw InvalidOperationException because the record is no longer in the database.
 */
using System;

namespace Ellemex.MediaLibrary.FolderManagement.States
{
    internal class RemovedSupercededFromDbState : StateBase
    {
        public RemovedSupercededFromDbState(IStateSource source)
            : base(source)
        {

        }

        public override void Save(Ellemex.MediaLibrary.MediaLibrary mediaLibrary)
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
