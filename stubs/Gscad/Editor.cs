// Stand-in for the CAD host's command line and selection (Gssoft.Gscad.EditorInput.Editor). It
// writes prompts and messages to standard output and reads one answer per line from standard
// input: a point as x,y[,z]; an entity by its handle or by a point on it; a keyword by its global
// or local name (or a prefix of one only); a selection as ALL, "W x,y x,y" (window), "C x,y x,y"
// (crossing) or handles and points separated by spaces. An empty line takes the default, and ^C
// or the end of input cancels. Selection filters are evaluated on the drawing (DXF codes 0, 2, 8,
// 66, 410, 1001 and the -4 operators); windows and polygons test each entity's extents.
using System.Globalization;
using System.Text.RegularExpressions;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace Gssoft.Gscad.EditorInput
{
    /// <summary>
    /// Every prompt method funnels its answer line through Ask, which handles cancel, Enter,
    /// defaults and keywords before the method's own parser. Entity picks go through ResolveEntity.
    /// A handle is looked up directly. A point goes through EntityAt, which prefers the smallest
    /// visible box holding it, and nested picks descend through block references the same way.
    /// Selections gather entities from the current space and then apply Passes, which walks the
    /// filter's items recursively through Group and Matches. The implied selection is kept in
    /// m_implied between calls. Views are read and written on the model-space active viewport
    /// record or on m_paperView, depending on CVPORT and TILEMODE.
    /// </summary>
    public class Editor
    {
        readonly Document m_doc;
        ObjectId[] m_implied = Array.Empty<ObjectId>();
        // The view of paper space; model space keeps its view in the active viewport record.
        readonly ViewTableRecord m_paperView = new ViewTableRecord();

        internal Editor(Document doc) { m_doc = doc; }

        public Document Document => m_doc;
        Database Db => m_doc.Database;

        public void WriteMessage(string message) => Console.Write(message);
        public void WriteMessage(string format, params object[] args) => Console.Write(format, args);

        /// <summary>One answer line, echoed after the prompt; null when cancelled.</summary>
        static string ReadAnswer(string szPrompt)
        {
            Console.Write(szPrompt);
            string szLine = Console.In.ReadLine();
            Console.WriteLine(szLine ?? "*Cancel*");
            return szLine == null || szLine.Trim() == "^C" ? null : szLine.Trim();
        }

        static bool TryPoint(string szText, out Point3d pt)
        {
            pt = Point3d.Origin;
            string[] parts = szText.Split(',');
            double[] values = new double[3];
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }
            for (int i = 0; i < parts.Length; ++i)
            {
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }
            pt = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        /// <summary>
        /// The common loop of every prompt: Enter, keywords and cancel are handled here; parse
        /// turns any other answer into a result, or null to ask again.
        /// </summary>
        T Ask<T>(PromptOptions options, bool bAllowNone, Func<string, T> parse, Func<PromptStatus, string, T> make) where T : PromptResult
        {
            while (true)
            {
                string szAnswer = ReadAnswer(options.FullMessage);
                if (szAnswer == null)
                {
                    return make(PromptStatus.Cancel, null);
                }
                if (szAnswer.Length == 0)
                {
                    if (!string.IsNullOrEmpty(options.Keywords.Default))
                    {
                        return make(PromptStatus.Keyword, options.Keywords.Default);
                    }
                    T empty = parse(szAnswer);
                    if (empty != null)
                    {
                        return empty;
                    }
                    if (bAllowNone)
                    {
                        return make(PromptStatus.None, "");
                    }
                    continue;
                }
                Keyword keyword = options.Keywords.Match(szAnswer);
                if (keyword != null)
                {
                    return make(PromptStatus.Keyword, keyword.GlobalName);
                }
                T result = parse(szAnswer);
                if (result != null)
                {
                    return result;
                }
                WriteMessage(options.Keywords.Count > 0 ? "\nInvalid option keyword." : "\nInvalid input.");
            }
        }

        public PromptPointResult GetPoint(string message) => GetPoint(new PromptPointOptions(message));

        public PromptPointResult GetPoint(PromptPointOptions options)
            => Ask(options, options.AllowNone, s => TryPoint(s, out Point3d pt) ? new PromptPointResult(PromptStatus.OK, s, pt) : null, (st, s) => new PromptPointResult(st, s, Point3d.Origin));

        /// <summary>
        /// Reads a point exactly as GetPoint does; the host drags a rectangle from the options'
        /// base point while the corner is picked, which has no counterpart here.
        /// </summary>
        public PromptPointResult GetCorner(PromptCornerOptions options)
            => Ask(options, options.AllowNone, s => TryPoint(s, out Point3d pt) ? new PromptPointResult(PromptStatus.OK, s, pt) : null, (st, s) => new PromptPointResult(st, s, Point3d.Origin));

        public PromptResult GetString(string message) => GetString(new PromptStringOptions(message));

        /// <summary>Without AllowSpaces the answer ends at its first space, as the space bar ends it on the host.</summary>
        public PromptResult GetString(PromptStringOptions options)
        {
            string szAnswer = ReadAnswer(options.FullMessage);
            if (szAnswer == null)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            if (szAnswer.Length == 0 && options.UseDefaultValue)
            {
                szAnswer = options.DefaultValue;
            }
            if (!options.AllowSpaces && szAnswer.Contains(' '))
            {
                szAnswer = szAnswer.Substring(0, szAnswer.IndexOf(' '));
            }
            return new PromptResult(PromptStatus.OK, szAnswer);
        }

        public PromptResult GetKeywords(string message, params string[] globalKeywords)
        {
            PromptKeywordOptions options = new PromptKeywordOptions(message);
            foreach (string k in globalKeywords)
            {
                options.Keywords.Add(k);
            }
            return GetKeywords(options);
        }

        /// <summary>Returns OK with the keyword's global name; an empty answer takes the default.</summary>
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            PromptResult result = Ask(options, options.AllowNone, s => null, (st, s) => new PromptResult(st, s));
            return result.Status == PromptStatus.Keyword ? new PromptResult(PromptStatus.OK, result.StringResult) : result;
        }

        public PromptIntegerResult GetInteger(string message) => GetInteger(new PromptIntegerOptions(message));

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
            => Ask(options, options.AllowNone, s =>
            {
                if (s.Length == 0)
                {
                    return options.UseDefaultValue ? new PromptIntegerResult(PromptStatus.OK, s, options.DefaultValue) : null;
                }
                return int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) && n >= options.LowerLimit && n <= options.UpperLimit
                    && (options.AllowZero || n != 0) && (options.AllowNegative || n >= 0) ? new PromptIntegerResult(PromptStatus.OK, s, n) : null;
            }, (st, s) => new PromptIntegerResult(st, s, 0));

        public PromptDoubleResult GetDouble(string message) => GetDouble(new PromptDoubleOptions(message));

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => AskDouble(options, options.AllowNone, options.UseDefaultValue, options.DefaultValue, 1, options.AllowZero, options.AllowNegative);

        /// <summary>
        /// Only a typed number is taken here; the host also accepts a picked second point and
        /// returns its distance from the base point.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => AskDouble(options, options.AllowNone, options.UseDefaultValue, options.DefaultValue, 1, options.AllowZero, options.AllowNegative);

        /// <summary>The answer is in degrees; the result is in radians.</summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions options) => AskDouble(options, options.AllowNone, options.UseDefaultValue, options.DefaultValue * 180 / Math.PI, Math.PI / 180, true, true);

        PromptDoubleResult AskDouble(PromptOptions options, bool bAllowNone, bool bUseDefault, double dDefault, double dScale, bool bZero, bool bNegative)
            => Ask(options, bAllowNone, s =>
            {
                if (s.Length == 0)
                {
                    return bUseDefault ? new PromptDoubleResult(PromptStatus.OK, s, dDefault * dScale) : null;
                }
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out double d) && (bZero || d != 0) && (bNegative || d >= 0)
                    ? new PromptDoubleResult(PromptStatus.OK, s, d * dScale) : null;
            }, (st, s) => new PromptDoubleResult(st, s, 0));

        public PromptEntityResult GetEntity(string message) => GetEntity(new PromptEntityOptions(message));

        /// <summary>A handle, or a point on an entity of the current space.</summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
            => Ask(options, options.AllowNone, s =>
            {
                ObjectId id = ResolveEntity(s, out Point3d pt);
                if (id.IsNull)
                {
                    WriteMessage("\n" + (s.Contains(',') ? "Nothing selected." : "*Invalid selection*"));
                    return null;
                }
                return new PromptEntityResult(PromptStatus.OK, s, id, pt);
            }, (st, s) => new PromptEntityResult(st, s, ObjectId.Null, Point3d.Origin));

        /// <summary>Like GetEntity, but a point on a block reference gives the attribute or the
        /// block's entity under it, with the references it lies in.</summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options)
        {
            PromptNestedEntityResult Pick(string s, Point3d pt, bool bByPoint, ObjectId id)
            {
                List<ObjectId> lstContainers = new List<ObjectId>();
                if (bByPoint)
                {
                    id = NestedAt(id, pt, lstContainers);
                }
                lstContainers.Reverse();
                return new PromptNestedEntityResult(PromptStatus.OK, s, id, pt, lstContainers.ToArray());
            }
            if (options.UseNonInteractivePickPoint)
            {
                Point3d pt = options.NonInteractivePickPoint;
                ObjectId top = EntityAt(pt);
                return top.IsNull ? new PromptNestedEntityResult(PromptStatus.Error, null, ObjectId.Null, pt, Array.Empty<ObjectId>()) : Pick(null, pt, true, top);
            }
            return Ask(options, options.AllowNone, s =>
            {
                ObjectId id = ResolveEntity(s, out Point3d pt);
                return id.IsNull ? null : Pick(s, pt, s.Contains(','), id);
            }, (st, s) => new PromptNestedEntityResult(st, s, ObjectId.Null, Point3d.Origin, Array.Empty<ObjectId>()));
        }

        ObjectId ResolveEntity(string s, out Point3d pt)
        {
            if (TryPoint(s, out pt))
            {
                return EntityAt(pt);
            }
            ObjectId id = ByHandle(s);
            if (!id.IsNull)
            {
                pt = Centre(Extents3d.Of(((Entity)Db.Lookup(id.Handle.Value)).Outline()));
            }
            return id;
        }

        ObjectId ByHandle(string s)
        {
            if (!Regex.IsMatch(s, "^[0-9A-Fa-f]+$"))
            {
                return ObjectId.Null;
            }
            DBObject obj = Db.Lookup(Convert.ToInt64(s, 16));
            return obj is Entity && !obj.IsErased ? obj.ObjectId : ObjectId.Null;
        }

        static Point3d Centre(Extents3d ext) => ext.IsEmpty ? Point3d.Origin : new Point3d((ext.MinPoint.X + ext.MaxPoint.X) / 2, (ext.MinPoint.Y + ext.MaxPoint.Y) / 2, 0);

        static bool Contains(Extents3d ext, Point3d pt, double dTol = 1e-6)
            => !ext.IsEmpty && pt.X >= ext.MinPoint.X - dTol && pt.X <= ext.MaxPoint.X + dTol && pt.Y >= ext.MinPoint.Y - dTol && pt.Y <= ext.MaxPoint.Y + dTol;

        static double Area(Extents3d ext) => (ext.MaxPoint.X - ext.MinPoint.X) * (ext.MaxPoint.Y - ext.MinPoint.Y);

        IEnumerable<Entity> CurrentSpace => ((BlockTableRecord)Db.Lookup(Db.CurrentSpaceId.Handle.Value)).Entities;

        /// <summary>The entity under a point: of those whose box holds it, the smallest, then the last drawn.</summary>
        ObjectId EntityAt(Point3d pt) => Smallest(CurrentSpace.Where(e => IsShown(e)), pt)?.ObjectId ?? ObjectId.Null;

        static Entity Smallest(IEnumerable<Entity> entities, Point3d pt)
            => entities.Select(e => (e, ext: Extents3d.Of(e.Outline()))).Where(x => Contains(x.ext, pt)).Reverse().OrderBy(x => Area(x.ext)).Select(x => x.e).FirstOrDefault();

        ObjectId NestedAt(ObjectId id, Point3d pt, List<ObjectId> lstContainers)
        {
            if (Db.Lookup(id.Handle.Value) is not BlockReference blockRef)
            {
                return id;
            }
            Entity att = Smallest(blockRef.Attributes, pt);
            if (att != null)
            {
                return att.ObjectId;
            }
            BlockTableRecord block = (BlockTableRecord)Db.Lookup(blockRef.BlockTableRecord.Handle.Value);
            Matrix3d toWorld = blockRef.BlockTransform;
            Entity inner = block.Entities.Where(e => e is not AttributeDefinition)
                .Select(e => (e, ext: Extents3d.Of(e.Outline().Select(toWorld.Apply)))).Where(x => Contains(x.ext, pt)).Select(x => x.e).LastOrDefault();
            if (inner == null)
            {
                return id;
            }
            lstContainers.Add(id);
            return inner is BlockReference ? NestedAt(inner.ObjectId, pt, lstContainers) : inner.ObjectId;
        }

        bool IsShown(Entity e)
        {
            LayerTable layers = (LayerTable)Db.Lookup(Db.LayerTableId.Handle.Value);
            LayerTableRecord layer = layers.Has(e.Layer) ? (LayerTableRecord)Db.Lookup(layers[e.Layer].Handle.Value) : null;
            return e.Visible && (layer == null || !layer.IsOff && !layer.IsFrozen);
        }

        // ------------------------------------------------------------------ selection

        public PromptSelectionResult GetSelection() => GetSelection(new PromptSelectionOptions(), null);
        public PromptSelectionResult GetSelection(SelectionFilter filter) => GetSelection(new PromptSelectionOptions(), filter);
        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        /// <summary>
        /// One answer line ends the selection here; the host keeps prompting and adds to the set
        /// until an empty answer is given.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            while (true)
            {
                string szAnswer = ReadAnswer(string.IsNullOrEmpty(options.MessageForAdding) ? "\nSelect objects: " : options.MessageForAdding + ": ");
                if (szAnswer == null)
                {
                    return new PromptSelectionResult(PromptStatus.Cancel, null);
                }
                string[] tokens = szAnswer.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                List<Entity> lstPicked = new List<Entity>();
                if (tokens.Length == 1 && tokens[0].Equals("ALL", StringComparison.OrdinalIgnoreCase))
                {
                    lstPicked.AddRange(CurrentSpace.Where(IsShown));
                }
                else if (tokens.Length == 3 && (tokens[0].Equals("W", StringComparison.OrdinalIgnoreCase) || tokens[0].Equals("C", StringComparison.OrdinalIgnoreCase))
                    && TryPoint(tokens[1], out Point3d a) && TryPoint(tokens[2], out Point3d b))
                {
                    lstPicked.AddRange(InWindow(a, b, tokens[0].Equals("C", StringComparison.OrdinalIgnoreCase)));
                }
                else
                {
                    foreach (string token in tokens)
                    {
                        ObjectId id = ResolveEntity(token, out _);
                        if (!id.IsNull)
                        {
                            lstPicked.Add((Entity)Db.Lookup(id.Handle.Value));
                        }
                    }
                }
                ObjectId[] ids = lstPicked.Distinct().Where(e => Passes(e, filter)).Select(e => e.ObjectId).ToArray();
                WriteMessage(string.Format("{0} found", ids.Length));
                if (options.SingleOnly && ids.Length > 1)
                {
                    ids = ids.Take(1).ToArray();
                }
                return Result(ids);
            }
        }

        static PromptSelectionResult Result(ObjectId[] ids) => ids.Length == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, SelectionSet.FromObjectIds(ids));

        /// <summary>Every entity of every layout (model space and paper layouts) that passes the filter.</summary>
        public PromptSelectionResult SelectAll(SelectionFilter filter)
        {
            IEnumerable<Entity> all = ((BlockTable)Db.Lookup(Db.BlockTableId.Handle.Value)).Cast<ObjectId>().Select(id => Db.Lookup(id.Handle.Value)).OfType<BlockTableRecord>()
                .Where(b => b.IsLayout).SelectMany(b => b.Entities);
            return Result(all.Where(e => Passes(e, filter)).Select(e => e.ObjectId).ToArray());
        }

        public PromptSelectionResult SelectAll() => SelectAll(null);

        public PromptSelectionResult SelectImplied() => Result(m_implied.Where(id => id.IsValid && !id.IsErased).ToArray());

        public void SetImpliedSelection(ObjectId[] selectedObjects) => m_implied = selectedObjects.ToArray();

        public void SetImpliedSelection(SelectionSet selectionSet) => m_implied = selectionSet?.GetObjectIds() ?? Array.Empty<ObjectId>();

        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2) => SelectCrossingWindow(pt1, pt2, null);

        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter) => Result(InWindow(pt1, pt2, true).Where(e => Passes(e, filter)).Select(e => e.ObjectId).ToArray());

        public PromptSelectionResult SelectWindow(Point3d pt1, Point3d pt2) => Result(InWindow(pt1, pt2, false).Select(e => e.ObjectId).ToArray());

        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon) => SelectCrossingPolygon(polygon, null);

        /// <summary>The entities whose extents lie in or cross the polygon.</summary>
        public PromptSelectionResult SelectCrossingPolygon(Point3dCollection polygon, SelectionFilter filter)
        {
            Point3d[] poly = polygon.Cast<Point3d>().ToArray();
            return Result(CurrentSpace.Where(IsShown).Where(e => BoxCrossesPolygon(Extents3d.Of(e.Outline()), poly) && Passes(e, filter)).Select(e => e.ObjectId).ToArray());
        }

        IEnumerable<Entity> InWindow(Point3d a, Point3d b, bool bCrossing)
        {
            Extents3d window = new Extents3d(a, b);
            return CurrentSpace.Where(IsShown).Where(e =>
            {
                Extents3d ext = Extents3d.Of(e.Outline());
                return bCrossing ? !ext.IsEmpty && ext.MinPoint.X <= window.MaxPoint.X && ext.MaxPoint.X >= window.MinPoint.X && ext.MinPoint.Y <= window.MaxPoint.Y && ext.MaxPoint.Y >= window.MinPoint.Y
                    : Contains(window, ext.MinPoint, 0) && Contains(window, ext.MaxPoint, 0);
            }).ToList();
        }

        static bool BoxCrossesPolygon(Extents3d box, Point3d[] poly)
        {
            if (box.IsEmpty || poly.Length == 0)
            {
                return false;
            }
            Point3d[] corners = { box.MinPoint, new Point3d(box.MaxPoint.X, box.MinPoint.Y, 0), box.MaxPoint, new Point3d(box.MinPoint.X, box.MaxPoint.Y, 0) };
            if (poly.Any(p => Contains(box, p, 0)) || corners.Any(c => InPolygon(c, poly)))
            {
                return true;
            }
            for (int i = 0; i < poly.Length; ++i)
            {
                for (int j = 0; j < 4; ++j)
                {
                    if (SegmentsCross(poly[i], poly[(i + 1) % poly.Length], corners[j], corners[(j + 1) % 4]))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        static bool InPolygon(Point3d pt, Point3d[] poly)
        {
            bool bIn = false;
            for (int i = 0, j = poly.Length - 1; i < poly.Length; j = i++)
            {
                if ((poly[i].Y > pt.Y) != (poly[j].Y > pt.Y) && pt.X < (poly[j].X - poly[i].X) * (pt.Y - poly[i].Y) / (poly[j].Y - poly[i].Y) + poly[i].X)
                {
                    bIn = !bIn;
                }
            }
            return bIn;
        }

        static bool SegmentsCross(Point3d a, Point3d b, Point3d c, Point3d d)
        {
            static double Cross(Point3d o, Point3d p, Point3d q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
            double d1 = Cross(c, d, a), d2 = Cross(c, d, b), d3 = Cross(a, b, c), d4 = Cross(a, b, d);
            return d1 * d2 <= 0 && d3 * d4 <= 0 && !(d1 == 0 && d2 == 0 && d3 == 0 && d4 == 0);
        }

        /// <summary>Evaluates a selection filter: the top level is an AND of its items.</summary>
        bool Passes(Entity e, SelectionFilter filter)
        {
            if (filter == null)
            {
                return true;
            }
            TypedValue[] items = filter.GetFilter();
            int i = 0;
            return Group(e, items, ref i, "AND", null);
        }

        bool Group(Entity e, TypedValue[] items, ref int i, string szOp, string szEnd)
        {
            List<bool> lstResults = new List<bool>();
            while (i < items.Length)
            {
                TypedValue item = items[i++];
                if (item.TypeCode == -4)
                {
                    string szText = ((string)item.Value).Trim();
                    if (szText.StartsWith("<"))
                    {
                        string szInner = szText.Substring(1).ToUpperInvariant();
                        lstResults.Add(Group(e, items, ref i, szInner, szInner + ">"));
                        continue;
                    }
                    if (szText.Equals(szEnd, StringComparison.OrdinalIgnoreCase))
                    {
                        break;
                    }
                    continue;
                }
                lstResults.Add(Matches(e, item));
            }
            return szOp switch
            {
                "OR" => lstResults.Any(b => b),
                "XOR" => lstResults.Count(b => b) == 1,
                "NOT" => !lstResults.All(b => b),
                _ => lstResults.All(b => b),
            };
        }

        bool Matches(Entity e, TypedValue item)
        {
            string szValue = Convert.ToString(item.Value, CultureInfo.InvariantCulture);
            switch (item.TypeCode)
            {
                case 0:
                    return WildMatch(e.DxfName, szValue);
                case 2:
                    return e is BlockReference blockRef && WildMatch(blockRef.Name, szValue);
                case 8:
                    return WildMatch(e.Layer, szValue);
                case 66:
                    return (e is BlockReference br && br.Attributes.Any() ? 1 : 0) == Convert.ToInt32(item.Value);
                case 410:
                    BlockTableRecord owner = Db.Lookup(e.m_nOwner) as BlockTableRecord;
                    return owner != null && owner.IsLayout && WildMatch(((Layout)Db.Lookup(owner.LayoutId.Handle.Value)).LayoutName, szValue);
                case 1001:
                    return e.m_xdata.Any(tv => tv.TypeCode == 1001 && WildMatch((string)tv.Value, szValue));
                // Any other group code, such as 62 for colour or 10 for a point, fails every
                // entity in this stub, while the host's selection filters test those codes.
                default:
                    return false;
            }
        }

        /// <summary>The host's wild-card match: * any run, ? one character, # a digit, @ a letter,
        /// commas between alternatives, ~ first to negate; case is ignored.</summary>
        internal static bool WildMatch(string szText, string szPattern)
        {
            // Unlike the host's wild-card match, '.', '[...]' character classes and the backquote
            // escape are taken literally here, because Regex.Escape leaves them as plain
            // characters.
            if (szPattern.StartsWith("~"))
            {
                return !WildMatch(szText, szPattern.Substring(1));
            }
            return szPattern.Split(',').Any(p => Regex.IsMatch(szText ?? "", "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".").Replace("\\#", "[0-9]").Replace("@", "[A-Za-z]") + "$", RegexOptions.IgnoreCase));
        }

        // ------------------------------------------------------------------ views and viewports

        bool IsModel => Db.TileMode || Convert.ToInt32(Application.GetSystemVariable("CVPORT")) > 1;

        /// <summary>The active viewport record of model space with this number, if any.</summary>
        ViewportTableRecord ActiveViewport(int nNumber)
            => ((ViewportTable)Db.Lookup(Db.ViewportTableId.Handle.Value)).Cast<ObjectId>().Select(id => (ViewportTableRecord)Db.Lookup(id.Handle.Value))
                .FirstOrDefault(r => r.Name.Equals("*Active", StringComparison.OrdinalIgnoreCase) && r.Number == nNumber);

        AbstractViewTableRecord CurrentViewRecord
            => IsModel ? ActiveViewport(Convert.ToInt32(Application.GetSystemVariable("CVPORT"))) ?? ActiveViewport(2) : m_paperView;

        /// <summary>A copy of the view of the current viewport.</summary>
        public ViewTableRecord GetCurrentView()
        {
            AbstractViewTableRecord current = CurrentViewRecord;
            return new ViewTableRecord { CenterPoint = current.CenterPoint, Width = current.Width, Height = current.Height, Target = current.Target, ViewDirection = current.ViewDirection, ViewTwist = current.ViewTwist };
        }

        public void SetCurrentView(ViewTableRecord value)
        {
            AbstractViewTableRecord current = CurrentViewRecord;
            current.CenterPoint = value.CenterPoint;
            current.Width = value.Width;
            current.Height = value.Height;
            current.Target = value.Target;
            current.ViewDirection = value.ViewDirection;
            current.ViewTwist = value.ViewTwist;
            m_doc.RaiseViewChanged();
        }

        public ObjectId ViewportIdFromNumber(int viewportNumber)
        {
            if (Db.TileMode)
            {
                return ActiveViewport(viewportNumber)?.ObjectId ?? ObjectId.Null;
            }
            return CurrentSpace.OfType<Viewport>().FirstOrDefault(v => v.Number == viewportNumber)?.ObjectId ?? ObjectId.Null;
        }

        public ObjectId CurrentViewportObjectId => ViewportIdFromNumber(Convert.ToInt32(Application.GetSystemVariable("CVPORT")));

        public void SwitchToModelSpace() => Application.SetSystemVariable("CVPORT", Db.TileMode ? 2 : CurrentSpace.OfType<Viewport>().Where(v => v.Number > 1).Select(v => v.Number).DefaultIfEmpty(1).First());

        public void SwitchToPaperSpace() => Application.SetSystemVariable("CVPORT", Db.TileMode ? 2 : 1);

        /// <summary>The pixel position of a drawing point in a viewport of SCREENSIZE pixels.</summary>
        public System.Windows.Point PointToScreen(Point3d pt, int viewportNumber)
        {
            AbstractViewTableRecord view = (AbstractViewTableRecord)ActiveViewport(viewportNumber) ?? CurrentViewRecord;
            Point2d screen = (Point2d)Application.GetSystemVariable("SCREENSIZE");
            double dLeft = view.Target.X + view.CenterPoint.X - view.Width / 2;
            double dTop = view.Target.Y + view.CenterPoint.Y + view.Height / 2;
            return new System.Windows.Point((pt.X - dLeft) / view.Width * screen.X, (dTop - pt.Y) / view.Height * screen.Y);
        }

        /// <summary>
        /// These four have empty bodies in this stub: nothing is regenerated or redrawn, and no
        /// viewport settings are copied. The host regenerates the display, and its tiled-viewport
        /// updates copy settings between the active viewports and the database.
        /// </summary>
        public void Regen() { }
        public void UpdateScreen() { }
        public void UpdateTiledViewportsInDatabase() { }
        public void UpdateTiledViewportsFromDatabase() { }

        /// <summary>Runs a jig: its sampler reads one answer, then the jig updates its entity.</summary>
        public PromptResult Drag(Jig jig)
        {
            JigPrompts prompts = new JigPrompts(this);
            SamplerStatus status = jig.RunSampler(prompts);
            PromptPointResult last = prompts.Last;
            if (last != null && last.Status != PromptStatus.OK)
            {
                return new PromptResult(last.Status, last.StringResult);
            }
            if (status == SamplerStatus.Cancel)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }
            jig.RunUpdate();
            return new PromptResult(PromptStatus.OK, last?.StringResult);
        }
    }
}
