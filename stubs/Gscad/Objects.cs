// Stand-in for the CAD host's non-graphical objects (Gssoft.Gscad.DatabaseServices):
// dictionaries, Xrecords, layouts, groups, image definitions and the drawing's summary info.
using System.Collections;
using System.Collections.Specialized;
using Gssoft.Gscad.Runtime;

namespace Gssoft.Gscad.DatabaseServices
{
    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
        public string Key { get; }
        public ObjectId Value { get; }
    }

    public class DbDictionaryEnumerator : IDictionaryEnumerator
    {
        readonly DBDictionaryEntry[] m_entries;
        int m_i = -1;
        internal DbDictionaryEnumerator(DBDictionaryEntry[] entries) { m_entries = entries; }
        public bool MoveNext() => ++m_i < m_entries.Length;
        public void Reset() => m_i = -1;
        public DBDictionaryEntry Current => m_entries[m_i];
        object IEnumerator.Current => Current;
        public string Key => Current.Key;
        public ObjectId Value => Current.Value;
        object IDictionaryEnumerator.Key => Key;
        object IDictionaryEnumerator.Value => Value;
        public DictionaryEntry Entry => new DictionaryEntry(Key, Value);
    }

    /// <summary>Keys are unique without regard to case; entries keep the order they were added in.</summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        internal List<string> m_lstKeys = new List<string>();
        internal List<long> m_lstValues = new List<long>();

        public bool TreatElementsAsHard { get; set; }
        internal override string DxfName => "DICTIONARY";

        int IndexOf(string key) => m_lstKeys.FindIndex(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase));

        DBDictionaryEntry[] Entries => m_lstKeys.Select((k, i) => new DBDictionaryEntry(k, new ObjectId(m_db, m_lstValues[i]))).Where(e => !e.Value.IsErased).ToArray();

        public int Count => Entries.Length;

        public bool Contains(string key) => IndexOf(key) >= 0 && !new ObjectId(m_db, m_lstValues[IndexOf(key)]).IsErased;

        public bool Contains(ObjectId id) => id.Database == m_db && m_lstValues.Contains(id.Handle.Value);

        /// <summary>A missing key throws, as on the host.</summary>
        public ObjectId GetAt(string key) => Contains(key) ? new ObjectId(m_db, m_lstValues[IndexOf(key)]) : throw new Runtime.Exception(ErrorStatus.KeyNotFound, key);

        public ObjectId this[string key] => GetAt(key);

        public string NameAt(ObjectId id)
        {
            int i = id.Database == m_db ? m_lstValues.IndexOf(id.Handle.Value) : -1;
            return i < 0 ? throw new Runtime.Exception(ErrorStatus.KeyNotFound) : m_lstKeys[i];
        }

        /// <summary>Adds or replaces the entry; a replaced object is erased.</summary>
        public ObjectId SetAt(string key, DBObject value)
        {
            if (m_db == null)
            {
                throw new Runtime.Exception(ErrorStatus.NotInDatabase);
            }
            m_db.TransactionManager.TopTransaction?.Track(this, true);
            ObjectId id = value.m_db == null ? m_db.AddObject(value, this) : value.ObjectId;
            value.m_nOwner = m_nHandle;
            int i = IndexOf(key);
            if (i >= 0)
            {
                DBObject old = m_db.Lookup(m_lstValues[i]);
                if (old != null && old != value)
                {
                    old.Erase();
                }
                m_lstKeys.RemoveAt(i);
                m_lstValues.RemoveAt(i);
            }
            m_lstKeys.Add(key);
            m_lstValues.Add(id.Handle.Value);
            return id;
        }

        /// <summary>Takes the entry out of the dictionary; the object itself stays.</summary>
        public ObjectId Remove(string key)
        {
            ObjectId id = GetAt(key);
            Remove(id);
            return id;
        }

        public void Remove(ObjectId id)
        {
            int i = id.Database == m_db ? m_lstValues.IndexOf(id.Handle.Value) : -1;
            if (i < 0)
            {
                throw new Runtime.Exception(ErrorStatus.KeyNotFound);
            }
            m_db.TransactionManager.TopTransaction?.Track(this, true);
            m_lstKeys.RemoveAt(i);
            m_lstValues.RemoveAt(i);
        }

        public void CopyTo(DBDictionaryEntry[] array, int index) => Entries.CopyTo(array, index);

        public DbDictionaryEnumerator GetEnumerator() => new DbDictionaryEnumerator(Entries);
        IEnumerator<DBDictionaryEntry> IEnumerable<DBDictionaryEntry>.GetEnumerator() => ((IEnumerable<DBDictionaryEntry>)Entries).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Entries.GetEnumerator();

        internal override IEnumerable<long> OwnedHandles() => base.OwnedHandles().Concat(m_lstValues);
    }

    public class Xrecord : DBObject
    {
        internal TypedValue[] m_data = Array.Empty<TypedValue>();

        public ResultBuffer Data
        {
            get => new ResultBuffer(m_data);
            set => m_data = value?.AsArray() ?? Array.Empty<TypedValue>();
        }
    }

    public class Layout : DBObject
    {
        public string LayoutName { get; set; }
        public int TabOrder { get; set; }
        public ObjectId BlockTableRecordId { get; set; }
    }

    public class Group : DBObject
    {
        internal List<long> m_lstEntities = new List<long>();

        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public bool Selectable { get; set; } = true;

        public void Append(ObjectId id)
        {
            m_db?.TransactionManager.TopTransaction?.Track(this, true);
            m_lstEntities.Add(id.Handle.Value);
        }

        public void Append(ObjectIdCollection ids)
        {
            foreach (ObjectId id in ids)
            {
                Append(id);
            }
        }

        public ObjectId[] GetAllEntityIds() => m_lstEntities.Select(h => new ObjectId(m_db, h)).Where(id => !id.IsErased).ToArray();

        public int NumEntities => GetAllEntityIds().Length;
    }

    public class RasterImageDef : DBObject
    {
        public const string ImageDictionaryName = "ACAD_IMAGE_DICT";

        public string SourceFileName { get; set; } = "";
        public bool IsLoaded { get; set; }

        /// <summary>Loads the image file; a missing file throws, as on the host.</summary>
        public void Load()
        {
            // This only checks that the file exists and then sets IsLoaded; unlike the host, it
            // reads no image data.
            if (!File.Exists(SourceFileName))
            {
                throw new Runtime.Exception(ErrorStatus.FileNotFound, SourceFileName);
            }
            IsLoaded = true;
        }

        /// <summary>
        /// modifyDatabase is ignored; only the flag is cleared.
        /// </summary>
        public void Unload(bool modifyDatabase) => IsLoaded = false;

        /// <summary>Erasing the definition erases the images that show it, as the host's image reactors do.</summary>
        public override void Erase(bool erasing)
        {
            base.Erase(erasing);
            foreach (RasterImage image in erasing && m_db != null ? m_db.AllObjects.OfType<RasterImage>().Where(i => i.ImageDefId == ObjectId && !i.IsErased) : [])
            {
                image.Erase();
            }
        }

        public static ObjectId GetImageDictionary(Database db)
        {
            DBDictionary nod = (DBDictionary)db.Lookup(db.NamedObjectsDictionaryId.Handle.Value);
            return nod.Contains(ImageDictionaryName) ? nod.GetAt(ImageDictionaryName) : ObjectId.Null;
        }

        public static ObjectId CreateImageDictionary(Database db)
        {
            ObjectId id = GetImageDictionary(db);
            if (id.IsNull)
            {
                DBDictionary nod = (DBDictionary)db.Lookup(db.NamedObjectsDictionaryId.Handle.Value);
                id = nod.SetAt(ImageDictionaryName, new DBDictionary());
            }
            return id;
        }

        /// <summary>The file's name without folder and extension, numbered when already used.</summary>
        public static string SuggestName(DBDictionary imageDictionary, string filePath)
        {
            string szBase = Path.GetFileNameWithoutExtension(filePath.Replace('\\', '/'));
            string szName = szBase;
            for (int i = 1; imageDictionary.Contains(szName); ++i)
            {
                szName = szBase + "_" + i;
            }
            return szName;
        }

        internal override string DxfName => "IMAGEDEF";
    }

    public class DatabaseSummaryInfo
    {
        internal DatabaseSummaryInfo(DatabaseSummaryInfoBuilder builder)
        {
            Title = builder.Title;
            Subject = builder.Subject;
            Author = builder.Author;
            Keywords = builder.Keywords;
            Comments = builder.Comments;
            LastSavedBy = builder.LastSavedBy;
            RevisionNumber = builder.RevisionNumber;
            HyperlinkBase = builder.HyperlinkBase;
            m_custom = new OrderedDictionary();
            foreach (DictionaryEntry entry in builder.CustomPropertyTable)
            {
                m_custom.Add(entry.Key, entry.Value);
            }
        }

        readonly OrderedDictionary m_custom;

        public string Title { get; }
        public string Subject { get; }
        public string Author { get; }
        public string Keywords { get; }
        public string Comments { get; }
        public string LastSavedBy { get; }
        public string RevisionNumber { get; }
        public string HyperlinkBase { get; }
        public IDictionaryEnumerator CustomProperties => m_custom.GetEnumerator();
    }

    public class DatabaseSummaryInfoBuilder
    {
        public DatabaseSummaryInfoBuilder() { }

        public DatabaseSummaryInfoBuilder(DatabaseSummaryInfo info)
        {
            Title = info.Title;
            Subject = info.Subject;
            Author = info.Author;
            Keywords = info.Keywords;
            Comments = info.Comments;
            LastSavedBy = info.LastSavedBy;
            RevisionNumber = info.RevisionNumber;
            HyperlinkBase = info.HyperlinkBase;
            IDictionaryEnumerator e = info.CustomProperties;
            while (e.MoveNext())
            {
                CustomPropertyTable.Add(e.Key, e.Value);
            }
        }

        public string Title { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Author { get; set; } = "";
        public string Keywords { get; set; } = "";
        public string Comments { get; set; } = "";
        public string LastSavedBy { get; set; } = "";
        public string RevisionNumber { get; set; } = "";
        public string HyperlinkBase { get; set; } = "";
        public IDictionary CustomPropertyTable { get; } = new OrderedDictionary();

        public DatabaseSummaryInfo ToDatabaseSummaryInfo() => new DatabaseSummaryInfo(this);
    }
}
