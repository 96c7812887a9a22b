// Stand-in for the CAD host's drawing database (Gssoft.Gscad.DatabaseServices.Database): the
// objects of one drawing in memory, keyed by handle, with the tables and dictionaries every
// drawing has. ReadDwgFile and SaveAs use the stand-in's XML drawing file (DrawingFile.cs).
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public enum DwgVersion { Current = 0, AC1015 = 23, AC1018 = 25, AC1021 = 27, AC1024 = 29, AC1027 = 31, AC1032 = 33 }

    public enum FileOpenMode { OpenTryForReadShare = 1, OpenForReadAndReadShare = 1, OpenForReadAndWriteNoShare = 2, OpenForReadAndAllShare = 3 }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject obj) { DBObject = obj; }
        public DBObject DBObject { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    public class DatabaseIOEventArgs : EventArgs
    {
        public DatabaseIOEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public delegate void DatabaseIOEventHandler(object sender, DatabaseIOEventArgs e);

    public class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new HostApplicationServices();
        public static Database WorkingDatabase { get; set; }

        /// <summary>The per-user key of the host program in the registry (Windows only).</summary>
        public string UserRegistryProductRootKey => @"Software\Gscad\Host\R1\Profile";
    }

    public class Database : IDisposable
    {
        readonly Dictionary<long, DBObject> m_dicObjects = new Dictionary<long, DBObject>();
        internal long m_nNextHandle = 1;
        internal long m_nBlockTable, m_nLayerTable, m_nTextStyleTable, m_nLinetypeTable, m_nRegAppTable, m_nViewTable, m_nViewportTable, m_nNamedObjects;
        internal long m_nClayer;
        DatabaseSummaryInfo m_summary = new DatabaseSummaryInfoBuilder().ToDatabaseSummaryInfo();

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            if (buildDefaultDrawing)
            {
                EnsureDefaults();
            }
        }

        public TransactionManager TransactionManager { get; } = new TransactionManager();
        public string Filename { get; private set; } = "";

        public ObjectId BlockTableId => Id(m_nBlockTable);
        public ObjectId LayerTableId => Id(m_nLayerTable);
        public ObjectId TextStyleTableId => Id(m_nTextStyleTable);
        public ObjectId LinetypeTableId => Id(m_nLinetypeTable);
        public ObjectId RegAppTableId => Id(m_nRegAppTable);
        public ObjectId ViewTableId => Id(m_nViewTable);
        public ObjectId ViewportTableId => Id(m_nViewportTable);
        public ObjectId NamedObjectsDictionaryId => Id(m_nNamedObjects);
        public ObjectId LayoutDictionaryId => NamedObjects.GetAt("ACAD_LAYOUT");
        public ObjectId GroupDictionaryId => NamedObjects.GetAt("ACAD_GROUP");

        public ObjectId Clayer
        {
            get => Id(m_nClayer);
            set => m_nClayer = value.Handle.Value;
        }

        /// <summary>True while model space is current; false while a paper layout is.</summary>
        public bool TileMode { get; set; } = true;

        /// <summary>The name of the paper layout shown when TileMode is off.</summary>
        internal string m_szPaperLayout = "Layout1";

        /// <summary>CVPORT of this drawing: 1 for paper space, 2 or more for a model-space viewport.</summary>
        internal short m_nCvport = 2;

        public ObjectId CurrentSpaceId => TileMode ? Blocks[BlockTableRecord.ModelSpace] : LayoutBlock(m_szPaperLayout);

        public DatabaseSummaryInfo SummaryInfo
        {
            get => m_summary;
            set => m_summary = value;
        }

        public event ObjectEventHandler ObjectModified;
        public event ObjectEventHandler ObjectAppended;
        public event DatabaseIOEventHandler BeginSave;
        public event EventHandler SaveComplete;

        ObjectId Id(long h) => h == 0 ? ObjectId.Null : new ObjectId(this, h);
        internal DBDictionary NamedObjects => (DBDictionary)Lookup(m_nNamedObjects);
        internal BlockTable Blocks => (BlockTable)Lookup(m_nBlockTable);
        internal IEnumerable<DBObject> AllObjects => m_dicObjects.Values.ToList();

        internal DBObject Lookup(long h) => m_dicObjects.TryGetValue(h, out DBObject obj) ? obj : null;

        internal DBObject Open(ObjectId id, bool openErased)
        {
            DBObject obj = Lookup(id.Handle.Value) ?? throw new Runtime.Exception(ErrorStatus.NullObjectId, "No object " + id);
            return obj.IsErased && !openErased ? throw new Runtime.Exception(ErrorStatus.WasErased) : obj;
        }

        /// <summary>Makes the object resident with the next handle (or the given one) and records it
        /// with the top transaction, so that an abort takes it out again.</summary>
        internal ObjectId AddObject(DBObject obj, DBObject owner, long nHandle = 0)
        {
            if (obj.m_db != null)
            {
                throw new Runtime.Exception(ErrorStatus.AlreadyInDb);
            }
            Transaction trans = TransactionManager.TopTransaction;
            if (owner != null)
            {
                trans?.Track(owner, true);
            }
            obj.m_db = this;
            obj.m_nHandle = nHandle != 0 ? nHandle : m_nNextHandle++;
            m_nNextHandle = Math.Max(m_nNextHandle, obj.m_nHandle + 1);
            obj.m_nOwner = owner?.m_nHandle ?? 0;
            m_dicObjects.Add(obj.m_nHandle, obj);
            trans?.TrackCreated(obj);
            return obj.ObjectId;
        }

        internal void Remove(DBObject obj)
        {
            m_dicObjects.Remove(obj.m_nHandle);
            obj.m_db = null;
        }

        internal void RaiseObjectModified(DBObject obj) => ObjectModified?.Invoke(this, new ObjectEventArgs(obj));
        internal void RaiseObjectAppended(DBObject obj) => ObjectAppended?.Invoke(this, new ObjectEventArgs(obj));

        internal ObjectId LayoutBlock(string szLayout)
        {
            foreach (DBDictionaryEntry entry in (DBDictionary)Lookup(LayoutDictionaryId.Handle.Value))
            {
                if (string.Equals(entry.Key, szLayout, StringComparison.OrdinalIgnoreCase))
                {
                    return ((Layout)Lookup(entry.Value.Handle.Value)).BlockTableRecordId;
                }
            }
            return ObjectId.Null;
        }

        /// <summary>Adds what every drawing has and the drawing lacks: the tables, layer 0, the
        /// Standard text style, model space and one paper layout, the named-object dictionaries,
        /// the active viewport; and a layer for every layer name an entity uses.</summary>
        internal void EnsureDefaults()
        {
            T Root<T>(ref long h) where T : DBObject, new()
            {
                if (h == 0)
                {
                    h = AddObject(new T(), null).Handle.Value;
                }
                return (T)Lookup(h);
            }
            DBDictionary nod = Root<DBDictionary>(ref m_nNamedObjects);
            BlockTable blocks = Root<BlockTable>(ref m_nBlockTable);
            LayerTable layers = Root<LayerTable>(ref m_nLayerTable);
            TextStyleTable styles = Root<TextStyleTable>(ref m_nTextStyleTable);
            LinetypeTable linetypes = Root<LinetypeTable>(ref m_nLinetypeTable);
            RegAppTable regApps = Root<RegAppTable>(ref m_nRegAppTable);
            Root<ViewTable>(ref m_nViewTable);
            ViewportTable viewports = Root<ViewportTable>(ref m_nViewportTable);

            void Record<T>(SymbolTable table, string szName) where T : SymbolTableRecord, new()
            {
                if (!table.Has(szName))
                {
                    table.Add(new T { Name = szName });
                }
            }
            Record<LayerTableRecord>(layers, "0");
            Record<TextStyleTableRecord>(styles, "Standard");
            Record<LinetypeTableRecord>(linetypes, "ByBlock");
            Record<LinetypeTableRecord>(linetypes, "ByLayer");
            Record<LinetypeTableRecord>(linetypes, "Continuous");
            Record<RegAppTableRecord>(regApps, "ACAD");
            Record<ViewportTableRecord>(viewports, "*Active");
            Record<BlockTableRecord>(blocks, BlockTableRecord.ModelSpace);
            Record<BlockTableRecord>(blocks, BlockTableRecord.PaperSpace);
            foreach (string szDict in new[] { "ACAD_LAYOUT", "ACAD_GROUP" })
            {
                if (!nod.Contains(szDict))
                {
                    nod.SetAt(szDict, new DBDictionary());
                }
            }
            DBDictionary layouts = (DBDictionary)Lookup(nod.GetAt("ACAD_LAYOUT").Handle.Value);
            void LayoutOf(string szBlock, string szLayout, int nTab)
            {
                BlockTableRecord block = (BlockTableRecord)Lookup(blocks[szBlock].Handle.Value);
                if (block.LayoutId.IsNull && !layouts.Contains(szLayout))
                {
                    Layout layout = new Layout { LayoutName = szLayout, TabOrder = nTab, BlockTableRecordId = block.ObjectId };
                    block.LayoutId = layouts.SetAt(szLayout, layout);
                }
            }
            LayoutOf(BlockTableRecord.ModelSpace, "Model", 0);
            LayoutOf(BlockTableRecord.PaperSpace, "Layout1", 1);
            foreach (Entity entity in m_dicObjects.Values.OfType<Entity>().Where(e => string.IsNullOrEmpty(e.Layer)))
            {
                entity.Layer = "0";
            }
            foreach (string szLayer in m_dicObjects.Values.OfType<Entity>().Select(e => e.Layer).Where(n => !string.IsNullOrEmpty(n)).Distinct().ToList())
            {
                Record<LayerTableRecord>(layers, szLayer);
            }
            if (m_nClayer == 0 || Lookup(m_nClayer) == null)
            {
                m_nClayer = layers["0"].Handle.Value;
            }
        }

        /// <summary>
        /// createIfNotFound and identifier are ignored in this stub, so an unknown handle always
        /// throws KeyNotFound; in the host, with createIfNotFound set, an unknown handle gives an
        /// id instead.
        /// </summary>
        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            DBObject obj = Lookup(objHandle.Value);
            return obj == null ? throw new Runtime.Exception(ErrorStatus.KeyNotFound, "Unknown handle " + objHandle) : obj.ObjectId;
        }

        /// <summary>
        /// The open mode, the code-page flag and the password are ignored in this stub; it only
        /// checks that the file exists before reading it.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
            {
                throw new Runtime.Exception(ErrorStatus.FileNotFound, fileName);
            }
            DrawingFile.Read(this, fileName);
            Filename = fileName;
        }

        /// <summary>
        /// The version is ignored in this stub, and the file is written in its one format whatever
        /// is asked; the host writes the requested DWG release.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            BeginSave?.Invoke(this, new DatabaseIOEventArgs(fileName));
            DrawingFile.Write(this, fileName);
            Filename = fileName;
            SaveComplete?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Adds an external-reference block pointing at the file.</summary>
        public ObjectId AttachXref(string fileName, string blockName)
        {
            // The file is not read in this stub and need not exist; the host resolves and loads
            // the referenced drawing when it attaches it.
            BlockTableRecord xref = new BlockTableRecord { Name = blockName, PathName = fileName, IsFromExternalReference = true };
            return Blocks.Add(xref);
        }

        /// <summary>Erases the external-reference block and every reference to it.</summary>
        public void DetachXref(ObjectId xrefId)
        {
            BlockTableRecord xref = (BlockTableRecord)Open(xrefId, false);
            foreach (ObjectId refId in xref.GetBlockReferenceIds(true, false))
            {
                Open(refId, false).Erase();
            }
            xref.Erase();
        }

        /// <summary>Makes the external-reference blocks ordinary blocks of this drawing.</summary>
        public void BindXrefs(ObjectIdCollection xrefIds, bool insertBind)
        {
            // insertBind is ignored in this stub, and nothing is copied from the referenced
            // drawing: the block only loses its xref flag and path. The host merges the referenced
            // content into this drawing.
            foreach (ObjectId id in xrefIds)
            {
                BlockTableRecord xref = (BlockTableRecord)Open(id, false);
                xref.IsFromExternalReference = false;
                xref.PathName = "";
            }
        }

        /// <summary>Adds the linetype by name; the stand-in keeps no dash patterns.</summary>
        public void LoadLineTypeFile(string ltName, string fileName)
        {
            LinetypeTable linetypes = (LinetypeTable)Lookup(m_nLinetypeTable);
            if (!linetypes.Has(ltName))
            {
                linetypes.Add(new LinetypeTableRecord { Name = ltName, AsciiDescription = fileName });
            }
        }

        /// <summary>
        /// Empty body in this stub, so undo recording goes on; the host turns it off while disable
        /// is true.
        /// </summary>
        public void DisableUndoRecording(bool disable) { }

        /// <summary>True once Dispose has released the database.</summary>
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Only sets the flag in this stub; nothing is released and the objects stay in memory,
        /// unlike the host, where disposing frees the database.
        /// </summary>
        public void Dispose() => IsDisposed = true;
    }
}
