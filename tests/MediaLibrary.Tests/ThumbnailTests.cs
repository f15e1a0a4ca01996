/*
 * Checks thumbnail extraction end to end. Test images and MP3 files are written to a temp folder,
 * and Scan indexes that folder with a FileScanner, polling until the expected number of files
 * exist and none still awaits asynchronous extraction. The thumbnail files are then opened to
 * compare their pixel sizes: Describe reads a file's state and both thumbnail paths inside
 * adapter.Invoke, and AssertThumbnails checks them. Other checks cover the in-memory volatile
 * thumbnail, re-extraction after an edit, and repair by the crash guard.
 */
namespace Ellemex.MediaLibrary.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Xunit;
    using File = Ellemex.MediaLibrary.File;

    public class ThumbnailTests
    {
        [Fact]
        public void ScannedImagesAndMusicWithCoverGetBothThumbnailsAndMusicWithoutCoverGetsNone()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            TestHost.MakeImage(Path.Combine(folder, "wide.jpg"), 2400, 1800);
            var cover = TestHost.MakeImage(Path.Combine(folder, "tall.png"), 1800, 2400);
            WriteMp3(Path.Combine(folder, "song.mp3"), null);
            WriteMp3(Path.Combine(folder, "covered.mp3"), cover);

            // Files are keyed by name without extension, as FileName holds it.
            var files = Scan(adapter, folder, 4).ToDictionary(file => file.FileName, file => Describe(adapter, file));
            // An MP3 with no embedded picture ends in NoThumbnail.
            Assert.Equal(ThumbnailState.NoThumbnail, files["song"].Item1);
            // 2400x1800 gives 320x240 and 160x120: the large thumbnail keeps the 4:3 shape at a
            // 320 long side, and the small one is half of it. The portrait image gives the same
            // sizes turned.
            AssertThumbnails(files["wide"], new Size(320, 240), new Size(160, 120));
            AssertThumbnails(files["tall"], new Size(240, 320), new Size(120, 160));
            // The MP3's cover is tall.png, so its large thumbnail takes that picture's portrait
            // shape, 240x320.
            Assert.Equal(ThumbnailState.HasThumbnail, files["covered"].Item1);
            Assert.True(System.IO.File.Exists(files["covered"].Item2) && System.IO.File.Exists(files["covered"].Item3));
            using (var image = Image.FromFile(files["covered"].Item2))
            {
                Assert.Equal(new Size(240, 320), image.Size);
            }

            adapter.Close();
        }

        [Fact]
        public void VolatileThumbnailIsTurnedByRotationAndNoneForNoPicture()
        {
            var folder = TestHost.NewFolder();
            var picture = new Uri(TestHost.MakeImage(Path.Combine(folder, "wide.jpg"), 400, 300));
            var notes = Path.Combine(folder, "notes.txt");
            System.IO.File.WriteAllText(notes, "no picture");

            using (var upright = Image.FromStream(new MemoryStream(ThumbnailExtractor.CreateVolatileThumbnail(picture, 0))))
            using (var turned = Image.FromStream(new MemoryStream(ThumbnailExtractor.CreateVolatileThumbnail(picture, 90))))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg, turned.RawFormat);
                // Rotating by 90 must swap width and height, and the result is JPEG.
                Assert.Equal(new Size(upright.Height, upright.Width), turned.Size);
            }

            // A file holding no picture yields null rather than an exception.
            Assert.Null(ThumbnailExtractor.CreateVolatileThumbnail(new Uri(notes), 0));
        }

        [Fact]
        public void EditedImageGetsNewThumbnail()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            var path = TestHost.MakeImage(Path.Combine(folder, "edited.jpg"), 2400, 1800);
            var file = Scan(adapter, folder, 1).Single();

            // SourceUpdating before the rewrite and SourceUpdated after it bracket the edit, which
            // turns the image to portrait 1800x2400.
            adapter.Invoke(library => file.SourceUpdating());
            TestHost.MakeImage(path, 1800, 2400);
            adapter.Invoke(library => file.SourceUpdated(library, SourceUpdatedOptions.None));

            // The stored width must follow the rewritten file, and the thumbnails must be made
            // again at portrait sizes.
            Assert.Equal(1800, adapter.Invoke(library => file.Width));
            AssertThumbnails(Describe(adapter, file), new Size(240, 320), new Size(120, 160));
            adapter.Close();
        }

        [Fact]
        public void GuardLeftUndisposedIsRepairedOnNextCheck()
        {
            var adapter = TestHost.Open();
            var folder = TestHost.NewFolder();
            TestHost.MakeImage(Path.Combine(folder, "crash.jpg"), 2400, 1800);
            var file = Scan(adapter, folder, 1).Single();

            // The guard for the file is still undisposed when CheckAndRepair runs, as if
            // extraction had crashed. The file must then be marked ExtractionCrashed with error
            // state 1.
            var guard = new ThumbnailCrashProtection(adapter.Invoke(library => file.PKFile));
            ThumbnailCrashProtection.CheckAndRepair(adapter.Library);
            guard.Dispose();

            Assert.Equal(ThumbnailState.ExtractionCrashed, adapter.Invoke(library => file.ThumbnailState));
            Assert.Equal(1, adapter.Invoke(library => file.ErrorState));
            adapter.Close();
        }

        /// <summary>
        /// Scans the folder as an indexed folder, small files included, until it holds count files and
        /// their thumbnail extraction has ended.
        /// </summary>
        internal static List<File> Scan(TestAdapter adapter, string folder, int count)
        {
            FileScanner scanner = null;
            adapter.Invoke(library =>
            {
                library.FileScannerSettings = new FileScannerSettings(false, false);
                library.CreateFolderConfiguration(folder);
                scanner = new FileScanner(library);
                scanner.StartFolderScanning(TimeSpan.Zero);
            });

            // 600 polls of 100 ms give the scan about a minute before the TimeoutException.
            for (int i = 0; i < 600; i++)
            {
                var files = adapter.Invoke(library => library.Entities.File.ToList());
                // Both conditions are read inside Invoke, and the scanner is disposed there too,
                // so entities and scanner are only touched in the adapter's callbacks.
                if (files.Count == count && adapter.Invoke(library => files.All(file => file.ThumbnailState != ThumbnailState.ExtractAsynchronously)))
                {
                    adapter.Invoke(library => scanner.Dispose());
                    return files;
                }

                Thread.Sleep(100);
            }

            throw new TimeoutException("The scan did not end.");
        }

        /// <summary>
        /// Twenty silent MPEG-1 layer III frames (128 kbit/s, 44.1 kHz), with the picture file as front cover.
        /// </summary>
        private static void WriteMp3(string path, string coverPath)
        {
            // Twenty frames of 417 bytes each. The loop steps by 417, so only the three header
            // bytes at the start of each frame are set and all other bytes stay zero.
            var frames = new byte[20 * 417];
            for (int i = 0; i < frames.Length; i += 417)
            {
                frames[i] = 0xFF;
                frames[i + 1] = 0xFB;
                frames[i + 2] = 0x90;
            }

            System.IO.File.WriteAllBytes(path, frames);
            // Without a cover path the MP3 stays untagged, which is the case expected to get no
            // thumbnail.
            if (coverPath != null)
            {
                using (var tagged = TagLib.File.Create(path))
                {
                    // Replaces the tag's pictures with the single front cover and writes the tag
                    // back into the same file.
                    tagged.Tag.Pictures = new TagLib.IPicture[] { new TagLib.Picture(coverPath) { Type = TagLib.PictureType.FrontCover } };
                    tagged.Save();
                }
            }
        }

        /// <summary>
        /// Item1 is the thumbnail state, Item2 the large thumbnail path and Item3 the small
        /// thumbnail path, all read inside Invoke.
        /// </summary>
        private static Tuple<ThumbnailState, string, string> Describe(TestAdapter adapter, File file)
        {
            return adapter.Invoke(library => Tuple.Create(file.ThumbnailState, file.ThumbnailUri.LocalPath, file.SmallThumbnailUri.LocalPath));
        }

        /// <summary>
        /// Requires HasThumbnail, then opens both thumbnail files and compares their sizes with the
        /// expected large and small sizes.
        /// </summary>
        private static void AssertThumbnails(Tuple<ThumbnailState, string, string> file, Size large, Size small)
        {
            Assert.Equal(ThumbnailState.HasThumbnail, file.Item1);
            using (var image = Image.FromFile(file.Item2))
            {
                Assert.Equal(large, image.Size);
            }

            using (var image = Image.FromFile(file.Item3))
            {
                Assert.Equal(small, image.Size);
            }
        }
    }
}
