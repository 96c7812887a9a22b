// Stand-in for the CAD host's graphical objects (Gssoft.Gscad.DatabaseServices): each entity keeps
// its geometry and computes its extents from it. Text boxes are measured with a character as wide
// as the text height times the width factor.
using System.Collections;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    /// <summary>
    /// Only a few of the host's line weights are defined here; the host's enumeration has many more
    /// steps between these values.
    /// </summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1,
        LineWeight000 = 0,
        LineWeight025 = 25,
        LineWeight050 = 50,
        LineWeight100 = 100,
    }

    /// <summary>
    /// A box. As on the host, a default one is the origin's point, so adding a box to it keeps the
    /// origin; only the stand-in's own Of starts empty.
    /// </summary>
    public struct Extents3d
    {
        readonly bool m_bSet;

        public Extents3d(Point3d min, Point3d max)
        {
            MinPoint = new Point3d(Math.Min(min.X, max.X), Math.Min(min.Y, max.Y), Math.Min(min.Z, max.Z));
            MaxPoint = new Point3d(Math.Max(min.X, max.X), Math.Max(min.Y, max.Y), Math.Max(min.Z, max.Z));
            m_bSet = true;
        }

        public Point3d MinPoint { get; private set; }
        public Point3d MaxPoint { get; private set; }

        public void AddPoint(Point3d pt) => AddExtents(new Extents3d(pt, pt));

        public void AddExtents(Extents3d other)
        {
            if (!other.m_bSet)
            {
                return;
            }
            this = new Extents3d(
                new Point3d(Math.Min(MinPoint.X, other.MinPoint.X), Math.Min(MinPoint.Y, other.MinPoint.Y), Math.Min(MinPoint.Z, other.MinPoint.Z)),
                new Point3d(Math.Max(MaxPoint.X, other.MaxPoint.X), Math.Max(MaxPoint.Y, other.MaxPoint.Y), Math.Max(MaxPoint.Z, other.MaxPoint.Z)));
        }

        internal bool IsEmpty => !m_bSet;

        internal static Extents3d Of(IEnumerable<Point3d> pts)
        {
            Extents3d ext = new Extents3d();
            foreach (Point3d pt in pts)
            {
                if (ext.IsEmpty)
                    ext = new Extents3d(pt, pt);
                else
                    ext.AddPoint(pt);
            }
            return ext;
        }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; }

        [NotSaved]
        public ObjectId LayerId
        {
            get => m_db == null ? ObjectId.Null : ((LayerTable)m_db.Lookup(m_db.LayerTableId.Handle.Value))[Layer];
            set => Layer = ((SymbolTableRecord)value.Database.Lookup(value.Handle.Value)).Name;
        }

        public int ColorIndex { get; set; } = 256;
        [NotSaved]
        public Color Color
        {
            get => Color.FromColorIndex(ColorMethod.ByAci, (short)ColorIndex);
            set => ColorIndex = value.ColorIndex;
        }
        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;
        public string Linetype { get; set; } = "ByLayer";
        public bool Visible { get; set; } = true;
        public ObjectId BlockId => OwnerId;

        /// <summary>Set while the entity is shown highlighted.</summary>
        public bool IsHighlighted { get; private set; }

        public void Highlight() => IsHighlighted = true;
        public void Unhighlight() => IsHighlighted = false;

        public Extents3d GeometricExtents
        {
            get
            {
                Extents3d ext = Extents3d.Of(Outline());
                return ext.IsEmpty ? throw new Runtime.Exception(ErrorStatus.InvalidInput, "No extents.") : ext;
            }
        }

        /// <summary>The points whose box is the entity's extents.</summary>
        internal abstract IEnumerable<Point3d> Outline();

        /// <summary>
        /// The base transform does nothing, so an entity type without its own override, such as
        /// Viewport or RasterImage, stays where it is under TransformBy, while the host moves every
        /// entity.
        /// </summary>
        public virtual void TransformBy(Matrix3d m) { }

        /// <summary>
        /// Empty in this stub: the host copies the database's current layer, color, linetype and
        /// similar settings onto the entity, whereas here the entity keeps the initial values
        /// above.
        /// </summary>
        public void SetDatabaseDefaults() { }
    }

    public abstract class Curve : Entity { }

    public class Line : Curve
    {
        public Line() { }
        public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
        public Point3d StartPoint { get; set; }
        public Point3d EndPoint { get; set; }
        public double Length => StartPoint.DistanceTo(EndPoint);
        internal override IEnumerable<Point3d> Outline() => new[] { StartPoint, EndPoint };
        public override void TransformBy(Matrix3d m) { StartPoint = m.Apply(StartPoint); EndPoint = m.Apply(EndPoint); }
    }

    public class Circle : Curve
    {
        public Circle() { }
        /// <summary>
        /// The normal is ignored, so every circle lies parallel to the XY plane; on the host the
        /// normal sets the circle's plane.
        /// </summary>
        public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
        public Point3d Center { get; set; }
        public double Radius { get; set; }
        internal override IEnumerable<Point3d> Outline() => new[] { Center - new Vector3d(Radius, Radius, 0), Center + new Vector3d(Radius, Radius, 0) };
        /// <summary>
        /// Only the center moves: a scaling matrix leaves the radius unchanged, while the host
        /// scales it.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Center = m.Apply(Center);
    }

    /// <summary>A light-weight polyline; arcs (bulges) are kept but measured as straight segments.</summary>
    public class Polyline : Curve
    {
        internal List<Point2d> m_lstVertices = new List<Point2d>();
        internal List<double> m_lstBulges = new List<double>();

        public bool Closed { get; set; }
        public double Elevation { get; set; }
        public int NumberOfVertices => m_lstVertices.Count;
        internal override string DxfName => "LWPOLYLINE";

        /// <summary>
        /// The start and end widths are ignored and not stored; the host keeps them for each
        /// segment.
        /// </summary>
        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            m_lstVertices.Insert(index, pt);
            m_lstBulges.Insert(index, bulge);
        }

        public void RemoveVertexAt(int index)
        {
            m_lstVertices.RemoveAt(index);
            m_lstBulges.RemoveAt(index);
        }

        public void SetPointAt(int index, Point2d pt) => m_lstVertices[index] = pt;
        public Point2d GetPoint2dAt(int index) => m_lstVertices[index];
        public Point3d GetPoint3dAt(int index) => new Point3d(m_lstVertices[index].X, m_lstVertices[index].Y, Elevation);
        public double GetBulgeAt(int index) => m_lstBulges[index];

        internal override IEnumerable<Point3d> Outline() => Enumerable.Range(0, NumberOfVertices).Select(GetPoint3dAt);

        public override void TransformBy(Matrix3d m)
        {
            for (int i = 0; i < m_lstVertices.Count; ++i)
            {
                Point3d pt = m.Apply(GetPoint3dAt(i));
                m_lstVertices[i] = new Point2d(pt.X, pt.Y);
            }
        }
    }

    public class DBText : Entity
    {
        public Point3d Position { get; set; }
        public double Height { get; set; } = 2.5;
        public double WidthFactor { get; set; } = 1;
        public double Rotation { get; set; }
        public string TextString { get; set; } = "";
        public ObjectId TextStyleId { get; set; }

        internal override string DxfName => "TEXT";

        /// <summary>The four corners of the text's box, from its position along its rotation.</summary>
        internal override IEnumerable<Point3d> Outline()
        {
            double dWidth = Math.Max(TextString.Length, 1) * Height * WidthFactor;
            return Box(Position, dWidth, Height, Rotation);
        }

        internal static IEnumerable<Point3d> Box(Point3d origin, double dWidth, double dHeight, double dRotation)
        {
            Vector3d x = new Vector3d(Math.Cos(dRotation), Math.Sin(dRotation), 0) * dWidth;
            Vector3d y = new Vector3d(-Math.Sin(dRotation), Math.Cos(dRotation), 0) * dHeight;
            return new[] { origin, origin + x, origin + x + y, origin + y };
        }

        /// <summary>
        /// Only the position moves: the rotation and height stay unchanged, while the host also
        /// rotates and scales the text.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Position = m.Apply(Position);
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; } = "";
        public string Prompt { get; set; } = "";
        public bool Constant { get; set; }
        public bool Invisible { get; set; }
        internal override string DxfName => "ATTDEF";
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; } = "";
        public bool Invisible { get; set; }
        internal override string DxfName => "ATTRIB";

        public void SetAttributeFromBlock(AttributeDefinition def, Matrix3d transform)
        {
            Tag = def.Tag;
            TextString = def.TextString;
            Height = def.Height;
            WidthFactor = def.WidthFactor;
            Rotation = def.Rotation;
            Invisible = def.Invisible;
            Layer = def.Layer;
            Position = transform.Apply(def.Position);
        }
    }

    public class MText : Entity
    {
        public Point3d Location { get; set; }
        public double TextHeight { get; set; } = 2.5;
        public double Width { get; set; }
        public double Rotation { get; set; }
        public string Contents { get; set; } = "";
        public string Text => Contents.Replace("\\P", "\n");

        /// <summary>The box hangs down from the insertion point: one line of text height per paragraph.</summary>
        internal override IEnumerable<Point3d> Outline()
        {
            string[] lines = Text.Split('\n');
            double dWidth = Width > 0 ? Width : Math.Max(lines.Max(l => l.Length), 1) * TextHeight;
            double dHeight = lines.Length * TextHeight;
            return DBText.Box(Location - new Vector3d(-Math.Sin(Rotation) * dHeight, Math.Cos(Rotation) * dHeight, 0), dWidth, dHeight, Rotation);
        }

        /// <summary>
        /// Only the location moves; the host also turns and scales the text and its width.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Location = m.Apply(Location);
    }

    public class AttributeCollection : IEnumerable
    {
        readonly BlockReference m_owner;
        internal AttributeCollection(BlockReference owner) { m_owner = owner; }
        public int Count => Ids.Count();
        IEnumerable<ObjectId> Ids => m_owner.m_lstAttributes.Select(h => new ObjectId(m_owner.Database, h)).Where(id => !id.IsErased);

        public ObjectId AppendAttribute(AttributeReference attRef)
        {
            if (m_owner.Database == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            ObjectId id = m_owner.Database.AddObject(attRef, m_owner);
            m_owner.m_lstAttributes.Add(id.Handle.Value);
            return id;
        }

        public IEnumerator GetEnumerator() => Ids.ToList().GetEnumerator();
    }

    public class BlockReference : Entity
    {
        internal List<long> m_lstAttributes = new List<long>();

        public BlockReference() { }
        public BlockReference(Point3d position, ObjectId blockTableRecord) { Position = position; BlockTableRecord = blockTableRecord; }

        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public double ScaleFactor { get; set; } = 1;
        public ObjectId BlockTableRecord { get; set; }
        public string Name => BlockTableRecord.IsNull ? "" : ((SymbolTableRecord)BlockTableRecord.Database.Lookup(BlockTableRecord.Handle.Value)).Name;
        public AttributeCollection AttributeCollection => new AttributeCollection(this);
        internal override string DxfName => "INSERT";

        /// <summary>Block coordinates to drawing coordinates.</summary>
        public Matrix3d BlockTransform
        {
            get
            {
                BlockTableRecord block = (BlockTableRecord)BlockTableRecord.Database.Lookup(BlockTableRecord.Handle.Value);
                return Matrix3d.Placement(Position - (block.Origin - Point3d.Origin) * ScaleFactor, Rotation, ScaleFactor, ScaleFactor);
            }
        }

        internal IEnumerable<AttributeReference> Attributes => m_lstAttributes.Select(h => m_db?.Lookup(h)).OfType<AttributeReference>().Where(a => !a.IsErased);

        internal override IEnumerable<Point3d> Outline()
        {
            BlockTableRecord block = BlockTableRecord.IsNull ? null : (BlockTableRecord)BlockTableRecord.Database.Lookup(BlockTableRecord.Handle.Value);
            IEnumerable<Point3d> pts = block == null ? Enumerable.Empty<Point3d>()
                : block.Entities.Where(e => e is not AttributeDefinition).SelectMany(e => e.Outline()).Select(BlockTransform.Apply);
            return pts.Concat(Attributes.SelectMany(a => a.Outline())).DefaultIfEmpty(Position);
        }

        /// <summary>
        /// Rotation and ScaleFactor stay unchanged here, while the host folds the matrix's rotation
        /// and scale into them.
        /// </summary>
        public override void TransformBy(Matrix3d m)
        {
            Position = m.Apply(Position);
            foreach (AttributeReference att in Attributes)
            {
                att.TransformBy(m);
            }
        }

        internal override IEnumerable<long> OwnedHandles() => base.OwnedHandles().Concat(m_lstAttributes);
    }

    public class Shape : Entity
    {
        public Point3d Position { get; set; }
        public double Size { get; set; } = 1;
        public string Name { get; set; } = "";
        public short ShapeNumber { get; set; }
        public ObjectId StyleId { get; set; }
        internal override IEnumerable<Point3d> Outline() => new[] { Position, Position + new Vector3d(Size, Size, 0) };
        /// <summary>
        /// Only the position moves; the host also scales the size.
        /// </summary>
        public override void TransformBy(Matrix3d m) => Position = m.Apply(Position);
    }

    public class RasterImage : Entity
    {
        public ObjectId ImageDefId { get; set; }
        public CoordinateSystem3d Orientation { get; set; } = new CoordinateSystem3d(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public string Path => ImageDefId.IsNull || ImageDefId.IsErased ? "" : ((RasterImageDef)ImageDefId.Database.Lookup(ImageDefId.Handle.Value)).SourceFileName;
        internal override string DxfName => "IMAGE";

        /// <summary>
        /// Does nothing in this stub; the host turns its image reactors on or off.
        /// </summary>
        public static void EnableReactors(bool enable) { }

        public void AssociateRasterDef(RasterImageDef def) => ImageDefId = def.ObjectId;

        internal override IEnumerable<Point3d> Outline()
        {
            CoordinateSystem3d cs = Orientation;
            return new[] { cs.Origin, cs.Origin + cs.Xaxis, cs.Origin + cs.Yaxis, cs.Origin + cs.Xaxis + cs.Yaxis };
        }
    }

    /// <summary>A paper-space viewport: its box on the sheet and the model area it shows.</summary>
    public class Viewport : Entity
    {
        internal List<long> m_lstFrozenLayers = new List<long>();

        public Point3d CenterPoint { get; set; }
        public double Width { get; set; } = 100;
        public double Height { get; set; } = 100;
        public Point2d ViewCenter { get; set; }
        public double ViewHeight { get; set; } = 100;
        public int Number { get; set; } = 1;
        public bool On { get; set; } = true;

        public bool IsLayerFrozenInViewport(ObjectId layerId) => m_lstFrozenLayers.Contains(layerId.Handle.Value);

        public void FreezeLayersInViewport(IEnumerator layerIds)
        {
            while (layerIds.MoveNext())
            {
                long h = ((ObjectId)layerIds.Current).Handle.Value;
                if (!m_lstFrozenLayers.Contains(h))
                {
                    m_lstFrozenLayers.Add(h);
                }
            }
        }

        public void ThawLayersInViewport(IEnumerator layerIds)
        {
            while (layerIds.MoveNext())
            {
                m_lstFrozenLayers.Remove(((ObjectId)layerIds.Current).Handle.Value);
            }
        }

        internal override IEnumerable<Point3d> Outline() => new[] { CenterPoint - new Vector3d(Width / 2, Height / 2, 0), CenterPoint + new Vector3d(Width / 2, Height / 2, 0) };
    }

    /// <summary>Dimensions and tables are not drawn by the stand-in; the types exist for the code's type tests.</summary>
    public abstract class Dimension : Entity
    {
        /// <summary>
        /// Empty here; the host rebuilds the dimension's graphics.
        /// </summary>
        public void RecomputeDimensionBlock(bool forceUpdate) { }
    }

    public abstract class Table : Entity
    {
        /// <summary>
        /// Empty here; the host rebuilds the table's graphics.
        /// </summary>
        public void RecomputeTableBlock(bool forceUpdate) { }
    }
}
