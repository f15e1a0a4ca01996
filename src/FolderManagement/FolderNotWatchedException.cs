/*
 * Exception in the IndexedFolderException family. It has the same four constructors as its sibling
 * exceptions, including the protected one used when the exception is deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Ellemex.MediaLibrary.FolderManagement
{
    [Serializable]
    public class FolderNotWatchedException : IndexedFolderException
    {
        public FolderNotWatchedException()
        {
        }

        public FolderNotWatchedException(string message)
            : base(message)
        {
        }

        public FolderNotWatchedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        protected FolderNotWatchedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
