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
}
