// Stands in for the maker's Ellemex.Framework.* assemblies (the shared media services reached through
// MEF, their contracts, the extension lists, the helper singletons, the logger and the out-of-process
// host), which are not available. Only the members that the library's built files call are here,
// written from those callers. The shared services are plain in-process stand-ins: thumbnails are kept
// in memory, metadata storage files live under DefaultSettings.BaseDirectoryForSharedData, and the IPC
// object delivers messages to the IPC objects of this process only.

namespace Ellemex.Framework.SmmContracts
{
    using System;
    using System.IO;

    /// <summary>
    /// The sizes of the thumbnails the shared services keep.
    /// </summary>
    public enum ThumbnailSize
    {
        Small,
        Medium
    }

    /// <summary>
    /// How a thumbnail may be obtained: from the stored metadata when present, or from the stored
    /// metadata only (for sources whose files cannot be read directly).
    /// </summary>
    public enum ThumbnailExtraction
    {
        UseMetadata,
        OnlyMetadata
    }

    /// <summary>
    /// Whether a query also updates the global metadata store.
    /// </summary>
    public enum GmdsUpdate
    {
        None
    }

    /// <summary>
    /// Identifies a media object in the shared services. Two ids with the same value are equal.
    /// </summary>
    public sealed class MediaObjectId : IEquatable<MediaObjectId>
    {
        private readonly string value;

        public MediaObjectId(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                throw new ArgumentNullException("value");
            }

            this.value = value;
        }

        public bool Equals(MediaObjectId other)
        {
            return other != null && string.Equals(this.value, other.value, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return this.Equals(obj as MediaObjectId);
        }

        public override int GetHashCode()
        {
            return StringComparer.Ordinal.GetHashCode(this.value);
        }

        public override string ToString()
        {
            return this.value;
        }
    }

    /// <summary>
    /// The key of a metadata property. Keys are made by SmmBasics.PropertyKeyFactory.
    /// </summary>
    public interface IPropertyKey
    {
    }

    /// <summary>
    /// A request for the thumbnail of one media object, valid for the file as of its modification time.
    /// The stand-in provider neither extracts thumbnails nor updates the metadata store, so it keeps
    /// neither the update nor the extraction mode.
    /// </summary>
    public sealed class ThumbnailQuery
    {
        public ThumbnailQuery(MediaObjectId objectId, DateTime fileModificationTime, ThumbnailSize size, GmdsUpdate update, ThumbnailExtraction extraction)
        {
            if (objectId == null)
            {
                throw new ArgumentNullException("objectId");
            }

            this.ObjectId = objectId;
            this.FileModificationTime = fileModificationTime;
            this.Size = size;
        }

        internal MediaObjectId ObjectId { get; private set; }

        internal DateTime FileModificationTime { get; private set; }

        internal ThumbnailSize Size { get; private set; }
    }

    /// <summary>
    /// Raised by a thumbnail provider that cannot serve a request.
    /// </summary>
    public class ThumbnailProviderException : Exception
    {
        public ThumbnailProviderException(string message)
            : base(message)
        {
        }
    }

    /// <summary>
    /// The shared metadata provider. The library only obtains it.
    /// </summary>
    public interface IGlobalMetadataProvider
    {
    }

    /// <summary>
    /// The shared metadata store, which keeps large property values in storage files.
    /// </summary>
    public interface IGlobalMetadataStore
    {
        /// <summary>
        /// Gets the storage file of a property of a media object; the file need not exist yet.
        /// </summary>
        MetadataStorageFile GetStorageFile(MediaObjectId objectId, IPropertyKey key);
    }

    /// <summary>
    /// The place of a property value of the metadata store on disk.
    /// </summary>
    public sealed class MetadataStorageFile
    {
        private readonly string path;

        internal MetadataStorageFile(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// Gets the file URI of the storage file, whether or not the file exists.
        /// </summary>
        public Uri FindUri()
        {
            return new Uri(this.path);
        }
    }

