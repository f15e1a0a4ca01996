using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using NMDataServicesLib;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// What the file system tells about a media file: its size, its dates and the media kind its
    /// extension stands for (MediaKind.None for a file that is no media).
    /// </summary>
    public class BasicMetadataProvider
    {
        internal BasicMetadataProvider(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            var fileInfo = new FileInfo(uri.LocalPath);
            this.FileSize = fileInfo.Length;
            this.FileModificationTime = fileInfo.LastWriteTimeUtc;
            this.ItemCreationTime = fileInfo.CreationTime;
            this.MediaKind = FileExtensions.GuessMediaKindByExtension(fileInfo.Name);
        }

        public long FileSize { get; private set; }

        public DateTime FileModificationTime { get; private set; }

        /// <summary>
        /// When the item was taken or made; the file's creation time when its metadata does not say.
        /// </summary>
        [MetadataIdentifier("dc:date")]
        public DateTime ItemCreationTime { get; protected set; }

        /// <summary>
        /// The media class the file's content has; the kind its extension stands for when that is unknown.
        /// </summary>
        [MetadataIdentifier("upnp:class", ConverterType = typeof(UPnPMediaClassToMediaKindConverter))]
        public MediaKind MediaKind { get; protected set; }
    }

    /// <summary>
    /// The metadata of a media file that the library keeps. The properties marked with metadata
    /// identifiers take the raw values that the media data service gives under those identifiers,
    /// passed through the converter named; without a value they take the fallback property's value,
    /// or keep what they have.
    /// </summary>
    public sealed class MetadataProvider : BasicMetadataProvider
    {
        private MetadataProvider(Uri uri)
            : base(uri)
        {
            this.FileName = MediaLibrary.GetFileNamePart(uri);
        }

        [MetadataIdentifier("upnp:artist")]
        public string Artist { get; private set; }

        [MetadataIdentifier("upnp:albumArtist")]
        public string AlbumArtist { get; private set; }

        [MetadataIdentifier("dc:title", FallbackPropertyName = "FileName")]
        public string Title { get; private set; }

        [MetadataIdentifier("upnp:album")]
        public string Album { get; private set; }

        [MetadataIdentifier("upnp:genre")]
        public string Genre { get; private set; }

        /// <summary>
        /// Playing time in seconds.
        /// </summary>
        [MetadataIdentifier("res@duration")]
        public double Duration { get; private set; }

        [MetadataIdentifier("upnp:originalTrackNumber")]
        public int? TrackNumber { get; private set; }

        [MetadataIdentifier("upnp:productionYear")]
        public int? ProductionYear { get; private set; }

        [MetadataIdentifier("upnp:originalDiscNumber", ConverterType = typeof(DiskNumberConverter))]
        public int? DiskNumber { get; private set; }

        /// <summary>
        /// Width and height in pixels of a picture or video; empty for other kinds.
        /// </summary>
        [MetadataIdentifier("res@resolution")]
        public Size Resolution { get; private set; }

        public float AspectRatio
        {
            get { return this.Resolution.Height == 0 ? 0f : (float)this.Resolution.Width / this.Resolution.Height; }
        }

        /// <summary>
        /// The file name without extension.
        /// </summary>
        private string FileName { get; set; }

        public static MetadataProvider Create(Uri uri)
        {
            var provider = new MetadataProvider(uri);
            INMDSGetObjectMetadata metadata = null;
            if (provider.MediaKind != MediaKind.None)
            {
                // A crash while the file is read leaves its path for MetadataCrashProtection.CheckAndRepair.
                using (new MetadataCrashProtection(uri.LocalPath))
                {
                    metadata = UriAccessFactory.OpenUriAs<INMDSGetObjectMetadata>(uri);
                }
            }

            provider.ReadFrom(metadata);
            return provider;
        }

        private void ReadFrom(INMDSGetObjectMetadata metadata)
        {
            foreach (PropertyInfo property in typeof(MetadataProvider).GetProperties())
            {
                var attribute = (MetadataIdentifierAttribute)Attribute.GetCustomAttribute(property, typeof(MetadataIdentifierAttribute));
                if (attribute == null)
                {
                    continue;
                }

                object value = metadata == null ? null : attribute.Identifiers.Select(identifier => metadata.GetValue(identifier)).FirstOrDefault(item => item != null);
                if (value != null && attribute.ConverterType != null)
                {
                    value = ((IValueConverter)Activator.CreateInstance(attribute.ConverterType)).Convert(value);
                }

                if (value == null && attribute.FallbackPropertyName != null)
                {
                    value = typeof(MetadataProvider).GetProperty(attribute.FallbackPropertyName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(this, null);
                }

                if (value != null)
                {
                    Type type = Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType;
                    property.SetValue(this, type.IsInstanceOfType(value) ? value : Convert.ChangeType(value, type, CultureInfo.InvariantCulture), null);
                }
            }
        }
    }
}
