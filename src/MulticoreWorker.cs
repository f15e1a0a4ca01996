using System;
using System.Collections.Generic;
using System.ComponentModel.Composition.Hosting;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Threading;
using Ellemex.Framework.GlobalMetadataStore;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmAppConfig;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Library.Diagnostics;

namespace Ellemex.MediaLibrary
{
    public class TagModifiedEventArgs : EventArgs
    {
        public Tag Tag { get; set; }

        public TagModifiedEventArgs()
        {
        }
    }
}

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Represents a base item that can be processed in a thread
    /// </summary>
    public abstract class MulticoreWorkerBase : IDisposable
    {
        private ManualResetEvent suspendHandle;
        private Thread thread;

        public bool IsRunning
        {
            get;
            private set;
        }

        public Func<bool> StopCallback
        {
            get;
            private set;
        }

        protected MulticoreWorkerBase(Func<bool> stopCallback)
        {
            suspendHandle = new ManualResetEvent(true);
            // A null callback is replaced with one that never requests a stop, so the loop can
            // invoke it without a null check.
            StopCallback = stopCallback ?? new Func<bool>(() => false);
        }

        /// <summary>
        /// Executed at the start of the thread
        /// </summary>
        protected virtual void OnStart()
        {
        }

        /// <summary>
        /// Executed at the end of the thread
        /// </summary>
        protected virtual void OnCompleted()
        {
        }

        /// <summary>
        /// Processes an item: it should take care about intensive
        /// operations, such as reading a file and parsing its content
        /// returns false to break the loop and terminate the thread
        /// </summary>
        protected abstract bool Process();

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        public void Start()
        {
            // Start runs only once. After Stop clears the thread, a second Start creates a new
            // thread while suspendHandle is already null, so that thread ends without processing
            // anything.
            if (thread != null)
            {
                return;
            }

            IsRunning = true;
            thread = new Thread(() =>
            {
                OnStart();
                try
                {
                    // The handle is read once, because Stop sets the field to null and disposes
                    // it. After Stop, a wait on the disposed handle throws, and the catch below
                    // ends the loop.
                    var suspendHandle = this.suspendHandle;
                    if (suspendHandle != null)
                    {
                        // WaitOne blocks while the worker is suspended. The stop callback is
                        // checked before each item, so a stop request takes effect between items,
                        // never in the middle of one.
                        while (suspendHandle.WaitOne() && !StopCallback.Invoke())
                        {
                            if (!this.Process())
                            {
                                break;
                            }
                        }
                    }
                }
                catch (Exception sc)
                {
                    MHStackTrace.Instance.Trace(sc);
                }
                finally
                {
                    OnCompleted();
                    IsRunning = false;
                }
            })
            {
                // The thread is named after the concrete worker type so it can be told apart in
                // traces and debuggers. It is a background thread, so it does not keep the process
                // alive.
                Name = GetType().ToString(),
                IsBackground = true
            };
            thread.Start();
        }

        public void Stop()
        {
            // Stop does not join the thread. It only disposes the suspend handle, so the thread
            // may still be inside Process when Stop returns.
            if (Interlocked.Exchange(ref thread, null) != null) // Only dispose the first time Stop is executed
            {
                var suspendHandle = this.suspendHandle;
                this.suspendHandle = null;
                if (suspendHandle != null)
                {
                    suspendHandle.Set(); // a suspended thread would otherwise wait on the disposed handle forever
                    suspendHandle.Dispose();
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Suspend()
        {
            var suspendHandle = this.suspendHandle;
            if (suspendHandle != null)
            {
                suspendHandle.Reset();
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1811:AvoidUncalledPrivateCode")]
        public void Resume()
        {
            var suspendHandle = this.suspendHandle;
            if (suspendHandle != null)
            {
                suspendHandle.Set();
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Stop();
            }
        }

        #endregion
    }

    public class MulticoreWorkerSet<T> : IDisposable where T : class
    {
        private List<MulticoreWorkerBase> workerList;

        /// <summary>
        /// Create a set of worker's items, also named thread-items
        /// </summary>
        /// <param name="collection">The collection to be distributed among the thread-items</param>
        /// <param name="isMulticoreSupport">true for multicore, false for a specific thread</param>
        /// <param name="itemFactory">The worker-item object factory</param>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Multi")]
        public MulticoreWorkerSet(IEnumerable<T> collection, bool isMulticoreSupport, Func<IEnumerable<T>, MulticoreWorkerBase> itemFactory)
        {
            IsMulticoreSupport = isMulticoreSupport;
            ItemFactory = itemFactory;
            if (collection != null)
            {
                ResetInternal(collection);
            }
        }

        public MulticoreWorkerSet(Func<IEnumerable<T>, MulticoreWorkerBase> itemFactory)
            : this(null, true, itemFactory)
        {
        }

        public bool IsMulticoreSupport
        {
            get;
            set;
        }

        private Func<IEnumerable<T>, MulticoreWorkerBase> ItemFactory
        {
            get;
            set;
        }

        public IEnumerable<MulticoreWorkerBase> Workers
        {
            get { return workerList; }
        }

        public bool IsRunning
        {
            get
            {
                var list = workerList;
                return (list != null) && list.Any(item => item.IsRunning);
            }
        }

        public void Reset(IEnumerable<T> collection)
        {
            if (collection == null)
            {
                throw new ArgumentNullException("collection");
            }

            ResetInternal(collection);
        }

        private void ResetInternal(IEnumerable<T> collection)
        {
            var cores = 1;
            var itemCount = collection.Count();

            // NUMBER_OF_PROCESSORS is read only in multicore mode; if it is missing or not a
            // number, TryParse fails and one core is used. With multicore off, cores stays 1.
            if (IsMulticoreSupport && int.TryParse(Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS"), out cores) == false)
            {
                cores = 1;
            }

            // On more than two processors one core is left free and no more workers are started
            // than there are items, so 8 processors and 3 items give 3 workers. With one or two
            // processors, or with multicore off, cores stays as parsed or 1.
            if (cores > 2)
                cores = Math.Min(cores - 1, itemCount);

            // On a 32-bit operating system work always runs on a single worker, whatever the
            // processor count.
            if (!Environment.Is64BitOperatingSystem)
            {
                cores = 1;
            }

            // An empty collection can make cores 0 above; this floor keeps the division below from
            // dividing by zero.
            cores = Math.Max(1, cores);

            // Ceiling division, so every item lands in some chunk: 10 items over 3 cores gives
            // length 4, and chunks of 4, 4 and 2.
            var length = (itemCount + cores - 1) / cores;

            // The old list is swapped out atomically, so a concurrent Reset or Clear cannot stop
            // and dispose the same workers twice.
            var workers = Interlocked.Exchange(ref workerList, null);
            if (workers != null)
            {
                foreach (var worker in workers)
                {
                    worker.Stop();
                    worker.Dispose();
                }
            }

            // An empty collection leaves workerList null, so IsRunning is false and Suspend and
            // Resume do nothing.
            if (collection.Any())
            {
                workerList = new List<MulticoreWorkerBase>();

                for (var i = 0; i < cores; i++)
                {
                    // Each chunk is copied with ToList, so a worker never re-enumerates the source
                    // collection. When chunks run out, a trailing worker can get an empty list.
                    var item = ItemFactory(collection.Skip(i * length).Take(length).ToList());
                    item.Start();
                    workerList.Add(item);
                }
            }
        }

        public void Suspend()
        {
            var list = workerList;
            if (list == null)
            {
                return;
            }

            foreach (var worker in list)
            {
                worker.Suspend();
            }
        }

        public void Resume()
        {
            var list = workerList;
            if (list == null)
            {
                return;
            }

            foreach (var worker in list)
            {
                worker.Resume();
            }
        }

        public void Clear()
        {
            var workers = Interlocked.Exchange(ref workerList, null);
            if (workers != null)
            {
                foreach (var worker in workers)
                {
                    worker.Dispose();
                }
            }
        }

        #region IDisposable Members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                Clear();
            }
        }

        #endregion
    }
}

namespace Ellemex.MediaLibrary
{
    public static class PlaylistExtensions
    {
        /// <summary>
        /// Returns true only if at least one position changed, so callers can skip saving when
        /// nothing moved.
        /// </summary>
        public static bool Reposition(this Playlist playlist)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            bool moved = false;
            // Entries are renumbered from 1 in position order, and entries that are dead or deleted
            // are skipped. Only the Position values are changed, and saving them is left to the
            // caller.
            var playlistFileQuery = playlist.MediaLibrary.Entities.PlaylistFile.Where(playlistFile => playlistFile.FKPlaylist == playlist.PKPlaylist).OrderBy(playlistFile => playlistFile.Position);
            int playlistPosition = 1;

            foreach (var file in playlistFileQuery)
            {
                if ((file.IsObjectAlive == false) || (file.IsDeleted == true))
                {
                    continue;
                }

                if (file.Position != playlistPosition)
                {
                    moved = true;
                    file.Position = playlistPosition;
                }

                playlistPosition++;
            }

            return moved;
        }

        /// <summary>
        /// Entries already marked deleted are skipped. The method returns true only if at least one
        /// entry was actually deleted, and it does not reposition the rest.
        /// </summary>
        public static bool RemoveFiles(this Playlist playlist, System.Collections.Generic.IEnumerable<PlaylistFile> files)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            if (files == null)
            {
                throw new System.ArgumentNullException("files");
            }

            var playlistRemoved = false;
            if (files.Any() == true)
            {
                foreach (var playlistFile in files)
                {
                    if (playlistFile.IsDeleted)
                    {
                        continue;
                    }

                    playlistRemoved = true;
                    PlaylistFile.Delete(playlistFile);
                }
            }

            return playlistRemoved;
        }
    }
}

namespace Ellemex.MediaLibrary
{
    public static class SmmComponents
    {
        private static SmmDependencyBuilder dependencyBuilder;
        private static CompositionContainer mefContainer;

        private static Lazy<IGlobalMetadataProvider> globalMetadataProvider;
        private static Lazy<IGlobalMetadataStore> globalMetadataStore;
        private static Lazy<ISimpleIpc> simpleIpc;
        private static Lazy<IGlobalThumbnailProvider> globalThumbnailProvider;
        private static Lazy<IGlobalStreamThumbnailProvider> globalStreamThumbnailProvider;
        private static IObjectIdPathMapper pathMapper;
        private static Lazy<ISharedIndexedFolderSettings> indexerSettings;

        private static int numberOfCallsToShutdown = 0;
        private const string backSuffix = "_bk";

        /// <summary>
        /// A composition failure during static init goes through the same corruption handling as
        /// the accessors do. Any other exception makes the type unusable.
        /// </summary>
        static SmmComponents()
        {
            Trace.SetMark(typeof(SmmComponents).FullName + " (.cctor)");

            try
            {
                initialize();
            }
            catch (System.ComponentModel.Composition.CompositionException ex)
            {
                HandleSmmInitException(ex);
            }
        }

        #region Private methods

        private static void initialize()
        {
            mefContainer = GetCompositionContainer();
            globalMetadataProvider = mefContainer.GetExport<IGlobalMetadataProvider>();
            globalMetadataStore = mefContainer.GetExport<IGlobalMetadataStore>();
            simpleIpc = mefContainer.GetExport<ISimpleIpc>();
            globalThumbnailProvider = mefContainer.GetExport<IGlobalThumbnailProvider>();
            globalStreamThumbnailProvider = mefContainer.GetExport<IGlobalStreamThumbnailProvider>();
            pathMapper = mefContainer.GetExportedValue<IObjectIdPathMapper>();
            indexerSettings = mefContainer.GetExport<ISharedIndexedFolderSettings>();
        }

        private static void Release()
        {
            if (dependencyBuilder != null)
            {
                dependencyBuilder.Shutdown();
                dependencyBuilder = null;
                mefContainer = null;
            }

            globalMetadataProvider = null;
            globalMetadataStore = null;
            simpleIpc = null;
            globalThumbnailProvider = null;
            globalStreamThumbnailProvider = null;
            pathMapper = null;
            indexerSettings = null;
        }

        private static CompositionContainer GetCompositionContainer()
        {
            dependencyBuilder = new SmmDependencyBuilder();
            return dependencyBuilder.CreateCompositionContainer(SmmLocationOverridePolicies.None, PolicyParameters.None);
        }

        #endregion

        #region Public API

        /// <summary>
        /// Each accessor retries once after HandleSmmInitException has backed up the stores and
        /// recomposed. If the retry throws, that exception reaches the caller.
        /// </summary>
        public static IGlobalMetadataProvider GlobalMetadataProvider
        {
            get
            {
                try
                {
                    return globalMetadataProvider.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalMetadataProvider.Value;
                }
            }
        }

        public static IGlobalMetadataStore GlobalMetadataStore
        {
            get
            {
                try
                {
                    return globalMetadataStore.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalMetadataStore.Value;
                }
            }
        }

        /// <summary>
        /// Returns the Lazy without evaluating it, so the catch cannot fire here. A composition
        /// failure surfaces later, when the caller reads Value.
        /// </summary>
        public static Lazy<ISimpleIpc> LazySimpleIpc
        {
            get
            {
                try
                {
                    return simpleIpc;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return simpleIpc;
                }
            }
        }

        public static ISimpleIpc SimpleIpc
        {
            get
            {
                try
                {
                    return simpleIpc.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return simpleIpc.Value;
                }
            }
        }

        public static IGlobalThumbnailProvider GlobalThumbnailProvider
        {
            get
            {
                try
                {
                    return globalThumbnailProvider.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalThumbnailProvider.Value;
                }
            }
        }

        public static IGlobalStreamThumbnailProvider GlobalStreamThumbnailProvider
        {
            get
            {
                try
                {
                    return globalStreamThumbnailProvider.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return globalStreamThumbnailProvider.Value;
                }
            }
        }

        public static IObjectIdPathMapper PathMapper
        {
            get
            {
                try
                {
                    return pathMapper;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return pathMapper;
                }
            }
        }

        public static ISharedIndexedFolderSettings SharedIndexerSettings
        {
            get
            {
                try
                {
                    return indexerSettings.Value;
                }
                catch (System.ComponentModel.Composition.CompositionException ex)
                {
                    HandleSmmInitException(ex);
                    return indexerSettings.Value;
                }
            }
        }

        /// <summary>
        /// Only the first call releases the services. Later calls leave the fields as they are;
        /// HandleSmmInitException releases them itself, so a recovery leaves this call in force.
        /// </summary>
        public static void Shutdown()
        {
            if (Interlocked.Increment(ref numberOfCallsToShutdown) == 1)
            {
                Release();
            }
        }

        #endregion

        #region Backup transaction 

        /// <summary>
        /// The existing path is renamed to path + "_bk", and any older backup is deleted first.
        /// Each successful move is recorded as original -&gt; (backup, isDirectory) so it can be
        /// rolled back.
        /// </summary>
        private static void BackupCorruptedStorage(string path, bool isDirectory, System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>>> changedFolders)
        {
            try
            {
                string _path = path + backSuffix;
                if (isDirectory)
                {
                    if (Directory.Exists(_path))
                        Directory.Delete(_path, true);

                    Directory.Move(path, _path);
                }
                else
                {
                    if (System.IO.File.Exists(_path))
                        System.IO.File.Delete(_path);

                    System.IO.File.Move(path, _path);
                }

                var dest_path = new System.Collections.Generic.KeyValuePair<string, bool>(_path, isDirectory);
                changedFolders.Add(new System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>>(path, dest_path));
            }
            catch (DirectoryNotFoundException)
            {
                // There is nothing to backup but, we dont rethrow smmException because this has nothing to do with why we are here.
            }
            catch (FileNotFoundException)
            {
                // There is nothing to backup but, we dont rethrow smmException because this has nothing to do with why we are here.
            }
        }

        private static void StartBackupTransaction(Exception smmException)
        {
            var changedFolders = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>>>();
            try
            {
                // The shared-data folder and both database files are backed up together; if one
                // move fails, the ones already done are undone.
                BackupCorruptedStorage(DefaultSettings.BaseDirectoryForSharedData, true, changedFolders);
                BackupCorruptedStorage(MediaLibraries.GetDataStoreFilePath(Ellemex.MediaLibrary.MediaLibraries.LocalFileNamePrefix), false, changedFolders);
                BackupCorruptedStorage(MediaLibraries.GetDataStoreFilePath(Ellemex.MediaLibrary.MediaLibraries.DeviceFileNamePrefix), false, changedFolders);
            }
            catch (IOException)
            {
                // If it is not possible to move all the corrupted files, it's better to restore this state because otherwise it will not be possible to start and index those files.
                foreach (System.Collections.Generic.KeyValuePair<string, System.Collections.Generic.KeyValuePair<string, bool>> item in changedFolders)
                {
                    if (item.Value.Value)
                        Directory.Move(item.Value.Key, item.Key);
                    else
                        System.IO.File.Move(item.Value.Key, item.Key);
                }

                throw smmException; // It has no sense to rinit smm now. We are already in this exception and we are having problems. For that reason we throw it again..
            }
        }

        private static void HandleSmmInitException(System.ComponentModel.Composition.CompositionException ex)
        {
            // Only a metadata-store database failure or a path-mapper failure counts as
            // recoverable corruption. Every other composition failure is rethrown.
            var dbException = SmmDependencyBuilder.TryFindException(ex, typeof(GlobalMetadataStoreDatabaseException), false);
            if (dbException == null)
            {
                dbException = SmmDependencyBuilder.TryFindException(ex, typeof(PathMapperException), false);
            }

            if (dbException != null)
            {
                // The order matters: services are released before their storage is moved away, and
                // they are composed again only after the backup succeeds.
                SmmComponents.Release();
                SmmComponents.StartBackupTransaction(dbException);
                SmmComponents.initialize();
            }
            else
            {
                throw ex; //throwing this exception we ensure that we exit the application, because we can not handle it..
            }
        }
        #endregion
    }
}

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// All our loaded data stores... Our main database files. Device database
    /// is currently not implemented, and Local database is the application state and exists
    /// in the same database file as the existing database.
    /// </summary>
    public static class MediaLibraries
    {
        private static Func<LibraryAdapter> localLibraryFactory;
        private static Func<LibraryAdapter> deviceLibraryFactory;
        private static Func<LibraryAdapter> backupLibraryFactory;

        public const string LocalFileNamePrefix = "MediaHub";
        public const string DeviceFileNamePrefix = "MediaHub_Device";

        public static void SetLocalLibrary(Func<LibraryAdapter> factory)
        {
            localLibraryFactory = factory;
        }

        /// <summary>
        /// Each read calls the factory again; whether the same instance comes back depends on the
        /// factory. It returns null until a factory has been set.
        /// </summary>
        public static LibraryAdapter LocalLibrary
        {
            get
            {
                if (localLibraryFactory != null)
                {
                    return localLibraryFactory();
                }

                return null;
            }
        }

        public static void SetDeviceLibrary(Func<LibraryAdapter> factory)
        {
            deviceLibraryFactory = factory;
        }

        public static LibraryAdapter DeviceLibrary
        {
            get
            {
                if (deviceLibraryFactory != null)
                {
                    return deviceLibraryFactory();
                }

                return null;
            }
        }

        public static void SetBackupLibrary(Func<LibraryAdapter> factory)
        {
            backupLibraryFactory = factory;
        }

        public static LibraryAdapter BackupLibrary
        {
            get
            {
                if (backupLibraryFactory != null)
                {
                    return backupLibraryFactory();
                }

                return null;
            }
        }

        /// <summary>
        /// The exception is passed on to the local and device libraries only. The backup library is
        /// not notified.
        /// </summary>
        public static void ProcessSmmException(Exception ex)
        {
            if (LocalLibrary != null)
            {
                LocalLibrary.ProcessSmmException(ex);
            }
            if (DeviceLibrary != null)
            {
                DeviceLibrary.ProcessSmmException(ex);
            }
        }

        internal static string GetDataStoreFilePath(string fileNamePrefix)
        {
            return Ellemex.MediaLibrary.MediaLibrary.GetCurrentDatabaseFilePath(fileNamePrefix);
        }
    }
}
