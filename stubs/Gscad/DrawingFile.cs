// The stand-in's drawing file: plain XML, not DWG. The root <Drawing> holds the summary info, the
// symbol tables and the named-objects dictionary; every object is an element named after its class
// with its saved properties as attributes and the objects it owns as child elements. Handles are
// hexadecimal and may be left out of a hand-written file; ids are written as handles; an insert
// may name its block with Name="...". What a drawing lacks (layer 0, model space ...) is added.
using System.Globalization;
using System.Reflection;
using System.Xml.Linq;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.Geometry;

namespace Gssoft.Gscad.DatabaseServices
{
    /// <summary>Marks a property that is derived from another and not written to the file.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    internal sealed class NotSavedAttribute : Attribute { }

    /// <summary>
    /// Saves and loads a Database as XML by reflection. Each object's public settable properties of
    /// simple types are written as attributes only when they differ from a freshly constructed
    /// instance of its class, and the objects it owns nest as child elements. On reading, ObjectId
    /// properties and insert block names are set in a deferred pass once every handle exists. Read
    /// then assigns the table handles from the top-level elements and calls EnsureDefaults before
    /// restoring the current layer and the paper-space layout.
    /// </summary>
    internal static class DrawingFile
    {
        static readonly CultureInfo s_ci = CultureInfo.InvariantCulture;
        static readonly Dictionary<Type, DBObject> s_dicDefaults = new Dictionary<Type, DBObject>();

        static int Depth(Type t) => t == null ? 0 : 1 + Depth(t.BaseType);

        /// <summary>The settable properties of simple types, those of base classes first.</summary>
        static IEnumerable<PropertyInfo> SavedProperties(Type type) => type.GetProperties(BindingFlags.Public | BindingFlags.Instance).OrderBy(p => Depth(p.DeclaringType))
            .Where(p => p.CanRead && p.GetSetMethod() != null && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<NotSavedAttribute>() == null && IsSimple(p.PropertyType));

        static bool IsSimple(Type t) => t.IsEnum || t == typeof(string) || t == typeof(bool) || t == typeof(int) || t == typeof(short) || t == typeof(double)
            || t == typeof(Point3d) || t == typeof(Point2d) || t == typeof(Vector3d) || t == typeof(ObjectId) || t == typeof(Color) || t == typeof(CoordinateSystem3d);

        static DBObject DefaultOf(Type type)
        {
            if (!s_dicDefaults.TryGetValue(type, out DBObject obj))
            {
                s_dicDefaults[type] = obj = (DBObject)Activator.CreateInstance(type, true);
            }
            return obj;
        }

        static string Format(object value) => value switch
        {
            null => "",
            double d => d.ToString("R", s_ci),
            bool b => b ? "true" : "false",
            Point3d p => Format(p.X) + "," + Format(p.Y) + "," + Format(p.Z),
            Point2d p => Format(p.X) + "," + Format(p.Y),
            Vector3d v => Format(v.X) + "," + Format(v.Y) + "," + Format(v.Z),
            CoordinateSystem3d cs => Format(cs.Origin) + ";" + Format(cs.Xaxis) + ";" + Format(cs.Yaxis),
            ObjectId id => id.IsNull ? "" : id.Handle.ToString(),
            IFormattable f => f.ToString(null, s_ci),
            _ => value.ToString(),
        };

        static double[] Numbers(string s) => s.Split(',', ';').Select(x => double.Parse(x, s_ci)).ToArray();

        /// <summary>Parses a value of the type; ids come back as handles to resolve later.</summary>
        static object Parse(Type t, string s)
        {
            if (t == typeof(string)) return s;
            if (t.IsEnum) return Enum.Parse(t, s, true);
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(int)) return int.Parse(s, s_ci);
            if (t == typeof(short)) return short.Parse(s, s_ci);
            if (t == typeof(double)) return double.Parse(s, s_ci);
            if (t == typeof(Color)) return Color.Parse(s);
            if (t == typeof(long)) return Convert.ToInt64(s, 16);
            double[] n = Numbers(s);
            if (t == typeof(Point2d)) return new Point2d(n[0], n[1]);
            if (t == typeof(Vector3d)) return new Vector3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
            if (t == typeof(CoordinateSystem3d)) return new CoordinateSystem3d(new Point3d(n[0], n[1], n[2]), new Vector3d(n[3], n[4], n[5]), new Vector3d(n[6], n[7], n[8]));
            return new Point3d(n[0], n[1], n.Length > 2 ? n[2] : 0);
        }

