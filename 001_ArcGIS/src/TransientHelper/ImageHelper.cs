using Gssoft.Gscad.GraphicsInterface;
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace ArcGIS.TransientHelper
{
    /// <summary>
    /// Converts bitmaps into the host's BGRA32 transient image format.
    /// </summary>
    public class ImageHelper
    {
        /// <summary>
        /// The bitmap is flipped before copying and flipped back afterwards, so the caller's bitmap
        /// ends unchanged apart from its alpha values.
        /// </summary>
        public static unsafe ImageBGRA32 GetCADBGRA32Image(Bitmap bmp, byte bTransparency)
        {
            bmp.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipY);

            var imgData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadWrite, System.Drawing.Imaging.PixelFormat.Format32bppArgb);

            // The bits are locked as 32-bit ARGB whatever the bitmap's own format (a JPG or 24-bit
            // PNG download has no alpha), so alpha is at offset 3 of 4 bytes per pixel.
            int bytesPerPixel = System.Drawing.Image.GetPixelFormatSize(imgData.PixelFormat) / 8;

            ProcessImageTransparency(imgData, bytesPerPixel, bTransparency);

            int width = bmp.Width;
            uint height = (uint)bmp.Height;
            // At 4 bytes per pixel the rows are tightly packed, with stride equal to width times
            // bytes per pixel; for example 800 x 600 x 4 gives 1,920,000 bytes.
            long nBytes = width * height * bytesPerPixel;
            // This unmanaged buffer is handed to ImageBGRA32 and is not freed here.
            IntPtr data = Marshal.AllocHGlobal((int)nBytes);

            Buffer.MemoryCopy((void*)imgData.Scan0, (void*)data, nBytes, nBytes);

            var img = new ImageBGRA32((uint)width, height, data);
            bmp.UnlockBits(imgData);

            bmp.RotateFlip(System.Drawing.RotateFlipType.RotateNoneFlipY);

            return img;
        }

        /// <summary>
        /// Caps each pixel's alpha at the given value, so pixels that are already more transparent
        /// keep their alpha.
        /// </summary>
        private static unsafe void ProcessImageTransparency(System.Drawing.Imaging.BitmapData bmapData, int bytesPerPixel, byte transparency)
        {
            int height = bmapData.Height;
            int widthInBytes = bmapData.Width * bytesPerPixel;
            byte* ptrFirstPixel = (byte*)bmapData.Scan0;
            
            // Each row is processed independently, so the rows can run in parallel.
            Parallel.For(0, height, y =>
            {
                byte* currentLine = ptrFirstPixel + (y * bmapData.Stride);

                for (int x = 0; x < widthInBytes; x = x + bytesPerPixel)
                {
                    int alphaChannel = currentLine[x + 3];

                    if (alphaChannel > transparency)
                        alphaChannel = transparency;

                    currentLine[x + 3] = (byte)alphaChannel;
                }
            });
        }

        /// <summary>
        /// Maps CAD transparency from 0 to 100 onto an alpha cap from 255 to 1; for example 50
        /// gives 127.5, which rounds to 128.
        /// </summary>
        public static byte CadTransparencyToImageTransparency(int transparency)
        {
            // Values outside 0 to 100 fall back to 50.
            if (transparency < 0)
                transparency = 50;
            if (transparency > 100)
                transparency = 50;
            byte cadTransparency = Convert.ToByte((100.0 - transparency) / 100.0 * 255);
            // A value of 100 would give alpha 0; 1 is returned instead, so the image never becomes
            // fully invisible.
            if (cadTransparency == 0)
            {
                return 1;
            }
            else
            {
                return cadTransparency;
            }
        }
    }

}
