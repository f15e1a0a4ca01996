namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Used as array indexes, so the order sets the index values: Large is 0 and Small is 1.
    /// </summary>
    public enum ThumbnailSize
    {
        // NOTE: do not change the order!! (indexes used in the code)
        Large,
        Small
    }

    /// <summary>
    /// Negative means failure; zero means extraction is still pending.
    /// </summary>
    public enum ThumbnailState
    {
        ExtractionFailed = -1,
        ExtractAsynchronously = 0,
        HasThumbnail = 1,
        NoThumbnail = 2,
        ExtractionCrashed = 3,

        // Other names of the same states: pending extraction, and no extraction needed.
        None = ExtractAsynchronously,
        NotCreated = ExtractAsynchronously,
        Completed = NoThumbnail,
        Success = NoThumbnail,
        NotNeeded = NoThumbnail,
    }

    public enum MetadataState
    {
        ExtractionFailed = -1,
        ExtractAsynchronously = 0,
        HasMetadata = 1,
    }

    public enum PlaylistType
    {
        NormalList = 0,
        BurnList = 1,
        AlbumList = 2,
    }

    /// <summary>
    /// Describes the set of optional features stored in the library.
    /// </summary>
    /// <remarks>
    /// This enumeration is used to flag specific features in the library we
    /// are creating or connecting to.
    /// </remarks>
    [System.Flags]
    public enum LibraryFeatures
    {
        /// <summary>
        /// The library does not know about any optional feature.
        /// </summary>
        None = 0,

        /// <summary>
        /// The library supports favorites. Therefore it contains
        /// the <see cref="File.IsFavorite"/> column.
        /// </summary>
        /// <remarks>
        /// The file scanner will always cleanup the <see cref="File.IsFavorite"/> column
        /// for files that are missing in the file system.
        /// </remarks>
        Favorites = (1 << 0),

        /// <summary>
        /// The library supports a per library storage of file scanner settings.
        /// </summary>
        /// <remarks>
        /// In this version of the library implementation, the settings are stored in
        /// the registry of the current user. Therefore the file scanner always
        /// enables/disables threads based upon these settings.
        /// </remarks>
        FileScannerSettings = (1 << 1),

        /// <summary>
        /// The library supports a per library configuration of indexed folders.
        /// </summary>
        /// <remarks>
        /// In this version of the library implementation, the configuration is stored in
        /// the registry of the current user. The file scanner alwyas uses the configuration
        /// stored in the registry.
        /// </remarks>
        IndexedFolderConfiguration = (1 << 2),

        /// <summary>
        /// The library supports management of offline media content.
        /// </summary>
        /// <remarks>
        /// In this version of the library implementation, the library will always be
        /// updated for all changes in the media on offline volumes.
        /// </remarks>
        OfflineBrowsing = (1 << 3),
    }
}
