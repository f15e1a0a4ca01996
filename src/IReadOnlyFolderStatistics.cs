namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// The media counts of a folder and whether a playlist or a slideshow uses it.
    /// </summary>
    public interface IReadOnlyFolderStatistics
    {
        long MediaCount { get; }

        long PictureCount { get; }

        long MusicCount { get; }

        long VideoCount { get; }

        bool IsUsedByPlaylist { get; }

        bool IsUsedBySlideshow { get; }

        bool HasEditedPictures { get; }
    }
}
