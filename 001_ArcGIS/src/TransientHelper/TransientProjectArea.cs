/*
 * Keeps a bounding box and the closed outline of its rectangle as points at Z = 0, for drawing the
 * project area's edge. Both are fixed in the constructor: Bounding has a private setter, and the
 * outline is never rebuilt.
 */
using CADFramework;
using CADFramework.Common;
using Gssoft.Gscad.Geometry;
using RxManaged;


namespace ArcGIS.TransientHelper
{
    /// <summary>
    /// 工程区域临边绘制
    /// </summary>
    public class TransientProjectArea
    {
        #region 窗口选择参数
        /// <summary>
        /// 框选范围
        /// </summary> 
        public BoundingBox Bounding { get; private set; }
        /// <summary>
        /// 各顶点坐标
        /// </summary> 
        readonly Point3dCollection m_pt3dColBounding;
        #endregion 
        
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="bounding">包围盒</param>
        public TransientProjectArea(BoundingBox bounding)
        {                        
            //各顶点坐标
            Point3dCollection pt3dCol = new()
            {                              
                new Point3d(bounding.XMin, bounding.YMin, 0),                
                new Point3d(bounding.XMin, bounding.YMax, 0),               
                new Point3d(bounding.XMax, bounding.YMax, 0),
                new Point3d(bounding.XMax, bounding.YMin, 0),
                new Point3d(bounding.XMin, bounding.YMin, 0)                
            };            
            // Five points trace the rectangle clockwise from the lower-left corner and repeat it
            // to close the loop. For a box from (0,0) to (10,5) the order is (0,0), (0,5), (10,5),
            // (10,0), (0,0).
            m_pt3dColBounding = pt3dCol;
            Bounding = bounding;
        }
    }    
}
