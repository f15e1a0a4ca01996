using System;
using System.IO;
using Ellemex.MediaLibrary.FolderManagement;
using Ellemex.Library.Extensions;
namespace Ellemex.MediaLibrary
{
    public static class CustomExtensions
    {
        public static bool ToBoolean(this Configuration configuration)
        {
            bool value = false;
            // A missing entry or a value that is not "True"/"False" (case-insensitive) yields
            // false.
            if (configuration != null
                && bool.TryParse(configuration.Value, out value))
                return value;
            return false;
        }

        public static String FilePath(this IMediaItemBase item)
        {
            if (item == null)
                throw new ArgumentNullException("item");
            if (item.Uri == null)
                throw new ArgumentException("Item has no URI.", "item");
            if (item.Uri.LocalPath == null)
                throw new ArgumentException("Item URI describes no local path.", "item");
            // The trailing directory separator is removed so the same folder compares equal with
            // or without it.
            return item.Uri.LocalPath.RemoveTrailingDirectorySeparator();
        }

        public static String GetPathToSource(this FileSystemEventArgs args)
        {
            if (args == null)
            {
                throw new ArgumentNullException("args");
            }
            // For renames the source is the old path, since FullPath already holds the new name.
            if (args.ChangeType != WatcherChangeTypes.Renamed)
            {
                return args.FullPath;
            }
            else
            {
                // A Renamed change type is expected to arrive as RenamedEventArgs; otherwise this
                // cast throws.
                var renargs = (RenamedEventArgs)args;
                return renargs.OldFullPath;
            }
        }

    }
}
