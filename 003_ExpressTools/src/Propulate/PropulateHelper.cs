/*
 * Manages drawing-property templates and applies them to DWG files. A template is a .prp text file
 * of key=value lines: GetTemplateInfor reads it into a TemplateInfor, and SaveTemplateInfor writes
 * one back. The active template path, the last searched folder and file pattern, and a subfolder
 * flag are stored under the current CAD profile's General registry key, held in the shared static
 * propulateKeys. EnsureTemplateExist must run first, because every registry read or write here
 * fails softly while that key is null. Files found by GetOutsideFiles go to ApplyFuncToDwgs, which
 * updates, lists or clears each drawing's summary info and saves it in place.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExpressTools.Propulate
{
    /// <summary>
    /// Static helpers only. Every method that touches the registry shares the single propulateKeys
    /// handle instead of opening the key itself.
    /// </summary>
    public class PropulateHelper
    {
        /// <summary>
        /// Registry value holding the full path of the active .prp template.
        /// </summary>
        private const string key_TEMPLATE = "GCET.PROPULATE-TEMPLATE";
        /// <summary>
        /// Registry value holding the last file name or pattern searched for. It is stored with a
        /// "STR__" prefix.
        /// </summary>
        private const string key_LASTNAME = "GCET.PROPULATE-LASTNAME";
        /// <summary>
        /// Registry value holding the last searched folder. It is stored with a "STR__" prefix.
        /// </summary>
        private const string key_LASTPATH = "GCET.PROPULATE-LASTPATH";
        /// <summary>
        /// Registry value holding the subfolder search flag as "INT__0" or "INT__1".
        /// </summary>
        private const string key_SUBDIRS = "GCET.PROPULATE-SUBDIRS";
        /// <summary>
        /// Writable handle to the profile's General key. It is opened once by EnsureTemplateExist
        /// and reused afterwards. While it is null, ReadRegInfor and WriteRegInfor return false.
        /// </summary>
        public static Microsoft.Win32.RegistryKey propulateKeys;

        /// <summary>
        /// Opens the registry key on first use and makes sure the stored template path names an
        /// existing .prp file. If no path is stored, the default template.prp beside the assembly
        /// is created when missing and then recorded. If the stored path is bad, the user is told
        /// and offered a file dialog. Cancelling, or picking a non-.prp file, falls back to the
        /// default template. Returns false only when the General key cannot be opened; a valid
        /// stored path returns true without writing anything.
        /// </summary>
        public static bool EnsureTemplateExist()
        {
            if (propulateKeys == null)
            {
                // The Profiles key's unnamed default value holds the name of the current profile,
                // which is then used to build the path to that profile's General subkey.
                string autoCADProfileKey = Gssoft.Gscad.DatabaseServices.HostApplicationServices.Current.UserRegistryProductRootKey + "\\Profiles";
                using Microsoft.Win32.RegistryKey profilesKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(autoCADProfileKey);
                string propulateKeyPath = Gssoft.Gscad.DatabaseServices.HostApplicationServices.Current.UserRegistryProductRootKey + "\\Profiles\\" + profilesKey.GetValue("").ToString() + "\\General";
                // Opened with write access, because this same handle is later used by
                // WriteRegInfor and by SetValue below.
                propulateKeys = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(propulateKeyPath, true);
                if (propulateKeys == null)
                    return false;
            }

            // Fallback template, located in the same folder as the running assembly.
            string currentDefaultTemplatePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), "template.prp");
            string template = currentDefaultTemplatePath;

            //选择使用新的预设图纸
            System.Func<string, bool> NewDefaultTemplate = (string prevTemplate) =>
            {
                template = SelectTemplate(prevTemplate);
                if (!IsFileTemplate(template))
                    return false;
                return true;
            };

            // A missing value and an empty value are both treated as "no template chosen yet".
            if (propulateKeys.GetValue(key_TEMPLATE) == null || string.IsNullOrEmpty(propulateKeys.GetValue(key_TEMPLATE).ToString()))
            {
                // An existing default file is left untouched. A new one is written with an empty
                // TemplateInfor, so the stored path always points to a readable template.
                if (!IsFileTemplate(currentDefaultTemplatePath))
                    SaveTemplateInfor(currentDefaultTemplatePath, new TemplateInfor());
            }
            else
            {
                string templatePath = propulateKeys.GetValue(key_TEMPLATE).ToString();
                // Early return: a stored path that is still valid needs no rewrite.
                if (IsFileTemplate(templatePath))
                    return true;

                //读取信息失败，选择新的预设图纸
                if (System.IO.File.Exists(templatePath))
                    System.Windows.MessageBox.Show(ExpressToolsLocalSetting.L("Invalid file type."));
                else
                    CADFramework.CadConsole.WriteLine(ExpressToolsLocalSetting.L("Default template file {0} could not be found."), templatePath);

                //未选择新的预设图纸，使用默认预设图纸
                if (!NewDefaultTemplate.Invoke(templatePath))
                {
                    // The default file is recreated here as well, because it may have been deleted
                    // since the first run.
                    if (!IsFileTemplate(currentDefaultTemplatePath))
                        SaveTemplateInfor(currentDefaultTemplatePath, new TemplateInfor());
                    template = currentDefaultTemplatePath;
                }
            }

            // Reached on first use or after recovery. It stores either the user's new pick or the
            // default path.
            propulateKeys.SetValue(key_TEMPLATE, template);

            return true;
        }

        /// <summary>
        /// With no argument, the user picks a template through a dialog that opens in the current
        /// template's folder. Nothing is written when the dialog is cancelled or the same path is
        /// chosen, and that still returns true. Only a failed registry write returns false.
        /// </summary>
        public static bool SetActiveTemplate(string newTemplatePath = "")
        {
            string prevTemplatePath = GetDefaultTemplatePath();

            if (string.IsNullOrEmpty(newTemplatePath))
            {
                newTemplatePath = SelectTemplate(prevTemplatePath);
            }

            if (!string.IsNullOrEmpty(newTemplatePath) && newTemplatePath != prevTemplatePath)
            {
                if (!WriteRegInfor(propulateKeys, newTemplatePath, key_TEMPLATE))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Builds the folder-plus-pattern path used to search for drawings. Stored values count
        /// only when they carry the "STR__" prefix written by WriteLastUpdateStatusToReg. Example:
        /// "STR__C:\dwgs" and "STR__*.dwg" give "C:\dwgs\*.dwg". With nothing stored, the folder is
        /// dwgDir, or the current template's folder when dwgDir is empty, and the pattern is
        /// "*.dwg".
        /// </summary>
        public static string GetLastDwg(string dwgDir)
        {
            ReadRegInfor(propulateKeys, out string outerDir, key_LASTPATH);

            // A value shorter than five characters cannot hold the prefix, so it is checked before
            // Substring to avoid an out-of-range exception.
            if (string.IsNullOrEmpty(outerDir) || outerDir.Length < 5 || outerDir.Substring(0, 5) != "STR__")
            {
                if (string.IsNullOrEmpty(dwgDir))
                {
                    outerDir = FolderFromFullPath(GetDefaultTemplatePath());
                }
                else
                {
                    outerDir = dwgDir;
                }
            }
            else
            {
                // Strips the five-character prefix to leave the bare folder path.
                outerDir = outerDir.Substring(5);
            }

            ReadRegInfor(propulateKeys, out string lastName, key_LASTNAME);

            if (string.IsNullOrEmpty(lastName) || lastName.Length < 5 || lastName.Substring(0, 5) != "STR__")
            {
                lastName = "*.dwg";
            }
            else
            {
                lastName = lastName.Substring(5);
            }

            return outerDir + System.IO.Path.DirectorySeparatorChar + lastName;
        }

        /// <summary>
        /// Reads the subfolder flag and defaults to true when the value is absent or malformed.
        /// "INT__0" gives false and "INT__1" gives true. Any non-zero number also gives true
        /// through Convert.ToBoolean. Text such as "INT__x" throws FormatException, which is caught
        /// and also yields true.
        /// </summary>
        public static bool GetSubDirFlag()
        {
            bool searchSubDir = true;
            ReadRegInfor(propulateKeys, out string lastInt, key_SUBDIRS);
            if (lastInt == null)
                return true;
            try
            {
                // A length of at least 6 ensures there is at least one digit after the
                // five-character prefix.
                if (lastInt.Length < 6 || lastInt.Substring(0, 5) != "INT__")
                {
                    return true;
                }
                searchSubDir = Convert.ToBoolean(Convert.ToInt32(lastInt.Substring(5)));
            }
            catch (Exception)
            {
                return true;
            }
            return searchSubDir;
        }

        /// <summary>
        /// Records the folder, the file pattern and the subfolder flag in that order, stopping at
        /// the first failed write. Values written before a failure stay in the registry. The flag
        /// is stored as "INT__1" or "INT__0" because Convert.ToInt32 maps true and false to 1 and
        /// 0.
        /// </summary>
        public static bool WriteLastUpdateStatusToReg(bool searchSubDir, string szFullPath)
        {
            if (!WriteRegInfor(propulateKeys, "STR__" + FolderFromFullPath(szFullPath), key_LASTPATH))
                return false;
            if (!WriteRegInfor(propulateKeys, "STR__" + FileFromFullPath(szFullPath), key_LASTNAME))
                return false;
            if (!WriteRegInfor(propulateKeys, "INT__" + Convert.ToInt32(searchSubDir), key_SUBDIRS))
                return false;
            return true;
        }

        /// <summary>
        /// Splits a pattern path such as "C:\dwgs\*.dwg" into folder "C:\dwgs" and pattern "*.dwg",
        /// then collects the matches into a new list.
        /// </summary>
        public static List<string> GetOutsideFiles(string szPath, bool bSearchSubDirs)
        {
            List<string> files = new List<string>();
            GetOutsideFiles(bSearchSubDirs, FolderFromFullPath(szPath), FileFromFullPath(szPath), files);
            return files;
        }

        /// <summary>
        /// Recursive worker that appends the matches in dir, then descends into each subfolder when
        /// searchSubDir is set. Any exception, such as a missing or inaccessible folder, is
        /// swallowed. That folder and everything below it are skipped, while files already gathered
        /// are kept.
        /// </summary>
        public static void GetOutsideFiles(bool searchSubDir, string dir, string fileName, List<string> files)
        {
            try
            {
                // The file name is passed to Directory.GetFiles as a search pattern, so wildcards
                // like "*.dwg" work here.
                string[] tmpfiles = System.IO.Directory.GetFiles(dir, fileName);

                if (tmpfiles.Length != 0)
                {
                    files.AddRange(tmpfiles);
                }

                string[] subDirs = System.IO.Directory.GetDirectories(dir);

                if (subDirs.Length == 0)
                    return;

                if (!searchSubDir)
                    return;

                foreach (string direc in subDirs)
                {
                    GetOutsideFiles(searchSubDir, direc, fileName, files);
                }
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Runs one action over each drawing path and returns one message per file. Each file is
        /// opened into a fresh database that is disposed at the end of its loop pass. When the name
        /// of the method behind the delegate contains "list" in any case, the delegate is never
        /// invoked; ListSummaryInfo text is collected instead and nothing is saved. Otherwise the
        /// delegate edits the database and, on success, the drawing is saved back over the same
        /// path in the current DWG format.
        /// </summary>
        public static List<string> ApplyFuncToDwgs(Func<Gssoft.Gscad.DatabaseServices.Database, bool> UpdateOrListOrRemoveFunc, params string[] dwgFiles)
        {
            List<string> mes = new List<string>();
            bool isSucceed = false;
            bool isList = false;
            for (int i = 0; i < dwgFiles.Length; i++)
            {
                using Gssoft.Gscad.DatabaseServices.Database dbTarget = new Gssoft.Gscad.DatabaseServices.Database(false, false);
                if (!(GetDatabaseObject(dwgFiles[i], dbTarget)))
                {
                    // Files that cannot be read are reported and skipped without stopping the
                    // remaining files.
                    mes.Add(string.Format(ExpressToolsLocalSetting.L("Unable to open {0}: eBadDwgHeader"), dwgFiles[i]));
                    continue;
                }

                if (UpdateOrListOrRemoveFunc.Method.Name.ToLower().Contains("list"))
                {
                    isList = true;
                    string strList = ListSummaryInfo(dbTarget);
                    if (!string.IsNullOrEmpty(strList))
                    {
                        isSucceed = true;
                        mes.Add(dwgFiles[i] + " " + ExpressToolsLocalSetting.L("Properties infomation:") + "\r\n" + strList);
                    }
                    continue;
                }

                if (!(UpdateOrListOrRemoveFunc.Invoke(dbTarget)))
                {
                    mes.Add(string.Format(ExpressToolsLocalSetting.L("Unable to write drawing properties info to{0}"), dwgFiles[i]));
                    continue;
                }

                // The database was opened for read and write without sharing, so it can be saved
                // back to its own path.
                dbTarget.SaveAs(dwgFiles[i], Gssoft.Gscad.DatabaseServices.DwgVersion.Current);
                mes.Add(string.Format(ExpressToolsLocalSetting.L("Writing {0} Drawing Properties Info."), dwgFiles[i]));
            }

            // In list mode, if no file produced summary text, the messages are cleared so the
            // caller receives an empty list.
            if (isList && !isSucceed)
                mes.Clear();

            return mes;
        }

        /// <summary>
        /// 读取DWG数据库
        /// </summary>
        /// <param name="szDWGPath">DWG路径</param>
        /// <param name="dbObj">数据库</param>
        /// <returns>是否读取成功</returns>
        public static bool GetDatabaseObject(string szDWGPath, Gssoft.Gscad.DatabaseServices.Database dbObj)
        {
            // An empty path is rejected before any read is attempted. Any exception from
            // ReadDwgFile, such as a bad header or a locked file, also returns false.
            if (szDWGPath == "")
            {
                return false;
            }
            try
            {
                // Opens without sharing so the later SaveAs in ApplyFuncToDwgs can write to the
                // same file. The empty string is the password argument.
                dbObj.ReadDwgFile(szDWGPath, Gssoft.Gscad.DatabaseServices.FileOpenMode.OpenForReadAndWriteNoShare, false, "");
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 更新摘要信息到数据库
        /// </summary>
        /// <param name="dbTarget">数据库</param>
        /// <param name="tplInfor">数据信息</param>
        /// <returns>是否更新成功</returns>
        public static bool SetSummaryInforToDatabase(Gssoft.Gscad.DatabaseServices.Database dbTarget, TemplateInfor tplInfor)
        {
            // Fills the drawing's summary from the template. Every builder property that has a
            // same-named TemplateInfor property gets the template text with its @[...] marks
            // replaced. Only Comments may also use the FONTLIST, IMAGELIST and XREFLIST marks. The
            // custom table is then rebuilt from the template's table, with marks replaced in both
            // keys and values. If two keys become equal after replacement, Add throws, false is
            // returned, and dbTarget.SummaryInfo is left unchanged.
            if (dbTarget == null)
                return false;

            Dictionary<string, string> blockRefAttDic = GetBlockRefAttDic(dbTarget);
            // The font, image and xref lists are gathered on every call, even when the template
            // never uses those marks.
            Dictionary<string, string> normalExtraMark = AddNormalExtraMark(GetXrefList(dbTarget), GetFontList(dbTarget), GetImageList(dbTarget));

            // Starting from the current summary keeps any builder property that has no
            // TemplateInfor counterpart.
            Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfoBuilder dbSummaryinfo = new Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfoBuilder(dbTarget.SummaryInfo);
            System.Reflection.PropertyInfo[] props = typeof(Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfoBuilder).GetProperties();
            foreach (System.Reflection.PropertyInfo pI in props)
            {
                System.Reflection.PropertyInfo target = typeof(TemplateInfor).GetProperty(pI.Name);
                if (target == null)
                    continue;


                Dictionary<string, string> dicNormal = pI.Name == "Comments" ? normalExtraMark : null;
                string value = ReplaceExtraMark(target.GetValue(tplInfor).ToString(), blockRefAttDic, dicNormal);
                pI.SetValue(dbSummaryinfo, value);
            }

            // Existing custom properties are dropped so that the drawing ends up with exactly the
            // template's custom set.
            dbSummaryinfo.CustomPropertyTable.Clear();
            try
            {
                foreach (string key in tplInfor.CustomPropertyTable.Keys)
                {
                    string value = ReplaceExtraMark(tplInfor.CustomPropertyTable[key], blockRefAttDic);
                    string newKey = ReplaceExtraMark(key, blockRefAttDic);
                    dbSummaryinfo.CustomPropertyTable.Add(newKey, value);
                }
                // Nothing reaches the drawing until this assignment, so an exception in the loop
                // leaves the old summary intact.
                dbTarget.SummaryInfo = dbSummaryinfo.ToDatabaseSummaryInfo();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 列出摘要信息
        /// </summary>
        public static string ListSummaryInfo(Gssoft.Gscad.DatabaseServices.Database dbTarget)
        {
            // Formats the standard summary fields one per line, then up to 11 custom properties.
            // The counter check lets counts 0 through 10 through, which is 11 entries. When there
            // are no custom properties, the label is written without a trailing colon.
            StringBuilder sb = new StringBuilder();

            Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfo dSI = dbTarget.SummaryInfo;
            sb.Append(ExpressToolsLocalSetting.L("Title") + ": " + dSI.Title + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("Subject") + ": " + dSI.Subject + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("Author") + ": " + dSI.Author + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("Keywords") + ": " + dSI.Keywords + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("HyperLink Location") + ": " + dSI.HyperlinkBase + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("Commonts") + ": " + dSI.Comments + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("Last saved by") + ": " + dSI.LastSavedBy + "\r\n");
            sb.Append(ExpressToolsLocalSetting.L("Revision number") + ": " + dSI.RevisionNumber + "\r\n");


            System.Collections.IDictionaryEnumerator enumerator = dSI.CustomProperties;
            int count = 0;
            StringBuilder customInfor = new StringBuilder();
            while (enumerator.MoveNext())
            {
                if (count++ > 10)
                    break;

                customInfor.Append("\r\n" + enumerator.Key.ToString() + "     " + enumerator.Value.ToString());
            }
            if (customInfor.Length == 0)
            {
                sb.Append(ExpressToolsLocalSetting.L("Custom Drawing Properties"));
            }
            else
            {
                sb.Append(ExpressToolsLocalSetting.L("Custom Drawing Properties") + ": ");
                sb.Append(customInfor);
            }

            return sb.ToString();
        }

        /// <summary>
        /// 移除摘要信息
        /// </summary>
        public static bool RemoveSummaryInforFromDatabase(Gssoft.Gscad.DatabaseServices.Database db)
        {
            // Replaces the whole summary with one built from an empty builder, so the standard
            // fields take the builder's initial values and no custom properties remain.
            try
            {
                Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfoBuilder dListSummary = new Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfoBuilder();
                dListSummary.CustomPropertyTable.Clear();
                db.SummaryInfo = dListSummary.ToDatabaseSummaryInfo();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// 获取图块中属性信息，生成Dic
        /// </summary>
        public static Dictionary<string, string> GetBlockRefAttDic(Gssoft.Gscad.DatabaseServices.Database dbTarget)
        {
            // Maps "BlockName.Tag" to attribute text for each block reference placed directly in
            // model space. For example, block TITLE with tag DWGNO and text "A-101" gives
            // "TITLE.DWGNO" → "A-101", which ReplaceExtraMark then resolves from "@[TITLE.DWGNO]".
            // When a block is inserted more than once, the first reference encountered wins. A
            // null text is stored as "".
            Dictionary<string, string> result = new Dictionary<string, string>();
            using (Gssoft.Gscad.DatabaseServices.Transaction trans = dbTarget.TransactionManager.StartTransaction())
            {
                Gssoft.Gscad.DatabaseServices.BlockTable bt = (Gssoft.Gscad.DatabaseServices.BlockTable)trans.GetObject(dbTarget.BlockTableId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead);
                Gssoft.Gscad.DatabaseServices.BlockTableRecord ms = (Gssoft.Gscad.DatabaseServices.BlockTableRecord)trans.GetObject(bt[Gssoft.Gscad.DatabaseServices.BlockTableRecord.ModelSpace], Gssoft.Gscad.DatabaseServices.OpenMode.ForRead);

                foreach (Gssoft.Gscad.DatabaseServices.ObjectId id in ms)
                {
                    Gssoft.Gscad.DatabaseServices.DBObject obj = trans.GetObject(id, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead);
                    if (obj is Gssoft.Gscad.DatabaseServices.BlockReference)
                    {
                        Gssoft.Gscad.DatabaseServices.BlockReference blkref = obj as Gssoft.Gscad.DatabaseServices.BlockReference;

                        if (blkref.AttributeCollection.Count == 0)
                            continue;

                        foreach (Gssoft.Gscad.DatabaseServices.ObjectId attid in blkref.AttributeCollection)
                        {
                            Gssoft.Gscad.DatabaseServices.AttributeReference attref = (Gssoft.Gscad.DatabaseServices.AttributeReference)trans.GetObject(attid, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead);
                            if (!result.ContainsKey(blkref.Name + "." + attref.Tag))
                            {
                                result.Add(blkref.Name + "." + attref.Tag, attref.TextString ?? "");
                            }
                        }
                    }
                }
                trans.Commit();
            }
            return result;
        }

        /// <summary>
        /// 获取参照列表
        /// </summary>
        public static string GetXrefList(Gssoft.Gscad.DatabaseServices.Database dbTarget)
        {
            // Lists every externally referenced block record with "O" for overlay or "A" for
            // attach, followed by its path. A "Xrefs:" header and a trailing blank line are added
            // only when at least one reference exists. Any exception returns "", so the XREFLIST
            // mark then expands to nothing.
            StringBuilder xRefList = new StringBuilder();
            try
            {
                using (Gssoft.Gscad.DatabaseServices.Transaction trans = dbTarget.TransactionManager.StartTransaction())
                {
                    Gssoft.Gscad.DatabaseServices.BlockTable blockTable = trans.GetObject(dbTarget.BlockTableId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.BlockTable;

                    foreach (Gssoft.Gscad.DatabaseServices.ObjectId btrId in blockTable)
                    {
                        Gssoft.Gscad.DatabaseServices.BlockTableRecord blockTableRecord = trans.GetObject(btrId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.BlockTableRecord;

                        if (null == blockTableRecord || !blockTableRecord.IsFromExternalReference)
                            continue;

                        string symbol = blockTableRecord.IsFromOverlayReference ? "O" : "A";
                        xRefList.AppendLine($"  {symbol}  {blockTableRecord.PathName}");
                    }

                    if (xRefList.Length > 0)
                    {
                        xRefList.Insert(0, "Xrefs:\r\n");
                        xRefList.AppendLine();
                    }

                    trans.Commit();
                }
                return xRefList.ToString();
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// 获取字体列表
        /// </summary>
        public static string GetFontList(Gssoft.Gscad.DatabaseServices.Database dbTarget)
        {
            // Collects each distinct font file name across all text styles. For each style, the
            // big font is added before its regular font, and empty names are skipped. The "Font:"
            // block and its trailing blank line are produced only when at least one font is found.
            StringBuilder fonts = new StringBuilder();

            List<string> allFonts = new List<string>();
            using (Gssoft.Gscad.DatabaseServices.Transaction trans = dbTarget.TransactionManager.StartTransaction())
            {
                foreach (Gssoft.Gscad.DatabaseServices.ObjectId objId in trans.GetObject(dbTarget.TextStyleTableId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.TextStyleTable)
                {
                    Gssoft.Gscad.DatabaseServices.TextStyleTableRecord textStyleTableRecord = trans.GetObject(objId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.TextStyleTableRecord;
                    if (textStyleTableRecord.BigFontFileName != "" && !allFonts.Contains(textStyleTableRecord.BigFontFileName))
                    {
                        allFonts.Add(textStyleTableRecord.BigFontFileName);
                    }
                    if (textStyleTableRecord.FileName != "" && !allFonts.Contains(textStyleTableRecord.FileName))
                    {
                        allFonts.Add(textStyleTableRecord.FileName);
                    }
                }
                trans.Commit();
            }
            if (allFonts.Count > 0)
            {
                fonts.AppendLine("Font:");
                for (int i = 0; i < allFonts.Count; i++)
                {
                    fonts.AppendLine("  " + allFonts[i]);
                }
                fonts.AppendLine();
            }
            return fonts.ToString();
        }

        /// <summary>
        /// 获取图像列表
        /// </summary>
        public static string GetImageList(Gssoft.Gscad.DatabaseServices.Database dbTarget)
        {
            // Lists the path of every raster image placed directly in model space, one per image,
            // so repeated images repeat their path. The "Image:" header is added only when at
            // least one image is found.
            StringBuilder images = new StringBuilder();
            using (Gssoft.Gscad.DatabaseServices.Transaction trans = dbTarget.TransactionManager.StartTransaction())
            {
                Gssoft.Gscad.DatabaseServices.BlockTable bt = trans.GetObject(dbTarget.BlockTableId, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.BlockTable;

                foreach (Gssoft.Gscad.DatabaseServices.ObjectId id in (trans.GetObject(bt[Gssoft.Gscad.DatabaseServices.BlockTableRecord.ModelSpace], Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.BlockTableRecord))
                {
                    Gssoft.Gscad.DatabaseServices.RasterImage image = trans.GetObject(id, Gssoft.Gscad.DatabaseServices.OpenMode.ForRead) as Gssoft.Gscad.DatabaseServices.RasterImage;
                    if (image == null)
                        continue;

                    images.AppendLine("  " + image.Path);
                }
                trans.Commit();
            }
            if (images.Length > 0)
            {
                images.Insert(0, "Image:\r\n");
                images.AppendLine();
            }
            return images.ToString();
        }

        /// <summary>
        /// 替换扩展标记
        /// </summary>
        /// <param name="sourceValue">满足扩展标记的原始字符串</param>
        /// <param name="blockRefAttDic">图块属性哈希表</param>
        /// <param name="normalDic">内部默认哈希表</param>
        public static string ReplaceExtraMark(string sourceValue, Dictionary<string, string> blockRefAttDic, Dictionary<string, string> normalDic = null)
        {
            // Matches "@[" + key + "]" where the key is one or more characters other than "]".
            // Group 1 captures the key.
            System.Text.RegularExpressions.Regex rX = new System.Text.RegularExpressions.Regex(@"@\[([^\]]+)\]");
            string tgtValue = sourceValue;

            // Matches are taken from the source, so a replacement text that itself contains @[...]
            // is not expanded again. Block attributes are checked first, then normalDic, and
            // unknown keys are removed. Example: "Sheet @[TITLE.NO]@[X]" with TITLE.NO = "3" and
            // no X gives "Sheet 3". Replace swaps every copy of a token at once, and key lookup is
            // case-sensitive.
            foreach (System.Text.RegularExpressions.Match item in rX.Matches(sourceValue))
            {
                string rKey = item.Groups[1].Value;

                if (blockRefAttDic.ContainsKey(rKey))
                {
                    tgtValue = tgtValue.Replace(item.Value, blockRefAttDic[rKey]);
                    continue;
                }
                if (normalDic != null && normalDic.ContainsKey(rKey))
                {
                    tgtValue = tgtValue.Replace(item.Value, normalDic[rKey]);
                    continue;
                }
                tgtValue = tgtValue.Replace(item.Value, "");
            }
            return tgtValue;
        }

        /// <summary>
        /// Keys are the enum member names, so a template writes, for example, @[FONTLIST] to pull
        /// in the font list.
        /// </summary>
        private static Dictionary<string, string> AddNormalExtraMark(string xRefList, string fontList, string imageList)
        {
            return new Dictionary<string, string>()
            {
                { TemplateEditor.ExtraMarkType.FONTLIST.ToString(),  fontList},
                { TemplateEditor.ExtraMarkType.IMAGELIST.ToString(), imageList},
                { TemplateEditor.ExtraMarkType.XREFLIST.ToString(),  xRefList},
            };
        }

        /// <summary>
        /// 检查路径是否为模板路径
        /// </summary>
        /// <param name="szPath">文件路径</param>
        public static bool IsFileTemplate(string szPath)
        {
            // The extension test is case-sensitive, so "TEMPLATE.PRP" is rejected even when the
            // file exists.
            return System.IO.File.Exists(szPath) && System.IO.Path.GetExtension(szPath) == ".prp";
        }

        /// <summary>
        /// 读取模板文件信息
        /// </summary>
        public static bool GetTemplateInfor(string szTemplatePath, TemplateInfor tplInfor, bool bUseForEdit)
        {
            // Parses a .prp file into tplInfor. Lines that are blank or start with ';' or '[' are
            // skipped. "Key=Value" lines with exactly one '=' set the matching property, with
            // "Hyperlink" mapped to HyperlinkBase and "RevisionNum" to RevisionNumber. Any other
            // line that follows Comments is appended to Comments on a new line, so a comment can
            // span several lines. When not editing, the custom table is built and checked, and a
            // duplicate or blank key makes the call return false.
            if (!IsFileTemplate(szTemplatePath))
                return false;

            if (tplInfor == null)
                return false;

            System.Reflection.PropertyInfo[] properties = typeof(TemplateInfor).GetProperties();
            // Records the property each key line set, or null for an unknown or repeated key. The
            // last entry tells whether a continuation line still belongs to Comments.
            List<System.Reflection.PropertyInfo> alreadyProperties = new List<System.Reflection.PropertyInfo>();
            // Counts the blank lines seen while Comments is the latest property, so they can be
            // restored inside the multi-line comment.
            int emptyRow = 0;
            using (System.IO.FileStream fsRead = new System.IO.FileStream(szTemplatePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                using (System.IO.StreamReader sr = new System.IO.StreamReader(fsRead, System.Text.Encoding.Default))
                {
                    while (!sr.EndOfStream)
                    {
                        string lineValue = sr.ReadLine();

                        System.Reflection.PropertyInfo commentsPropertyInfo = typeof(TemplateInfor).GetProperty("Comments");

                        if (string.IsNullOrEmpty(lineValue))
                        {
                            if (alreadyProperties.Count > 0 && alreadyProperties[alreadyProperties.Count - 1] == commentsPropertyInfo)
                            {
                                emptyRow += 1;
                            }
                            continue;
                        }
                        // Blank lines before the [Statistics] header belong to Comments, except
                        // the one separating the sections. For example, 3 blank lines add 2 line
                        // breaks.
                        if (lineValue == "[Statistics]" && emptyRow != 0)
                        {
                            //添加空行
                            for (int i = 0; i < (emptyRow - 1); i++)
                            {
                                commentsPropertyInfo.SetValue(tplInfor, commentsPropertyInfo.GetValue(tplInfor).ToString() + "\r\n");
                            }
                        }
                        // Indexing [0] is safe here because empty lines were already handled
                        // above.
                        if (lineValue[0] == ';' || lineValue[0] == '[')
                            continue;

                        string[] subStr = lineValue.Split('=');

                        if (subStr.Length == 2)
                        {
                            System.Reflection.PropertyInfo target;
                            if (subStr[0] == "Hyperlink")
                            {
                                target = typeof(TemplateInfor).GetProperty("HyperlinkBase");
                            }
                            else if (subStr[0] == "RevisionNum")
                            {
                                target = typeof(TemplateInfor).GetProperty("RevisionNumber");
                            }
                            else
                            {
                                target = properties.Where(x => x.Name == subStr[0]).FirstOrDefault();
                            }

                            // An unknown key, or one already set earlier, is ignored. It also adds
                            // null so following lines no longer count as Comments text. The first
                            // value for a key wins.
                            if (target == null || alreadyProperties.Contains(target))
                            {
                                alreadyProperties.Add(null);
                                continue;
                            }

                            target.SetValue(tplInfor, subStr[1]);
                            alreadyProperties.Add(target);

                            continue;
                        }

                        // Continuation text is kept only directly after Comments. Pending blank
                        // lines are added first, so for example one blank line then "more" gives
                        // "\r\n\r\nmore".
                        if (alreadyProperties.Count > 0 && alreadyProperties[alreadyProperties.Count - 1] == commentsPropertyInfo)
                        {
                            //添加Comments下一行的空行
                            for (int i = 0; i < emptyRow; i++)
                            {
                                commentsPropertyInfo.SetValue(tplInfor, commentsPropertyInfo.GetValue(tplInfor).ToString() + "\r\n");
                            }
                            commentsPropertyInfo.SetValue(tplInfor, commentsPropertyInfo.GetValue(tplInfor).ToString() + "\r\n" + lineValue);
                            emptyRow = 0;
                        }
                    }


                    if (!bUseForEdit)
                    {
                        if (!tplInfor.AddCustompropToTable())
                        {
                            CADFramework.CadConsole.WriteLine(ExpressToolsLocalSetting.L("Custom property table contains same keys or blank keys."));
                            return false;
                        }
                    }
                }
            }
            return true;

        }

        /// <summary>
        /// 获取默认预设图纸
        /// </summary>
        public static TemplateInfor GetDefaultTemplate()
        {
            // Returns null when the active template path is missing, is not a .prp file, or has a
            // bad custom table.
            TemplateInfor templateInfor = new TemplateInfor();
            if (!GetTemplateInfor(GetDefaultTemplatePath(), templateInfor, false))
                templateInfor = null;
            return templateInfor;
        }

        /// <summary>
        /// 获取默认预设图纸路径
        /// </summary>
        public static string GetDefaultTemplatePath()
        {
            // Gives null when the value is missing or propulateKeys has not been opened yet.
            ReadRegInfor(propulateKeys, out string defaultPath, key_TEMPLATE);

            return defaultPath;
        }

        /// <summary>
        /// Returns false with regValue null when either the key or the value is absent. Otherwise
        /// the value is converted with ToString, so a numeric value comes back as its decimal text.
        /// </summary>
        public static bool ReadRegInfor(Microsoft.Win32.RegistryKey parentNode, out string regValue, string regKeyName = key_TEMPLATE)
        {
            if (parentNode == null)
            {
                regValue = default;
                return false;
            }

            object regObject = parentNode.GetValue(regKeyName);

            if (regObject == null)
            {
                regValue = default;
                return false;
            }

            regValue = regObject.ToString();

            return true;
        }

        /// <summary>
        /// Any exception from SetValue, such as writing through a read-only handle, is turned into
        /// false.
        /// </summary>
        public static bool WriteRegInfor(Microsoft.Win32.RegistryKey parentNode, object newRegValue, string regKeyName = key_TEMPLATE)
        {
            if (parentNode == null)
            {
                return false;
            }
            try
            {
                parentNode.SetValue(regKeyName, newRegValue);
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows a single-file .prp dialog and returns the chosen path, or "" when cancelled. The
        /// dialog starts in prevPath's folder only when that folder can be derived.
        /// </summary>
        public static string SelectTemplate(string prevPath)
        {
            string locTemplatePath = "";
            System.Windows.Forms.OpenFileDialog openFileDialog = new System.Windows.Forms.OpenFileDialog
            {
                Title = ExpressToolsLocalSetting.L("IDD_PROP_SelectDlgTitle"),
                FileName = "*.prp",
                DefaultExt = "*.prp",
                Filter = "Propulate template file|*.prp",
                Multiselect = false
            };


            if (prevPath != "")
            {
                string folderPath = FolderFromFullPath(prevPath);
                if (folderPath != "")
                {
                    openFileDialog.InitialDirectory = folderPath;
                }
            }

            if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                locTemplatePath = openFileDialog.FileName;

            return locTemplatePath;
        }

        /// <summary>
        /// 保存摘要模板信息
        /// </summary>
        /// <returns>保存目录</returns>
        public static string SaveAsNewTemplate(TemplateInfor tplInfor, string prevPath = "")
        {
            // Asks for a destination, prefilled with prevPath's name and folder, and writes the
            // template there. The chosen path is returned only when SaveTemplateInfor reports
            // true; cancellation, a failed write or any exception gives "".
            try
            {
                string locTemplatePath = "";
                System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog
                {
                    Title = ExpressToolsLocalSetting.L("IDD_PROP_SelectDlgTitle"),
                    DefaultExt = "*.prp",
                    Filter = "Propulate template file|*.prp"
                };

                if (prevPath != "")
                {
                    saveFileDialog.FileName = FileFromFullPath(prevPath);
                    string folderPath = FolderFromFullPath(prevPath);
                    if (folderPath != "")
                    {
                        saveFileDialog.InitialDirectory = folderPath;
                    }
                }

                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    if (SaveTemplateInfor(saveFileDialog.FileName, tplInfor) == true)
                        locTemplatePath = saveFileDialog.FileName;
                }

                return locTemplatePath;
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// Three outcomes: null when the custom table has duplicate or blank keys (after showing a
        /// message), false when building or writing the file throws, and true on success. The file
        /// layout follows the order in which reflection returns TemplateInfor's properties.
        /// Summary, Statistics, Custom and Notes are written as raw text, and Hyperlink and
        /// RevisionNum use the short names that GetTemplateInfor maps back.
        /// </summary>
        public static bool? SaveTemplateInfor(string szDestPath, TemplateInfor tplInfor)
        {
            if (!tplInfor.AddCustompropToTable())
            {
                System.Windows.MessageBox.Show(ExpressToolsLocalSetting.L("Custom property table contains same keys or blank keys."));
                return null;
            }

            StringBuilder stringData = new StringBuilder();

            try
            {
                foreach (System.Reflection.PropertyInfo p in tplInfor.GetType().GetProperties())
                {
                    if (p.Name == "Notes")
                    {
                        stringData.AppendLine($"{p.GetValue(tplInfor).ToString()}");
                        continue;
                    }

                    if (p.Name == "Summary" || p.Name == "Statistics" || p.Name == "Custom")
                    {
                        stringData.AppendLine($"{p.GetValue(tplInfor).ToString()}");
                        continue;
                    }

                    if (p.Name == "HyperlinkBase")
                    {
                        stringData.AppendLine($"Hyperlink={p.GetValue(tplInfor).ToString()}");
                        continue;
                    }

                    if (p.Name == "RevisionNumber")
                    {
                        stringData.AppendLine($"RevisionNum={p.GetValue(tplInfor).ToString()}");
                        continue;
                    }

                    if (p.Name == "Comments")
                    {
                        // Unlike the other properties, no line break is added after the Comments
                        // value here.
                        stringData.Append($"{p.Name}={p.GetValue(tplInfor).ToString()}");
                        continue;
                    }

                    stringData.AppendLine($"{p.Name}={p.GetValue(tplInfor).ToString()}");
                }

                // File.Create replaces any existing file at that path. The bytes use
                // Encoding.Default, the same encoding GetTemplateInfor reads with.
                System.IO.FileStream file = System.IO.File.Create(szDestPath);
                byte[] bytes = System.Text.Encoding.Default.GetBytes(stringData.ToString());
                file.Write(bytes, 0, bytes.Length);
                file.Flush();
                file.Close();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// An empty destination triggers the Save As dialog. Otherwise the file is written
        /// directly, and the null result for a bad custom table counts as false.
        /// </summary>
        public static bool SaveOrSaveAs(string szDestPath, TemplateInfor tplInfor)
        {
            if (string.IsNullOrEmpty(szDestPath))
            {
                return !string.IsNullOrEmpty(SaveAsNewTemplate(tplInfor));
            }
            return SaveTemplateInfor(szDestPath, tplInfor).GetValueOrDefault();
        }

        public static string FolderFromFullPath(string src)
        {
            // Leading backslashes are kept, so a UNC path keeps its "\\" prefix. For example,
            // "C:\a\b.dwg" gives "C:\a" here and "b.dwg" from FileFromFullPath.
            src = src.TrimEnd('\\');
            // With no separator the result is "", for example "template.prp" gives "". A trailing
            // backslash is trimmed first, so "C:\a\" gives "C:".
            int idx = src.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

            return idx < 0 ? "" : src.Substring(0, idx);
        }

        /// <summary>
        /// Returns the part after the last separator, or the whole string when there is none, so
        /// "*.dwg" stays "*.dwg". Backslashes at both ends are trimmed first, so "C:\a\" gives "a".
        /// </summary>
        public static string FileFromFullPath(string src)
        {
            src = src.TrimStart('\\');
            src = src.TrimEnd('\\');
            int idx = src.LastIndexOf(System.IO.Path.DirectorySeparatorChar);

            return idx < 0 ? src : src.Substring(idx + 1);
        }

        /// <summary>
        /// 从数据库读取摘要信息
        /// </summary>
        public static bool GetSummaryInforFromDatabase(Gssoft.Gscad.DatabaseServices.Database dbTarget, out TemplateInfor tplInfor)
        {
            // Copies each DatabaseSummaryInfo property that has a same-named TemplateInfor
            // property. Custom properties then fill Custom{n}a for the key and Custom{n}b for the
            // value. The counter is incremented before the lookup, so the first entry goes to
            // Custom1a and Custom1b, and at most 11 entries are read. The method returns true once
            // the loop finishes.
            tplInfor = new TemplateInfor();

            Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfo dSI = dbTarget.SummaryInfo;

            System.Reflection.PropertyInfo[] props = typeof(Gssoft.Gscad.DatabaseServices.DatabaseSummaryInfo).GetProperties();
            foreach (System.Reflection.PropertyInfo p in props)
            {
                System.Reflection.PropertyInfo target = typeof(TemplateInfor).GetProperty(p.Name);
                if (target == null)
                    continue;

                target.SetValue(tplInfor, p.GetValue(dSI));
            }

            int count = 0;

            System.Collections.IDictionaryEnumerator enumerator = dSI.CustomProperties;

            while (enumerator.MoveNext())
            {
                if (count++ > 10)
                    break;

                System.Reflection.PropertyInfo keyPropertyInfor = typeof(TemplateInfor).GetProperty($"Custom{count}a");
                System.Reflection.PropertyInfo valuePropertyInfor = typeof(TemplateInfor).GetProperty($"Custom{count}b");
                keyPropertyInfor.SetValue(tplInfor, enumerator.Key.ToString());
                valuePropertyInfor.SetValue(tplInfor, enumerator.Value.ToString());
            }

            return true;
        }


        public static bool IsFileInDirectory(string szDirectory, string szFileName, out string szFullPath)
        {
            szFullPath = "";
            return true;
        }
    }
}
