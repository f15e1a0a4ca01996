/*
 * Background task that fetches a thumbnail for a local file from SMM. Create checks the parameters
 * and returns a task only for file URIs. ProcessChunk asks ThumbnailExtractor for the stream at
 * the requested size, turns it into an image source and stores it in Thumbnail.
 */
#region Using Directives

using System;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;
using Ellemex.MediaLibrary;
using System.Windows.Media;


#endregion

namespace Ellemex.MediaLibrary
{
    /// <summary>
    /// Task that fetches a thumbnail of a local file from SMM.
    /// </summary>
    public class SmmThumbnailTask : Ellemex.Framework.SmmBasics.Task
    {
        private readonly SmmThumbnailTaskParameters taskParameters;

        /// <summary>
        /// Creates the specified task parameters.
        /// </summary>
        /// <param name="taskParameters">The task parameters.</param>
        /// <returns></returns>
        /// <exception cref="System.ArgumentNullException">taskParameters</exception>
        /// <exception cref="System.ArgumentException">Uri cannot be null;taskParameters</exception>
        public static SmmThumbnailTask Create(SmmThumbnailTaskParameters taskParameters)
        {
            if (taskParameters == null)
            {
                throw new ArgumentNullException("taskParameters");
            }

            if (taskParameters.Uri == null)
            {
                throw new ArgumentException("Uri cannot be null", "taskParameters");
            }

            if (taskParameters.ObjectId == null)
            {
                throw new ArgumentException("ObjectId cannot be null", "taskParameters");
            }

            // Non-file URIs give null rather than an exception, so callers must check the result
            // before scheduling it.
            if (taskParameters.Uri.IsFile)
            {
                return new SmmThumbnailTask(taskParameters);
            }

            return null;
        }

        private SmmThumbnailTask(SmmThumbnailTaskParameters taskParameters)
            : base(TaskPriority.BelowNormal)
        {
            this.taskParameters = taskParameters;
        }

        public ImageSource Thumbnail
        {
            get;
            private set;
        }

        public ThumbnailSize Size
        {
            // Reads straight through to the stored parameters object, so changing its Size after
            // Create changes which size is fetched.
            get{ return taskParameters.Size;}
        }

        protected override bool ProcessChunk()
        {
            // A null stream means SMM had no thumbnail or the call failed and was logged;
            // Thumbnail then stays null.
            using (var stream = GetThumbnaiStream(taskParameters.Size))
            {
                if (stream == null)
                {
                    return false;
                }
                this.Thumbnail = ImageProvider.CreateThumbnailImageSource(stream);
            }

            // Returns false whether or not a thumbnail was found; success shows only through
            // Thumbnail being set.
            return false;
        }

        private System.IO.Stream GetThumbnaiStream(ThumbnailSize size)
        {
            return ThumbnailExtractor.GetThumbnailStreamFromSmm(
                taskParameters.ObjectId,
                size,
                taskParameters.FileModificationTime,
                taskParameters.Uri.GetThumbnailExtractionMode());
        }

    }
}
