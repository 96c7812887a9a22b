// Stand-in for the CAD host's application and documents (Gssoft.Gscad.ApplicationServices): one
// host session with its documents, the system-variable table and the events the host raises.
using System.Collections;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;

namespace Gssoft.Gscad.ApplicationServices
{
    public class SystemVariableChangedEventArgs : EventArgs
    {
        public SystemVariableChangedEventArgs(string name, bool changed) { Name = name; Changed = changed; }
        public string Name { get; }
        public bool Changed { get; }
    }

    public delegate void SystemVariableChangedEventHandler(object sender, SystemVariableChangedEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        public DocumentCollectionEventArgs(Document doc) { Document = doc; }
        public Document Document { get; }
    }

    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentDestroyedEventArgs : EventArgs
    {
        public DocumentDestroyedEventArgs(string fileName) { FileName = fileName; }
        public string FileName { get; }
    }

    public delegate void DocumentDestroyedEventHandler(object sender, DocumentDestroyedEventArgs e);

    public class CommandEventArgs : EventArgs
    {
        public CommandEventArgs(string globalCommandName) { GlobalCommandName = globalCommandName; }
        public string GlobalCommandName { get; }
    }

    public delegate void CommandEventHandler(object sender, CommandEventArgs e);

    public enum DocumentLockMode { NotLocked = 0, Write = 4, ProtectedAutoWrite = 20 }

    public class DocumentLock : IDisposable
    {
        internal DocumentLock(Document doc) { Document = doc; }
        public Document Document { get; }
        /// <summary>
        /// Dispose releases nothing in this stub, and taking the lock never waits on anyone, unlike
        /// the host, where the document stays locked until the lock is disposed.
        /// </summary>
        public void Dispose() { }
    }

    public class Document
    {
        static int s_nUnnamed;

        internal Document(Database db, string szName)
        {
            Database = db;
            Name = szName ?? string.Format("Drawing{0}.dwg", ++s_nUnnamed);
            Editor = new Editor(this);
        }

        /// <summary>The full path of a drawing opened from a file, else a name like Drawing1.dwg.</summary>
        public string Name { get; internal set; }
        public Database Database { get; }
        public Editor Editor { get; }
        public TransactionManager TransactionManager => Database.TransactionManager;
        public Gssoft.Gscad.Windows.Window Window { get; } = new Gssoft.Gscad.Windows.Window();
        public Hashtable UserData { get; } = new Hashtable();
        public bool IsActive => Application.DocumentManager.MdiActiveDocument == this;

        public DocumentLock LockDocument() => new DocumentLock(this);
        /// <summary>
        /// The lock mode, the command names and the prompt flag are ignored in this stub, and every
        /// call gives the same lock; the host takes the requested mode.
        /// </summary>
        public DocumentLock LockDocument(DocumentLockMode lockMode, string globalCommandName, string localCommandName, bool promptIfFails) => new DocumentLock(this);

        public event CommandEventHandler CommandWillStart;
        public event CommandEventHandler CommandEnded;
        public event CommandEventHandler CommandCancelled;
        public event EventHandler ViewChanged;

        internal void RaiseViewChanged() => ViewChanged?.Invoke(this, EventArgs.Empty);

        /// <summary>Runs a command as the host does: CMDNAMES names it while it runs, and the command events frame it.</summary>
        public void RunCommand(string szGlobalName, Action command)
        {
            Core.Application.SetVariable("CMDNAMES", szGlobalName.ToUpperInvariant(), false);
            CommandWillStart?.Invoke(this, new CommandEventArgs(szGlobalName));
            try
            {
                command();
                CommandEnded?.Invoke(this, new CommandEventArgs(szGlobalName));
            }
            catch
            {
                CommandCancelled?.Invoke(this, new CommandEventArgs(szGlobalName));
                throw;
            }
            finally
            {
                Core.Application.SetVariable("CMDNAMES", "", false);
            }
        }

