// Stands in for namespaces of outside libraries that files of the library import but use nothing from.
// A using directive needs its namespace to exist, so each gets one empty internal placeholder type.

namespace CoreData
{
    /// <summary>Placeholder: makes the namespace exist for CrashProtection.cs's using directive.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace Nfx.Foundation
{
    /// <summary>Placeholder: makes the namespace exist for DirectUpdate.cs's and UpdateFiles.cs's using directives.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace Ellemex.MediaLibrary.Usb
{
    /// <summary>Placeholder: makes the namespace exist for the using directives of CleanUp.cs, DirectUpdate.cs,
    /// SummarizingFileWatcher.cs, ThumbnailExtraction.cs and UpdateFiles.cs.</summary>
    internal static class NamespacePlaceholder
    {
    }
}

namespace Ellemex.Framework.Foundation
{
    /// <summary>Placeholder: makes the namespace exist for the using directives of CleanUp.cs, File.cs,
    /// FileScanner.cs, FolderStatistics.cs, MediaLibrary.cs, ScanFolder.cs, SummarizingFileWatcher.cs and
    /// VolumeDescriptor.cs.</summary>
    internal static class NamespacePlaceholder
    {
    }
}
