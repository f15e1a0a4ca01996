/*
 * Owns one recovery log file per name in the library folder, opening a binary writer on first use
 * and, on dispose, closing it and deleting the file.
 */
using System;
using System.IO;

using Ellemex.Library;

namespace Ellemex.MediaLibrary
{
    sealed internal class RecoveryInfo : IDisposable
    {
        private BinaryWriter writer;

        public RecoveryInfo(string name)
        {
            // The file name joins the required scheme version and the name, so a name "X" yields
            // MediaHub.<version>.X.log.
            this.FilePath = Path.Combine(MediaLibrary.LibraryFolder, String.Format(@"MediaHub.{0}.{1}.log", MediaLibrary.RequiredDataStoreSchemeVersion, name));
        }

        public string FilePath { get; private set; }

        public BinaryWriter Writer
        {
            get
            {
                if (writer == null)
                {
                    // OpenOrCreate keeps any existing content rather than truncating it, and
                    // FileShare.Read still lets others read the file.
                    writer = new BinaryWriter(new FileStream(FilePath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read));
                }
                return writer;
            }
        }

        public void Dispose()
        {
            try
            {
                if (writer != null)
                {
                    lock (this)
                    {
                        writer.Close();
                    }
                    writer = null;
                }

                // The file is deleted even when no writer was ever opened, and IOException is
                // swallowed so Dispose does not throw.
                FileOperations.Delete(this.FilePath);
            }
            catch (IOException)
            {
            }
        }
    }
}
