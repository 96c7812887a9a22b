using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Runtime;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CADFramework;
using Microsoft.Win32;
using System;

namespace ExpressTools.Redir
{
    public static class RedirHelper
    {
        /// <summary>
        /// Opens the option dialog directly; _RedirMode sets the same mode from typed text instead.
        /// </summary>
        public static void RedirMode()
        {
            new RedirModeDlg().ShowDialog();
        }

        /// <summary>
        /// Sets the mode from a comma-separated line such as "st,im". It re-prompts until at least
        /// one token names a type, stores the resulting flags as the new mode and echoes it. Typing
        /// the localized word for "Current" only echoes the stored mode and changes nothing.
        /// </summary>
        public static void _RedirMode()
        {
            bool[] optionsArr = new bool[4];
            bool isAnyOptionValid = false;
            // The leading comma puts a comma before every name, so the pattern below can require a
            // token to match from the start of a name. For example "im" matches ",Images" but not
            // the "im" inside another word.
            string options = ",Styles,Xrefs,Images,Rtext";
            List<string> optnStrList = new List<string>() { "Styles", "Xrefs", "Images", "Rtext" };
            do
            {
                CadEditor.SetDefaultValue(RxEntryPoint<ExpressToolsLocalSetting>.L("Current"));
                string str = CadEditor.GetString(RxEntryPoint<ExpressToolsLocalSetting>.L("Replace directories in Styles,Xrefs,Images,Rtext."));
                if (CadEditor.Status != Gssoft.Gscad.EditorInput.PromptStatus.OK)
                {
                    return;
                }
                if (str.Equals(RxEntryPoint<ExpressToolsLocalSetting>.L("Current")))
                {
                    OutputMode();
                    return;
                }

                str = str.Trim(',');
                string[] tokens = str.Split(new char[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
                // Tokens past the fourth are ignored, since there are only four types to choose.
                int tokenCount = tokens.Length < 4 ? tokens.Length : 4;

                // Each attempt starts with every type off, so the flags come only from the current
                // input.
                System.Array.Clear(optionsArr, 0, optionsArr.Length);
                for (int i = 0; i < tokenCount; i++)
                {//验证输入命令的有效性。
                    // Each token the user types is used as a prefix. It is matched
                    // case-insensitively after a comma in the option list, so "x" or "XR" selects
                    // Xrefs. The token goes into the pattern escaped, so it is matched as typed.
                    string pattern = @",(" + Regex.Escape(tokens[i]) + @"\w*),?";
                    // When the token matches no name, Groups[1].Value is "", which is not in the
                    // list, so for example "z" is ignored.
                    string matchStr = Regex.Match(options, pattern, RegexOptions.IgnoreCase).Groups[1].Value;
                    if (optnStrList.Contains(matchStr))
                    {
                        // The position in optnStrList is also the bit position used when the flags
                        // are written to the registry.
                        optionsArr[optnStrList.IndexOf(matchStr)] = true;
                        // This flag becomes true once any token is recognised,
                        // and the loop stops then. Unrecognised tokens among valid ones are
                        // dropped silently.
                        isAnyOptionValid = true;
                    }
                }
                // With no recognised token, the prompt repeats after printing the invalid marker.
                if (!isAnyOptionValid)
                {
                    CadConsole.Write(RxEntryPoint<ExpressToolsLocalSetting>.L("*Invalid*"));
                }

            } while (!isAnyOptionValid);

            //如果用户输入的命令有效则 按用户要求设置对话框各选项的状态
            WriteChkValue(optionsArr);
            // The mask written just above replaces the whole stored mode, so types not named in
            // this input are switched off.
            OutputMode();

        }


        /// <summary>
        /// Runs the find-and-replace command. It makes sure at least one type is enabled, then
        /// reads the old folder and the new folder in two prompt loops and hands both to RedirFunc.
        /// </summary>
        public static void RedirEntry()
        {
            bool[] valueArr = new bool[4];
            // With no type enabled, the dialog is shown so the user can pick types. If the user
            // still leaves them all off, the command ends.
            if (GetCurBoolMode(valueArr))
            {
                OutputMode();
            }
            else
            {
                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Current REDIRMODE: NONE"));
                new RedirModeDlg().ShowDialog();

                // The mode is read again because the dialog may have changed it.
                if (!GetCurBoolMode(valueArr))
                {
                    return;
                }
            }

            //根据界面的先行设置，转到后续的流程
            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Find and replace directory names"));

            bool isInvalid = false;
            string path1 = "";
            do
            {
                // A fresh option object is set for each prompt so that spaces, which are common in
                // folder names, can be typed.
                CadEditor.Option = new PromptStringOptions("");
                ((PromptStringOptions)CadEditor.Option).AllowSpaces = true;
                ((PromptStringOptions)CadEditor.Option).DefaultValue = RxEntryPoint<ExpressToolsLocalSetting>.L("options");
                var temp = CadEditor.GetString(RxEntryPoint<ExpressToolsLocalSetting>.L("Enter old directory (use '*' for all), or ? "));
                if (CadEditor.Status != Gssoft.Gscad.EditorInput.PromptStatus.OK)
                {
                    return;
                }

                path1 = temp.Trim();
                // An empty answer or the localized "options" word opens the dialog and then asks
                // again.
                if (string.Equals(RxEntryPoint<ExpressToolsLocalSetting>.L("options"), path1) || string.IsNullOrEmpty(path1))
                {//输入为空或输入options时进入设置对话框。
                    RedirModeDlg RedirModeDlg = new RedirModeDlg();
                    RedirModeDlg.ShowDialog();
                    isInvalid = true;
                }
                else if (path1.Equals("*"))
                {
                    // "*" means any folder: each file keeps its name and is moved under the new
                    // folder.
                    isInvalid = false;
                }
                else if (path1.Equals("?"))
                {
                    // "?" lists the current references for the enabled types and then asks again.
                    ListFileRefs();
                    isInvalid = true;
                }
                //当用户输入的不是？*options，而是正常的字符串，验证用户的输入的格式的有效性。
                else if (IsFileNameValid(path1, true))
                {
                    // The old folder may contain '*' as a wild card, because the check for the
                    // first path allows it.
                    isInvalid = false;
                }
                else
                {
                    isInvalid = true;
                    var sb = new StringBuilder(RxEntryPoint<ExpressToolsLocalSetting>.L("*Invalid*"));
                    // A '?' inside a longer path gets a help text about wild cards. Other rejected
                    // characters get a shorter message.
                    if (path1.Contains("?"))
                    {
                        sb.Append(RxEntryPoint<ExpressToolsLocalSetting>.L("Wild cards are only partially supported for search and replace."));
                        sb.AppendLine(RxEntryPoint<ExpressToolsLocalSetting>.L("- Press return to set object type options."));
                        sb.AppendLine(string.Format(RxEntryPoint<ExpressToolsLocalSetting>.L("- Enter {0} to change all paths"), "\"*\""));
                        sb.AppendLine(string.Format(RxEntryPoint<ExpressToolsLocalSetting>.L("- Enter {0} to list current file references by selected object types."), "\"?\""));
                    }
                    else
                    {
                        sb.Append(RxEntryPoint<ExpressToolsLocalSetting>.L("character"));
                    }
                    CadConsole.WriteLine(sb.ToString());
                }

            } while (isInvalid);

            isInvalid = false;
            string path2 = "";
            do
            {
                // The new folder is asked for repeatedly until it is non-empty and passes the
                // stricter check, which rejects '*' and also drives that do not exist.
                path2 = CadEditor.GetString(string.Format(RxEntryPoint<ExpressToolsLocalSetting>.L("Replace {0} with: "), path1));
                if (CadEditor.Status != Gssoft.Gscad.EditorInput.PromptStatus.OK)
                {
                    return;
                }

                path2 = path2.Trim();
                if (string.IsNullOrEmpty(path2))
                {
                    isInvalid = true;
                }
                else if (!IsFileNameValid(path2, false))
                {
                    CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("*Invalid*"));
                    isInvalid = true;
                }
                else
                {
                    isInvalid = false;
                }

            } while (isInvalid);

            // Both paths are trimmed here. path1 is "*" or a pattern, and path2 is a concrete
            // folder.
            RedirFunc(path1, path2);
        }

        /// <summary>
        /// Asks for a pattern, then prints a table of Type, Name and File for every enabled type
        /// whose stored path matches it. The column widths 25 and 30 match those used by FormatStr.
        /// </summary>
        private static void ListFileRefs()
        {
            CadEditor.Option = new PromptStringOptions("");
            ((PromptStringOptions)CadEditor.Option).AllowSpaces = true;
            ((PromptStringOptions)CadEditor.Option).DefaultValue = "*";
            string finderStr = CadEditor.GetString(RxEntryPoint<ExpressToolsLocalSetting>.L("Enter file references to list "));
            if (CadEditor.Status != Gssoft.Gscad.EditorInput.PromptStatus.OK)
            {
                return;
            }

            StringBuilder sb = new StringBuilder("  " + RxEntryPoint<ExpressToolsLocalSetting>.L("Type").PadRight(25) + RxEntryPoint<ExpressToolsLocalSetting>.L("Name").PadRight(30) + RxEntryPoint<ExpressToolsLocalSetting>.L("File") + "\n");
            string firstLine = "--".PadRight(60, '-');

            // An empty answer is treated the same as "*", which lists every reference without any
            // matching.
            if (string.IsNullOrEmpty(finderStr) || string.Equals(finderStr, "*"))
            {
                finderStr = "*";
            }
            else if (!IsFileNameValid(finderStr, true))
            {
                // An invalid pattern prints only the header and separator, with no rows.
                sb.AppendLine(firstLine);
                CadConsole.Write(sb.ToString());
                return;
            }

            sb.AppendLine(firstLine);

            // The order Styles, Xrefs, Images, Rtext lines up with the flags from GetCurBoolMode.
            List<Action<string>> actionList = new List<Action<string>>()
                {
                    (s) => sb.Append(ListStylesAndShapes(s)),
                    (s) => sb.Append(ListXrefs(s)),
                    (s) => sb.Append(ListImages(s)),
                    (s) => sb.Append(ListRtext(s))
                };

            bool[] values = new bool[4];
            // The return value is not needed here: when no mode is stored, every flag is false and
            // no lister runs.
            GetCurBoolMode(values);
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i])
                {
                    actionList[i].Invoke(finderStr);
                }
            }

