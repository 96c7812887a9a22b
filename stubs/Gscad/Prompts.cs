// Stand-in for the CAD host's prompt options and results (Gssoft.Gscad.EditorInput).
using System.Collections;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace Gssoft.Gscad.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Modeless = 5027,
        OK = 5100,
        Keyword = -5005,
        Cancel = -5002,
        Error = -5001,
        Other = -5003,
    }

    public class Keyword
    {
        internal Keyword(string global, string local, string display, bool visible, bool enabled)
        {
            GlobalName = global;
            LocalName = string.IsNullOrEmpty(local) ? global : local;
            DisplayName = string.IsNullOrEmpty(display) ? LocalName : display;
            Visible = visible;
            Enabled = enabled;
        }
        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }
        public bool Visible { get; }
        public bool Enabled { get; }
    }

    public class KeywordCollection : IEnumerable
    {
        readonly List<Keyword> m_lstKeywords = new List<Keyword>();

        public int Count => m_lstKeywords.Count;
        /// <summary>The global name taken when the answer is empty.</summary>
        public string Default { get; set; }

        public void Add(string globalName) => Add(globalName, globalName, globalName, true, true);
        public void Add(string globalName, string localName) => Add(globalName, localName, localName, true, true);
        public void Add(string globalName, string localName, string displayName) => Add(globalName, localName, displayName, true, true);
        public void Add(string globalName, string localName, string displayName, bool visible, bool enabled)
            => m_lstKeywords.Add(new Keyword(globalName, localName, displayName, visible, enabled));

        public void Clear() => m_lstKeywords.Clear();
        public IEnumerator GetEnumerator() => m_lstKeywords.GetEnumerator();

        /// <summary>The keyword an answer names: its global or local name, or a prefix of only one of them.</summary>
        internal Keyword Match(string szAnswer)
        {
            List<Keyword> lstEnabled = m_lstKeywords.Where(k => k.Enabled).ToList();
            Keyword exact = lstEnabled.FirstOrDefault(k => szAnswer.Equals(k.GlobalName, StringComparison.OrdinalIgnoreCase) || szAnswer.Equals(k.LocalName, StringComparison.OrdinalIgnoreCase));
            if (exact != null || szAnswer.Length == 0)
            {
                return exact;
            }
            // Any prefix that fits only one enabled keyword is taken, whichever letters it uses.
            // AutoCAD-style hosts instead take the capital letters written in a keyword as its
            // shortcut, so answers that work here may be refused there.
            List<Keyword> lstPrefix = lstEnabled.Where(k => k.GlobalName.StartsWith(szAnswer, StringComparison.OrdinalIgnoreCase) || k.LocalName.StartsWith(szAnswer, StringComparison.OrdinalIgnoreCase)).ToList();
            return lstPrefix.Count == 1 ? lstPrefix[0] : null;
        }

        internal string Display => string.Join("/", m_lstKeywords.Where(k => k.Visible).Select(k => k.DisplayName));
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; }

        /// <summary>The default shown after the message, or null.</summary>
        internal virtual string DefaultText => Keywords.Default;

        internal string FullMessage
        {
            get
            {
                string szMessage = Message ?? "";
                if (AppendKeywordsToMessage && Keywords.Count > 0)
                {
                    szMessage += " [" + Keywords.Display + "]";
                }
                if (!string.IsNullOrEmpty(DefaultText))
                {
                    szMessage += " <" + DefaultText + ">";
                }
                return szMessage + ": ";
            }
        }
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        public bool UseDashedLine { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message) { BasePoint = basePoint; }
        public bool AllowNone { get; set; }
        public Point3d BasePoint { get; set; }
        public bool UseDashedLine { get; set; }
    }

    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
    }

    public class PromptNestedEntityOptions : PromptOptions
    {
        public PromptNestedEntityOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public Point3d NonInteractivePickPoint { get; set; }
        public bool UseNonInteractivePickPoint { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        string m_szDefault = "";
        public PromptStringOptions(string message) : base(message) { }
        public bool AllowSpaces { get; set; }
        /// <summary>Setting a default makes an empty answer return it.</summary>
        public string DefaultValue
        {
            get => m_szDefault;
            set { m_szDefault = value; UseDefaultValue = true; }
        }
        public bool UseDefaultValue { get; set; }
        internal override string DefaultText => UseDefaultValue ? DefaultValue : null;
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message) { AppendKeywordsToMessage = true; }
        /// <summary>
        /// This stub ignores both strings: no keywords are parsed from the message or the global
        /// list, so callers must add them through Keywords. In AutoCAD-style hosts, this
        /// constructor reads the bracketed keywords from the message and pairs them with the global
        /// names.
        /// </summary>
        public PromptKeywordOptions(string messageAndKeywords, string globalKeywords) : this(messageAndKeywords) { }
        public bool AllowNone { get; set; }
        public bool AllowArbitraryInput { get; set; }
    }

    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool AllowZero { get; set; } = true;
        public bool AllowNegative { get; set; } = true;
        public bool UseDefaultValue { get; set; }
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        int m_nDefault;
        public PromptIntegerOptions(string message) : base(message) { }
        public int DefaultValue
        {
            get => m_nDefault;
            set { m_nDefault = value; UseDefaultValue = true; }
        }
        public int LowerLimit { get; set; } = int.MinValue;
        public int UpperLimit { get; set; } = int.MaxValue;
        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString() : Keywords.Default;
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        double m_dDefault;
        public PromptDoubleOptions(string message) : base(message) { }
        public double DefaultValue
        {
            get => m_dDefault;
            set { m_dDefault = value; UseDefaultValue = true; }
        }
        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture) : Keywords.Default;
    }

    public class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    /// <summary>Angles are typed in degrees and returned in radians.</summary>
    public class PromptAngleOptions : PromptOptions
    {
        double m_dDefault;
        public PromptAngleOptions(string message) : base(message) { }
        public bool AllowNone { get; set; }
        public bool UseDefaultValue { get; set; }
        public double DefaultValue
        {
            get => m_dDefault;
            set { m_dDefault = value; UseDefaultValue = true; }
        }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
        internal override string DefaultText => UseDefaultValue ? (DefaultValue * 180 / Math.PI).ToString(System.Globalization.CultureInfo.InvariantCulture) : Keywords.Default;
    }

    public class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }
        public string MessageForRemoval { get; set; }
        public bool SingleOnly { get; set; }
        public bool AllowDuplicates { get; set; }
        public bool RejectObjectsOnLockedLayers { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string szResult) { Status = status; StringResult = szResult; }
        public PromptStatus Status { get; }
        public string StringResult { get; }
        public override string ToString() => "(" + Status + "," + StringResult + ")";
    }

    public class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string szResult, Point3d value) : base(status, szResult) { Value = value; }
        public Point3d Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string szResult, ObjectId id, Point3d picked) : base(status, szResult) { ObjectId = id; PickedPoint = picked; }
        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    public class PromptNestedEntityResult : PromptEntityResult
    {
        readonly ObjectId[] m_containers;
        internal PromptNestedEntityResult(PromptStatus status, string szResult, ObjectId id, Point3d picked, ObjectId[] containers)
            : base(status, szResult, id, picked) { m_containers = containers; }
        /// <summary>The block references the entity lies in, innermost first.</summary>
        public ObjectId[] GetContainers() => m_containers;
    }

    public class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string szResult, int value) : base(status, szResult) { Value = value; }
        public int Value { get; }
    }

    public class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string szResult, double value) : base(status, szResult) { Value = value; }
        public double Value { get; }
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id) { ObjectId = id; }
        public ObjectId ObjectId { get; }
    }

    public class SelectionSet : IEnumerable
    {
        readonly ObjectId[] m_ids;
        SelectionSet(ObjectId[] ids) { m_ids = ids; }
        public static SelectionSet FromObjectIds(ObjectId[] ids) => new SelectionSet(ids.ToArray());
        public int Count => m_ids.Length;
        public SelectedObject this[int index] => new SelectedObject(m_ids[index]);
        public ObjectId[] GetObjectIds() => m_ids.ToArray();
        public IEnumerator GetEnumerator() => m_ids.Select(id => new SelectedObject(id)).ToList().GetEnumerator();
    }

    public class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value) { Status = status; Value = value; }
        public PromptStatus Status { get; }
        public SelectionSet Value { get; }
    }

    public class SelectionFilter
    {
        readonly TypedValue[] m_values;
        public SelectionFilter(TypedValue[] value) { m_values = value; }
        public TypedValue[] GetFilter() => m_values.ToArray();
    }

    // ------------------------------------------------------------------ jigs

    public enum SamplerStatus { OK = 0, NoChange = 1, Cancel = 2 }

    [Flags]
    public enum UserInputControls
    {
        Accept3dCoordinates = 0x80,
        NullResponseAccepted = 0x8,
        NoZeroResponseAccepted = 0x2,
        GovernedByOrthoMode = 0x1,
    }

    public abstract class JigPromptOptions
    {
        protected JigPromptOptions() { }
        protected JigPromptOptions(string message) { Message = message; }
        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public UserInputControls UserInputControls { get; set; }
    }

    public class JigPromptPointOptions : JigPromptOptions
    {
        public JigPromptPointOptions() { }
        public JigPromptPointOptions(string message) : base(message) { }
        public Point3d BasePoint { get; set; }
        public bool UseBasePoint { get; set; }
    }

    /// <summary>What a jig asks the user for while it is dragged.</summary>
    public class JigPrompts
    {
        readonly Editor m_editor;
        internal JigPrompts(Editor editor) { m_editor = editor; }

        public PromptPointResult AcquirePoint(JigPromptPointOptions options)
        {
            // The jig's answer is read through an ordinary point prompt. Of UserInputControls,
            // only NullResponseAccepted is carried over; the other controls, such as
            // GovernedByOrthoMode, have no effect here, unlike on the host, where they govern the
            // drag input.
            PromptPointOptions pointOptions = new PromptPointOptions(options.Message)
            {
                AllowNone = options.UserInputControls.HasFlag(UserInputControls.NullResponseAccepted),
                BasePoint = options.BasePoint,
                UseBasePoint = options.UseBasePoint,
            };
            foreach (Keyword k in options.Keywords)
            {
                pointOptions.Keywords.Add(k.GlobalName, k.LocalName, k.DisplayName, k.Visible, k.Enabled);
            }
            return Last = m_editor.GetPoint(pointOptions);
        }

        /// <summary>The last answer the jig's sampler read.</summary>
        internal PromptPointResult Last { get; private set; }

        public PromptPointResult AcquirePoint(string message) => AcquirePoint(new JigPromptPointOptions(message));
    }

    public abstract class Jig
    {
        protected abstract SamplerStatus Sampler(JigPrompts prompts);
        internal abstract void RunUpdate();
        internal SamplerStatus RunSampler(JigPrompts prompts) => Sampler(prompts);
    }

    public abstract class EntityJig : Jig
    {
        protected EntityJig(Entity entity) { Entity = entity; }
        protected Entity Entity { get; }
        protected abstract bool Update();
        internal override void RunUpdate() => Update();
    }
}
