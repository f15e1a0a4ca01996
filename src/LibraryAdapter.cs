/*
 * Gives access to a MediaLibrary through a dedicated foreground dispatcher thread. The library is
 * created on that thread the first time the MediaLibrary getter runs, and the Invoke and
 * BeginInvoke overloads marshal callbacks to it, running them inline when the caller is already
 * there. A static map from each dispatcher thread to its adapter lets FromThread find the adapter
 * from code on that thread and lets CloseAll close them all. After a load in writable mode, the
 * library's device, file, folder-rename, settings and indexed-folder events are re-raised through
 * the adapter's own events. A load that fails with one of three exception types leaves the library
 * null and retires the thread, while Close stops the task scheduler, raises MediaLibraryUnloading
 * and disposes the thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Ellemex.Library;
using Ellemex.MediaLibrary.FolderManagement;
using Ellemex.TaskSchedulerLib;
using System.Threading;
using System.Data;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Data.Entity.Core.EntityClient;

namespace Ellemex.MediaLibrary
{
    [SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable",
        Justification = "Close is more appropriate.")]
    public abstract class LibraryAdapter
    {
        private readonly string fileNamePrefix;

        /// <summary>
        /// Null until a load succeeds and again after the thread terminates; it is volatile because
        /// the getter reads it outside the lock as its fast path.
        /// </summary>
        private volatile MediaLibrary mediaLibrary;
        private readonly Ellemex.TaskSchedulerLib.TaskScheduler taskScheduler;
        /// <summary>
        /// Cleared after a failed load, on termination and in Close; once it is null, the
        /// MediaLibrary getter stops trying to load and returns the field as it is.
        /// </summary>
        private ForegroundThreadWithDispatcher thread = new ForegroundThreadWithDispatcher("MediaLibraryAdapter.DatabaseDispatcherThread", ApartmentState.MTA);
        private object syncMediaLibrary = new object();

        protected LibraryAdapter(string fileNamePrefix, bool isReadOnly, LibraryFeatures supportedFeatures)
        {
            this.fileNamePrefix = fileNamePrefix;

            this.IsReadOnly = isReadOnly;
            this.SupportedFeatures = supportedFeatures;

            // Registered under the dispatcher thread, not the creating thread, so FromThread finds
            // this adapter only from code running on the database thread.
            activeAdapters[thread.Thread] = this;

            this.taskScheduler = new TaskScheduler();
        }

        /// <summary>
        /// Shared by every adapter in the process; entries are added by the constructor and
        /// ShutdownFromUnitTest and removed by Close.
        /// </summary>
        private static Dictionary<Thread, LibraryAdapter> activeAdapters = new Dictionary<Thread, LibraryAdapter>();

        public event EventHandler<EventArgs> MediaLibraryLoaded;

        public event EventHandler<EventArgs> MediaLibraryUnloading;

        public event EventHandler<MediaLibraryDeviceChangedEventArgs> DeviceChanged;

        public event EventHandler<MediaLibraryFilesChangedEventArgs> FilesChanged;

        public event EventHandler<FolderRenameEventArgs> FolderRenamed;

        public event EventHandler<EventArgs> FileScannerSettingsChanged;

        public event EventHandler<IndexedFoldersChangedEventArgs> IndexedFoldersChanged;


        public bool IsReadOnly { get; set; }

        public LibraryFeatures SupportedFeatures { get; private set; }

        /// <summary>
        /// Unlike IsLibraryAvailable, this only reads the field and never starts a load.
        /// </summary>
        public bool IsMediaLibraryLoaded
        {
            get { return this.mediaLibrary != null; }
        }

        [Obsolete("This property must not be used since it may allow access in the wrong thread. Use LibraryAdapter.[Begin]Invoke(mediaLibrary => ....) !")]
        public MediaLibrary ObsoleteMediaLibrary
        {
            get { return this.MediaLibrary; }
        }

        protected MediaLibrary MediaLibrary
        {
            get
            {
                // Copied to a local because Close, the Terminated handler or a failed load can set
                // the field to null in the meantime.
                ForegroundThreadWithDispatcher dispatcherThread = this.thread;
                if (this.mediaLibrary == null && dispatcherThread != null)
                {
                    // The first load runs on the database thread, so no caller holds the lock
                    // while waiting for a database thread that waits for the lock.
                    if (!dispatcherThread.CheckAccess())
                    {
                        return dispatcherThread.Invoke(new Func<MediaLibrary>(() => this.MediaLibrary));
                    }

                    lock (this.syncMediaLibrary)
                    {
                        // Repeats the outer test under the lock, so only one MediaLibrary is
                        // constructed.
                        if (this.mediaLibrary == null)
                        {
                            // Subscribed before construction, so when the thread terminates the
                            // library is disposed and both fields are cleared.
                            dispatcherThread.Terminated += this.databaseDispatcherThread_Terminated;

                            this.mediaLibrary = (MediaLibrary)dispatcherThread.Dispatcher.Invoke(new Func<MediaLibrary>(() =>
                            {
                                try
                                {
                                    return new MediaLibrary(this.fileNamePrefix, this.IsReadOnly, this.SupportedFeatures);
                                }
                                catch (Exception ex)
                                {
                                    Trace.TraceError(ex.ToString());
                                    // These three exception types count as an unusable library:
                                    // after tracing, the lambda returns null instead of throwing,
                                    // while any other exception reaches whoever read the getter.
                                    if ((ex is ArgumentException) || (ex is System.Configuration.ConfigurationErrorsException) || (ex is MetadataException))
                                    {
                                        return null;
                                    }
                                    else
                                    {
                                        throw;
                                    }
                                }
                            }));

                            if (this.mediaLibrary == null)
                            {
                                // Interlocked.Exchange takes the thread out of the field in one
                                // step, so this path disposes it at most once; afterwards the
                                // outer test fails on the null thread, and every later read
                                // returns null without retrying the load.
                                dispatcherThread = Interlocked.Exchange(ref this.thread, null);
                                if (dispatcherThread != null)
                                {
                                    // Disposed later on the database thread's own dispatcher,
                                    // not inside the lock.
                                    Dispatcher.CurrentDispatcher.BeginInvoke(new Action(() =>
                                    {
                                        dispatcherThread.Dispose();
                                    }));
                                }
                            }
                            else
                            {
                                Trace.TraceInformation("{0} OnLoaded", this);

                                dispatcherThread.Dispatcher.Invoke(new Action(() =>
                                {
                                    // In read-only mode nothing is subscribed and
                                    // OnMediaLibraryLoaded is skipped, so MediaLibraryLoaded,
                                    // FileScannerSettingsChanged and IndexedFoldersChanged never
                                    // fire for this adapter.
                                    if (!this.IsReadOnly)
                                    {
                                        this.mediaLibrary.DeviceChanged += this.mediaLibrary_DeviceChanged;
                                        this.mediaLibrary.FilesChanged += this.mediaLibrary_FilesChanged;
                                        this.mediaLibrary.FolderRenamed += this.mediaLibrary_FolderRenamed;
                                        this.OnMediaLibraryLoaded(this.mediaLibrary);
                                    }
                                }));
                            }
                        }
                    }
                }
                return this.mediaLibrary;
            }
        }

        public TaskScheduler TaskScheduler
        {
            get { return this.taskScheduler; }
        }

        /// <summary>
        /// Reading this can trigger the load, which runs synchronously on the database thread.
        /// </summary>
        public bool IsLibraryAvailable
        {
            get { return (this.MediaLibrary != null); }
        }



        /// <summary>
        /// These pass-throughs go through the lazy getter, so the first of them may load the
        /// library.
        /// </summary>
        public FileScannerSettings FileScannerSettings
        {
            get { return this.MediaLibrary.FileScannerSettings; }
            set { this.MediaLibrary.FileScannerSettings = value; }
        }

        public string HistoryRootFolder
        {
            get { return this.MediaLibrary.HistoryRootFolder; }
        }

        public string ThumbnailFolder
        {
            get { return this.MediaLibrary.ThumbnailFolder; }
        }

        /// <summary>
        /// Runs on the database thread while the getter is still inside its lock; an override that
        /// skips the base call loses the settings and folder forwarding and the loaded event.
        /// </summary>
        protected virtual void OnMediaLibraryLoaded(MediaLibrary value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("value");
            }

            value.FileScannerSettingsChanged += this.MediaLibrary_FileScannerSettingsChanged;

            if (value.IndexedFolders != null)
            {
                value.IndexedFolders.IndexedFoldersChanged += this.IndexedFolders_IndexedFoldersChanged;
            }

            // Queued at SystemIdle on the same thread that is busy loading, so handlers run only
            // after the load has returned and can read MediaLibrary without re-entering it.
            this.thread.BeginInvoke(DispatcherPriority.SystemIdle, new Action(() =>
            {
                if (this.MediaLibraryLoaded != null)
                {
                    this.MediaLibraryLoaded(this, EventArgs.Empty);
                }
            }));
        }

        /// <summary>
        /// Raised on the thread that calls Close, before the dispatcher thread is disposed.
        /// </summary>
        protected virtual void OnMediaLibraryUnloading()
        {
            if (this.MediaLibraryUnloading != null)
            {
                this.MediaLibraryUnloading(this, EventArgs.Empty);
            }
        }

        public static LibraryAdapter FromThread(Thread thread)
        {
            // The dictionary indexer throws KeyNotFoundException for a thread that has no adapter,
            // such as any thread that is not a database dispatcher thread.
            return activeAdapters[thread];
        }

        public static void CloseAll()
        {
            // Close removes entries from the dictionary, so the values are copied first.
            foreach (LibraryAdapter adapter in activeAdapters.Values.ToArray())
            {
                adapter.Close();
            }
        }

        public void Close()
        {
            // The library itself is not disposed here; only the forwarding handlers are removed.
            if (this.mediaLibrary != null)
            {
                this.mediaLibrary.DeviceChanged -= this.mediaLibrary_DeviceChanged;
                this.mediaLibrary.FilesChanged -= this.mediaLibrary_FilesChanged;
                this.mediaLibrary.FolderRenamed -= this.mediaLibrary_FolderRenamed;
            }
            this.taskScheduler.Shutdown();
            this.OnMediaLibraryUnloading();

            if (this.thread != null)
            {
                activeAdapters.Remove(this.thread.Thread);
                this.thread.Dispose();
                this.thread = null;
            }
            else
            {
                // The thread ended or the load failed and cleared the field: the entry is found
                // by its adapter.
                foreach (var entry in activeAdapters.Where(entry => entry.Value == this).ToArray())
                {
                    activeAdapters.Remove(entry.Key);
                }
            }
        }

        public bool CheckAccess()
        {
                // True only when called on the database dispatcher thread.
                return this.thread.CheckAccess();
        }

        public string GetThumbnailPath(string guid, ThumbnailSize size)
        {
            return this.MediaLibrary.GetThumbnailPath(guid, size);
        }

        public void AddFileChangedEventSink(long primaryKey, IWeakEventListener eventSink)
        {
            this.MediaLibrary.AddFileChangedEventSink(primaryKey, eventSink);
        }

        public string GetHistoryItemPath(string itemGuid, string extension)
        {
            return this.MediaLibrary.GetHistoryItemPath(itemGuid, extension);
        }

        public void Invoke(Action action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            // Runs inline when already on the database thread; otherwise it blocks until that
            // thread has run the action.
            if (this.thread.CheckAccess())
            {
                action();
            }
            else
            {
                this.thread.Invoke(action);
            }
        }

        public void Invoke(Action<MediaLibrary> action)
        {
            // A closed or failed adapter silently drops the action, whereas Invoke<TR> throws
            // because it has no value to return.
            if (this.thread == null)
            {
                return;
            }

            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (this.thread.CheckAccess())
            {
                // The library is read when the action runs, so the first call may load it, and the
                // action gets null if that load fails.
                action(this.MediaLibrary);
            }
            else
            {
                this.thread.Invoke(new Action(() =>
                {
                    action(this.MediaLibrary);
                }));
            }
        }

        public void Invoke<TA>(TA arg, Action<MediaLibrary, TA> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            if (this.thread.CheckAccess())
            {
                action(this.MediaLibrary, arg);
            }
            else
            {
                this.thread.Invoke(new Action(() =>
                {
                    action(this.MediaLibrary, arg);
                }));
            }
        }

        public TR Invoke<TR>(Func<MediaLibrary, TR> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }
            if (this.thread == null)
            {
                throw new InvalidOperationException();
            }

            if (this.thread.CheckAccess())
            {
                return func(this.MediaLibrary);
            }

            return this.thread.Invoke(new Func<TR>(() =>
            {
                return func(this.MediaLibrary);
            }));
        }

        public TR Invoke<TA, TR>(TA arg, Func<MediaLibrary, TA, TR> func)
        {
            if (func == null)
            {
                throw new ArgumentNullException("func");
            }

            if (this.thread.CheckAccess())
            {
                return func(this.MediaLibrary, arg);
            }

            return this.thread.Invoke(new Func<TR>(() =>
            {
                return func(this.MediaLibrary, arg);
            }));
        }

        /// <summary>
        /// Asynchronous: the returned DispatcherOperation can be waited on or aborted, and
        /// MediaLibrary is read only when the operation runs, so the first queued operation may
        /// perform the load.
        /// </summary>
        public DispatcherOperation BeginInvoke(Action<MediaLibrary> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            return this.thread.BeginInvoke(new Action(() =>
            {
                action(this.MediaLibrary);
            }));
        }

        public DispatcherOperation BeginInvoke<TA>(TA arg, Action<MediaLibrary, TA> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            return this.thread.BeginInvoke(new Action(() =>
            {
                action(this.MediaLibrary, arg);
            }));
        }

        /// <summary>
        /// Same as the overloads above, but with the caller's queue priority; SystemIdle, for
        /// example, runs only after higher-priority work on the thread.
        /// </summary>
        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action<MediaLibrary> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            return this.thread.BeginInvoke(priority, new Action(() =>
            {
                action(this.MediaLibrary);
            }));
        }

        public DispatcherOperation BeginInvoke<TA>(DispatcherPriority priority, TA arg, Action<MediaLibrary, TA> action)
        {
            if (action == null)
            {
                throw new ArgumentNullException("action");
            }

            return this.thread.BeginInvoke(priority, new Action(() =>
            {
                action(this.MediaLibrary, arg);
            }));
        }

        private void databaseDispatcherThread_Terminated(object sender, EventArgs e)
        {
            // Clears both fields, so IsMediaLibraryLoaded turns false and later getter reads
            // return null without loading again.
            if (this.mediaLibrary != null)
            {
                this.mediaLibrary.Dispose();
                this.mediaLibrary = null;
            }

            this.thread = null;
        }

        private void mediaLibrary_DeviceChanged(object sender, MediaLibraryDeviceChangedEventArgs e)
        {
            // IsReadOnly is read on each event because its setter stays public after the load.
            if (this.IsReadOnly)
            {
                return;
            }

            var handler = this.DeviceChanged;
            if (handler != null)
            {
                // Forwarded with a null sender, while the other forwarders pass on the library's
                // sender.
                handler(null, e);
            }
        }

        private void mediaLibrary_FilesChanged(object sender, MediaLibraryFilesChangedEventArgs e)
        {
            if (this.IsReadOnly)
            {
                return;
            }

            var handler = this.FilesChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        private void mediaLibrary_FolderRenamed(object sender, FolderRenameEventArgs e)
        {
            if (this.IsReadOnly)
            {
                return;
            }

            var handler = this.FolderRenamed;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        private void IndexedFolders_IndexedFoldersChanged(object sender, IndexedFoldersChangedEventArgs e)
        {
            // Not filtered by IsReadOnly; in read-only mode this handler is never subscribed.
            var handler = this.IndexedFoldersChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        private void MediaLibrary_FileScannerSettingsChanged(object sender, EventArgs e)
        {
            var handler = this.FileScannerSettingsChanged;
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        public void ShutdownFromUnitTest()
        {
            // Disposes the library on the calling thread and swaps in a fresh dispatcher thread
            // registered under its own key, so the next getter read loads a new library; the new
            // thread's Terminated is subscribed only by that load.
            if (this.mediaLibrary != null)
            {
                this.mediaLibrary.Dispose();
                this.mediaLibrary = null;
            }

            if (this.thread != null)
            {
                activeAdapters.Remove(this.thread.Thread);
                this.thread.Dispose();
                this.thread = new ForegroundThreadWithDispatcher("MediaLibraryAdapter.DatabaseDispatcherThread", ApartmentState.MTA);
                activeAdapters[this.thread.Thread] = this;
            }
        }

        /// <summary>
        /// Receives an exception of the shared media services that a library job ran into; the
        /// host may override this to react to it.
        /// </summary>
        public virtual void ProcessSmmException(Exception ex)
        {
            // The base version only traces the exception together with the adapter's ToString.
            Trace.TraceError("{0} shared media services: {1}", this, ex);
        }

        public virtual bool IsMediaKindSupported(MediaKind mediaKind)
        {
            // Image, Audio and Video give true; any other MediaKind gives false unless a subclass
            // overrides this.
            return (mediaKind == MediaKind.Image) || (mediaKind == MediaKind.Audio) || (mediaKind == MediaKind.Video);
        }

        public virtual bool IsMediaFileSupported(Uri fileUri)
        {
            if (fileUri == null)
            {
                throw new ArgumentNullException("fileUri");
            }

            // Decides by OriginalString, the text the Uri was built from, not by a normalized
            // form.
            return FileExtensions.IsSupported(fileUri.OriginalString);
        }
    }
}
