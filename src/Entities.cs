/*
 * Routes every save of the Entities context through Save(), which retries failed writes and then
 * reports the saved changes to the attached MediaLibrary. Save raises saveChangesAccessCounter,
 * marks deleted EntityBase entries, and takes a snapshot of added, modified and deleted File,
 * Folder, Drive and PlaylistFile entities. It then calls the base SaveChanges in a loop that drops
 * conflicting entries or waits out a locked SQLite database. After the loop it hands the snapshot
 * to the ReportChanges overloads. The hiding SaveChanges overloads and the SavingChanges handler
 * registered in OnContextCreated make sure no save bypasses this counter.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using Ellemex.Library;

namespace Ellemex.MediaLibrary
{
    public partial class Entities
    {
        #region Fields

        /// <summary>
        /// Above zero only while Save is running; Interlocked keeps the count correct across
        /// threads and nested calls, and the SavingChanges handler checks it.
        /// </summary>
        private int saveChangesAccessCounter;

        #endregion

        #region Properties

        /// <summary>
        /// Must be set before Save, CheckAccess or VerifyAccess is called, since all of them
        /// dereference it without a null check.
        /// </summary>
        public MediaLibrary MediaLibrary { get; set; }

        #endregion

        #region Methods

        /// <summary>
        /// Order matters: deleted entries are flagged first, then the change sets are captured,
        /// then saving is retried, and reporting happens only after the loop.
        /// </summary>
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
        public void Save()
        {
            // The finally block lowers the counter on every exit: normal completion, the early
            // return when nothing changed, or a rethrown exception.
            try
            {
                // This counter detects if SaveChanges() is called outside of Save().
                Interlocked.Increment(ref saveChangesAccessCounter);

                // Im Fall von gelöschten Dateien können diese Dateien nachträglich keine Beziehung zum Ordner oder zur Datenbank mehr faeststellen
                // Daher müssen vor dem Speichern die abhängigen Entities gelöscht werden, auch wenn diese noch nicht persistent sind.
                foreach (ObjectStateEntry entry in this.ObjectStateManager.GetObjectStateEntries(EntityState.Deleted))
                {
                    // Deleted entries that are not EntityBase instances, such as relationship
                    // entries, are skipped.
                    EntityBase entityBase = entry.Entity as EntityBase;
                    if (entityBase != null)
                    {
                        // Entfernt die von den zu löschenden Dateien noch referenzierten Entities aus den ungespeicherten Daten.
                        // Markiert das zu löschende File-Entity selbst als gelöscht.
                        // The IsDeleted setter removes the dependents of a tracked entity, so they are
                        // walked once; a second walk would read them from the store again.
                        entityBase.IsDeleted = true; // Damit kann im Benachrichtigungstext zwischen gelöschten und neu hinzugefügten Einträgen unterschieden werden.
                    }
                }

                // To determine if there are any unsaved changes, ObjectStateManager object state entries are enumerated.
                IEnumerable<ObjectStateEntry> stateEntries = this.ObjectStateManager.GetObjectStateEntries(EntityState.Deleted | EntityState.Modified | EntityState.Added);

                // In case of no changes, nothing is saved or reported.
                if (!stateEntries.Any())
                {
                    // Returning here still runs the finally block, so the counter stays balanced
                    // and no listener is notified.
                    return;
                }

                // The changed entities are grouped by change type.
                var addedFileEntries = new HashSet<File>(stateEntries.Where(stateEntry => stateEntry.State == EntityState.Added).Select(stateEntry => stateEntry.Entity).OfType<File>());
                // The sets are filled before saving because, after a successful base SaveChanges
                // accepts the changes, these entries no longer report Added, Modified or Deleted.
                var modifiedFileEntries = new HashSet<File>(stateEntries.Where(stateEntry => stateEntry.State == EntityState.Modified).Select(stateEntry => stateEntry.Entity).OfType<File>());
                var deletedFileEntries = new HashSet<File>(stateEntries.Where(stateEntry => stateEntry.State == EntityState.Deleted).Select(stateEntry => stateEntry.Entity).OfType<File>());
                var modifiedFolderEntries = new HashSet<Folder>(stateEntries.Where(stateEntry => stateEntry.State == EntityState.Modified).Select(stateEntry => stateEntry.Entity).OfType<Folder>());
                var modifiedDriveEntries = new HashSet<Drive>(stateEntries.Where(stateEntry => stateEntry.State == EntityState.Modified).Select(stateEntry => stateEntry.Entity).OfType<Drive>());
                // The exception handlers below remove entities from these sets or add to them, so
                // the reports describe what was actually written.
                var deletedPlaylistFileEntries = new HashSet<PlaylistFile>(stateEntries.Where(stateEntry => stateEntry.State == EntityState.Deleted).Select(stateEntry => stateEntry.Entity).OfType<PlaylistFile>());

                // Database updates can fail because of automated scanning for new medias.
                // Until we get a multiple-versions solution for this problem, we use this workaround.
                var timeOfLastTry = DateTime.Now;
                // When true, the try counter is not decremented; it is set on the first SQLite
                // Busy error and cleared by any other handled exception.
                bool fullResolveMode = false;
                // The retry budget equals the number of pending entries; for example, 3 pending
                // entries allow up to 3 attempts outside busy mode.
                int numOfSaveTries = stateEntries.Count();
                // The loop ends on a successful save, on a rethrow, or when the budget reaches
                // zero outside busy mode; in every non-throwing case the reports below are sent.
                while (fullResolveMode || numOfSaveTries > 0)
                {
                    if (!fullResolveMode)
                        --numOfSaveTries;

                    try
                    {
                        // This calls the ObjectContext implementation directly, because this class
                        // hides SaveChanges with a throwing version.
                        base.SaveChanges();
                        break;
                    }
                    catch (OptimisticConcurrencyException exc)
                    {
                        fullResolveMode = false;
                        // With no state entry attached, nothing can be dropped, so retrying could
                        // not change the outcome.
                        if (exc.StateEntries.Count == 0)
                        {
                            Trace.TraceError("Optimistic concurrency issue cannot be resolved.");
                            throw;
                        }
                        // Only the first conflicting entry is dropped per attempt; any remaining
                        // conflicts surface on later iterations.
                        var stateEntry = exc.StateEntries[0];
                        var addedFile  = stateEntry.Entity as File;
                        var modifiedFolder = stateEntry.Entity as Folder;
                        var modifiedDrive = stateEntry.Entity as Drive;
                        // The state is read before RemoveFromContext so the switch sees the state
                        // the entry had when the save failed.
                        var entityState = stateEntry.State;

                        EntityBase.RemoveFromContext(stateEntry);

                        switch (entityState)
                        {
                            case EntityState.Added:
                                if (addedFile != null)
                                {
                                    addedFileEntries.Remove(addedFile);
                                }
                                break;

                            case EntityState.Modified:
                                // Despite its name, addedFile holds any File entity here,
                                // including a modified one.
                                if (addedFile != null)
                                {
                                    modifiedFileEntries.Remove(addedFile);
                                }
                                if (modifiedFolder != null)
                                {
                                    modifiedFolderEntries.Remove(modifiedFolder);
                                }
                                if (modifiedDrive != null)
                                {
                                    modifiedDriveEntries.Remove(modifiedDrive);
                                }
                                break;
                        }
                    }
                    catch (UpdateException exc)
                    {
                        fullResolveMode = false;
                        // Fehler im Verlauf des Einfügevorgangs:
                        // Eine der gerade zu speichernden Dateien ist schon in der Datenbank vorhanden. Diese Datei muss ein PrimaryKey- oder UniqueKey-Duplikat sein.
                        if (exc.StateEntries.Count == 0)
                        {
                            Trace.Fail("Update issue cannot be resolved.");
                            throw;
                        }
                        var stateEntry = exc.StateEntries[0];
                        // Only insert failures are resolved by dropping the entry; failed updates
                        // or deletes are rethrown.
                        if (stateEntry.State != EntityState.Added)
                        {
                            Trace.Fail("Update issue cannot be resolved.");
                            throw;
                        }
                        // This logs a failure without throwing, and the handler continues by
                        // dropping the duplicate.
                        Trace.Fail("Duplicate entry in data base.");

                        // Im Ausnahmefall das File aus der State-Liste entfernen.
                        File file = null;
                        try
                        {
                            // Reading the entity is guarded; an InvalidOperationException leaves
                            // file null, so the file bookkeeping below is skipped.
                            file = stateEntry.Entity as File;
                        }
                        catch (InvalidOperationException)
                        {
                            // Ignore Exception
                        }
                        EntityState entityState = stateEntry.State;

                        EntityBase.RemoveFromContext(stateEntry);

                        if (file != null)
                        {
                            bool removed = false;
                            switch (entityState)
                            {
                                case EntityState.Added:
                                    addedFileEntries.Remove(file);
                                    removed = true;
                                    break;

                                case EntityState.Modified:
                                    modifiedFileEntries.Remove(file);
                                    removed = true;
                                    break;
                            }

                            if (removed)
                            {
                                // A dropped file is flagged IsDeleted and moved to the deleted
                                // set, so listeners see it as deleted instead of added.
                                file.IsDeleted = true;
                                deletedFileEntries.Add(file);
                            }
                        }

                        PlaylistFile playlistFile = null;
                        try
                        {
                            // This uses the same guarded read as for the file, so a
                            // non-PlaylistFile entry or a throwing read leaves playlistFile null.
                            playlistFile = stateEntry.Entity as PlaylistFile;
                        }
                        catch (InvalidOperationException)
                        {
                            // Ignore Exception
                        }
                        if (playlistFile != null)
                        {
                            switch (entityState)
                            {
                                case EntityState.Deleted:
                                    deletedPlaylistFileEntries.Add(playlistFile);
                                    break;
                            }
                        }

                        try
                        {
                            // Write log entry.
                            Trace.TraceInformation("Database update failed: {0}", exc.Message);
                            Trace.TraceInformation("Exception callstack: {0}", exc.ToString());
                            // When the entry was not a File, or its Folder or Drive is null, this
                            // line throws a NullReferenceException, which the catch below only
                            // logs.
                            Trace.TraceInformation("Exception operation: File {0} {1}{2}{3}{4}",
                                entityState,
                                file.Folder.Drive.DriveName,
                                file.Folder.FolderName,
                                file.FileName,
                                file.Extension);
                        }
                        catch (NullReferenceException loggingException)
                        {
                            Trace.TraceInformation("Exception logging failed: {0}", loggingException.Message);
                        }
                    }
                    catch (System.Data.SQLite.SQLiteException exc)
                    {
                        // Busy means SQLite found the database locked, for example by a concurrent
                        // scan; this is the only SQLite code that is retried.
                        if (exc.ResultCode == System.Data.SQLite.SQLiteErrorCode.Busy)
                        {
                            // Database locked: retry, blocking up to 3 minutes.
                            if (!fullResolveMode)
                            {
                                // The first Busy error sets a deadline three minutes ahead and
                                // retries immediately without using up the try budget.
                                timeOfLastTry = DateTime.Now.AddMinutes(3);
                                fullResolveMode = true;
                            }
                            else
                            {
                                if (timeOfLastTry > DateTime.Now)
                                {
                                    // Later Busy errors retry every 100 ms until the deadline
                                    // passes, which allows roughly 1800 further attempts.
                                    Thread.Sleep(100);
                                }
                                else
                                {
                                    Trace.Fail(exc.Message);
                                    throw;
                                }
                            }
                        }
                        else
                        {
                            // Special case: Check for 'disk full' - otherwise crash...
                            DiskFullHandler.HandleIfDiskFullException(exc);
                            Trace.Fail(exc.Message);
                            throw;
                        }
                    }
                    // Sonstige Exceptions (z.B. fehlendes Laufwerk) werden hier nicht weiter behandelt.
                }

                // This timestamp is stored once per save and passed to the file report, so
                // listeners and LastUpdate share the same value.
                MediaLibrary.LastUpdate = DateTime.Now;

                // Report the detected changes.
                ReportChanges(addedFileEntries, modifiedFileEntries, deletedFileEntries, MediaLibrary.LastUpdate);
                ReportChanges(modifiedFolderEntries, modifiedDriveEntries);
                ReportChanges(deletedPlaylistFileEntries);
            }
            finally
            {
                Interlocked.Decrement(ref saveChangesAccessCounter);
            }
        }

        /// <summary>
        /// Listeners are notified only when at least one playlist entry was deleted.
        /// </summary>
        private void ReportChanges(IEnumerable<PlaylistFile> deletedPlaylistFiles)
        {
            if (deletedPlaylistFiles.Any())
            {
                MediaLibrary.ReportPlaylistFilesChanged(deletedPlaylistFiles);
            }
        }

        /// <summary>
        /// Folders and drives are reported separately, and each only when its set is not empty.
        /// </summary>
        private void ReportChanges(IEnumerable<Folder> modifiedFolders, IEnumerable<Drive> modifiedDrives)
        {
            if (modifiedFolders.Any())
            {
                MediaLibrary.ReportFolderChanges(modifiedFolders);
            }
            if (modifiedDrives.Any())
            {
                MediaLibrary.ReportDriveChanges(modifiedDrives);
            }
        }

        /// <summary>
        /// A single call covers all three file sets, made only if at least one of them has entries.
        /// </summary>
        private void ReportChanges(IEnumerable<File> newFiles, IEnumerable<File> modifiedFiles, IEnumerable<File> deletedFiles, DateTime timeStamp)
        {
            if (newFiles.Any() || modifiedFiles.Any() || deletedFiles.Any())
            {
                MediaLibrary.ReportFilesChanged(newFiles, modifiedFiles, deletedFiles, timeStamp);
            }
        }

        /// <summary>
        /// Because this uses new rather than override, a call made through an ObjectContext
        /// reference still reaches the base method; the SavingChanges assertion catches that case.
        /// </summary>
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "We need to override the base member.")]
        public new int SaveChanges()
        {
            // Use Save() instead of SaveChanges()
            throw new NotImplementedException("You must call Save(), not SaveChanges()!");
        }

        /// <summary>
        /// This has the same hiding behaviour as the parameterless overload.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "acceptChangesDuringSave", Justification = "We need to override the base member.")]
        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "We need to override the base member.")]
        public new int SaveChanges(bool acceptChangesDuringSave)
        {
            // Use Save() instead of SaveChanges()
            throw new NotImplementedException("You must call Save(), not SaveChanges()!");
        }

        /// <summary>
        /// This delegates the thread-access check to the owning MediaLibrary.
        /// </summary>
        public bool CheckAccess()
        {
            return MediaLibrary.CheckAccess();
        }

        /// <summary>
        /// Calls to this method are removed from builds that do not define DEBUG, so the access
        /// check runs only in debug builds.
        /// </summary>
        [Conditional("DEBUG")]
        public void VerifyAccess()
        {
            MediaLibrary.VerifyAccess();
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Runs from every constructor; the handler fires on each base SaveChanges and asserts that
        /// the counter is raised, which is true only inside Save.
        /// </summary>
        partial void OnContextCreated()
        {
            //register for SavingChanges method
            this.SavingChanges += (sender, e) => Trace.Assert(saveChangesAccessCounter > 0, "Don't call SaveChanges() directly! Use Save() instead.");
        }

        #endregion
    }
}
