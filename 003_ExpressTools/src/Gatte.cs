/*
 * Changes the text of one attribute tag on the inserts of one block. GatteEntry runs three
 * transactions in order. The first asks GetBlockRefAndAttRefName for the block name and tag. The
 * second scans model space for references whose name matches that block, ignoring case. The third
 * writes the new text into every matching attribute and commits. Between these steps it prompts
 * for the new text and asks whether to process all the inserts found or only a selection filtered
 * to the block. A SystemVariablesControl held for the whole command keeps CMDECHO at 0 until the
 * command ends.
 */
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using exc = Gssoft.Gscad.Runtime.Exception;

namespace ExpressTools
{
    public class Gatte
    {
        /// <summary>
        /// Sets CMDECHO to 0 on construction and restores the saved value on Dispose, when the
        /// command ends; if it is never disposed, only when the finalizer runs, at an unknown later
        /// time.
        /// </summary>
        public class SystemVariablesControl : IDisposable
        {
            /// <summary>
            /// Holds the CMDECHO value read before it was set to 0, kept as an object so it can be
            /// passed back unchanged to SetSystemVariable.
            /// </summary>
            object Cmdecho { get; set; }
            public SystemVariablesControl()
            {
                Cmdecho = Application.GetSystemVariable("CMDECHO");
                Application.SetSystemVariable("CMDECHO", 0);
            }
            /// <summary>
            /// Runs only if Dispose was never called. A failure to restore is caught here, because
            /// an exception escaping a finalizer would go unhandled.
            /// </summary>
            ~SystemVariablesControl()
            {
                try
                {
                    Application.SetSystemVariable("CMDECHO", Cmdecho);
                }
                catch (Exception e)
                {
                    return;
                }
            }
            public void Dispose()
            {
                // Suppressing finalization first stops the finalizer from restoring CMDECHO a
                // second time later.
                GC.SuppressFinalize(this);
                Application.SetSystemVariable("CMDECHO", Cmdecho);
            }
        }
        public void GatteEntry()
        {
            // Goes up by one for each attribute whose text is set, and is reported in the closing
            // message.
            int iChangedCount = 0;
            using SystemVariablesControl systemVariablesControl = new SystemVariablesControl();
            string szBlkRefName, szAttRefName, szNewContent;
            List<ObjectId> lstId;
            // This transaction only reads names; it is committed even though nothing is written.
            using (Transaction trans = CADFramework.Cad.StartTransaction)
            {
                // Ends the command with no changes when any prompt in the picking step is
                // cancelled.
                if (!GetBlockRefAndAttRefName(out szBlkRefName, out szAttRefName, trans))
                    return;

                CADFramework.CadConsole.WriteLine(
                    $"{CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Block:")}{szBlkRefName}      {CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Attribute tag:")}{szAttRefName}");

                trans.Commit();
            }

