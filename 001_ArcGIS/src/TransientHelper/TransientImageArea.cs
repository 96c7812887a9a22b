/*
 * Draws and erases a downloaded picture as a transient image keyed by a GUID string. UpdateImage
 * keeps the path, the alpha and the placement taken from a bounding box in its properties, then
 * passes them to the drawing call. EraseImage removes the image drawn under the same key.
 */
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using RxManaged;

namespace ArcGIS.TransientHelper
{
    /// <summary>
    /// 显示下载的图片
    /// </summary>
    public class TransientImageArea
    {
        ImageBGRA32 Img32 { get; set; }             // 图片流
        string ImagePath { get; set; }              // 图片路径
        Point3d InsertPosition { get; set; }        // 图片坐标
        double ImageWidth { get; set; }             // 图片宽度
        double ImageHeight { get; set; }            // 图片高度
        int Alpha { get; set; }                     // 透明度   

        /// <summary>
        /// 擦除当前图片
        /// </summary>
        /// <param name="guid">唯一ID</param>
        public void EraseImage(string guid)
        {
            RxUtils.GsEraseTransientImage(guid);
        }

        public void UpdateImage(string szGuid, string szImagePath, int iVpNum, byte alpha, CADFramework.Common.BoundingBox bBox, bool bFirstDraw)
        {
            ImagePath = szImagePath;
            // The image is anchored at the box's lower-left corner on z 0, so a box with XMin 10
            // and YMin 20 gives (10, 20, 0).
            InsertPosition = new Point3d(bBox.XMin, bBox.YMin, 0);
            ImageWidth = bBox.Width;
            ImageHeight = bBox.Height;
            Alpha = alpha;
            RxUtils.GsDrawTransientImage(szGuid, ImagePath, InsertPosition, ImageWidth, ImageHeight, Alpha, iVpNum, bFirstDraw);
        }


    }
}
