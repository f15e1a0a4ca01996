namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Options of File.SourceUpdated.
    /// </summary>
    [System.Flags]
    public enum SourceUpdatedOptions
    {
        None = 0,

        /// <summary>
        /// The thumbnail is left for the thumbnail extraction task instead of being made at once.
        /// </summary>
        DeferThumbnailCreation = 1,
    }
}
