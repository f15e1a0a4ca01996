/*
 * Defines MediaLibraryException, the base exception for the library, and InvalidDatabaseException,
 * which derives from it. Callers can catch the database case alone or any library error through
 * the base type. Both are serializable and offer constructors for no arguments, a message, a
 * message with an inner exception, and a protected one that restores state from SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Ellemex.MediaLibrary
{
    [Serializable]
    public class MediaLibraryException : Exception
    {
        public MediaLibraryException()
        {
        }

        public MediaLibraryException(string message)
            : base(message)
        {
        }

        public MediaLibraryException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected MediaLibraryException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }

    [Serializable]
    public class InvalidDatabaseException : MediaLibraryException
    {
        public InvalidDatabaseException()
        {
        }

        public InvalidDatabaseException(string message)
            : base(message)
        {
        }

        public InvalidDatabaseException(string message, Exception inner)
            : base(message, inner)
        {
        }

        protected InvalidDatabaseException(
          SerializationInfo info,
          StreamingContext context)
            : base(info, context)
        {
        }
    }
}
