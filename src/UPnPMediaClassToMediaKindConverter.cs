/*
 * Maps a UPnP object class string to a media kind by checking its prefix against the image, video
 * and audio item classes, falling back to Unknown.
 */
using System;

namespace Ellemex.MediaLibrary
{
    internal class UPnPMediaClassToMediaKindConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value)
        {
            var source = value as string;
            if (!String.IsNullOrEmpty(source))
            {
                // Prefix matching also covers subclasses, so 'object.item.audioItem.musicTrack'
                // still maps to Music. The comparison is ordinal, so case must match exactly.
                if (source.StartsWith("object.item.imageItem", StringComparison.Ordinal))
                {
                    return MediaKind.Picture;
                }
                if (source.StartsWith("object.item.videoItem", StringComparison.Ordinal))
                {
                    return MediaKind.Video;
                }
                if (source.StartsWith("object.item.audioItem", StringComparison.Ordinal))
                {
                    return MediaKind.Music;
                }
            }
            return MediaKind.Unknown;
        }

        #endregion
    }
}
