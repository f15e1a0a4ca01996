using System;
using System.Collections.Generic;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Carries the files added, modified and deleted in one change, with the time it was reported.
    /// </summary>
    public class MediaLibraryFilesChangedEventArgs : EventArgs
    {
        internal MediaLibraryFilesChangedEventArgs(IEnumerable<File> newFiles, IEnumerable<File> modifiedFiles, IEnumerable<File> deletedFiles, DateTime timestamp)
        {
            Added = newFiles;
            Modified = modifiedFiles;
            Deleted = deletedFiles;
            Timestamp = timestamp;
        }
        public IEnumerable<File> Added { get; private set; }
        public IEnumerable<File> Modified { get; private set; }
        public IEnumerable<File> Deleted { get; private set; }
        public DateTime Timestamp { get; private set; }
    }
}
