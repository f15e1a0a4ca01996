// Stands in for the shell part of the Windows API code pack (Microsoft.WindowsAPICodePack.Shell):
// only the known-folder interface that WindowsLibraryHelper.LibrariesKnownFolder returns.

namespace Microsoft.WindowsAPICodePack.Shell
{
    /// <summary>
    /// A folder the shell knows by purpose, such as the folder holding the library definitions.
    /// </summary>
    public interface IKnownFolder
    {
        string Path { get; }
    }
}
