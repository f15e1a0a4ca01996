namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// A tag whose modification TagModifiedEventArgs reports. The library stores no tags, so this
    /// is no entity.
    /// </summary>
    public class Tag
    {
    }
}
