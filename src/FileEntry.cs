/*
 * Holds a File, its Folder and its Drive, and keeps their navigation links aligned whatever the
 * order of assignment. Each setter pushes the new value onto the neighbouring object once that
 * object is present.
 */
using System.Diagnostics.CodeAnalysis;

namespace Ellemex.MediaLibrary
{
    [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "objects created by database query")]
    internal class FileEntry
    {
        public File File
        {
            get { return this.file; }
            set
            {
                this.file = value;
                if (this.folder != null)
                {
                    this.file.Folder = this.folder;
                }
            }
        }

        public Folder Folder
        {
            get { return this.folder; }
            // Wires both directions at once: the known Drive becomes this folder's drive and the
            // known File gets this folder. This covers the case where File or Drive was set first.
            set
            {
                this.folder = value;
                if (this.drive != null)
                {
                    this.folder.Drive = this.drive;
                }
                if (this.file != null)
                {
                    this.file.Folder = this.folder;
                }
            }
        }

        public Drive Drive
        {
            get { return this.drive; }
            set
            {
                this.drive = value;
                if (this.folder != null)
                {
                    this.folder.Drive = this.drive;
                }
            }
        }

        public bool IsFileExisting { get; set; }

        #region private

        private File file;
        private Folder folder;
        private Drive drive;

        #endregion
    }
}
