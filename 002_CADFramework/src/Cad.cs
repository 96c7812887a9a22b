using System;
using System.IO;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;

namespace CADFramework
{
    /// <summary>
    /// The active document of the host and short ways to its editor, database, transactions and
    /// system variables.
    /// </summary>
    public static class Cad
    {
        public static Document ActiveDocument => Application.DocumentManager.MdiActiveDocument;

        public static Editor Editor => ActiveDocument.Editor;

        public static Database Database => ActiveDocument.Database;

        /// <summary>
        /// A new transaction on the active database on every read; the caller disposes it.
        /// </summary>
        public static Transaction StartTransaction => Database.TransactionManager.StartTransaction();

        public static DocumentLock LockDocument => ActiveDocument.LockDocument();

        /// <summary>
        /// Runs f inside trans when one is given, without committing it. Otherwise f runs in a new
        /// transaction on db (the active database when null), which is committed and disposed.
        /// Exceptions from f are not caught.
        /// </summary>
        public static object DoTran(Func<Transaction, object> f, Transaction trans = null, Database db = null)
        {
            if (trans != null)
            {
                return f(trans);
            }

            using (Transaction newTrans = (db ?? Database).TransactionManager.StartTransaction())
            {
                object ret = f(newTrans);
                newTrans.Commit();
                return ret;
            }
        }

        public static void DoTran(Action<Transaction> f, Transaction trans = null, Database db = null)
        {
            DoTran(_trans =>
            {
                f(_trans);
                return null;
            }, trans, db);
        }

        public static SystemVariables SysVar { get; } = new SystemVariables();

        public sealed class SystemVariables
        {
            public object this[string szName] => Application.GetSystemVariable(szName);
        }

        /// <summary>
        /// Sets a system variable for the life of the object; Dispose puts the old value back.
        /// </summary>
        public sealed class SysVarOverwrite : IDisposable
        {
            private readonly string m_szName;
            private readonly object m_oldValue;

            public SysVarOverwrite(string szName, object value)
            {
                m_szName = szName;
                m_oldValue = Application.GetSystemVariable(szName);
                Application.SetSystemVariable(szName, value);
            }

            public void Dispose()
            {
                Application.SetSystemVariable(m_szName, m_oldValue);
            }
        }

        public static void ShowErrorAlertDialog(string format, params object[] args)
        {
            Application.ShowAlertDialog(string.Format(format, args));
        }

        /// <summary>
        /// ObjectId.Null when the hexadecimal handle is not one of the active database.
        /// </summary>
        public static ObjectId HandleToObjectId(string hexHandle)
        {
            try
            {
                return Database.GetObjectId(false, new Handle(Convert.ToInt64(hexHandle, 16)), 0);
            }
            catch (Exception)
            {
                return ObjectId.Null;
            }
        }
    }

    /// <summary>
    /// Names and folder of the active document's drawing file.
    /// </summary>
    public static class CadDocument
    {
        /// <summary>
        /// The full path of a saved drawing, or the host's name (such as Drawing1.dwg) of a new one.
        /// </summary>
        public static string FullPath => Cad.ActiveDocument.Name;

        public static string Name => Path.GetFileName(FullPath);

        public static string DocumentPath => Path.GetDirectoryName(FullPath);

        public static string DocumentNameWithoutExtension => Path.GetFileNameWithoutExtension(FullPath);
    }
}
