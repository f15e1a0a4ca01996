/*
 * Exercises the media library's public pieces from outside, much as a host application would use
 * them. The library tests open a fresh library through TestHost.Open, work on it inside
 * adapter.Invoke callbacks that receive the MediaLibrary, and close the adapter at the end.
 * AddFiles writes real files and returns the added entities in the order of their names, and
 * Evaluate turns one folder's grouped rows into statistics. Other checks need no library: stream,
 * licence and extension lookups, the debounce of update notices sent by a second set of shared
 * services, recovery of those services inside a separate AppDomain (Recover), and the multicore
 * worker set driven by the small Worker class.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using System.Windows.Threading;
    using Ellemex.Framework.SmmAppConfig;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.License;
    using Xunit;

    public class PublicPartsTests
    {
        /// <summary>
        /// Checks how GetUpgradeContent derives a content list from a version range and library
        /// type. It then stores that list as pending configuration rows, reloads it in a fresh
        /// helper after one content is marked done, and finally marks the whole upgrade finished.
        /// </summary>
        [Fact]
        public void UpgradeContentIsStoredAsPendingRowsReloadedAndMarkedDone()
        {
            // A null starting version is rejected with ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => UpgradeInfoHelp.GetUpgradeContent(null, new Version(3, 3), LibraryType.Local));
            // Equal versions leave nothing to upgrade, so the result is an empty sequence rather
            // than null.
            Assert.Empty(UpgradeInfoHelp.GetUpgradeContent(new Version(3, 3), new Version(3, 3), LibraryType.Local));
            // From 1.0 to 3.3 on a device library, nine contents are expected in exactly this
            // order.
            Assert.Equal(new List<UpgradeContent> { UpgradeContent.Thumbnail, UpgradeContent.MimeType, UpgradeContent.GPSInfo, UpgradeContent.WatchFolder, UpgradeContent.Album, UpgradeContent.Place, UpgradeContent.NewTag, UpgradeContent.SmartAlbum, UpgradeContent.RemoveUnsupportedFile },
                UpgradeInfoHelp.GetUpgradeContent(new Version(1, 0), new Version(3, 3), LibraryType.Device).ToList());
            // From 2.5 on a local library, only the count of six is checked. The list is then
            // reused as the content that gets stored.
            var contents = UpgradeInfoHelp.GetUpgradeContent(new Version(2, 5), new Version(3, 3), LibraryType.Local).ToList();
            Assert.Equal(6, contents.Count);

            var adapter = TestHost.Open();
            var help = new UpgradeInfoHelp();
            // Stores the six contents plus the extra key as pending work; the count check further
            // down expects seven pending rows, matching six contents and this key.
            help.LibraryUpgrade(adapter, contents, "LibraryUpgrade.Extra.Bool");
            // The upgrade is not reported done while pending rows exist.
            Assert.False(help.IsLibraryUpgraded(adapter));
            Assert.Equal(contents, help.GetUpgradeContent(adapter));
            // Pending rows are configuration entries whose key starts with "LibraryUpgrade." and
            // whose value is "false". FaceUpgradeConfig shares the prefix, so it is left out of
            // the count.
            Assert.Equal(7, adapter.Invoke(lib => lib.Entities.Configuration.Count(row => row.Key.StartsWith("LibraryUpgrade.") && row.Value == "false" && row.Key != UpgradeInfoHelp.FaceUpgradeConfig)));

            // After a restart a new helper reloads what is still pending.
            UpgradeInfoHelp.OnContentUpgraded(adapter, UpgradeContent.Album);
            // Null contents and a null key are the restart path: the new helper is expected to
            // pick up whatever rows are still pending.
            var restarted = new UpgradeInfoHelp();
            restarted.LibraryUpgrade(adapter, null, null);
            // After two LibraryUpgrade calls, exactly one face-upgrade row exists, so calling
            // again does not duplicate it.
            Assert.Equal(1, adapter.Invoke(lib => lib.Entities.Configuration.Count(row => row.Key == UpgradeInfoHelp.FaceUpgradeConfig)));
            // Album was marked done through the static OnContentUpgraded, so only it drops out.
            // Both sides are sorted because the reload order is not required to match the stored
            // order.
            Assert.Equal(contents.Where(content => content != UpgradeContent.Album).OrderBy(content => content), restarted.GetUpgradeContent(adapter).OrderBy(content => content));
            // Once OnLibraryUpgraded has run, the helper reports done, and GetUpgradeContent
            // returns null rather than an empty list.
            restarted.OnLibraryUpgraded(adapter);
            Assert.True(restarted.IsLibraryUpgraded(adapter));
            Assert.Null(restarted.GetUpgradeContent(adapter));
            adapter.Close();
        }

        /// <summary>
        /// Builds a three-entry playlist, then checks renumbering, single removal and the cascade
        /// that drops an entry when its file is deleted. Each dropped entry must be reported
        /// through PlaylistFileChanged.
        /// </summary>
        [Fact]
        public void PlaylistIsRenumberedLosesRemovedEntriesAndEntriesOfDeletedFiles()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var reported = new List<PlaylistFile>();
            adapter.Invoke(lib =>
            {
                // Collects every entry reported as deleted, whether it was removed from the
                // playlist directly or went with its file.
                lib.PlaylistFileChanged += (sender, e) => reported.AddRange(e.Deleted);
                var files = AddFiles(lib, folder, "a.mp3", "b.mp3", "c.mp3");
                var playlist = new Playlist();
                lib.Entities.AddToPlaylist(playlist);
                // Saving before the entries are built lets PKPlaylist, which the entries read,
                // hold the stored key.
                lib.Save();
                // Positions are 30 - 10 * i: a.mp3 at 30, b.mp3 at 20 and c.mp3 at 10, so position
                // order is the reverse of file order. Each wrapper pairs a new row with its file
                // and folder.
                var entries = files.Select((file, i) => new PlaylistFileEntry { PlaylistFile = new PlaylistFile { FKPlaylist = playlist.PKPlaylist, Position = 30 - 10 * i }, File = file, Folder = file.Folder }).ToList();
                entries.ForEach(entry => lib.Entities.AddToPlaylistFile(entry.PlaylistFile));
                lib.Save();
                // After saving, FKFile of each row must equal its file's key, even though only the
                // wrapper was given the File.
                Assert.Equal(files.Select(file => file.PKFile), entries.Select(entry => entry.PlaylistFile.FKFile));

                // Reposition returns true when it changes something: 10, 20, 30 become 1, 2, 3.
                // The second call after saving finds nothing to change and returns false.
                Assert.True(playlist.Reposition());
                lib.Save();
                Assert.False(playlist.Reposition());
                Assert.Equal(new[] { 1, 2, 3 }, lib.Entities.PlaylistFile.OrderBy(entry => entry.Position).Select(entry => entry.Position));
                // Renumbering keeps the relative order, so c.mp3, which held position 10, now
                // comes first.
                Assert.Equal(files.Select(file => file.PKFile).Reverse(), lib.Entities.PlaylistFile.OrderBy(entry => entry.Position).Select(entry => entry.FKFile));

                var removed = entries[1].PlaylistFile;
                // Removing b.mp3's row succeeds once; a second removal of the same row reports
                // false.
                Assert.True(playlist.RemoveFiles(new[] { removed }));
                Assert.False(playlist.RemoveFiles(new[] { removed }));
                lib.Save();
                // After the save, the removed row is the only one reported.
                Assert.Equal(new[] { removed }, reported);
                // Removing b.mp3, which held position 2, leaves positions 1 and 3. Reposition
                // therefore has work again and closes the gap to 1, 2.
                Assert.True(playlist.Reposition());
                lib.Save();

                var first = entries[0].PlaylistFile;
                // Deletes a.mp3's File entity itself, not its playlist row.
                lib.Entities.DeleteObject(files[0]);
                lib.Save();
                // The file's deletion must also drop its playlist row and report it after the
                // earlier removal. That leaves only c.mp3's row.
                Assert.Equal(new[] { removed, first }, reported);
                Assert.Equal(new[] { files[2].PKFile }, lib.Entities.PlaylistFile.Select(entry => entry.FKFile));
            });
            adapter.Close();
        }

        /// <summary>
        /// One folder gets two pictures (one marked edited), a song placed in a playlist and a
        /// video placed in a slideshow. A second folder holds a single song used nowhere.
        /// Statistics are then evaluated for both folders.
        /// </summary>
        [Fact]
        public void FolderStatisticsCountMediaAndSeeUseByPlaylistAndSlideshow()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var other = TestHost.NewFolder();
            var statistics = adapter.Invoke(lib =>
            {
                var files = AddFiles(lib, folder, "p1.jpg", "p2.jpg", "s.mp3", "v.mp4");
                AddFiles(lib, other, "only.mp3");
                // One edit step marks p2.jpg as edited, which HasEditedPictures must see after the
                // save.
                files[1].EditSteps = 1;
                var playlist = new Playlist();
                var slideshow = new Slideshow();
                lib.Entities.AddToPlaylist(playlist);
                lib.Entities.AddToSlideshow(slideshow);
                lib.Save();
                // The playlist row is linked through its File, while the slideshow row is linked
                // only by FKFile; both must count as use of the folder.
                lib.Entities.AddToPlaylistFile(new PlaylistFile { FKPlaylist = playlist.PKPlaylist, File = files[2], Position = 1 });
                lib.Entities.AddToSlideshowFile(new SlideshowFile { FKSlideshow = slideshow.PKSlideshow, FKFile = files[3].PKFile });
                lib.Save();
                // The second folder's key is found through its only file, looked up as "only"
                // because FileName holds the name without its extension.
                return new[] { files[0].FKFolder, lib.Entities.File.Single(file => file.FileName == "only").FKFolder }.Select(key => Evaluate(lib, key)).ToList();
            });

            // Expected counts: two pictures, one song, one video, and four media in total.
            Assert.Equal(new long[] { 2, 1, 1, 4 }, new[] { statistics[0].PictureCount, statistics[0].MusicCount, statistics[0].VideoCount, statistics[0].MediaCount });
            Assert.True(statistics[0].HasEditedPictures && statistics[0].IsUsedByPlaylist && statistics[0].IsUsedBySlideshow);

            // A folder of unlisted music is used by nothing.
            Assert.Equal(1, statistics[1].MediaCount);
            Assert.False(statistics[1].HasEditedPictures || statistics[1].IsUsedByPlaylist || statistics[1].IsUsedBySlideshow);
            adapter.Close();
        }

        /// <summary>
        /// Lookups match the format name exactly, including case.
        /// </summary>
        [Fact]
        public void StreamFormatsAndTheirLicenceLimitsAreLookedUpExactly()
        {
            Assert.Equal(LicenseLimitationId.MediaHomeServerDivxStreamed, StreamLicenseLimitations.GetLimitationForStream("XVID"));
            Assert.Equal(LicenseLimitationId.MediaHomeServerMp3Streamed, StreamLicenseLimitations.GetLimitationForStream("MPEG2_L3"));
            Assert.Equal(LicenseLimitationId.MediaHomeServerDolbyDigitalStreamed, StreamLicenseLimitations.GetLimitationForStream("AC3"));
            // PCM has no licence limitation and yields null, while "xvid" in lower case is not
            // found at all; a null name throws.
            Assert.Null(StreamLicenseLimitations.GetLimitationForStream("PCM"));
            Assert.Null(StreamLicenseLimitations.GetLimitationForStream("xvid"));
            Assert.Throws<ArgumentNullException>(() => StreamLicenseLimitations.GetLimitationForStream(null));

            // PCM counts as an audio format even without a limitation. Format checks reject wrong
            // case, unknown names and a video format asked for as audio.
            Assert.True(StreamFormats.IsAudioStream("PCM") && StreamFormats.IsAudioStream("AAC") && StreamFormats.IsVideoStream("XVID"));
            Assert.False(StreamFormats.IsAudioStream("XVID") || StreamFormats.IsVideoStream("xvid") || StreamFormats.IsAudioStream("NOPE"));
        }

        [Fact]
        public void ExtensionsGiveKindsPublishingThumbnailModeAndAdapterSupport()
        {
            // The extension lists hold upper-case entries that keep the leading dot.
            Assert.Contains(".MP3", FileExtensions.Audio);
            Assert.Contains(".MKV", FileExtensions.Video);
            Assert.Contains(".JPG", FileExtensions.Image);
            Assert.Contains(".PDF", FileExtensions.Document);
            // All is expected to be exactly audio, video and image together, so document
            // extensions are not part of it.
            Assert.Equal(FileExtensions.Audio.Count() + FileExtensions.Video.Count() + FileExtensions.Image.Count(), FileExtensions.All.Count());
            // Guessing ignores case and directories: "x.JPG" is a picture and "/a/b.mp3" is music.
            // An unknown extension gives None.
            Assert.Equal(
                new List<MediaKind> { MediaKind.Picture, MediaKind.Music, MediaKind.Video, MediaKind.Document, MediaKind.None },
                new[] { "x.JPG", "/a/b.mp3", "c.mkv", "report.pdf", "notes.xyz" }.Select(FileExtensions.GuessMediaKindByExtension).ToList());
            // .ogv is supported but cannot be published, in either case, and a document cannot be
            // published either.
            Assert.True(FileExtensions.IsSupported("v.ogv") && FileExtensions.IsPublishSupported("v.mp4"));
            Assert.False(FileExtensions.IsPublishSupported("v.OGV") || FileExtensions.IsPublishSupported("report.pdf"));
            // The mode follows the URI scheme: a wpd URI gives OnlyMetadata, a file URI gives
            // UseMetadata, and a null URI throws.
            Assert.Equal(ThumbnailExtraction.OnlyMetadata, new Uri("wpd://device/item").GetThumbnailExtractionMode());
            Assert.Equal(ThumbnailExtraction.UseMetadata, new Uri("file:///media/a.jpg").GetThumbnailExtractionMode());
            Assert.Throws<ArgumentNullException>(() => ((Uri)null).GetThumbnailExtractionMode());

            var adapter = TestHost.Open();
            // An adapter with the default features supports pictures, music and video, but not
            // documents.
            Assert.True(adapter.IsMediaKindSupported(MediaKind.Picture) && adapter.IsMediaKindSupported(MediaKind.Music) && adapter.IsMediaKindSupported(MediaKind.Video));
            Assert.False(adapter.IsMediaKindSupported(MediaKind.Document));
            // The URI check ignores the case of the extension, so .MKV is accepted while .txt is
            // not.
            Assert.True(adapter.IsMediaFileSupported(new Uri("/media/clip.MKV")));
            Assert.False(adapter.IsMediaFileSupported(new Uri("/media/readme.txt")));
            Assert.Throws<ArgumentNullException>(() => adapter.IsMediaFileSupported(null));
            adapter.Close();
        }

        /// <summary>
        /// A dispatcher thread first touches the notification handler and counts its
        /// ExternalMediaLibraryUpdate events. Four notices are sent 600 ms apart from a second set
        /// of shared services, and exactly one event must follow. A later notice sent through this
        /// process's own IPC object must raise none.
        /// </summary>
        [Fact]
        public void ExternalUpdateNoticesRaiseOneEventPerBurstAndOwnNoticesNone()
        {
            var updates = 0;
            var updated = new AutoResetEvent(false);
            // Keeps the main thread waiting until the handler is subscribed and the dispatcher is
            // captured.
            var ready = new ManualResetEvent(false);
            Dispatcher dispatcher = null;
            var ui = new Thread(() =>
            {
                // The handler belongs to the thread that first touches it, as on a UI thread.
                dispatcher = Dispatcher.CurrentDispatcher;
                SmmNotificationHandler.Instance.ExternalMediaLibraryUpdate += (sender, e) =>
                {
                    Interlocked.Increment(ref updates);
                    updated.Set();
                };
                ready.Set();
                // Pumps this thread's dispatcher queue until InvokeShutdown in the finally block.
                Dispatcher.Run();
            }) { IsBackground = true };
            ui.Start();
            Assert.True(ready.WaitOne(5000));

            var otherProcess = new SmmDependencyBuilder();
            // The notices come from a second builder's own container and IPC object, not from
            // SmmComponents.SimpleIpc.
            var otherIpc = OtherProcessIpc(otherProcess);
            try
            {
                // A burst longer than the quiet period that ends it.
                for (var i = 0; i < 4; i++)
                {
                    otherIpc.Send(SimpleIpcMessage.OasisExternalMediaLibraryUpdated);
                    // The four sends span about 1.8 s between first and last. Getting a single
                    // event requires each 600 ms gap to be shorter than the quiet period that
                    // closes a burst.
                    Thread.Sleep(600);
                }

                // The single event arrives once the burst has gone quiet.
                Assert.True(updated.WaitOne(5000));
                // A notice from this process's own IPC object must raise nothing within 2.5 s. The
                // counter still reading one also shows the burst raised no second event.
                SmmComponents.SimpleIpc.Send(SimpleIpcMessage.OasisExternalMediaLibraryUpdated);
                Assert.False(updated.WaitOne(2500));
                Assert.Equal(1, updates);
            }
            finally
            {
                // Releases the second container; InvokeShutdown ends Dispatcher.Run so the thread
                // can exit.
                otherProcess.Shutdown();
                dispatcher.InvokeShutdown();
            }
        }

        /// <summary>
        /// Points local application data at a temp folder. It plants a plain file where the
        /// metadata store folder belongs and non-database text where the local library database
        /// belongs. Recover then runs in a new AppDomain, so SmmComponents composes from scratch
        /// there.
        /// </summary>
        [Fact]
        public void SharedServicesShutDownMoveBrokenStorageAsideAndComposeAgain()
        {
            // The shared data and library folders lie under the local application data, which Mono
            // takes from XDG_DATA_HOME; a fresh domain composes the services anew.
            var data = TestHost.NewFolder();
            // Saved so that the finally block can restore the variable for later tests.
            var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
            // Both paths are read after the variable is changed; the shared data path is asserted
            // to lie under the temp folder.
            var sharedData = DefaultSettings.BaseDirectoryForSharedData;
            var database = MediaLibrary.GetCurrentDatabaseFilePath(MediaLibraries.LocalFileNamePrefix);
            Directory.CreateDirectory(sharedData);
            // A file named MetadataStore sits where the store expects a folder, which makes
            // reading the store fail.
            File.WriteAllText(Path.Combine(sharedData, "MetadataStore"), "not a folder");
            File.WriteAllText(database, "broken");
            // The new domain reuses this domain's setup information, so it resolves the same
            // assemblies.
            var domain = AppDomain.CreateDomain("SmmComponents", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Assert.StartsWith(data, sharedData);
                // Statics are separate per AppDomain, so the result of Recover comes back only
                // through the domain's data slot.
                domain.DoCallBack(Recover);
                // "0,1" means the IPC object taken before recovery received nothing, while the one
                // composed afterwards received the notice.
                Assert.Equal("0,1", domain.GetData("received"));
            }
            finally
            {
                AppDomain.Unload(domain);
                Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            }

            // Recovery moved the shared folder aside under its path plus "_bk", then created a new
            // MetadataStore folder in the original place.
            Assert.True(File.Exists(Path.Combine(sharedData + "_bk", "MetadataStore")));
            Assert.True(Directory.Exists(Path.Combine(sharedData, "MetadataStore")));
            // The broken database was renamed with "_bk" appended, and no database file is left at
            // the original path.
            Assert.Equal("broken", File.ReadAllText(database + "_bk"));
            Assert.False(File.Exists(database));
        }

        /// <summary>
        /// With NUMBER_OF_PROCESSORS at 4, a multi-worker set over seven items must use three
        /// workers on three threads and process each item once. A single worker over 1000 items
        /// with a 5 ms delay then checks Suspend, Resume, and Dispose of a suspended set.
        /// </summary>
        [Fact]
        public void WorkersShareItemsOverThreadsAndSuspendResumeAndStop()
        {
            var previous = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");
            // With this value, the multi-worker set below is expected to create three workers.
            Environment.SetEnvironmentVariable("NUMBER_OF_PROCESSORS", "4");
            try
            {
                var done = new ConcurrentQueue<Tuple<int, Thread>>();
                // The factory is called once per worker with that worker's items; together the
                // workers must cover all seven items exactly once.
                using (var set = new MulticoreWorkerSet<string>(Enumerable.Range(0, 7).Select(i => i.ToString()).ToList(), true, items => new Worker(items, done, 0, null)))
                {
                    Assert.Equal(3, set.Workers.Count());
                    // The set stops running after every worker's Process has returned false on an
                    // empty queue.
                    Assert.True(SpinWait.SpinUntil(() => !set.IsRunning, 5000));
                    Assert.Equal(Enumerable.Range(0, 7), done.Select(item => item.Item1).OrderBy(item => item));
                    // Three distinct threads are expected, one for each worker.
                    Assert.Equal(3, done.Select(item => item.Item2).Distinct().Count());
                    Assert.Throws<ArgumentNullException>(() => set.Reset(null));
                }

                var processed = new ConcurrentQueue<Tuple<int, Thread>>();
                // false gives a single worker over all 1000 items. The 5 ms delay keeps it busy
                // long enough to suspend it mid-run.
                var single = new MulticoreWorkerSet<string>(Enumerable.Range(0, 1000).Select(i => i.ToString()).ToList(), false, items => new Worker(items, processed, 5, null));
                var worker = single.Workers.Single();
                Assert.True(SpinWait.SpinUntil(() => processed.Count > 2, 5000));
                single.Suspend();
                // The 50 ms wait lets an item already started at Suspend finish, so only the
                // following 100 ms must show no progress.
                Thread.Sleep(50);
                var count = processed.Count;
                Thread.Sleep(100);
                Assert.Equal(count, processed.Count);
                single.Resume();
                // After Resume, at least three more items must be processed.
                Assert.True(SpinWait.SpinUntil(() => processed.Count > count + 2, 5000));

                // Stopping a suspended set ends its worker.
                single.Suspend();
                Thread.Sleep(50);
                // Disposing while suspended must still end the worker, long before all 1000 items
                // are done.
                single.Dispose();
                Assert.True(SpinWait.SpinUntil(() => !worker.IsRunning, 5000));
                Assert.True(processed.Count < 1000);
            }
            finally
            {
                // Restores the variable even if an assertion failed.
                Environment.SetEnvironmentVariable("NUMBER_OF_PROCESSORS", previous);
            }
        }

        /// <summary>
        /// Runs inside the separate AppDomain and subscribes to the IPC object composed first. It
        /// forces the failing store read, subscribes to the newly composed IPC object, and sends
        /// one notice from a second container. Both receive counts are stored under "received" as
        /// "old,new".
        /// </summary>
        private static void Recover()
        {
            // The host's start (the pack scheme) in this domain too.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(TestHost).TypeHandle);

            // Reading the store fails on the broken folder: the services are shut down, the storage
            // is moved aside and the services are composed again.
            var before = SmmComponents.SimpleIpc;
            // received[0] counts messages for the IPC object from before recovery, received[1] for
            // the one composed after it.
            var received = new int[2];
            before.MessageReceived += (sender, e) => received[0]++;
            // Reading the store triggers recovery, which must leave a different IPC instance in
            // SmmComponents.
            Assert.NotNull(SmmComponents.GlobalMetadataStore);
            Assert.NotSame(before, SmmComponents.SimpleIpc);
            SmmComponents.SimpleIpc.MessageReceived += (sender, e) => received[1]++;
            var otherProcess = new SmmDependencyBuilder();
            OtherProcessIpc(otherProcess).Send(SimpleIpcMessage.OasisExternalMediaLibraryUpdated);
            // The string crosses back to the calling domain through the data slot that the test
            // reads with GetData.
            AppDomain.CurrentDomain.SetData("received", received[0] + "," + received[1]);
            otherProcess.Shutdown();
        }

        private static ISimpleIpc OtherProcessIpc(SmmDependencyBuilder builder)
        {
            // Another user of the shared services: its own container and IPC object.
            var container = builder.CreateCompositionContainer(SmmLocationOverridePolicies.None, PolicyParameters.None);
            return container.GetExportedValue<ISimpleIpc>();
        }

        /// <summary>
        /// Gives FolderStatistics only the grouped-by-kind rows of one folder, materialized with
        /// ToList first, and returns the result through its read-only interface.
        /// </summary>
        private static IReadOnlyFolderStatistics Evaluate(MediaLibrary library, long folderKey)
        {
            var statistics = new FolderStatistics(library);
            statistics.Evaluate(library.Entities.FileGroupedByMediaKindView.Where(row => row.PKFolder == folderKey).ToList());
            return statistics;
        }

        /// <summary>
        /// Writes a file for each name, adds them to the library as TestMediaItems, and returns the
        /// added File entities in the order of the names rather than the library's order.
        /// </summary>
        private static List<global::Ellemex.MediaLibrary.File> AddFiles(MediaLibrary library, string folder, params string[] names)
        {
            var items = names.Select(name => new TestMediaItem(Path.Combine(folder, name))).ToList();
            // Each file is written to disk with 16 zero bytes before the library adds it.
            items.ForEach(item => File.WriteAllBytes(item.Uri.LocalPath, new byte[16]));
            var added = library.AddFiles(items).ToList();
            // Every name must produce exactly one added file.
            Assert.Equal(names.Length, added.Count);
            // FileName plus Extension must rebuild the given name, for example "a" and ".mp3"
            // giving "a.mp3" at index 0. A name that does not rebuild gets -1 and sorts first.
            return added.OrderBy(file => Array.IndexOf(names, file.FileName + file.Extension)).ToList();
        }

        /// <summary>
        /// Drains its own queue one item per Process call. Each call sleeps for the delay and
        /// records the parsed number with the current thread, and Process returns false once the
        /// queue is empty.
        /// </summary>
        private sealed class Worker : MulticoreWorkerBase
        {
            /// <summary>
            /// A private copy per worker, so only this worker's thread dequeues from it.
            /// </summary>
            private readonly Queue<string> items;
            /// <summary>
            /// Shared by all workers of a set, hence a concurrent queue.
            /// </summary>
            private readonly ConcurrentQueue<Tuple<int, Thread>> done;
            private readonly int delay;

            /// <summary>
            /// The stop delegate goes to the base class; these tests always pass null.
            /// </summary>
            public Worker(IEnumerable<string> items, ConcurrentQueue<Tuple<int, Thread>> done, int delay, Func<bool> stop)
                : base(stop)
            {
                this.items = new Queue<string>(items);
                this.done = done;
                this.delay = delay;
            }

            protected override bool Process()
            {
                if (this.items.Count == 0)
                {
                    return false;
                }

                Thread.Sleep(this.delay);
                this.done.Enqueue(Tuple.Create(int.Parse(this.items.Dequeue()), Thread.CurrentThread));
                return true;
            }
        }
    }
}
