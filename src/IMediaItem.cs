namespace Ellemex.MediaLibrary
{
    using System;

    /// <summary>
    /// An item that a host hands to the library; only its location is known.
    /// </summary>
    public interface IMediaItemBase
    {
        Uri Uri { get; }
    }

    /// <summary>
    /// A media item with the metadata that the library copies into a File entity.
    /// </summary>
    public interface IMediaItem : IMediaItemBase
    {
        MediaKind MediaKind { get; }

        long FileSize { get; }

        string Artist { get; }

        string AlbumArtist { get; }

        string Title { get; }

        string Album { get; }

        string Genre { get; }

        TimeSpan Duration { get; }

        int? TrackNumber { get; }

        int? ProductionYear { get; }

        int? Width { get; }

        int? Height { get; }

        DateTime? ItemCreationTime { get; }

        DateTime FileModificationTime { get; }

        int? DiskNumber { get; }
    }
}
