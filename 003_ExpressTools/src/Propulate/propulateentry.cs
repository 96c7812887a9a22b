/*
 * Runs an interactive command that lists, removes or updates drawing properties, either in the
 * active drawing or in drawings picked by a path, using the default template from PropulateHelper.
 * Propulate loops on a main keyword prompt: choosing the active template or editing templates
 * prompts again, while list, remove and update run once and end the command. Each of those three
 * checks that a template exists, asks through ChooseFileOption for the current or other drawings,
 * and for other drawings gets a file list from GetOtherFiles. That list goes to
 * PropulateHelper.ApplyFuncToDwgs, whose returned strings are printed. Keywords and their default
 * are registered on CadEditor just before each prompt call that uses them.
 */
using CADFramework;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.EditorInput;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;


namespace ExpressTools.Propulate
{
    public class PropulateEntry
    {
        /// <summary>
        /// Keyword names matched against what CadEditor.GetKeyword returns: A, E, L, R and U are
        /// the main options, C and O choose the drawing scope, and N and S page through listed
        /// results.
        /// </summary>
        const string m_strActiveTemplate = "A";
        const string m_strEditTemplate = "E";
        const string m_strListProps = "L";
        const string m_strRemoveProps = "R";
        const string m_strUpdateProps = "U";
        const string m_strCurrentDrawing = "C";
        const string m_strOtherDrawings = "O";
        const string m_strNext = "N";
        const string m_strScroll = "S";

