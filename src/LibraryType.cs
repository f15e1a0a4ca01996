namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Defines the library type
    /// </summary>
    public enum LibraryType
    {
        /// <summary>
        /// The local library
        /// </summary>
        Local = 0,

        /// <summary>
        /// The device library
        /// </summary>
        Device = 1
    }
}
