using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using Ellemex.Framework.Foundation;
using Ellemex.Library;
using Ellemex.MediaLibrary.Usb;

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Merges bursts of watcher events per path and raises them about half a second after the last
    /// event, once files can be opened.
    /// </summary>
    public class SummarizingFileWatcher
    {
        public event EventHandler<FileUpdateEventArgs> FileChanged;

        #region summarizing events
        private Dictionary<string, SummarizedFileSystemEventArgs> allEvents = new Dictionary<string, SummarizedFileSystemEventArgs>();
        private List<FileUpdateEventArgs> sequenceDependentEvents = new List<FileUpdateEventArgs>();
        private DispatcherTimer timer;
        private readonly TimeSpan DelayInterval = TimeSpan.FromSeconds(0.5);
        #endregion

        private readonly Dictionary<string, CombinedWatcher> watchedFolders = new Dictionary<string, CombinedWatcher>();

        public SummarizingFileWatcher()
        {
            // Background priority on the creating thread's dispatcher keeps the ticks on that
            // thread.
            timer = new DispatcherTimer(DispatcherPriority.Background);
            timer.Interval = DelayInterval;
            timer.Tick += timer_Event;
        }

        public void AddFolder(string path)
        {
            // Keys always end in a separator, so "C:\a" and "C:\a\" are one entry and prefix
            // matching stays consistent.
            path = path.WithTrailingDirectorySeparator();
            if (this.watchedFolders.ContainsKey(path))
            {
                return;
            }
            try
            {
                if (Directory.Exists(path))
                {
                    CombinedWatcher newWatcher = new CombinedWatcher(path, OnChanged, OnChanged);
                    this.watchedFolders.Add(path, newWatcher);
                }
                else
                {
                    // A missing folder is only logged; callers get no error.
                    Trace.TraceWarning("Folder [" + (path ?? "(null)") + "] does not exist, cannot watch");
                }
            }
            catch (Exception excp)
            {
                Trace.TraceError("Exception adding folder[" + (path ?? "(null)") + "] to SummarizingFileWatcher: " + excp);
                // Only I/O-related failures are swallowed; others propagate to the caller.
                if (!excp.IsIORelatedException())
                    throw;
            }
        }

        public bool RemoveFolder(string path)
        {
            path = path.WithTrailingDirectorySeparator();
            CombinedWatcher watcher;
            if (this.watchedFolders.TryGetValue(path, out watcher))
            {
                watcher.Stop();
                this.watchedFolders.Remove(path);
                return true;
            }
            return false;
        }
        
        public bool IsWithinWatchedFolder(string path)
        {
            foreach (var watched in this.watchedFolders)
            {
                if (FileOperations.IsPathInSubtree(path, watched.Key))
                    return true;
            }
            return false;
        }

        public void RenameFolder(string oldPath, string newPath)
        {
            string oldPathWithSlash = oldPath.WithTrailingDirectorySeparator();
            if (!this.watchedFolders.ContainsKey(oldPathWithSlash))
            {
                return;
            }
            // Nothing happens unless the old path is watched; the new one is added only if it
            // exists.
            this.RemoveFolder(oldPathWithSlash);
            this.AddFolder(newPath);
        }

        private void OnChanged(object source, FileSystemEventArgs e)
        {
            //
            // ignore write operations for unsupported extensions
            // Files with unsupported extensions may have been renamed though ==> enqueue this request.
            if (e.ChangeType == WatcherChangeTypes.Changed &&
                !FileExtensions.IsSupported(Path.GetExtension(e.Name)))
                return;

            // check for hidden or system attributes as well as any parent paths having attributes Hidden or System
            // except for hidden or system Drive or Folders themselves, being deleted
            if (e.ChangeType != WatcherChangeTypes.Deleted)
            {
                // Deleted items have no attributes left to read, so they bypass this check.
                if (IsBlockedDueToAttributes(e.FullPath))
                    return;
            }
         
            SummarizedFileSystemEventArgs prevSummarized;
            string prevFullPath;
            FileUpdateEventArgs updateEvents;

            lock (allEvents)
            {
                // Is there already an existing event with the same target Path?
                prevFullPath = TryGetValue(e, out prevSummarized);

                // The first event for a path opens a new summary keyed by its full path.
                if (String.IsNullOrEmpty(prevFullPath))
                {
                    // No current summarized action, so do nothing to prior/subsequent events
                    allEvents[e.FullPath] = new SummarizedFileSystemEventArgs(e);
                }
                else if (!prevSummarized.TryCoalesce(e))
                {
                    // This action can't be summarized; prevSummarized has enough information to raise event for it
                    allEvents.Remove(prevFullPath);
                    // When an event cannot merge, the earlier summary is raised first as its own
                    // batch so the order of the two is kept.
                    updateEvents = new FileUpdateEventArgs();
                    updateEvents.Add(prevSummarized.EventArgs);
                    sequenceDependentEvents.Add(updateEvents);
                    // and process this event
                    allEvents[e.FullPath] = new SummarizedFileSystemEventArgs(e);
                }
            }
         
            // always start (or re-start) timer
            this.timer.Start();
        }

        /// <summary>
        /// tries to get the value for the FileSystemEventArgs.FullPath from allEvents dictionary.
        /// For FileSystemEventArgs.RenamedEventArgs, the OldFullPath is checked first. If found, 
        /// the key is OldFullPath, otherwise the FullPath is checked.
        /// 
        /// It would be fine to just add an event for the NewFullPath. However, we need to retrieve 
        /// the previous FileUpdateEventArgs in case we already have an event for the File's OldFullPath.
        /// </summary>
        /// <param name="e"></param>
        /// <param name="summarizedEvent"></param>
        /// <returns> returns the full Path the returned event belongs to</returns>
        private string TryGetValue(FileSystemEventArgs e, out SummarizedFileSystemEventArgs summarizedEvent)
        {
            RenamedEventArgs renamed = e as RenamedEventArgs;
            if (renamed != null)
            {
                //
                // try OldFullPath, since it is not available in allEvents 
                // for NewFullPath
                //
                bool foundIt = allEvents.TryGetValue(renamed.OldFullPath, out summarizedEvent);
                // A rename chained onto an earlier event is found under its old path, so both
                // merge into one summary.
                if (foundIt)
                    return renamed.OldFullPath;
            }

            if (allEvents.TryGetValue(e.FullPath, out summarizedEvent))
                return e.FullPath;
         
            return null;
        }

        private void timer_Event(object sender, EventArgs e)
        {
            // bail out if there aren't any subscribers
            if (this.FileChanged == null)
            {
                // Without subscribers the queued events stay and the timer keeps ticking until
                // someone subscribes.
                return;
            }
          
            // copy events into List to avoid holding lock too long
            List<KeyValuePair<string,SummarizedFileSystemEventArgs>> copyList = 
                new List<KeyValuePair<string, SummarizedFileSystemEventArgs>>();
            ICollection<FileUpdateEventArgs> sequenceDependentEvents = null;

            lock (allEvents)
            {
                // The list is swapped for a new one so this tick raises the old one outside the
                // lock. An empty list stays shared, so this tick walks an empty copy of it.
                sequenceDependentEvents = this.sequenceDependentEvents;
                if (sequenceDependentEvents.Count > 0)
                {
                    this.sequenceDependentEvents = new List<FileUpdateEventArgs>();
                }
                else
                {
                    sequenceDependentEvents = new List<FileUpdateEventArgs>();
                }
                foreach (var evt in allEvents)
                {
                    copyList.Add(evt);
                }
            }
            List<string> completedEvents = new List<string>();

            FileUpdateEventArgs updateEvents = new FileUpdateEventArgs();
            //
            // for each pair in the copied list, verify that weren't more events since the copy, 
            // raise event if ready for processing, delete if file has disappeared altogether
            //
            foreach (var pair in copyList)
            {
                FileSystemEventArgs args = pair.Value.EventArgs;

                // Entries still locked by a writer stay queued and are retried next tick.
                if (IsReadyForProcessing(args))
                {
                    // add it to the updateEvents to be raised below
                    updateEvents.Add(args);

                    // log it to be removed from all events below
                    completedEvents.Add(pair.Key);
                }
                else if (!System.IO.File.Exists(args.FullPath))
                {
                    // file has disappeared altogether so
                    // just remove it from all events
                    // Otherwise it would be there for eternity
                    completedEvents.Add(pair.Key);
                }
            }

            lock (allEvents)
            {
                // remove raised events from allEvents
                foreach (string fullPath in completedEvents)
                {
                    allEvents.Remove(fullPath);
                }
                // if all events have been processed 
                if (allEvents.Count + this.sequenceDependentEvents.Count == 0)
                {
                    //
                    // stop the timer until new events arrive
                    //
                    this.timer.Stop();
                }
            }

            // raise the previously found sequence dependent events
            foreach (var evt in sequenceDependentEvents)
            {
                // Sequence-dependent batches are raised before this tick's batch, so their older
                // actions come first.
                this.FileChanged(this, evt);
            }
            // raise "external" FileChanged event
            this.FileChanged(this, updateEvents);
        }

        private bool IsBlockedDueToAttributes(string path)
        {
            try
            {
                // A hidden or system item, or any hidden or system ancestor below the root, blocks
                // the event.
                if (IsHiddenOrSystem(path))
                {
                    return true;
                }
            
                var directory = new DirectoryInfo(path);
                //
                // if it is the root then there is no additional attribute to check
                //
                if (directory.FullName == directory.Root.FullName)
                {
                    return false;
                }

                return IsBlockedDueToAttributes(Path.GetDirectoryName(path));
            }
            catch (Exception excp)
            {
                // An unreadable path is not blocked, so the event still goes through.
                if (excp.IsIORelatedException())
                    return false;
                throw;
            }
        }

        private static bool IsHiddenOrSystem(string path)
        {
            try
            {
                DirectoryInfo directoryInfo;
                if (Directory.Exists(path))
                {
                    directoryInfo = new DirectoryInfo(path);
                    //
                    // never treat a root as hidden or system
                    //
                    if (directoryInfo.FullName == directoryInfo.Root.FullName)
                    {
                        // Drive roots usually carry hidden and system attributes, which must not
                        // block the whole drive.
                        return false;
                    }
                    return (directoryInfo.Attributes.IsFlagSet(FileAttributes.Hidden) ||
                            directoryInfo.Attributes.IsFlagSet(FileAttributes.System));
                }

                if (System.IO.File.Exists(path))
                {
                    var fileInfo = new FileInfo(path);
                    return fileInfo.Attributes.IsFlagSet(FileAttributes.Hidden) ||
                           fileInfo.Attributes.IsFlagSet(FileAttributes.System);
                }
                return false;
            }
            catch (Exception excp)
            {
                if (excp.IsIORelatedException())
                    return false;
                throw;
            }
        }

        //
        // open files with Read access only temporarily in case of Changed or Created events
        //
        private static bool IsReadyForProcessing(FileSystemEventArgs e)
        {
            // Deleted and renamed events need no open check and are always ready.
            if (e.ChangeType == WatcherChangeTypes.Deleted || // no access to file left, update DB
                e.ChangeType == WatcherChangeTypes.Renamed)
            {
                return true;
            }

            try
            {
                //
                // always return true for directories
                //
                if (Directory.Exists(e.FullPath))
                {
                    return true;
                }
                // Opening for read with read sharing fails while a writer still holds the file,
                // which marks it not ready.
                using (FileStream file = new FileStream(e.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                }
            }
            catch (Exception error)
            {
                if (error.IsIORelatedException())
                {
                    // Any I/O failure means the file is busy, so the event waits for the next
                    // tick.
                    return false;
                }
                Trace.TraceError(string.Format(CultureInfo.InvariantCulture, "IsReadyForProcessing() caught {0}", error));
                throw;
            }
            return true;
        }
    }
}
