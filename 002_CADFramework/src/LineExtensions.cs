/*
 * Turns a database Line into a geometry LineSegment3d with the same start and end points, returned
 * as a Curve3d.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace CADFramework
{
    /// <summary>
    /// CAD Line扩展类
    /// </summary>
    public static class LineExtensions
    {
        /// <summary>
        /// 线转线段
        /// </summary>
        public static Curve3d GetGeCurve(this Line line)
        {
            return new LineSegment3d(line.StartPoint, line.EndPoint);
        }
    }
}
