/*
 * Tests MediaLibrary's stored kind names, configuration entries, scanner settings and the events
 * raised when the entity context is saved. Most steps run on the library thread through
 * adapter.Invoke, and events raised there append to lists that the test reads afterwards.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;
    using System.Windows;
    using System.Windows.Threading;
    using Xunit;

    public class LibraryTests
    {
        /// <summary>
        /// Records the sender of each weak event it receives. Returning true tells the weak event
        /// manager that the event was handled.
        /// </summary>
        private sealed class Listener : IWeakEventListener
        {
            public readonly List<object> Heard = new List<object>();

            public bool ReceiveWeakEvent(Type managerType, object sender, EventArgs e)
            {
                this.Heard.Add(sender);
                return true;
            }
        }

        [Fact]
        public void MediaKindGivesTheStoredNames()
        {
            Assert.Equal("picture", MediaLibrary.MediaKindPictureString);
            Assert.Equal("music", MediaLibrary.MediaKindMusicString);
            Assert.Equal("video", MediaLibrary.MediaKindVideoString);
            Assert.Equal(MediaKind.Picture, MediaKind.Image);
            Assert.Equal(MediaKind.Music, MediaKind.Audio);
        }

        [Fact]
        public void ConfigurationValuesAreReadBackByKey()
        {
            var adapter = TestHost.Open();
            adapter.Invoke(library =>
            {
                library.Entities.AddToConfiguration(Configuration.CreateConfiguration("Test.Answer", "42"));
                // Writes the settings' entries into the library's configuration; these are read
                // back below.
                new FileScannerSettings(false, true).SaveConfiguration(library);
            });

            Assert.Equal("42", Configuration.GetConfigurations(adapter).Single(c => c.Key == "Test.Answer").Value);
            // With the first argument false, all three small-file entries read "False".
            Assert.Equal(new[] { "False", "False", "False" }, adapter.Invoke(library => Configuration.GetEntriesForSmallFileExclusion(library).Select(c => c.Value).ToArray()));
            Assert.True(adapter.Invoke(library => Configuration.GetEntryForIncludeWindowsLibraries(library).ToBoolean()));
            adapter.Close();
        }

        [Fact]
        public void ChangedScannerSettingsAreAnnouncedAndKept()
        {
            var adapter = TestHost.Open();
            int changes = 0;
            adapter.FileScannerSettingsChanged += (sender, e) => changes++;
            // By default, small files are skipped.
            Assert.True(adapter.FileScannerSettings.SkipSmallFiles);

            adapter.FileScannerSettings = new FileScannerSettings(false, true);
            // Raised once, before the setter returns.
            Assert.Equal(1, changes);

            // The setter saves on the library thread; work queued behind it waits for that save.
            var saved = new ManualResetEventSlim();
            adapter.BeginInvoke(DispatcherPriority.Background, library => saved.Set());
            Assert.True(saved.Wait(TimeSpan.FromSeconds(10)));
            adapter.Close();

            adapter = TestHost.Reopen(adapter);
            // The reopened library reads back the settings saved before Close.
            Assert.Equal(new FileScannerSettings(false, true), adapter.FileScannerSettings);
            adapter.Close();
        }

        [Fact]
        public void SavingReportsAddedChangedRenamedAndDeletedEntries()
        {
            var adapter = TestHost.Open();
            var changes = new List<MediaLibraryFilesChangedEventArgs>();
            var renames = new List<string>();
            var listener = new Listener();
            adapter.FilesChanged += (sender, e) => changes.Add(e);
            adapter.FolderRenamed += (sender, e) => renames.Add("folder " + e.OldName + " " + e.NewName);
            var path = TestHost.NewFolder();

            adapter.Invoke(library =>
            {
                library.FileRenamed += (sender, e) => renames.Add("file " + e.OldName + " " + e.NewName);
                library.DriveRenamed += (sender, e) => renames.Add("drive " + e.OldName + " " + e.NewName);
                // Drive and folder rows for the parts of the new path. The drive's name is "/", as
                // the rename report below shows.
                var drive = library.ForceDrive(MediaLibrary.GetDriveNamePart(path));
                var folder = library.ForceFolder(drive, MediaLibrary.GetFolderNamePart(path));
                var file = File.CreateFile(0, folder.PKFolder, "a", ".jpg", 10, DateTime.Now, DateTime.Now, "picture", "event", MediaLibrary.GenerateGuid(), DateTime.Now);
                file.Folder = folder;
                library.Entities.AddToFile(file);
                library.Save();
                Assert.Same(file, changes.Last().Added.Single());

                // The listener is registered only after this save, so it does not hear this
                // change.
                file.IsHidden = null;
                file.IsHidden = true;
                library.Save();

                // From here on, the listener hears the rename save and the deleting save, which
                // gives two entries.
                library.AddFileChangedEventSink(file.PKFile, listener);
                file.FileName = "b";
                library.Save();
                Assert.Same(file, changes.Last().Modified.Single());
                Assert.Same(file, listener.Heard.Single());

                folder.FolderName = "renamed/";
                drive.DriveName = "/renamed";
                // Folder and drive renames are saved together, and each raises its own renamed
                // event.
                library.Save();

                // The key is read before the folder is deleted.
                long folderKey = folder.PKFolder;
                library.Entities.DeleteObject(folder);
                library.Save();
                Assert.Same(file, changes.Last().Deleted.Single());
                Assert.Equal(new object[] { file, file }, listener.Heard);
                // Deleting the folder also removes its files from the store.
                Assert.Equal(0, library.Entities.File.Count(f => f.FKFolder == folderKey));
            });

            Assert.Contains("file a b", renames);
            Assert.Contains("folder " + MediaLibrary.GetFolderNamePart(path) + " renamed/", renames);
            Assert.Contains("drive / /renamed", renames);
            adapter.Close();
        }
    }
}