            // AllowSpaces lets the new text contain spaces instead of ending the input at the
            // first space.
            CADFramework.CadEditor.Option = new PromptStringOptions(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Enter new text"))
            { AllowSpaces = true };

            szNewContent = CADFramework.CadEditor.GetString(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Enter new text"));

            // Any status other than OK ends the command before the drawing is searched or changed.
            if (CADFramework.CadEditor.Status !=PromptStatus.OK)
                return;

            using (Transaction trans = CADFramework.Cad.StartTransaction)
            {
                lstId = new List<ObjectId>();
                BlockTable bt = (BlockTable)trans.GetObject(CADFramework.Cad.Database.BlockTableId, OpenMode.ForRead);
                BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                // Only the entities directly in model space are scanned, so inserts in layouts or
                // nested inside other blocks are not counted here.
                foreach (ObjectId objId in btr)
                {
                    DBObject obj = trans.GetObject(objId, OpenMode.ForRead);
                    if (obj is BlockReference)
                    {
                        BlockReference blkRef = obj as BlockReference;
                        try
                        {
                            // Names are compared without regard to case, so a typed name door
                            // matches a block named DOOR. A reference whose Name throws is
                            // skipped.
                            if (blkRef.Name.ToLower() != szBlkRefName.ToLower())
                                continue;
                        }
                        catch (Exception e)
                        {
                            continue;
                        }

                        lstId.Add(objId);
                    }
                }
            }

                // Yes is the default, so pressing Enter processes every insert found in model
                // space.
                CADFramework.CadEditor.AddKeyword("Yes", CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Local"), CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Display"));
                CADFramework.CadEditor.AddKeyword("No", CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Local"), CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Display"));
                CADFramework.CadEditor.SetDefaultValue("Yes");
                // The * in the localized prompt is replaced by the count, so with 12 matching
                // inserts the user sees 12 in its place.
                string szYesNo = CADFramework.CadEditor.GetKeyword(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Number of inserts in drawing = * Process all of them?").Replace("*",$"{lstId.Count}") ?? "");
                if (string.IsNullOrEmpty(szYesNo))
                    return;
                // Answering No discards the model-space list and lets the user pick inserts
                // instead. The filter passes only INSERT entities whose block name equals
                // szBlkRefName.
                if (szYesNo.ToLower() == "no")
                {
                    lstId.Clear();
                    SelectionFilter filter = new SelectionFilter(
                        new TypedValue[]
                        {
                            new TypedValue(((int) DxfCode.Start), "INSERT"),
                            new TypedValue(((int) DxfCode.Operator), "<AND"),
                            new TypedValue(((int) DxfCode.BlockName), szBlkRefName),
                            new TypedValue(((int) DxfCode.Operator), "AND>")
                        });
                    var promptSelectionResult = CADFramework.Cad.Editor.GetSelection(new PromptSelectionOptions(), filter);
                    // A cancelled selection ends the command before any attribute is written.
                    if (promptSelectionResult.Status != PromptStatus.OK)
                        return;

                    lstId.AddRange(promptSelectionResult.Value.GetObjectIds().ToList());
                }

            using (Transaction trans = CADFramework.Cad.StartTransaction)
            {
                // Each attribute is opened for write, but only those whose tag matches
                // szAttRefName, ignoring case, get the new text. Each match adds one to the count,
                // so a reference that repeats the tag counts more than once.
                lstId.ForEach(blkRefId =>
                {
                    BlockReference blkRef = (BlockReference)trans.GetObject(blkRefId, OpenMode.ForRead);
                    foreach (ObjectId attId in blkRef.AttributeCollection)
                    {
                        // An exception on one attribute is caught, so the remaining attributes and
                        // references are still processed.
                        try
                        {
                            AttributeReference attRef =
                                (AttributeReference)trans.GetObject(attId, OpenMode.ForWrite);
                            if (attRef.Tag.ToLower() != szAttRefName.ToLower())
                                continue;
                            attRef.TextString = szNewContent;
                            iChangedCount++;
                        }
                        catch (Exception e)
                        {
                        }
                    }


                });

                // Commits all the text changes together; nothing is written to the drawing before
                // this point.
                trans.Commit();
            }

            CADFramework.CadConsole.WriteLine($"{iChangedCount} {CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("attribute(s) changed.")}");
        }