        /// <summary>The host's SAVE: writes the drawing to its file; an unnamed drawing needs a path.</summary>
        public void Save(string szFileName = null)
        {
            szFileName ??= Name;
            RunCommand("SAVE", () => Database.SaveAs(szFileName, DwgVersion.Current));
            Name = szFileName;
        }

        public void CloseAndDiscard() => Application.DocumentManager.Close(this);
    }

    public class DocumentCollection : IEnumerable
    {
        readonly List<Document> m_lstDocuments = new List<Document>();
        Document m_active;

        public int Count => m_lstDocuments.Count;

        public Document MdiActiveDocument
        {
            get => m_active;
            set
            {
                if (m_active != value)
                {
                    m_active = value;
                    DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
                }
            }
        }

        public event DocumentCollectionEventHandler DocumentCreated;
        public event DocumentCollectionEventHandler DocumentActivated;
        public event DocumentCollectionEventHandler DocumentToBeDestroyed;
        public event DocumentDestroyedEventHandler DocumentDestroyed;

        /// <summary>Opens a drawing file (or, with null, a new empty drawing) and makes it active.</summary>
        public Document Open(string fileName, bool forReadOnly = false)
        {
            // forReadOnly is ignored in this stub, so a drawing asked for read-only can still be
            // saved over its file; the host opens it read-only.
            Database db = new Database(fileName == null, false);
            if (fileName != null)
            {
                fileName = Path.GetFullPath(fileName);
                db.ReadDwgFile(fileName, FileOpenMode.OpenForReadAndAllShare, false, "");
            }
            Document doc = new Document(db, fileName);
            m_lstDocuments.Add(doc);
            m_active = doc;
            DocumentCreated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(doc));
            return doc;
        }

        /// <summary>
        /// The template name is ignored in this stub, and the new drawing is always the built-in
        /// default drawing; the host starts the new drawing from the template file.
        /// </summary>
        public Document Add(string templateFileName) => Open(null);

        public void Close(Document doc)
        {
            DocumentToBeDestroyed?.Invoke(this, new DocumentCollectionEventArgs(doc));
            m_lstDocuments.Remove(doc);
            if (m_active == doc)
            {
                m_active = null;
                MdiActiveDocument = m_lstDocuments.LastOrDefault();
            }
            DocumentDestroyed?.Invoke(this, new DocumentDestroyedEventArgs(doc.Name));
        }

        public IEnumerator GetEnumerator() => m_lstDocuments.ToList().GetEnumerator();
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
        public static Gssoft.Gscad.Windows.Window MainWindow => Core.Application.MainWindow;
        public static object GetSystemVariable(string name) => Core.Application.GetSystemVariable(name);
        public static void SetSystemVariable(string name, object value) => Core.Application.SetSystemVariable(name, value);
        public static void ShowAlertDialog(string message) => Core.Application.ShowAlertDialog(message);

        public static event SystemVariableChangedEventHandler SystemVariableChanged
        {
            add => Core.Application.SystemVariableChanged += value;
            remove => Core.Application.SystemVariableChanged -= value;
        }
    }
}

namespace Gssoft.Gscad.ApplicationServices.Core
{
    /// <summary>
    /// The host session. System variables live in one table; integers are returned boxed as
    /// short, as on the host. DWGTITLED, DWGNAME, DWGPREFIX, CTAB, TILEMODE, CVPORT and CLAYER are read
    /// from the active drawing, and CTAB and TILEMODE switch its layout.
    /// </summary>
    public static class Application
    {
        /// <summary>
        /// Only the names in this table and the drawing variables read in GetSystemVariable exist
        /// in this stub; any other name reads as null and is refused by SetSystemVariable, while
        /// the host knows far more variables.
        /// </summary>
        static readonly Dictionary<string, object> s_dicVariables = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["CMDECHO"] = (short)1,
            ["CMDNAMES"] = "",
            ["COLORTHEME"] = (short)0,
            ["CVPORT"] = (short)2,
            ["FILEDIA"] = (short)1,
            ["HIGHLIGHT"] = (short)1,
            ["LIMCHECK"] = (short)0,
            ["MEASUREMENT"] = (short)0,
            ["PICKFIRST"] = (short)1,
            ["PICKSTYLE"] = (short)1,
            ["ROAMABLEROOTPREFIX"] = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Gscad", "Host") + Path.DirectorySeparatorChar,
            ["SCREENSIZE"] = new Point2d(1000, 600),
            ["TEMPOVERRIDES"] = (short)1,
            ["UCSFOLLOW"] = (short)0,
            ["VIEWMODE"] = (short)0,
        };

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
        public static Gssoft.Gscad.Windows.Window MainWindow { get; } = new Gssoft.Gscad.Windows.Window();

