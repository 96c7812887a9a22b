// Stand-in for the CAD host's symbol tables and their records (Gssoft.Gscad.DatabaseServices).
// Names are compared without regard to case, as the host does.
using System.Collections;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public abstract class SymbolTable : DBObject, IEnumerable
    {
        internal List<long> m_lstRecords = new List<long>();

        IEnumerable<SymbolTableRecord> Records => m_lstRecords.Select(h => m_db.Lookup(h)).OfType<SymbolTableRecord>().Where(r => !r.IsErased);

        SymbolTableRecord Find(string name) => Records.FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

        public bool Has(string name) => Find(name) != null;

        public bool Has(ObjectId id) => !id.IsNull && id.Database == m_db && m_lstRecords.Contains(id.Handle.Value) && !id.IsErased;

        /// <summary>The id of the record with this name; a missing name throws, as on the host.</summary>
        public ObjectId this[string name] => Find(name)?.ObjectId ?? throw new Runtime.Exception(ErrorStatus.KeyNotFound, name);

        public ObjectId Add(SymbolTableRecord record)
        {
            // The host takes unnamed block records (RedirXrefs adds one as a placeholder) and unnamed
            // shape-file styles, as loading a shape file makes them.
            bool bUnnamed = string.IsNullOrEmpty(record.Name);
            if (bUnnamed && record is not BlockTableRecord && record is not TextStyleTableRecord { IsShapeFile: true })
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput, "A record needs a name.");
            }
            if (!bUnnamed && Has(record.Name))
            {
                throw new Runtime.Exception(ErrorStatus.DuplicateKey, record.Name);
            }
            ObjectId id = m_db.AddObject(record, this);
            m_lstRecords.Add(id.Handle.Value);
            return id;
        }

        public IEnumerator GetEnumerator() => Records.Select(r => r.ObjectId).ToList().GetEnumerator();

        internal override IEnumerable<long> OwnedHandles() => base.OwnedHandles().Concat(m_lstRecords);
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = "";
    }

    public class BlockTable : SymbolTable { }
    public class LayerTable : SymbolTable
    {
        /// <summary>
        /// Enumeration in this stub never skips hidden layers, so IncludingHidden is the same
        /// table. In AutoCAD-style hosts, enumerating the plain layer table leaves hidden layers
        /// out, and only this view lists them.
        /// </summary>
        public LayerTable IncludingHidden => this;
    }
    public class TextStyleTable : SymbolTable { }
    public class LinetypeTable : SymbolTable { }
    public class RegAppTable : SymbolTable { }
    public class ViewTable : SymbolTable { }
    public class ViewportTable : SymbolTable { }

    public class RegAppTableRecord : SymbolTableRecord { }

    public class LinetypeTableRecord : SymbolTableRecord
    {
        public string AsciiDescription { get; set; }
    }

    public class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public LineWeight LineWeight { get; set; } = LineWeight.ByLineWeightDefault;
        public bool IsLocked { get; set; }
        public bool IsFrozen { get; set; }
        public bool IsOff { get; set; }
        public bool IsHidden { get; set; }
    }

    public class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = "";
        public string BigFontFileName { get; set; } = "";
        public bool IsShapeFile { get; set; }
        public double TextSize { get; set; }
        public double XScale { get; set; } = 1;
    }

    public class BlockTableRecord : SymbolTableRecord, IEnumerable
    {
        internal List<long> m_lstEntities = new List<long>();

        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        public Point3d Origin { get; set; }
        public bool Explodable { get; set; } = true;
        public string PathName { get; set; } = "";
        public bool IsFromExternalReference { get; set; }
        public bool IsFromOverlayReference { get; set; }
        public ObjectId LayoutId { get; set; }
        public bool IsLayout => !LayoutId.IsNull;
        public bool IsAnonymous => Name != null && Name.StartsWith("*");
        public bool HasAttributeDefinitions => Entities.Any(e => e is AttributeDefinition);

        internal IEnumerable<Entity> Entities => m_lstEntities.Select(h => m_db.Lookup(h)).OfType<Entity>().Where(e => !e.IsErased);

        public ObjectId AppendEntity(Entity entity)
        {
            if (m_db == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            ObjectId id = m_db.AddObject(entity, this);
            m_lstEntities.Add(id.Handle.Value);
            if (string.IsNullOrEmpty(entity.Layer))
            {
                entity.Layer = ((SymbolTableRecord)m_db.Lookup(m_db.Clayer.Handle.Value)).Name;
            }
            m_db.RaiseObjectAppended(entity);
            return id;
        }

        /// <summary>The block references that insert this block, in every block of the drawing.</summary>
        public ObjectIdCollection GetBlockReferenceIds(bool directOnly, bool forceValidity)
        {
            // This stub ignores directOnly and forceValidity and returns only references that
            // insert this block itself. On the host, directOnly false also takes in references to
            // blocks that nest this one.
            ObjectIdCollection ids = new ObjectIdCollection();
            foreach (BlockReference blockRef in m_db.AllObjects.OfType<BlockReference>())
            {
                if (!blockRef.IsErased && blockRef.BlockTableRecord == ObjectId && !(blockRef.OwnerId.IsErased))
                {
                    ids.Add(blockRef.ObjectId);
                }
            }
            return ids;
        }

        public IEnumerator GetEnumerator() => Entities.Select(e => e.ObjectId).ToList().GetEnumerator();

        internal override IEnumerable<long> OwnedHandles() => base.OwnedHandles().Concat(m_lstEntities);
    }

    /// <summary>The view fields shared by views and tiled viewports: the area shown, in drawing units.</summary>
    public abstract class AbstractViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }
        public double Height { get; set; } = 1000;
        public double Width { get; set; } = 1000;
        public Point3d Target { get; set; }
        public Vector3d ViewDirection { get; set; } = new Vector3d(0, 0, 1);
        public double ViewTwist { get; set; }
    }

    public class ViewTableRecord : AbstractViewTableRecord { }

    /// <summary>A tiled model-space viewport; the active ones are named *Active.</summary>
    public class ViewportTableRecord : AbstractViewTableRecord
    {
        public int Number { get; set; } = 2;
    }
}
