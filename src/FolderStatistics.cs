/*
 * Computes statistics for the folders behind a set of FileGroupedByMediaKindView rows: picture,
 * music and video counts, and whether those folders hold edited pictures or files used by
 * playlists or slideshows. Evaluate fills the three counts first, then runs each flag query only
 * when a related count is above zero. Otherwise the flag keeps its previous value, which is false
 * on a new instance. The playlist and slideshow checks collect the folder keys of referenced files
 * and join them against the items' PKFolder. The slideshow check reads the library passed to the
 * constructor, while the playlist check reads MediaLibrary.ActiveContext.
 */
using Ellemex.Framework.Foundation;
using System.Collections.Generic;
using System.Linq;

namespace Ellemex.MediaLibrary
{
    internal class FolderStatistics : IReadOnlyFolderStatistics
    {
        private MediaLibrary mediaLibrary;

        public FolderStatistics(MediaLibrary mediaLibrary)
        {
            this.mediaLibrary = mediaLibrary;
        }

        public long MediaCount
        {
            // Computed on every read, so it follows later changes to the counts; for example, 3
            // pictures, 2 music files and 0 videos give 5.
            get { return PictureCount + MusicCount + VideoCount; }
        }

        public long PictureCount { get; set; }

        public long MusicCount { get; set; }

        public long VideoCount { get; set; }

        public bool IsUsedByPlaylist { get; set; }

        public bool IsUsedBySlideshow { get; set; }

        public bool HasEditedPictures { get; set; }

        public void Evaluate(IEnumerable<FileGroupedByMediaKindView> items)
        {
            PictureCount = GetMediaKindCount(items, MediaLibrary.MediaKindPictureString);
            MusicCount = GetMediaKindCount(items, MediaLibrary.MediaKindMusicString);
            VideoCount = GetMediaKindCount(items, MediaLibrary.MediaKindVideoString);

            // Edited pictures are only looked for when at least one picture was counted.
            if (PictureCount > 0)
            {
                HasEditedPictures = GetHasEditedPictures(items);
            }

            if (MusicCount > 0)
            {
                IsUsedByPlaylist = GetIsUsedByPlaylist(items);
            }

            // Either a picture or a video count above zero triggers the slideshow query.
            if ((PictureCount > 0) || (VideoCount > 0))
            {
                IsUsedBySlideshow = GetIsUsedBySlideshow(items);
            }
        }

        private bool GetIsUsedBySlideshow(IEnumerable<FileGroupedByMediaKindView> items)
        {
            var slideshowFilesFolderKeys = from slideshowFile in mediaLibrary.Entities.SlideshowFile
                                           join file in mediaLibrary.Entities.File
                                              on slideshowFile.FKFile equals file.PKFile
                                           select new { FKFolder = file.FKFolder };
            // Distinct leaves one key per folder, so the join below matches each item at most once
            // per referenced folder.
            slideshowFilesFolderKeys = slideshowFilesFolderKeys.Distinct();

            var query = from item in items
                        join folderKey in slideshowFilesFolderKeys
                           on item.PKFolder equals folderKey.FKFolder
                        select item;

            // Any stops at the first match; empty items give false.
            return query.Any();
        }

        private static bool GetIsUsedByPlaylist(IEnumerable<FileGroupedByMediaKindView> items)
        {
            var entities = MediaLibrary.ActiveContext;
            var playlistFilesFolderKeys = from playlistFile in entities.PlaylistFile
                                          join file in entities.File
                                             on playlistFile.FKFile equals file.PKFile
                                          select new { FKFolder = file.FKFolder };
            playlistFilesFolderKeys = playlistFilesFolderKeys.Distinct();

            var query = from item in items
                        join folderKey in playlistFilesFolderKeys
                           on item.PKFolder equals folderKey.FKFolder
                        select item;

            return query.Any();
        }

        private static bool GetHasEditedPictures(IEnumerable<FileGroupedByMediaKindView> items)
        {
            // Here the kind must equal the picture string exactly, since == on strings is ordinal
            // and case-sensitive. Any non-zero IsEdited counts as edited.
            var isEdited = from item in items
                           where item.MediaKindString == MediaLibrary.MediaKindPictureString && item.IsEdited != 0
                           select item;

            return isEdited.Any();
        }

        private static long GetMediaKindCount(IEnumerable<FileGroupedByMediaKindView> items, string mediaKindString)
        {
            // Kind names match with an ordinal, case-insensitive comparison. For example, matching
            // rows with ItemCount 4 and 6 sum to 10, and no matching rows sum to 0.
            var mediaKinds = from item in items
                             where item.MediaKindString.Equals(mediaKindString, System.StringComparison.OrdinalIgnoreCase)
                             select item.ItemCount;

            return mediaKinds.Sum();
        }
    }
}
