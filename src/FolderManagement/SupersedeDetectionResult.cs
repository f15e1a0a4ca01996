using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;

namespace Ellemex.MediaLibrary.FolderManagement
{
    /// <summary>
    /// Represents the result of supersede detection operation. It contains the following folder types:
    /// <see cref="NewFolders"/>, <see cref="RemovedFolders"/> and <see cref="SupersededFolders"/>.
    /// </summary>
    public class SupersedeDetectionResult
    {
        /// <summary>
        /// Gets the new folders.
        /// </summary>
        /// <value>The new folders.</value>
        public ICollection<IndexedFolder> NewFolders { get; private set; }

        /// <summary>
        ///  Gets the removed folders.
        /// </summary>
        /// <value>The removed folders.</value>
        public ICollection<IndexedFolder> RemovedFolders { get; private set; }

        /// <summary>
        /// Gets the superseded folders.
        /// </summary>
        /// <value>The superseded folders.</value>
        public ICollection<IndexedFolder> SupersededFolders { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="SupersedeDetectionResult"/> class.
        /// </summary>
        public SupersedeDetectionResult()
            : this(new Collection<IndexedFolder>(), new Collection<IndexedFolder>(), new Collection<IndexedFolder>())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SupersedeDetectionResult"/> class.
        /// </summary>
        /// <param name="removedFolders">The removed folders.</param>
        /// <param name="newFolders">The new folders.</param>
        /// <param name="supersededFolders">The superseded folders.</param>
        public SupersedeDetectionResult(IEnumerable<IndexedFolder> removedFolders, IEnumerable<IndexedFolder> newFolders, IEnumerable<IndexedFolder> supersededFolders)
        {
            // Copies each sequence into a new List, so later changes to the caller's collections
            // do not affect this result; passing a null sequence throws ArgumentNullException.
            this.NewFolders = new List<IndexedFolder>(newFolders);
            this.RemovedFolders = new List<IndexedFolder>(removedFolders);
            // The three collections stay mutable and are exposed as-is, so callers may add to them
            // after construction and HasChanges reflects that.
            this.SupersededFolders = new List<IndexedFolder>(supersededFolders);
        }

        /// <summary>
        /// Gets a value indicating whether this instance has changes.
        /// </summary>
        /// <value>
        ///     <c>true</c> if this instance has changes; otherwise, <c>false</c>.
        /// </value>
        public bool HasChanges
        {
            get 
            {
                // Short-circuits on the first non-empty collection; the result is false only when
                // all three collections are empty, as with the parameterless constructor.
                return this.NewFolders.Any() || this.RemovedFolders.Any() || this.SupersededFolders.Any();
            }
        }
    }
}
