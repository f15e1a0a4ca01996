/*
 * Collapses a run of raw FileSystemWatcher events into one summarized event, then sorts the
 * summarized events into lists of paths to update, delete and rename.
 * SummarizedFileSystemEventArgs starts from one event. TryCoalesce is offered each later event and
 * looks up the pair of kept and incoming change types in a transition table. On a match it
 * rewrites the kept event and increments Count; otherwise it returns false and leaves the summary
 * unchanged. FileUpdateEventArgs.Add then files each kept event under Update, Delete or Rename.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Windows;
using System.Diagnostics;

namespace Ellemex.MediaLibrary
{
    // Coalesces event arguments
    internal class SummarizedFileSystemEventArgs: EventArgs
    {
		/// <summary>
		/// Keys are anonymous objects, which compare by value, so the key built in TryCoalesce
		/// finds its entry; x is the kept change type and y the incoming one. Empty actions keep
		/// the existing event, so Created then Changed stays Created. Created then Deleted yields
		/// the flag Created|Deleted, which Add ignores. Created then Renamed becomes Created at the
		/// new path.
		/// </summary>
		readonly Dictionary<object, Action<SummarizedFileSystemEventArgs, FileSystemEventArgs>> transitions = new Dictionary<object, Action<SummarizedFileSystemEventArgs, FileSystemEventArgs>>
			{
				{ new{x = WatcherChangeTypes.Created, y = WatcherChangeTypes.Changed}, (self, x) => {} },
				{ new{x = WatcherChangeTypes.Changed, y = WatcherChangeTypes.Changed}, (self, x) => {} },
				{ new{x = WatcherChangeTypes.Created, y = WatcherChangeTypes.Deleted}, (self, x) => self.EventArgs = new FileSystemEventArgs(WatcherChangeTypes.Created | WatcherChangeTypes.Deleted
                    , Path.GetDirectoryName(x.FullPath), Path.GetFileName(x.FullPath)) },
				{ new{x = WatcherChangeTypes.Changed, y = WatcherChangeTypes.Deleted}, (self, x) => self.EventArgs = x },
				{ new{x = WatcherChangeTypes.Created, y = WatcherChangeTypes.Renamed}, (self, x) => self.EventArgs = new FileSystemEventArgs(WatcherChangeTypes.Created
                    , Path.GetDirectoryName(x.FullPath), Path.GetFileName(x.FullPath)) },
				{ new{x = WatcherChangeTypes.Changed, y = WatcherChangeTypes.Renamed}, (self, x) => self.EventArgs = x },
				{ new{x = WatcherChangeTypes.Renamed, y = WatcherChangeTypes.Deleted}, (self, x) => {
                    // Renamed then Deleted is reported as a deletion at the name the entry had
                    // before the rename; for example, a.txt renamed to b.txt and then deleted
                    // becomes Deleted a.txt.
                    var re = self.EventArgs as RenamedEventArgs;
                    if (re != null)
                        self.EventArgs = new FileSystemEventArgs(WatcherChangeTypes.Deleted, Path.GetDirectoryName(re.OldFullPath), Path.GetFileName(re.OldFullPath));
                    else
                        Trace.TraceError("Error in file watcher event processing");
                } },
				{ new{x = WatcherChangeTypes.Deleted, y = WatcherChangeTypes.Renamed}, (self, x) =>
                    {
                        var rex = x as RenamedEventArgs;
                        if (rex != null)
                        {
                            // Deleted then renamed onto the same path becomes Changed at that
                            // path. With a different path the Deleted event is kept, yet the pair
                            // still counts as coalesced.
                            if (self.EventArgs.FullPath == x.FullPath)
                            {
                                // before renaming
                                self.EventArgs = new FileSystemEventArgs(WatcherChangeTypes.Changed, Path.GetDirectoryName(x.FullPath), Path.GetFileName(x.FullPath));
                            }
                        } 
                        else
                            Trace.TraceError("Error in file watcher event processing");
			        } }
			}
		;
	
        public SummarizedFileSystemEventArgs(FileSystemEventArgs e)
        {
            EventArgs = e;
            Count = 1;
        }

        public bool TryCoalesce(FileSystemEventArgs e)
        {
			Action<SummarizedFileSystemEventArgs, FileSystemEventArgs> transition;
			// Matching uses the two change types only, never the paths.
			if (transitions.TryGetValue(new { x = EventArgs.ChangeType, y = e.ChangeType }, out transition))
			{
				transition(this, e);
				// Count includes the first event, so Created followed by one Changed gives 2.
				++Count;
				return true;
			}
            return false;
        }

        public FileSystemEventArgs EventArgs
        {
            get;
            private set;
        }

        public int Count
        {
            get;
            private set;
        }

        /// <summary>
        /// For example, this gives "Renamed - a.txt=&gt;b.txt (2)" for a rename and "Changed -
        /// a.txt (1)" otherwise.
        /// </summary>
        public override string ToString()
        {
            if (EventArgs.ChangeType == WatcherChangeTypes.Renamed)
                return String.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} - {1}=>{2} ({3})", EventArgs.ChangeType, ((RenamedEventArgs)EventArgs).OldName, EventArgs.Name, Count);
            else
                return String.Format(
                    System.Globalization.CultureInfo.InvariantCulture,
                    "{0} - {1} ({2})", EventArgs.ChangeType, EventArgs.Name, Count);
        }
    }

    public class FileUpdateEventArgs: EventArgs
    {
        private List<string> update = new List<string>();
        private List<string> delete = new List<string>();
        private List<RenameParameter> rename = new List<RenameParameter>();

        public IEnumerable<string> Update
        {
            get
            {
                return update;
            }
        }

        public IEnumerable<string> Delete
        {
            get
            {
                return delete;
            }
        }

        public IEnumerable<RenameParameter> Rename
        {
            get
            {
                return rename;
            }
        }

        /// <summary>
        /// Change types not listed in the switch add nothing, and neither does a Renamed event that
        /// is not a RenamedEventArgs.
        /// </summary>
        public void Add(FileSystemEventArgs e)
        {
            switch (e.ChangeType)
            {
                case WatcherChangeTypes.Created:
                case WatcherChangeTypes.Changed:
                    update.Add(e.FullPath);
                    break;
                case WatcherChangeTypes.Deleted:
                    delete.Add(e.FullPath);
                    break;
                case WatcherChangeTypes.Renamed:
                    {
                        var ex = e as RenamedEventArgs;
                        if (ex != null)
                            rename.Add(new RenameParameter(ex.OldFullPath, ex.FullPath));
                    } break;
                case WatcherChangeTypes.Created | WatcherChangeTypes.Deleted:
                    // ignore
                    break;
            }
        }
    }

    /// <summary>
    /// Holds the full paths of both ends of a rename, taken from OldFullPath and FullPath.
    /// </summary>
    public class RenameParameter
    {
        public RenameParameter(string oldName, string newName)
        {
            OldName = oldName;
            NewName = newName;
        }

        public string OldName
        {
            get;
            private set;
        }

        public string NewName
        {
            get;
            private set;
        }
    }
}
