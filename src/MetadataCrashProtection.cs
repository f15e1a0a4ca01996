/*
 * Crash protection for metadata under the recovery name "MetadataRecovery", created from a path
 * and repaired by file path.
 */
namespace Ellemex.MediaLibrary
{
    public class MetadataCrashProtection : CrashProtection
    {
        private const string name = "MetadataRecovery";

        public MetadataCrashProtection(string path)
            : base(path, name)
        {
        }

        public static void CheckAndRepair(MediaLibrary mediaLibrary)
        {
            // Uses the same name constant as the constructor, so both calls refer to one recovery
            // name.
            CheckAndRepairByFilePath(mediaLibrary, name);

        }
    }
}
