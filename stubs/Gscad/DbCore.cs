// Stand-in for the CAD host's drawing database (Gssoft.Gscad.DatabaseServices): object ids and
// handles, database objects, transactions with commit and roll-back, result buffers. The drawing
// lives in memory; DrawingFile.cs reads and writes it as the stand-in's plain XML drawing file.
using System.Collections;
using System.Reflection;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    /// <summary>
    /// Imitates the host's database core in memory. An ObjectId pairs a database with a handle and
    /// resolves it through Database.Lookup. Each transaction snapshots an object by reflection the
    /// first time it opens it. A nested commit hands those snapshots to the enclosing transaction,
    /// while an abort restores them and removes the objects it created.
    /// </summary>
    public enum OpenMode { ForRead = 0, ForWrite = 1, ForNotify = 2 }

    public struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        readonly long m_nHandle;

        internal ObjectId(Database db, long nHandle) { Database = db; m_nHandle = nHandle; }

        public static ObjectId Null => default;
        public Database Database { get; }
        public Handle Handle => new Handle(m_nHandle);
        public bool IsNull => Database == null;
        public bool IsValid => !IsNull && Database.Lookup(m_nHandle) != null;
        public bool IsErased => Database?.Lookup(m_nHandle)?.IsErased ?? false;
        public RXClass ObjectClass => Database?.Lookup(m_nHandle)?.GetRXClass();

        /// <summary>Opens the object in the top transaction of its database, or outside any.</summary>
        public DBObject GetObject(OpenMode mode)
        {
            Transaction trans = Database?.TransactionManager.TopTransaction;
            // With no active transaction this opens the object directly, whereas the host's
            // ObjectId.GetObject needs an active transaction and throws without one.
            return trans != null ? trans.GetObject(this, mode) : Database.Open(this, false);
        }

        public bool Equals(ObjectId other) => Database == other.Database && m_nHandle == other.m_nHandle;
        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(Database, m_nHandle);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        public override string ToString() => "(" + m_nHandle + ")";
    }

    public class ObjectIdCollection : IEnumerable, IDisposable
    {
        readonly List<ObjectId> m_lstIds = new List<ObjectId>();
        public ObjectIdCollection() { }
        public ObjectIdCollection(ObjectId[] ids) { m_lstIds.AddRange(ids); }
        public int Add(ObjectId id) { m_lstIds.Add(id); return m_lstIds.Count - 1; }
        public int Count => m_lstIds.Count;
        public ObjectId this[int i] => m_lstIds[i];
        public bool Contains(ObjectId id) => m_lstIds.Contains(id);
        public void Remove(ObjectId id) => m_lstIds.Remove(id);
        public IEnumerator GetEnumerator() => m_lstIds.GetEnumerator();
        public void Dispose() { }
    }

    public enum DxfCode
    {
        Operator = -4,
        Start = 0,
        Text = 1,
        BlockName = 2,
        LayerName = 8,
        XCoordinate = 10,
        Real = 40,
        HasSubentities = 66,
        Int32 = 90,
        Bool = 290,
        SoftPointerId = 330,
        LayoutName = 410,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public TypedValue(int typeCode) : this(typeCode, null) { }
        public short TypeCode { get; }
        public object Value { get; }
        public override string ToString() => "(" + TypeCode + "," + Value + ")";
    }

    public class ResultBuffer : IEnumerable, IDisposable
    {
        readonly List<TypedValue> m_lstValues = new List<TypedValue>();
        public ResultBuffer() { }
        public ResultBuffer(params TypedValue[] values) { m_lstValues.AddRange(values); }
        public void Add(TypedValue value) => m_lstValues.Add(value);
        public TypedValue[] AsArray() => m_lstValues.ToArray();
        public IEnumerator GetEnumerator() => m_lstValues.GetEnumerator();
        public void Dispose() { }
    }

    /// <summary>
    /// A database-resident object. Its state lives in its fields; a transaction keeps a copy of
    /// every object it opens and puts it back when it is aborted.
    /// </summary>
    public abstract class DBObject : IDisposable
    {
        internal Database m_db;
        internal long m_nHandle;
        internal long m_nOwner;
        internal long m_nExtDict;
        internal bool m_bErased;
        internal TypedValue[] m_xdata = Array.Empty<TypedValue>();

        public ObjectId ObjectId => m_db == null ? ObjectId.Null : new ObjectId(m_db, m_nHandle);
        public ObjectId Id => ObjectId;
        public Handle Handle => new Handle(m_nHandle);
        public ObjectId OwnerId => m_db == null || m_nOwner == 0 ? ObjectId.Null : new ObjectId(m_db, m_nOwner);
        public Database Database => m_db;
        public bool IsErased => m_bErased;
        public ObjectId ExtensionDictionary => m_nExtDict == 0 ? ObjectId.Null : new ObjectId(m_db, m_nExtDict);

        public void CreateExtensionDictionary()
        {
            if (m_nExtDict != 0)
            {
                return;
            }
            if (m_db == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            m_nExtDict = m_db.AddObject(new DBDictionary(), this).Handle.Value;
        }

        /// <summary>
        /// This stub does not check the current open mode, unlike the host, which throws when the
        /// object is already open for write.
        /// </summary>
        public void UpgradeOpen() => m_db?.TransactionManager.TopTransaction?.Track(this, true);
        /// <summary>
        /// This has an empty body in the stub, so the object stays as it was; in the host,
        /// DowngradeOpen turns a write-open object back to read.
        /// </summary>
        public void DowngradeOpen() { }
        public void Erase() => Erase(true);
        public virtual void Erase(bool erasing)
        {
            m_db?.TransactionManager.TopTransaction?.Track(this, true);
            m_bErased = erasing;
        }

        /// <summary>The extended data of every application, as 1001 groups followed by their values.</summary>
        public ResultBuffer XData
        {
            get => m_xdata.Length == 0 ? null : new ResultBuffer(m_xdata);
            // This setter accepts any application name, while the host throws when an application
            // in the buffer is not registered in the RegApp table.
            set
            {
                // Setting the data of an application replaces that application's group only.
                TypedValue[] newData = value?.AsArray() ?? Array.Empty<TypedValue>();
                List<TypedValue> lstKept = new List<TypedValue>();
                HashSet<string> setApps = new HashSet<string>(newData.Where(tv => tv.TypeCode == 1001).Select(tv => tv.Value as string), StringComparer.OrdinalIgnoreCase);
                bool bKeep = true;
                foreach (TypedValue tv in m_xdata)
                {
                    if (tv.TypeCode == 1001)
                    {
                        bKeep = !setApps.Contains(tv.Value as string);
                    }
                    if (bKeep)
                    {
                        lstKept.Add(tv);
                    }
                }
                // An application group with no values left is dropped.
                TypedValue[] added = newData.Where((tv, i) => tv.TypeCode != 1001 || (i + 1 < newData.Length && newData[i + 1].TypeCode != 1001)).ToArray();
                m_xdata = lstKept.Concat(added).ToArray();
            }
        }

        public ResultBuffer GetXDataForApplication(string app)
        {
            List<TypedValue> lstResult = new List<TypedValue>();
            bool bIn = false;
            foreach (TypedValue tv in m_xdata)
            {
                if (tv.TypeCode == 1001)
                {
                    bIn = string.Equals(tv.Value as string, app, StringComparison.OrdinalIgnoreCase);
                }
                if (bIn)
                {
                    lstResult.Add(tv);
                }
            }
            return lstResult.Count == 0 ? null : new ResultBuffer(lstResult.ToArray());
        }

        /// <summary>A copy of the object that is not in any database.</summary>
        public virtual object Clone()
        {
            DBObject copy = Copy();
            copy.m_db = null;
            copy.m_nHandle = 0;
            copy.m_nOwner = 0;
            copy.m_nExtDict = 0;
            return copy;
        }

        public RXClass GetRXClass() => new RXClass(GetType().Name, DxfName);

        internal virtual string DxfName => GetType().Name.ToUpperInvariant();

        public void Dispose() { }

        /// <summary>A member-wise copy whose lists and dictionaries are copies too.</summary>
        internal DBObject Copy()
        {
            DBObject copy = (DBObject)MemberwiseClone();
            foreach (FieldInfo field in AllFields(GetType()))
            {
                object value = field.GetValue(copy);
                if (value is IList && !field.FieldType.IsArray)
                {
                    field.SetValue(copy, Activator.CreateInstance(field.FieldType, value));
                }
            }
            return copy;
        }

        /// <summary>Puts back the state kept by Copy.</summary>
        internal void RestoreFrom(DBObject saved)
        {
            foreach (FieldInfo field in AllFields(GetType()))
            {
                field.SetValue(this, field.GetValue(saved));
            }
        }

        static IEnumerable<FieldInfo> AllFields(Type type)
        {
            for (; type != typeof(object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    yield return field;
                }
            }
        }

        /// <summary>Ids of the objects this one owns (entities of a block, records of a table ...).</summary>
        internal virtual IEnumerable<long> OwnedHandles()
        {
            if (m_nExtDict != 0)
            {
                yield return m_nExtDict;
            }
        }

        /// <summary>Ids this object refers to, renumbered when a drawing is copied into another.</summary>
        internal virtual void RemapReferences(Func<long, long> map) { }
    }

    public class Transaction : IDisposable
    {
        readonly TransactionManager m_manager;
        // The state of every object this transaction opened, as it was when first opened.
        readonly Dictionary<DBObject, DBObject> m_dicSaved = new Dictionary<DBObject, DBObject>();
        readonly HashSet<DBObject> m_setWritten = new HashSet<DBObject>();
        readonly List<DBObject> m_lstCreated = new List<DBObject>();
        bool m_bCommitted;
        bool m_bEnded;

        internal Transaction(TransactionManager manager) { m_manager = manager; }

        public TransactionManager TransactionManager => m_manager;

        public DBObject GetObject(ObjectId id, OpenMode mode) => GetObject(id, mode, false);

        /// <summary>Layers are never refused here, so forceOpenOnLockedLayer changes nothing.</summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer) => GetObject(id, mode, openErased);

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            if (id.IsNull)
            {
                throw new Runtime.Exception(ErrorStatus.NullObjectId);
            }
            DBObject obj = id.Database.Open(id, openErased);
            Track(obj, mode == OpenMode.ForWrite);
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (obj.m_db == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            if (!add)
            {
                obj.m_bErased = true;
            }
        }

        internal void Track(DBObject obj, bool bWrite)
        {
            if (!m_dicSaved.ContainsKey(obj))
            {
                m_dicSaved[obj] = obj.Copy();
            }
            if (bWrite)
            {
                m_setWritten.Add(obj);
            }
        }

        internal void TrackCreated(DBObject obj)
        {
            m_lstCreated.Add(obj);
            m_setWritten.Add(obj);
        }

        /// <summary>
        /// Here the transaction stays on the manager's stack until it is disposed, so it is still
        /// TopTransaction after Commit; in the host, Commit ends the transaction at once.
        /// </summary>
        public void Commit()
        {
            m_bCommitted = true;
            Transaction outer = m_manager.Outer(this);
            if (outer != null)
            {
                // The changes become part of the enclosing transaction.
                foreach (KeyValuePair<DBObject, DBObject> pair in m_dicSaved)
                {
                    outer.m_dicSaved.TryAdd(pair.Key, pair.Value);
                }
                outer.m_lstCreated.AddRange(m_lstCreated);
                outer.m_setWritten.UnionWith(m_setWritten);
            }
            else
            {
                foreach (DBObject obj in m_setWritten.ToList())
                {
                    obj.m_db?.RaiseObjectModified(obj);
                }
            }
            m_dicSaved.Clear();
            m_setWritten.Clear();
            m_lstCreated.Clear();
        }

        public void Abort()
        {
            foreach (KeyValuePair<DBObject, DBObject> pair in m_dicSaved)
            {
                pair.Key.RestoreFrom(pair.Value);
            }
            foreach (DBObject obj in m_lstCreated)
            {
                obj.m_db?.Remove(obj);
            }
            m_dicSaved.Clear();
            m_setWritten.Clear();
            m_lstCreated.Clear();
            End();
        }

        void End()
        {
            if (!m_bEnded)
            {
                m_bEnded = true;
                m_manager.Pop(this);
            }
        }

        public void Dispose()
        {
            if (m_bEnded)
            {
                return;
            }
            // Disposing a transaction that was never committed aborts it.
            if (!m_bCommitted)
            {
                Abort();
                return;
            }
            Commit();
            End();
        }
    }

    public class TransactionManager
    {
        readonly List<Transaction> m_lstOpen = new List<Transaction>();

        public Transaction StartTransaction()
        {
            Transaction trans = new Transaction(this);
            m_lstOpen.Add(trans);
            return trans;
        }

        public Transaction TopTransaction => m_lstOpen.Count == 0 ? null : m_lstOpen[^1];
        public int NumberOfActiveTransactions => m_lstOpen.Count;

        /// <summary>
        /// With no open transaction, TopTransaction is null and this throws NullReferenceException
        /// rather than the host's no-active-transactions error.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode) => TopTransaction.GetObject(id, mode);

        public void AddNewlyCreatedDBObject(DBObject obj, bool add) => TopTransaction.AddNewlyCreatedDBObject(obj, add);

        internal Transaction Outer(Transaction trans)
        {
            int i = m_lstOpen.IndexOf(trans);
            return i > 0 ? m_lstOpen[i - 1] : null;
        }

        internal void Pop(Transaction trans) => m_lstOpen.Remove(trans);
    }
}
