namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Configuration;
    using System.Data.Entity.Core.EntityClient;
    using System.Data.Entity.Core.Objects;
    using System.Data.SQLite;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Resources;
    using System.Windows.Threading;
    using Ellemex.Framework.Foundation;
    using Ellemex.Library;
    using Ellemex.Library.Extensions;
    using Ellemex.MediaLibrary.FolderManagement;
    using IO = System.IO;

    /// <summary>
    /// Manages the media library.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1724:TypeNamesShouldNotMatchNamespaces", Justification = "Keep for compatibility")]
    public sealed class MediaLibrary : DispatcherObject, IDisposable
    {
        /// <summary>
        /// Lower-case names of the media kinds, computed once from the enum, e.g. "picture",
        /// "music" and "video".
        /// </summary>
        public static readonly string MediaKindPictureString = MediaKind.Picture.ToString().ToLowerInvariant();
        public static readonly string MediaKindMusicString = MediaKind.Music.ToString().ToLowerInvariant();
        public static readonly string MediaKindVideoString = MediaKind.Video.ToString().ToLowerInvariant();

        /// <summary>
        /// Known schema versions. UpgradeDatabase runs every entry newer than the store in
        /// ascending order. The highest Version sets RequiredDataStoreSchemeVersion, whose Major is
        /// part of the database file name.
        /// </summary>
        private static readonly List<DatabaseVersion> databaseVersions = new List<DatabaseVersion>
            {
                new DatabaseVersion { SetupScriptUri = new Uri("pack://application:,,,/MediaLibrary;component/Resources/Scripts/DBScheme1.sql"), SetupAction = CustomSetupActionVersion1, Version = new Version(1, 0) },
            };

        /// <summary>
        /// One object context per thread. The ActiveContext setter refuses a second registration on
        /// the same thread, so only one MediaLibrary can be built per thread.
        /// </summary>
        private static readonly Dictionary<Thread, Entities> contextDictionary = new Dictionary<Thread, Entities>();

        /// <summary>
        /// {0} takes the database file path. It sits inside escaped double quotes so that paths
        /// with spaces or semicolons stay whole.
        /// </summary>
        private const string ConnectionStringTemplate = "metadata=res://*/MediaLibrary.csdl|res://*/MediaLibrary.ssdl|res://*/MediaLibrary.msl;" +
            "provider=System.Data.SQLite;provider connection string='data source=\"{0}\";cache size=16000'";

        private const string VersionStringPattern = @"^((?<Major>\d+)\.(?<Minor>\d+)\.(?<Build>\d+)\.(?<Revision>\d+)" +
            @"|(?<Major>\d+)\.(?<Minor>\d+)\.(?<Build>\d+)|(?<Major>\d+)\.(?<Minor>\d+))$";

        /// <summary>
        /// Shared empty array used in place of null file lists in ReportFilesChanged.
        /// </summary>
        private static File[] emptyFileArray = new File[0];

        private readonly string fileNamePrefix;
        private readonly string dataStoreFilePath;

        /// <summary>
        /// Number of offline-drive checks still outstanding. Worker threads decrement it with
        /// Interlocked, and DriveStateUpdated fires when it reaches zero.
        /// </summary>
        private int countDownDriveUpdate = 0;

        /// <summary>
        /// Listeners for each file primary key, held weakly so that registering does not keep a
        /// listener alive. Dead entries are pruned on add and on report.
        /// </summary>
        private readonly Dictionary<long, List<WeakReference>> changeNotificationTargets = new Dictionary<long, List<WeakReference>>();

        private FileScannerSettings fileScannerSettings;

        private struct DatabaseVersion
        {
            /// <summary>
            /// Gets or sets the setup script URI.
            /// </summary>
            public Uri SetupScriptUri { get; set; }

            /// <summary>
            /// Gets or sets the custom setup action to execute.
            /// </summary>
            public Action<Entities> SetupAction { get; set; }

            /// <summary>
            /// Gets or sets the data store version of this instance.
            /// </summary>
            public Version Version { get; set; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="MediaLibrary"/> class.
        /// </summary>
        /// <param name="fileNamePrefix">The file name prefix of the data store.</param>
        /// <param name="isReadOnly">Whether the library is read-only.</param>
        /// <param name="features">The supported features.</param>
        public MediaLibrary(string fileNamePrefix, bool isReadOnly, LibraryFeatures features)
        {
            // Subscribed first so that disk-full failures during the copy, creation or upgrade
            // below are already attributed to this data store.
            DiskFullHandler.DetectDiskFullException += this.DiskFullHandler_DetectDiskFullException;

            this.IsReadOnly = isReadOnly;
            this.SupportedFeatures = features;
            this.fileNamePrefix = fileNamePrefix;
            // The file name carries only the major schema version. For prefix "Media" and version
            // 1.0 the file is "<LibraryFolder>\Media.1.db".
            this.dataStoreFilePath = BuildDatabaseFilePath(fileNamePrefix, RequiredDataStoreSchemeVersion.Major);

            // Must run before the context is created. Opening the context would otherwise create
            // an empty file at the new path and hide any older database.
            CopyOlderDatabase(fileNamePrefix, this.dataStoreFilePath);

            this.Entities = this.CreateObjectContext();
            // Registers this context for the constructing thread. A second MediaLibrary on the
            // same thread throws here.
            ActiveContext = this.Entities;
            // Upgrading needs the open context's store connection, so it comes after context
            // creation.
            this.UpgradeDatabase();

            if ((this.SupportedFeatures & LibraryFeatures.OfflineBrowsing) != LibraryFeatures.None)
            {
                DeviceChangeMonitor.DeviceChanged += this.DeviceChangeMonitor_DeviceChanged;
                // Connection states are re-checked in the background. DriveStateUpdated reports
                // when that check is complete.
                this.BeginUpdateAllDrives();
            }
            else
            {
                // Without offline browsing no drive is watched, so every drive is marked
                // disconnected and the state counts as updated at once.
                List<Drive> connectedDrives = this.Entities.Drive.Where(drive => drive.IsConnected).ToList();
                connectedDrives.ForEach(driveToUpdate => driveToUpdate.IsConnected = false);
                this.Save();
                this.FireDriveStateUpdated();
            }

            if ((this.SupportedFeatures & LibraryFeatures.FileScannerSettings) != LibraryFeatures.None)
            {
                // Loaded only when the feature is present; otherwise the field stays null.
                this.fileScannerSettings = FileScannerSettings.Load(this);
            }
        }

        /// <summary>
        /// Occurs when a playlist file changed.
        /// </summary>
        public event EventHandler<PlaylistFileChangedEventArgs> PlaylistFileChanged;

        /// <summary>
        /// Occurs when a file changed.
        /// </summary>
        public event EventHandler<MediaLibraryFilesChangedEventArgs> FilesChanged;

        /// <summary>
        /// Occurs when a device changed.
        /// </summary>
        public event EventHandler<MediaLibraryDeviceChangedEventArgs> DeviceChanged;

        /// <summary>
        /// Occurs when a file has been renamed.
        /// </summary>
        public event EventHandler<FileRenameEventArgs> FileRenamed;

        /// <summary>
        /// Occurs when a folder has been renamed.
        /// </summary>
        public event EventHandler<FolderRenameEventArgs> FolderRenamed;

        /// <summary>
        /// Occurs when a drive has been renamed.
        /// </summary>
        public event EventHandler<DriveRenameEventArgs> DriveRenamed;

        /// <summary>
        /// Occurs when the files of an event (a folder label) got another event name; the argument
        /// is the old name.
        /// </summary>
        public event EventHandler<string> EventChanged;

        /// <summary>
        /// Occurs when the drive state has been updated.
        /// </summary>
        public event EventHandler<EventArgs> DriveStateUpdated;

        /// <summary>
        /// Adds an event sink for a file with the specified primary key.
        /// </summary>
        /// <param name="primaryKey">The primary key.</param>
        /// <param name="eventSink">The event sink.</param>
        /// <remarks>A file's primary key changes after a rescan of the disk. As a result, event sinks tracking a scanned file must be repositioned after each scan.</remarks>
        public void AddFileChangedEventSink(long primaryKey, IWeakEventListener eventSink)
        {
            List<WeakReference> eventSinkList;

            // Creates the list on first registration for a key.
            if (changeNotificationTargets.ContainsKey(primaryKey))
            {
                eventSinkList = changeNotificationTargets[primaryKey];
            }
            else
            {
                eventSinkList = new List<WeakReference>();
                changeNotificationTargets[primaryKey] = eventSinkList;
            }

            // Registering the same listener twice for a key keeps a single entry.
            if (eventSinkList.Find(value => value.Target == eventSink) == null)
            {
                eventSinkList.Add(new WeakReference(eventSink));
            }

            // Prunes collected listeners so that the list does not grow with dead references.
            List<WeakReference> garbage = eventSinkList.Where(value => !value.IsAlive).ToList();

            foreach (var wp in garbage)
            {
                eventSinkList.Remove(wp);
            }
        }

        /// <summary>
        /// Sends the file as the event source to every live listener registered under its primary
        /// key. Listeners that have been collected are removed after the loop, because the list
        /// cannot change while it is enumerated.
        /// </summary>
        internal void ReportChanges(File file)
        {
            if (file == null)
            {
                return;
            }

            if (changeNotificationTargets.ContainsKey(file.PKFile))
            {
                List<WeakReference> eventSinkList = changeNotificationTargets[file.PKFile];

                var garbage = new List<WeakReference>();

                foreach (var wp in eventSinkList)
                {
                    var eventSink = wp.Target as IWeakEventListener;
                    if (eventSink == null)
                    {
                        garbage.Add(wp);
                    }
                    else
                    {
                        eventSink.ReceiveWeakEvent(typeof(File), file, EventArgs.Empty);
                    }
                }

                foreach (var wp in garbage)
                {
                    eventSinkList.Remove(wp);
                }
            }
        }

        /// <summary>
        /// Gets the library folder.
        /// </summary>
        public static string LibraryFolder
        {
            get
            {
                string libraryFolder = Properties.Settings.Default.LibraryFolder;

                if (string.IsNullOrEmpty(libraryFolder))
                {
                    // Falls back to a folder under the local application data folder when the
                    // setting is null or empty.
                    libraryFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ellemex");
                }

                return libraryFolder;
            }
        }

        public static Version RequiredDataStoreSchemeVersion
        {
            // Highest known schema version. The list is never empty, so First cannot throw.
            get { return databaseVersions.OrderByDescending(v => v.Version).First().Version; }
        }

        /// <summary>
        /// Gets the history directory that contains all history items.
        /// </summary>
        public string HistoryRootFolder
        {
            get { return Path.Combine(LibraryFolder, this.fileNamePrefix + ".History"); }
        }

        /// <summary>
        /// Gets the history item path from GUID and extension with data store specific layout.
        /// </summary>
        /// <param name="itemGuid"></param>
        /// <param name="extension"></param>
        /// <returns></returns>
        public string GetHistoryItemPath(string itemGuid, string extension)
        {
            // Layout rules are those of BuildUniqueFilePath.
            return MediaLibrary.BuildUniqueFilePath(this.HistoryRootFolder, itemGuid, extension);
        }

        /// <summary>
        /// Gets the thumbnail path.
        /// </summary>
        public string ThumbnailFolder
        {
            get { return Path.Combine(LibraryFolder, this.fileNamePrefix + ".Thumbnails"); }
        }

        /// <summary>
        /// Gets the entities.
        /// </summary>
        public Entities Entities { get; private set; }

        public static Entities ActiveContext
        {
            get
            {
                var thread = Thread.CurrentThread;

                lock (contextDictionary)
                {
                    // Throws on any thread whose context was never registered through the constructor.
                    if (!contextDictionary.ContainsKey(thread))
                    {
                        throw new InvalidOperationException("Calling library from invalid thread!");
                    }

                    return contextDictionary[thread];
                }
            }

            private set
            {
                var thread = Thread.CurrentThread;

                lock (contextDictionary)
                {
                    // A thread may register a context only once. Entries are never removed here, so
                    // this also holds after Dispose.
                    if (contextDictionary.ContainsKey(thread))
                    {
                        throw new InvalidOperationException("Creating library from invalid thread!");
                    }

                    contextDictionary[thread] = value;
                }
            }
        }

        /// <summary>
        /// Gets the last update date and time.
        /// </summary>
        public DateTime LastUpdate
        {
            get { return lastUpdate; }
            set { this.lastUpdate = value; }
        }

        /// <summary>
        /// Gets a value indicating whether the library is read-only.
        /// </summary>
        public bool IsReadOnly { get; private set; }

        /// <summary>
        /// Gets the supported features.
        /// </summary>
        public LibraryFeatures SupportedFeatures { get; private set; }

        /// <summary>
        /// Gets the file scanner settings for this library.
        /// </summary>
        public FileScannerSettings FileScannerSettings
        {
            get
            {
                return this.fileScannerSettings;
            }

            set
            {
                // Throws when the feature is absent, even if the value is unchanged.
                if ((this.SupportedFeatures & LibraryFeatures.FileScannerSettings) == LibraryFeatures.None)
                {
                    throw new InvalidOperationException("This library does not support file scanner settings");
                }

                // Compares by reference. Assigning the same instance saves nothing and raises no
                // event.
                if (value != this.fileScannerSettings)
                {
                    this.fileScannerSettings = value;

                    // Writing the configuration is deferred to the library's dispatcher.
                    this.BeginInvoke(() => this.fileScannerSettings.SaveConfiguration(this));

                    // Notify listeners that the settings has changed.
                    this.FileScannerSettingsChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Occurs when file scanner settings has changed.
        /// </summary>
        public event EventHandler<EventArgs> FileScannerSettingsChanged;

        /// <summary>
        /// Gets the indexed folders for this library.
        /// </summary>
        public IndexedFolderCollection IndexedFolders
        {
            get
            {
                // Created lazily and only with the feature; otherwise this returns null.
                // CreateFolderConfiguration resets the field so that the next read rebuilds it.
                if ((this.SupportedFeatures & LibraryFeatures.IndexedFolderConfiguration) != LibraryFeatures.None
                    && this.indexedFolders == null)
                {
                    this.indexedFolders = new IndexedFolderCollection(this);
                }

                return this.indexedFolders;
            }
        }

        public bool IsDriveStateUpdated { get; private set; }

        private DateTime lastUpdate = DateTime.MinValue;

        private IndexedFolderCollection indexedFolders;

        /// <summary>
        /// Creates a history item path with separated GUI directly under the history root directory
        /// based on the extension.
        /// </summary>
        /// <param name="baseFolder">The base directory for storing metadata.</param>
        /// <param name="guid">The GUID of the file.</param>
        /// <param name="extension">The extension of the file.</param>
        /// <returns>A path to the history item.</returns>
        public static string BuildUniqueFilePath(string baseFolder, string guid, string extension)
        {
            // Splits the GUID into two one-character folder levels. For guid "ab12cd" and
            // extension "small" the result is "<baseFolder>\a\b\12cd.small". Inserting at index 2
            // first leaves index 1 valid for the second insert. GetGuidFromPath reverses this
            // layout, and the GUID must have at least two characters.
            StringBuilder builder = new StringBuilder(guid);

            builder.Insert(2, Path.DirectorySeparatorChar);
            builder.Insert(1, Path.DirectorySeparatorChar);
            builder.Append(".");
            builder.Append(extension);

            return Path.Combine(baseFolder, builder.ToString());
        }

        public static string GetCurrentDatabaseFilePath(string fileNamePrefix)
        {
            // Same file name the constructor opens, e.g. "Media.1.db" for schema 1.x.
            return MediaLibrary.BuildDatabaseFilePath(fileNamePrefix, MediaLibrary.RequiredDataStoreSchemeVersion.Major);
        }

        /// <summary>
        /// Gets the local drive name part of a local path.
        /// </summary>
        /// <param name="path">The path</param>
        /// <returns>The part.</returns>
        public static string GetLocalDriveNamePart(string path)
        {
            if (path == null)
            {
                throw new ArgumentNullException("path");
            }

            // Path.GetPathRoot returns "C:\" for "C:\Music\a.mp3"; the trailing separator is
            // removed, giving "C:".
            var result = string.Empty;

            try
            {
                result = Path.GetPathRoot(path);
            }
            catch (PathTooLongException ex)
            {
                // .NET Framework does not yet support long paths
                Trace.TraceWarning(string.Format(CultureInfo.InvariantCulture, "Path Is Too Long: {0}\n{1}", path, ex));

                // Fallback for long paths: "C:<rest>" yields "C:". Any other long path keeps the
                // empty result.
                if (path.Length > 2 && path[1] == Path.VolumeSeparatorChar)
                {
                    // Local drive is <Drive letter>:<rest of path>
                    return path.Substring(0, 2);
                }
            }

            return result.RemoveTrailingDirectorySeparator();
        }

        /// <summary>
        /// Gets the drive name part of a URI.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns>The part.</returns>
        public static string GetDriveNamePart(Uri uri)
        {
            // uri.MakeRelativeUri does not handle Microsoft ShellLib URIs
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // File URIs use the local path. Other URIs are resolved through VolumeIdPathMapper.
            if (uri.IsFile)
            {
                return GetLocalDriveNamePart(uri.LocalPath);
            }
            else
            {
                return VolumeIdPathMapper.GetRootPath(uri);
            }
        }

        /// <summary>
        /// Gets the extension part of a file said URI.
        /// </summary>
        /// <param name="fileUri">The file URI.</param>
        /// <returns>The extension.</returns>
        /// <remarks>The extension contains the dot.</remarks>
        public static string GetExtensionPart(Uri fileUri)
        {
            if (fileUri == null)
            {
                throw new ArgumentNullException("fileUri");
            }

            // Returns the extension with its dot, e.g. ".jpg". It is empty when the path has none.
            return Path.GetExtension(fileUri.LocalPath);
        }

        /// <summary>
        /// Gets the file name part of a local file path.
        /// </summary>
        /// <param name="filePath">The file path</param>
        /// <returns>The part.</returns>
        private static string GetLocalFileNamePart(string filePath)
        {
            return Path.GetFileNameWithoutExtension(filePath);
        }

        /// <summary>
        /// Gets the file name part of a URI.
        /// </summary>
        /// <param name="filePath">The file URI.</param>
        /// <returns>The part.</returns>
        /// <remarks>The file name part does not contain the extension!</remarks>
        public static string GetFileNamePart(Uri filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            if (filePath.IsFile)
            {
                return GetLocalFileNamePart(filePath.LocalPath);
            }
            else
            {
                // Non-file URIs are taken from their string form.
                return System.IO.Path.GetFileNameWithoutExtension(filePath.ToString());
            }
        }

        /// <summary>
        /// Gets the folder name part of a folder path.
        /// </summary>
        /// <param name="folderPath">The folder path</param>
        /// <returns>The part.</returns>
        private static string GetLocalFolderNamePart(string folderPath)
        {
            if (folderPath == null)
            {
                throw new ArgumentNullException("folderPath");
            }

            // Removes the drive part and ensures a trailing separator: "C:\Music\Rock" becomes
            // "\Music\Rock\". For a drive root such as "C:\" the result is "\".
            var relative = folderPath.Substring(GetLocalDriveNamePart(folderPath).Length);
            return relative.AddTrailingDirectorySeparator();
        }

        /// <summary>
        /// Gets the folder name part of a URI.
        /// </summary>
        /// <param name="folderUri">The folder URI.</param>
        /// <returns>The part.</returns>
        /// <remarks>The folder of a drive is empty.</remarks>
        public static string GetFolderNamePart(Uri folderUri)
        {
            if (folderUri == null)
            {
                throw new ArgumentNullException("folderUri");
            }

            if (folderUri.IsFile)
            {
                return GetLocalFolderNamePart(folderUri.LocalPath);
            }
            else
            {
                var driveNamePart = VolumeIdPathMapper.GetRootPath(folderUri);

                // A URI whose root cannot be mapped has an empty folder part.
                if (!string.IsNullOrEmpty(driveNamePart))
                {
                    return GetFolderNamePart(driveNamePart, folderUri);
                }
                else
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Gets the folder name part of a URI with known drive name part.
        /// </summary>
        /// <param name="driveNamePart"></param>
        /// <param name="folderUri">The folder URI.</param>
        /// <returns>The part.</returns>
        public static string GetFolderNamePart(string driveNamePart, Uri folderUri)
        {
            if (driveNamePart == null)
            {
                throw new ArgumentNullException("driveNamePart");
            }

            if (folderUri == null)
            {
                throw new ArgumentNullException("folderUri");
            }

            if (folderUri.IsFile)
            {
                return GetLocalFolderNamePart(folderUri.LocalPath);
            }
            else
            {
                Uri uriDriveNamePart = new Uri(driveNamePart);
                // The relative URI text uses '/' separators and always ends with '/'.
                return uriDriveNamePart.MakeRelativeUri(folderUri).ToString().AddTrailingAltDirectorySeparator();
            }
        }

        /// <summary>
        /// Gets the drive name part of a local path.
        /// </summary>
        public static string GetDriveNamePart(string path)
        {
            return GetLocalDriveNamePart(path);
        }

        /// <summary>
        /// Gets the file name part, without the extension, of a local file path.
        /// </summary>
        public static string GetFileNamePart(string filePath)
        {
            return GetLocalFileNamePart(filePath);
        }

        /// <summary>
        /// Gets the folder name part of a local folder path.
        /// </summary>
        public static string GetFolderNamePart(string folderPath)
        {
            return GetLocalFolderNamePart(folderPath);
        }

        /// <summary>
        /// Gets the extension part, with its dot, of a local file path.
        /// </summary>
        public static string GetExtensionPart(string filePath)
        {
            return Path.GetExtension(filePath);
        }

        /// <summary>
        /// Gets the guid from a file path.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>The guid.</returns>
        public static string GetGuidFromPath(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            // Inverse of BuildUniqueFilePath: "...\a\b\12cd.small" gives "ab12cd". Returns null
            // when there are fewer than three path segments.
            string[] parts = filePath.Split(Path.DirectorySeparatorChar);
            int count = parts.Count();

            if (count < 3)
            {
                Trace.TraceError("Not a unique file path");
                return null;
            }

            return parts[count - 3] + parts[count - 2] + Path.GetFileNameWithoutExtension(parts[count - 1]);
        }

        /// <summary>
        /// Generates an unique item GUID.
        /// </summary>
        /// <returns>The GUID as a string.</returns>
        public static string GenerateGuid()
        {
            // The ToString type "N" indicates that the value is not surrounded
            // with curly brackets.
            return Guid.NewGuid().ToString("N");
        }

        /// <summary>
        /// Generates a file hash value for an import file.
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="fileSize"></param>
        /// <param name="lastModificationTime"></param>
        /// <returns></returns>
        /// <remarks>
        /// At the moment we will not generate a %NFX hash because of performance reasons.
        /// The formatted string can be uesd as a system wide locale independent unique
        /// string value for the import files.
        /// </remarks>
        public static string GenerateFileHashValueForImport(string fileName, long fileSize, DateTime lastModificationTime)
        {
            // Formats ticks and size as upper-case hex followed by the name. A 255-byte file named
            // "x.jpg" with ticks 0x10 gives "10/FF/x.jpg". The invariant culture keeps the value
            // independent of the locale.
            return string.Format(CultureInfo.InvariantCulture, "{0:X}/{1:X}/{2}", lastModificationTime.Ticks, fileSize, fileName);
        }

        /// <summary>
        /// Returns the folder object in the self-managed database that represents
        /// the given folder name on the given drive.
        /// </summary>
        /// <param name="drive">The drive.</param>
        /// <param name="folderName">The folder Name.</param>
        /// <returns>The folder object.</returns>
        /// <remarks>
        /// In a well organized database there is none, one or exactly one of those
        /// objects. This method handles all the cases in the third way.
        /// </remarks>
        public Folder ForceFolder(Drive drive, string folderName)
        {
            // The name is compared exactly as stored. A folder differing only in case is a
            // different row.
            var findFolder = this.Entities.Folder.FirstOrDefault(item => item.FKDrive == drive.PKDrive && item.FolderName == folderName);

            // yet unknown?
            if (findFolder == null)
            {
                // Saved at once so that the new folder has its key before files are attached to
                // it.
                findFolder = Folder.CreateFolder(0, drive.PKDrive, folderName);
                this.Entities.AddToFolder(findFolder);
                this.Save();
            }

            // There could be a conflict with an existing drive or folder object
            // with the same content but yet another representation (i.e. different case of directory path)
            findFolder.Drive = drive;

            return findFolder;
        }

        /// <summary>
        /// Adds the specified files to the media library.
        /// </summary>
        /// <param name="mediaItems">media items to add</param>
        /// <returns>The added files.</returns>
        public IEnumerable<File> AddFiles(IEnumerable<IMediaItem> mediaItems)
        {
            this.VerifyAccess();

            if (mediaItems == null)
            {
                throw new ArgumentNullException("mediaItems");
            }

            // Filter for non-existing files
            mediaItems = mediaItems.Where(item => Ellemex.Library.FileOperations.Exists(item.Uri.LocalPath)).ToList();

            // With nothing left, nothing is written and an empty array is returned.
            if (mediaItems.Count() <= 0)
            {
                return new File[0];
            }

            // Grouping ignores case, so "C:\Pics" and "c:\pics" share one folder row and one file
            // dictionary.
            var groupByFolder = mediaItems.GroupBy(item => Path.GetDirectoryName(item.Uri.LocalPath), StringComparer.CurrentCultureIgnoreCase);

            // Union removes duplicates across folders. The sequence is materialized before saving
            // so that all AddFile calls have run first.
            List<File> added = groupByFolder.Aggregate<IGrouping<string, IMediaItem>, IEnumerable<File>>(
                new File[0], (target, items) => target.Union(this.AddFilesOfFolder(items.Key, items, this.IndexedFolders))).ToList();

            // Folder configuration changes are written before the entity changes.
            this.IndexedFolders.SaveChanges();
            this.Save();

            return added;
        }

        /// <summary>
        /// Adds files.
        /// </summary>
        /// <param name="folderPath">folder path to add</param>
        /// <param name="mediaItems">media items to add</param>
        /// <param name="folderCollection">indexed folder</param>
        /// <returns>The added files.</returns>
        private IEnumerable<File> AddFilesOfFolder(string folderPath, IEnumerable<IMediaItem> mediaItems, IndexedFolderCollection folderCollection)
        {
            IEnumerable<File> added = null;

            var driveName = GetLocalDriveNamePart(folderPath);
            var folderName = GetLocalFolderNamePart(folderPath);

            // Also registers the folder as indexed.
            folderCollection.TryAdd(folderPath);

            // ForceDrive returns null for a drive without a readable volume descriptor; such
            // folders add nothing.
            var drive = this.ForceDrive(driveName);

            if (drive != null)
            {
                var folder = this.ForceFolder(drive, folderName);

                if (folder != null)
                {
                    // Keyed by name plus extension, the same form as FileInfo.Name. Two stored
                    // files with the same key make ToDictionary throw.
                    var filesDictionary = folder.Files.ToDictionary(file => file.FileName + file.Extension);
                    // Stored with every new file of this folder.
                    var localizedFolderName = ShellHelper.GetLocalizedFolderName(folderPath);

                    added =
                        mediaItems.Select(item => this.AddFile(folder, item, filesDictionary, localizedFolderName))
                            .Where(file => file != null)
                            .ToList();
                }
            }

            return added ?? new File[0];
        }

        private File AddFile(Folder folder, IMediaItem item, IDictionary<string, File> filesDictionary, string localizedFolderName)
        {
            if (folder == null)
            {
                throw new ArgumentNullException("folder");
            }

            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            if (filesDictionary == null)
            {
                throw new ArgumentNullException("filesDictionary");
            }

            if (localizedFolderName == null)
            {
                throw new ArgumentNullException("localizedFolderName");
            }

            File file = null;

            try
            {
                FileInfo fileInfo = new FileInfo(item.Uri.LocalPath);

                // A known file is only unhidden; its stored size, dates and metadata stay as they
                // were.
                if (filesDictionary.TryGetValue(fileInfo.Name, out file))
                {
                    // Existing file found.
                    if (file.IsHidden.Value)
                    {
                        // Unhide
                        file.IsHidden = false;
                    }
                }
                else
                {
                    // New file detected.
                    var fileName = GetLocalFileNamePart(fileInfo.Name);
                    // Primary key 0 is a placeholder until the save assigns one. The media kind is
                    // stored as the enum's name.
                    file = File.CreateFile(0, folder.PKFolder, fileName, fileInfo.Extension, fileInfo.Length, fileInfo.LastWriteTimeUtc, fileInfo.CreationTimeUtc,
                        item.MediaKind.ToString(), localizedFolderName, GenerateGuid(), DateTime.Now);
                    file.Folder = folder;
                    file.Title = fileName;
                    // Files that need an explicit thumbnail start as None so that one gets
                    // generated. All other files start as Completed.
                    file.ThumbnailState = file.NeedsExplicitThumbnail ? ThumbnailState.None : ThumbnailState.Completed;
                    file.UpdateMetadataFrom(item);

                    // Added to the context only; AddFiles saves once at the end.
                    this.Entities.AddToFile(file);
                }
            }
            catch (Exception exception)
            {
                // We just check the error type and ignore it.
                if (!exception.IsIORelatedException())
                {
                    throw;
                }
            }

            return file;
        }

        /// <summary>
        /// Gets the thumbnail path with the given GUID and size.
        /// </summary>
        /// <param name="guid">The GUID.</param>
        /// <param name="size">The size.</param>
        /// <returns>The thumbnail path.</returns>
        public string GetThumbnailPath(string guid, ThumbnailSize size)
        {
            if (size == ThumbnailSize.Large)
            {
                // Thumbnail files use the GUID layout with "large" or "small" as the extension,
                // e.g. "<ThumbnailFolder>\a\b\12cd.large".
                return BuildUniqueFilePath(this.ThumbnailFolder, guid, "large");
            }
            else
            {
                return BuildUniqueFilePath(this.ThumbnailFolder, guid, "small");
            }
        }

        /// <summary>
        /// Saves changes to the store that were made through the context.
        /// </summary>
        /// <remarks>Throws a TimeoutException, when the command times out.</remarks>
        public void Save()
        {
            // Must be called from context owning thread
            this.VerifyAccess();
            // May throw TimeoutException when the command times out.
            this.Entities.Save();
        }

        private void BeginUpdateAllDrives()
        {
            // The drive list is read on the owning thread, because the context is bound to that
            // thread. The worker only reads these objects and sends every change back through the
            // dispatcher.
            Drive[] allDrives = this.Entities.Drive.ToArray();
            ThreadPool.QueueUserWorkItem(
                e =>
                {
                    foreach (var drive in allDrives.Where(drive => drive.IsConnected))
                    {
                        var savedDriveId = VolumeDescriptor.Deserialize(drive.VolumeId);
                        // A null current descriptor means the volume is unreadable, and the drive
                        // is marked disconnected. The same happens when the comparison does not
                        // come out greater than the saved descriptor.
                        var currentDriveId = VolumeDescriptor.FromDriveName(drive.DriveName);

                        if (currentDriveId == null || currentDriveId.CompareTo(savedDriveId) <= 0)
                        {
                            this.Dispatcher.BeginInvoke(
                                (Action<Drive>)
                                (driveToUpdate =>
                                {
                                    driveToUpdate.IsConnected = false;
                                    this.Save();
                                    this.UpdateFilesOnChangedVolume(driveToUpdate);
                                    this.ReportDeviceChanged(driveToUpdate);
                                }), drive);
                        }
                    }

                    // Queued after the per-drive updates above, so at the same priority it sees
                    // their IsConnected changes.
                    this.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        Drive[] connectedDrives = allDrives.Where(drive => drive.IsConnected).ToArray();
                        Drive[] disconnectedDrives = allDrives.Where(drive => !drive.IsConnected).ToArray();

                        this.BeginUpdateOfflineDrives(allDrives, connectedDrives, disconnectedDrives);
                    }));
                });
        }

        private void BeginUpdateOfflineDrives(IList<Drive> allDrives, IList<Drive> connectedDrives, IList<Drive> disconnectedDrives)
        {
            if (disconnectedDrives.Any())
            {
                // The countdown starts at the number of present drives. Each present drive
                // that finishes decrements it.
                DriveInfo[] presentDrives = DriveInfo.GetDrives();
                this.countDownDriveUpdate = presentDrives.Length;

                foreach (DriveInfo d in presentDrives)
                {
                    this.BeginUpdateOfflineDrive(allDrives, connectedDrives, d);
                }
            }
            else
            {
                // With no disconnected drives there is nothing to match, so the state is reported
                // as updated at once.
                this.FireDriveStateUpdated();
            }
        }

        private void BeginUpdateOfflineDrive(IList<Drive> allDrives, IEnumerable<Drive> connectedDrives, DriveInfo driveInfo)
        {
            ThreadPool.QueueUserWorkItem(e =>
            {
                // Drives that are not ready, and drives already known as connected, only count
                // down.
                if (!driveInfo.IsReady)
                {
                    if (Interlocked.Decrement(ref this.countDownDriveUpdate) == 0)
                    {
                        this.FireDriveStateUpdated();
                    }

                    return;
                }

                string driveName = GetLocalDriveNamePart(driveInfo.Name);
                // The name comparison ignores case, unlike ForceDrive's exact match.
                bool found = connectedDrives.Any(s => string.Compare(s.DriveName, driveName, StringComparison.CurrentCultureIgnoreCase) == 0);

                if (found)
                {
                    if (Interlocked.Decrement(ref this.countDownDriveUpdate) == 0)
                    {
                        this.FireDriveStateUpdated();
                    }

                    return;
                }

                VolumeDescriptor physicalVolumeDescriptor = VolumeDescriptor.FromDriveInfo(driveInfo);

                if (physicalVolumeDescriptor != null)
                {
                    // Matching goes by volume identity, so a drive that came back under another
                    // letter is found again.
                    var drive = Drive.BestMatch(allDrives, physicalVolumeDescriptor);

                    if (drive != null && drive.IsConnected == false)
                    {
                        this.Dispatcher.BeginInvoke(
                            (Action)(() =>
                            {
                                // Runs on the dispatcher because the context is thread-bound. Name
                                // and volume id are refreshed before the save, and the files are
                                // updated afterwards.
                                drive.IsConnected = true;
                                drive.DriveName = driveName;
                                drive.VolumeId = physicalVolumeDescriptor.Serialize();
                                this.Save();
                                this.UpdateFilesOnChangedVolume(drive);
                                this.ReportDeviceChanged(drive);

                                if (Interlocked.Decrement(ref this.countDownDriveUpdate) == 0)
                                {
                                    this.FireDriveStateUpdated();
                                }
                            }));
                        return;
                    }
                }

                // A drive without a readable descriptor or a disconnected library drive to match
                // only counts down.
                if (Interlocked.Decrement(ref this.countDownDriveUpdate) == 0)
                {
                    this.FireDriveStateUpdated();
                }
            });
        }

        private void FireDriveStateUpdated()
        {
            // Always raised on the dispatcher thread. IsDriveStateUpdated becomes true only after
            // the handlers have run.
            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                EventHandler<EventArgs> handler = this.DriveStateUpdated;
                if (handler != null)
                {
                    handler(this, new EventArgs());
                }

                this.IsDriveStateUpdated = true;
            }));
        }

        /// <summary>
        /// Removes all folders and files from the media library.
        /// </summary>
        public void ClearDatabase()
        {
            // Replaces the settings first; the setter also queues a deferred save. The explicit
            // save here writes them at once.
            this.FileScannerSettings = new FileScannerSettings(true, false);
            this.FileScannerSettings.SaveConfiguration(this);
            this.IndexedFolders.Clear();
            this.Save();
        }

        /// <summary>
        /// Creates the folder configuration for the folder with the given path.
        /// </summary>
        /// <param name="folderPath"></param>
        public void CreateFolderConfiguration(string folderPath)
        {
            Drive drive = this.ForceDrive(GetLocalDriveNamePart(folderPath));
            // A null configuration is not added, and the cached folder collection is kept.
            FolderConfiguration configuration = FolderConfiguration.CreateFolderConfiguration(drive, GetLocalFolderNamePart(folderPath));

            if (configuration != null)
            {
                this.Entities.AddToFolderConfiguration(configuration);
                this.Save();

                // Update configuration cache
                this.indexedFolders = null;
            }
        }

        /// <summary>
        /// Returns the drive object in the self-managed database that represents
        /// the given drive name.
        /// </summary>
        /// <param name="driveName">The drive Name.</param>
        /// <returns>The drive object.</returns>
        /// <remarks>
        /// In a well organized database there is none, one or exactly one object
        /// representing the given drive name. This method handles all the cases
        /// in the third way.
        /// </remarks>
        public Drive ForceDrive(string driveName)
        {
            // An empty name is rejected as well as null, both with ArgumentNullException.
            if (string.IsNullOrEmpty(driveName))
            {
                throw new ArgumentNullException("driveName");
            }

            var entities = this.Entities;

            // Find exact match of drive name.
            Drive drive = entities.Drive.Where(item => item.IsConnected == true).FirstOrDefault(item => item.DriveName == driveName);

            if (drive != null)
            {
                return drive;
            }

            VolumeDescriptor physicalVolumeDescriptor = VolumeDescriptor.FromDriveName(driveName);

            // A volume that cannot be identified gets no drive row, and null is returned.
            if (physicalVolumeDescriptor == null)
            {
                // drive is not known
                return null;
            }

            // Volume identity matching: a known volume under a new name is renamed, and its files
            // are re-linked and reported before the save.
            drive = Drive.BestMatch(entities.Drive.ToList(), physicalVolumeDescriptor);

            if (drive != null)
            {
                if (drive.DriveName != driveName)
                {
                    drive.DriveName = driveName;
                    this.UpdateFilesOnChangedVolume(drive);
                    entities.Save();
                }

                // There could be a conflict with an existing drive or folder object
                // with the same content but yet another type of representation (i.e. different case of drive name)
                return drive;
            }

            // A new row is created as connected, with primary key 0 until the save assigns one.
            drive = Drive.CreateDrive(0, driveName, true, false);
            drive.VolumeId = physicalVolumeDescriptor.Serialize();

            entities.AddToDrive(drive);
            entities.Save();

            return drive;
        }

        internal static Drive FindConnectedDrive(Entities context, string driveName)
        {
            // Find exact match of drive name.
            return context.Drive.Where(item => item.IsConnected).FirstOrDefault(item => item.DriveName == driveName);
        }

        public Drive FindConnectedDrive(string driveName)
        {
            return FindConnectedDrive(this.Entities, driveName);
        }

        /// <summary>
        /// Handles a device change reported by a device watcher.
        /// </summary>
        /// <param name="driveName">The drive name.</param>
        /// <param name="isOffline">Whether the drive went offline.</param>
        public void OnDeviceWatcherDeviceChanged(string driveName, bool isOffline)
        {
            var args = new DeviceChangedEventArgs { IsOffline = isOffline, DeviceName = driveName };
            // The state change runs on the dispatcher. Listeners are told only when a matching
            // drive was found.
            var operation = this.BeginUpdateDeviceState(args);

            operation.Completed += (s, e) =>
            {
                Drive drive = (Drive)operation.Result;
                if (drive != null)
                {
                    this.ReportDeviceChanged(drive);
                }
            };
        }

        private static string BuildConnectionString(string filePath)
        {
            // Ensures the library folder exists before SQLite opens or creates the file.
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            return string.Format(CultureInfo.InvariantCulture, ConnectionStringTemplate, filePath);
        }

        private static string BuildDatabaseFilePath(string fileNamePrefix, int version)
        {
            return Path.Combine(LibraryFolder, fileNamePrefix + "." + version + ".db");
        }

        private static void CopyOlderDatabase(string fileNamePrefix, string dataStoreFilePath)
        {
            if (!IO.File.Exists(dataStoreFilePath))
            {
                // Looks for the newest older major version first and copies only that one, e.g.
                // for required 3 it tries "*.2.db", then "*.1.db". The older file itself is left
                // in place. Nothing is copied when the current file exists.
                for (var version = MediaLibrary.RequiredDataStoreSchemeVersion.Major - 1; version > 0; version--)
                {
                    var olderDataStoreFilePath = BuildDatabaseFilePath(fileNamePrefix, version);

                    if (IO.File.Exists(olderDataStoreFilePath))
                    {
                        IO.File.Copy(olderDataStoreFilePath, dataStoreFilePath);
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Version 1 needs no steps beyond its script.
        /// </summary>
        private static void CustomSetupActionVersion1(Entities entities)
        {
        }

        private static Version GetCurrentDataStoreSchemeVersion(SQLiteConnection storeConnection)
        {
            if (storeConnection.State != System.Data.ConnectionState.Open)
            {
                storeConnection.Open();
            }

            using (SQLiteCommand command = new SQLiteCommand(storeConnection))
            {
                // A store without rows reports version 0.0.
                var actualVersion = new Version();

                // Old versions which do not support version information by the ExtendedProperty table are detected here too.
                command.CommandText = "PRAGMA user_version;";

                using (SQLiteDataReader read = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (read.Read())
                    {
                        var userVersion = (int)(long)read[0];
                        actualVersion = new Version(userVersion, 0);
                    }
                }

                // Version 0 means no schema has been applied, so every known version will run.
                if (actualVersion.Major == 0)
                {
                    return actualVersion;
                }

                // Get the extended version information "Database.Version.Version"
                // from the storage directly without the help of the entity object. This workaround is needed, because
                // the entity object may not differ from the next version we are going to build.
                command.CommandText = "SELECT value FROM Configuration WHERE key=@key";
                command.Parameters.Add(new SQLiteParameter("key", "Database.Version.Version"));

                using (SQLiteDataReader read = command.ExecuteReader(System.Data.CommandBehavior.SingleRow))
                {
                    if (read.Read())
                    {
                        if (read[0] is string versionString)
                        {
                            Regex extendedVersionFormat = new Regex(VersionStringPattern);
                            Match match = extendedVersionFormat.Match(versionString);

                            if (match.Success)
                            {
                                Group group = match.Groups["Major"];
                                int majorVersion = int.Parse(group.Value, CultureInfo.InvariantCulture);

                                // Only an assertion: when the majors differ the configured string
                                // still wins.
                                Trace.Assert(actualVersion.Major == majorVersion, "Mismatch between extended version information and user_version pragma found.");

                                actualVersion = new Version(versionString);
                            }
                        }
                    }
                }

                return actualVersion;
            }
        }

        private static string GetSqlScriptFromResources(Uri resourceUri)
        {
            StreamResourceInfo info = System.Windows.Application.GetResourceStream(resourceUri);

            if (info == null)
            {
                // A missing resource yields an empty script.
                return string.Empty;
            }

            using (StreamReader reader = new StreamReader(info.Stream))
            {
                return reader.ReadToEnd();
            }
        }

        private Entities CreateObjectContext()
        {
            try
            {
                var connectionString = BuildConnectionString(this.dataStoreFilePath);
                // The context keeps a back reference to this library.
                return new Entities(connectionString) { MediaLibrary = this };
            }
            catch (Exception exception)
            {
                Trace.TraceError(exception.Message);
                throw;
            }
        }

        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities", Justification = "Query is a static resource.")]
        private void UpgradeDatabase()
        {
            SQLiteConnection storeConnection = (SQLiteConnection)((EntityConnection)this.Entities.Connection).StoreConnection;
            var dataStoreSchemeVersion = MediaLibrary.GetCurrentDataStoreSchemeVersion(storeConnection);
            // Only versions newer than the store, applied in ascending order. Each script runs as
            // one command, followed by its custom action.
            var requiredVersionEnumerator = databaseVersions.Where(v => dataStoreSchemeVersion < v.Version).OrderBy(v => v.Version);

            foreach (var version in requiredVersionEnumerator)
            {
                if (version.SetupScriptUri != null)
                {
                    if (storeConnection.State != System.Data.ConnectionState.Open)
                    {
                        storeConnection.Open();
                    }

                    using (SQLiteCommand command = new SQLiteCommand(storeConnection))
                    {
                        command.CommandText = GetSqlScriptFromResources(version.SetupScriptUri);
                        command.ExecuteNonQuery();
                    }
                }

                if (version.SetupAction != null)
                {
                    version.SetupAction(this.Entities);
                }
            }

            // After upgrading, the store's major version must equal the required one; otherwise
            // the database is rejected.
            if (RequiredDataStoreSchemeVersion.Major != GetCurrentDataStoreSchemeVersion(storeConnection).Major)
            {
                throw new InvalidDatabaseException("Invalid data base: " + this.dataStoreFilePath);
            }
        }

        private void DiskFullHandler_DetectDiskFullException(object sender, DetectDiskFullExceptionEventArgs e)
        {
            // Only claims the event when no other handler has already, and only for SQLite "full"
            // errors. The path then points at this database file.
            if (e.IsDiskFull == false)
            {
                var sqliteException = DiskFullHandler.FindException<System.Data.SQLite.SQLiteException>(e.Exception);
                if (sqliteException != null && sqliteException.ResultCode == SQLiteErrorCode.Full)
                {
                    e.IsDiskFull = true;
                    e.Path = this.dataStoreFilePath;
                }
            }
        }

        private void DeviceChangeMonitor_DeviceChanged(object sender, DeviceChangedEventArgs e)
        {
            // Runs on the dispatcher. Listeners are told only when a drive matched.
            var operation = this.BeginUpdateFilesOnChangedVolume(e);

            operation.Completed += (s, args) =>
            {
                Drive drive = (Drive)operation.Result;
                if (drive != null)
                {
                    this.ReportDeviceChanged(drive);
                }
            };
        }

        private void ReportDeviceChanged(Drive changedDevice)
        {
            this.DeviceChanged?.Invoke(this, new MediaLibraryDeviceChangedEventArgs(changedDevice));
        }

        private Drive UpdateDeviceState(DeviceChangedEventArgs e)
        {
            this.VerifyAccess();

            Drive drive = null;

            // Offline: only a connected drive with exactly this name is marked disconnected.
            if (e.IsOffline)
            {
                drive = this.Entities.Drive.FirstOrDefault(d => d.IsConnected && d.DriveName == e.DeviceName);

                if (drive != null)
                {
                    drive.IsConnected = false;
                }
            }
            else
            {
                VolumeDescriptor physicalVolumeDescriptor = VolumeDescriptor.FromDriveName(e.DeviceName);

                if (physicalVolumeDescriptor != null)
                {
                    // Online: the best volume match is marked connected and takes the new name.
                    drive = Drive.BestMatch(this.Entities.Drive.ToList(), physicalVolumeDescriptor);

                    if (drive != null)
                    {
                        drive.IsConnected = true;
                        drive.DriveName = e.DeviceName;
                    }
                }
            }

            // Saved even when no drive matched.
            this.Save();

            return drive;
        }

        private DispatcherOperation BeginUpdateDeviceState(DeviceChangedEventArgs e)
        {
            return this.Dispatcher.BeginInvoke(new Func<Drive>(
                () =>
                {
                    return this.UpdateDeviceState(e);
                }));
        }

        private DispatcherOperation BeginUpdateFilesOnChangedVolume(DeviceChangedEventArgs e)
        {
            return this.Dispatcher.BeginInvoke(new Func<Drive>(
                () =>
                {
                    var result = this.UpdateDeviceState(e);

                    if (result != null)
                    {
                        this.UpdateFilesOnChangedVolume(result);
                    }

                    return result;
                }));
        }

        private void UpdateFilesOnChangedVolume(Drive updatedDrive)
        {
            // Re-assigns each folder's drive and each file's folder so that dependent values
            // reflect the new drive state. Every file is then reported to its listeners.
            var folders = updatedDrive.Folders;

            foreach (var folder in folders)
            {
                // update it even when it is not connected
                folder.Drive = updatedDrive;

                var files = folder.Files;
                foreach (var file in files)
                {
                    // is updated when folder.Drive is connected
                    file.Folder = folder;
                    this.ReportChanges(file);
                }
            }
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Invoke(Action action)
        {
            this.Dispatcher.Invoke(action);
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Invoke(Action<MediaLibrary> action)
        {
            this.Dispatcher.Invoke(new Action(() => action(this)));
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public void Invoke<TA>(TA arg, Action<MediaLibrary, TA> action)
        {
            this.Dispatcher.Invoke(new Action(() => action(this, arg)));
        }

        /// <summary>
        /// Executes the specified function on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="func">The function.</param>
        public TR Invoke<TR>(Func<TR> func)
        {
            // Blocks until the dispatcher has run the function. The cast unboxes the object
            // result.
            return (TR)this.Dispatcher.Invoke(func);
        }

        /// <summary>
        /// Executes the specified function on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="func">The function.</param>
        public TR Invoke<TR>(Func<MediaLibrary, TR> func)
        {
            return (TR)this.Dispatcher.Invoke(new Func<TR>(() => func.Invoke(this)));
        }

        /// <summary>
        /// Executes the specified function on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="func">The function.</param>
        public TR Invoke<TA, TR>(TA arg, Func<MediaLibrary, TA, TR> func)
        {
            return (TR)this.Dispatcher.Invoke(new Func<TR>(() => func.Invoke(this, arg)));
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public DispatcherOperation BeginInvoke(Action action)
        {
            // Returns at once; the action runs later on the dispatcher.
            return this.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public DispatcherOperation BeginInvoke(Action<MediaLibrary> action)
        {
            return this.Dispatcher.BeginInvoke(new Action(() => action(this)));
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public DispatcherOperation BeginInvoke<TA>(TA arg, Action<MediaLibrary, TA> action)
        {
            return this.Dispatcher.BeginInvoke(new Action(() => action(this, arg)));
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action action)
        {
            return this.Dispatcher.BeginInvoke(priority, action);
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public DispatcherOperation BeginInvoke(DispatcherPriority priority, Action<MediaLibrary> action)
        {
            return this.Dispatcher.BeginInvoke(priority, new Action(() => action(this)));
        }

        /// <summary>
        /// Executes the specified action on the library's dispatcher thread synchronously.
        /// </summary>
        /// <param name="action">The action.</param>
        public DispatcherOperation BeginInvoke<TA>(DispatcherPriority priority, TA arg, Action<MediaLibrary, TA> action)
        {
            return this.Dispatcher.BeginInvoke(priority, new Action(() => action(this, arg)));
        }

        internal void ReportEventChanged(string oldEventName)
        {
            var handler = this.EventChanged;
            if (handler != null)
            {
                handler(this, oldEventName);
            }
        }

        internal void ReportPlaylistFilesChanged(IEnumerable<PlaylistFile> deletedPlaylistFiles)
        {
            if (deletedPlaylistFiles == null)
            {
                return;
            }

            var handler = this.PlaylistFileChanged;

            handler?.Invoke(this, new PlaylistFileChangedEventArgs(deletedPlaylistFiles));
        }

        internal void ReportFilesChanged(IEnumerable<File> newFiles, IEnumerable<File> modifiedFiles, IEnumerable<File> deletedFiles, DateTime timeStamp)
        {
            if (newFiles == null)
            {
                newFiles = emptyFileArray;
            }

            if (deletedFiles == null)
            {
                deletedFiles = emptyFileArray;
            }

            if (modifiedFiles == null)
            {
                modifiedFiles = emptyFileArray;
            }

            // Deleted files are removed from event sink list, too
            foreach (File file in deletedFiles)
            {
                // Mark as deleted
                file.IsDeleted = true;
                this.ReportChanges(file);
            }

            foreach (File file in modifiedFiles)
            {
                this.ReportChanges(file);

                if (file.OldName != null)
                {
                    this.ReportFileRenamed(file);

                    // Cleared after the event so that the rename is not reported again.
                    file.OldName = null;
                }
            }

            this.FilesChanged?.Invoke(this, new MediaLibraryFilesChangedEventArgs(newFiles, modifiedFiles, deletedFiles, timeStamp));
        }

        private void ReportFileRenamed(File file)
        {
            this.FileRenamed?.Invoke(this, new FileRenameEventArgs(file, file.OldName, file.FileName));
        }

        internal void ReportFolderChanges(IEnumerable<Folder> modifiedFolders)
        {
            // Only folders with a pending old name raise events, and each old name is cleared so
            // it fires once.
            var renamedFolders = modifiedFolders.Where(folder => folder.OldName != null).ToArray();
            var handler = this.FolderRenamed;

            foreach (Folder folder in renamedFolders)
            {
                handler?.Invoke(this, new FolderRenameEventArgs(folder, folder.OldName, folder.FolderName));

                folder.OldName = null;
            }
        }

        internal void ReportDriveChanges(IEnumerable<Drive> modifiedDrives)
        {
            var renamedDrives = modifiedDrives.Where(drive => drive.OldName != null).ToArray();
            var handler = this.DriveRenamed;

            foreach (Drive drive in renamedDrives)
            {
                handler?.Invoke(this, new DriveRenameEventArgs(drive, drive.OldName, drive.DriveName));

                drive.OldName = null;
            }
        }

        public void Dispose()
        {
            // Removing a handler that was never added has no effect, so this is valid without
            // offline browsing.
            DeviceChangeMonitor.DeviceChanged -= this.DeviceChangeMonitor_DeviceChanged;
            if (this.Entities != null)
            {
                this.Entities.Dispose();
                this.Entities = null;
            }

            DiskFullHandler.DetectDiskFullException -= this.DiskFullHandler_DetectDiskFullException;
        }
    }
}
