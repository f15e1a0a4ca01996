/*
 * Mutable set of inputs for SmmThumbnailTask; Create rejects a null Uri or ObjectId, and the
 * modification time and size go into the SMM thumbnail query.
 */
using System;
using Ellemex.Framework.MediaLibrary;
using Ellemex.Framework.SmmBasics;
using Ellemex.Framework.SmmContracts;

namespace Ellemex.MediaLibrary
{
    public class SmmThumbnailTaskParameters
    {
        public MediaObjectId ObjectId
        {
            get;
            set;
        }

        public DateTime FileModificationTime
        {
            get;
            set;
        }

        public Uri Uri
        {
            get;
            set;
        }

        public ThumbnailSize Size
        {
            get;
            set;
        }
    }
}
