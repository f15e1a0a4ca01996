// The library keeps one adapter registry and one context per thread: tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Threading;
    using Xunit;

    /// <summary>
    /// The host's part: a LibraryAdapter subclass, as a host application's screens make one.
    /// </summary>
    internal sealed class TestAdapter : LibraryAdapter
    {
        /// <summary>
        /// false is passed as the base constructor's second argument. The prefix is kept so that
        /// Reopen can build a new adapter for the same prefix.
        /// </summary>
        public TestAdapter(string prefix, LibraryFeatures features)
            : base(prefix, false, features)
        {
            this.Prefix = prefix;
        }

        public string Prefix { get; private set; }

        /// <summary>
        /// Exposes the base class's MediaLibrary so that Load and the tests can check and use it
        /// directly.
        /// </summary>
        public MediaLibrary Library
        {
            get { return this.MediaLibrary; }
        }
    }

    /// <summary>
    /// An item that a host hands to MediaLibrary.AddFiles.
    /// </summary>
    internal sealed class TestMediaItem : IMediaItem
    {
        public TestMediaItem(string path)
        {
            this.Uri = new Uri(path);
            // The kind comes from the extension alone; the remaining metadata stays at its
            // defaults.
            this.MediaKind = FileExtensions.GuessMediaKindByExtension(path);
        }

        public Uri Uri { get; private set; }
        public MediaKind MediaKind { get; private set; }
        public long FileSize { get; set; }
        public string Artist { get; set; }
        public string AlbumArtist { get; set; }
        public string Title { get; set; }
        public string Album { get; set; }
        public string Genre { get; set; }
        public TimeSpan Duration { get; set; }
        public int? TrackNumber { get; set; }
        public int? ProductionYear { get; set; }
        public int? Width { get; set; }
        public int? Height { get; set; }
        public DateTime? ItemCreationTime { get; set; }
        public DateTime FileModificationTime { get; set; }
        public int? DiskNumber { get; set; }
    }

    internal static class TestHost
    {
        public const LibraryFeatures DefaultFeatures = LibraryFeatures.FileScannerSettings | LibraryFeatures.IndexedFolderConfiguration | LibraryFeatures.Favorites;

        /// <summary>
        /// Incremented atomically by Open so that every prefix gets its own number.
        /// </summary>
        private static int counter;

        static TestHost()
        {
            // A WPF host registers the pack scheme at its start.
            if (!UriParser.IsKnownScheme("pack"))
            {
                // Register throws when the scheme is already known, hence the check before it; -1
                // means no default port.
                UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);
            }
        }

        public static TestAdapter Open(LibraryFeatures features = DefaultFeatures)
        {
            // Ticks plus a rising counter keep prefixes distinct even within one tick, as in
            // "Test<ticks>_1" and "Test<ticks>_2".
            var prefix = "Test" + DateTime.Now.Ticks + "_" + Interlocked.Increment(ref counter);
            return Load(new TestAdapter(prefix, features));
        }

        public static TestAdapter Reopen(TestAdapter closed, LibraryFeatures features = DefaultFeatures)
        {
            return Load(new TestAdapter(closed.Prefix, features));
        }

        private static TestAdapter Load(TestAdapter adapter)
        {
            // Makes this adapter the local library's factory. Library must then be non-null, or
            // the test fails right here.
            MediaLibraries.SetLocalLibrary(() => adapter);
            Assert.NotNull(adapter.Library);
            return adapter;
        }

        public static string NewFolder()
        {
            // Every call makes a new, uniquely named folder under the temp path's
            // MediaLibraryTests; nothing here deletes it.
            var path = Path.Combine(Path.GetTempPath(), "MediaLibraryTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        public static string MakeImage(string path, int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // A blue image with an orange ellipse in its upper-left quarter, so the
                    // picture content is not uniform.
                    graphics.Clear(Color.CornflowerBlue);
                    graphics.FillEllipse(Brushes.Orange, 0, 0, width / 2, height / 2);
                }

                // The extension is compared ignoring case. Anything other than .png is saved as
                // JPEG, whatever its extension says.
                var png = Path.GetExtension(path).Equals(".png", StringComparison.OrdinalIgnoreCase);
                bitmap.Save(path, png ? ImageFormat.Png : ImageFormat.Jpeg);
            }

            return path;
        }
    }
}
