/*
 * Watches a directory in two ways and sends both streams to the same pair of caller-supplied
 * handlers. One watcher reports creations, deletions, changes and renames anywhere in the tree
 * below the path. A second watcher on the parent reports only the deletion or renaming of the
 * directory itself. Events start as soon as the constructor returns, and Stop switches both
 * watchers off.
 */
using System.IO;
using System.Windows;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Distinct adjacent use-cases of watching directory more recursively:
    /// 1) Watch for any changes inside the directory
    /// 2) Watch for any excessive changes in the upper directories (remove or rename)
    /// </summary>
    internal class CombinedWatcher
    {
        private readonly FileSystemWatcher watchChildren;
        private readonly FileSystemWatcher watchMyself;

        public CombinedWatcher(string path, FileSystemEventHandler eventHandlerChange, RenamedEventHandler eventHandlerRename)
        {
            // IncludeSubdirectories is true, so changes in nested folders also reach the same
            // handlers.
            watchChildren = new FileSystemWatcher(path)
            {
                NotifyFilter = NotifyFilters.CreationTime
                             | NotifyFilters.DirectoryName
                             | NotifyFilters.FileName
                             | NotifyFilters.LastWrite
                             | NotifyFilters.Size,
                IncludeSubdirectories = true
            };
            watchChildren.Created += eventHandlerChange;
            watchChildren.Deleted += eventHandlerChange;
            watchChildren.Changed += eventHandlerChange;
            watchChildren.Renamed += eventHandlerRename;
            watchChildren.EnableRaisingEvents = true;

            var directory = new DirectoryInfo(path);
            if (directory.Parent != null)
            {
                // Filtering the parent by the directory's own name catches changes to the folder's
                // entry in its parent, which are not changes inside the folder.
                watchMyself = new FileSystemWatcher(directory.Parent.FullName)
                {
                    NotifyFilter = NotifyFilters.DirectoryName,
                    Filter = directory.Name
                };
                watchMyself.Deleted += eventHandlerChange;
                watchMyself.Renamed += eventHandlerRename;
                watchMyself.EnableRaisingEvents = true;
            }
        }

        public void Stop()
        {
            if (watchChildren != null)
            {
                watchChildren.EnableRaisingEvents = false;
            }

            // watchMyself is null when the watched path is a root, because a root has no parent to
            // watch.
            if (watchMyself != null)
            {
                watchMyself.EnableRaisingEvents = false;
            }
        }
    }
}
