namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// The kind of a media file. The lower-case name is what the database stores ("picture",
    /// "music", "video"); Image, Pictures and Audio are other names of the same kinds and are
    /// declared after the stored name so that ToString gives the stored one.
    /// </summary>
    public enum MediaKind
    {
        None = 0,
        Picture = 1,
        Image = Picture,
        Pictures = Picture,
        Music = 2,
        Audio = Music,
        Video = 3,
        Document = 4,
        Presentation = 5,
        ImageDocument = 6,
        Unknown = 7,
        Unspecified = Unknown,
    }
}
