// Stands in for NMDataServicesLib, the COM media data services: a URI is opened as a data service object
// that gives the media item's raw metadata values by identifier, or its thumbnail. The values are read
// with TagLibSharp. A thumbnail is the picture itself, decoded with System.Drawing, or the cover picture
// embedded in an audio file; there is no video decoder here, so a video gives no thumbnail.
namespace NMDataServicesLib
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.InteropServices.ComTypes;
    using ImageProcessLib;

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

            if (!uri.IsFile)
            {
                return null;
            }

            if (typeof(T) == typeof(INMDSGetObjectThumbnail2))
            {
                return new ThumbnailObject(uri.LocalPath) as T;
            }

            return typeof(T) == typeof(INMDSGetObjectMetadata) ? new MediaObject(uri.LocalPath) as T : null;
        }
    }

    internal sealed class MediaObject : INMDSGetObjectMetadata
    {
        private readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public MediaObject(string path)
        {
            TagLib.File file = Open(path);
            if (file == null)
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

        /// <summary>
        /// The tagged file, or null where TagLibSharp does not know its format or cannot read it.
        /// </summary>
        public static TagLib.File Open(string path)
        {
            try
            {
                return TagLib.File.Create(path);
            }
            catch (TagLib.UnsupportedFormatException)
            {
                return null;
            }
            catch (TagLib.CorruptFileException)
            {
                return null;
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

    internal sealed class ThumbnailObject : INMDSGetObjectThumbnail2
    {
        private readonly string path;

        public ThumbnailObject(string path)
        {
            this.path = path;
        }

        /// <summary>
        /// The picture, or an audio file's front cover (else its first picture), fitted into size x size
        /// as a JPEG; null for a video or an item with nothing to show.
        /// </summary>
        public IStream GetThumbnailStream(object options, int size, uint flags)
        {
            using (Bitmap image = this.Decode())
            {
                if (image == null)
                {
                    return null;
                }

                using (Bitmap thumbnail = ImageHelper.Scale(image, size, size))
                using (Stream jpeg = ImageHelper.ToJpeg(thumbnail))
                {
                    return new MemoryIStream(((MemoryStream)jpeg).ToArray());
                }
            }
        }

        private Bitmap Decode()
        {
            TagLib.File file = MediaObject.Open(this.path);
            if (file == null || file.Properties == null)
            {
                return null;
            }

            using (file)
            {
                TagLib.MediaTypes types = file.Properties.MediaTypes;
                if ((types & TagLib.MediaTypes.Video) != 0)
                {
                    return null;
                }

                if ((types & TagLib.MediaTypes.Photo) != 0)
                {
                    return ImageHelper.Load(this.path);
                }

                TagLib.IPicture[] pictures = file.Tag.Pictures;
                TagLib.IPicture cover = pictures.FirstOrDefault(picture => picture.Type == TagLib.PictureType.FrontCover) ?? pictures.FirstOrDefault();
                return cover == null ? null : ImageHelper.Load(cover.Data.Data);
            }
        }
    }

    /// <summary>
    /// A read-only COM IStream over bytes in memory.
    /// </summary>
    internal sealed class MemoryIStream : IStream
    {
        private readonly byte[] data;
        private long position;

        public MemoryIStream(byte[] data)
        {
            this.data = data;
        }

        public void Read(byte[] pv, int cb, IntPtr pcbRead)
        {
            int count = (int)Math.Max(0, Math.Min(cb, this.data.Length - this.position));
            Array.Copy(this.data, this.position, pv, 0, count);
            this.position += count;
            if (pcbRead != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt32(pcbRead, count);
            }
        }

        public void Seek(long dlibMove, int dwOrigin, IntPtr plibNewPosition)
        {
            // dwOrigin is STREAM_SEEK_SET, _CUR or _END.
            long origin = dwOrigin == 0 ? 0 : dwOrigin == 1 ? this.position : this.data.Length;
            this.position = origin + dlibMove;
            if (plibNewPosition != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt64(plibNewPosition, this.position);
            }
        }

        public void Stat(out STATSTG pstatstg, int grfStatFlag)
        {
            pstatstg = new STATSTG { type = 2, cbSize = this.data.Length };
        }

        public void Clone(out IStream ppstm)
        {
            throw new NotSupportedException();
        }

        public void Commit(int grfCommitFlags)
        {
            throw new NotSupportedException();
        }

        public void CopyTo(IStream pstm, long cb, IntPtr pcbRead, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }

        public void LockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Revert()
        {
            throw new NotSupportedException();
        }

        public void SetSize(long libNewSize)
        {
            throw new NotSupportedException();
        }

        public void UnlockRegion(long libOffset, long cb, int dwLockType)
        {
            throw new NotSupportedException();
        }

        public void Write(byte[] pv, int cb, IntPtr pcbWritten)
        {
            throw new NotSupportedException();
        }
    }
}
