/*
 * Extracts thumbnails for files marked ExtractAsynchronously and writes the resulting states back
 * to the database in batches. Tasks are loaded through a query on the library's dispatcher, which
 * also copies each file's Uri and Guid. The extraction loop runs on the calling thread: it waits
 * for the scanner's file-I/O handle or a stop before each file and wraps each extraction in a
 * crash-protection scope keyed by the file's primary key.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity.Core.Objects;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading;
using System.Windows.Threading;
using Ellemex.Library;
using Ellemex.MediaLibrary.Usb;

namespace Ellemex.MediaLibrary
{
    internal partial class ThumbnailExtraction : ScanningTask
    {
        public ThumbnailExtraction(FileScanner scanner, MediaLibrary mediaLibrary) : base(scanner, mediaLibrary)
        {
        }

        protected override void InternalExecute()
        {
            // A file key left in the recovery file by an extraction that crashed the last process.
            if (Interlocked.Exchange(ref crashesChecked, 1) == 0)
            {
                // Interlocked.Exchange sets the static flag to 1 and returns the old value, so
                // only the first ThumbnailExtraction to run in the process performs the repair.
                ThumbnailCrashProtection.CheckAndRepair(base.MediaLibrary);
            }

            Dispatcher currentDispatcher = Dispatcher.CurrentDispatcher;
            base.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, new Action(delegate()
            {
                IQueryable<ExtractionTask> extractionTasks = this.CompiledScanThumbnailQuery(base.MediaLibrary.Entities);
                foreach (var task in extractionTasks)
                {
                    extractionList.Add(task);
                    task.Uri = task.File.Uri;
                    task.Guid = task.File.Guid;
                }
            }));

            List<ExtractionTask> batch = new List<ExtractionTask>();
            foreach (var task in extractionList)
            {
                if (task.File.ThumbnailState != ThumbnailState.ExtractAsynchronously)
                {
                    continue;
                }

                // Blocks until the scanner's serialization handle or the stop handle is signalled.
                // The stop flag is rechecked right after, because either handle can end the wait.
                WaitHandle.WaitAny(new WaitHandle[]{Scanner.SerializeFileIO, StopScanning});
                if (base.StopScanningRequested)
                {
                    return;
                }

                using (new ThumbnailCrashProtection(task.File.PKFile))
                {
                    // The new state is kept on the task and only copied onto the File inside
                    // SaveThumbnailState, on the dispatcher.
                    task.ThumbnailState = task.File.UpdateThumbnail(task.Uri);
                }
                batch.Add(task);

                // Flushes once the batch holds 43 tasks: tasks 1 to 43 are saved together and task
                // 44 starts a new batch. The call after the loop saves the remainder, which may be
                // empty.
                if (batch.Count > 42)
                {
                    SaveThumbnailState(batch);
                    batch = new List<ExtractionTask>();
                }
            }

            SaveThumbnailState(batch);
        }

        #region private
        [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses", Justification="created from query")]
        internal class ExtractionTask
        {
            public File File { get; set; }
            public Uri Uri { get; set; }
            public string Guid { get; set; }
            public ThumbnailState ThumbnailState { get; set; }
        }

        /// <summary>
        /// Runs on the dispatcher: copies each state onto its File, saves once, then reports each
        /// file. A stop request partway through returns before Save and before any report.
        /// </summary>
        private void SaveThumbnailState(IEnumerable<ExtractionTask> batch)
        {
            base.MediaLibrary.Dispatcher.TryInvoke(DispatcherPriority.SystemIdle, new Action(delegate()
            {
                foreach (ExtractionTask task in batch)
                {
                    if (base.StopScanningRequested)
                    {
                        return;
                    }
                    task.File.ThumbnailState = task.ThumbnailState;
                }
                base.MediaLibrary.Save();
                foreach (ExtractionTask task in batch)
                {
                    base.MediaLibrary.ReportChanges(task.File);
                }
            }));
        }

        private static int crashesChecked;

        private readonly List<ExtractionTask> extractionList = new List<ExtractionTask>();

        private Func<Entities, IQueryable<ExtractionTask>> compiledScanThumbnailQuery = null;

        #endregion
    }
}
