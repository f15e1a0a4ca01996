/*
 * Holds process-wide factories for the local, device and backup library adapters. Each property
 * calls its factory on every read and returns null while none is set, so whether reads share one
 * adapter depends on the factory given. ProcessSmmException hands an exception to the local and
 * device adapters that exist.
 */
using System;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// All our loaded data stores... Our main database files. Device database
    /// is currently not implemented, and Local database is the application state and exists
    /// in the same database file as the existing database.
    /// </summary>
    public static class MediaLibraries
    {
        private static Func<LibraryAdapter> localLibraryFactory;
        private static Func<LibraryAdapter> deviceLibraryFactory;
        private static Func<LibraryAdapter> backupLibraryFactory;

        public const string LocalFileNamePrefix = "MediaHub";
        public const string DeviceFileNamePrefix = "MediaHub_Device";

        /// <summary>
        /// Replaces any earlier factory; passing null makes LocalLibrary return null again.
        /// </summary>
        public static void SetLocalLibrary(Func<LibraryAdapter> factory)
        {
            localLibraryFactory = factory;
        }

        public static LibraryAdapter LocalLibrary
        {
            get
            {
                if (localLibraryFactory != null)
                {
                    return localLibraryFactory();
                }

                return null;
            }
        }

        public static void SetDeviceLibrary(Func<LibraryAdapter> factory)
        {
            deviceLibraryFactory = factory;
        }

        public static LibraryAdapter DeviceLibrary
        {
            get
            {
                if (deviceLibraryFactory != null)
                {
                    return deviceLibraryFactory();
                }

                return null;
            }
        }

        public static void SetBackupLibrary(Func<LibraryAdapter> factory)
        {
            backupLibraryFactory = factory;
        }

        public static LibraryAdapter BackupLibrary
        {
            get
            {
                if (backupLibraryFactory != null)
                {
                    return backupLibraryFactory();
                }

                return null;
            }
        }

        public static void ProcessSmmException(Exception ex)
        {
            // Each check and call reads the property again, so the factory runs twice for each
            // adapter present; the backup adapter is not given the exception.
            if (LocalLibrary != null)
            {
                LocalLibrary.ProcessSmmException(ex);
            }
            if (DeviceLibrary != null)
            {
                DeviceLibrary.ProcessSmmException(ex);
            }
        }

        internal static string GetDataStoreFilePath(string fileNamePrefix)
        {
            // Delegates to MediaLibrary with the prefix, for example LocalFileNamePrefix for the
            // local store.
            return Ellemex.MediaLibrary.MediaLibrary.GetCurrentDatabaseFilePath(fileNamePrefix);
        }
    }
}
