/*
 * Crash protection for thumbnails under the recovery name "ThumbnailRecovery", created from a
 * numeric key and repaired by file key.
 */
namespace Ellemex.MediaLibrary
{
    public class ThumbnailCrashProtection : CrashProtection
    {
        private const string name = "ThumbnailRecovery";

        public ThumbnailCrashProtection(long key)
            : base(key, name)
        {
        }

        public static void CheckAndRepair(MediaLibrary mediaLibrary)
        {
            // Uses the same name constant as the constructor, so both calls refer to one recovery
            // name.
            CheckAndRepairByFileKey(mediaLibrary, name);
        }
    }
}
