using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.IO;
using System.Diagnostics;
using System.Threading;
using Ellemex.Library;
using CoreData;
using System.Windows.Threading;
using System.Linq;
using System.Windows;
using System.Globalization;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Base for guards that record the item being processed in a recovery file and clear it on
    /// Dispose. An entry left after a crash marks that item on the next start.
    /// </summary>
    public class CrashProtection : IDisposable
    {
        /// <summary>
        /// One RecoveryInfo per uniqueName, shared by all guards. It is also the lock object, so
        /// guards for the same name run one at a time. A uniqueName should be used with only one of
        /// key or path, because the check reads the file back in that form.
        /// </summary>
        private static Dictionary<string, RecoveryInfo> recoveryFiles = new Dictionary<string, RecoveryInfo>();
        
        internal enum InfoType
        {
            Key, FilePath, Keep
        }

        /// <summary>
        /// Decides what Dispose clears. Keep clears nothing.
        /// </summary>
        InfoType infoType;
        RecoveryInfo recoveryInfo;

        /// <summary>
        /// Writes a unique key within the file path to the global MediaLibrary folder.
        /// On Dispose, the key is removed.
        /// Hold a lock on the recovery file of the media library.
        /// Write the key to a known spot in the file.
        /// </summary>
        /// <param name="key">The unique key for a file</param>
        protected CrashProtection(long key, string uniqueName)
        {
            infoType = InfoType.Key;
            recoveryInfo = GetRecoveryInfo(uniqueName);

            // The lock is held until Dispose, which must run on this same thread because
            // Monitor.Exit fails on any other.
            Monitor.Enter(recoveryInfo);

            WriteKey(key, recoveryInfo);
        }



        /// <summary>
        /// Write file path witin the file path to the global MediaLibrary folder.
        /// On Dispose, the path is removed.
        /// Hold a lock on the recovery file of the media library.
        /// Write the file path to a known spot in the file.
        /// </summary>
        /// <param name="path">The save or relink target</param>
        protected CrashProtection(string path, string uniqueName)
        {
            infoType = InfoType.FilePath;
            recoveryInfo = GetRecoveryInfo(uniqueName);

            Monitor.Enter(recoveryInfo);

            WritePath(path, recoveryInfo);
        }

        public void KeepCrashInfo()
        {
            // Dispose then leaves the entry in the file and does not exit the monitor. The entry
            // is still there on the next start.
            infoType = InfoType.Keep;
        }

        private static RecoveryInfo GetRecoveryInfo(string uniqueName)
        {
            lock (recoveryFiles)
            {
                RecoveryInfo recoveryInfo;
                if (recoveryFiles.TryGetValue(uniqueName, out recoveryInfo))
                {
                    return recoveryInfo;
                }

                recoveryInfo = new RecoveryInfo(uniqueName);
                recoveryFiles.Add(uniqueName, recoveryInfo);
                return recoveryInfo;
            }
        }

        public void Dispose()
        {
            // Perform the actual cleanup here.
            Dispose(true);

            // Tell the GC that the Finalize process no longer needs
            // to be run for this object.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (infoType == InfoType.Key)
                {
                    // The entry is cleared while the lock is still held, so the next guard never
                    // finds a stale entry.
                    WriteKey(0, recoveryInfo);

                    Monitor.Exit(recoveryInfo);
                }
                else if (infoType == InfoType.FilePath)
                {
                    WritePath("", recoveryInfo);

                    Monitor.Exit(recoveryInfo);
                }
            }
        }

        private static void WriteKey(long key, RecoveryInfo recoveryInfo)
        {
            try
            {
                BinaryWriter writer = recoveryInfo.Writer;

                // Every write goes to offset 0, so the file only ever holds the latest entry. For
                // example, key 42 is stored as 8 little-endian bytes, and 0 means clean.
                writer.Seek(0, SeekOrigin.Begin);
                writer.Write(key);
                // The entry must reach the file before the guarded work starts, or a crash would
                // leave nothing behind.
                writer.Flush();
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private static void WritePath(string path, RecoveryInfo recoveryInfo)
        {
            try
            {
                BinaryWriter writer = recoveryInfo.Writer;
                writer.Seek(0, SeekOrigin.Begin);
                // The string is length-prefixed, so "" is one zero byte. Bytes left over from a
                // longer earlier path are never read.
                writer.Write(path);
                writer.Flush();
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Remove the recovery entries on process end
        /// </summary>
        public static void CleanUp()
        {
            try
            {
                foreach (var file in recoveryFiles)
                {
                    file.Value.Dispose();
                }
            }
            catch (IOException)
            {
            }
            catch (ObjectDisposedException)
            {
            }
        }

        protected static void CheckAndRepairByFileKey(MediaLibrary mediaLibrary, string uniqueName)
        {
            long fileKey = 0;

            try
            {
                RecoveryInfo recoveryInfo = GetRecoveryInfo(uniqueName);

                // A missing or too-short file raises an IOException subclass, which is caught
                // below and treated as nothing to repair.
                using (BinaryReader reader = new BinaryReader(new FileStream(recoveryInfo.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    fileKey = reader.ReadInt64();
                }

                // If the fileKey is not equal zero, the process crashed on loading thumbnail
                if (fileKey != 0)
                {
                    // The entry is cleared before the repair, so a crash during the repair does
                    // not trigger it again.
                    WriteKey(0, recoveryInfo);

                    // Cannot access database on background thread --> invoke
                    mediaLibrary.Dispatcher.Invoke(new Action(() => 
                    {
                        File file = mediaLibrary.Entities.File.Where(f => f.PKFile == fileKey).FirstOrDefault();
                        if (file != null) 
                        {
                            file.ErrorState = 1;
                            file.ThumbnailState = ThumbnailState.ExtractionCrashed;
                            file.Save();
                            Trace.TraceInformation(String.Format(CultureInfo.InvariantCulture, "Cannot extract thumbnail. Force {0} to ErrorState.FileCorrupt", file.Uri.ToString()));
                        }
                    }));

                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure is traced and rethrown.
                Trace.Fail("Error: Exception in CheckByFileKeyAndRepair: {0}", ex.Message);
                throw;
            }
        }

        protected static void CheckAndRepairByFilePath(MediaLibrary mediaLibrary, string uniqueName)
        {
            string filePath = "";
            try
            {
                RecoveryInfo recoveryInfo = GetRecoveryInfo(uniqueName);

                using (BinaryReader reader = new BinaryReader(new FileStream(recoveryInfo.FilePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                {
                    filePath = reader.ReadString();
                }

                // If the file path is not empty, the process crashed on relink or save
                if (!String.IsNullOrEmpty(filePath))
                {
                    // The entry is cleared first, as with keys, and stays cleared even if the file
                    // has gone.
                    WritePath("", recoveryInfo);

                    FileInfo fileInfo = new FileInfo(filePath);
                    if (!fileInfo.Exists)
                    {
                        return;
                    }

                    // Workaround to secure the file name, so '.' are not deleted from the end by GetFileName check
                    string fileName = MediaLibrary.GetFileNamePart(fileInfo.Name);
                    string extension = MediaLibrary.GetExtensionPart(fileInfo.FullName);

                    string folderPath = Path.GetDirectoryName(fileInfo.FullName);

                    // Computed here, so only the database work runs inside Invoke.
                    var folderName = ShellHelper.GetLocalizedFolderName(folderPath);

                    // Cannot access database on background thread --> invoke
                    mediaLibrary.Dispatcher.Invoke(new Action(() =>
                    {

                        Drive drive = mediaLibrary.ForceDrive(MediaLibrary.GetDriveNamePart(fileInfo.FullName));

                        if (drive != null)
                        {
                            Folder folder = mediaLibrary.ForceFolder(drive, MediaLibrary.GetFolderNamePart(folderPath));
                            if (folder != null)
                            {
                                File file = File.CreateFile(0, folder.PKFolder, fileName, extension, fileInfo.Length,
                                    fileInfo.LastWriteTimeUtc, fileInfo.CreationTime, MediaKind.Unknown.ToString(), folderName, 
                                    MediaLibrary.GenerateGuid(), DateTime.Now);

                                file.ErrorState = 1;
                                file.ThumbnailState = ThumbnailState.ExtractionCrashed;

                                mediaLibrary.Entities.AddToFile(file);
                                file.Save();
                                Trace.TraceInformation(String.Format(CultureInfo.InvariantCulture, "Cannot extract metadata. Force {0} to ErrorState.FileCorrupt", file.Uri.ToString()));
                            }
                        }

                    }));
                }
            }
            catch (IOException)
            {
            }
            catch (Exception ex)
            {
                Trace.Fail("Error: Exception in CheckAndRepair(2): {0}", ex.Message);
                throw;
            }
        }

    }
}
