/*
 * Holds a playlist file together with its file, folder and drive, and keeps their navigation links
 * consistent in whatever order the properties are set. Each setter stores its value, then links it
 * to any neighbour already held: playlist file to file, file to folder, and folder to drive. After
 * all four are set, in any order, PlaylistFile.File, File.Folder and Folder.Drive point at the
 * held objects.
 */
using System;

namespace Ellemex.MediaLibrary
{
    public class PlaylistFileEntry
    {
        private PlaylistFile playlistFile;
        private File file;
        private Folder folder;
        private Drive drive;

        public PlaylistFile PlaylistFile
        {
            get
            {
                return this.playlistFile;
            }
            set
            {
                // PlaylistFile, File and Folder reject null. Drive accepts null and then clears
                // Drive on a held folder.
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                this.playlistFile = value;
                if (this.file != null)
                {
                    this.playlistFile.File = this.file;
                }
            }
        }

        public File File
        {
            get
            {
                return this.file;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                this.file = value;
                // Linking in both directions from File covers a folder or playlist file that was
                // set earlier.
                if (this.folder != null)
                {
                    this.file.Folder = this.folder;
                }

                if (this.playlistFile != null)
                {
                    this.playlistFile.File = this.file;
                }
            }
        }

        public Folder Folder
        {
            get
            {
                return this.folder;
            }
            set
            {
                if (value == null)
                {
                    throw new ArgumentNullException("value");
                }

                this.folder = value;
                // Example: set Drive, then Folder. The Drive setter skipped the link because no
                // folder was held yet, and this line now sets Folder.Drive to the held drive.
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
            get
            {
                return this.drive;
            }
            set
            {
                this.drive = value;
                if (this.folder != null)
                {
                    this.folder.Drive = this.drive;
                }
            }
        }
    }
}