        // ---------------------------------------------------------------- writing

        public static void Write(Database db, string szPath)
        {
            DatabaseSummaryInfo info = db.SummaryInfo;
            XElement summary = new XElement("SummaryInfo");
            foreach (PropertyInfo p in typeof(DatabaseSummaryInfo).GetProperties().Where(p => p.PropertyType == typeof(string)))
            {
                if (!string.IsNullOrEmpty((string)p.GetValue(info)))
                {
                    summary.Add(new XAttribute(p.Name, p.GetValue(info)));
                }
            }
            var custom = info.CustomProperties;
            while (custom.MoveNext())
            {
                summary.Add(new XElement("Custom", new XAttribute("Key", custom.Key), new XAttribute("Value", custom.Value ?? "")));
            }
            XElement root = new XElement("Drawing", new XAttribute("Clayer", ((SymbolTableRecord)db.Lookup(db.m_nClayer)).Name), summary);
            if (!db.TileMode)
            {
                root.Add(new XAttribute("Layout", db.m_szPaperLayout));
            }
            foreach (long h in new[] { db.m_nLayerTable, db.m_nLinetypeTable, db.m_nTextStyleTable, db.m_nRegAppTable, db.m_nViewTable, db.m_nViewportTable, db.m_nBlockTable, db.m_nNamedObjects })
            {
                root.Add(WriteObject(db.Lookup(h)));
            }
            new XDocument(root).Save(szPath);
        }

        static XElement WriteObject(DBObject obj)
        {
            XElement el = new XElement(obj.GetType().Name, new XAttribute("Handle", obj.Handle.ToString()));
            DBObject def = DefaultOf(obj.GetType());
            foreach (PropertyInfo p in SavedProperties(obj.GetType()))
            {
                object value = p.GetValue(obj);
                if (!Equals(value, p.GetValue(def)))
                {
                    el.Add(new XAttribute(p.Name, Format(value)));
                }
            }
            if (obj.m_xdata.Length > 0)
            {
                el.Add(new XElement("XData", obj.m_xdata.Select(WriteValue)));
            }
            switch (obj)
            {
                case Xrecord xrec:
                    el.Add(xrec.m_data.Select(WriteValue));
                    break;
                case Polyline pline:
                    el.Add(pline.m_lstVertices.Select((v, i) => new XElement("Vertex", new XAttribute("Point", Format(v)), new XAttribute("Bulge", Format(pline.m_lstBulges[i])))));
                    break;
                case Group group:
                    el.Add(new XAttribute("Entities", string.Join(" ", group.m_lstEntities.Select(h => h.ToString("X")))));
                    break;
                case Viewport vp when vp.m_lstFrozenLayers.Count > 0:
                    el.Add(new XAttribute("FrozenLayers", string.Join(" ", vp.m_lstFrozenLayers.Select(h => h.ToString("X")))));
                    break;
            }
            if (obj.m_nExtDict != 0)
            {
                el.Add(new XElement("ExtensionDictionary", WriteObject(obj.m_db.Lookup(obj.m_nExtDict))));
            }
            if (obj is DBDictionary dict)
            {
                for (int i = 0; i < dict.m_lstKeys.Count; ++i)
                {
                    DBObject child = obj.m_db.Lookup(dict.m_lstValues[i]);
                    if (child != null && !child.IsErased && child.m_nOwner == obj.m_nHandle)
                    {
                        XElement childEl = WriteObject(child);
                        childEl.ReplaceAttributes(new object[] { new XAttribute("Key", dict.m_lstKeys[i]) }.Concat(childEl.Attributes().ToArray()).ToArray());
                        el.Add(childEl);
                    }
                    else if (child != null && !child.IsErased)
                    {
                        el.Add(new XElement("Entry", new XAttribute("Key", dict.m_lstKeys[i]), new XAttribute("Handle", child.Handle.ToString())));
                    }
                }
            }
            else
            {
                foreach (long h in obj.OwnedHandles().Where(h => h != obj.m_nExtDict))
                {
                    DBObject child = obj.m_db.Lookup(h);
                    if (child != null && !child.IsErased)
                    {
                        el.Add(WriteObject(child));
                    }
                }
            }
            return el;
        }

