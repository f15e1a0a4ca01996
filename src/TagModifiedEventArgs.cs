/*
 * Event data carrying the tag that was modified; Tag starts null.
 */
using System;

namespace Ellemex.MediaLibrary
{
    public class TagModifiedEventArgs : EventArgs
    {
        public Tag Tag { get; set; }

        public TagModifiedEventArgs()
        {
        }
    }
}
