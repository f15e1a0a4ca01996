/*
 * Finds library files that are smaller than a size threshold for their media kind and that have
 * neither an import hash nor edit steps, then deletes them from the entity context in batches on
 * the library's dispatcher. InternalExecute fills in the thresholds and gets the lazily compiled
 * query. It then queues ExecuteInChunks, which deletes up to 2000 files, saves, and queues itself
 * again with the same enumerator until the results run out or a stop is requested.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows.Threading;
using Microsoft.WindowsAPICodePack.Shell;

namespace Ellemex.MediaLibrary
{
    internal class RemoveSmallFiles : ScanningTask
    {
        /// <summary>
        /// Carries the three thresholds into the compiled query; a file matches when it is strictly
        /// smaller than the threshold for its kind.
        /// </summary>
        public class SmallFilesQueryParameter
        {
            [SuppressMessage(
                "Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields",
                Justification = "Used by compiled query.")]
            public long MinImageSize;

            [SuppressMessage(
                "Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields",
                Justification = "Used by compiled query.")]
            public long MinMusicSize;

            [SuppressMessage(
                "Microsoft.Performance", "CA1823:AvoidUnusedPrivateFields",
                Justification = "Used by compiled query.")]
            public long MinVideoSize;
        }


        /// <summary>
        /// Compiled once by CompiledSmallFilesQuery and then shared by every instance of this task.
        /// </summary>
        private static Func<Entities, SmallFilesQueryParameter, IQueryable<File>> compiledSmallFilesQuery;


        public RemoveSmallFiles(FileScanner scanner, MediaLibrary mediaLibrary)
            : base(scanner, mediaLibrary)
        {

        }

        protected static Func<Entities, SmallFilesQueryParameter, IQueryable<File>> CompiledSmallFilesQuery
        {
            get
            {
                // Only the first access compiles the query, and the media kind strings are
                // captured from locals at that point.
                if (compiledSmallFilesQuery == null)
                {
                    string picture = MediaLibrary.MediaKindPictureString;
                    string music = MediaLibrary.MediaKindMusicString;
                    string video = MediaLibrary.MediaKindVideoString;

                    // A file matches only if its kind's size test holds and it has no import hash
                    // and zero edit steps; files of any other kind never match.
                    compiledSmallFilesQuery =
                     CompiledQuery.Compile(
                        (Entities entities, SmallFilesQueryParameter parameter) =>
                            entities.File.Where(
                                file =>
                                ((file.MediaKindString == picture && file.FileSize < parameter.MinImageSize)
                                || (file.MediaKindString == music && file.FileSize < parameter.MinMusicSize)
                                || (file.MediaKindString == video && file.FileSize < parameter.MinVideoSize)) &&
                                (string.IsNullOrEmpty(file.HashValueAtImport) && file.EditSteps == 0)
                                )
                            );
                }
                return compiledSmallFilesQuery;
            }
        }

        protected override void InternalExecute()
        {
            SmallFilesQueryParameter queryParameter = new SmallFilesQueryParameter();
            // When SkipSmallFiles is off, each threshold is 1, so only zero-byte files match: a
            // 0-byte picture is removed, but a 1-byte picture is kept.
            queryParameter.MinImageSize = Settings.SkipSmallFiles ? FileScannerSettings.ImageSizeThreshold : 1;
            queryParameter.MinMusicSize = Settings.SkipSmallFiles ? FileScannerSettings.MusicSizeThreshold : 1;
            queryParameter.MinVideoSize = Settings.SkipSmallFiles ? FileScannerSettings.VideoSizeThreshold : 1;
            // This only builds the query; the database is read later, when the dispatcher callback
            // enumerates it.
            IQueryable<File> smallFilesQuery = CompiledSmallFilesQuery(this.MediaLibrary.Entities, queryParameter);

            // need to marshal query to main thread because datacontext is bound to this thread, not the thread pool thread
            this.MediaLibrary.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
                ExecuteInChunks(smallFilesQuery.GetEnumerator())
            ));
        }

        /// <summary>
        /// Handles one batch from an enumerator that stays open across dispatcher callbacks, then
        /// queues itself at SystemIdle priority so other dispatcher work can run between batches.
        /// </summary>
        private void ExecuteInChunks(IEnumerator<File> enumerator)
        {
            try
            {
                int count = 0;
                // count++ compares the value before incrementing it, so the counts 0 to 1999 pass,
                // which allows at most 2000 files per batch.
                while (count++ < 2000)
                {
                    // Returning here still runs the finally block's save, but it skips the
                    // re-queue, so processing ends.
                    if (StopScanningRequested || !enumerator.MoveNext())
                    {
                        enumerator.Dispose();
                        return;
                    }
                    var file = enumerator.Current;
                    if (file.EntityState != EntityState.Detached)
                    {
                        this.MediaLibrary.Entities.DeleteObject(file);
                    }
                    else
                    {
                        Trace.TraceError("cannot delete detached entity");
                    }
                    // Set even for detached entities, so the in-memory object reads as removed.
                    file.IsDeleted = true;
                }
            }
            finally
            {
                // Saves after every batch, including the final one and one that ends with an
                // exception.
                if (this.MediaLibrary != null)
                    this.MediaLibrary.Save();
            }

            // request application dispatcher to call us again
            this.MediaLibrary.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, new Action(()=> 
                // process the next batch of items
                ExecuteInChunks(enumerator)));
        }

    }
}
