/*
 * Builds, per ThumbnailExtraction instance, the compiled query that finds files waiting for
 * asynchronous thumbnail extraction and wraps each one in a new ExtractionTask.
 */
using System;
using System.Data.Entity.Core.Objects;
using System.Linq;

namespace Ellemex.MediaLibrary
{
    internal partial class ThumbnailExtraction
    {
        /// <summary>
        /// The files waiting for their thumbnail (ThumbnailState.ExtractAsynchronously), compiled on first use.
        /// </summary>
        private Func<Entities, IQueryable<ExtractionTask>> CompiledScanThumbnailQuery
        {
            get
            {
                if (this.compiledScanThumbnailQuery == null)
                {
                    // Compiled once and kept in the field, so later calls reuse the translated
                    // query; the enum is cast to int to match ThumbnailStateInternal in the
                    // comparison.
                    this.compiledScanThumbnailQuery = CompiledQuery.Compile<Entities, IQueryable<ExtractionTask>>(
                        entities => entities.File
                            .Where(item => item.ThumbnailStateInternal == (int)ThumbnailState.ExtractAsynchronously)
                            .Select(item => new ExtractionTask { File = item }));
                }
                return this.compiledScanThumbnailQuery;
            }
        }
    }
}
