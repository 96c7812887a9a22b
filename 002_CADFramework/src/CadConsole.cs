using System;
using System.Text;

namespace CADFramework
{
    /// <summary>
    /// Command-line output and input for the active document's editor.
    /// </summary>
    public static class CadConsole
    {
        /// <summary>
        /// 命令行输出信息
        /// </summary>
        /// <param name="message"></param>
        public static void Write(string message = "")
        {
            Cad.ActiveDocument.Editor.WriteMessage(message);
        }

        /// <summary>
        /// 命令行输出信息并换行
        /// </summary>
        /// <param name="message"></param>
        public static void WriteLine(string message = "")
        {
            // The newline goes before the message, so each call starts a new line rather than
            // ending one.
            Cad.ActiveDocument.Editor.WriteMessage(Environment.NewLine + message);
        }

        /// <summary>
        /// 命令行输出信息并换行
        /// </summary>
        /// <param name="format"></param>
        /// <param name="para"></param>
        public static void WriteLine(string format, params object[] para)
        {
            // The newline is joined to the format string before formatting. Braces in format must
            // therefore be valid format items.
            Cad.ActiveDocument.Editor.WriteMessage(string.Format(Environment.NewLine + format, para));
        }

        /// <summary>
        /// 在命令行直接录入信息并回车默认允许空格
        /// </summary>
        /// <param name="message"></param>
        /// <param name="bAllowSpaces">是否允许空格</param>
        /// <returns></returns>
        public static string ReadLine(string message = "", bool bAllowSpaces = true)
        {
            // A new PromptStringOptions is created only when spaces are allowed. With false,
            // CadEditor.Option keeps whatever was set before.
            if (bAllowSpaces)
            {
                CadEditor.Option = new Gssoft.Gscad.EditorInput.PromptStringOptions(message);
                CadEditor.Option.AllowSpaces = bAllowSpaces;
            }
            string strRet = CadEditor.GetString(message);
            // Any status other than OK, such as a cancel, returns an empty string. The caller
            // cannot tell this apart from an empty entry.
            if (CadEditor.Status != Gssoft.Gscad.EditorInput.PromptStatus.OK)
            {
                return string.Empty;
            }
            return strRet;
        }
    }
}
