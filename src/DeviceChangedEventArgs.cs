namespace Ellemex.MediaLibrary
{
    using System;

    /// <summary>
    /// Describes a change in a device's presence.
    /// </summary>
    public class DeviceChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Indicates whether the device is dangling, which means it has
        /// been enumerated as present earlier, but cannot be found now.
        /// </summary>
        public bool IsOffline 
        { 
            get; 
            set; 
        }

        /// <summary>
        /// Device name to which the event relates.
        /// </summary>
        public String DeviceName 
        {
            get; 
            set; 
        }
    }
}
