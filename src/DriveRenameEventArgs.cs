namespace Ellemex.MediaLibrary
{
    using System;

    /// <summary>
    /// Carries a drive rename. OldName is the name just before this change.
    /// </summary>
    public class DriveRenameEventArgs : EventArgs
    {
        public DriveRenameEventArgs(Drive entity, string oldName, string newName)
        {
            Entity = entity;
            OldName = oldName;
            NewName = newName;
        }

        public Drive Entity { get; private set; }

        public string OldName { get; private set; }

        public string NewName { get; private set; }
    }
}
