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
        /// The thumbnail is not made here: it stays as it was until the caller makes it (UpdateThumbnail).
        /// </summary>
        DeferThumbnailCreation = 1,
    }
}
