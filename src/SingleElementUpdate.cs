/*
 * Scanning tasks for a single path. SingleFileUpdate keeps the drive and path and offers AddFile,
 * which creates and saves a database record for one file. DeleteFolder removes the folder records
 * under a path, keeping any whose name starts with an entry of an optional exclusion list.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Ellemex.Library;

    internal abstract class SingleFileUpdate : ScanningTask
    {
        protected Drive drive;
        protected string filePath;

        protected SingleFileUpdate(Drive drive, string filePath, FileScanner scanner, MediaLibrary mediaLibrary)
            : base(scanner, mediaLibrary)
        {
            this.drive = drive;
            this.filePath = filePath;
        }

        /// <summary>
        /// Works directly on the Entities context and saves at once, with no dispatcher call and no
        /// batching. It returns without a record when a stop was requested or IsTooSmall rejects
        /// the file. The stored name and extension come from filePath, Title comes from
        /// fileInfo.Name, and size and creation time come from the metadata provider.
        /// </summary>
        protected virtual void AddFile(FileInfo fileInfo)
        {
            // Collect data and create Folder if needed
            string folderPath = Path.GetDirectoryName(fileInfo.FullName);
            string name = MediaLibrary.GetFileNamePart(fileInfo.Name);
            string folderName = MediaLibrary.GetFolderNamePart(folderPath);

            MetadataProvider metadataProvider = MetadataProvider.Create(new Uri(fileInfo.FullName));

            if (this.StopScanningRequested)
            {
                return;
            }

            if (IsTooSmall(fileInfo.Length, metadataProvider.MediaKind))
            {
                return;
            }

            // The folder is forced only after the size check, so a rejected file never creates a
            // folder record.
            Folder folder = this.MediaLibrary.ForceFolder(this.drive, folderName);

            // Create file in database
            File itemInDataBase = File.CreateFile(
                0L, // id
                folder.PKFolder, // folder key
                MediaLibrary.GetFileNamePart(this.filePath), // file name
                MediaLibrary.GetExtensionPart(this.filePath), // extension
                metadataProvider.FileSize, // size
                fileInfo.LastWriteTimeUtc, // modification time
                metadataProvider.ItemCreationTime, // creationtime
                metadataProvider.MediaKind.ToString(), // media kind
                ShellHelper.GetLocalizedFolderName(folderPath), // localized folder name
                MediaLibrary.GenerateGuid(), // file guid
                DateTime.Now); // file last update time

            itemInDataBase.Folder = folder;
            itemInDataBase.Title = name;
            itemInDataBase.ThumbnailState = itemInDataBase.NeedsExplicitThumbnail ? ThumbnailState.NotCreated : ThumbnailState.Success;
            itemInDataBase.UpdateMetadataFrom(metadataProvider);
            this.MediaLibrary.Entities.AddToFile(itemInDataBase);

            this.MediaLibrary.Save();
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}({1})", this.GetType().Name, this.filePath);
        }
    }

    /// <summary>
    /// Represents a task which deletes the corresponding folder of a media library entry (not just the media library entry itself)
    /// </summary>
    internal class DeleteFolder : SingleFileUpdate
    {
        private IEnumerable<string> exclusionList; // all folders underneath the item we are deleting are filenames present in this list are preserved

        public DeleteFolder(Drive drive, string filePath, FileScanner scanner, MediaLibrary mediaLibrary)
            : base(drive, filePath, scanner, mediaLibrary)
        {
        }

        public DeleteFolder(Drive drive, string filePath, IEnumerable<string> exludeSubFolders, FileScanner scanner, MediaLibrary mediaLibrary)
            : base(drive, filePath, scanner, mediaLibrary)
        {
            this.exclusionList = exludeSubFolders;
        }

        /// <summary>
        /// The whole deletion runs as one dispatcher call on the Entities context. With a non-empty
        /// exclusion list, the matching folders are loaded first; each one whose FolderName starts
        /// with any exclusion entry is kept, and the rest are deleted. Otherwise DeleteOneFolder
        /// handles the folder. Both paths end with one Save.
        /// </summary>
        protected override void InternalExecute()
        {
            string folderName = MediaLibrary.GetFolderNamePart(this.filePath);

            // When the dispatch fails, nothing is deleted and the task just ends.
            this.MediaLibrary.Dispatcher.TryInvoke((Action)(() =>
            {
                if (this.exclusionList != null && this.exclusionList.Any())
                {
                    List<Folder> foldersToBeDeleted = CompiledFolderQuery(this.MediaLibrary.Entities, folderName, this.drive).ToList();
                    // For an exclusion entry Keep, folders named KEEP or keep2 survive, since the
                    // test is a prefix comparison that ignores case.
                    foreach (Folder folder in foldersToBeDeleted.Where(folder => !this.exclusionList.Any(e => folder.FolderName.StartsWith(e, StringComparison.OrdinalIgnoreCase))))
                    {
                        this.MediaLibrary.Entities.DeleteObject(folder);
                    }

                    this.MediaLibrary.Save();
                }
                else
                {
                    DeleteOneFolder(this.drive, folderName);
                    this.MediaLibrary.Save();
                }
            }));
        }
    }
}