        static XElement WriteValue(TypedValue tv)
        {
            XElement el = new XElement("Value", new XAttribute("Code", tv.TypeCode));
            if (tv.Value == null)
            {
                el.Add(new XAttribute("Type", "Null"));
            }
            else
            {
                el.Add(new XAttribute("Type", tv.Value.GetType().Name), Format(tv.Value));
            }
            return el;
        }

        // ---------------------------------------------------------------- reading

        public static void Read(Database db, string szPath)
        {
            XElement root = XDocument.Load(szPath).Root;
            db.m_nNextHandle = root.Descendants().Select(e => e.Attribute("Handle")).Where(a => a != null).Select(a => Convert.ToInt64(a.Value, 16) + 1).DefaultIfEmpty(1).Max();
            List<Action> lstResolve = new List<Action>();
            foreach (XElement el in root.Elements())
            {
                if (el.Name == "SummaryInfo")
                {
                    DatabaseSummaryInfoBuilder builder = new DatabaseSummaryInfoBuilder();
                    foreach (XAttribute a in el.Attributes())
                    {
                        typeof(DatabaseSummaryInfoBuilder).GetProperty(a.Name.LocalName)?.SetValue(builder, a.Value);
                    }
                    foreach (XElement c in el.Elements("Custom"))
                    {
                        builder.CustomPropertyTable.Add((string)c.Attribute("Key"), (string)c.Attribute("Value"));
                    }
                    db.SummaryInfo = builder.ToDatabaseSummaryInfo();
                    continue;
                }
                DBObject obj = ReadObject(db, el, null, lstResolve);
                long h = obj.m_nHandle;
                switch (obj)
                {
                    case BlockTable: db.m_nBlockTable = h; break;
                    case LayerTable: db.m_nLayerTable = h; break;
                    case TextStyleTable: db.m_nTextStyleTable = h; break;
                    case LinetypeTable: db.m_nLinetypeTable = h; break;
                    case RegAppTable: db.m_nRegAppTable = h; break;
                    case ViewTable: db.m_nViewTable = h; break;
                    case ViewportTable: db.m_nViewportTable = h; break;
                    case DBDictionary: db.m_nNamedObjects = h; break;
                }
            }
            lstResolve.ForEach(a => a());
            db.EnsureDefaults();
            string szClayer = (string)root.Attribute("Clayer");
            LayerTable layers = (LayerTable)db.Lookup(db.m_nLayerTable);
            if (szClayer != null && layers.Has(szClayer))
            {
                db.m_nClayer = layers[szClayer].Handle.Value;
            }
            if (root.Attribute("Layout") != null)
            {
                db.TileMode = false;
                db.m_nCvport = 1;
                db.m_szPaperLayout = (string)root.Attribute("Layout");
            }
        }

