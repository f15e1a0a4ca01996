using System;
using Ellemex.MediaLibrary.FolderManagement.States;

namespace Ellemex.MediaLibrary.FolderManagement
{
    /// <summary>
    /// One folder the library indexes. Its <see cref="FolderConfiguration"/> row is added or deleted
    /// when its current state saves.
    /// </summary>
    public class IndexedFolder : IStateSource
    {
        private readonly string driveName;
        private readonly string folderName;

        /// <summary>
        /// Initializes a new instance for a configuration already stored in the library.
        /// </summary>
        internal IndexedFolder(FolderConfiguration configuration)
        {
            this.FolderConfiguration = configuration;
            this.driveName = configuration.Drive.DriveName;
            this.folderName = configuration.FolderName;
            ((IStateSource)this).CurrentState = new LoadedFromDbState(this);
        }

        /// <summary>
        /// Initializes a new instance for a folder queued to be added.
        /// </summary>
        /// <param name="folderPath">The full path of the folder.</param>
        internal IndexedFolder(string folderPath)
        {
            // The library's own split, as the rows store it; the folder part ends with a separator.
            this.driveName = MediaLibrary.GetLocalDriveNamePart(folderPath);
            this.folderName = MediaLibrary.GetFolderNamePart(folderPath);
            ((IStateSource)this).CurrentState = new AddToDbState(this);
        }

        /// <summary>
        /// Gets the stored configuration; null until a queued folder is saved.
        /// </summary>
        public FolderConfiguration FolderConfiguration { get; private set; }

        /// <summary>
        /// Gets the path of the folder: drive name and folder name, ending with a separator.
        /// </summary>
        public string FolderPath
        {
            get { return this.driveName + this.folderName; }
        }

        IState IStateSource.CurrentState { get; set; }

        internal IState CurrentState
        {
            get { return ((IStateSource)this).CurrentState; }
        }

        /// <summary>
        /// Determines whether this folder lies inside the given folder.
        /// </summary>
        public bool IsSubfolderOf(IndexedFolder folder)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }

            return this.FolderPath.Length > folder.FolderPath.Length
                && this.FolderPath.StartsWith(folder.FolderPath, StringComparison.Ordinal);
        }

        void IStateSource.Save(MediaLibrary mediaLibrary)
        {
            // Loaded folders already have their row.
            if (this.FolderConfiguration == null)
            {
                var drive = mediaLibrary.ForceDrive(this.driveName);
                this.FolderConfiguration = FolderConfiguration.CreateFolderConfiguration(drive, this.folderName);

                if (this.FolderConfiguration != null)
                {
                    mediaLibrary.Entities.AddToFolderConfiguration(this.FolderConfiguration);
                }
            }
        }

        bool IStateSource.Remove(MediaLibrary mediaLibrary)
        {
            // The row may already be gone, for instance with its drive.
            if (this.FolderConfiguration == null || !this.FolderConfiguration.IsObjectAlive)
            {
                return false;
            }

            mediaLibrary.Entities.DeleteObject(this.FolderConfiguration);
            return true;
        }
    }
}
