/*
 * Tests FileScanner, which scans the library's configured folders into File rows, follows
 * file-system changes and extracts thumbnails. Start sets the scanner settings, creates the folder
 * configurations and builds the scanner, all on the library thread. Scan runs one scanner action
 * and blocks until FileScanned reports Finished. WaitFor polls for changes that the watcher
 * applies in the background, and Names reads file names in ordinal order. Each test ends with
 * Close, which disposes the scanner before closing the adapter.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Windows.Threading;
    using Ellemex.MediaLibrary.FolderManagement;
    using Xunit;

    public class FileScannerTests
    {
        [Fact]
        public void ScanAddsUpdatesAndRemovesRowsAndDropsVanishedFolders()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var gone = TestHost.NewFolder();
            TestHost.MakeImage(Path.Combine(folder, "a.jpg"), 40, 30);
            TestHost.MakeImage(Path.Combine(folder, "b.png"), 40, 30);
            TestHost.MakeImage(Path.Combine(folder, "A.jpg"), 40, 30); // another file on Linux
            // The second folder is configured and then deleted before the scan, so the scan meets
            // a configured folder that no longer exists.
            var scanner = Start(adapter, false, folder, gone);
            Directory.Delete(gone);

            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));
            // Names sorts ordinally, so "A" comes before "a". Rows store names without extensions,
            // so b.png appears as "b".
            Assert.Equal(new[] { "A", "a", "b" }, Names(adapter));
            // Only one configuration is left, because the vanished folder's one was dropped.
            Assert.Equal(1, adapter.Invoke(lib => lib.Entities.FolderConfiguration.Count()));

            // As the files were when the library last saw them: b was smaller, c was still there.
            var guids = adapter.Invoke(lib =>
            {
                var files = lib.Entities.File.ToList();
                files.Single(f => f.FileName == "b").FileSize = 1;
                // A row with the shared folder key but no file on disk, which the next scan has to
                // remove.
                var c = global::Ellemex.MediaLibrary.File.CreateFile(0, files[0].FKFolder, "c", ".jpg", 5, DateTime.UtcNow, DateTime.Now, "picture", "x", MediaLibrary.GenerateGuid(), DateTime.Now);
                lib.Entities.AddToFile(c);
                lib.Save();
                // Keyed by FileName; the names A, a and b are distinct, so ToDictionary does not
                // throw.
                return files.ToDictionary(f => f.FileName, f => f.Guid);
            });

            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));
            Assert.Equal(new[] { "A", "a", "b" }, Names(adapter));
            var b = adapter.Invoke(lib => lib.Entities.File.Single(f => f.FileName == "b"));
            // The stored size of 1 no longer matches, so the row takes the real length and gets a
            // new Guid. The unchanged a keeps its Guid.
            Assert.Equal(new FileInfo(Path.Combine(folder, "b.png")).Length, b.FileSize);
            Assert.NotEqual(guids["b"], b.Guid);
            Assert.Equal(guids["a"], adapter.Invoke(lib => lib.Entities.File.Single(f => f.FileName == "a").Guid));
            Close(scanner, adapter);
        }

        [Fact]
        public void WatcherFollowsCreatedRenamedAndDeletedFilesAndRenamedAndDeletedFolder()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            Directory.CreateDirectory(Path.Combine(folder, "sub"));
            TestHost.MakeImage(Path.Combine(folder, "a.jpg"), 40, 30);
            TestHost.MakeImage(Path.Combine(folder, "sub", "x.jpg"), 40, 30);
            var scanner = Start(adapter, false, folder);
            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));
            // Primary keys by name, used below to show that a rename keeps the same row.
            var keys = adapter.Invoke(lib => lib.Entities.File.ToDictionary(f => f.FileName, f => f.PKFile));
            var events = new List<string>();
            adapter.Invoke(lib =>
            {
                // Handlers are attached on the library thread. The events list is read later
                // through Invoke on that same thread.
                lib.FilesChanged += (o, e) => events.AddRange(e.Added.Select(f => "+" + f.FileName).Concat(e.Deleted.Select(f => "-" + f.FileName)));
                lib.FileRenamed += (o, e) => events.Add(e.OldName + ">" + e.NewName);
                // Folder names end in '/', for which Path.GetFileName returns an empty string, so
                // the slash is trimmed first.
                lib.FolderRenamed += (o, e) => events.Add(Path.GetFileName(e.OldName.TrimEnd('/')) + ">" + Path.GetFileName(e.NewName.TrimEnd('/')));
            });

            TestHost.MakeImage(Path.Combine(folder, "new.jpg"), 40, 30);
            // Polled rather than awaited, because the watcher applies changes asynchronously.
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "a", "new", "x" }));

            // As a file manager renames: rename(2); Mono's File.Move links and unlinks instead.
            Assert.Equal(0, rename(Path.Combine(folder, "a.jpg"), Path.Combine(folder, "renamed.jpg")));
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "new", "renamed", "x" }));
            // The renamed file keeps a's primary key, so the row was renamed rather than deleted
            // and re-added.
            Assert.Equal(keys["a"], adapter.Invoke(lib => lib.Entities.File.Single(f => f.FileName == "renamed").PKFile));

            System.IO.File.Delete(Path.Combine(folder, "renamed.jpg"));
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "new", "x" }));

            Directory.Move(Path.Combine(folder, "sub"), Path.Combine(folder, "sub2"));
            // Converted to the stored FolderName form so it can be compared with the row.
            var sub2 = MediaLibrary.GetFolderNamePart(Path.Combine(folder, "sub2"));
            var x = keys["x"];
            // The moved folder keeps x's row and only updates the name of the folder it points to.
            WaitFor(() => adapter.Invoke(lib => lib.Entities.File.Single(f => f.PKFile == x).Folder.FolderName) == sub2);
            // The rename shows up only as a>renamed, with no +renamed or -a entries.
            Assert.Equal(new[] { "+new", "a>renamed", "-renamed", "sub>sub2" }, adapter.Invoke(lib => events.ToArray()));

            Directory.Delete(Path.Combine(folder, "sub2"), true);
            // A recursive delete has to remove both the file rows and the folder row.
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "new" }) && adapter.Invoke(lib => lib.Entities.Folder.All(f => f.FolderName != sub2)));
            Close(scanner, adapter);
        }

        [Fact]
        public void SmallImagesAreSkippedWhileSoSetAndThenRemoved()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            TestHost.MakeImage(Path.Combine(folder, "small.jpg"), 40, 30);
            MakeBigImage(Path.Combine(folder, "big.jpg"));
            // Small files are skipped from the start.
            var scanner = Start(adapter, true, folder);
            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));
            Assert.Equal(new[] { "big" }, Names(adapter));
            // A document of exactly ImageSizeThreshold bytes does not count as too small.
            Assert.False(new FileScannerSettings(true, false).IsTooSmall(FileScannerSettings.ImageSizeThreshold, MediaKind.Document));

            // Small files let in again: the folders are scanned anew.
            adapter.Invoke(lib => lib.FileScannerSettings = new FileScannerSettings(false, false));
            // Even with no folders added or removed, this update rescans, and Scan waits for it to
            // finish.
            Scan(scanner, s => s.UpdateFolderScanning(new IndexedFolder[0], new IndexedFolder[0]));
            Assert.Equal(new[] { "big", "small" }, Names(adapter));

            adapter.Invoke(lib => lib.FileScannerSettings = new FileScannerSettings(true, false));
            // No Scan wrapper here; removing the small row is awaited by polling the names.
            scanner.UpdateFolderScanning(new IndexedFolder[0], new IndexedFolder[0]);
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "big" }));
            Close(scanner, adapter);
        }

        [Fact]
        public void CleanUpDeletesOrphanedThumbnailAndKeepsUsedOne()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            TestHost.MakeImage(Path.Combine(folder, "a.jpg"), 40, 30);
            var scanner = Start(adapter, false, folder);
            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));

            // Two thumbnail paths: one for the existing file's Guid, and one for a fresh Guid that
            // no row has.
            var thumbnails = adapter.Invoke(lib => new[] { lib.Entities.File.Single().Guid, MediaLibrary.GenerateGuid() }
                .Select(guid => MediaLibrary.BuildUniqueFilePath(lib.ThumbnailFolder, guid, "small")).ToArray());
            foreach (var thumbnail in thumbnails)
            {
                // The directory part of the built path is created before the file is written.
                Directory.CreateDirectory(Path.GetDirectoryName(thumbnail));
                System.IO.File.WriteAllText(thumbnail, "thumbnail");
            }

            // The second scan deletes the orphaned thumbnail and keeps the one whose Guid belongs
            // to a row.
            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));
            Assert.True(System.IO.File.Exists(thumbnails[0]));
            Assert.False(System.IO.File.Exists(thumbnails[1]));
            Close(scanner, adapter);
        }

        /// <summary>
        /// Skipping small files removes those in the library; not skipping them rescans every folder.
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void UpdatedFolderScanningDropsRemovedFolderAndScansAddedOne(bool skipSmallFiles)
        {
            var adapter = TestHost.Open();
            var kept = TestHost.NewFolder();
            var removed = TestHost.NewFolder();
            var added = TestHost.NewFolder();
            MakeBigImage(Path.Combine(kept, "kept.jpg"));
            MakeBigImage(Path.Combine(removed, "removed.jpg"));
            MakeBigImage(Path.Combine(added, "added.jpg"));
            var scanner = Start(adapter, skipSmallFiles, kept, removed);
            Scan(scanner, s => s.StartFolderScanning(TimeSpan.Zero));
            Assert.Equal(new[] { "kept", "removed" }, Names(adapter));

            var result = adapter.Invoke(lib =>
            {
                lib.IndexedFolders.Remove(removed);
                lib.IndexedFolders.TryAdd(added);
                // SaveChanges returns the removed and new folders, which are handed to the scanner
                // below.
                return lib.IndexedFolders.SaveChanges();
            });
            scanner.UpdateFolderScanning(result.RemovedFolders, result.NewFolders);
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "added", "kept" }));

            // The added folder is watched: a folder moved into it is scanned.
            var moved = TestHost.NewFolder();
            MakeBigImage(Path.Combine(moved, "moved.jpg"));
            // Moving the folder into the watched one should lead to its contents being scanned.
            Directory.Move(moved, Path.Combine(added, "moved"));
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "added", "kept", "moved" }));
            Close(scanner, adapter);
        }

        [Fact]
        public void AbortedScanIsTakenUpAgainByUpdatedFolderScanning()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            MakeBigImage(Path.Combine(folder, "a.jpg"));
            var scanner = Start(adapter, true, folder);
            // Disposed once the using block ends, after Set has released the blocked library
            // thread.
            using (var libraryBusy = new ManualResetEventSlim())
            {
                // The folder scan starts and then waits for the library thread, held busy here.
                adapter.Invoke(lib => scanner.StartFolderScanning(TimeSpan.Zero));
                // Queued at SystemIdle, this blocks the library thread until Set, so the running
                // scan cannot write rows.
                adapter.BeginInvoke(DispatcherPriority.SystemIdle, lib => libraryBusy.Wait());
                WaitFor(() => scanner.IsFileScanRunning);
                // Scan waits for Finished, so an aborted scan still reports Finished and ends in
                // ProcessingState.Finished.
                Scan(scanner, s => s.AbortFolderScanning());
                libraryBusy.Set();
            }

            WaitFor(() => !scanner.IsFileScanRunning);
            // The abort happened before any row was written.
            Assert.Empty(Names(adapter));
            // An update with no folder changes scans the aborted folder again.
            scanner.UpdateFolderScanning(new IndexedFolder[0], new IndexedFolder[0]);
            WaitFor(() => Names(adapter).SequenceEqual(new[] { "a" }));
            Close(scanner, adapter);
        }

        [Fact]
        public void SuspendHoldsThumbnailExtractionUntilResume()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            MakeBigImage(Path.Combine(folder, "a.jpg"));
            var scanner = Start(adapter, false, folder);
            // Suspended before the scan starts, so thumbnail extraction is held from its first
            // file.
            scanner.Suspend();
            scanner.StartFolderScanning(TimeSpan.Zero);
            WaitFor(() => scanner.IsThumbnailExtractionRunning && Names(adapter).Length == 1);
            // Gives extraction time to run. A state that is still ExtractAsynchronously afterwards
            // shows it was held.
            Thread.Sleep(500);
            Assert.Equal(ThumbnailState.ExtractAsynchronously, adapter.Invoke(lib => lib.Entities.File.Single().ThumbnailState));

            // Scan waits for Finished, after which the thumbnail has been made.
            Scan(scanner, s => s.Resume());
            Assert.Equal(ThumbnailState.HasThumbnail, adapter.Invoke(lib => lib.Entities.File.Single().ThumbnailState));
            Close(scanner, adapter);
        }

        [Fact]
        public void LibraryDescriptionGetsItsFolderIndexedAndScannedButNotAnAbsentFolder()
        {
            // The user's application data and media folders are moved into a test folder for the run.
            var home = TestHost.NewFolder();
            // Each of these process-wide variables is pointed at home: XDG_CONFIG_HOME to
            // home/config, and each of the others to a subfolder named after the variable.
            var variables = new[] { "XDG_CONFIG_HOME", "XDG_PICTURES_DIR", "XDG_MUSIC_DIR", "XDG_VIDEOS_DIR" };
            var saved = variables.ToDictionary(name => name, Environment.GetEnvironmentVariable);
            try
            {
                foreach (var name in variables)
                {
                    Environment.SetEnvironmentVariable(name, Path.Combine(home, name == "XDG_CONFIG_HOME" ? "config" : name));
                }

                var libraries = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Libraries");
                // Checks that the application data folder now lies under home, so the description
                // files are written into the test folder.
                Assert.StartsWith(home, libraries);
                Directory.CreateDirectory(libraries);

                var pictures = TestHost.NewFolder();
                TestHost.MakeImage(Path.Combine(pictures, "a.jpg"), 40, 30);
                TestHost.MakeImage(Path.Combine(pictures, "b.png"), 40, 30);
                var adapter = TestHost.Open();
                var indexed = new List<int>();
                // Records the collection size at each change.
                adapter.IndexedFoldersChanged += (sender, e) => indexed.Add(((IndexedFolderCollection)sender).Count());
                var watching = new ManualResetEventSlim();
                var scanner = adapter.Invoke(lib =>
                {
                    // The second argument turns on reading folders from library description files;
                    // LibraryTests shows it stored as that entry.
                    lib.FileScannerSettings = new FileScannerSettings(false, true);
                    // Queued at the lowest priority, so it runs only after this call, including
                    // the scanner's construction, and after any higher-priority work it queued.
                    // The files below are written only then.
                    lib.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(watching.Set));
                    return new FileScanner(lib);
                });
                Assert.True(watching.Wait(TimeSpan.FromSeconds(10)));

                const string Description = "<libraryDescription xmlns='http://schemas.microsoft.com/windows/2009/library'><searchConnectorDescriptionList><searchConnectorDescription><simpleLocation><url>{0}</url></simpleLocation></searchConnectorDescription></searchConnectorDescriptionList></libraryDescription>";
                // Points at home/gone, which is never created.
                System.IO.File.WriteAllText(Path.Combine(libraries, "Gone.library-ms"), string.Format(Description, Path.Combine(home, "gone")));
                System.IO.File.WriteAllText(Path.Combine(libraries, "Pictures.library-ms"), string.Format(Description, pictures));
                WaitFor(() => Names(adapter).SequenceEqual(new[] { "a", "b" }));
                // A single change with one folder: the absent location was not indexed.
                Assert.Equal(new[] { 1 }, adapter.Invoke(lib => indexed.ToArray()));
                Assert.Equal(new[] { MediaLibrary.GetFolderNamePart(pictures) }, adapter.Invoke(lib => lib.Entities.FolderConfiguration.Select(f => f.FolderName).ToList()));
                Close(scanner, adapter);
            }
            finally
            {
                // Restored even when an assertion fails, because the variables apply to the whole
                // process.
                foreach (var name in variables)
                {
                    Environment.SetEnvironmentVariable(name, saved[name]);
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int rename(string oldPath, string newPath);

        /// <summary>
        /// A JPEG padded beyond the size below which images count as small.
        /// </summary>
        private static void MakeBigImage(string path)
        {
            TestHost.MakeImage(path, 40, 30);
            using (var stream = new FileStream(path, FileMode.Append))
            {
                // The appended zero bytes equal the threshold, so the file ends up larger than the
                // threshold whatever the image's size. The cast fits Write's int count.
                stream.Write(new byte[FileScannerSettings.ImageSizeThreshold], 0, (int)FileScannerSettings.ImageSizeThreshold);
            }
        }

        /// <summary>
        /// Settings and folder configurations are in place before the scanner is built, so the
        /// scanner starts with them.
        /// </summary>
        private static FileScanner Start(TestAdapter adapter, bool skipSmallFiles, params string[] folders)
        {
            return adapter.Invoke(lib =>
            {
                lib.FileScannerSettings = new FileScannerSettings(skipSmallFiles, false);
                foreach (var folder in folders)
                {
                    lib.CreateFolderConfiguration(folder);
                }

                return new FileScanner(lib);
            });
        }

        /// <summary>
        /// Runs the action and waits until the scanner reports the scan it started as finished.
        /// </summary>
        private static void Scan(FileScanner scanner, Action<FileScanner> action)
        {
            using (var finished = new ManualResetEventSlim())
            {
                EventHandler<MediaLibraryFileScanEventArgs> handler = (s, e) =>
                {
                    if (e.Action == MediaLibraryFileScanAction.Finished)
                    {
                        finished.Set();
                    }
                };
                scanner.FileScanned += handler;
                action(scanner);
                Assert.True(finished.Wait(TimeSpan.FromSeconds(30)), "scan not finished");
                scanner.FileScanned -= handler;
                Assert.Equal(ProcessingState.Finished, scanner.ProcessingState);
            }
        }

        private static string[] Names(TestAdapter adapter)
        {
            // Rows are read on the library thread, then sorted ordinally outside it.
            return adapter.Invoke(lib => lib.Entities.File.Select(f => f.FileName).ToList()).OrderBy(n => n, StringComparer.Ordinal).ToArray();
        }

        /// <summary>
        /// Checks the condition before the timeout, so a condition that turns true at the last poll
        /// passes. Polls every 100 ms for up to 30 s.
        /// </summary>
        private static void WaitFor(Func<bool> condition)
        {
            var until = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < until, "timed out");
                Thread.Sleep(100);
            }
        }

        private static void Close(FileScanner scanner, TestAdapter adapter)
        {
            // The scanner is disposed first, while the library it uses is still open.
            scanner.Dispose();
            adapter.Close();
        }
    }
}
