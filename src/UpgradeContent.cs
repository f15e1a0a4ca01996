namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Library content need to be upgraded.
    /// </summary>
    public enum UpgradeContent
    {
        /// <summary>
        /// Thumbnail
        /// </summary>
        Thumbnail,

        /// <summary>
        /// Tag
        /// </summary>
        Tag,

        /// <summary>
        /// create time
        /// </summary>
        ItemCreateTime,

        /// <summary>
        /// mime type
        /// </summary>
        MimeType,

        /// <summary>
        /// GPS info
        /// </summary>
        GPSInfo,

        /// <summary>
        /// Album
        /// </summary>
        Album,

        /// <summary>
        /// Place
        /// </summary>
        Place,

        /// <summary>
        /// Smart album
        /// </summary>
        SmartAlbum,

        /// <summary>
        /// New tag
        /// </summary>
        NewTag,

        /// <summary>
        /// Watch folder.
        /// </summary>
        WatchFolder,

        /// <summary>
        /// Remove Unsupported Files
        /// </summary>
        RemoveUnsupportedFile,
    }
}