    /// <summary>
    /// The shared thumbnail provider.
    /// </summary>
    public interface IGlobalThumbnailProvider
    {
    }

    /// <summary>
    /// A thumbnail provider that serves and takes thumbnails as streams.
    /// </summary>
    public interface IGlobalStreamThumbnailProvider
    {
        /// <summary>
        /// Gets the thumbnail the query asks for, or null when none is kept for that file version.
        /// </summary>
        Stream GetThumbnailStream(ThumbnailQuery query);

        /// <summary>
        /// Keeps a thumbnail of a media object, read from the current position of the stream.
        /// </summary>
        void PutThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime, Stream stream);
    }

    /// <summary>
    /// The messages sent between the applications that share the media services.
    /// </summary>
    public enum SimpleIpcMessage
    {
        OasisExternalMediaLibraryUpdated
    }

    /// <summary>
    /// A received message and the id of the IPC object that sent it.
    /// </summary>
    public interface ISimpleIpcEventArgs
    {
        SimpleIpcMessage Message { get; }

        Guid SenderId { get; }
    }

    /// <summary>
    /// A simple message channel between the users of the shared services. Every object has its own
    /// sender id; a message goes to every object, its sender included.
    /// </summary>
    public interface ISimpleIpc
    {
        event EventHandler<ISimpleIpcEventArgs> MessageReceived;

        Guid SenderId { get; }

        void Send(SimpleIpcMessage message);
    }

    /// <summary>
    /// Maps media object ids to paths. The library only obtains it.
    /// </summary>
    public interface IObjectIdPathMapper
    {
    }

    /// <summary>
    /// The indexed-folder settings shared between applications. The library only obtains it.
    /// </summary>
    public interface ISharedIndexedFolderSettings
    {
    }
}

namespace Ellemex.Framework.SmmContracts.MediaLibrary
{
    /// <summary>
    /// The kind of a media file. The values are those of the library's own MediaKind, which casts it.
    /// </summary>
    public enum MediaKind
    {
        None = 0,
        Image = 1,
        Audio = 2,
        Video = 3
    }
}

