/*
 * Brings the library database in line with queued file paths. Each path still inside a watched
 * folder is looked up by drive, folder part, name part and extension. A row is added when none
 * exists, and an existing row is refreshed when it reports a change. All of this runs in one call
 * on the library's dispatcher, followed by a single Save and a change report for the refreshed
 * files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Library;
using Ellemex.MediaLibrary.Usb;
using Nfx.Foundation;

namespace Ellemex.MediaLibrary
{
    internal class UpdateFiles : DirectUpdate
    {
        /// <summary>
        /// Collects only existing rows refreshed by UpdateFile. Newly added files are not listed
        /// here, so ReportChanges never covers them.
        /// </summary>
        private List<File> updatedFiles = new List<File>();

        public UpdateFiles(FileScanner scanner, MediaLibrary mediaLibrary) : base(scanner, mediaLibrary)
        {
        }

        protected override void InternalExecute()
        {
            this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, new Action(delegate()
            {
                foreach (FileParameter fileParameter in files)
                {
                    // Breaking still falls through to Save below, so files handled before the stop
                    // are kept.
                    if (this.StopScanningRequested)
                    {
                        break;
                    }

                    if (!this.Scanner.IsWithinWatchedFolder(fileParameter.FilePath))
                    {
                        continue;
                    }

                    this.UpdateFile(fileParameter.Drive, fileParameter.FilePath);
                }

                this.MediaLibrary.Save();
                this.ReportChanges();
            }));
        }

        private void UpdateFile(Drive drive, string filePath)
        {
            FileInfo fileInfo = new FileInfo(filePath);

            // A path queued for a file that no longer exists is skipped without touching the
            // database.
            if (!fileInfo.Exists)
            {
                return;
            }
            string folderName = MediaLibrary.GetFolderNamePart(Path.GetDirectoryName(filePath));
            string fileName = MediaLibrary.GetFileNamePart(fileInfo.Name);
            string fileExtension = fileInfo.Extension;
            File fileEntity = CompiledFileQuery(this.MediaLibrary.Entities, new FileQueryParameter {Drive = drive, FileName = fileName, FileExtension = fileExtension, FolderName = folderName}).FirstOrDefault();
            // add new File to db
            if (fileEntity == null)
            {
                // The add runs inside the file's read lock. The scanner is then asked for
                // thumbnail extraction even if AddFile returned early for a too-small file.
                fileInfo.WithReadLock(delegate
                {
                    this.AddFile(fileInfo, drive, filePath);
                });

                this.Scanner.RequestThumbnailExtraction();
                return;
            }
            // update changed File in db
            if (HasChanged(fileEntity, fileInfo) && !fileEntity.IsSourceUpdating)
            {
                fileInfo.WithReadLock(delegate
                {
                    fileEntity.ThumbnailState = ThumbnailState.ExtractAsynchronously;
                    fileEntity.FileModificationTime = fileInfo.LastWriteTimeUtc;
                    fileEntity.UpdateMetadata();
                    // A fresh guid detaches thumbnail and history files named after the old guid;
                    // CleanUp then treats them as orphans because that guid no longer appears
                    // among the File rows.
                    fileEntity.Guid = MediaLibrary.GenerateGuid();
                    // A file in an error state is set back to NoError and made visible again.
                    if (fileEntity.ErrorState != FileErrorState.NoError)
                    {
                        if (fileEntity.IsHidden.Value)
                        {
                            fileEntity.IsHidden = false;
                        }
                        fileEntity.ErrorState = FileErrorState.NoError;
                    }
                    this.updatedFiles.Add(fileEntity);
                });
            }  
        }
  
        private void AddFile(FileInfo fileInfo, Drive drive, string filePath)
        {
            string folderPath = Path.GetDirectoryName(fileInfo.FullName);
            string fileNamePart = MediaLibrary.GetFileNamePart(fileInfo.Name);
            string folderNamePart = MediaLibrary.GetFolderNamePart(folderPath);

            MetadataProvider metadataProvider = MetadataProvider.Create(new Uri(fileInfo.FullName));
            // Files judged too small for their media kind are not added at all.
            if (this.IsTooSmall(fileInfo.Length, metadataProvider.MediaKind))
            {
                return;
            }
            // The returned Folder supplies the key for the new row, and the same object is set as
            // its navigation link below.
            Folder folder = this.MediaLibrary.ForceFolder(drive, folderNamePart);
            File file = File.CreateFile(0, folder.PKFolder, MediaLibrary.GetFileNamePart(filePath), MediaLibrary.GetExtensionPart(filePath), metadataProvider.FileSize, fileInfo.LastWriteTimeUtc, metadataProvider.ItemCreationTime, metadataProvider.MediaKind.ToString(), folderPath.GetLocalizedFolderName(), MediaLibrary.GenerateGuid(), DateTime.Now);
            file.Folder = folder;
            file.Title = fileNamePart;
            // Files that need no explicit thumbnail are marked NotNeeded, so ThumbnailExtraction,
            // which only processes ExtractAsynchronously, skips them.
            file.ThumbnailState = (file.NeedsExplicitThumbnail ? ThumbnailState.ExtractAsynchronously : ThumbnailState.NotNeeded);
            file.UpdateMetadataFrom(metadataProvider);
            this.MediaLibrary.Entities.AddToFile(file);
        }

        private void ReportChanges()
        {
            foreach (File file in this.updatedFiles)
            {
                this.MediaLibrary.ReportChanges(file);
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "UpdateFiles({0})", this.files.Count);
        }
    }
}