        public static event SystemVariableChangedEventHandler SystemVariableChanged;

        static Document Active => DocumentManager.MdiActiveDocument;

        public static object GetSystemVariable(string name)
        {
            Database db = Active?.Database;
            switch (name.ToUpperInvariant())
            {
                case "DWGTITLED":
                    return (short)(Active != null && Path.IsPathRooted(Active.Name) ? 1 : 0);
                case "DWGNAME":
                    return Active == null ? "" : Path.GetFileName(Active.Name);
                case "DWGPREFIX":
                    return Active == null || !Path.IsPathRooted(Active.Name) ? "" : Path.GetDirectoryName(Active.Name) + Path.DirectorySeparatorChar;
                case "TILEMODE":
                    return (short)(db == null || db.TileMode ? 1 : 0);
                case "CTAB":
                    return db == null || db.TileMode ? "Model" : db.m_szPaperLayout;
                case "CLAYER":
                    return db == null ? "0" : ((SymbolTableRecord)db.Lookup(db.m_nClayer)).Name;
                case "CVPORT" when db != null:
                    return db.m_nCvport;
            }
            return s_dicVariables.TryGetValue(name, out object value) ? value : null;
        }

        public static void SetSystemVariable(string name, object value)
        {
            Database db = Active?.Database;
            switch (name.ToUpperInvariant())
            {
                case "DWGTITLED":
                case "DWGNAME":
                case "DWGPREFIX":
                case "CMDNAMES":
                case "SCREENSIZE":
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, name + " is read-only.");
                case "TILEMODE":
                    db.TileMode = Convert.ToInt32(value) != 0;
                    db.m_nCvport = (short)(db.TileMode ? 2 : 1);
                    break;
                case "CTAB":
                    string szLayout = (string)value;
                    if (db.LayoutBlock(szLayout).IsNull)
                    {
                        throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "No layout " + szLayout);
                    }
                    db.TileMode = szLayout.Equals("Model", StringComparison.OrdinalIgnoreCase);
                    if (!db.TileMode)
                    {
                        db.m_szPaperLayout = szLayout;
                    }
                    db.m_nCvport = (short)(db.TileMode ? 2 : 1);
                    break;
                case "CVPORT":
                    db.m_nCvport = Convert.ToInt16(value);
                    break;
                case "CLAYER":
                    db.Clayer = ((LayerTable)db.Lookup(db.LayerTableId.Handle.Value))[(string)value];
                    break;
                default:
                    if (!s_dicVariables.TryGetValue(name, out object old))
                    {
                        throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Unknown variable " + name);
                    }
                    SetVariable(name, old is short ? Convert.ToInt16(value) : value, true);
                    return;
            }
            SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(name, true));
        }

        /// <summary>Sets a value as the host does for itself (read-only ones included).</summary>
        internal static void SetVariable(string szName, object value, bool bRaise)
        {
            s_dicVariables[szName] = value;
            if (bRaise)
            {
                SystemVariableChanged?.Invoke(null, new SystemVariableChangedEventArgs(szName, true));
            }
        }

        /// <summary>The host's alert box; the stand-in writes the text to the command line.</summary>
        public static void ShowAlertDialog(string message) => Console.WriteLine("\n** " + message + " **");
    }
}
