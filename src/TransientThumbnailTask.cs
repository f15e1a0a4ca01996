namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using Ellemex.Framework.MediaLibrary;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Framework.SmmContracts.MediaLibrary;
    using Ellemex.MediaLibrary;

    public class TransientThumbnailTask
        : Ellemex.Framework.SmmBasics.Task
    {
        /// <summary>
        /// 0x00400000, 0x400000 => 4194304
        /// See a list of file attributes:
        /// http://msdn.microsoft.com/en-us/library/gd497w2e(VS.80).aspx
        /// </summary>
        private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 4194304;

        private readonly Uri uri;
        private readonly MediaKind mediaKind;
        private readonly int rotation;

        /// <summary>
        /// Gets or sets the file MediaObjectId.
        /// </summary>
        /// <value>The object id.</value>
        public MediaObjectId ObjectId
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the file.
        /// </summary>
        /// <value>The file.</value>
        public Ellemex.Framework.MediaLibrary.File File
        {
            get;
            set;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TransientThumbnailTask"></see> class.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="mediaKind">Kind of the media.</param>
        /// <param name="rotation">The rotation.</param>
        private TransientThumbnailTask(Uri uri, MediaKind mediaKind, int rotation)
            : base(TaskPriority.BelowNormal)
        {
            this.uri = uri;
            this.mediaKind = mediaKind;
            this.rotation = rotation;
        }

        /// <summary>
        /// Creates the specifieid task if possible. Does not hold a check if the uri is valid,
        /// only checks if the file can be downloaded. It will try to "support" all uri's encapsulating
        /// actual files, such as usb and psp.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <param name="mediaKind">Kind of the media.</param>
        /// <param name="rotation">The rotation.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Will eventually be refactored according to PSCR-1025")]
        public static TransientThumbnailTask Create(Uri uri, MediaKind mediaKind, int rotation)
        {
            if (uri == null)
            {
                return null;
            }

            // A local file needs no translation.
            if (uri.IsFile)
            {
                return new TransientThumbnailTask(uri, mediaKind, rotation);
            }

            // Failures while translating are only traced, and the method then returns null.
            try
            {

                // Support all usb: and psp: => wpd: and volatile uri formats aswell. They will only work
                // if the individual volumes have been mapped into wpd:, or by mounting usb.
                if (
                    uri.AbsoluteUri.StartsWith("usb", StringComparison.OrdinalIgnoreCase) ||
                    uri.AbsoluteUri.StartsWith("psp", StringComparison.OrdinalIgnoreCase)
                    )
                {
                    // Translation succeeds only when the volume is mapped into wpd: or mounted. An
                    // untranslatable URI falls through to null.
                    var translated = VolumeIdPathMapper.TranslateToFileUri(uri);
                    if (translated != null && translated.IsFile)
                    {
                        return new TransientThumbnailTask(translated, mediaKind, rotation);
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            // Any scheme other than file, usb or psp gives no task.
            return null;
        }

        /// <summary>
        /// Gets the thumbnail that this task will fetch.
        /// </summary>
        /// <value>The thumbnail.</value>
        public System.Windows.Media.ImageSource Thumbnail
        {
            get;
            private set;
        }

        /// <summary>
        /// Processes the chunk by fetching the thumbnail if it is local available, or it will fallback
        /// using the ThumbnailExtractor.
        /// </summary>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Will be refactored according to PSCR-1025")]
        protected override bool ProcessChunk()
        {
            try
            {                
                // The extractor runs whenever the SMM step does not end in UseGraceNote, including
                // when File or ObjectId is unset.
                if (!GetSMMThumbnail())
                {
                    ExtractUsingThumbnailExtractor();
                }
            }
            catch (Exception e)
            {                
                MHStackTrace.Instance.Trace(e);
            }

            // Every failure is traced and swallowed, so Thumbnail can stay null.
            return false;
        }

        private void ExtractUsingThumbnailExtractor()
        {
            if (mediaKind == MediaKind.Image)
            {
                // Images come back as raw pixel data, while other kinds come back as encoded bytes
                // that can be rotated.
                ImageData thumbnail = ThumbnailExtractor.CreateVolatileImageThumbnail(this.uri);
                if (thumbnail != null)
                {
                    this.Thumbnail = ImageProvider.CreateImageSource(thumbnail);
                }
            }

            else
            {
                byte[] thumbnail = ThumbnailExtractor.CreateVolatileThumbnail(this.uri, this.rotation);
                if (thumbnail != null)
                {
                    this.Thumbnail = ImageProvider.CreateImageSource(new MemoryStream(thumbnail));
                }
            }
        }

        private bool GetSMMThumbnail()
        {
            if (File == null || ObjectId == null)
            {
                return false; // Could not get a thumb.
            }

            var thumbnailStatus = File.UpdateThumbnail(ObjectId, this.uri.GetThumbnailExtractionMode());
            

            // PSTREAMS-1718, PSTREAMS-1765
             // Mainly for two cases
             // 1) WPD resumed music files
             // 2) WIFI media server resumed DAAP music files
             // WPD device or Media Server cannot play iTune XML playlists
             // Completely unstrusive.
             // Not Shared, ignore not shared, however, still tagged as Shared files
            if (File.MediaKind == MediaKind.Audio &&
                thumbnailStatus == ThumbnailState.NoCover &&
                (File.FileAttributes & (int)System.IO.FileAttributes.Offline) == 0 &&
                (File.FileAttributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) == 0)
            {
                IList<IPropertyKey> metadataProperty = new List<IPropertyKey>();
                metadataProperty.Add(Ellemex.Framework.SmmBasics.PropertyKeyFactory.CreateFromCustomKey("GracenoteCover"));

                MediaPath mediaPath = new MediaPath(this.uri, false);

                //Get the metadata
                IObjectMetadata metadata = SmmComponents.GlobalMetadataProvider.GetMetadata(mediaPath, metadataProperty, this.File.FileModificationTime.ToUniversalTime(), GmdsUpdate.None);
                // Finding the cover key in the metadata is enough to switch the state. The cover
                // data itself is not read here.
                if (metadata != null &&
                    metadata.GeneralMetadata != null &&
                    metadata.GeneralMetadata.HasProperty(metadataProperty[0]))
                {
                    thumbnailStatus = ThumbnailState.UseGraceNote;
                }
            }

            // This copy is what the queued lambda captures.
            var newStatus = thumbnailStatus;

            if (this.uri.IsFile)
            {
                // The state is written and saved asynchronously on the owning library: the local
                // library for file URIs, the device library otherwise. This method does not wait
                // for the save.
                MediaLibraries.LocalLibrary.BeginInvoke(medialibrary =>
                {
                    this.File.ThumbnailState = newStatus;
                    medialibrary.Save(true);
                });
            }
            else
            {
                MediaLibraries.DeviceLibrary.BeginInvoke(medialibrary =>
                {
                    this.File.ThumbnailState = newStatus;
                    medialibrary.Save(true);
                });
            }

            // True only for UseGraceNote. Every other state, including a successfully updated
            // thumbnail, still goes on to the extractor.
            return thumbnailStatus == ThumbnailState.UseGraceNote;
        }

        /// <summary>
        /// Gets the task id.
        /// </summary>
        /// <value>The task id.</value>
        public override TaskId TaskId
        {
            get { return TaskId.Thumbnail; }
        }
    }
}
