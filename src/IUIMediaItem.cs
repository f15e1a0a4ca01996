namespace Ellemex.MediaLibrary
{
    using System.Windows.Media;
    using Ellemex.Framework.SmmContracts.MediaLibrary;

    /// <summary>
    /// Defines the interface for a media item in the UI
    /// </summary>
    public interface IUIMediaItem : IMediaItem, IMediaItemBase
    {
        /// <summary>
        /// Gets the thumbnail.
        /// </summary>
        ImageSource Thumbnail { get; }

        /// <summary>
        /// Gets the small thumbnail.
        /// </summary>
        ImageSource SmallThumbnail { get; }

        /// <summary>
        /// Gets the thumbnail, null returns when no thumbnail is found
        /// </summary>
        ImageSource RealThumbnail { get; }

        /// <summary>
        /// Gets the default thumbnail.
        /// </summary>
        ImageSource DefaultThumbnail { get; }

        /// <summary>
        /// Gets the AutoSizeThumbnail Which size is automatically adjusted.
        /// </summary>
        ImageSource AutoSizeThumbnail { get; }

        /// <summary>
        /// Gets a value indicating whether the context is protected.
        /// </summary>
        bool? IsProtectedContent { get; }
    }
}
