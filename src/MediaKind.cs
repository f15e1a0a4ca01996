namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// The kind of a media file. The lower-case name is what the database stores ("picture",
    /// "music", "video"); Image, Pictures and Audio are other names of the same kinds.
    /// </summary>
    /// <remarks>
    /// ToString of a value with several names picks one by a binary search over the names sorted
    /// by value; this order makes it land on the stored name (Picture, Music, Unknown).
    /// </remarks>
    public enum MediaKind
    {
        None = 0,
        Image = 1,
        Picture = Image,
        Pictures = Image,
        Audio = 2,
        Music = Audio,
        Video = 3,
        Document = 4,
        Presentation = 5,
        ImageDocument = 6,
        Unknown = 7,
        Unspecified = Unknown,
    }
}
