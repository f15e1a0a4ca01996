// Stands in for NMDataServicesLib, the COM media data services: a URI is opened as a data service object
// that gives the media item's raw metadata values by identifier. The values are read with TagLibSharp.
// There is no video or audio decoder here, so no object serves INMDSGetObjectThumbnail2: opening a URI
// as that interface gives null.
namespace NMDataServicesLib
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Runtime.InteropServices.ComTypes;

    /// <summary>
    /// Thumbnail of a media object as an encoded image stream.
    /// </summary>
    public interface INMDSGetObjectThumbnail2
    {
        IStream GetThumbnailStream(object options, int size, uint flags);
    }

    /// <summary>
    /// Raw metadata values of a media object, or null where the object has none. Identifiers and values:
    /// "upnp:class" (string, e.g. "object.item.audioItem.musicTrack"), "dc:title", "upnp:artist",
    /// "upnp:albumArtist", "upnp:album", "upnp:genre" (strings), "upnp:originalTrackNumber" and
    /// "upnp:productionYear" (int), "upnp:originalDiscNumber" (string "disc/count"), "dc:date" (DateTime
    /// the item was taken), "res@duration" (double seconds), "res@resolution" (System.Drawing.Size).
    /// </summary>
    public interface INMDSGetObjectMetadata
    {
        object GetValue(string identifier);
    }

    public static class UriAccessFactory
    {
        /// <summary>
        /// Opens the media object at the URI as T; null when no object here serves T.
        /// </summary>
        public static T OpenUriAs<T>(Uri uri) where T : class
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            if (typeof(T) != typeof(INMDSGetObjectMetadata) || !uri.IsFile)
            {
                return null;
            }

            return new MediaObject(uri.LocalPath) as T;
        }
    }

    internal sealed class MediaObject : INMDSGetObjectMetadata
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public MediaObject(string path)
        {
            TagLib.File file;
            try
            {
                file = TagLib.File.Create(path);
            }
            catch (TagLib.UnsupportedFormatException)
            {
                return;
            }
            catch (TagLib.CorruptFileException)
            {
                return;
            }

            using (file)
            {
                TagLib.Tag tag = file.Tag;
                TagLib.Properties properties = file.Properties;
                this.Add("dc:title", tag.Title);
                this.Add("upnp:artist", tag.JoinedPerformers);
                this.Add("upnp:albumArtist", tag.JoinedAlbumArtists);
                this.Add("upnp:album", tag.Album);
                this.Add("upnp:genre", tag.JoinedGenres);
                this.Add("upnp:originalTrackNumber", tag.Track == 0 ? null : (object)(int)tag.Track);
                this.Add("upnp:productionYear", tag.Year == 0 ? null : (object)(int)tag.Year);
                this.Add("upnp:originalDiscNumber", tag.Disc == 0 ? null : String.Format(CultureInfo.InvariantCulture, "{0}/{1}", tag.Disc, tag.DiscCount));

                var image = file as TagLib.Image.File;
                if (image != null && image.ImageTag != null)
                {
                    this.Add("dc:date", image.ImageTag.DateTime);
                }

                if (properties == null)
                {
                    return;
                }

                TagLib.MediaTypes types = properties.MediaTypes;
                if ((types & TagLib.MediaTypes.Video) != 0)
                {
                    this.Add("upnp:class", "object.item.videoItem");
                    this.Add("res@resolution", new System.Drawing.Size(properties.VideoWidth, properties.VideoHeight));
                }
                else if ((types & TagLib.MediaTypes.Photo) != 0)
                {
                    this.Add("upnp:class", "object.item.imageItem.photo");
                    this.Add("res@resolution", new System.Drawing.Size(properties.PhotoWidth, properties.PhotoHeight));
                }
                else if ((types & TagLib.MediaTypes.Audio) != 0)
                {
                    this.Add("upnp:class", "object.item.audioItem.musicTrack");
                }

                if (properties.Duration > TimeSpan.Zero)
                {
                    this.Add("res@duration", properties.Duration.TotalSeconds);
                }
            }
        }

        public object GetValue(string identifier)
        {
            object value;
            return this.values.TryGetValue(identifier, out value) ? value : null;
        }

        private void Add(string identifier, object value)
        {
            if (value != null && !(value is string && ((string)value).Length == 0))
            {
                this.values[identifier] = value;
            }
        }
    }
}
