/*
 * Indexes the folders named on the command line in the local media library, scans them, and prints
 * one line per stored file. Main registers one HostLibrary as the local library. Inside a single
 * Invoke call it adds and saves the indexed folders and creates a FileScanner. It then waits up to
 * 30 seconds for the drive state, starts scanning, and polls until the scanner is finished and no
 * thumbnail is pending, or until two minutes have passed. Entity reads and writes go through
 * library.Invoke, and the scanner is disposed before the library is closed.
 */
namespace Ellemex.MediaLibrary.Example
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;

    /// <summary>
    /// The host's library: the features this host uses.
    /// </summary>
    internal sealed class HostLibrary : LibraryAdapter
    {
        public HostLibrary()
            : base(MediaLibraries.LocalFileNamePrefix, false, LibraryFeatures.FileScannerSettings | LibraryFeatures.IndexedFolderConfiguration | LibraryFeatures.OfflineBrowsing)
        {
        }
    }

    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any blank argument or one that is not an existing directory rejects the whole call,
            // so every later path is a real folder.
            if (args.Length == 0 || args.Any(folder => string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder)))
            {
                Console.Error.WriteLine("usage: mono Example.exe FOLDER [FOLDER...]   (each FOLDER an existing folder to index)");
                return 2;
            }

            // A WPF host registers the pack scheme at its start.
            UriParser.Register(new GenericUriParser(GenericUriParserOptions.GenericAuthority), "pack", -1);

            var host = new HostLibrary();
            // The factory returns the captured instance, so this read and any later read of
            // LocalLibrary share one adapter.
            MediaLibraries.SetLocalLibrary(() => host);
            var library = MediaLibraries.LocalLibrary;

            FileScanner scanner = null;
            library.Invoke(mediaLibrary =>
            {
                foreach (var folder in args)
                {
                    // TrimEnd drops a trailing slash before the split. TryAdd skips a folder
                    // inside one already queued, and a folder that contains queued ones supersedes
                    // them.
                    mediaLibrary.IndexedFolders.TryAdd(Path.GetFullPath(folder).TrimEnd('/'));
                }

                // Writes the queued folder rows; the scanner is created afterwards within the same
                // Invoke call.
                mediaLibrary.IndexedFolders.SaveChanges();
                scanner = new FileScanner(mediaLibrary);
            });

            // The drives are re-checked in the background; scanning waits for them.
            var watch = Stopwatch.StartNew();
            // Polls every 100 ms; after 30 seconds scanning starts even if the drive state never
            // reports updated.
            while (!library.Invoke(mediaLibrary => mediaLibrary.IsDriveStateUpdated) && watch.Elapsed < TimeSpan.FromSeconds(30))
            {
                Thread.Sleep(100);
            }

            library.Invoke(mediaLibrary => scanner.StartFolderScanning(TimeSpan.Zero));

            // Done when the scanner is idle again and no file waits for its thumbnail.
            while (watch.Elapsed < TimeSpan.FromMinutes(2)
                && (scanner.ProcessingState != ProcessingState.Finished || scanner.IsThumbnailExtractionRunning
                    || library.Invoke(mediaLibrary => mediaLibrary.Entities.File.Any(file => file.ThumbnailStateInternal == (int)ThumbnailState.ExtractAsynchronously))))
            {
                // The same stopwatch bounds this wait, so a timeout at two minutes after start
                // still falls through to printing.
                Thread.Sleep(200);
            }

            library.Invoke(mediaLibrary =>
            {
                // ToList loads the rows first, so the ordering by Uri.LocalPath runs in memory.
                foreach (var file in mediaLibrary.Entities.File.ToList().OrderBy(file => file.Uri.LocalPath))
                {
                    // The thumbnail path is printed only for HasThumbnail; every other state
                    // prints "-".
                    Console.WriteLine("{0}\t{1}\t{2} bytes\t{3}\t{4}", file.Uri.LocalPath, file.MediaKind, file.FileSize, file.ThumbnailState, file.ThumbnailState == ThumbnailState.HasThumbnail ? file.ThumbnailUri.LocalPath : "-");
                }
            });

            scanner.Dispose();
            library.Close();
            return 0;
        }
    }
}