        #region 相关编辑函数
        /// <summary>
        /// Returns at once if no template is available; otherwise it prints the default template
        /// path and shows the main menu.
        /// </summary>
        public void Propulate()
        {
            if (!PropulateHelper.EnsureTemplateExist())
            {
                return;
            }
            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Default template file is:{0}"),
                PropulateHelper.GetDefaultTemplatePath());
            do
            {
                CadEditor.AddKeyword(m_strActiveTemplate, RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_ActiveTemplate_Local"),
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_ActiveTemplate_Display"));
                CadEditor.AddKeyword(m_strEditTemplate,
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_EditTemplate_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_EditTemplate_Display"));
                CadEditor.AddKeyword(m_strListProps, RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_List_Local"),
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_List_Display"));
                CadEditor.AddKeyword(m_strRemoveProps, RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Remove_Local"),
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Remove_Display"));
                CadEditor.AddKeyword(m_strUpdateProps, RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Update_Local"),
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Update_Display"));
                // Update is the default option.
                CadEditor.SetDefaultValue(m_strUpdateProps);
                // A and E break out of the switch and reach the loop test, so the menu repeats
                // while the prompt status is OK; cancelling the prompt sets a non-OK status and
                // ends the loop.
                switch (CadEditor.GetKeyword(RxEntryPoint<ExpressToolsLocalSetting>.L("Enter an option")))
                {
                    case m_strActiveTemplate:
                        SetActiveTemplate();
                        break;
                    case m_strEditTemplate:
                        OpenTemplateEditor();
                        break;
                    case m_strListProps:
                        ListProps();
                        return;
                    case m_strRemoveProps:
                        RemoveProps();
                        return;
                    case m_strUpdateProps:
                        UpdateProps();
                        return;
                }
            } while (CadEditor.Status == PromptStatus.OK);
        }

        /// <summary>
        /// After the active template is set, the path is read again, so the console shows the
        /// template now in effect.
        /// </summary>
        void SetActiveTemplate()
        {
            if (!PropulateHelper.EnsureTemplateExist())
            {
                return;
            }
            PropulateHelper.SetActiveTemplate("");

            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Default template file is:{0}"),
                PropulateHelper.GetDefaultTemplatePath());
        }

        /// <summary>
        /// The template editor is modal; the default path is read before and after it so that a
        /// change is reported only when the dialog altered it.
        /// </summary>
        void OpenTemplateEditor()
        {
            if (!PropulateHelper.EnsureTemplateExist())
            {
                return;
            }
            string strOldPath = PropulateHelper.GetDefaultTemplatePath();
            TemplateEditor dlg = new TemplateEditor();
            dlg.ShowDialog();
            string strNewPath = PropulateHelper.GetDefaultTemplatePath();
            //提示默认路径发生了改变
            if (strOldPath != strNewPath)
            {
                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Default template file is:{0}"),
                    PropulateHelper.GetDefaultTemplatePath());
            }
        }

        /// <summary>
        /// For the current drawing the summary comes from the open database; for other drawings the
        /// results of ApplyFuncToDwgs are printed, one at a time if there are several.
        /// </summary>
        void ListProps()
        {
            if (!PropulateHelper.EnsureTemplateExist())
            {
                return;
            }
            string strOption = ChooseFileOption(RxEntryPoint<ExpressToolsLocalSetting>.L("List Drawing Properties information"));
            if (string.IsNullOrEmpty(strOption))
            {
                return;
            }
            switch (strOption)
            {
                case m_strCurrentDrawing:
                    // An unsaved current drawing ends the listing without a message.
                    if (!IsCurrentDwgSaved())
                    {
                        return;
                    }
                    CadConsole.WriteLine(PropulateHelper.ListSummaryInfo(Cad.ActiveDocument.Database));
                    return;

                case m_strOtherDrawings:
                    break;
                default:
                    return;
            }

            // GetOtherFiles returns null on cancel, on a bad path or when no drawings were found,
            // so one null check covers all of these.
            var snds = GetOtherFiles();
            if (snds == null)
            {
                return;
            }
            var strArrResults = PropulateHelper.ApplyFuncToDwgs(
                (dbList) =>
                {
                    return true;
                }, snds.ToArray()
                );
            // With no results nothing is printed, and a single result is printed without the
            // paging prompt.
            if (strArrResults.Count == 0)
            {
                return;
            }
            else if (strArrResults.Count == 1)
            {
                CadConsole.WriteLine(strArrResults[0]);
                return;
            }

            /******* 有多个结果时 ********/
            CadConsole.WriteLine(strArrResults[0] + "\r\n");
            // The first result is already printed, so the loop prompts Count - 1 times; at step i,
            // Next prints result i + 1. With three results, [0] is printed first, N at i = 0
            // prints [1], and S at i = 1 prints [2] and returns.
            for (int i = 0; i < strArrResults.Count - 1; i++)
            {
                CadEditor.AddKeyword(m_strNext,
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Next_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDS_Next"));
                CadEditor.AddKeyword(m_strScroll,
                    RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Scroll_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDS_Scroll"));
                CadEditor.SetDefaultValue(m_strNext);
                string strVal = CadEditor.GetKeyword(
                    RxEntryPoint<ExpressToolsLocalSetting>.L("List Drawing Properties"));
                // Cancelling the paging prompt stops the listing, leaving the remaining results
                // unprinted.
                if (CadEditor.Status != PromptStatus.OK)
                {
                    return;
                }

                switch (strVal)
                {
                    case m_strNext:
                        CadConsole.WriteLine(strArrResults[i + 1] + "\r\n");
                        break;

                    case m_strScroll:
                        // Scroll prints every remaining result from i + 1 to the end without
                        // further prompts.
                        for (int j = i; j < strArrResults.Count - 1; j++)
                        {
                            CadConsole.WriteLine(strArrResults[j + 1]);
                        }
                        return;
                }

            }

        }


        /// <summary>
        /// Same flow as ListProps, but it strips the summary information from each chosen drawing
        /// and reports each drawing written.
        /// </summary>
        void RemoveProps()
        {
            if (!PropulateHelper.EnsureTemplateExist())
            {
                return;
            }
            string strOption = ChooseFileOption(RxEntryPoint<ExpressToolsLocalSetting>.L("Remove Drawing Properties information"));
            if (string.IsNullOrEmpty(strOption))
            {
                return;
            }
            switch (strOption)
            {
                case m_strCurrentDrawing:
                    if (!IsCurrentDwgSaved())
                    {
                        return;
                    }
                    // A failed removal on the current drawing returns without the confirmation
                    // line.
                    if (!PropulateHelper.RemoveSummaryInforFromDatabase(Cad.ActiveDocument.Database))
                    {
                        return;
                    }
                    CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Writing {0} Drawing Properties Info."), Cad.ActiveDocument.Name);
                    return;

                case m_strOtherDrawings:
                    break;
                default:
                    return;
            }


            var snds = GetOtherFiles();
            if (snds == null)
            {
                return;
            }
            // The open active drawing is handled through its live database and taken out of the
            // list, so ApplyFuncToDwgs does not get that file. The match is an exact string
            // comparison with the document name; if removal there fails, none of the other files
            // are processed.
            if (snds.Contains(Cad.ActiveDocument.Name))
            {
                snds.Remove(Cad.ActiveDocument.Name);
                if (!PropulateHelper.RemoveSummaryInforFromDatabase(Cad.ActiveDocument.Database))
                {
                    return;
                }
                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Writing {0} Drawing Properties Info."), Cad.ActiveDocument.Name);
            }

            var strArrResults = PropulateHelper.ApplyFuncToDwgs(
                (database) =>
                {
                    return PropulateHelper.RemoveSummaryInforFromDatabase(database);
                }, snds.ToArray()
                );
            for (int i = 0; i < strArrResults.Count; i++)
            {
                CadConsole.WriteLine(strArrResults[i]);
            }
        }

        /// <summary>
        /// Writes the default template's values into the chosen drawings, with the same current or
        /// other flow as RemoveProps.
        /// </summary>
        void UpdateProps()
        {
            if (!PropulateHelper.EnsureTemplateExist())
            {
                return;
            }
            // The template is loaded before any prompt, so a missing template ends the command
            // before the user is asked anything.
            TemplateInfor curTemplate = PropulateHelper.GetDefaultTemplate();
            if (curTemplate == null)
            {
                return;
            }

            string strOption = ChooseFileOption(RxEntryPoint<ExpressToolsLocalSetting>.L("Update Drawing Properties information from template"));
            if (string.IsNullOrEmpty(strOption))
            {
                return;
            }
            switch (strOption)
            {
                case m_strCurrentDrawing:
                    if (!IsCurrentDwgSaved())
                    {
                        // Unlike list and remove, update tells the user with a message box that
                        // the drawing must be saved first.
                        MessageBox.Show(RxEntryPoint<ExpressToolsLocalSetting>.L("Drawing must be saved first."));
                        return;
                    }

                    if (!PropulateHelper.SetSummaryInforToDatabase(Cad.ActiveDocument.Database, curTemplate))
                    {
                        return;
                    }
                    CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Writing {0} Drawing Properties Info."), Cad.ActiveDocument.Name);
                    return;

                case m_strOtherDrawings:
                    break;
                default:
                    return;
            }

            var snds = GetOtherFiles();
            if (snds == null)
            {
                return;
            }
            // As in RemoveProps, the open active drawing is updated in place and dropped from the
            // batch, and a failure there stops the whole update.
            if (snds.Contains(Cad.ActiveDocument.Name))
            {
                snds.Remove(Cad.ActiveDocument.Name);
                if (!PropulateHelper.SetSummaryInforToDatabase(Cad.ActiveDocument.Database, curTemplate))
                {
                    return;
                }
                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Writing {0} Drawing Properties Info."), Cad.ActiveDocument.Name);
            }
            var strArrResults = PropulateHelper.ApplyFuncToDwgs(
                   (database) =>
                   {
                       return PropulateHelper.SetSummaryInforToDatabase(database, curTemplate);
                   }, snds.ToArray()
                   );
            for (int i = 0; i < strArrResults.Count; i++)
            {
                CadConsole.WriteLine(strArrResults[i]);
            }

        }

        #endregion

        #region 私有函数
        /// <summary>
        /// An unsaved drawing's name carries no directory, so a directory separator is taken to mean
        /// it has a saved path.
        /// </summary>
        bool IsCurrentDwgSaved()
        {
            if (Cad.ActiveDocument.Name.Contains(Path.DirectorySeparatorChar))
            {
                return true;
            }
            return false;
        }


        /// <summary>
        /// Prints the prompt heading and offers Current (the default) or Other. On cancel it
        /// returns an empty string, which every caller tests with IsNullOrEmpty.
        /// </summary>
        string ChooseFileOption(string prompt)
        {
            CadConsole.WriteLine(prompt + "\r\n");
            CadEditor.AddKeyword(m_strCurrentDrawing,
                RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Current_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_CurrentDrawing_Display"));
            CadEditor.AddKeyword(m_strOtherDrawings,
                RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Other_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_OtherDrawings_Display"));
            CadEditor.SetDefaultValue(m_strCurrentDrawing);
            string strValue = CadEditor.GetKeyword(RxEntryPoint<ExpressToolsLocalSetting>.L("Enter an option"));
            if (CadEditor.Status != PromptStatus.OK)
            {
                return "";
            }
            return strValue;
        }

        /// <summary>
        /// Asks for a path and whether to search subdirectories, then saves both choices. It
        /// returns null on cancel, on a non-.dwg path or when no drawings match; otherwise it
        /// returns the list from GetOutsideFiles.
        /// </summary>
        List<string> GetOtherFiles()
        {
            // The suggested path is the last drawing from PropulateHelper.GetLastDwg for the
            // active document's folder.
            CadEditor.SetDefaultValue(PropulateHelper.GetLastDwg(PropulateHelper.FolderFromFullPath(Cad.ActiveDocument.Name)));
            string strFile = CadEditor.GetString(RxEntryPoint<ExpressToolsLocalSetting>.L("Enter directory and drawing name."));
            if (CadEditor.Status != PromptStatus.OK)
            {
                return null;
            }
            // The keyword names are "true" and "false" so the chosen keyword can be fed straight
            // to Convert.ToBoolean.
            CadEditor.AddKeyword("true",
                RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Display"));
            CadEditor.AddKeyword("false",
                RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Display"));
            bool bSearchSubDirs = PropulateHelper.GetSubDirFlag();
            // bool.ToString gives "True" or "False", so it is lowercased to match the keyword
            // names.
            CadEditor.SetDefaultValue(bSearchSubDirs.ToString().ToLower());
            string strUserChoice = CadEditor.GetKeyword(RxEntryPoint<ExpressToolsLocalSetting>.L("Search subdirectories"));
            if (CadEditor.Status != PromptStatus.OK)
            {
                return null;
            }
            bSearchSubDirs = Convert.ToBoolean(strUserChoice);
            //最后一次操作的选择信息写到注册表
            PropulateHelper.WriteLastUpdateStatusToReg(bSearchSubDirs, strFile);
            //判断这个字符串的文件名后缀是否为.dwg
            if (!string.Equals(Path.GetExtension(strFile), ".dwg", StringComparison.OrdinalIgnoreCase))
            {
                // The extension test ignores case, so "plan.DWG" passes. A non-.dwg path that does
                // not exist returns silently; one that exists prints a bad-header message before
                // returning null.
                if (!File.Exists(strFile))
                {
                    return null;
                }

                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Unable to open {0}: eBadDwgHeader"), strFile);
                return null;
            }

            var sndFiles = PropulateHelper.GetOutsideFiles(strFile, bSearchSubDirs);
            // An empty result becomes null, so callers need only the null check.
            if (sndFiles.Count == 0)
            {
                return null;
            }
            return sndFiles;
        }
        #endregion


    }
}
