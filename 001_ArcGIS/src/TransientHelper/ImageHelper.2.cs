using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.GraphicsInterface;
using RxManaged;

namespace ArcGIS.TransientHelper
{
    /// <summary>
    /// 图片属性
    /// </summary>
    public class ImageProperty 
    {
        /// <summary>
        /// 图片格式
        /// </summary>
        public enum ImageType
        {
            /// <summary>
            /// PNG_32
            /// </summary>
            PNG32 = 0,
            /// <summary>
            /// PNG_24
            /// </summary>
            PNG24,
            /// <summary>
            /// PNG
            /// </summary>
            PNG,
            /// <summary>
            /// JPG
            /// </summary>
            JPG,
            /// <summary>
            /// DIB
            /// </summary>
            DIB,
            /// <summary>
            /// TIFF
            /// </summary>
            TIFF,
            /// <summary>
            /// EMF
            /// </summary>
            EMF,
            /// <summary>
            /// PS
            /// </summary>
            PS,
            /// <summary>
            /// PDF
            /// </summary>
            PDF,
            /// <summary>
            /// GIF
            /// </summary>
            GIF,
            /// <summary>
            /// SVG
            /// </summary>
            SVG,
            /// <summary>
            /// SVGZ
            /// </summary>
            SVGZ,
            /// <summary>
            /// BMP
            /// </summary>
            BMP
        };
        /// <summary>
        /// 地图域名
        /// Mapdomain
        /// </summary>
        public string MapDomain { get; set; }    
        /// <summary>
        /// 范围
        /// BBox
        /// </summary>
        public string BBox { get; set; }
        /// <summary>
        /// 范围空间参考
        /// BBoxSR
        /// </summary>
        public string BBoxSR { get; set; }                    
        /// <summary>
        /// 图片大小
        /// Size
        /// </summary>
        public string Size { get; set; }       
        /// <summary>
        /// 图片空间参考
        /// ImageSR
        /// </summary>
        public string ImageSR { get; set; }   
        /// <summary>
        /// 图片格式
        /// Format
        /// </summary>
        public string Format { get; set; }    
        /// <summary>
        /// 是否透明
        /// Transparent
        /// </summary>        
        public bool Transparent { get; set; }
    }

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
        /// <summary>
        /// Only ever set from a byte, so it stays within 0–255.
        /// </summary>
        int Alpha { get; set; }                     // 透明度   

        /// <summary>
        /// 擦除当前图片
        /// </summary>
        /// <param name="guid">唯一ID</param>
        public void EraseImage(string guid)
        {
            RxUtils.GsEraseTransientImage(guid);
        }

        /// <summary>
        /// Use the same szGuid with EraseImage to remove the image drawn here. iVpNum and
        /// bFirstDraw are passed through unchanged.
        /// </summary>
        public void UpdateImage(string szGuid, string szImagePath, int iVpNum, byte alpha, CADFramework.Common.BoundingBox bBox, bool bFirstDraw)
        {
            ImagePath = szImagePath;
            // The image is anchored at the box's lower-left corner and stretched to the box size.
            // For example, a box from (100, 200) to (150, 230) gives an insert point of (100, 200,
            // 0), a width of 50 and a height of 30.
            InsertPosition = new Point3d(bBox.XMin, bBox.YMin, 0);
            ImageWidth = bBox.Width;
            ImageHeight = bBox.Height;
            // The byte is widened to int, so the range 0–255 is kept as is.
            Alpha = alpha;
            RxUtils.GsDrawTransientImage(szGuid, ImagePath, InsertPosition, ImageWidth, ImageHeight, Alpha, iVpNum, bFirstDraw);
        }


    }
}
