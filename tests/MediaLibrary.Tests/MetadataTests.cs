/*
 * Tests that a folder scan reads audio tags and duration. The test writes a three-second silent
 * wave file, tags it with TagLib, and scans it next to a text file. ThumbnailTests.Scan is told to
 * expect one file, so only the wave file may become a row. The stored fields are then compared
 * with the written tags.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.IO;
    using System.Linq;
    using Xunit;

    public class MetadataTests
    {
        [Fact]
        public void ScanReadsTagsAndDurationAndLeavesOutFilesThatAreNoMedia()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var path = Path.Combine(folder, "track.wav");
            WriteSilentWave(path, 3);
            using (var tagged = TagLib.File.Create(path))
            {
                tagged.Tag.Title = "Blue";
                tagged.Tag.Performers = new[] { "Singer" };
                tagged.Tag.AlbumArtists = new[] { "Band" };
                tagged.Tag.Album = "Colours";
                tagged.Tag.Genres = new[] { "Jazz" };
                tagged.Tag.Track = 7;
                tagged.Tag.Year = 1999;
                tagged.Tag.Disc = 2;
                tagged.Tag.DiscCount = 3;
                tagged.Save();
            }

            System.IO.File.WriteAllText(Path.Combine(folder, "notes.txt"), "no media");

            // The expected count of 1 means the text file must not be stored.
            var file = ThumbnailTests.Scan(adapter, folder, 1).Single();
            var read = adapter.Invoke(library => new object[]
            {
                file.MediaKind, file.Title, file.Artist, file.AlbumArtist, file.Album, file.Genre, file.TrackNumber,
                file.ProductionYear, file.DiskNumber, TimeSpan.FromTicks(file.Duration.Value).TotalSeconds
            });
            // DiscCount is written above but not compared; only the disc number, 2, is.
            Assert.Equal(new object[] { MediaKind.Music, "Blue", "Singer", "Band", "Colours", "Jazz", 7, 1999, 2, 3.0 }, read);
            adapter.Close();
        }

        /// <summary>
        /// A PCM wave file of 8000 one-byte mono samples a second.
        /// </summary>
        private static void WriteSilentWave(string path, int seconds)
        {
            // One byte per sample at 8000 samples a second: 3 seconds give 24000 bytes.
            int length = 8000 * seconds;
            using (var writer = new BinaryWriter(System.IO.File.Create(path)))
            {
                // Written as a char array so BinaryWriter adds no length prefix, as it would for a
                // string.
                writer.Write("RIFF".ToCharArray());
                // RIFF size is the 36 header bytes after this field plus the data: 36 + 24000 =
                // 24036.
                writer.Write(36 + length);
                writer.Write("WAVEfmt ".ToCharArray());
                // Format chunk of 16 bytes: PCM (1), one channel, 8000 Hz, 8000 bytes a second,
                // 1-byte blocks and 8 bits per sample.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(8000);
                writer.Write(8000);
                writer.Write((short)1);
                writer.Write((short)8);
                writer.Write("data".ToCharArray());
                writer.Write(length);
                // 128 is the midpoint of unsigned 8-bit samples, so every sample is silence.
                writer.Write(Enumerable.Repeat((byte)128, length).ToArray());
            }
        }
    }
}
