/*
 * Abstract scanning task that queues drive and path pairs through Add before it runs. Subclasses
 * such as UpdateFiles read the files list in InternalExecute to process each pair.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Windows.Threading;
using Ellemex.Library;
using Ellemex.MediaLibrary.Usb;
using Nfx.Foundation;

namespace Ellemex.MediaLibrary
{
    internal abstract class DirectUpdate : ScanningTask
    {
        protected List<FileParameter> files = new List<FileParameter>();

        protected DirectUpdate(FileScanner scanner, MediaLibrary mediaLibrary) : base(scanner, mediaLibrary)
        {
        }

        public void Add(Drive drive, string filePath)
        {
            files.Add(new FileParameter(drive, filePath));
        }

        /// <summary>
        /// Read-only pair of the drive and the full file path as queued.
        /// </summary>
        internal class FileParameter
        {
            public FileParameter(Drive drive, string filePath)
            {
                this.Drive = drive;
                this.FilePath = filePath;
            }

            public Drive Drive { get; private set; }

            public string FilePath { get; private set; }
        }
    }
}
