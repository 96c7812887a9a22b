/*
 * Writes timestamped UTF-8 log entries to a file opened in the constructor and closed when the
 * wrapper is disposed. Any exception while opening or writing sets IsValid to false. After that,
 * WriteLine does nothing, so logging errors never reach the caller. On disposal, OnDestruct writes
 * an end banner if the log is still valid and then disposes the writer.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Runtime.CompilerServices;
using System.Windows.Forms;


namespace CADFramework
{
    #region LogFile

    public class LogFile : BaseDisposableWrapper
    {
        private StreamWriter m_file;       
        /// <summary>
        /// Starts true and only ever becomes false; no shown code turns it back on.
        /// </summary>
        protected bool IsValid { get; set; } = true;

        public LogFile(string szLogFileFullPathName, bool bAppendMode = false)
        {
            try
            {
                StringExtensions.EnsurePathExist(szLogFileFullPathName, true);
                m_file = new StreamWriter(szLogFileFullPathName, bAppendMode, Encoding.UTF8);
                WriteLine("====================== logging start =========================");
            }
            catch (Exception ex)
            {
                IsValid = false;
            }
        }

        public LogFile(Assembly assembly, string szLogFilePath = "", bool bAppendMode = false) 
        {
            try
            {
                // With no path given, the log goes next to the assembly and takes the assembly's
                // simple name; an assembly named MyTool writes MyTool.log.
                if (szLogFilePath.IsEmpty())
                {
                    szLogFilePath = assembly.LocationWithoutName();
                }
                string logFilePath = szLogFilePath.ConnectPath(assembly.GetName().Name + ".log");
                m_file = new StreamWriter(logFilePath, bAppendMode, Encoding.UTF8);
                WriteLine("====================== logging start =========================");
            }
            catch (Exception ex)
            {
                IsValid = false;
            }
        }

        protected override void OnDestruct()
        {            
            try
            {
                // After a failed construction the writer may be null, so it is only disposed when
                // it exists, and no banner is written.
                if (IsValid == false) 
                {
                    if (m_file != null) 
                    {
                        m_file.Dispose();
                    }

                    return;
                }

                WriteLine("====================== logging end =========================");
                m_file.Dispose();
            }
            catch (Exception ex)
            {
            }
        }

        public void WriteLine(string sz, params object[] para)
        {
            if (IsValid == false) return;
            try
            {
                // Each entry takes two lines: the current local time, then the formatted message
                // ending in "\r\n".
                m_file.Write(DateTime.Now.ToString() + "\r\n");
                // A format string whose braces don't match para throws here; the catch then turns
                // logging off for the rest of the file's life.
                string wr = string.Format(sz, para);
                wr = wr.TrimRightOne("\n");
                wr += "\r\n";
                m_file.Write(wr);
            }
            catch 
            {
                IsValid = false;
            }
        }
    }
    #endregion
}
