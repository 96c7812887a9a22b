// Stand-in for the CAD host's runtime services (Gssoft.Gscad.Runtime): command registration,
// the plug-in entry interface, the progress meter and the host's exception type.
namespace Gssoft.Gscad.Runtime
{
    [Flags]
    public enum CommandFlags
    {
        Modal = 0,
        Transparent = 1,
        UsePickSet = 2,
        Redraw = 4,
        Session = 0x200000,
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) : this(globalName, CommandFlags.Modal) { }
        public CommandMethodAttribute(string globalName, CommandFlags flags) { GlobalName = globalName; Flags = flags; }
        public string GlobalName { get; }
        public CommandFlags Flags { get; }
    }

    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    public enum ErrorStatus
    {
        OK = 0,
        InvalidInput,
        KeyNotFound,
        DuplicateKey,
        NullObjectId,
        WasErased,
        NotOpenForWrite,
        FileNotFound,
        NotInDatabase,
        AlreadyInDb,
        OnLockedLayer,
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { ErrorStatus = status; }
        public Exception(ErrorStatus status, string message) : base(message) { ErrorStatus = status; }
        public ErrorStatus ErrorStatus { get; }
    }

    /// <summary>Base of wrappers around host objects; Dispose calls DeleteUnmanagedObject once.</summary>
    public abstract class DisposableWrapper : IDisposable
    {
        bool m_bDeleted;

        protected DisposableWrapper() { }

        protected abstract void DeleteUnmanagedObject();

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!m_bDeleted)
            {
                m_bDeleted = true;
                DeleteUnmanagedObject();
            }
        }
    }

    /// <summary>Run-time class of a database object; DxfName is the DXF type name.</summary>
    public sealed class RXClass
    {
        internal RXClass(string szName, string szDxfName) { Name = szName; DxfName = szDxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }

    /// <summary>Progress meter on the status bar; the stand-in writes its start and end lines.</summary>
    public class ProgressMeter : IDisposable
    {
        int m_nLimit;
        public int Position { get; private set; }
        public void SetLimit(int max) => m_nLimit = max;
        public void Start(string displayString) { Position = 0; Console.Write("\n" + displayString); }
        public void MeterProgress() => Position = Math.Min(Position + 1, Math.Max(m_nLimit, Position + 1));
        public void Stop() { }
        public void Dispose() { }
    }
}
