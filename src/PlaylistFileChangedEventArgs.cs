/*
 * Event data listing the PlaylistFile entries that were deleted; the sequence is stored as passed
 * in.
 */
using System;
using System.Collections.Generic;

namespace Ellemex.MediaLibrary
{
    public class PlaylistFileChangedEventArgs : EventArgs
    {
        public PlaylistFileChangedEventArgs(IEnumerable<PlaylistFile> deletedItems)
        {
            this.Deleted = deletedItems;
        }

        public IEnumerable<PlaylistFile> Deleted { get; private set; }
    }
}
