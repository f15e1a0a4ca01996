/*
 * Updates the stored record of a file that was renamed or moved on disk. The base receives the new
 * drive and path, so the inherited filePath and drive name the new location, and the old path is
 * kept here. Path parts are split on the calling thread, and the entity lookup and update then run
 * through the MediaLibrary dispatcher.
 */
using System;
using System.IO;
using System.Linq;
using Ellemex.Library;

namespace Ellemex.MediaLibrary
{
    internal class RenameFile : SingleFileUpdate
    {
        private readonly string oldFilePath;

        public RenameFile(string oldFilePath, Drive newDrive, string newFilePath, FileScanner scanner, MediaLibrary mediaLibrary)
            : base(newDrive, newFilePath, scanner, mediaLibrary)
        {
            this.oldFilePath = oldFilePath;
        }

        protected override void InternalExecute()
        {
            string newFolderName = MediaLibrary.GetFolderNamePart(Path.GetDirectoryName(filePath));
            string newFileName = MediaLibrary.GetFileNamePart(filePath);
            string newFileExtension = MediaLibrary.GetExtensionPart(filePath);
            string oldFolderName = MediaLibrary.GetFolderNamePart(Path.GetDirectoryName(oldFilePath));
            string oldFileName = MediaLibrary.GetFileNamePart(oldFilePath);
            string oldFileExtension = MediaLibrary.GetExtensionPart(oldFilePath);

            MediaLibrary.Dispatcher.TryInvoke(new Action(() =>
            {
                // The record is looked up by the old folder, name and extension, but on the new
                // drive passed to the constructor.
                var fileQueryParameter = new ScanningTask.FileQueryParameter
                {
                    Drive = drive,
                    FileName = oldFileName,
                    FileExtension = oldFileExtension,
                    FolderName = oldFolderName
                };
                File file = ScanningTask.CompiledFileQuery.Invoke(MediaLibrary.Entities, fileQueryParameter).FirstOrDefault();

                // With no record for the old path, the file is added fresh, but only when its new
                // extension counts as an image; otherwise nothing is stored.
                if (file == null)
                {
                    if (FileExtensions.IsImage(newFileExtension))
                    {
                        AddFile(new FileInfo(filePath));
                    }
                    return;
                }


                // The target folder is created on demand, so a move into a folder not yet known to
                // the library still succeeds.
                Folder folder = ScanningTask.CompiledFolderQuery.Invoke(MediaLibrary.Entities, newFolderName, drive).FirstOrDefault();
                if (folder == null)
                {
                    folder = Folder.CreateFolder(0, drive.PKDrive, newFolderName);
                    MediaLibrary.Entities.AddToFolder(folder);
                }

                // The existing record is kept and repointed rather than replaced, then saved.
                file.FileName = newFileName;
                file.Extension = newFileExtension;
                file.Folder = folder;
                file.Save();
            }));
        }
    }
}
