/*
 * Brings the media library database in line with one folder tree on a drive, as a background
 * scanning task. InternalExecute first loads the stored file entries under the folder into a
 * dictionary keyed by path, on the dispatcher thread. It then walks the directory tree recursively
 * on the calling thread, adding new media files, updating changed ones and flagging each entry
 * whose file was seen. Entries never flagged are then deleted in batches, unless their drive is
 * unavailable. Entity work and saves are sent to the dispatcher at SystemIdle, and the isDirty
 * field carries unsaved changes between those delegates and the scanning thread.
 */
namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Entity;
    using System.Data.Entity.Core.Objects;
    using System.Diagnostics;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Windows.Threading;
    using Ellemex.Framework.Foundation;
    using Ellemex.Library;

    /// <summary>Integrates a folder in the MediaLibrary.</summary>
    internal class ScanFolder : ScanningTask
    {
        /// <summary>
        /// The drive whose PKDrive selects database folders and whose DriveName starts every
        /// filesystem path built here.
        /// </summary>
        private readonly Drive drive;

        /// <summary>
        /// Not readonly because AdjustFolder rewrites it when the scanned folder is moved, so later
        /// IsScanning and ToString calls see the new name.
        /// </summary>
        private string folderName;

        /// <summary>
        /// Minimum time between saves: AddFile and UpdateFile save at once only when more than this
        /// has passed since MediaLibrary.LastUpdate; otherwise they just set isDirty.
        /// </summary>
        private readonly TimeSpan updateInterval;

        /// <summary>
        /// Set when entities were added or changed but not yet saved; ScanSubFolder resets it for
        /// each directory and checks it after its file loop, and InternalExecute checks it again
        /// after the whole walk.
        /// </summary>
        private bool isDirty = false;

        /// <summary>
        /// Shared by all instances and filled on first use by CompiledMediaLibraryFilesQuery.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<FileEntry>> compiledMediaLibraryFilesQuery;

        public ScanFolder(
            Drive drive,
            string folderName,
            TimeSpan updateInterval,
            FileScanner scanner,
            MediaLibrary mediaLibrary)
            : base(scanner, mediaLibrary)
        {
            this.drive = drive;
            this.folderName = folderName;
            this.updateInterval = updateInterval;
        }

        /// <summary>Returns that this task is a background task.</summary>
        public override TaskPriority Priority
        {
            get
            {
                return TaskPriority.Background;
            }
        }

        /// <summary>Executes inventorizing a folder.</summary>
        public override void Execute()
        {
            this.State = TaskState.Running;
            this.InternalExecute();
            // Finished is also set after an early return from InternalExecute, for example after a
            // failed dispatch.
            this.State = TaskState.Finished;
        }

        /// <summary>Executes inventorizing a folder.</summary>
        private static int crashesChecked;

        /// <summary>
        /// Any dispatcher call that fails ends the task without the later steps.
        /// </summary>
        protected override void InternalExecute()
        {
            object result;
            Dictionary<string, FileEntry> dictionary;

            // A file path left in the recovery file by a metadata read that crashed the last process.
            if (System.Threading.Interlocked.Exchange(ref crashesChecked, 1) == 0)
            {
                // crashesChecked is static and swapped to 1 atomically, so this repair runs only
                // in the first InternalExecute of any ScanFolder in the process, even when several
                // run at the same time.
                MetadataCrashProtection.CheckAndRepair(this.MediaLibrary);
            }

            using (var sample = Profiler.CreateSample("ScanFolder.InternalExecute"))
            {
                // GetFilesOfFolder runs on the dispatcher thread because it reads the shared
                // Entities context; a failed invoke returns before any scanning.
                if (!this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Func<object>)this.GetFilesOfFolder, out result))
                {
                    return;
                }

                // The as-cast covers a result of another type or null, in which case nothing is
                // scanned.
                dictionary = result as Dictionary<string, FileEntry>;
                if (dictionary == null)
                {
                    return;
                }

                // Cleared before the walk so that only changes made during this scan cause the
                // save below. The walk starts at the drive name joined with the folder name, the
                // same form used for the dictionary keys.
                this.isDirty = false;
                this.SafeScanSubFolder(this.drive.DriveName + this.folderName, dictionary);
                if (this.isDirty)
                {
                    this.isDirty = false;
                    // Saves the remaining changes before cleanup, so new and updated entries are
                    // kept even if the removal step stops.
                    if (!this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Action)this.MediaLibrary.Save))
                    {
                        return;
                    }
                }

                // cleanup any left over medialibrary entries which may not be available any longer due to an offline scan
                var removeBatch = new List<File>();
                // With 2,000 missing files, two full batches of 800 are removed inside the loop
                // and the last 400 by the call after it.
                const int StepSize = 800; // lower values mean that dialog update will be faster
                foreach (KeyValuePair<string, FileEntry> keyValuePair in dictionary)
                {
                    if (this.StopScanningRequested)
                    {
                        break;
                    }

                    // An entry is removed only when no scanned file matched it and its drive can
                    // be reached; on an unavailable drive a missing file says nothing about
                    // deletion. Entries skipped by ExcludeFromScanning are never flagged, so they
                    // also count as missing here.
                    if (!keyValuePair.Value.IsFileExisting && FileOperations.IsDriveAvailable(keyValuePair.Key))
                    {
                        removeBatch.Add(keyValuePair.Value.File);
                        if (removeBatch.Count >= StepSize)
                        {
                            // The full list is captured in saveBatch and replaced before dispatch,
                            // so the delegate holds a list the loop no longer adds to.
                            List<File> saveBatch = removeBatch;
                            removeBatch = new List<File>();
                            if (!this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Action)delegate { this.RemoveBatch(saveBatch); }))
                            {
                                return;
                            }
                        }
                    }
                }

                // Runs even after a stop request or with an empty list; in that case RemoveBatch
                // saves nothing because it handled no file.
                this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Action)delegate { this.RemoveBatch(removeBatch); });
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread. It deletes each attached entity from the context, marks
        /// every handled file IsDeleted and calls Save once for the batch. A stop request leaves
        /// the rest of the batch alone but still saves the deletions already made.
        /// </summary>
        private void RemoveBatch(IEnumerable<File> removeBatch)
        {
            bool dirty = false;

            // remove all files which could not be found
            foreach (File file in removeBatch)
            {
                if (this.StopScanningRequested)
                {
                    break;
                }

                if (file.EntityState != EntityState.Detached)
                {
                    this.MediaLibrary.Entities.DeleteObject(file);
                }
                else
                {
                    Trace.TraceError("cannot delete detached entity");
                }

                file.IsDeleted = true;
                dirty = true;
            }

            // this is very likely to happen, but will likely be very fast
            if (dirty)
            {
                this.MediaLibrary.Save();
            }
        }

        /// <summary>
        /// Compiles the query once and caches it in the static field. The query pairs each file
        /// with its folder for every folder on the drive whose FolderName starts with the given
        /// name. Files in nested folders are included, and so are files in any folder whose name
        /// only begins with the same text.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<FileEntry>> CompiledMediaLibraryFilesQuery
        {
            get
            {
                return compiledMediaLibraryFilesQuery ?? (compiledMediaLibraryFilesQuery = CompiledQuery.Compile(
                    (Entities entities, string name, Drive drive) =>
                        from folder in entities.Folder
                        where folder.FKDrive == drive.PKDrive && 
                            folder.FolderName.StartsWith(name)
                        from file in entities.File
                            where file.FKFolder == folder.PKFolder
                            select new FileEntry { File = file, Folder = folder }));
            }
        }

        /// <summary>
        /// Runs on the dispatcher thread. It attaches the scan's drive to each entry and keys the
        /// entry by drive name plus folder name, combined with file name and extension. That key
        /// must equal FileInfo.FullName for ScanSubFolder to find the entry.
        /// </summary>
        private Dictionary<string, FileEntry> GetFilesOfFolder()
        {
            // Keys are full paths compared as the file system does (ignoring case only on Windows),
            // matching FileInfo.FullName lookups in ScanSubFolder; a duplicate path throws from Add.
            var mediaLibraryFilesDictionary = new Dictionary<string, FileEntry>(Path.DirectorySeparatorChar == '\\' ? StringComparer.CurrentCultureIgnoreCase : StringComparer.Ordinal);
            var mediaLibraryFiles = CompiledMediaLibraryFilesQuery(this.MediaLibrary.Entities, this.folderName, this.drive);

            foreach (FileEntry fileNameFolderEntry in mediaLibraryFiles)
            {
                fileNameFolderEntry.Drive = this.drive;
                string fileName = Path.Combine(fileNameFolderEntry.Drive.DriveName + fileNameFolderEntry.Folder.FolderName, fileNameFolderEntry.File.FileName + fileNameFolderEntry.File.Extension);
                mediaLibraryFilesDictionary.Add(fileName, fileNameFolderEntry);
            }

            return mediaLibraryFilesDictionary;
        }

        /// <summary>Check that query is working correctly.</summary>
        /// <param name="mediaLibraryFilesDictionary">Dictionary of Files.</param>
        [Conditional("DEBUG")]
        private void VerifyFileQuery(IDictionary<string, FileEntry> mediaLibraryFilesDictionary)
        {
            // no debug output without trace anyway
            if (mediaLibraryFilesDictionary.IsNullOrEmpty())
            {
                return;
            }

            // Debug cross-check of CompiledMediaLibraryFilesQuery. The drive's folders are loaded
            // into memory and filtered by an upper-cased prefix comparison; every file found there
            // must be a dictionary key, and the totals must match. Because the method is
            // Conditional(DEBUG), calls to it are dropped from other builds.
            IEnumerable<Folder> possibleMissingFolders = MediaLibraryQueries.CompiledFolderQuery(this.MediaLibrary.Entities)
                .Where(item => item.FKDrive == this.drive.PKDrive).ToList()
                .Where(x => x.FolderName.ToUpper(CultureInfo.CurrentCulture).StartsWith(this.folderName.ToUpper(CultureInfo.CurrentCulture), StringComparison.Ordinal));
            int count = 0;
            foreach (Folder folder in possibleMissingFolders)
            {
                IQueryable<File> fileQuery = MediaLibraryQueries.CompiledFileByFolderKeyQuery(this.MediaLibrary.Entities, folder.PKFolder);

                foreach (File file in fileQuery)
                {
                    string fileName = Path.Combine(this.drive.DriveName + folder.FolderName, file.FileName + file.Extension);
                    Trace.Assert(mediaLibraryFilesDictionary.ContainsKey(fileName), "Problem with query - missing entries.");
                    count++;
                }
            }

            // Equal counts together with the per-file checks mean the dictionary holds no extra
            // entries.
            Trace.Assert(mediaLibraryFilesDictionary.Count == count, "Problem with query, superfluous entries.");
        }

        /// <summary>
        /// Wraps ScanSubFolder so that an IO-related failure in one directory is logged and skipped
        /// while the walk goes on with the sibling folders. Any other exception is logged and
        /// rethrown, which ends the task. A missing directory only produces a warning.
        /// </summary>
        private void SafeScanSubFolder(string folderPath, IDictionary<string, FileEntry> mediaLibraryFilesDictionary)
        {
            try
            {
                if (!Directory.Exists(folderPath))
                {
                    Trace.TraceWarning("Folder [" + (folderPath ?? "(null)") + "] does not exist, cannot scan");
                    return;
                }

                this.ScanSubFolder(folderPath, mediaLibraryFilesDictionary);
            }
            catch (Exception e)
            {
                Trace.TraceError("Exception scanning sub-folder[" + (folderPath ?? "(null)") + "]:" + e);

                if (!e.IsIORelatedException())
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Handles the files of one directory, saves its pending changes, then recurses into
        /// visible subdirectories through SafeScanSubFolder. A parent's entries are therefore saved
        /// before its children are scanned.
        /// </summary>
        private void ScanSubFolder(string folderPath, IDictionary<string, FileEntry> mediaLibraryFilesDictionary)
        {
            string localizedFolderName = ShellHelper.GetLocalizedFolderName(folderPath);

            // assert here, as _many_ information would be also lost with "reevaluation" (in AddFile) later on
            if (string.IsNullOrEmpty(localizedFolderName))
            {
                throw new InvalidOperationException("Localized folder name must not be empty: " + folderPath);
            }

            // AddFile creates this for the first new file in the directory and reuses it for later
            // ones, so a folder record is forced only when a file is actually added.
            Folder folder = null;
            this.isDirty = false;

            var dirInfo = new DirectoryInfo(folderPath);
            foreach (FileInfo fileInfo in dirInfo.GetFiles())
            {
                if (this.StopScanningRequested)
                {
                    break;
                }

                // Hidden and system files are neither added nor flagged, so existing entries for
                // them count as missing in the cleanup.
                if (fileInfo.Attributes.IsFlagSet(FileAttributes.Hidden) || fileInfo.Attributes.IsFlagSet(FileAttributes.System))
                {
                    continue;
                }

                if (!fileInfo.Extension.IsSupported())
                {
                    continue;
                }

                // File exists already in database
                FileEntry itemInDataBase;
                if (mediaLibraryFilesDictionary.TryGetValue(fileInfo.FullName, out itemInDataBase))
                {
                    if (this.ExcludeFromScanning(itemInDataBase.File, fileInfo.Length))
                    {
                        continue;
                    }

                    // Flagging comes before the change check, so unchanged files are also kept out
                    // of the cleanup.
                    itemInDataBase.IsFileExisting = true;
                    // only update if file has changed
                    if (!HasChanged(itemInDataBase.File, fileInfo))
                    {
                        continue;
                    }

                    this.UpdateFile(itemInDataBase, fileInfo);
                }
                else
                {
                    // new element found
                    folder = this.AddFile(fileInfo, folder, localizedFolderName);
                }
            }

            if (this.isDirty)
            {
                // A failed save dispatch returns before any subfolder is scanned.
                if (!this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Action)(() => this.MediaLibrary.Save())))
                {
                    return;
                }
            }

            foreach (DirectoryInfo subFolderInfo in dirInfo.GetDirectories())
            {
                if (this.StopScanningRequested)
                {
                    // Unlike the break in the file loop, a stop request here returns at once and
                    // skips the remaining subfolders.
                    return;
                }

                var attributes = subFolderInfo.Attributes;
                if ((attributes & FileAttributes.Hidden) != FileAttributes.Hidden &&
                    (attributes & FileAttributes.System) != FileAttributes.System)
                {
                    this.SafeScanSubFolder(subFolderInfo.FullName, mediaLibraryFilesDictionary);
                }
            }
        }

        /// <summary>
        /// Returns the folder record to reuse for the next new file in the same directory. It is
        /// unchanged when the file is skipped and newly forced when it was null. After a stop
        /// request it is null, and the next call forces it again.
        /// </summary>
        private Folder AddFile(FileInfo fileInfo, Folder folder, string localizedFolderName)
        {
            using (var sample = Profiler.CreateSample("ScanFolder.AddFile"))
            {
                // The provider is created on the scanning thread; only the entity work below is
                // sent to the dispatcher.
                MetadataProvider metadataProvider = MetadataProvider.Create(new Uri(fileInfo.FullName));

                if (this.StopScanningRequested)
                {
                    return null;
                }

                // A file whose kind is None, or that IsTooSmall rejects for its kind, is not
                // stored.
                if (metadataProvider.MediaKind == MediaKind.None || IsTooSmall(fileInfo.Length, metadataProvider.MediaKind))
                {
                    return folder;
                }

                // Create folder if not exists
                if (folder == null)
                {
                    object result;
                    string folderPath = Path.GetDirectoryName(fileInfo.FullName);
                    // ForceFolder is invoked without an explicit priority; if the dispatch fails,
                    // the whole scan is asked to stop.
                    if (!this.MediaLibrary.Dispatcher.TryInvoke((Func<Folder>)(() => this.MediaLibrary.ForceFolder(this.drive, MediaLibrary.GetFolderNamePart(folderPath))), out result))
                    {
                        this.StopScanningRequested = true;
                        return folder;
                    }

                    folder = (Folder)result;
                }

                using (var sampleDispatcher = Profiler.CreateSample("ScanFolder.AddFile.Dispatcher"))
                {
                    if (!this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Action)(() =>
                    {
                        using (var sampleContents = Profiler.CreateSample("ScanFolder.AddFile.Dispatcher.Delegate"))
                        {
                            // The delegate may run after a stop was requested while it waited in
                            // the dispatcher queue, so the flag is checked again.
                            if (this.StopScanningRequested)
                            {
                                return;
                            }

                            // Create file in database
                            string name = MediaLibrary.GetFileNamePart(fileInfo.Name);
                            File fileToUpdate = File.CreateFile(
                                0L, // id
                                folder.PKFolder, // folder key
                                name, // file name
                                MediaLibrary.GetExtensionPart(fileInfo.FullName), // extension
                                fileInfo.Length, // size
                                fileInfo.LastWriteTimeUtc, // modification time
                                fileInfo.CreationTimeUtc, // creationtime
                                metadataProvider.MediaKind.ToString(), // media kind
                                localizedFolderName, // localized folder name
                                MediaLibrary.GenerateGuid(), // file guid
                                DateTime.Now); // file last update time

                            fileToUpdate.Folder = folder;
                            fileToUpdate.Title = name;
                            // Only files that need an explicit thumbnail are queued as NotCreated;
                            // the others are marked Success straight away.
                            fileToUpdate.ThumbnailState = fileToUpdate.NeedsExplicitThumbnail
                                                              ? ThumbnailState.NotCreated
                                                              : ThumbnailState.Success;

                            fileToUpdate.UpdateMetadataFrom(metadataProvider);

                            this.MediaLibrary.Entities.AddToFile(fileToUpdate);

                            // With an updateInterval of 30 seconds and the last save 10 seconds
                            // ago, this file only sets isDirty and is saved by ScanSubFolder after
                            // the directory's file loop; at 40 seconds it is saved here.
                            if ((DateTime.Now - this.MediaLibrary.LastUpdate) > this.updateInterval)
                            {
                                this.MediaLibrary.Save();
                                this.isDirty = false;
                            }
                            else
                            {
                                this.isDirty = true;
                            }
                        }
                    })))
                    {
                        // A failed dispatch stops the scan; the folder is still returned.
                        this.StopScanningRequested = true;
                    }
                }
            }

            // return folder
            return folder;
        }

        /// <summary>
        /// Runs for a known entry that HasChanged reports. It refreshes metadata and modification
        /// time, assigns a new Guid and queues thumbnail extraction, using the same save rule as
        /// AddFile.
        /// </summary>
        private void UpdateFile(FileEntry itemInDataBase, FileSystemInfo fileInfo)
        {
            MetadataProvider metadataProvider = MetadataProvider.Create(new Uri(fileInfo.FullName));

            if (this.StopScanningRequested)
            {
                return;
            }

            if (!this.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, (Action)(() =>
            {
                itemInDataBase.File.UpdateMetadataFrom(metadataProvider);

                itemInDataBase.File.FileModificationTime = fileInfo.LastWriteTimeUtc;
                itemInDataBase.File.Guid = MediaLibrary.GenerateGuid();
                itemInDataBase.File.ThumbnailState = ThumbnailState.ExtractAsynchronously;
                // An entry in an error state is made visible again and its error is cleared, since
                // the changed file is being evaluated anew.
                if (itemInDataBase.File.ErrorState != ErrorState.NoError)
                {
                    itemInDataBase.File.IsHidden = false;
                    itemInDataBase.File.ErrorState = ErrorState.NoError;
                }

                if ((DateTime.Now - this.MediaLibrary.LastUpdate) > this.updateInterval)
                {
                    this.isDirty = false;
                    this.MediaLibrary.Save();
                }
                else
                {
                    this.isDirty = true;
                }
            })))
            {
                this.StopScanningRequested = true;
            }
        }

        /// <summary>
        /// True when the query names the same drive and a folder inside the subtree being scanned,
        /// as decided by FileOperations.IsPathInSubtree.
        /// </summary>
        public override bool IsScanning(Drive queriedDrive, string queriedFolderName)
        {
            return queriedDrive.PKDrive == this.drive.PKDrive && FileOperations.IsPathInSubtree(queriedFolderName, this.folderName);
        }

        /// <summary>
        /// Follows a move only when the scanned folder itself moves on the same drive; a move of a
        /// parent folder, or a path on another drive, leaves folderName unchanged.
        /// </summary>
        public void AdjustFolder(Drive driveOfPath, string oldPath, string newPath)
        {
            if (this.drive.PKDrive == driveOfPath.PKDrive &&
                this.folderName == MediaLibrary.GetFolderNamePart(oldPath))
            {
                this.folderName = MediaLibrary.GetFolderNamePart(newPath);
            }
        }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "ScanFolder({0})", this.folderName);
        }
    }
}
