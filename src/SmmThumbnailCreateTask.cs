/*
 * Runs as a background-prioritized task that refreshes one media file's thumbnail and records the
 * result in a media library. ProcessChunk calls GetSMMThumbnail once and traces any exception.
 * GetSMMThumbnail asks the file for a new thumbnail state, may upgrade an image's Default state to
 * Cover, then hands the final state to the local or device library to store and save.
 */
using Ellemex.Framework.MediaLibrary;

using Ellemex.Framework.MediaLibrary.Helper;
using Ellemex.Framework.SmmBasics;

using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Ellemex.MediaLibrary {
    public class SmmThumbnailCreateTask : Ellemex.Framework.SmmBasics.Task {
        private readonly Uri uri;
        private readonly MediaObjectId objectId;
        private readonly File file;
        private const int FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS = 0x400000;
        public SmmThumbnailCreateTask(Uri uri, File file, MediaObjectId objectId) : base(TaskPriority.BackgroundPrioritized) {
            this.uri = uri;
            this.file = file;
            this.objectId = objectId;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
        protected override bool ProcessChunk() {
            // Exceptions are traced and swallowed, so a failed extraction never escapes
            // ProcessChunk.
            try {
                GetSMMThumbnail();
            } catch (Exception e){
                MHStackTrace.Instance.Trace(e);
            }
            // False is returned whether or not extraction succeeded.
            return false;
        }

        private void GetSMMThumbnail() {
            if (file == null || objectId == null) {
                return;
            }

            // The extraction mode comes from the URI; the returned state may still be upgraded
            // below for images.
            ThumbnailState newThumbNailState = file.UpdateThumbnail(objectId, uri.GetThumbnailExtractionMode());

            if (file.MediaKind == Ellemex.Framework.SmmContracts.MediaLibrary.MediaKind.Image) {
                if (newThumbNailState == ThumbnailState.Default) {

                    // Files flagged offline or recall-on-access are skipped, so no global metadata
                    // lookup happens for them.
                    if((file.FileAttributes & (int)System.IO.FileAttributes.Offline) == 0 && 
                        (file.FileAttributes & FILE_ATTRIBUTE_RECALL_ON_DATA_ACCESS) == 0) {
                        IList<IPropertyKey> GracenoteCoverKeys = new List<IPropertyKey>();
                        GracenoteCoverKeys.Add(PropertyKeyFactory.CreateFromCustomKey("GracenoteCover"));
                        MediaPath pathName = new MediaPath(uri, false);

                        IObjectMetadata imageGmds = SmmComponents.GlobalMetadataProvider.GetMetadata(pathName, GracenoteCoverKeys, file.FileModificationTime.ToUniversalTime());
                        // For example, an image whose state is Default and whose metadata holds
                        // the GracenoteCover key ends up as Cover.
                        if (imageGmds != null && imageGmds.GeneralMetadata != null && imageGmds.GeneralMetadata.HasProperty(GracenoteCoverKeys[0]))
                            newThumbNailState = ThumbnailState.Cover;

                    }

                }
            }

            ThumbnailState thumbnailState = newThumbNailState;


            // The state is written and saved inside the library's BeginInvoke callback; local file
            // URIs go to LocalLibrary, all others to DeviceLibrary.
            if (uri.IsFile) {
                MediaLibraries.LocalLibrary.BeginInvoke(delegate(Ellemex.Framework.MediaLibrary.MediaLibrary medialibrary) {
                    file.ThumbnailState = thumbnailState;
                    medialibrary.Save(true);
                });
            }
            else {
                MediaLibraries.DeviceLibrary.BeginInvoke(delegate(Ellemex.Framework.MediaLibrary.MediaLibrary medialibrary) {
                    file.ThumbnailState = thumbnailState;
                    medialibrary.Save(true);
                });
            }
        }

        public override TaskId TaskId {
            get { return TaskId.SmmExtractThumbnail; }
        }
    }
}
