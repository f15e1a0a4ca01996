using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Ellemex.Library;
using Ellemex.MediaLibrary.FolderManagement.States;

namespace Ellemex.MediaLibrary.FolderManagement
{
    /// <summary>
    /// The folders a library indexes, one per <see cref="FolderConfiguration"/> row. Additions and
    /// removals are queued in the folders' states and written by <see cref="SaveChanges"/>.
    /// </summary>
    public class IndexedFolderCollection : IEnumerable<IndexedFolder>
    {
        private readonly MediaLibrary mediaLibrary;
        private readonly List<IndexedFolder> folders;

        /// <summary>
        /// Initializes a new instance with the folders stored in the given library.
        /// </summary>
        /// <param name="mediaLibrary">The library; must be called on its thread.</param>
        public IndexedFolderCollection(MediaLibrary mediaLibrary)
        {
            if (mediaLibrary == null)
            {
                throw new ArgumentNullException("mediaLibrary");
            }

            this.mediaLibrary = mediaLibrary;
            this.folders = mediaLibrary.Entities.FolderConfiguration.ToList().Select(configuration => new IndexedFolder(configuration)).ToList();
        }

        /// <summary>
        /// Occurs after a save changed the set of indexed folders.
        /// </summary>
        public event EventHandler<IndexedFoldersChangedEventArgs> IndexedFoldersChanged;

        /// <summary>
        /// Determines whether the folders of the Windows libraries are indexed: libraries are
        /// supported and the library of the calling thread includes them.
        /// </summary>
        public static bool IsWindowsLibraryIntegrationEnabled()
        {
            if (!WindowsLibraryHelper.AreLibrariesSupported)
            {
                return false;
            }

            // Without an entry the setting is on, as in FileScannerSettings.
            var entry = Configuration.GetEntryForIncludeWindowsLibraries(MediaLibrary.ActiveContext.MediaLibrary);
            return entry == null || entry.ToBoolean();
        }

        /// <summary>
        /// Queues the user's picture, music and video folders, and the folders of the Windows
        /// libraries when asked and supported, in the indexed folders of the calling thread's library.
        /// </summary>
        /// <returns>The collection; its SaveChanges writes the folders not indexed yet.</returns>
        public static IndexedFolderCollection GetDefaultFolders(bool includeWindowsLibraries)
        {
            var library = MediaLibrary.ActiveContext.MediaLibrary;
            var collection = library.IndexedFolders ?? new IndexedFolderCollection(library);
            var paths = new List<string>
            {
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),
                Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),
            };

            if (includeWindowsLibraries && WindowsLibraryHelper.AreLibrariesSupported)
            {
                // A library description lists its folders in url elements.
                paths.AddRange(from file in Directory.GetFiles(WindowsLibraryHelper.LibrariesKnownFolder.Path, "*.library-ms")
                               from element in XDocument.Load(file).Descendants()
                               where element.Name.LocalName == "url"
                               select element.Value);
            }

            // Unknown folders come back empty; folders that do not exist are left out.
            foreach (var path in paths.Where(path => Path.IsPathRooted(path) && Directory.Exists(path)))
            {
                collection.TryAdd(path);
            }

            return collection;
        }

        /// <summary>
        /// Queues the folder unless it is indexed already or lies inside an indexed folder. Indexed
        /// folders inside it are superseded by it.
        /// </summary>
        /// <param name="folderPath">The full path of the folder.</param>
        /// <returns><c>true</c> if the folder was queued.</returns>
        public bool TryAdd(string folderPath)
        {
            var folder = new IndexedFolder(folderPath);
            var indexed = this.ToList();

            if (indexed.Any(item => item.FolderPath == folder.FolderPath || folder.IsSubfolderOf(item)))
            {
                return false;
            }

            foreach (var item in indexed.Where(item => item.IsSubfolderOf(folder)))
            {
                item.CurrentState.Supersede();
            }

            this.folders.Add(folder);
            return true;
        }

        /// <summary>
        /// Queues the removal of the indexed folder with the given path.
        /// </summary>
        /// <exception cref="FolderNotWatchedException">The folder is not indexed.</exception>
        public void Remove(string folderPath)
        {
            var path = new IndexedFolder(folderPath).FolderPath;
            var folder = this.FirstOrDefault(item => item.FolderPath == path);

            if (folder == null)
            {
                throw new FolderNotWatchedException(folderPath);
            }

            folder.CurrentState.Remove();
        }

        /// <summary>
        /// Lets every folder's state save, then saves the library.
        /// </summary>
        /// <returns>The folders added, removed and superseded by this save.</returns>
        public SupersedeDetectionResult SaveChanges()
        {
            // The result copies the folders before their states move on.
            var result = new SupersedeDetectionResult(
                this.folders.Where(item => item.CurrentState is RemoveFromDbState),
                this.folders.Where(item => item.CurrentState is AddToDbState),
                this.folders.Where(item => item.CurrentState is RemoveSupercededFromDbState));

            foreach (var folder in this.folders)
            {
                folder.CurrentState.Save(this.mediaLibrary);
            }

            this.mediaLibrary.Save();
            this.folders.RemoveAll(item => !IsIndexed(item));

            var handler = this.IndexedFoldersChanged;
            if (result.HasChanges && handler != null)
            {
                handler(this, new IndexedFoldersChangedEventArgs());
            }

            return result;
        }

        /// <summary>
        /// Removes every indexed folder with its configuration, and all folders and their files.
        /// </summary>
        public void Clear()
        {
            foreach (var folder in this.ToList())
            {
                folder.CurrentState.Remove();
            }

            // The files go with their folders.
            foreach (var folder in this.mediaLibrary.Entities.Folder.ToList())
            {
                this.mediaLibrary.Entities.DeleteObject(folder);
            }

            this.SaveChanges();
        }

        /// <summary>
        /// Returns the folders indexed or queued to be, without those being removed.
        /// </summary>
        public IEnumerator<IndexedFolder> GetEnumerator()
        {
            return this.folders.Where(IsIndexed).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private static bool IsIndexed(IndexedFolder folder)
        {
            return folder.CurrentState is LoadedFromDbState || folder.CurrentState is AddToDbState;
        }
    }
}
