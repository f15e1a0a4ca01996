/*
 * Copies a native image's pixel bytes into a managed array, so the image can be kept and
 * serialized without the native object; width, height and stride are kept so the rows can be read
 * back.
 */
using System;
using ImageProcessLib;

namespace Ellemex.MediaLibrary
{
    [Serializable]
    public class ImageData
    {
        private byte[] buffer;

        public ImageData(INMImageData data)
        {
            if (data == null)
            {
                throw new ArgumentNullException("data");
            }

            // Rows times stride gives the byte count, e.g. 240 rows at a stride of 960 give 230400
            // bytes.
            int length = data.size.cy*data.Stride;
            this.Width = data.size.cx;
            this.Height = data.size.cy;
            this.buffer = new byte[length];

            System.Runtime.InteropServices.Marshal.Copy(
                data.Buffer,
                this.buffer,
                0,
                length);
            this.Stride = data.Stride;
        }

        public int Width
        {
            get; private set;
        }

        public int Height
        {
            get; private set;
        }

        public byte[] GetBuffer()
        {
            return this.buffer;
        }

        public int Stride { get; private set; }
    }
}