        static DBObject ReadObject(Database db, XElement el, DBObject owner, List<Action> lstResolve)
        {
            Type type = typeof(DBObject).Assembly.GetType("Gssoft.Gscad.DatabaseServices." + el.Name.LocalName)
                ?? throw new InvalidDataException("Unknown object " + el.Name.LocalName + " in the drawing file.");
            DBObject obj = (DBObject)Activator.CreateInstance(type, true);
            foreach (PropertyInfo p in SavedProperties(type))
            {
                XAttribute a = el.Attribute(p.Name);
                if (a == null)
                {
                    continue;
                }
                if (p.PropertyType == typeof(ObjectId))
                {
                    long hRef = Convert.ToInt64(a.Value, 16);
                    lstResolve.Add(() => p.SetValue(obj, new ObjectId(db, hRef)));
                }
                else
                {
                    p.SetValue(obj, Parse(p.PropertyType, a.Value));
                }
            }
            XAttribute handle = el.Attribute("Handle");
            db.AddObject(obj, owner, handle == null ? 0 : Convert.ToInt64(handle.Value, 16));
            if (el.Element("XData") is XElement xdata)
            {
                obj.m_xdata = xdata.Elements("Value").Select(v => ReadValue(db, v)).ToArray();
            }
            switch (obj)
            {
                case Xrecord xrec:
                    xrec.m_data = el.Elements("Value").Select(v => ReadValue(db, v)).ToArray();
                    break;
                case Polyline pline:
                    foreach (XElement v in el.Elements("Vertex"))
                    {
                        pline.AddVertexAt(pline.NumberOfVertices, (Point2d)Parse(typeof(Point2d), (string)v.Attribute("Point")), (double?)v.Attribute("Bulge") ?? 0, 0, 0);
                    }
                    break;
                case Group group:
                    group.m_lstEntities = Handles(el.Attribute("Entities"));
                    break;
                case Viewport vp:
                    vp.m_lstFrozenLayers = Handles(el.Attribute("FrozenLayers"));
                    break;
                case BlockReference blockRef when el.Attribute("Name") != null:
                    lstResolve.Insert(0, () => blockRef.BlockTableRecord = db.Blocks[(string)el.Attribute("Name")]);
                    break;
            }
            if (el.Element("ExtensionDictionary")?.Elements().FirstOrDefault() is XElement extDict)
            {
                obj.m_nExtDict = ReadObject(db, extDict, obj, lstResolve).m_nHandle;
            }
            foreach (XElement childEl in el.Elements().Where(c => c.Name != "XData" && c.Name != "Value" && c.Name != "Vertex" && c.Name != "ExtensionDictionary"))
            {
                if (childEl.Name == "Entry" && obj is DBDictionary refDict)
                {
                    long hEntry = Convert.ToInt64((string)childEl.Attribute("Handle"), 16);
                    refDict.m_lstKeys.Add((string)childEl.Attribute("Key"));
                    refDict.m_lstValues.Add(hEntry);
                    continue;
                }
                DBObject child = ReadObject(db, childEl, obj, lstResolve);
                long h = child.m_nHandle;
                switch (obj)
                {
                    case SymbolTable table: table.m_lstRecords.Add(h); break;
                    case BlockTableRecord block: block.m_lstEntities.Add(h); break;
                    case BlockReference blockRef: blockRef.m_lstAttributes.Add(h); break;
                    case DBDictionary dict:
                        dict.m_lstKeys.Add((string)childEl.Attribute("Key") ?? h.ToString("X"));
                        dict.m_lstValues.Add(h);
                        break;
                }
            }
            return obj;
        }

        static List<long> Handles(XAttribute a) => a == null ? new List<long>() : a.Value.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => Convert.ToInt64(s, 16)).ToList();

        static TypedValue ReadValue(Database db, XElement el)
        {
            int nCode = (int)el.Attribute("Code");
            string szType = (string)el.Attribute("Type") ?? NaturalType(nCode);
            object value = szType switch
            {
                "Null" => null,
                nameof(ObjectId) => new ObjectId(db, Convert.ToInt64(el.Value, 16)),
                nameof(String) => el.Value,
                nameof(Int16) => short.Parse(el.Value, s_ci),
                nameof(Int32) => int.Parse(el.Value, s_ci),
                nameof(Int64) => long.Parse(el.Value, s_ci),
                nameof(Double) => double.Parse(el.Value, s_ci),
                nameof(Boolean) => bool.Parse(el.Value),
                nameof(Point2d) => Parse(typeof(Point2d), el.Value),
                _ => Parse(typeof(Point3d), el.Value),
            };
            return new TypedValue(nCode, value);
        }

        /// <summary>The value type of a group code, for values written by hand without a Type.</summary>
        static string NaturalType(int nCode) => nCode switch
        {
            >= 10 and < 40 or >= 1010 and < 1040 => nameof(Point3d),
            >= 40 and < 60 or >= 140 and < 150 or >= 1040 and < 1060 => nameof(Double),
            >= 60 and < 80 or >= 170 and < 180 or >= 270 and < 290 or 1070 => nameof(Int16),
            >= 90 and < 100 or 1071 => nameof(Int32),
            >= 290 and < 300 => nameof(Boolean),
            >= 330 and < 370 => nameof(ObjectId),
            _ => nameof(String),
        };
    }
}
