/*
 * Event data carrying one Drive, set only by the constructor and read-only to handlers.
 */
namespace Ellemex.MediaLibrary
{
    using System;

    public class MediaLibraryDeviceChangedEventArgs : EventArgs
    {
        public MediaLibraryDeviceChangedEventArgs(Drive drive)
        {
            this.Drive = drive;
        }

        public Drive Drive { get; private set; }
    }
}
