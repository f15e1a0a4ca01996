namespace Ellemex.MediaLibrary
{
    using System;

    /// <summary>
    /// Asks handlers whether a device may be removed; a handler denies by setting IsDenied.
    /// </summary>
    public class QueryDeviceRemoveEventArgs : EventArgs
    {
        /// <summary>
        /// Device name to which the event relates.
        /// </summary>
        public String DeviceName
        {
            get;
            set;
        }

        /// <summary>
        /// Native handle of device which about to be removed.
        /// </summary>
        public IntPtr Handle
        {
            get;
            set;
        }

        /// <summary>
        /// A value indicating whether remove request is denied.
        /// </summary>
        public Boolean IsDenied
        {
            get;
            set;
        }
    }
}
