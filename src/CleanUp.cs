/*
 * Deletes files under the thumbnail folder and the history root whose path-derived guid no longer
 * matches any File row in the library database. InternalExecute reads every File.Guid through a
 * lazily compiled query on the library's dispatcher and collects them into a set. Inside that same
 * dispatcher call, it walks both folder trees recursively with RemoveOrphanedFiles. A stop request
 * ends the walk at the next file and unwinds the recursion through the true return value.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using Ellemex.Framework.Foundation;
using Ellemex.Library;
using Ellemex.MediaLibrary.Usb;
using System.Diagnostics.Contracts;

namespace Ellemex.MediaLibrary
{
    internal class CleanUp : ScanningTask
    {
        public CleanUp(MediaLibrary mediaLibrary) : base(null, mediaLibrary)
        {
        }

        /// <summary>
        /// Compiles the guid projection on first use and caches it in the static field, so every
        /// later CleanUp reuses it.
        /// </summary>
        protected static Func<Entities, IQueryable<string>> CompiledCleanUpQuery
        {
            get
            {
                if (CleanUp.compiledCleanUpQuery == null)
                {
                    CleanUp.compiledCleanUpQuery = CompiledQuery.Compile<Entities, IQueryable<string>>((Entities entities) => from file in entities.File
                                                                                                                              select file.Guid);
                }
                return CleanUp.compiledCleanUpQuery;
            }
        }

        protected override void InternalExecute()
        {
            // Filled before either folder is scanned; a guid missing from this set marks a file as
            // orphaned.
            HashSet<string> guidLookUp = new HashSet<string>();
            base.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, new Action(delegate()
            {
                IQueryable<string> guids = CleanUp.CompiledCleanUpQuery(base.MediaLibrary.Entities);
                foreach (string guid in guids)
                {
                    guidLookUp.Add(guid);
                }
                this.RemoveOrphanedFiles(base.MediaLibrary.ThumbnailFolder, guidLookUp);
                this.RemoveOrphanedFiles(base.MediaLibrary.HistoryRootFolder, guidLookUp);
            }));
        }

        /// <summary>
        /// Returns true only when a stop was requested, so each recursive caller returns at once. A
        /// missing folder or a completed walk returns false.
        /// </summary>
        private bool RemoveOrphanedFiles(string folderPath, ICollection<string> guidLookUp)
        {
            DirectoryInfo folderInfo = new DirectoryInfo(folderPath);

            if (!folderInfo.Exists)
            {
                return false;
            }

            foreach (FileInfo file in folderInfo.GetFiles())
            {
                if (base.StopScanningRequested)
                {
                    return true;
                }
                string guid = MediaLibrary.GetGuidFromPath(file.FullName);
                // A file whose path yields no guid is kept, so only guid-named files can be
                // removed.
                bool hasOrphan = guid != null && !guidLookUp.Contains(guid);
                if (hasOrphan)
                {
                    try
                    {
                        file.Delete();
                    }
                    catch (Exception excp)
                    {
                        // I/O-related failures, such as a locked file, leave that file in place
                        // and the walk continues; other exceptions propagate.
                        if (!excp.IsIORelatedException())
                            throw;
                    }
                }
            }

            foreach (DirectoryInfo subFolder in folderInfo.GetDirectories())
            {
                if (RemoveOrphanedFiles(subFolder.FullName, guidLookUp))
                {
                    return true;
                }
            }
            return false;
        }

        private static Func<Entities, IQueryable<string>> compiledCleanUpQuery;
    }
}
