/*
 * Holds an address and a 2D center point and passes them to RxUtils to draw or erase a transient
 * location marker keyed by MarkerGUID. The constructor does not set MarkerGUID, so callers assign
 * it before drawing. Erasing then finds the marker by that same GUID.
 */
using CADFramework;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.Geometry;
using RxManaged;

namespace ArcGIS.TransientHelper
{
    /// <summary>
    /// 瞬态标注 - 位置标注
    /// </summary>
    public class TransientLocationMarker
    { 
        /// <summary>
        /// These are set once in the constructor and only read by DrawLocationMarker.
        /// </summary>
        private string m_szAddress;
        private double m_dCenterX;
        private double m_dCenterY;

        /// <summary>
        /// 位置标注ID
        /// </summary>
        public string MarkerGUID { get; set; }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="szAddress">地址</param>
        /// <param name="dCenterX">中心点X坐标</param>
        /// <param name="dCenterY">中心点Y坐标</param>
        public TransientLocationMarker(string szAddress, double dCenterX, double dCenterY)
        {
            m_szAddress = szAddress;
            m_dCenterX = dCenterX;
            m_dCenterY = dCenterY;
        }

        /// <summary>
        /// 绘制位置标注
        /// </summary>
        public void DrawLocationMarker()
        {
            // The marker sits at Z = 0, so center (100.5, 20) becomes Point3d(100.5, 20, 0).
            RxUtils.GsDrawLocationMarker(MarkerGUID, m_szAddress, new Point3d(m_dCenterX, m_dCenterY, 0));
        }

        /// <summary>
        /// 擦除位置标注
        /// </summary>
        public void EraseLocationMarker()
        {
            RxUtils.GsEraseLocationMarker(MarkerGUID);
        }
    }
}
