#region Using Directives

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.Framework.SmmContracts.MediaLibrary;
using FileExtensionsSmm = Ellemex.Framework.SmmBasics.FileExtensions;

#endregion

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// <b>Important: Static class only for temporary use. Do not allow use of this class in production release.</b>
    /// 
    /// Provides classification of file extensions based on MediaKind.
    /// Should only be used during migration phase or as a convenience wrapper 
    /// arround the SMM FileFilterFactory (including static validation if possible).
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1053:StaticHolderTypesShouldNotHaveConstructors", Justification="Will only exist temporary")]
    public static class FileExtensions
    {
        private static readonly string[] documentExtensions;
        private static readonly string[] allPublishExtensions;

        /// <summary>
        /// Runs once before first use. Both arrays are fully built and sorted here and never change
        /// afterwards, so later reads need no locking.
        /// </summary>
        static FileExtensions()
        {
            documentExtensions = new[]
            {
                ".PDF",
                ".DOC",
                ".DOCX",
                ".XLS",
                ".XLSX",
                ".PPT",
                ".PPTX"
            };

            // ToList makes a new list, so the removals below leave FileExtensionsSmm.All
            // unchanged.
            var allPublishExtensionsList =  FileExtensionsSmm.All.ToList();

            // PSTREAMS-1585:  Need to prevent uploading .Ogg as it's not supported
            allPublishExtensionsList.Remove(".OGM");
            // Remove uses case-sensitive string equality and does nothing when the entry is
            // absent. Only these exact uppercase spellings are dropped from the publish set.
            allPublishExtensionsList.Remove(".OGV");

            allPublishExtensions = allPublishExtensionsList.ToArray();

            Array.Sort(allPublishExtensions);
            Array.Sort(documentExtensions);
        }

        /// <summary>
        /// Gets the all supported extensions (including all groups).
        /// </summary>
        /// <value>All supported extensions.</value>
        public static IEnumerable<string> All
        {
            // This is the full SMM list, so it still contains the entries that IsPublishSupported
            // leaves out.
            get { return FileExtensionsSmm.All; }
        }

        /// <summary>
        /// Gets the audio supported extensions.
        /// </summary>
        /// <value>The audio supported extensions.</value>
        public static IEnumerable<string> Audio
        {
            get { return FileExtensionsSmm.Audio; }
        }

        /// <summary>
        /// Gets the video supported extensions.
        /// </summary>
        /// <value>The video supported extensions.</value>
        public static IEnumerable<string> Video
        {
            get { return FileExtensionsSmm.Video; }
        }

        /// <summary>
        /// Gets the image supported extensions.
        /// </summary>
        /// <value>The image supported extensions.</value>
        public static IEnumerable<string> Image
        {
            get { return FileExtensionsSmm.Image; }
        }

        /// <summary>
        /// Gets the document supported extensions.
        /// </summary>
        /// <value>The document supported extensions.</value>
        public static IEnumerable<string> Document
        {
            get { return documentExtensions; }
        }

        /// <summary>
        /// Determines whether the specified file is supported in general.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file is supported; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsSupported(string fileName)
        {
            return FileExtensionsSmm.IsSupported(fileName);
        }

        /// <summary>
        /// Determines whether the specified file name is image.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file name is image; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsImage(string fileName)
        {
            return FileExtensionsSmm.IsImage(fileName);
        }

        /// <summary>
        /// Determines whether the specified file name is video.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file name is video; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsVideo(string fileName)
        {
            return FileExtensionsSmm.IsVideo(fileName);
        }

        /// <summary>
        /// Determines whether the specified file name is audio.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file name is audio; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsAudio(string fileName)
        {
            return FileExtensionsSmm.IsAudio(fileName);
        }


        /// <summary>
        /// Determines whether the specified file name is document.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file name is document; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsDocument(string fileName)
        {
            // Documents are matched only against the local list, not against any SMM group.
            return FileExtensionsSmm.IsSupported(fileName, documentExtensions);
        }

        /// <summary>
        /// Determines the file type by looking at the extension.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// The detected type.
        /// </returns>
        public static MediaKind GuessMediaKindByExtension(string fileName)
        {
            // The document check comes first, so a document extension always yields
            // MediaKind.Document, whatever SMM would guess for it.
            if (IsDocument(fileName))
            {
                return MediaKind.Document;
            }
            return (MediaKind)FileExtensionsSmm.GuessMediaKindByExtension(fileName);             
        }

        /// <summary>
        /// Determines whether the specified file is supported in general.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>
        /// 	<c>true</c> if the specified file is supported; otherwise, <c>false</c>.
        /// </returns>
        public static bool IsPublishSupported(string fileName)
        {
            return FileExtensionsSmm.IsSupported(fileName, allPublishExtensions);
        }

        /// <summary>
        /// Gets the thumbnail extraction mode.
        /// </summary>
        /// <param name="uri">The URI.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException"></exception>
        public static Ellemex.Framework.SmmContracts.ThumbnailExtraction GetThumbnailExtractionMode(this Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            // The file scheme and every other scheme not tested below keep UseMetadata.
            var extraction = Ellemex.Framework.SmmContracts.ThumbnailExtraction.UseMetadata;

            if (uri.OriginalString.StartsWith("wifi://", StringComparison.OrdinalIgnoreCase))
            {
                extraction = Ellemex.Framework.SmmContracts.ThumbnailExtraction.OnlyMetadata;
            }
            else if (uri.OriginalString.StartsWith("wpd://", StringComparison.OrdinalIgnoreCase))
            {
                extraction = Ellemex.Framework.SmmContracts.ThumbnailExtraction.OnlyMetadata;
            }

            return extraction;
        }
    }
}
