/*
 * Holds Win32 user32 and gdi32 imports for window rectangles and bitmap copying. It also has
 * helpers to open an embedded resource stream, load a XAML ResourceDictionary from a file, convert
 * a System.Drawing bitmap to a WPF ImageSource and crop a map screenshot to a drawing bounding
 * box. CutPicture combines CadHelper.GetImgPropFromBounding and CadHelper.ConvertPointToScreen,
 * and the latter calls GetWindowRect here, so a crop follows the view as it is when the crop runs.
 * OpenResourceStream, BitmapToImageSource and CutPicture report failure as null or false.
 * GetLanguageResource returns null for a missing file or an empty dictionary, but XAML parse
 * errors still throw.
 */
using System;
using System.IO;
using System.Reflection;
using System.Xml;
using CADFramework;
using CADFramework.Common;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.GraphicsInterface;
using Point = System.Windows.Point;
using ResourceDictionary = System.Windows.ResourceDictionary;
using Rectangle = System.Drawing.Rectangle;

namespace ArcGIS.Common
{
    public class CommonHelper
    {
        /// <summary>
        /// The field order matches the Win32 RECT layout (left, top, right, bottom) that
        /// GetClientRect and GetWindowRect fill in.
        /// </summary>
        public struct RECT
        {
            public int left;
            public int top;
            public int right;
            public int bottom;
        }

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        public static extern IntPtr GetDesktopWindow();

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetClientRect")]
        public static extern bool GetClientRect(IntPtr hWnd, out RECT rect);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        public static extern bool GetWindowRect(IntPtr hWnd, out RECT rect);

        [System.Runtime.InteropServices.DllImport("user32", EntryPoint = "GetWindowDC")]
        public static extern IntPtr GetWindowDC(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateCompatibleBitmap")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "CreateCompatibleDC")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hwnd);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "SelectObject")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "BitBlt")]
        public static extern int BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight,
            IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteDC")]
        public static extern int DeleteDC(IntPtr hdc);

        [System.Runtime.InteropServices.DllImport("gdi32.dll", EntryPoint = "DeleteObject")]
        public static extern bool DeleteObject(IntPtr hObject);

        [System.Runtime.InteropServices.DllImport("user32.dll", EntryPoint = "ReleaseDC")]
        public static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);
        /// <summary>
        /// The raster operation passed to BitBlt as dwRop to copy the source rectangle unchanged.
        /// </summary>
        public static readonly int SRCCOPY = 0x00CC0020;

        /// <summary>
        /// Reads from the executing assembly's manifest. A name that isn't found gives null, and
        /// any exception is also turned into null, so callers must check for null and dispose the
        /// stream themselves.
        /// </summary>
        public static Stream OpenResourceStream(string resourceName)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            try
            {
                return assembly.GetManifestResourceStream(resourceName);                
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Parses the file as XAML and returns the result only when it is a ResourceDictionary with
        /// at least one entry. Any other root type, or an empty dictionary, gives null.
        /// </summary>
        public static ResourceDictionary GetLanguageResource(string resourcePath)
        {
            if (!File.Exists(resourcePath))
            {
                return null;
            }

            using XmlTextReader reader = new XmlTextReader(resourcePath);
            // With the resolver set to null, the reader does not fetch external references such as
            // DTDs during loading.
            reader.XmlResolver = null;
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings();

            ResourceDictionary resourceDic = System.Windows.Markup.XamlReader.Load(System.Xml.XmlReader.Create(reader,
                settings)) as ResourceDictionary;
            if (resourceDic == null)
            {
                return null;
            }

            return resourceDic.Count > 0 ? resourceDic : null;
        }


        /// <summary>
        /// Returns null if the conversion throws. The GDI bitmap made for the copy is deleted.
        /// </summary>
        public static System.Windows.Media.ImageSource BitmapToImageSource(System.Drawing.Bitmap bitmap)
        {
            IntPtr hBitmap = IntPtr.Zero;
            try
            {
                // GetHbitmap makes a new GDI bitmap owned by the caller. The BitmapSource is built
                // from it before finally runs, so deleting the handle there doesn't affect the
                // returned image.
                hBitmap = bitmap.GetHbitmap();
                return System.Windows.Interop.Imaging.CreateBitmapSourceFromHBitmap(
                    hBitmap,
                    IntPtr.Zero,
                    System.Windows.Int32Rect.Empty,
                    System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            }
            catch (Exception)
            {
            }
            finally
            {
                if (hBitmap != IntPtr.Zero)
                    DeleteObject(hBitmap);
            }

            return null;
        }


        #region 截图功能

        /// <summary>
        /// 截图功能
        /// </summary>
        /// <param name="bMapOrigin"></param>
        /// <param name="bBox"></param>
        /// <param name="bMapRst"></param>
        /// <returns></returns>
        public static bool CutPicture(System.Drawing.Bitmap bMapOrigin, BoundingBox bBox, out System.Drawing.Bitmap bMapRst)
        {
            bMapRst = null;

            try
            {
                int[] arrImgProp = CadHelper.GetImgPropFromBounding(bBox);
                // The top-left corner in drawing units is the box's lower-left X with Y raised by
                // the box height, because screen Y grows downward.
                int[] arrSrcPos = CadHelper.ConvertPointToScreen(bBox.Pt3dLB.X, bBox.Pt3dLB.Y + bBox.Height);
                // The result is 2 pixels narrower and 3 shorter than the projected box, and the
                // source is read from 2 pixels right of and below the corner. For example, a 200
                // by 100 box at screen (500, 300) copies the source rectangle (502, 302, 198, 97).
                bMapRst = new System.Drawing.Bitmap(arrImgProp[0] - 2, arrImgProp[1] - 3);

                System.Drawing.Graphics graphics = System.Drawing.Graphics.FromImage(bMapRst);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.Default;

                // 截取世界地图范围
                graphics.DrawImage(bMapOrigin, new Rectangle(0, 0, arrImgProp[0] - 2, arrImgProp[1] - 3),
                    new Rectangle(arrSrcPos[0] + 2, arrSrcPos[1] + 2, arrImgProp[0] - 2, arrImgProp[1] - 3),
                    System.Drawing.GraphicsUnit.Pixel);

                graphics.Dispose();
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }


        #endregion
    }
}
