using System;

namespace Ellemex.MediaLibrary.FolderManagement
{
    /// <summary>
    /// Raised by <see cref="IndexedFolderCollection"/> after a save changed the set of indexed folders.
    /// </summary>
    public class IndexedFoldersChangedEventArgs : EventArgs
    {
    }
}
