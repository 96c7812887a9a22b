// Stand-in for the CAD host's geometry library (Gssoft.Gscad.Geometry): only the members the
// plug-ins call, computed for real.
using System.Collections;
using System.Globalization;

namespace Gssoft.Gscad.Geometry
{
    public struct Point2d
    {
        public Point2d(double x, double y) { X = x; Y = y; }
        public double X { get; }
        public double Y { get; }
        public static Point2d Origin => new Point2d(0, 0);
        public bool IsEqualTo(Point2d p) => Math.Abs(X - p.X) < 1e-10 && Math.Abs(Y - p.Y) < 1e-10;
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1})", X, Y);
    }

    public struct Point3d
    {
        public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static Point3d Origin => new Point3d(0, 0, 0);
        public Vector3d GetVectorTo(Point3d p) => p - this;
        public double DistanceTo(Point3d p) => (p - this).Length;
        public bool IsEqualTo(Point3d p) => (p - this).Length < 1e-10;
        public Point3d TransformBy(Matrix3d m) => m.Apply(this);
        public static Point3d operator +(Point3d a, Vector3d b) => new Point3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Point3d operator -(Point3d a, Vector3d b) => new Point3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z);
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        public static Vector3d operator /(Vector3d v, double d) => new Vector3d(v.X / d, v.Y / d, v.Z / d);
        public static Vector3d operator *(Vector3d v, double d) => new Vector3d(v.X * d, v.Y * d, v.Z * d);
    }

    /// <summary>A 2D affine transform (rotation, scale, displacement) in the XY plane, Z moved.</summary>
    public struct Matrix3d
    {
        double m_a, m_b, m_c, m_d, m_dx, m_dy, m_dz;
        bool m_bSet;

        Matrix3d(double a, double b, double c, double d, double dx, double dy, double dz)
        {
            m_a = a; m_b = b; m_c = c; m_d = d; m_dx = dx; m_dy = dy; m_dz = dz; m_bSet = true;
        }

        public static Matrix3d Identity => new Matrix3d(1, 0, 0, 1, 0, 0, 0);
        public static Matrix3d Displacement(Vector3d v) => new Matrix3d(1, 0, 0, 1, v.X, v.Y, v.Z);

        /// <summary>Rotation about the Z axis through a point, then scaling about it.</summary>
        public static Matrix3d Placement(Point3d pt, double dRotation, double dScaleX, double dScaleY)
        {
            double c = Math.Cos(dRotation), s = Math.Sin(dRotation);
            return new Matrix3d(c * dScaleX, -s * dScaleY, s * dScaleX, c * dScaleY, pt.X, pt.Y, pt.Z);
        }

        public Point3d Apply(Point3d p)
        {
            if (!m_bSet)
            {
                return p;
            }
            // Z is only moved, never scaled or mixed with X and Y, and rotation is about the Z
            // axis alone; the host's Matrix3d is a full 4x4 transform that can rotate and scale
            // about any axis.
            return new Point3d(m_a * p.X + m_b * p.Y + m_dx, m_c * p.X + m_d * p.Y + m_dy, p.Z + m_dz);
        }
    }

    public class Point3dCollection : IEnumerable
    {
        readonly List<Point3d> m_lstPoints = new List<Point3d>();
        public Point3dCollection() { }
        public Point3dCollection(Point3d[] pts) { m_lstPoints.AddRange(pts); }
        public int Add(Point3d pt) { m_lstPoints.Add(pt); return m_lstPoints.Count - 1; }
        public int Count => m_lstPoints.Count;
        public Point3d this[int i] { get => m_lstPoints[i]; set => m_lstPoints[i] = value; }
        public void Clear() => m_lstPoints.Clear();
        public IEnumerator GetEnumerator() => m_lstPoints.GetEnumerator();
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis) { Origin = origin; Xaxis = xAxis; Yaxis = yAxis; }
        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
    }

    public abstract class Curve3d
    {
    }

    public class LineSegment3d : Curve3d
    {
        public LineSegment3d(Point3d a, Point3d b) { StartPoint = a; EndPoint = b; }
        public Point3d StartPoint { get; }
        public Point3d EndPoint { get; }
    }
}
