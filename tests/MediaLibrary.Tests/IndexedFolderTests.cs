/*
 * Tests the library's IndexedFolders collection, AddFiles and ClearDatabase. Additions and
 * removals take effect through SaveChanges, whose result lists the new, superseded and removed
 * folders. Stored folder paths end in '/'.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class IndexedFolderTests
    {
        [Fact]
        public void IndexedFoldersSupersedeNestedOnesIgnoreRepeatsAndRemove()
        {
            var adapter = TestHost.Open();
            var parent = TestHost.NewFolder();
            // FullName gives the path that the stored FolderPath is compared against.
            var child = Directory.CreateDirectory(Path.Combine(parent, "child")).FullName;
            var other = TestHost.NewFolder();
            var changes = 0;
            adapter.IndexedFoldersChanged += (sender, e) => changes++;

            adapter.Invoke(library =>
            {
                var folders = library.IndexedFolders;
                Assert.True(folders.TryAdd(child));
                Assert.True(folders.TryAdd(other));
                // A repeat of an already added folder is refused.
                Assert.False(folders.TryAdd(other));
                Assert.Equal(2, folders.SaveChanges().NewFolders.Count);

                Assert.True(folders.TryAdd(parent));
                // The child now lies under the added parent, so it is refused.
                Assert.False(folders.TryAdd(child));
                folders.Remove(other);
                var result = folders.SaveChanges();
                Assert.Equal(parent + "/", result.NewFolders.Single().FolderPath);
                // The saved parent supersedes the child that was stored earlier.
                Assert.Equal(child + "/", result.SupersededFolders.Single().FolderPath);
                Assert.Equal(other + "/", result.RemovedFolders.Single().FolderPath);
            });
            adapter.Close();
            // Two saves, two change events.
            Assert.Equal(2, changes);

            adapter = TestHost.Reopen(adapter);
            // After reopening, only the parent is stored.
            Assert.Equal(new[] { parent + "/" }, adapter.Invoke(library => library.IndexedFolders.Select(folder => folder.FolderPath).ToArray()));
            adapter.Close();
        }

        [Fact]
        public void AddFilesImportsExistingFilesOnceAndIndexesTheirFolder()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var first = TestHost.MakeImage(Path.Combine(folder, "first.jpg"), 40, 30);
            var second = TestHost.MakeImage(Path.Combine(folder, "second.png"), 20, 10);

            // The missing file is left out, so two items yield one result.
            Assert.Single(adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(first), new TestMediaItem(Path.Combine(folder, "missing.jpg")) }).ToList()));
            adapter.Invoke(library =>
            {
                library.Entities.File.Single().IsHidden = true;
                library.Save();
            });
            // Both items are returned, including first, which was already imported.
            Assert.Equal(2, adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(first), new TestMediaItem(second) { Width = 20 } }).Count()));

            adapter.Invoke(library =>
            {
                var files = library.Entities.File.OrderBy(file => file.FileName).ToList();
                Assert.Equal(new[] { "first.jpg", "second.png" }, files.Select(file => file.FileName + file.Extension));
                // Adding first again clears the hidden flag set above.
                Assert.Equal(new bool?[] { false, false }, files.Select(file => file.IsHidden));
                // The Width given on the item is stored.
                Assert.Equal(20, files[1].Width);
                // Importing the files indexed their folder.
                Assert.Equal(folder + "/", library.IndexedFolders.Single().FolderPath);
            });
            adapter.Close();
        }

        [Fact]
        public void ClearDatabaseRemovesIndexedFoldersFoldersAndFiles()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var image = TestHost.MakeImage(Path.Combine(folder, "image.jpg"), 40, 30);
            adapter.Invoke(library => library.AddFiles(new[] { new TestMediaItem(image) }).ToList());

            adapter.Invoke(library =>
            {
                library.ClearDatabase();
                // Clearing restores the default scanner settings: small files are skipped.
                Assert.Equal(new FileScannerSettings(true, false), library.FileScannerSettings);
                Assert.Empty(library.IndexedFolders);
                Assert.Equal(0, library.Entities.FolderConfiguration.Count());
                Assert.Equal(0, library.Entities.Folder.Count());
                Assert.Equal(0, library.Entities.File.Count());
            });
            adapter.Close();
        }
    }
}