            CadConsole.Write(sb.ToString());

        }

        /// <summary>
        /// Lists text styles and shape-file styles whose font path matches. Style rows come first,
        /// then shape rows. A style with a big font gets a second row for that file.
        /// </summary>
        private static string ListStylesAndShapes(string findStr)
        {
            StringBuilder sbStyle = new StringBuilder();
            StringBuilder sbShape = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                TextStyleTable textStyleTable = (TextStyleTable)transaction.GetObject(Cad.Database.TextStyleTableId, OpenMode.ForRead);
                foreach (ObjectId item in textStyleTable)
                {
                    TextStyleTableRecord textStyleTableRecord = transaction.GetObject(item, OpenMode.ForWrite) as TextStyleTableRecord;
                    // IsPathMatched upper-cases both sides and does not anchor the pattern, so
                    // "fonts" matches "C:\CAD\Fonts\txt.shx".
                    if (findStr == "*" || IsPathMatched(textStyleTableRecord.FileName, findStr))
                    {
                        if (textStyleTableRecord.IsShapeFile)
                        {
                            sbShape.AppendLine(FormatStr("SHAPE", textStyleTableRecord.Name, textStyleTableRecord.FileName));
                        }
                        else
                        {
                            sbStyle.AppendLine(FormatStr("STYLE", textStyleTableRecord.Name, textStyleTableRecord.FileName));
                            if (!string.IsNullOrEmpty(textStyleTableRecord.BigFontFileName))
                            {
                                sbStyle.AppendLine(FormatStr("STYLE", textStyleTableRecord.Name, textStyleTableRecord.BigFontFileName));
                            }
                        }
                    }
                }
                transaction.Commit();
            }
            return sbStyle.Append(sbShape).ToString();
        }
        /// <summary>
        /// Lists only blocks that come from external references, matched on their stored path.
        /// </summary>
        private static string ListXrefs(string findStr)
        {
            StringBuilder sb = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(Cad.Database.BlockTableId, OpenMode.ForRead);
                if (blockTable == null)
                {
                    return "";
                }
                foreach (ObjectId item in blockTable)
                {
                    BlockTableRecord blockTableRecord = transaction.GetObject(item, OpenMode.ForRead) as BlockTableRecord;
                    if (!(blockTableRecord == null) && blockTableRecord.IsFromExternalReference)
                    {
                        // The stored PathName is matched as saved, whether it is relative or
                        // absolute.
                        if (findStr == "*" || IsPathMatched(blockTableRecord.PathName, findStr))
                        {
                            sb.AppendLine(FormatStr("XREFS", blockTableRecord.Name, blockTableRecord.PathName));
                        }
                    }
                }
                transaction.Commit();
            }
            return sb.ToString();
        }
        /// <summary>
        /// Lists image definitions from the drawing's image dictionary that have a matching source
        /// file.
        /// </summary>
        private static string ListImages(string findStr)
        {
            StringBuilder sb = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                // A drawing that never held an image has no image dictionary: its id is null.
                ObjectId imgDicId = RasterImageDef.GetImageDictionary(Cad.Database);
                DBDictionary dBDictionary = imgDicId.IsNull ? null : (DBDictionary)transaction.GetObject(imgDicId, OpenMode.ForWrite);
                if (dBDictionary == null)
                {
                    return "";
                }
                DbDictionaryEnumerator enumerator = dBDictionary.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    RasterImageDef rasterImageDef = transaction.GetObject(enumerator.Value, OpenMode.ForWrite) as RasterImageDef;
                    if (findStr == "*" || IsPathMatched(rasterImageDef.SourceFileName, findStr))
                    {
                        // The displayed name is the dictionary key under which the definition is
                        // stored.
                        string name = dBDictionary.NameAt(enumerator.Value);
                        sb.AppendLine(FormatStr("IMAGES", name, rasterImageDef.SourceFileName));
                    }
                }
                transaction.Commit();
            }
            return sb.ToString();
        }
        private static string ListRtext(string finderStr)
        {
            return "";
        }

        //用于执行查找和替换过程。
        private static void RedirFunc(string path1, string path2)
        {
            // Report lines from each enabled redirector go into sb, followed by a count line per
            // enabled type.
            StringBuilder sb = new StringBuilder();
            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Searching for old dir: {0}"), path1);
            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("in order to replace it with: {0}"), path2);

            // Each redirector receives the same counts array and increases only its own slot: 0
            // for styles, 1 for xrefs, 2 for images and 3 for rtext.
            List<Func<string, string, int[], string>> actionList = new List<Func<string, string, int[], string>>()
                {
                    (p1,p2,countArr) => RedirStylesAndShapes(p1,p2,countArr),
                    (p1,p2,countArr) => RedirXrefs(p1,p2,countArr),
                    (p1,p2,countArr) => RedirImages(p1,p2,countArr),
                    (p1,p2,countArr) => RedirRtext(p1,p2,countArr)
                };
            bool[] values = new bool[4];
            // With no type enabled, nothing is searched. The two lines printed above are the only
            // output.
            if (!GetCurBoolMode(values))
            {//如果是none.
                return;
            }

            string[] tagArr = new string[] {
                RxEntryPoint<ExpressToolsLocalSetting>.L(" style/shape record(s) modified"),
                RxEntryPoint<ExpressToolsLocalSetting>.L(" xref(s) modified"),
                RxEntryPoint<ExpressToolsLocalSetting>.L(" image reference(s) modified"),
                RxEntryPoint<ExpressToolsLocalSetting>.L(" xtext(s) modified")};

            int[] entCount = new int[4];
            for (int i = 0; i < actionList.Count; i++)
            {
                if (values[i])
                {
                    // The report of each enabled redirector is appended, even when it is empty.
                    sb.AppendLine(actionList[i].Invoke(path1, path2, entCount));
                }
            }

            var sbCount = new StringBuilder();
            int countAll = 0;
            // Only enabled types get a count line. For example, with Styles and Images on and 2
            // and 1 changes, the lines are "2 style/shape record(s) modified" and "1 image
            // reference(s) modified".
            for (int i = 0; i < entCount.Length; i++)
            {
                if (values[i])
                {
                    countAll += entCount[i];
                    sbCount.AppendLine(entCount[i] + tagArr[i]);
                }
            }

            // The note about externally referenced objects appears only when at least one change
            // was counted.
            if (countAll != 0)
            {
                sbCount.AppendLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Changes for some externally referenced objects may be temporary."));
            }
            sb.AppendLine(sbCount.ToString());
            

            CadConsole.WriteLine(sb.ToString());
        }

        /// <summary>
        /// Redirects the fonts of text styles in place and gathers shape-file styles for
        /// RedirShape, which replaces them afterwards. Slot 0 of the counts array is increased once
        /// per changed style record. The display is regenerated so text is redrawn with the new
        /// files.
        /// </summary>
        private static string RedirStylesAndShapes(string path1, string path2, int[] changedEntCount)
        {
            StringBuilder sb = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                TextStyleTable tblRcds = (TextStyleTable)transaction.GetObject(Cad.Database.TextStyleTableId, OpenMode.ForRead);
                // Shape-file records cannot simply be renamed here. They are collected with their
                // new file names and replaced together after the loop.
                var oldRcd_NewFileName_Dic = new Dictionary<TextStyleTableRecord, string>();

                foreach (ObjectId id in tblRcds)
                {
                    TextStyleTableRecord record = transaction.GetObject(id, OpenMode.ForWrite) as TextStyleTableRecord;
                    if (record == null)
                    {
                        continue;
                    }
                    // A record with no main font file can still have a big font, so only that one
                    // is tried, and it counts.
                    if (string.IsNullOrEmpty(record.FileName))
                    {
                        sb.AppendLine(record.RedirFont(path1, path2, true, true, changedEntCount));
                        continue;
                    }

                    if (record.IsShapeFile)
                    {
                        string path = GetNewFileName(record.FileName, path1, path2, "shape file", false);
                        if (!string.IsNullOrEmpty(path))
                        {
                            oldRcd_NewFileName_Dic.Add(record, path);
                        }
                    }
                    else
                    {
                        // The count taken before the main font change decides whether a big font
                        // change also counts. For example, if the count is 3 and the main font
                        // changes, it becomes 4. isAddCount then turns false, and a big font
                        // change leaves the count at 4, so a record changed in both ways counts
                        // once.
                        int countOfBefore = changedEntCount[0];
                        bool isAddCount = true;
                        string result = record.RedirFont(path1, path2, false, isAddCount, changedEntCount);

                        if (changedEntCount[0] > countOfBefore)
                        {
                            isAddCount = false;
                        }
                        // When either font did not change, its RedirFont call returns "", so the
                        // result may contain blank lines.
                        result = result + "\n" + record.RedirFont(path1, path2, true, isAddCount, changedEntCount);

                        sb.AppendLine(result);
                    }

                }

                // Shapes are handled only when at least one shape-file record got a new file that
                // exists.
                if (oldRcd_NewFileName_Dic.Count != 0)
                {
                    sb.AppendLine(RedirShape(oldRcd_NewFileName_Dic, changedEntCount));
                }
                transaction.Commit();
            }

            // Regen runs after the commit so the drawing shows the new fonts.
            Cad.Editor.Regen();

            return sb.ToString();
        }

        /// <summary>
        /// Changes either the main font file or the big font file of one style record. It returns a
        /// "STYLE name old-&gt;new" row, or "" when GetNewFileName gives no usable new file.
        /// </summary>
        private static string RedirFont(this TextStyleTableRecord fontRecord, string path1, string path2, bool isBig, bool addCount, int[] changedEntCount)
        {
            string oldFileName = "";
            string newFileName = "";
            if (!isBig)
            {
                oldFileName = fontRecord.FileName;
                newFileName = GetNewFileName(oldFileName, path1, path2, "font", true);
                if (!string.IsNullOrEmpty(newFileName))
                {
                    fontRecord.FileName = newFileName;
                    // A main font change always counts. Only the big font change depends on
                    // addCount.
                    changedEntCount[0]++;
                }
                else
                {
                    return "";
                }
            }
            else
            {
                oldFileName = fontRecord.BigFontFileName;
                newFileName = GetNewFileName(oldFileName, path1, path2, "font", true);
                if (!string.IsNullOrEmpty(newFileName))
                {
                    fontRecord.BigFontFileName = newFileName;
                    if (addCount)
                    {
                        changedEntCount[0]++;
                    }
                }
                else
                {
                    return "";
                }

            }

            // The row shows the old and new file joined by "->" in the File column.
            return FormatStr("STYLE", fontRecord.Name, oldFileName + "->" + newFileName);

        }

        /// <summary>
        /// Replaces shape-file styles: it adds a copy of each old record that points at the new
        /// file and moves every Shape entity onto the copy. It then erases the old records and
        /// counts each one in slot 0. It runs in its own transaction while the caller's transaction
        /// is still open.
        /// </summary>
        private static string RedirShape(Dictionary<TextStyleTableRecord, String> oldRcd_NewFileName_Dic, int[] changedEntCount)
        {
            StringBuilder sb = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                TextStyleTable tblRcds = (TextStyleTable)transaction.GetObject(Cad.Database.TextStyleTableId, OpenMode.ForWrite);

                //创建替代形文件样式，切换后删除之前旧的。
                Dictionary<string, ObjectId> oldNewRcdIdDic = new Dictionary<string, ObjectId>();
                foreach (var oldRcd in oldRcd_NewFileName_Dic.Keys)
                {
                    // Copies are keyed by the old file name, so two old records with the same
                    // shape file share one new record.
                    if (!oldNewRcdIdDic.Keys.Contains(oldRcd.FileName))
                    {
                        var newRcd = (TextStyleTableRecord)oldRcd.Clone();
                        newRcd.FileName = oldRcd_NewFileName_Dic[oldRcd];
                        var id = tblRcds.Add(newRcd);
                        transaction.AddNewlyCreatedDBObject(newRcd, true);
                        oldNewRcdIdDic.Add(oldRcd.FileName, id);
                    }
                }

                // Every block record is scanned, so shapes in layouts and in block definitions are
                // all switched.
                BlockTable blockTable = (BlockTable)transaction.GetObject(Cad.Database.BlockTableId, OpenMode.ForRead);
                // Shape entities in every block, layouts and block definitions alike, are moved to
                // the new style before the old one is erased.
                foreach (ObjectId id in blockTable.Cast<ObjectId>().SelectMany(btrId => ((BlockTableRecord)transaction.GetObject(btrId, OpenMode.ForRead)).Cast<ObjectId>()))
                {
                    Shape shape = transaction.GetObject(id, OpenMode.ForWrite) as Shape;
                    if (shape == null)
                    {
                        continue;
                    }
                    TextStyleTableRecord record = transaction.GetObject(shape.StyleId, OpenMode.ForRead) as TextStyleTableRecord;
                    // Only shapes whose style uses a file being replaced are moved. Their style is
                    // found by file name, not by record.
                    if (oldNewRcdIdDic.Keys.Contains(record.FileName))//如果替代的样式，则切换
                    {
                        shape.StyleId = oldNewRcdIdDic[record.FileName];
                    }
                }

                //删除之前旧的。
                foreach (var oldRcd in oldRcd_NewFileName_Dic.Keys)
                {
                    // The old records belong to the caller's transaction and are upgraded to write
                    // here so they can be erased.
                    oldRcd.UpgradeOpen();
                    oldRcd.Erase();
                    changedEntCount[0]++;

                    sb.AppendLine(FormatStr("SHAPE", oldRcd.Name, oldRcd.FileName + "->" + oldRcd_NewFileName_Dic[oldRcd]));
                }
                transaction.Commit();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Re-points external references to the new path. Each xref is detached and attached again
        /// from the new file under the same name, its block references are moved onto the new
        /// definition, and each one counts in slot 1.
        /// </summary>
        private static string RedirXrefs(string path1, string path2, int[] changedEntCount)
        {
            StringBuilder sb = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                BlockTable blockTable = (BlockTable)transaction.GetObject(Cad.Database.BlockTableId, OpenMode.ForWrite);
                if (blockTable == null)
                {
                    return "";
                }
                // Xrefs are gathered first and changed afterwards, so the block table is not
                // changed while it is being enumerated.
                var oldRefr_newfileName_dic = new Dictionary<BlockTableRecord, string>();
                foreach (ObjectId id in blockTable)
                {
                    BlockTableRecord tableRecord = transaction.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                    if (tableRecord == null || !tableRecord.IsFromExternalReference)
                    {
                        continue;
                    }
                    // An xref without a new path, or whose new file does not exist, is left alone.
                    string newFileName = GetNewFileName(tableRecord.PathName, path1, path2, "external references", false);
                    if (!string.IsNullOrEmpty(newFileName))
                    {
                        tableRecord.UpgradeOpen();
                        oldRefr_newfileName_dic.Add(tableRecord, newFileName);
                    }
                }

                for (int i = 0; i < oldRefr_newfileName_dic.Count; i++)
                {
                    // An empty placeholder block holds the references while the old definition is
                    // detached, then is erased once they have moved to the new definition.
                    var pplhdr = new BlockTableRecord();
                    var pplhdr_id = blockTable.Add(pplhdr);
                    transaction.AddNewlyCreatedDBObject(pplhdr, true);

                    var blockRefs = new List<BlockReference>();
                    var oldRefr = oldRefr_newfileName_dic.Keys.ElementAt(i);
                    // The first argument is false, so nested references are included as well as
                    // direct ones.
                    foreach (ObjectId id in oldRefr.GetBlockReferenceIds(false, true))
                    {
                        var blockRef = transaction.GetObject(id, OpenMode.ForWrite) as BlockReference;
                        blockRefs.Add(blockRef);
                        blockRef.BlockTableRecord = pplhdr_id;
                    }

                    Cad.Database.DetachXref(oldRefr.Id);

                    // The new definition reuses the old block name, so the references keep showing
                    // the same name.
                    var newRefr = Cad.Database.AttachXref(oldRefr_newfileName_dic[oldRefr], oldRefr.Name);

                    for (int j = 0; j < blockRefs.Count; j++)
                    {
                        blockRefs[j].BlockTableRecord = newRefr;
                    }

                    pplhdr.Erase();

                    // Each re-attached xref counts once, however many references it has.
                    changedEntCount[1]++;

                    sb.AppendLine(FormatStr("XREF", oldRefr.Name, oldRefr.PathName + "->" + oldRefr_newfileName_dic[oldRefr]));
                }
                transaction.Commit();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Replaces image definitions whose source file has a new path with freshly loaded
        /// definitions under the same dictionary names. It then puts copies of the affected image
        /// entities back against the new definitions. Slot 2 counts replaced definitions.
        /// </summary>
        private static string RedirImages(string path1, string path2, int[] changedEntCount)
        {
            StringBuilder sb = new StringBuilder();
            using (Transaction transaction = Cad.ActiveDocument.TransactionManager.StartTransaction())
            {
                ObjectId imgDicId = RasterImageDef.GetImageDictionary(Cad.Database);
                DBDictionary dbDic = imgDicId.IsNull ? null : (DBDictionary)transaction.GetObject(imgDicId, OpenMode.ForWrite);
                // A drawing with no image dictionary, or an empty one, has nothing to redirect.
                if (dbDic == null || dbDic.Count == 0)
                {
                    return "";
                }
                SelectionFilter filter = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Start, "IMAGE")
                });

                // All IMAGE entities are selected so that copies exist before any definition is
                // replaced. When nothing is selected, imgEnt stays empty.
                PromptSelectionResult promptSelectionResult = Cad.Editor.SelectAll(filter);
                var imgEnt = new Dictionary<RasterImage, ObjectId>();
                if (promptSelectionResult.Status == PromptStatus.OK)
                {
                    foreach (ObjectId id in promptSelectionResult.Value.GetObjectIds())
                    {
                        RasterImage image = transaction.GetObject(id, OpenMode.ForWrite) as RasterImage;

                        // Clones of every image are taken, with the block that holds the image,
                        // before their definitions are swapped: erasing a replaced definition
                        // erases its images. Only the clones whose definition was replaced are
                        // added back, each to the block its image was in.
                        imgEnt.Add((RasterImage)image.Clone(), image.OwnerId);

                    }
                }

                // Maps each old definition id to its replacement, so a copied image can find its
                // new definition through its old ImageDefId.
                var oldNewImgDefDic = new Dictionary<ObjectId, RasterImageDef>();
                DbDictionaryEnumerator enumerator = dbDic.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    string name = "";
                    string newFilePath = "";
                    string oldFileName = "";
                    ObjectId key = enumerator.Value;
                    // Any exception raised while reading, loading or swapping one definition skips
                    // it without counting it, and the loop goes on with the next.
                    try
                    {
                        RasterImageDef rasterImageDef = transaction.GetObject(enumerator.Value, OpenMode.ForRead) as RasterImageDef;
                        name = dbDic.NameAt(enumerator.Value);
                        newFilePath = GetNewFileName(rasterImageDef.SourceFileName, path1, path2, "image", false);

                        if (string.IsNullOrEmpty(newFilePath))
                        {
                            continue;
                        }

                        oldFileName = rasterImageDef.SourceFileName;
                        RasterImageDef newImgDef = new RasterImageDef()
                        {
                            SourceFileName = newFilePath
                        };
                        // The new file is loaded before the swap, so a definition that cannot be
                        // loaded is never put in the dictionary.
                        newImgDef.Load();

                        // SetAt keeps the entry name and replaces the object stored under it.
                        dbDic.SetAt(name, newImgDef); //newImgDef和rasterImageDef不是一条记录。

                        transaction.AddNewlyCreatedDBObject(newImgDef, true);

                        oldNewImgDefDic.Add(key, newImgDef);

                    }
                    catch (System.Exception)
                    {
                        continue;
                    }

                    changedEntCount[2]++;
                    sb.AppendLine(FormatStr("IMAGES", name, oldFileName + "->" + newFilePath));
                }


                // With no image entities, the replaced definitions are committed and an empty
                // report is returned.
                if (imgEnt.Count == 0)
                {
                    transaction.Commit();
                    return "";
                }

                foreach (RasterImage image in imgEnt.Keys)
                {
                    // Copies whose definition was not replaced are dropped, because the originals
                    // still exist.
                    if (oldNewImgDefDic.Keys.Contains(image.ImageDefId))
                    {
                        ((BlockTableRecord)transaction.GetObject(imgEnt[image], OpenMode.ForWrite)).AppendEntity(image);
                        transaction.AddNewlyCreatedDBObject(image, true);

                        RasterImageDef newImgDef = oldNewImgDefDic[image.ImageDefId];
                        // The copy gets the new definition's id and is associated with it, so it
                        // shows the new file.
                        image.ImageDefId = newImgDef.ObjectId;
                        image.AssociateRasterDef(newImgDef);

                    }
                }
                transaction.Commit();
            }
            return sb.ToString();
        }

        private static string RedirRtext(string path1, string path2, int[] changedEntCount)
        {
            return "";
        }

        /// <summary>
        /// Works out the new path for one stored file name and returns it only when it is usable.
        /// It returns "" when the old name is empty, when path1 does not match, or when the new
        /// file cannot be found, in which case a "Can not find" line naming typeName is printed.
        /// </summary>
        private static string GetNewFileName(string oldFileName, string path1, string path2, string typeName = "font", bool isFont = true)
        {
            if (string.IsNullOrEmpty(oldFileName))
            {
                return "";
            }

            string newFileName = "";

            // With "*", only the file name is kept. For example, "C:\Fonts\a.shx" with path2
            // "D:\f" gives "D:\f\a.shx".
            if (path1.Equals("*"))
            {
                newFileName = CombinePath(oldFileName, path2);
            }
            else
            {
                newFileName = ReplacePath(oldFileName, path1, path2);
            }

            // An empty result from ReplacePath means the folder did not match, so the entry is
            // skipped silently.
            if (string.IsNullOrEmpty(newFileName))
            {
                return "";
            }

            string absFileName = "";
            // When path2 is empty, the existence check uses the drawing's own folder, and the
            // returned name gets a ".\" prefix.
            if (string.IsNullOrEmpty(path2))
            {
                absFileName = Path.Combine(Path.GetDirectoryName(Cad.ActiveDocument.Name), newFileName);
                newFileName = Path.Combine(".\\", newFileName);
            }
            else
            {
                absFileName = newFileName;
            }

            if (!File.Exists(absFileName))
            {
                // A font that is missing beside the drawing is also looked for in the "fonts"
                // folder next to the running program.
                if (isFont && string.IsNullOrEmpty(path2))
                {
                    string fontsPath = Path.Combine(Path.GetDirectoryName(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName), "fonts");
                    // Remove(0, 2) drops the ".\" prefix added above before the name is combined
                    // with the fonts folder.
                    if (File.Exists(Path.Combine(fontsPath, newFileName.Remove(0, 2))))
                    {
                        return newFileName;
                    }
                    else
                    {
                        CadConsole.WriteLine(FormatCantFindStr(typeName, newFileName));
                    }
                }
                else
                {
                    CadConsole.WriteLine(FormatCantFindStr(typeName, newFileName));
                }
                return "";
            }
            return newFileName;
        }

        /// <summary>
        /// Replaces every match of path1 in the directory part of fileName with path2, not only a
        /// match at the start. It returns "" when nothing changed.
        /// </summary>
        private static string ReplacePath(string fileName, string path1, string path2)
        {
            path1 = StdPattern(path1);
            path2 = StdStr(path2);

            string filePath = StdStr(Path.GetDirectoryName(fileName));

            // Only the directory part is rewritten. path1 is matched as typed, case-insensitively,
            // with only '*' widened to ".*". For example C:\OLD\x.shx with path1 "c:\old"
            // and path2 "d:\new" gives D:/NEW, and then D:\NEW\x.shx.
            string newFilePath = Regex.Replace(filePath, path1, path2, RegexOptions.IgnoreCase);
            if (newFilePath.Equals(filePath))
            {
                return "";
            }

            return RenewStr(CombinePath(fileName, newFilePath));
        }

        /// <summary>
        /// Puts the file-name part of source under the target folder after turning '/' back into
        /// the platform separator.
        /// </summary>
        private static string CombinePath(string source, string target)
        {
            string name = Path.GetFileName(source);
            return Path.Combine(RenewStr(target), name);
        }

     

        #region 静态工具


        /// <summary>
        /// Builds one report row. The tag is padded to 25 characters and the name to 30 display
        /// columns, counting characters that take two bytes in gb2312 as two columns. For example,
        /// a 2-character name of 4 bytes is padded to 28 characters. A name wider than 30 bytes is
        /// not padded.
        /// </summary>
        private static string FormatStr(string tag, string name, string pathNames)
        {
            int len = 30;
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var encoding = Encoding.GetEncoding("gb2312");
            return tag.PadRight(25) + name.PadRight(len - encoding.GetByteCount(name) + name.Length) + pathNames;
        }
        private static string FormatCantFindStr(string tag, string fileName)
        {
            return RxEntryPoint<ExpressToolsLocalSetting>.L("Can not find ") + tag + ": " + fileName;
        }

        private static bool IsPathMatched(string filePath, Regex reg)
        {
            return reg.Match(filePath).Success;
        }
        /// <summary>
        /// Matches a stored path against a typed pattern. Both are normalized by StdStr, so the
        /// match ignores case and slash direction, and it succeeds when the pattern occurs anywhere
        /// in the path.
        /// </summary>
        private static bool IsPathMatched(string filePath, string regStr)
        {
            filePath = StdStr(filePath);
            Regex reg = new Regex(StdPattern(regStr));
            return reg.Match(filePath).Success;
        }
        /// <summary>A typed folder as a pattern: matched as typed, with only '*' as a wild card.</summary>
        private static string StdPattern(string inputStr) => Regex.Escape(StdStr(inputStr)).Replace(@"\.\*", ".*");

        /// <summary>
        /// Normalizes a path for matching: it trims spaces and trailing backslashes, uses '/',
        /// upper-cases, and turns '*' into ".*". For example " c:\Old\* " becomes "C:/OLD/.*". A
        /// null input makes Trim throw, and the input is then returned as it was.
        /// </summary>
        private static string StdStr(string inputStr)
        {
            try
            {
                return inputStr.Trim().TrimEnd('\\').Replace('\\', '/').ToUpper().Replace("*", ".*");
            }
            catch (System.Exception)
            {
                return inputStr;
            }
        }

        /// <summary>
        /// Checks typed paths. The old folder may contain '*', but the new folder may not. A new
        /// folder with a colon must start with a drive letter followed by ":" or ":\" and name an
        /// existing drive. For example "d:/new" passes only when D:\ exists, while "ab:c" fails.
        /// </summary>
        private static bool IsFileNameValid(string name, bool isPath1)
        {
            char[] invalidChars;
            if (isPath1)
            {
                invalidChars = new char[] { '?', '\"', '<', '>', '|' };
            }
            else
            {
                invalidChars = new char[] { '*', '?', '\"', '<', '>', '|' };
            }
            if (name.IndexOfAny(invalidChars) >= 0)
            {
                return false;
            }

            if (!isPath1)
            {
                if (name.Contains(":"))
                {
                    // More than one colon cannot form a valid drive path.
                    if (Regex.Matches(name, ":").Count > 1)
                    {
                        return false;
                    }

                    string newName = name.Replace('/', '\\');
                    Match match = Regex.Match(newName, @"^(\w)((:$)|(:\\))");
                    // When the regex does not match, the group is "", so the value tested is ":\",
                    // which no drive has, and the check fails.
                    if (!Directory.GetLogicalDrives().Contains(match.Groups[1].Value.ToUpper() + @":\"))
                    {
                        return false;
                    }
                }
                return true;
            }
            return true;
        }

        /// <summary>
        /// Turns the '/' used during matching back into the platform separator.
        /// </summary>
        private static string RenewStr(string path2)
        {
            return path2.Replace('/', Path.DirectorySeparatorChar);
        }
        #endregion

        /// <summary>
        /// Prints the enabled types, for example "Current REDIRMODE: Styles,Images", and returns
        /// whether any mode is stored.
        /// </summary>
        public static bool OutputMode()
        {
            string[] typeNames = new string[] { "Styles", "Xrefs", "Images", "Rtext" };
            bool[] values = new bool[4];
            if (!GetCurBoolMode(values))
            {
                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Current REDIRMODE: NONE"));
                return false;
            }
            StringBuilder sb = new StringBuilder(RxEntryPoint<ExpressToolsLocalSetting>.L("Current REDIRMODE: "));
            for (int i = 0; i < values.Length; i++)
            {
                if (values[i])
                {
                    sb.Append(typeNames[i] + @",");
                }
            }
            CadConsole.Write(sb.ToString().TrimEnd(','));
            return true;
        }


        #region 提取对话框的选项，并写入注册表储存。
        /// <summary>
        /// Stores the flags as a bit mask, with bit i set for chkValues[i]. For example
        /// {true,false,true,false} is stored as "5". The value is saved as a string under
        /// BNS_REDIRMODE in the profile's General key.
        /// </summary>
        public static void WriteChkValue(bool[] chkValues)
        {
            int num = 0;
            for (int i = 0; i < chkValues.Length; i++)
            {
                num += Convert.ToInt32(chkValues[i]) * Convert.ToInt32(Math.Pow(2, i));
            }
            using RegistryKey regKey = GetRegKey(true);
            regKey.SetValue("BNS_REDIRMODE", num.ToString());

        }
        /// <summary>
        /// Fills a four-element array from the stored mask and returns true when the stored value
        /// is above zero. An array of another length is left untouched and false is returned.
        /// </summary>
        public static bool GetCurBoolMode(bool[] values)
        {
            if (values.Length != 4)
            {
                return false;
            }
            // The flags are cleared first so a missing or zero mask leaves every type off.
            Array.Clear(values, 0, 4);

            bool optionExist = false;
            using RegistryKey regKey = GetRegKey(false);
            // A missing value is null, which Convert.ToInt32 turns into 0.
            int num = Convert.ToInt32(regKey.GetValue("BNS_REDIRMODE"));
            if (num > 0)
            {
                optionExist = true;
                for (int i = 0; i < 4; i++)
                {
                    // The mask is halved four times, taking the remainder each time. For example 5
                    // gives 1, 0, 1, 0, so Styles and Images are on. Bits above the fourth are
                    // ignored, so a value of 16 returns true with every flag off.
                    int numHigh = num / 2;
                    values[i] = Convert.ToBoolean(num - (numHigh * 2));
                    num = numHigh;
                }

            }
            return optionExist;
        }


        /// <summary>
        /// Opens the General key of the current profile under the current user's hive. The profile
        /// name is the default value of the Profiles key. The caller disposes the returned key.
        /// </summary>
        private static RegistryKey GetRegKey(bool writable)
        {
            string profilesPath = HostApplicationServices.Current.UserRegistryProductRootKey + @"\Profiles";
            using RegistryKey rootKey = Registry.CurrentUser.OpenSubKey(profilesPath);
            string generalPath = HostApplicationServices.Current.UserRegistryProductRootKey + @"\Profiles\" + rootKey.GetValue("").ToString() + @"\General";
            return Registry.CurrentUser.OpenSubKey(generalPath, writable);
        }
        #endregion

    }
}