        /// <summary>
        /// Fills blkRefName and attRefName and returns true, or returns false when a prompt is
        /// cancelled. The block comes from a picked entity or, through the Block keyword, from a
        /// typed name. The tag comes from the point where the block was picked, from a nested pick,
        /// or from a typed tag name.
        /// </summary>
        bool GetBlockRefAndAttRefName(out string blkRefName, out string attRefName, Transaction trans)
        {
            blkRefName = "";
            attRefName = "";
            DBObject obj = null;
            Point3d ptPicked = Point3d.Origin;
            // Stays true when the block was picked on screen. It becomes false when the block was
            // found by typed name, which gives no pick point to reuse later.
            bool bPicked = true;
            PromptResult pmptRes = null;
            while (true)
            {
                // The keyword is added again on each pass because the loop prompts again after a
                // wrong pick or an unknown name.
                CADFramework.CadEditor.AddKeyword("Block",CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_BLOCK_Local"), CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_BLOCK_Display"));
                ObjectId entId = CADFramework.CadEditor.GetEntity(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Select block or attribute"));
                pmptRes = CADFramework.CadEditor.Result;

                if (pmptRes.Status == PromptStatus.Keyword)
                {
                    if (string.IsNullOrEmpty(pmptRes.StringResult)) return false;
                    if (pmptRes.StringResult.ToLower() == "block")
                    {
                        var pmptPrtRes = CADFramework.Cad.Editor.GetString(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Enter block name"));
                        if (pmptPrtRes.Status != PromptStatus.OK)
                            return false;

                        BlockTable bt = (BlockTable)trans.GetObject(CADFramework.Cad.Database.BlockTableId, OpenMode.ForRead);
                        BlockTableRecord btr = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);
                        // Takes the first model-space reference whose name matches the typed name,
                        // ignoring case, and keeps its actual Name. If none matches, the loop
                        // prompts again.
                        foreach (ObjectId objId in btr)
                        {
                            DBObject dbObj = trans.GetObject(objId, OpenMode.ForRead);
                            if (dbObj is BlockReference)
                            {
                                BlockReference blkRef = dbObj as BlockReference;
                                try
                                {
                                    if (blkRef.Name.ToLower() != pmptPrtRes.StringResult.ToLower())
                                        continue;

                                    blkRefName = blkRef.Name;
                                    obj = blkRef;
                                    bPicked = false;
                                    break;

                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }

                        if (!string.IsNullOrEmpty(blkRefName) && obj != null)
                            break;
                    }
                }
                else if (pmptRes.Status == PromptStatus.OK)
                {
                    // A picked entity that is not a block reference prints a message, and the loop
                    // asks again.
                    obj = trans.GetObject(entId, OpenMode.ForRead);
                    if (obj is BlockReference)
                        break;
                    CADFramework.CadConsole.WriteLine(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Selected item not an INSERT"));
                }
                else return false;
            }

            if (bPicked)
            {
                // For a screen pick the name comes from the picked reference, and the pick point
                // is kept to find the attribute under it.
                blkRefName = (obj as BlockReference).Name;
                var ppr = pmptRes as PromptEntityResult;
                if (ppr == null) return false;
                ptPicked = ppr.PickedPoint;
            }

            var blkRef2 = obj as BlockReference;
            var sb = new StringBuilder();
            List<string> lstTagName = new List<string>();
            // Collects each tag of the chosen reference: the original spelling for the list
            // printed to the console, and a lower-case copy for matching typed names.
            foreach (ObjectId attId in blkRef2.AttributeCollection)
            {
                var attRefItem = (AttributeReference)trans.GetObject(attId, OpenMode.ForRead);
                sb.Append($"{attRefItem.Tag}\r\n");
                lstTagName.Add(attRefItem.Tag.ToLower());
            }

            // For a screen pick, the same point is reused without user input to find the nested
            // entity under it. If that entity is an attribute, its tag is the answer with no
            // further prompt; otherwise the code goes on to ask for the tag.
            if (bPicked)
            {
                CADFramework.CadEditor.Option = new PromptNestedEntityOptions("")
                { UseNonInteractivePickPoint = true, NonInteractivePickPoint = ptPicked };
                ObjectId entId = CADFramework.CadEditor.GetNestedEntity("");
                if (CADFramework.CadEditor.Status != PromptStatus.OK)
                    return false;
                var attRef = trans.GetObject(entId, OpenMode.ForRead);
                if (attRef is AttributeReference)

                {
                    var attRef2 = attRef as AttributeReference;
                    attRefName = attRef2.Tag;
                    return true;
                }
            }

            while (true)
            {
                // keyList makes sure each tag is added as a keyword only once, even when the block
                // repeats a tag.
                List<string> keyList = new List<string>();
                CADFramework.CadConsole.WriteLine($"{CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Know tags name for block:")}\r\n"+ sb.ToString());
                PromptNestedEntityOptions pmpNestedEntOp = new PromptNestedEntityOptions(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Select attribute or type attribute name"))
                { AppendKeywordsToMessage = false };
                lstTagName.ForEach(tag =>
                {
                    if (!keyList.Contains(tag))
                    {
                        // The lower-case tag serves as both the global and the local keyword name,
                        // and the display name is empty. With AppendKeywordsToMessage off, the
                        // tags are left out of the prompt because the console has just listed
                        // them.
                        pmpNestedEntOp.Keywords.Add(tag, tag, "", true, true);
                        keyList.Add(tag);
                    }
                });
                CADFramework.CadEditor.Option = pmpNestedEntOp;
                ObjectId entId = CADFramework.CadEditor.GetNestedEntity(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Select attribute or type attribute name"));
                if (CADFramework.CadEditor.Status == PromptStatus.Keyword)
                {
                    // A typed tag is accepted only if it is one of this block's tags. It is
                    // returned upper-cased, and since GatteEntry compares tags without regard to
                    // case, the case does not change which attributes are edited. An unknown
                    // keyword loops back to the prompt.
                    if (lstTagName.Contains(CADFramework.CadEditor.Result.StringResult.ToLower()))
                    {
                        attRefName= CADFramework.CadEditor.Result.StringResult.ToUpper();
                        return true;
                    }
                }
                else if(CADFramework.CadEditor.Status==PromptStatus.OK)
                { 
                    // A nested pick that is not an attribute loops back to the prompt; any status
                    // other than Keyword or OK returns false.
                    var attRef = trans.GetObject(entId, OpenMode.ForRead);

                    if (attRef is AttributeReference)

                    {
                        var attRef2 = (AttributeReference)trans.GetObject(entId, OpenMode.ForRead);
                        attRefName = attRef2.Tag;
                        return true;
                    }
                }
                else
                    return false;
            }
        }


    }
}
