namespace Ellemex.MediaLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Ellemex.Library.Extensions;

    /// <summary>
    /// Reports volumes that appear or disappear. While anyone listens, the mounted volumes are
    /// compared with the ones seen before every few seconds.
    /// </summary>
    public static class DeviceChangeMonitor
    {
        private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(2);
        private static readonly object SyncRoot = new object();
        private static EventHandler<DeviceChangedEventArgs> deviceChanged;
        private static Timer timer;
        private static HashSet<string> knownDrives;

        /// <summary>
        /// Occurs when a volume appears or disappears. The device name is the volume's mount
        /// point without a trailing separator, as drive names are kept. Raised on a pool thread.
        /// </summary>
        public static event EventHandler<DeviceChangedEventArgs> DeviceChanged
        {
            add
            {
                lock (SyncRoot)
                {
                    // The first handler starts the polling.
                    if (deviceChanged == null)
                    {
                        knownDrives = GetMountedDrives();
                        timer = new Timer(Poll, null, PollInterval, Timeout.InfiniteTimeSpan);
                    }

                    deviceChanged += value;
                }
            }

            remove
            {
                lock (SyncRoot)
                {
                    deviceChanged -= value;

                    // The last handler stops it.
                    if (deviceChanged == null && timer != null)
                    {
                        timer.Dispose();
                        timer = null;
                    }
                }
            }
        }

        private static HashSet<string> GetMountedDrives()
        {
            return new HashSet<string>(DriveInfo.GetDrives()
                .Where(drive => drive.IsReady)
                .Select(drive => drive.Name.RemoveTrailingDirectorySeparator()));
        }

        private static void Poll(object state)
        {
            var current = GetMountedDrives();
            EventHandler<DeviceChangedEventArgs> handler;
            List<DeviceChangedEventArgs> changes;

            lock (SyncRoot)
            {
                if (timer == null)
                {
                    return;
                }

                changes = knownDrives.Except(current).Select(name => new DeviceChangedEventArgs { DeviceName = name, IsOffline = true })
                    .Concat(current.Except(knownDrives).Select(name => new DeviceChangedEventArgs { DeviceName = name, IsOffline = false }))
                    .ToList();
                knownDrives = current;
                handler = deviceChanged;

                // One shot at a time, so a slow poll never overlaps the next.
                timer.Change(PollInterval, Timeout.InfiniteTimeSpan);
            }

            foreach (var change in changes)
            {
                handler?.Invoke(null, change);
            }
        }
    }
}
