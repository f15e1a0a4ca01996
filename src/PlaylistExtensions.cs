/*
 * Extension methods that work on a playlist's entries in the context: Reposition closes gaps in
 * their Position numbers, and RemoveFiles marks given entries deleted. Neither one saves; each
 * returns whether it changed anything, which a caller can use to decide on a save.
 */
using System;
using System.Linq;

namespace Ellemex.MediaLibrary
{
    public static class PlaylistExtensions
    {
        public static bool Reposition(this Playlist playlist)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            bool moved = false;
            // Entries are renumbered from 1 in position order, and entries that are dead or deleted
            // are skipped. Only the Position values are changed, and saving them is left to the
            // caller.
            var playlistFileQuery = playlist.MediaLibrary.Entities.PlaylistFile.Where(playlistFile => playlistFile.FKPlaylist == playlist.PKPlaylist).OrderBy(playlistFile => playlistFile.Position);
            int playlistPosition = 1;

            foreach (var file in playlistFileQuery)
            {
                // Entries marked deleted in the context can still come back from this query until
                // the deletion is saved, so IsObjectAlive and IsDeleted are both checked.
                if ((file.IsObjectAlive == false) || (file.IsDeleted == true))
                {
                    continue;
                }

                // Example: live positions 2, 5, 9 become 1, 2, 3 and the call returns true;
                // positions that are already 1, 2, 3 are left alone and it returns false.
                if (file.Position != playlistPosition)
                {
                    moved = true;
                    file.Position = playlistPosition;
                }

                playlistPosition++;
            }

            return moved;
        }

        public static bool RemoveFiles(this Playlist playlist, System.Collections.Generic.IEnumerable<PlaylistFile> files)
        {
            if (playlist == null)
            {
                throw new ArgumentNullException("playlist");
            }

            if (files == null)
            {
                throw new System.ArgumentNullException("files");
            }

            var playlistRemoved = false;
            if (files.Any() == true)
            {
                foreach (var playlistFile in files)
                {
                    if (playlistFile.IsDeleted)
                    {
                        continue;
                    }

                    playlistRemoved = true;
                    PlaylistFile.Delete(playlistFile);
                }
            }

            return playlistRemoved;
        }
    }
}
