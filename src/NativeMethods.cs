namespace Ellemex.MediaLibrary
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Defines any method with dll import
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// Returns a value the identifies the desktop window. The desktop window covers the entire screen. The desktop window is the area on top of which other windows are painted.
        /// </summary>
        /// <returns>
        /// The handle of the desktop window.
        /// </returns>
        [DllImport("user32.dll", SetLastError = false)]
        internal static extern IntPtr GetDesktopWindow();
    }
}