namespace Ellemex.Framework.SmmBasics
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using Ellemex.Framework.SmmContracts;
    using SmmMediaKind = Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind;

    /// <summary>
    /// The file extensions (upper case, with the dot) of the media the shared services handle.
    /// </summary>
    public static class FileExtensions
    {
        private static readonly ReadOnlyCollection<string> image = Array.AsReadOnly(new[]
        {
            ".BMP", ".GIF", ".JPE", ".JPEG", ".JPG", ".PNG", ".TIF", ".TIFF"
        });

        private static readonly ReadOnlyCollection<string> audio = Array.AsReadOnly(new[]
        {
            ".AAC", ".AC3", ".AIF", ".AIFF", ".APE", ".FLAC", ".M4A", ".MP2", ".MP3", ".MPA", ".OGG", ".WAV", ".WMA"
        });

        private static readonly ReadOnlyCollection<string> video = Array.AsReadOnly(new[]
        {
            ".3GP", ".ASF", ".AVI", ".DIVX", ".FLV", ".M2TS", ".M4V", ".MKV", ".MOV", ".MP4", ".MPEG", ".MPG",
            ".MTS", ".OGM", ".OGV", ".TS", ".VOB", ".WEBM", ".WMV"
        });

        private static readonly ReadOnlyCollection<string> all = Array.AsReadOnly(image.Concat(audio).Concat(video).ToArray());

        public static IEnumerable<string> All
        {
            get { return all; }
        }

        public static IEnumerable<string> Audio
        {
            get { return audio; }
        }

        public static IEnumerable<string> Video
        {
            get { return video; }
        }

        public static IEnumerable<string> Image
        {
            get { return image; }
        }

        /// <summary>
        /// Whether the extension of a file name, path, URI or bare extension (".jpg") is in All.
        /// </summary>
        public static bool IsSupported(string fileName)
        {
            return IsSupported(fileName, all);
        }

        /// <summary>
        /// Whether the extension of a file name, path, URI or bare extension is in the given list,
        /// ignoring case.
        /// </summary>
        public static bool IsSupported(string fileName, string[] extensions)
        {
            return IsSupported(fileName, (IEnumerable<string>)extensions);
        }

        public static bool IsImage(string fileName)
        {
            return IsSupported(fileName, image);
        }

        public static bool IsVideo(string fileName)
        {
            return IsSupported(fileName, video);
        }

        public static bool IsAudio(string fileName)
        {
            return IsSupported(fileName, audio);
        }

        /// <summary>
        /// The media kind the extension stands for, or None for an extension of no list.
        /// </summary>
        public static SmmMediaKind GuessMediaKindByExtension(string fileName)
        {
            if (IsImage(fileName))
            {
                return SmmMediaKind.Image;
            }

            if (IsAudio(fileName))
            {
                return SmmMediaKind.Audio;
            }

            if (IsVideo(fileName))
            {
                return SmmMediaKind.Video;
            }

            return SmmMediaKind.None;
        }

        private static bool IsSupported(string fileName, IEnumerable<string> extensions)
        {
            if (extensions == null)
            {
                throw new ArgumentNullException("extensions");
            }

            var extension = GetExtension(fileName);
            return extension.Length != 0 && extensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The part from the last dot of the last path segment on, or empty when there is none.
        /// </summary>
        private static string GetExtension(string fileName)
        {
            if (fileName == null)
            {
                return string.Empty;
            }

            var dot = fileName.LastIndexOf('.');
            if (dot < 0 || fileName.IndexOfAny(new[] { '/', '\\' }, dot) >= 0)
            {
                return string.Empty;
            }

            return fileName.Substring(dot);
        }
    }

    /// <summary>
    /// Makes property keys.
    /// </summary>
    public static class PropertyKeyFactory
    {
        /// <summary>
        /// Makes the key of a property that is known by a custom name, such as ".thus".
        /// </summary>
        public static IPropertyKey CreateFromCustomKey(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentNullException("key");
            }

            return new CustomPropertyKey(key);
        }

        private sealed class CustomPropertyKey : IPropertyKey
        {
            private readonly string key;

            public CustomPropertyKey(string key)
            {
                this.key = key;
            }

            public override bool Equals(object obj)
            {
                var other = obj as CustomPropertyKey;
                return other != null && string.Equals(this.key, other.key, StringComparison.Ordinal);
            }

            public override int GetHashCode()
            {
                return StringComparer.Ordinal.GetHashCode(this.key);
            }

            public override string ToString()
            {
                return this.key;
            }
        }
    }

    /// <summary>
    /// Sorts the exceptions raised by the shared services.
    /// </summary>
    public static class SmmExceptionExtensions
    {
        /// <summary>
        /// Whether the exception comes from a COM component.
        /// </summary>
        public static bool IsSmmComException(this Exception exception)
        {
            return exception is COMException;
        }

        /// <summary>
        /// Whether the exception is a failure to read or write storage.
        /// </summary>
        public static bool IsSmmIORelatedException(this Exception exception)
        {
            return exception is IOException || exception is UnauthorizedAccessException;
        }
    }
}

namespace Ellemex.Framework.MediaLibrary.Helper
{
    using System;
    using System.Threading;

    /// <summary>
    /// Writes caught exceptions to the trace listeners.
    /// </summary>
    public sealed class MHStackTrace
    {
        private static readonly MHStackTrace instance = new MHStackTrace();

        private MHStackTrace()
        {
        }

        public static MHStackTrace Instance
        {
            get { return instance; }
        }

        public void Trace(Exception exception)
        {
            if (exception != null)
            {
                System.Diagnostics.Trace.TraceError(exception.ToString());
            }
        }
    }

