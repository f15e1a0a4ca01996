/*
 * Removes library entries for paths that no longer exist on disk. All work runs in one delegate
 * passed to the dispatcher's TryInvoke. Each queued path is first tested against every stored
 * folder: paths that match a folder are set aside as directories, and all others are removed as
 * single files. File removals are saved first, and then each collected directory is removed
 * through DeleteOneFolder and saved in a second batch. The folder query is compiled on first use
 * and cached in a static field that all instances share.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Data.Entity.Core.Objects;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using Ellemex.Library;

    class DeleteEntries : DirectUpdate
    {
        private static Func<Entities, IQueryable<Folder>> compiledGetFoldersQuery;


        public DeleteEntries(FileScanner scanner, MediaLibrary mediaLibrary)
            : base(scanner, mediaLibrary)
        {
        }


        protected override void InternalExecute()
        {
            this.MediaLibrary.Dispatcher.TryInvoke(
                (Action)delegate
                {
                    // All folders are loaded into memory once, so WasDirectory can test each path
                    // without a new database query.
                    List<Folder> folders = CompiledGetFoldersQuery(this.MediaLibrary.Entities).ToList();

                    List<FileParameter> directoriesToDelete = new List<FileParameter>();

                    bool changed = false;
                    foreach (var fileParameter in this.files)
                    {
                        // Stopping ends the loop, but files already removed are still saved, and
                        // directories already collected are still deleted below.
                        if (this.StopScanningRequested)
                        {
                            break;
                        }

                        if (WasDirectory(fileParameter.FilePath, folders))
                        {
                            directoriesToDelete.Add(fileParameter);
                        }
                        else
                        {
                            this.DeleteFile(fileParameter);

                            changed = true;
                        }
                    }

                    if (changed)
                    {
                        this.MediaLibrary.Save();
                    }

                    changed = false;
                    foreach (var directoryToDelete in directoriesToDelete)
                    {
                        // The drive and the folder part of the path together name the folder to
                        // remove.
                        this.DeleteOneFolder(directoryToDelete.Drive, MediaLibrary.GetFolderNamePart(directoryToDelete.FilePath));

                        changed = true;
                    }

                    if (changed)
                    {
                        this.MediaLibrary.Save();
                    }
                });
        }


        private void DeleteFile(FileParameter fileParameter)
        {
            // The folder, name and extension parts, with the drive, make up the key that finds the
            // stored file entity.
            string folderName = MediaLibrary.GetFolderNamePart(Path.GetDirectoryName(fileParameter.FilePath));
            string fileName = MediaLibrary.GetFileNamePart(fileParameter.FilePath);
            string extension = MediaLibrary.GetExtensionPart(fileParameter.FilePath);

            var file = ScanningTask.CompiledFileQuery(this.MediaLibrary.Entities,
                new ScanningTask.FileQueryParameter
                {
                    Drive = fileParameter.Drive,
                    FileName = fileName,
                    FileExtension = extension,
                    FolderName = folderName
                }).FirstOrDefault();

            if (file == null)
            {
                // This is possible when the application was stopped again in the middle of a update.
                return;
            }

            file.IsDeleted = true;

            this.MediaLibrary.Entities.DeleteObject(file);
        }


        private static bool WasDirectory(string path, IEnumerable<Folder> folders)
        {
            // Add a trailing backslash to the end of the path, so that
            // the algorithm do not confuse ...\Foo and ...\Foo123 as
            // being related folders.
            var backslashTerminatedPath = path.WithTrailingDirectorySeparator();

            // Returns true at the first stored folder whose drive name plus folder name passes
            // IsPathInSubtree against the given path. If no folder passes, FirstOrDefault returns
            // false, the default for bool.
            return (from f in folders
                    let pathOnDisk = f.Drive.DriveName + f.FolderName
                    where FileOperations.IsPathInSubtree(pathOnDisk, backslashTerminatedPath)
                    select true).FirstOrDefault();
        }


        private static Func<Entities, IQueryable<Folder>> CompiledGetFoldersQuery
        {
            get
            {
                // The compiled query is built once and reused by every later call from any
                // instance.
                if (compiledGetFoldersQuery == null)
                {
                    compiledGetFoldersQuery = CompiledQuery.Compile<Entities, IQueryable<Folder>>(entities => entities.Folder);
                }

                return compiledGetFoldersQuery;
            }
        }



        public override string ToString()
        {
            // The number shown is the count of queued paths, including any that were not processed
            // after a stop.
            return string.Format(CultureInfo.InvariantCulture, "DeleteEntries({0})", this.files.Count);
        }
    }
}
