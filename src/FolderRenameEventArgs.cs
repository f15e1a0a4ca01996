/*
 * Carries a folder rename to FolderRenaming subscribers: the folder, its name before the change
 * and the name being assigned, fixed at construction.
 */
namespace Ellemex.MediaLibrary
{
    using System;

    public class FolderRenameEventArgs : EventArgs
    {
        public FolderRenameEventArgs(Folder entity, string oldName, string newName)
        {
            Entity = entity;
            OldName = oldName;
            NewName = newName;
        }

        public Folder Entity { get; private set; }

        public string OldName { get; private set; }

        public string NewName { get; private set; }
    }
}
