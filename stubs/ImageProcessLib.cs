// Stands in for ImageProcessLib, the COM image processing library (decoding, scaling and rotating
// images into thumbnails). Replaced with System.Drawing (Mono's, on libgdiplus); thumbnails are JPEG.
namespace ImageProcessLib
{
    using System;
    using System.Drawing;
    using System.Drawing.Drawing2D;
    using System.Drawing.Imaging;
    using System.IO;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Width and height of an image in pixels.
    /// </summary>
    public struct tagSIZE
    {
        public int cx;
        public int cy;
    }

    /// <summary>
    /// Decoded 32 bit BGRA pixels: size.cy rows of Stride bytes starting at Buffer.
    /// </summary>
    public interface INMImageData
    {
        tagSIZE size { get; }

        int Stride { get; }

        IntPtr Buffer { get; }
    }

    /// <summary>
    /// Makes thumbnails of one image file.
    /// </summary>
    public sealed class ImageManager : IDisposable
    {
        private Bitmap image;

        public ImageManager(Uri uri)
        {
            if (uri == null)
            {
                throw new ArgumentNullException("uri");
            }

            this.image = ImageHelper.Load(uri.LocalPath);
        }

        /// <summary>
        /// Scales the image to fit into width x height, keeping its aspect ratio; returns a JPEG stream at position 0.
        /// </summary>
        public Stream CreateThumbnail(int width, int height)
        {
            using (Bitmap thumbnail = ImageHelper.Scale(this.image, width, height))
            {
                return ImageHelper.ToJpeg(thumbnail);
            }
        }

        public void Dispose()
        {
            if (this.image != null)
            {
                this.image.Dispose();
                this.image = null;
            }
        }
    }

    /// <summary>
    /// Thumbnails as raw pixels, and rotation of thumbnail streams.
    /// </summary>
    public static class ThumbnailImageManager
    {
        /// <summary>
        /// Decodes the image and scales it to fit into size x size, keeping its aspect ratio.
        /// </summary>
        public static INMImageData CreateThumbnail(string path, int size)
        {
            using (Bitmap image = ImageHelper.Load(path))
            using (Bitmap thumbnail = ImageHelper.Scale(image, size, size))
            {
                return new ImageDataBuffer(thumbnail);
            }
        }

        /// <summary>
        /// Rotates an encoded image clockwise by rotation degrees (a multiple of 90); returns a JPEG stream.
        /// </summary>
        public static Stream CreateThumbnail(Stream stream, int rotation)
        {
            if (stream == null)
            {
                throw new ArgumentNullException("stream");
            }

            using (var image = new Bitmap(stream))
            {
                switch (((rotation % 360) + 360) % 360)
                {
                    case 90:
                        image.RotateFlip(RotateFlipType.Rotate90FlipNone);
                        break;
                    case 180:
                        image.RotateFlip(RotateFlipType.Rotate180FlipNone);
                        break;
                    case 270:
                        image.RotateFlip(RotateFlipType.Rotate270FlipNone);
                        break;
                }

                return ImageHelper.ToJpeg(image);
            }
        }

        private sealed class ImageDataBuffer : INMImageData
        {
            private readonly byte[] pixels;
            private GCHandle handle;

            public ImageDataBuffer(Bitmap bitmap)
            {
                var rectangle = new Rectangle(0, 0, bitmap.Width, bitmap.Height);
                BitmapData data = bitmap.LockBits(rectangle, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    this.Stride = data.Stride;
                    this.pixels = new byte[data.Stride * data.Height];
                    Marshal.Copy(data.Scan0, this.pixels, 0, this.pixels.Length);
                }
                finally
                {
                    bitmap.UnlockBits(data);
                }

                this.size = new tagSIZE { cx = bitmap.Width, cy = bitmap.Height };
                this.handle = GCHandle.Alloc(this.pixels, GCHandleType.Pinned);
            }

            ~ImageDataBuffer()
            {
                if (this.handle.IsAllocated)
                {
                    this.handle.Free();
                }
            }

            public tagSIZE size { get; private set; }

            public int Stride { get; private set; }

            public IntPtr Buffer
            {
                get { return this.handle.AddrOfPinnedObject(); }
            }
        }
    }

    internal static class ImageHelper
    {
        /// <summary>
        /// Decodes the whole file into memory, so the file is not kept open.
        /// </summary>
        public static Bitmap Load(string path)
        {
            return Load(File.ReadAllBytes(path));
        }

        /// <summary>
        /// Decodes an encoded image held in memory.
        /// </summary>
        public static Bitmap Load(byte[] encoded)
        {
            using (var stream = new MemoryStream(encoded))
            using (var decoded = Image.FromStream(stream))
            {
                return new Bitmap(decoded);
            }
        }

        /// <summary>
        /// Fits the image into width x height keeping its aspect ratio; it is never enlarged. Transparent
        /// parts become white.
        /// </summary>
        public static Bitmap Scale(Image image, int width, int height)
        {
            double factor = Math.Min(1.0, Math.Min((double)width / image.Width, (double)height / image.Height));
            int targetWidth = Math.Max(1, (int)Math.Round(image.Width * factor));
            int targetHeight = Math.Max(1, (int)Math.Round(image.Height * factor));

            var result = new Bitmap(targetWidth, targetHeight, PixelFormat.Format32bppArgb);
            using (Graphics graphics = Graphics.FromImage(result))
            {
                graphics.Clear(Color.White);
                graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
                graphics.DrawImage(image, 0, 0, targetWidth, targetHeight);
            }

            return result;
        }

        public static Stream ToJpeg(Image image)
        {
            var result = new MemoryStream();
            image.Save(result, ImageFormat.Jpeg);
            result.Position = 0;
            return result;
        }
    }
}
