/*
 * Keeps an ordered queue of scanning tasks that one low-priority background thread runs one at a
 * time, and starts thumbnail extraction when the queue is empty. Folder configuration changes,
 * file watcher notifications, device changes and Windows library changes all turn into tasks,
 * mostly on the media library's dispatcher. The scheduledTasks list is the lock for the queue, for
 * unfinishedTasks and for the checks on currentTask. The two running-task fields are swapped with
 * Interlocked, so readers copy them to a local first. After a producer adds tasks it sets
 * processEvent to wake the worker. ProcessImmediately reorders the queue so urgent work runs
 * before background scans. AbortFolderScanning parks pending work in unfinishedTasks, and
 * UpdateFolderScanning queues it again.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Framework.Foundation;
using Ellemex.Library;
using Ellemex.MediaLibrary.FolderManagement;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Scans folders for media files and updates the database.
    /// </summary>
    public class FileScanner : IDisposable
    {
        private readonly MediaLibrary mediaLibrary;
        /// <summary>
        /// All tasks run on this thread's dispatcher, inside the ProcessScheduledTasks loop queued
        /// by the constructor.
        /// </summary>
        private readonly ThreadWithDispatcher backgroundScanningThread = new BackgroundThreadWithDispatcher("FileScanner.BackgroundScanning", ApartmentState.MTA, ThreadPriority.Lowest);
        /// <summary>
        /// Set by the worker before it runs a task and cleared by StopCurrentTask; other threads
        /// read it without a lock, so they copy it to a local before testing it.
        /// </summary>
        private ScanningTask currentTask;
        /// <summary>
        /// Queue drained from the front by the worker thread; this list is also the lock object for
        /// every queue change and for unfinishedTasks.
        /// </summary>
        private List<ScanningTask> scheduledTasks = new List<ScanningTask>();
        /// <summary>
        /// Holds the tasks that AbortFolderScanning took out of the queue, in their original order,
        /// until UpdateFolderScanning queues them again.
        /// </summary>
        private readonly List<ScanningTask> unfinishedTasks = new List<ScanningTask>();
        /// <summary>
        /// Manual-reset event that wakes the worker. The worker checks the queue and resets the
        /// event inside the same lock, so a task that is added and then followed by Set is never
        /// missed.
        /// </summary>
        private readonly EventWaitHandle processEvent = new ManualResetEvent(false);
        private readonly SummarizingFileWatcher fileWatcher = new SummarizingFileWatcher();
        private readonly FileScannerSettings settings;
        /// <summary>
        /// Interval handed to each ScanFolder created by AddFolder; StartFolderScanning replaces
        /// the 1.5 second default.
        /// </summary>
        private TimeSpan updateInterval = TimeSpan.FromSeconds(1.5);
        /// <summary>
        /// The worker starts a new thumbnail extraction only when this is true and the queue is
        /// empty; the worker clears it when it starts one.
        /// </summary>
        private bool isThumbnailExtractionRequired = true;
        private ScanningTask thumbnailExtractionTask;
        /// <summary>
        /// Starts signaled; Suspend resets it and Resume sets it again, and it is exposed through
        /// SerializeFileIO so other code can wait on it.
        /// </summary>
        private readonly EventWaitHandle serializeFileIO = new ManualResetEvent(true);
        private WindowsLibrariesWatcher windowsLibrariesWatcher;
        private ProcessingState processingState;

        /// <summary>
        /// Initializes a new instance of <see cref="FileScanner"/>.
        /// </summary>
        /// <param name="mediaLibrary">The owning <see cref="MediaLibrary"/>.</param>
        public FileScanner ( MediaLibrary mediaLibrary )
        {
            this.mediaLibrary = mediaLibrary;

            settings = new FileScannerSettings(mediaLibrary);
            fileWatcher.FileChanged += fileWatcher_FileChanged;

            // The worker loop never returns, so once it starts at ContextIdle it occupies the
            // background dispatcher for the life of the thread.
            backgroundScanningThread.Dispatcher.BeginInvoke(new Action(ProcessScheduledTasks), DispatcherPriority.ContextIdle);
            // The Windows library check waits until the library's own dispatcher is idle, after
            // construction has finished.
            this.mediaLibrary.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                {
                    if (IndexedFolderCollection.IsWindowsLibraryIntegrationEnabled())
                    {
                        WindowsLibraryWatching(true);
                    }
                })
                );
        }

        /// <summary>
        /// Gets or sets the current ProcessingState of this <see cref="FileScanner"/>.
        /// </summary>
        public ProcessingState ProcessingState
        {
            get { return processingState; }

            set
            {
                // Only real transitions raise a notification, so the worker can set Running before
                // each task while clients get one Started event per burst of work.
                if ( processingState != value )
                {
                    processingState = value;

                    if ( processingState == ProcessingState.Running )
                    {
                        // A null file in the event args marks a state change rather than a scanned
                        // file.
                        FileScannedNotification(new MediaLibraryFileScanEventArgs(null, MediaLibraryFileScanAction.Started));
                    }

                    if ( processingState == ProcessingState.Finished )
                    {
                        FileScannedNotification(new MediaLibraryFileScanEventArgs(null, MediaLibraryFileScanAction.Finished));
                    }
                }
            }
        }

        /// <summary>
        /// Gets the <see cref="FileScannerSettings"/> of this <see cref="FileScanner"/>.
        /// </summary>
        public FileScannerSettings Settings
        {
            // Settings held by the media library take precedence; the instance created in the
            // constructor is used only while the library has none.
            get { return mediaLibrary.FileScannerSettings ?? settings; }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="FileScanner"/> is currently scanning its indexed folders.
        /// </summary>
        public bool IsFileScanRunning
        {
            get
            {
                // The worker or a stop call can swap the field to null at any moment, so it is
                // read once into a local.
                var task = currentTask;

                return task != null && task.State != TaskState.Finished;
            }
        }

        /// <summary>
        /// Gets a value indicating whether this <see cref="FileScanner"/> is currently extracting thumbnails from indexed files.
        /// </summary>
        public bool IsThumbnailExtractionRunning
        {
            get
            {
                var task = thumbnailExtractionTask;

                return task != null && task.State != TaskState.Finished;
            }
        }

        /// <summary>
        /// Gets a <see cref="EventWaitHandle"/> controlling IO to media database files.
        /// </summary>
        public EventWaitHandle SerializeFileIO
        {
            get { return serializeFileIO; }
        }

        /// <summary>
        /// Requests an assessment wether thumbnails should be extracted from the files on the map.
        /// </summary>
        public void RequestThumbnailExtraction()
        {
            // Only the flag is set; the event is not signaled, so extraction begins the next time
            // the worker finds the queue empty.
            isThumbnailExtractionRequired = true;
        }

        /// <summary>
        /// Static cache shared by all instances; the property below compiles the query the first
        /// time it is read.
        /// </summary>
        private static Func<Entities, IQueryable<ScanFolderQueryRow>> compiledScanFolderQuery;

        /// <summary>
        /// Joins each folder configuration to its drive and keeps only rows whose drive is
        /// connected.
        /// </summary>
        private static Func<Entities, IQueryable<ScanFolderQueryRow>> CompiledScanFolderQuery
        {
            get
            {
                if ( compiledScanFolderQuery == null )
                {
                    compiledScanFolderQuery = CompiledQuery.Compile<Entities, IQueryable<ScanFolderQueryRow>>(
                        entities => from folderConfiguration in entities.FolderConfiguration
                                    from drive in entities.Drive
                                    where folderConfiguration.FKDrive == drive.PKDrive && drive.IsConnected
                                    select new ScanFolderQueryRow
                                    {
                                        Drive = drive,
                                        FolderName = folderConfiguration.FolderName
                                    });
                }
                return compiledScanFolderQuery;
            }
        }

        /// <summary>
        /// Starts scanning configured folders for media files.
        /// </summary>
        /// <param name="databaseUpdateInterval">Duration during which no database updates occur.</param>
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling")]
        public void StartFolderScanning ( TimeSpan databaseUpdateInterval )
        {
            // New ScanFolder tasks created below pick up this interval through AddFolder.
            updateInterval = databaseUpdateInterval;
            isThumbnailExtractionRequired = true;

            // The query and the directory checks run later on the library dispatcher at
            // SystemIdle, so this method returns before any task is queued.
            mediaLibrary.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
                {
                    var rows = CompiledScanFolderQuery.Invoke(mediaLibrary.Entities);

                    foreach (var row in rows)
                    {
                        lock (scheduledTasks)
                        {
                            // There are three cases. If the folder exists, it is watched and a
                            // scan is queued. If the drive is there but the folder is gone, its
                            // entries are deleted. If the drive itself is missing, the case is
                            // only logged and the entries are kept.
                            if (Directory.Exists(row.Drive.DriveName + row.FolderName))
                            {
                                AddFolder(row.Drive, row.FolderName);
                            }
                            else if (FileOperations.IsDriveAvailable(row.Drive.DriveName))
                            {
                                RemoveFolder(row.Drive, row.FolderName);
                            }
                            else
                            {
                                Trace.TraceInformation(string.Format(CultureInfo.CurrentCulture, "---> Folder {0} {1} not available", row.Drive.DriveName, row.FolderName));
                            }
                        }
                    }
                    // CleanUp is added after every folder scan queued here, so it runs after them
                    // unless ProcessImmediately puts other work ahead.
                    lock (scheduledTasks)
                    {
                        scheduledTasks.Add(new CleanUp(mediaLibrary));
                    }

                    // One signal after the whole batch wakes the worker once instead of for each
                    // folder.
                    processEvent.Set();
                }));
        }

        /// <summary>
        /// Updates folder scanning in order to reflect changed <paramref name="foldersToRemove"/> and <paramref name="foldersToAdd"/>.
        /// </summary>
        public void UpdateFolderScanning ( IEnumerable<IndexedFolder> foldersToRemove, IEnumerable<IndexedFolder> foldersToAdd )
        {
            // Removals are handled first, so the deletions are queued before any new folder scan
            // below.
            RemoveFolders(foldersToRemove, foldersToAdd);
            if ( Settings.RemoveSmallFiles )
            {
                // RemoveSmallFiles goes in through ProcessImmediately, so it runs ahead of any
                // queued folder scans.
                ProcessImmediately(new RemoveSmallFiles(this, mediaLibrary));
            }
            // A rescan drops the queued folder scans (not the deletions queued above) and the running
            // work, then queues a full scan of all configured folders. unfinishedTasks is left as it is.
            if ( Settings.RescanFiles )
            {
                lock ( scheduledTasks )
                {
                    scheduledTasks.RemoveAll(t => t.Priority == TaskPriority.Background);
                }
                StopCurrentTask();
                StopThumbnailExtraction();

                StartFolderScanning(updateInterval);
            }
            else if ( foldersToAdd.Any() || unfinishedTasks.Any() )
            {
                // Extraction is stopped before the new scans are queued, so it cannot compete with
                // them; StopThumbnailExtraction sets the flag again if extraction had not
                // finished.
                StopThumbnailExtraction();

                lock ( scheduledTasks )
                {
                    foreach ( var folder in foldersToAdd )
                    {
                        var configuration = folder.FolderConfiguration;

                        AddFolder(GetDriveFromFolderConfiguration(configuration), configuration.FolderName);

                        isThumbnailExtractionRequired = true;
                    }

                    // Parked tasks go in after the new folder scans, with their stop request
                    // cleared so they run to completion.
                    foreach ( var task in unfinishedTasks )
                    {
                        task.StopScanningRequested = false;
                        scheduledTasks.Add(task);
                    }
                    unfinishedTasks.Clear();

                    processEvent.Set();
                }
            }
        }

        /// <summary>
        /// Aborts folder scanning while pending tasks are backed up for further processing.
        /// </summary>
        public void AbortFolderScanning ()
        {
            lock ( scheduledTasks )
            {
                // The current task is asked to stop rather than stopped. Unless it has finished, it
                // is kept with the queued tasks in unfinishedTasks so UpdateFolderScanning can
                // queue them again.
                if ( currentTask != null && currentTask.State != TaskState.Finished )
                {
                    unfinishedTasks.Add(currentTask);
                    currentTask.StopScanningRequested = true;
                }

                // Queued tasks are added after the interrupted current task, so requeuing them
                // keeps their original order.
                unfinishedTasks.AddRange(scheduledTasks);

                scheduledTasks.Clear();
            }

            StopThumbnailExtraction();

            // Raises the Finished notification now, even though the current task may still be
            // running until it honors its stop request.
            ProcessingState = ProcessingState.Finished;
        }

        /// <summary>
        /// Entries under a removed folder are deleted, except for folders being added in the same
        /// update that lie inside it. For example, if C:\Photos is removed and C:\Photos\Trips is
        /// added, the Trips entries are excluded from the deletion.
        /// </summary>
        private void RemoveFolders ( IEnumerable<IndexedFolder> foldersToRemove, IEnumerable<IndexedFolder> foldersToAdd )
        {
            foreach ( var indexedFolder in foldersToRemove )
            {
                var configuration = indexedFolder.FolderConfiguration;
                var drive = GetDriveFromFolderConfiguration(configuration);
                var exclusionList = from f in foldersToAdd
                                  where f.IsSubfolderOf(indexedFolder)
                                  select MediaLibrary.GetFolderNamePart(f.FolderPath);

                RemoveFolder(drive, configuration.FolderName, exclusionList);
            }
        }

        /// <summary>
        /// The order of steps matters. Watching stops first, so no new events arrive. Then scans of
        /// this folder are cancelled, so they cannot add entries back. Only then is the deletion
        /// queued.
        /// </summary>
        private void RemoveFolder ( Drive drive, string folderName, IEnumerable<string> exclusionList )
        {
            var folderPath = drive.DriveName + folderName;

            fileWatcher.RemoveFolder(folderPath);

            StopThumbnailExtraction();
            StopFolderBeingScanned(drive, folderName);

            ProcessImmediately(new DeleteFolder(drive, folderName, exclusionList, this, mediaLibrary));
        }

        /// <summary>
        /// The drive navigation property is read on the library dispatcher, and the boxed result is
        /// cast back to a Drive.
        /// </summary>
        private Drive GetDriveFromFolderConfiguration ( FolderConfiguration configuration )
        {
            object drive;

            mediaLibrary.Dispatcher.TryInvoke(new Func<Drive>(() => configuration.Drive), out drive);

            return ( Drive )drive;
        }

        /// <summary>
        /// Only queues the scan and starts watching; callers must set processEvent themselves.
        /// Monitor locks are reentrant, so callers that already hold the lock can call this.
        /// </summary>
        private void AddFolder ( Drive drive, string folderName )
        {
            lock ( scheduledTasks )
            {
                scheduledTasks.Add(new ScanFolder(drive, folderName, updateInterval, this, mediaLibrary));
            }

            fileWatcher.AddFolder(drive.DriveName + folderName);
        }

        /// <summary>
        /// Same steps as the overload above, without an exclusion list, so every entry under the
        /// folder is deleted.
        /// </summary>
        private void RemoveFolder ( Drive drive, string folderName )
        {
            var folderPath = drive.DriveName + folderName;

            fileWatcher.RemoveFolder(folderPath);

            StopThumbnailExtraction();
            StopFolderBeingScanned(drive, folderName);

            ProcessImmediately(new DeleteFolder(drive, folderName, this, mediaLibrary));
        }

        /// <summary>
        /// Takes a full path and splits off the folder-name part, then follows the same steps as
        /// RemoveFolder.
        /// </summary>
        private void RemoveFolderPath ( Drive drive, string folderPath )
        {
            var folderName = MediaLibrary.GetFolderNamePart(folderPath);

            fileWatcher.RemoveFolder(folderPath);

            StopThumbnailExtraction();
            StopFolderBeingScanned(drive, folderName);

            ProcessImmediately(new DeleteFolder(drive, folderName, this, mediaLibrary));
        }

        /// <summary>
        /// The field is cleared before Stop is called, so the worker and
        /// IsThumbnailExtractionRunning see no extraction from then on.
        /// </summary>
        private void StopThumbnailExtraction ()
        {
            var task = thumbnailExtractionTask;

            if ( task != null )
            {
                // Using |= keeps a request that is already pending; an interrupted extraction also
                // raises one, so the work starts again later.
                isThumbnailExtractionRequired |= task.State != TaskState.Finished;

                Interlocked.Exchange(ref thumbnailExtractionTask, null);

                task.Stop();
            }
        }

        /// <summary>
        /// Cancels all work on one folder. A running scan of it is stopped, and the first matching
        /// task is removed from the queue and from the parked list.
        /// </summary>
        private void StopFolderBeingScanned ( Drive drive, string folderName )
        {
            lock ( scheduledTasks )
            {
                if ( currentTask != null && currentTask.IsScanning(drive, folderName) )
                {
                    StopCurrentTask();
                }
                foreach ( var task in scheduledTasks )
                {
                    if ( task.IsScanning(drive, folderName) )
                    {
                        // The break is needed because changing a List during its foreach would
                        // throw on the next step; it also means only the first match is removed.
                        scheduledTasks.Remove(task);
                        break;
                    }
                }
                foreach ( var task in unfinishedTasks )
                {
                    if ( task.IsScanning(drive, folderName) )
                    {
                        unfinishedTasks.Remove(task);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Clearing the field before Stop means IsFileScanRunning reports false at once, and
        /// ProcessImmediately will not interrupt the same task twice.
        /// </summary>
        private void StopCurrentTask ()
        {
            var task = currentTask;

            if ( task != null )
            {
                Interlocked.Exchange(ref currentTask, null);

                task.Stop();
            }
        }

        /// <summary>
        /// Worker loop on the background thread; it blocks until the first Set, and then it
        /// alternates between running queued tasks and waiting.
        /// </summary>
        private void ProcessScheduledTasks ()
        {
            processEvent.WaitOne();

            while ( true )
            {
                ScanningTask task = null;

                lock ( scheduledTasks )
                {
                    if ( scheduledTasks.Count > 0 )
                    {
                        // Takes tasks in queue order, which is why ProcessImmediately puts urgent
                        // work at the front.
                        task = scheduledTasks.First();
                        scheduledTasks.Remove(task);

                        // Clears any stop request left by AbortFolderScanning, so a requeued task
                        // starts fresh.
                        task.StopScanningRequested = false;
                    }
                    else
                    {
                        task = null;
                    }

                    // Resetting while the lock is still held makes sure a producer's Set after
                    // this point wakes the next WaitOne.
                    processEvent.Reset();
                }

                if ( task != null )
                {
                    // The task is published before it runs, so stop calls and IsAlreadyScanning
                    // can find it.
                    Interlocked.Exchange(ref currentTask, task);

                    ProcessingState = ProcessingState.Running;

                    Trace.TraceInformation("===> executing " + task);

                    // Runs to completion on this thread; Stop or StopScanningRequested from other
                    // threads is how it is cut short.
                    task.Execute();
                }
                    // no scanning tasks 
                else
                {
                    var thumbnailExtraction = thumbnailExtractionTask;

                    // A new extraction starts only when one was requested and no earlier one is
                    // still running.
                    if ( isThumbnailExtractionRequired &&
                        ( thumbnailExtraction == null || thumbnailExtraction.State == TaskState.Finished ) )
                    {
                        isThumbnailExtractionRequired = false;

                        Interlocked.Exchange(ref thumbnailExtractionTask, new ThumbnailExtraction(this, mediaLibrary));

                        thumbnailExtraction = thumbnailExtractionTask;

                        Trace.TraceInformation("===> starting " + thumbnailExtraction);

                        ProcessingState = ProcessingState.Running;

                        // Runs synchronously too, so queued tasks wait until it returns, usually
                        // after StopThumbnailExtraction, which ProcessImmediately calls.
                        thumbnailExtraction.Execute();
                    }

                    // Reached once the queue is empty, whether or not extraction ran, so clients
                    // receive Finished before the thread sleeps.
                    ProcessingState = ProcessingState.Finished;

                    processEvent.WaitOne();
                }
            }
        }

        /// <summary>
        /// Determines whether a file of the specified size and of the given MediaKind is below the configured minimum file size.
        /// </summary>
        public bool IsTooSmall(long size, MediaKind mediaKind)
        {
            // If SkipSmallFiles is off, nothing is too small. Media kinds other than image, video
            // and music are never too small. With skipping on, an image is too small when its size
            // is below ImageSizeThreshold.
            switch (mediaKind)
            {
                case MediaKind.Image:
                    return Settings.SkipSmallFiles && size < FileScannerSettings.ImageSizeThreshold;
                case MediaKind.Video:
                    return Settings.SkipSmallFiles && size < FileScannerSettings.VideoSizeThreshold;
                case MediaKind.Music:
                    return Settings.SkipSmallFiles && size < FileScannerSettings.MusicSizeThreshold;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Starts/Stops watching the Windows Library feature.
        /// </summary>
        public void WindowsLibraryWatching ( bool activate )
        {
            if ( activate )
            {
                // Whenever the watcher reports a library change, the default folder collection is
                // rebuilt and saved on the library dispatcher at ApplicationIdle, and the saved
                // differences are applied when that operation completes.
                windowsLibrariesWatcher = new WindowsLibrariesWatcher(() =>
                {
                    var operation = mediaLibrary.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Func<SupersedeDetectionResult>(() =>
                    {
                        var collection = IndexedFolderCollection.GetDefaultFolders(true);

                        return collection.SaveChanges();
                    }));

                    // The handler receives the operation as sender, and reads the
                    // SupersedeDetectionResult from it.
                    operation.Completed += UpdateWindowsLibraryFolderScanning;
                });
            }
            else
            {
                if ( windowsLibrariesWatcher != null )
                {
                    windowsLibrariesWatcher.Dispose();
                }

                windowsLibrariesWatcher = null;
            }
        }

        private void UpdateWindowsLibraryFolderScanning ( object sender, EventArgs e )
        {
            // If the result is null or of another type, nothing is done.
            var result = ( ( DispatcherOperation )sender ).Result as SupersedeDetectionResult;

            if ( result != null )
            {
                UpdateFolderScanning(result.RemovedFolders, result.NewFolders);
            }
        }

        /// <summary>
        /// Watcher events are moved to the library dispatcher at Input priority. IO-related
        /// exceptions are swallowed there, because files can vanish between the event and its
        /// handling; any other exception is rethrown on the dispatcher.
        /// </summary>
        private void fileWatcher_FileChanged ( object source, FileUpdateEventArgs e )
        {
            mediaLibrary.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
            {
                try
                {
                    ProcessWatcherEvent(e);
                }
                catch (Exception ex)
                {
                    if (ex.IsIORelatedException() == false)
                    {
                        throw;
                    }
                }
            }));
        }

        /// <summary>
        /// Works through the summarized changes in three groups. Updates are grouped by drive, and
        /// paths on drives with no connected match are skipped. New or changed directories get a
        /// folder scan, and supported files are gathered into one UpdateFiles job. Deletions go
        /// into one DeleteEntries job. Renames become one task each.
        /// </summary>
        private void ProcessWatcherEvent ( FileUpdateEventArgs e )
        {
            UpdateFiles updateJob = null;

            var byDrive = from file in e.Update
                          group file by MediaLibrary.GetDriveNamePart(file);

            foreach ( var group in byDrive )
            {
                var drive = mediaLibrary.FindConnectedDrive(group.Key);

                if ( drive != null )
                {
                    foreach ( var path in group )
                    {
                        if ( Directory.Exists(path) )
                        {
                            lock ( scheduledTasks )
                            {
                                var folderName = MediaLibrary.GetFolderNamePart(path);

                                // A folder already running or queued is not queued twice, so a
                                // burst of events inside one folder adds a single scan.
                                if ( !IsAlreadyScanning(drive, folderName) )
                                {
                                    // This scan uses a fixed one-second interval rather than the
                                    // interval set by StartFolderScanning.
                                    var scanFolder = new ScanFolder(drive, folderName, TimeSpan.FromSeconds(1), this, mediaLibrary);

                                    scheduledTasks.Add(scanFolder);

                                    processEvent.Set();
                                }
                            }
                        }
                        else if ( FileExtensions.IsSupported(path) )
                        {
                            // The job is created only when the first supported file appears, so
                            // events with no such files queue no update.
                            if ( updateJob == null )
                            {
                                updateJob = new UpdateFiles(this, mediaLibrary);
                            }

                            updateJob.Add(drive, path);
                        }
                    }
                }
            }

            if ( updateJob != null )
            {
                ProcessImmediately(updateJob);
            }

            // The deletion task is created and queued whenever there are deletions, even if none
            // of their drives is connected.
            if ( e.Delete.Any() )
            {
                var newScanningTask = new DeleteEntries(this, mediaLibrary);

                var deletionsByDrive = from file in e.Delete
                              group file by MediaLibrary.GetDriveNamePart(file);

                foreach ( var group in deletionsByDrive )
                {
                    var drive = mediaLibrary.FindConnectedDrive(group.Key);

                    if ( drive != null )
                    {
                        foreach ( var path in group )
                        {
                            newScanningTask.Add(drive, path);
                        }
                    }
                }

                ProcessImmediately(newScanningTask);
            }

            if ( e.Rename.Any() )
            {
                // Renames are grouped by the drive of the old name.
                var renamesByDrive = from file in e.Rename
                              group file by MediaLibrary.GetDriveNamePart(file.OldName);

                foreach ( var group in renamesByDrive )
                {
                    var drive = mediaLibrary.FindConnectedDrive(group.Key);

                    if ( drive != null )
                    {
                        foreach ( var param in group )
                        {
                            // The new name is checked because the old path no longer exists; a
                            // directory there means a folder rename.
                            if ( Directory.Exists(param.NewName) )
                            {
                                ProcessImmediately(new RenameFolder(param.OldName, drive, param.NewName, this, mediaLibrary));
                            }
                            else
                            {
                                ProcessImmediately(new RenameFile(param.OldName, drive, param.NewName, this, mediaLibrary));
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Processes the specified ScanningTask right away interrupting other operations in progress.
        /// </summary>
        public void ProcessImmediately ( ScanningTask task )
        {
            // Rebuilds the queue in this order: queued immediate tasks, the new task, and then, if
            // a background task is active, an IdleTask followed by that task; queued background
            // tasks come last. For example, queue [I1, B1] with B0 running and new I2 gives [I1,
            // I2, IdleTask, B0, B1].
            lock ( scheduledTasks )
            {
                // Thumbnail extraction is stopped too, because the worker cannot reach the queue
                // while extraction runs.
                StopThumbnailExtraction();

                // collect all immediate tasks
                var newTasks = new List<ScanningTask>();
                foreach ( var t in scheduledTasks )
                {
                    if ( t.Priority == TaskPriority.Immediate )
                    {
                        newTasks.Add(t);
                    }
                }

                newTasks.Add(task);

                var currentBackgroundTask = currentTask;

                if ( currentBackgroundTask != null && currentBackgroundTask.IsActiveBackgroundTask )
                {
                    // stop the background task
                    StopCurrentTask();

                    newTasks.Add(new IdleTask(null)); // force the ProcessScheduledTasks task to wait until we are done

                    // The interrupted task is requeued ahead of the other background tasks, so it
                    // resumes before them.
                    newTasks.Add(currentBackgroundTask); // add the background task to the end of queue
                }

                foreach ( var t in scheduledTasks )
                {
                    if ( t.Priority == TaskPriority.Background )
                    {
                        newTasks.Add(t);
                    }
                }

                // The worker thread takes tasks from the front, so the task passed here runs after
                // earlier immediate tasks but before all background work.
                // The list is refilled in place, so every lock keeps guarding the same object.
                scheduledTasks.Clear();
                scheduledTasks.AddRange(newTasks);

                processEvent.Set();
            }
        }

        /// <summary>
        /// Callers must hold the scheduledTasks lock, since the queue is enumerated here; parked
        /// tasks in unfinishedTasks are not checked.
        /// </summary>
        private bool IsAlreadyScanning ( Drive drive, string folderName )
        {
            if ( currentTask != null && currentTask.State != TaskState.Finished && currentTask.IsScanning(drive, folderName) )
            {
                return true;
            }

            foreach ( var t in scheduledTasks )
            {
                if ( t.IsScanning(drive, folderName) )
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Determines whether or not the specified path is watched.
        /// </summary>
        public bool IsWithinWatchedFolder ( string path )
        {
            // Answer comes entirely from the file watcher's own folder list.
            return fileWatcher.IsWithinWatchedFolder(path);
        }

        /// <summary>
        /// Adjusts the scanning of a folder when the folder is renamed.
        /// </summary>
        public void AdjustRenamedFolder ( Drive drive, string oldPath, string newPath )
        {
            // Watching moves to the new path first. Then every queued or parked ScanFolder adjusts
            // its folder; the running task is not touched here.
            fileWatcher.RenameFolder(oldPath, newPath);

            lock ( scheduledTasks )
            {
                foreach ( var scanningTask in scheduledTasks.Concat(unfinishedTasks) )
                {
                    var folderScan = scanningTask as ScanFolder;

                    if ( folderScan != null )
                    {
                        folderScan.AdjustFolder(drive, oldPath, newPath);
                    }
                }
            }
        }

        /// <summary>
        /// Suspend access to media database.
        /// </summary>
        public void Suspend ()
        {
            // Resetting the handle makes waiters on SerializeFileIO block until Resume.
            serializeFileIO.Reset();
        }

        /// <summary>
        /// Resume access to media database.
        /// </summary>
        public void Resume ()
        {
            serializeFileIO.Set();
        }

        /// <summary>
        /// Notifies the FileScanner about device changes.
        /// </summary>
        public void HandleDeviceChange ( Drive drive )
        {
            // Runs on the library dispatcher. For a connected drive, every configured folder on it
            // is watched and a scan is queued, and the worker is woken only if there was at least
            // one. For a disconnected drive, watching stops, but its queued tasks and database
            // entries are left alone.
            mediaLibrary.Dispatcher.BeginInvoke(new Action(() =>
            {
                if ( drive.IsConnected )
                {
                    var folderConfigurations = ( from item in mediaLibrary.Entities.FolderConfiguration
                                                 where item.FKDrive == drive.PKDrive
                                                 select item ).ToList();

                    if ( folderConfigurations.Any() )
                    {
                        foreach ( var configuration in folderConfigurations )
                        {
                            AddFolder(configuration.Drive, configuration.FolderName);
                        }

                        processEvent.Set();
                    }
                }
                else
                {
                    var configurations = CompiledConfigurationQueryByDrive.Invoke(mediaLibrary.Entities, drive).ToList();

                    foreach ( var configuration in configurations )
                    {
                        var folderPath = configuration.Drive.DriveName + configuration.FolderName;

                        fileWatcher.RemoveFolder(folderPath);
                    }
                }
            }));
        }

        /// <summary>
        /// Static cache for a query that selects every folder configuration on one drive, connected
        /// or not; it is compiled the first time the property below is read.
        /// </summary>
        private static Func<Entities, Drive, IQueryable<FolderConfiguration>> compiledConfigurationQueryByDrive;

        private static Func<Entities, Drive, IQueryable<FolderConfiguration>> CompiledConfigurationQueryByDrive
        {
            get
            {
                if ( compiledConfigurationQueryByDrive == null )
                {
                    compiledConfigurationQueryByDrive = CompiledQuery.Compile<Entities, Drive, IQueryable<FolderConfiguration>>(
                        ( entities, drive ) => from folderConfiguration in entities.FolderConfiguration
                                               where folderConfiguration.FKDrive == drive.PKDrive
                                               select folderConfiguration);
                }
                return compiledConfigurationQueryByDrive;
            }
        }

        /// <summary>
        /// The compiled query builds rows with an object initializer, which needs the parameterless
        /// constructor; FolderName starts as an empty string until it is set.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification = "Class is used by compiled query.")]
        private class ScanFolderQueryRow
        {
            public ScanFolderQueryRow() { }

            public ScanFolderQueryRow(Drive drive, string folderName)
            {
                Drive = drive;
                FolderName = folderName;
            }

            public Drive Drive;
            public string FolderName = string.Empty;
        }

        /// <summary>
        /// Raised when FileScanner has touched a media file.
        /// </summary>
        public event EventHandler<MediaLibraryFileScanEventArgs> FileScanned;

        /// <summary>
        /// Sends a notification about a processed media file and its addidional information to the Media Library Client.
        /// </summary>
        public void FileScannedNotification(MediaLibraryFileScanEventArgs args)
        {
            // Copying the delegate to a local means an unsubscribe on another thread between the
            // null check and the call cannot cause a null call.
            var handler = FileScanned;

            if (handler != null)
            {
                handler(this, args);
            }
        }

        /// <summary>
        /// Adds an task to process to the pending list
        /// </summary>
        internal void AddImportTask(ScanningTask task)
        {
            // Appends at the end of the queue without reordering, so the task runs after all work
            // already queued, unlike ProcessImmediately.
            lock (scheduledTasks)
            {
                scheduledTasks.Add(task);
            }

            processEvent.Set();
        }

        /// <summary>
        /// Releases the resources being held by this <see cref="FileScanner"/>.
        /// </summary>
        public void Dispose ()
        {
            // Finalization is suppressed because Dispose(true) has already done the cleanup.
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Releases the resources being held by this <see cref="FileScanner"/>.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "serializeFileIO")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "suspendFileIO")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "processEvent")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "backgroundScanningThread",
                         Justification = "Background thread")]
        [SuppressMessage("Microsoft.Usage", "CA2213:DisposableFieldsShouldBeDisposed", MessageId = "thumbnailExctractionThread")]
        protected virtual void Dispose ( bool disposing )
        {
            // Clears the pending extraction request, stops the running scan and extraction, and
            // releases the Windows library watcher. The background thread, wait handles and file
            // watcher are not disposed here.
            if ( disposing )
            {
                isThumbnailExtractionRequired = false;
                StopCurrentTask();
                StopThumbnailExtraction();

                if ( windowsLibrariesWatcher != null )
                {
                    windowsLibrariesWatcher.Dispose();
                }
            }
        }
    }
}
