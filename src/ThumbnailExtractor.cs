namespace Ellemex.MediaLibrary
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using ImageProcessLib;
    using Ellemex.Framework.MediaLibrary;
    using Ellemex.Framework.MediaLibrary.Helper;
    using Ellemex.Framework.SmmBasics;
    using Ellemex.Framework.SmmContracts;
    using Ellemex.Library;
    using Ellemex.Library.Extensions;
    using NMDataServicesLib;
    using Toolkit = Ellemex.Framework.Toolkit;

    /// <summary>
    /// Extractor for thumbnails.
    /// </summary>
    public static class ThumbnailExtractor
    {
        #region Public Constants

        public const int ThumbnailSizeMega = 1024;
        // Corresponds to the ThumbnailManager class ThumbnailSize constant.
        public const int ThumbnailSize = 320;

        // Corresponds to the ThumbnailManager class SmallThumbnailSize constant.
        public const int SmallThumbnailSize = 160;

        #endregion

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Normal method - will be refactored according PSCR-1026")]
        private static Stream CreateThumbnailStreamWithNMDS(Uri itemUri)
        {
            if (itemUri != null)
            {
                using (Profiler.CreateSample("ThumbnailExtractor.CreateThumbnailStreamWithNMDS" + itemUri.GetExtension()))
                {
                    try
                    {
                        var dataService = UriAccessFactory.OpenUriAs<INMDSGetObjectThumbnail2>(itemUri);
                        if (dataService != null)
                        {
                            try
                            {
                                System.Runtime.InteropServices.ComTypes.IStream comStream = dataService.GetThumbnailStream(null, ThumbnailSize, 0u);
                                if (comStream != null)
                                {
                                    return new ComStreamAdapter(comStream);
                                }
                            }
                            finally
                            {
                                if (System.Runtime.InteropServices.Marshal.IsComObject(dataService)) System.Runtime.InteropServices.Marshal.ReleaseComObject(dataService);
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
            }

            return null;
        }

        private static IPropertyKey GetPropertyKey(Ellemex.Framework.SmmContracts.ThumbnailSize size)
        {
            switch (size)
            {
                case Ellemex.Framework.SmmContracts.ThumbnailSize.Small:
                    return Ellemex.Framework.SmmBasics.PropertyKeyFactory.CreateFromCustomKey(".thus");
                case Ellemex.Framework.SmmContracts.ThumbnailSize.Medium:
                    return Ellemex.Framework.SmmBasics.PropertyKeyFactory.CreateFromCustomKey(".thul");
                default:
                    throw new ArgumentOutOfRangeException("size", "Unknown ThumbnailSize");
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught to allow application to continue working")]
        public static Uri CreateThumbnailWithSmm(MediaObjectId sourceId, Ellemex.Framework.SmmContracts.ThumbnailSize size, DateTime fileModificationTime, Ellemex.Framework.SmmContracts.ThumbnailExtraction extractionMode)
        {
#if PERF
            using (Profiler.CreateSample("ThumbnailExtractor.CreateThumbnailWithSmm"))
#endif
            {
                Stream content = null;
                try
                {
                    var thumbQuery = new ThumbnailQuery(sourceId, fileModificationTime, size, GmdsUpdate.None, extractionMode);
                    content = SmmComponents.GlobalStreamThumbnailProvider.GetThumbnailStream(thumbQuery);
                    var storagePath = SmmComponents.GlobalMetadataStore.GetStorageFile(sourceId, GetPropertyKey(size));

                    if (storagePath != null && content != null)
                    {
                        var uri = storagePath.FindUri();
                        var filePath = uri.LocalPath;
                        if (!System.IO.File.Exists(filePath))
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                            using (var fileStream = new FileStream(
                                filePath,
                                FileMode.CreateNew,
                                FileAccess.Write))
                            {
                                try
                                {
                                    content.CopyTo(fileStream);
                                }
                                catch
                                {
                                    // A partly written thumbnail is removed, so a later call does
                                    // not take it for a finished one.
                                    fileStream.Dispose();
                                    System.IO.File.Delete(filePath);
                                    throw;
                                }
                            }
                        }

                        return uri;
                    }
                }
                catch (Exception e)
                {
                    Toolkit.Logger.Debug("SMM failed:" + e.ToString());

                    if (e.IsSmmComException() ||
                        e.IsSmmIORelatedException() ||
                        e is Toolkit.FrameworkException ||
                        e is ThumbnailProviderException)
                    {
                        MediaLibraries.ProcessSmmException(e);
                    }
                    else
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
                finally
                {
                    if (content != null)
                    {
                        content.Dispose();
                    }
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught to allow application to continue working")]
        public static Stream GetThumbnailStreamFromSmm(MediaObjectId sourceId, Ellemex.Framework.SmmContracts.ThumbnailSize size, DateTime fileModificationTime, Ellemex.Framework.SmmContracts.ThumbnailExtraction extractionMode)
        {
#if PERF
            using (Profiler.CreateSample("ThumbnailExtractor.GetThumbnailStreamFromSmm"))
#endif
            {
                try
                {
                    var thumbQuery = new ThumbnailQuery(sourceId, fileModificationTime, size, GmdsUpdate.None, extractionMode);
                    return SmmComponents.GlobalStreamThumbnailProvider.GetThumbnailStream(thumbQuery);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.Fail("SMM failed:" + e.ToString());

                    if (e.IsSmmComException() ||
                        e.IsSmmIORelatedException() ||
                        e is Toolkit.FrameworkException ||
                        e is ThumbnailProviderException)
                    {
                        MediaLibraries.ProcessSmmException(e);
                    }
                    else
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
            }
            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught to allow application to continue working")]
        public static Stream GetThumbnailStreamFromOldSmm(MediaObjectId sourceId, Ellemex.Framework.SmmContracts.ThumbnailSize size, DateTime fileModificationTime, Ellemex.Framework.SmmContracts.ThumbnailExtraction extractionMode)
        {
#if PERF
            using (Profiler.CreateSample("ThumbnailExtractor.GetThumbnailStreamFromOldSmm"))
#endif
            {
                try
                {
                    var streamThumbnailProvider = SmmComponents.GlobalThumbnailProvider as IGlobalStreamThumbnailProvider;
                    if (streamThumbnailProvider != null)
                    {
                        var thumbQuery = new ThumbnailQuery(sourceId, fileModificationTime, size, GmdsUpdate.None, extractionMode);
                        return streamThumbnailProvider.GetThumbnailStream(thumbQuery);
                    }
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.Fail("SMM failed:" + e.ToString());

                    if (e.IsSmmComException() ||
                        e.IsSmmIORelatedException() ||
                        e is Toolkit.FrameworkException ||
                        e is ThumbnailProviderException)
                    {
                        MediaLibraries.ProcessSmmException(e);
                    }
                    else
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
            }
            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught to allow application to continue working")]
        public static void PutThumbnailStream(MediaObjectId sourceId, Ellemex.Framework.SmmContracts.ThumbnailSize size, DateTime fileModificationTime, Stream stream)
        {
#if PERF
            using (Profiler.CreateSample("ThumbnailExtractor.PutThumbnailStream"))
#endif
            {
                try
                {
                    SmmComponents.GlobalStreamThumbnailProvider.PutThumbnail(sourceId, size, fileModificationTime, stream);
                }
                catch (Exception e)
                {
                    System.Diagnostics.Trace.Fail("SMM failed:" + e.ToString());

                    if (e.IsSmmComException() ||
                        e.IsSmmIORelatedException() ||
                        e is Toolkit.FrameworkException ||
                        e is ThumbnailProviderException)
                    {
                        MediaLibraries.ProcessSmmException(e);
                    }
                    else
                    {
                        MHStackTrace.Instance.Trace(e);
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the image thumb for the video specified.
        /// </summary>
        /// <param name="itemUri"></param>
        /// <param name="mediaKind"></param>
        /// <returns></returns>
        public static Stream CreateThumbnail(Uri itemUri, MediaKind mediaKind)
        {
            return CreateThumbnail(itemUri, mediaKind, ThumbnailExtractor.ThumbnailSize);
        }

        /// <summary>
        /// Extracts the image thumb for the video specified.
        /// </summary>
        /// <param name="itemUri"></param>
        /// <param name="mediaKind"></param>
        /// <param name="size"></param>
        ///
        /// <returns></returns>
        public static Stream CreateThumbnail(Uri itemUri, MediaKind mediaKind, int size)
        {
#if PERF
using (Profiler.CreateSample("CreateThumbnail"))
#endif
            return CreateThumbnail(itemUri, mediaKind, size, size);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught to prevent application from failing.")]
        public static Stream CreateThumbnail(Uri itemUri, MediaKind mediaKind, int width, int height)
        {
            if(itemUri == null)
            {
                return null;
            }

            try
            {
                return Ellemex.Framework.Oops.OutOfProcess.Default.Invoke(InternalCreateThumbnail, itemUri, (int)mediaKind, width, height);
            }
            catch(Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }

            return null;
        }

        /// <summary>
        /// Writes the large and the small thumbnail of the item to the given thumbnail files.
        /// </summary>
        /// <returns>HasThumbnail, or NoThumbnail when no thumbnail can be made of the item here.</returns>
        public static ThumbnailState CreateThumbnail(Uri itemUri, Uri thumbnailUri, Uri smallThumbnailUri, MediaKind mediaKind)
        {
            if (WriteThumbnail(CreateThumbnail(itemUri, mediaKind, ThumbnailSize), thumbnailUri)
                && WriteThumbnail(CreateThumbnail(itemUri, mediaKind, SmallThumbnailSize), smallThumbnailUri))
            {
                return ThumbnailState.HasThumbnail;
            }

            return ThumbnailState.NoThumbnail;
        }

        private static bool WriteThumbnail(Stream thumbnail, Uri thumbnailUri)
        {
            if (thumbnail == null)
            {
                return false;
            }

            using (thumbnail)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(thumbnailUri.LocalPath));
                using (var fileStream = new FileStream(thumbnailUri.LocalPath, FileMode.Create, FileAccess.Write))
                {
                    thumbnail.CopyTo(fileStream);
                }
            }

            return true;
        }

        private static Stream InternalCreateThumbnail(Uri itemUri, int mediaKindValue, int width, int height)
        {
            if(MediaKind.Image == (MediaKind)mediaKindValue && itemUri.IsFile)
            {
                return CreateImageThumbnailStream(itemUri, width, height);
            }

#if PERF
            using (Profiler.CreateSample("ThumbnailExtractor.CreateThumbnail.Default"))
#endif
            {
                // Need this extra try / catch for handling time outs while the license is blocked and session locked..
                try
                {
                    using (AdvertisingSessionWrapper.LockSession())
                    {
                        return CreateThumbnailStreamWithNMDS(itemUri);
                    }
                }

                catch (TimeoutException e)
                {
                    System.Diagnostics.Trace.TraceWarning("TimeoutException, probably since license blocked the thread: {0}", e.ToString());
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Exception is caught to prevent application from failing.")]
        private static Stream CreateImageThumbnailStream(Uri itemUri, int width, int height)
        {
            if (itemUri == null)
            {
                return null;
            }

            using (Profiler.CreateSample("ThumbnailExtractor.CreateImageThumbnail"))
            {
                try
                {
                
                    using (var imageManager = new ImageManager(itemUri))
                    {
                        return imageManager.CreateThumbnail(width, height);
                    }

                }
                catch(Exception e)
                {
                    MHStackTrace.Instance.Trace(e);
                }
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Error handling and logging is performed..")]
        public static ImageData CreateVolatileImageThumbnail(Uri imageUri)
        {
            try
            {
                return Ellemex.Framework.Oops.OutOfProcess.Default.Invoke<Uri, ImageData>(InternalCreateVolatileImageThumbnail, imageUri);
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Error handling and logging is performed..")]
        public static byte[] CreateVolatileThumbnail(Uri imageUri, int rotation)
        {
            try
            {
                return Ellemex.Framework.Oops.OutOfProcess.Default.Invoke<Uri, int, byte[]>(InternalCreateVolatileThumbnail, imageUri, rotation);
            }
            catch (Exception exception)
            {
                MHStackTrace.Instance.Trace(exception);
            }

            return null;
        }

        /// <summary>
        /// Creates the volatile image thumbnail.
        /// </summary>
        /// <param name="imageUri">The image URI.</param>
        /// <returns></returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Normal method - will be refactored according PSCR-1026")]
        private static ImageData InternalCreateVolatileImageThumbnail(Uri imageUri)
        {
            try
            {
                INMImageData result = ThumbnailImageManager.CreateThumbnail(imageUri.LocalPath, ThumbnailExtractor.ThumbnailSize);

                if (result != null)
                {
                    ImageData image = new ImageData(result);
                    if (System.Runtime.InteropServices.Marshal.IsComObject(result)) System.Runtime.InteropServices.Marshal.ReleaseComObject(result);
                    return image;
                }

            }
            catch(Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return null;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Normal method - will be refactored according PSCR-1026")]
        private static byte[] InternalCreateVolatileThumbnail(Uri itemUri, int rotation)
        {
            try
            {
                using (var thumbnailStream = CreateThumbnailStreamWithNMDS(itemUri))
                {
                    if (rotation != 0)
                    {
                        using (Stream rotatedThumbnailStream = ThumbnailImageManager.CreateThumbnail(thumbnailStream, rotation))
                        {
                            rotatedThumbnailStream.Position = 0;
                            var length = rotatedThumbnailStream.Length;
                            // Read to the end: one Read may give fewer bytes than asked for.
                            var thumbnailByteArray = new BinaryReader(rotatedThumbnailStream).ReadBytes((int)length);
                            return thumbnailByteArray;
                        }
                    }
                    else
                    {
                        thumbnailStream.Position = 0;
                        var length = thumbnailStream.Length;
                        var thumbnailByteArray = new BinaryReader(thumbnailStream).ReadBytes((int)length);
                        return thumbnailByteArray;
                    }
                }
            }
            catch (Exception e)
            {
                MHStackTrace.Instance.Trace(e);
            }

            return null;
        }

        private static string GetExtension(this Uri uri)
        {
            if (!uri.IsFile)
            {
                return "UNKNOWN";
            }

            return Path.GetExtension(uri.LocalPath).ToUpperInvariant();
        }
    }
}
