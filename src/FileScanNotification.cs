namespace Ellemex.MediaLibrary
{
    using System;

    /// <summary>
    /// Provides FileScanned event arguments
    /// </summary>
    public class MediaLibraryFileScanEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MediaLibraryFileScanEventArgs"/> class.
        /// </summary>
        /// <param name="filePath">Path of the file</param>
        /// <param name="action">Action taken on file</param>
        public MediaLibraryFileScanEventArgs(string filePath, MediaLibraryFileScanAction action)
        {
            this.FilePath = filePath;
            this.Action = action;
        }

        /// <summary>
        /// Gets the file path.
        /// </summary>
        public string FilePath { get; private set; }

        /// <summary>
        /// Gets the action to be performed.
        /// </summary>
        public MediaLibraryFileScanAction Action { get; private set; }

        /// <summary>
        /// Gets or sets value indicating whether or not to ignore this file.
        /// </summary>
        public bool IgnoreThis { get; set; }

        /// <summary>
        /// Gets or sets value indicating to stop scanning.
        /// </summary>
        public bool StopScan { get; set; }
    }

    /// <summary>
    /// Base for scanners that raise one FileScanned event per file.
    /// </summary>
    public class FileScanNotification
    {
        public event EventHandler<MediaLibraryFileScanEventArgs> FileScanned;
        
        /// <summary>
        /// Handlers share one args instance. After this returns, the caller reads IgnoreThis and
        /// StopScan from it, so the flags hold whatever the last handler left. With no listeners,
        /// both stay false.
        /// </summary>
        protected void FileScannedNotification(MediaLibraryFileScanEventArgs args)
        {
            if (this.FileScanned != null)
            {
                this.FileScanned(this, args);
            }
        }
    }
}
