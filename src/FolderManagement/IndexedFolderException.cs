using System;
using System.Runtime.Serialization;

namespace Ellemex.MediaLibrary.FolderManagement
{
    /// <summary>
    /// The serialization constructor below lets this exception cross serialization boundaries.
    /// </summary>
    [Serializable]
    public class IndexedFolderException : Exception
    {
        public IndexedFolderException()
            : base()
        {
        }

        public IndexedFolderException(string message)
            : base(message)
        {
        }

        public IndexedFolderException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected IndexedFolderException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