    /// <summary>
    /// The one thread on which user configuration is saved. Invoke runs an action there and waits
    /// for it; an exception of the action is thrown again to the caller.
    /// </summary>
    public sealed class UserConfigThreadWithDispatcher : Ellemex.Library.BackgroundThreadWithDispatcher
    {
        private static readonly UserConfigThreadWithDispatcher instance = new UserConfigThreadWithDispatcher();

        private UserConfigThreadWithDispatcher()
            : base("UserConfigThreadWithDispatcher", ApartmentState.MTA, ThreadPriority.Normal)
        {
        }

        public static UserConfigThreadWithDispatcher Instance
        {
            get { return instance; }
        }
    }

    /// <summary>
    /// The session lock that work touching the licensed media components holds.
    /// </summary>
    public static class AdvertisingSessionWrapper
    {
        private static readonly SemaphoreSlim session = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Waits for the session and holds it until the result is disposed.
        /// </summary>
        public static IDisposable LockSession()
        {
            session.Wait();
            return new SessionLock();
        }

        private sealed class SessionLock : IDisposable
        {
            private int released;

            public void Dispose()
            {
                if (Interlocked.Exchange(ref this.released, 1) == 0)
                {
                    session.Release();
                }
            }
        }
    }
}

namespace Ellemex.Framework.GlobalMetadataStore
{
    using System;

    /// <summary>
    /// The storage of the global metadata store cannot be opened.
    /// </summary>
    public class GlobalMetadataStoreDatabaseException : Exception
    {
        public GlobalMetadataStoreDatabaseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }

    /// <summary>
    /// The storage of the object id path mapper cannot be opened.
    /// </summary>
    public class PathMapperException : Exception
    {
        public PathMapperException(string message)
            : base(message)
        {
        }
    }
}

