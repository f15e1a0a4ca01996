/*
 * Carries a renamed File entity with its old and new names to event handlers. The constructor sets
 * all three values once, and they are read-only afterwards.
 */
using System;

namespace Ellemex.MediaLibrary
{
    public class FileRenameEventArgs : EventArgs
    {
        public FileRenameEventArgs(File entity, string oldName, string newName)
        {
            this.Entity = entity;
            this.OldName = oldName;
            this.NewName = newName;
        }

        public File Entity { get; private set; }

        public string OldName { get; private set; }

        public string NewName { get; private set; }
    }
}
