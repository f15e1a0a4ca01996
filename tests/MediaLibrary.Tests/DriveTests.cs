/*
 * Tests how drive rows are kept across library sessions. Without the offline-browsing feature, a
 * reopened library marks its stored drive disconnected. With the feature, the library checks the
 * present drives, sets IsDriveStateUpdated and marks the drive connected again. Each step opens a
 * library through TestHost, works inside adapter.Invoke on the library thread, closes it and
 * reopens it with Reopen, so the stored state is read back. The other tests feed device-change
 * notifications straight into the library and compare stored volume descriptors through
 * Drive.BestMatch.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;

    public class DriveTests
    {
        /// <summary>
        /// The default features plus OfflineBrowsing, passed to Open or Reopen to turn the drive
        /// check on.
        /// </summary>
        private const LibraryFeatures OfflineBrowsing = TestHost.DefaultFeatures | LibraryFeatures.OfflineBrowsing;

        [Fact]
        public void WithoutOfflineBrowsingDrivesGoOfflineAndWithItThePresentDriveComesBack()
        {
            var adapter = TestHost.Open();
            // Configuring one new folder creates the single drive row that the later Single()
            // calls depend on.
            adapter.Invoke(library => library.CreateFolderConfiguration(TestHost.NewFolder()));
            adapter.Close();

            adapter = TestHost.Reopen(adapter);
            Assert.False(adapter.Invoke(library => library.Entities.Drive.Single().IsConnected));
            adapter.Close();

            adapter = TestHost.Reopen(adapter, OfflineBrowsing);
            // Waiting comes first because IsConnected can only be trusted once the drive check has
            // run.
            Assert.True(DriveStateIsUpdated(adapter));
            Assert.True(adapter.Invoke(library => library.Entities.Drive.Single().IsConnected));
            adapter.Close();

            // Only absent drives, more of them than present ones: the state is reported once each
            // present drive is checked, though none of them matches.
            adapter = TestHost.Open();
            adapter.Invoke(library =>
            {
                // One more absent row than DriveInfo lists: with 3 mounted drives, rows /absent0
                // to /absent3 are added.
                foreach (var i in Enumerable.Range(0, DriveInfo.GetDrives().Length + 1))
                {
                    var absent = Drive.CreateDrive(0, "/absent" + i, false, false);
                    // Every absent row gets this same stored descriptor string instead of one read
                    // from a volume.
                    absent.VolumeId = "<none/>";
                    library.Entities.AddToDrive(absent);
                }

                // Saved before Close so that Reopen finds the rows in the store.
                library.Save();
            });
            adapter.Close();
            adapter = TestHost.Reopen(adapter, OfflineBrowsing);
            Assert.True(DriveStateIsUpdated(adapter));
            adapter.Close();
        }

        /// <summary>
        /// Polls the flag on the library thread every 50 ms for up to 20 s, then returns one last
        /// read, so the result is false only if the flag is still unset after the deadline.
        /// </summary>
        private static bool DriveStateIsUpdated(TestAdapter adapter)
        {
            var deadline = DateTime.Now.AddSeconds(20);
            while (!adapter.Invoke(library => library.IsDriveStateUpdated) && DateTime.Now < deadline)
            {
                Thread.Sleep(50);
            }

            return adapter.Invoke(library => library.IsDriveStateUpdated);
        }

        [Fact]
        public void DriveReportedOfflineThenOnlineIsMarkedSoAndReportedBothTimesAndAnUnmountedNameChangesNothing()
        {
            // Opened with the feature, because device-change handling is tested here.
            var adapter = TestHost.Open(OfflineBrowsing);
            adapter.Invoke(library => library.CreateFolderConfiguration(TestHost.NewFolder()));
            // The drive created for the new folder; its name is passed back as the device name.
            var driveName = adapter.Invoke(library => library.Entities.Drive.Single().DriveName);
            var reported = new List<bool>();
            // Each DeviceChanged releases once and each Wait takes one, so the two waits pair with
            // two reports.
            var changed = new SemaphoreSlim(0);
            adapter.DeviceChanged += (sender, e) =>
            {
                reported.Add(e.Drive.IsConnected);
                changed.Release();
            };

            // A name that is not mounted gives no volume, so no drive is renamed to it or reported.
            Assert.Null(VolumeDescriptor.FromDriveName("/no/such/volume"));
            adapter.Invoke(library => library.OnDeviceWatcherDeviceChanged("/no/such/volume", false));
            // Passing true for the mounted drive leads to an offline report, after which
            // FindConnectedDrive returns null; passing false below brings it back.
            adapter.Invoke(library => library.OnDeviceWatcherDeviceChanged(driveName, true));
            Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
            Assert.Null(adapter.Invoke(library => library.FindConnectedDrive(driveName)));

            adapter.Invoke(library => library.OnDeviceWatcherDeviceChanged(driveName, false));
            Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
            Assert.NotNull(adapter.Invoke(library => library.FindConnectedDrive(driveName)));
            // Had the unmounted name also been reported, three entries would be listed and this
            // comparison would fail.
            Assert.Equal(new[] { false, true }, reported);
            adapter.Close();
        }

        [Fact]
        public void StoredVolumeDescriptorRoundTripsAndMatchesItsVolumeOnly()
        {
            var adapter = TestHost.Open();
            adapter.Invoke(library => library.CreateFolderConfiguration(TestHost.NewFolder()));
            var result = adapter.Invoke(library =>
            {
                var drive = library.Entities.Drive.Single();
                var stored = VolumeDescriptor.Deserialize(drive.VolumeId);
                var other = Drive.CreateDrive(0, "other", false, false);
                // Same descriptor text with only the volume id replaced, so the two rows differ in
                // nothing else.
                other.VolumeId = drive.VolumeId.Replace(stored.VolumeId, "another volume");
                // The live descriptor picks the real drive even though the other row is listed
                // first.
                var match = Drive.BestMatch(new[] { other, drive }, VolumeDescriptor.FromDriveName(drive.DriveName));
                // Gathered into a tuple and asserted after Close. Item4 shows that BestMatch
                // returns null when no candidate has the stored volume.
                return Tuple.Create(drive.VolumeId, stored.Serialize(), match == drive, Drive.BestMatch(new[] { other }, stored) == null);
            });
            adapter.Close();

            Assert.Equal(result.Item1, result.Item2);
            Assert.True(result.Item3);
            Assert.True(result.Item4);
        }
    }
}