namespace Ellemex.Framework.SmmAppConfig
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel.Composition;
    using System.ComponentModel.Composition.Hosting;
    using System.IO;
    using Ellemex.Framework.GlobalMetadataStore;
    using Ellemex.Framework.SmmContracts;

    /// <summary>
    /// Overrides of the places where the shared services keep their data; None keeps the defaults.
    /// </summary>
    public enum SmmLocationOverridePolicies
    {
        None
    }

    /// <summary>
    /// Parameters of the location policies; None when no policy is given.
    /// </summary>
    public enum PolicyParameters
    {
        None
    }

    /// <summary>
    /// The default places of the shared services.
    /// </summary>
    public static class DefaultSettings
    {
        /// <summary>
        /// The folder of the data the shared services keep: under the user's local application data,
        /// or under the temporary folder when there is none.
        /// </summary>
        public static string BaseDirectoryForSharedData
        {
            get
            {
                var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                if (string.IsNullOrEmpty(root))
                {
                    root = Path.GetTempPath();
                }

                return Path.Combine(Path.Combine(root, "Ellemex"), "SharedData");
            }
        }
    }

    /// <summary>
    /// Composes the shared services.
    /// </summary>
    public sealed class SmmDependencyBuilder
    {
        private TypeCatalog catalog;
        private CompositionContainer container;

        /// <summary>
        /// Makes a container that exports the shared services. The services it makes are released by
        /// Shutdown.
        /// </summary>
        public CompositionContainer CreateCompositionContainer(SmmLocationOverridePolicies policies, PolicyParameters parameters)
        {
            this.Shutdown();
            this.catalog = new TypeCatalog(
                typeof(MetadataProvider),
                typeof(MetadataStore),
                typeof(ThumbnailStore),
                typeof(SimpleIpc),
                typeof(ObjectIdPathMapper),
                typeof(SharedIndexedFolderSettings));
            this.container = new CompositionContainer(this.catalog, true);
            return this.container;
        }

        /// <summary>
        /// Releases the container and the services it made.
        /// </summary>
        public void Shutdown()
        {
            if (this.container != null)
            {
                this.container.Dispose();
                this.container = null;
            }

            if (this.catalog != null)
            {
                this.catalog.Dispose();
                this.catalog = null;
            }
        }

        /// <summary>
        /// Finds an exception of the given type in an exception, its inner exceptions and the errors of
        /// composition exceptions; null when there is none. Without allowDerivedTypes only the exact
        /// type matches.
        /// </summary>
        public static Exception TryFindException(Exception exception, Type exceptionType, bool allowDerivedTypes)
        {
            if (exceptionType == null)
            {
                throw new ArgumentNullException("exceptionType");
            }

            if (exception == null)
            {
                return null;
            }

            if (allowDerivedTypes ? exceptionType.IsInstanceOfType(exception) : exception.GetType() == exceptionType)
            {
                return exception;
            }

            var compositionException = exception as CompositionException;
            if (compositionException != null)
            {
                foreach (var error in compositionException.Errors)
                {
                    var found = TryFindException(error.Exception, exceptionType, allowDerivedTypes);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }

            return TryFindException(exception.InnerException, exceptionType, allowDerivedTypes);
        }
    }

    [Export(typeof(IGlobalMetadataProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class MetadataProvider : IGlobalMetadataProvider
    {
    }

    /// <summary>
    /// Keeps the storage files of each media object in a folder of its own under the shared data folder.
    /// </summary>
    [Export(typeof(IGlobalMetadataStore))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class MetadataStore : IGlobalMetadataStore
    {
        private readonly string folder = Path.Combine(DefaultSettings.BaseDirectoryForSharedData, "MetadataStore");

        public MetadataStore()
        {
            try
            {
                Directory.CreateDirectory(this.folder);
            }
            catch (IOException e)
            {
                throw new GlobalMetadataStoreDatabaseException("The metadata store folder cannot be created: " + this.folder, e);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new GlobalMetadataStoreDatabaseException("The metadata store folder cannot be created: " + this.folder, e);
            }
        }

        public MetadataStorageFile GetStorageFile(MediaObjectId objectId, IPropertyKey key)
        {
            if (objectId == null)
            {
                throw new ArgumentNullException("objectId");
            }

            if (key == null)
            {
                throw new ArgumentNullException("key");
            }

            var objectFolder = Path.Combine(this.folder, Uri.EscapeDataString(objectId.ToString()));
            return new MetadataStorageFile(Path.Combine(objectFolder, Uri.EscapeDataString(key.ToString())));
        }
    }

    /// <summary>
    /// Keeps thumbnails in memory, by media object and size, each with the file modification time it
    /// was made for. It extracts none itself, so both extraction modes serve only what was put.
    /// </summary>
    [Export(typeof(IGlobalThumbnailProvider))]
    [Export(typeof(IGlobalStreamThumbnailProvider))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class ThumbnailStore : IGlobalThumbnailProvider, IGlobalStreamThumbnailProvider
    {
        private readonly Dictionary<Tuple<MediaObjectId, ThumbnailSize>, Tuple<DateTime, byte[]>> thumbnails =
            new Dictionary<Tuple<MediaObjectId, ThumbnailSize>, Tuple<DateTime, byte[]>>();

        public Stream GetThumbnailStream(ThumbnailQuery query)
        {
            if (query == null)
            {
                throw new ArgumentNullException("query");
            }

            Tuple<DateTime, byte[]> thumbnail;
            lock (this.thumbnails)
            {
                if (!this.thumbnails.TryGetValue(Tuple.Create(query.ObjectId, query.Size), out thumbnail))
                {
                    return null;
                }
            }

            // A thumbnail made for another version of the file is not served.
            return thumbnail.Item1 == query.FileModificationTime ? new MemoryStream(thumbnail.Item2, false) : null;
        }

        public void PutThumbnail(MediaObjectId objectId, ThumbnailSize size, DateTime fileModificationTime, Stream stream)
        {
            if (objectId == null)
            {
                throw new ArgumentNullException("objectId");
            }

            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                lock (this.thumbnails)
                {
                    this.thumbnails[Tuple.Create(objectId, size)] = Tuple.Create(fileModificationTime, copy.ToArray());
                }
            }
        }
    }

    /// <summary>
    /// Sends messages to every IPC object of this process that is not yet disposed.
    /// </summary>
    [Export(typeof(ISimpleIpc))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class SimpleIpc : ISimpleIpc, IDisposable
    {
        private static readonly List<SimpleIpc> instances = new List<SimpleIpc>();

        private readonly Guid senderId = Guid.NewGuid();

        public SimpleIpc()
        {
            lock (instances)
            {
                instances.Add(this);
            }
        }

        public event EventHandler<ISimpleIpcEventArgs> MessageReceived;

        public Guid SenderId
        {
            get { return this.senderId; }
        }

        /// <summary>
        /// Raises MessageReceived of every IPC object, this one included, on the calling thread.
        /// </summary>
        public void Send(SimpleIpcMessage message)
        {
            SimpleIpc[] receivers;
            lock (instances)
            {
                receivers = instances.ToArray();
            }

            var args = new SimpleIpcEventArgs(message, this.senderId);
            foreach (var receiver in receivers)
            {
                var handler = receiver.MessageReceived;
                if (handler != null)
                {
                    handler(receiver, args);
                }
            }
        }

        public void Dispose()
        {
            lock (instances)
            {
                instances.Remove(this);
            }
        }

        private sealed class SimpleIpcEventArgs : EventArgs, ISimpleIpcEventArgs
        {
            public SimpleIpcEventArgs(SimpleIpcMessage message, Guid senderId)
            {
                this.Message = message;
                this.SenderId = senderId;
            }

            public SimpleIpcMessage Message { get; private set; }

            public Guid SenderId { get; private set; }
        }
    }

    [Export(typeof(IObjectIdPathMapper))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class ObjectIdPathMapper : IObjectIdPathMapper
    {
    }

    [Export(typeof(ISharedIndexedFolderSettings))]
    [PartCreationPolicy(CreationPolicy.Shared)]
    internal sealed class SharedIndexedFolderSettings : ISharedIndexedFolderSettings
    {
    }
}

namespace Ellemex.Framework.Toolkit
{
    using System;

    /// <summary>
    /// Writes log messages to the trace listeners.
    /// </summary>
    public static class Logger
    {
        public static void Debug(string message)
        {
            System.Diagnostics.Trace.WriteLine(message, "Debug");
        }
    }

    /// <summary>
    /// A failure inside the framework.
    /// </summary>
    public class FrameworkException : Exception
    {
        public FrameworkException(string message)
            : base(message)
        {
        }
    }
}

namespace Ellemex.Framework.Oops
{
    using System;

    /// <summary>
    /// Runs work that may crash in a host process. This stand-in has no host process: it runs the
    /// function in this process and returns its result or lets its exception through.
    /// </summary>
    public sealed class OutOfProcess
    {
        private static readonly OutOfProcess defaultInstance = new OutOfProcess();

        private OutOfProcess()
        {
        }

        public static OutOfProcess Default
        {
            get { return defaultInstance; }
        }

        public TResult Invoke<T1, TResult>(Func<T1, TResult> function, T1 arg1)
        {
            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            return function(arg1);
        }

        public TResult Invoke<T1, T2, TResult>(Func<T1, T2, TResult> function, T1 arg1, T2 arg2)
        {
            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            return function(arg1, arg2);
        }

        public TResult Invoke<T1, T2, T3, T4, TResult>(Func<T1, T2, T3, T4, TResult> function, T1 arg1, T2 arg2, T3 arg3, T4 arg4)
        {
            if (function == null)
            {
                throw new ArgumentNullException("function");
            }

            return function(arg1, arg2, arg3, arg4);
        }
    }
}
