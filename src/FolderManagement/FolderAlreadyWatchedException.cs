/*
 * Exception in the IndexedFolderException family. It offers the usual constructors: none, a
 * message, a message with an inner exception, and a protected one that rebuilds the exception from
 * serialized data.
 */
using System;
using System.Runtime.Serialization;

namespace Ellemex.MediaLibrary.FolderManagement
{
    [Serializable]
    public class FolderAlreadyWatchedException : IndexedFolderException
    {
        public FolderAlreadyWatchedException()
        {
        }

        public FolderAlreadyWatchedException(string message)
            : base(message)
        {
        }

        public FolderAlreadyWatchedException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Needed so that a serialized instance can be restored through the base class.
        /// </summary>
        protected FolderAlreadyWatchedException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
