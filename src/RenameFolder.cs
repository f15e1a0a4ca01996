/*
 * Brings stored folder, folder configuration and file records in line with a folder renamed on
 * disk. The base receives the old path as filePath, and the new path is kept in folderPathNew. The
 * scanner is adjusted at once on the calling thread. Entity edits are queued on the MediaLibrary
 * dispatcher at SystemIdle priority: old name prefixes are swapped for new ones, matching event
 * names are replaced, changes are saved, and an event change is reported only when some event name
 * changed.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using System.Windows.Threading;
using Ellemex.Library;

namespace Ellemex.MediaLibrary
{
    internal class RenameFolder : SingleFileUpdate
    {
        #region folderPathNew

        private string folderPathNew;

        #endregion

        #region CompiledFolderConfigurationsQuery - private Func<Entities, string, Drive, IQueryable<FolderConfiguration>>

        /// <summary>
        /// Compiled lazily on first access and shared by all instances. It matches configurations
        /// on the given drive whose FolderName starts with the given name, so subfolders of the
        /// renamed folder are included.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<FolderConfiguration>> compiledFolderConfigurationsQuery;
        private static Func<Entities, string, Drive, IQueryable<FolderConfiguration>> CompiledFolderConfigurationsQuery
        {
            get
            {
                if (compiledFolderConfigurationsQuery == null)
                compiledFolderConfigurationsQuery = CompiledQuery.Compile((Entities entities, string folderName, Drive drive) =>
                                                                          from folderConfiguration in entities.FolderConfiguration
                                                                          where folderConfiguration.FKDrive == drive.PKDrive &&
                                                                                folderConfiguration.FolderName.StartsWith(folderName)
                                                                          select folderConfiguration);
                return compiledFolderConfigurationsQuery;
            }
        }

        #endregion

        #region CompiledMediaLibraryFilesQuery - private Func<Entities, string, Drive, IQueryable<File>>

        /// <summary>
        /// Compiled lazily and shared. It joins each file to its folder through FKFolder, keeps
        /// files whose folder lies on the given drive with a name starting with the given name, and
        /// projects each pair back to just the file.
        /// </summary>
        private static Func<Entities, string, Drive, IQueryable<File>> compiledMediaLibraryFilesQuery;
        private static Func<Entities, string, Drive, IQueryable<File>> CompiledMediaLibraryFilesQuery
        {
            get
            {
                if (compiledMediaLibraryFilesQuery == null)
                    compiledMediaLibraryFilesQuery =
                        CompiledQuery.Compile((Entities entities, string folderName, Drive drive) =>
                                              (from file in entities.File
                                               from folder in entities.Folder
                                               where file.FKFolder == folder.PKFolder
                                               where folder.FKDrive == drive.PKDrive && folder.FolderName.StartsWith(folderName)
                                               select new {file, folder}).Select(fileAndFolder => fileAndFolder.file));

                return compiledMediaLibraryFilesQuery;
            }
        }

        #endregion

        /// <summary>
        /// oldPath goes to the base as filePath, and newPath is stored separately for
        /// InternalExecute.
        /// </summary>
        public RenameFolder(string oldPath, Drive drive, string newPath, FileScanner scanner, MediaLibrary medialibrary)
            : base(drive, oldPath, scanner, medialibrary)
        {
            folderPathNew = newPath;
        }

        protected override void InternalExecute()
        {
            string folderNameNew = MediaLibrary.GetFolderNamePart(folderPathNew);
            string folderNameOld = MediaLibrary.GetFolderNamePart(filePath);
            // This runs before the dispatched work is queued, so the scanner adjustment does not
            // wait for the idle-priority entity updates.
            Scanner.AdjustRenamedFolder(drive, filePath, folderPathNew);
            MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle,
                                           new Action(() =>
                                           {
                                               // Each matched name keeps everything after the old
                                               // name's length and gets the new name in front. For
                                               // example, old "A", new "BB" and stored "A\x" give
                                               // "BB\x". This relies on every returned name being
                                               // at least as long as the old name, because
                                               // Substring throws otherwise.
                                               int folderNameOldLength = folderNameOld.Length;
                                               IQueryable<Folder> folders = ScanningTask.CompiledFolderQuery.Invoke(MediaLibrary.Entities, folderNameOld, drive);
                                               foreach (Folder folder in folders)
                                               {
                                                   folder.FolderName = folderNameNew + folder.FolderName.Substring(folderNameOldLength);
                                               }

                                               // Configurations get the same prefix swap, using the
                                               // old name length computed above.
                                               IQueryable<FolderConfiguration> folderConfigurations =
                                                   CompiledFolderConfigurationsQuery.Invoke(MediaLibrary.Entities, folderNameOld, drive);
                                               foreach (FolderConfiguration folderConfiguration in folderConfigurations)
                                               {
                                                   folderConfiguration.FolderName = folderNameNew + folderConfiguration.FolderName.Substring(folderNameOldLength);
                                               }

                                               // Event names are compared against the shell's
                                               // localized labels of the full old and new paths,
                                               // not against the raw folder names.
                                               string oldMediaLibraryFolderLabel = ShellHelper.GetLocalizedFolderName(filePath);
                                               string newMediaLibraryFolderLabel = ShellHelper.GetLocalizedFolderName(folderPathNew);
                                               IQueryable<File> files = CompiledMediaLibraryFilesQuery.Invoke(MediaLibrary.Entities, folderNameOld, drive);
                                               // Records whether any event name was replaced, so
                                               // the change report below is sent only when needed.
                                               bool eventChanged = false;
                                               foreach (File file in files)
                                               {
                                                   //only replace if eventName was the same as old folder name
                                                   if (file.EventName == oldMediaLibraryFolderLabel)
                                                   {
                                                       file.EventName = newMediaLibraryFolderLabel;
                                                       eventChanged = true;
                                                   }
                                               }

                                               // Called once, after all three sets of entity edits
                                               // have been made.
                                               MediaLibrary.Save();
                                               if (eventChanged)
                                               {
                                                   // The reported label is derived from folderNameOld,
                                                   // the name part, rather than from the full old path
                                                   // used in the comparison above.
                                                   MediaLibrary.ReportEventChanged(ShellHelper.GetLocalizedFolderName(folderNameOld));
                                               }

                                           }));
        }
    }
}
