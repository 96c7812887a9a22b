/*
 * Holds an axis-aligned rectangle by its four bounds, serialized to XML as elements of the same
 * names, and derives its size, corner points and center at z = 0. The parameterless constructor
 * leaves all four bounds at zero, which IsInvalid treats as an empty box.
 */
using Gssoft.Gscad.Geometry;
using System;
using System.Xml.Serialization;

namespace CADFramework.Common
{
    public class BoundingBox
    {
        public BoundingBox()
        {
            XMax = 0;
            XMin = 0;
            YMax = 0;
            YMin = 0;
        }

        public BoundingBox(double dXMin, double dYMin, double dXMax, double dYMax)
        {
            XMin = dXMin;
            YMin = dYMin;
            XMax = dXMax;
            YMax = dYMax;
        }

        [XmlElement("XMax")] public double XMax { get; set; }

        [XmlElement("XMin")] public double XMin { get; set; }

        [XmlElement("YMax")] public double YMax { get; set; }

        [XmlElement("YMin")] public double YMin { get; set; }

        public double Width => Math.Abs(XMax - XMin);

        public double Height => Math.Abs(YMax - YMin);

        public Point3d Pt3dLB => new Point3d(XMin, YMin, 0);

        public Point3d Pt3dRT => new Point3d(XMax, YMax, 0);

        /// <summary>
        /// For bounds (0, 0) to (10, 4), Width is 10 and Height is 4, so Center is (5, 2, 0).
        /// </summary>
        public Point3d Center => new Point3d(Pt3dLB.X + Width / 2, Pt3dLB.Y + Height / 2, 0);
        //测试空矩形范围 2021-05-19
        public bool IsInvalid => XMin == 0 && YMin == 0 && XMax == 0 && YMax == 0;

        public bool IsEquals(BoundingBox other) => other != null && XMin == other.XMin && YMin == other.YMin && XMax == other.XMax && YMax == other.YMax;
    }
}
