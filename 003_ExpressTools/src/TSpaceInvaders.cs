/*
 * Finds text-type objects (text, multiline text, attribute definitions, attributed block
 * references) in a user selection that other objects cross, and leaves them as the pickfirst
 * selection. ExecuteCalc drives everything: GetSelectedResult unlocks locked layers and prompts
 * with a type filter, and the outlines of each picked object go into EntityExtentsDic. Then, for
 * each outline, CalcDiagonalAndCenterPoint and ZoomViewControl frame the object before a
 * crossing-polygon selection counts what touches it. The user may then step through the flagged
 * objects, each highlighted, to keep or drop it. Layers unlocked at the start are relocked by
 * LayerStatusControl(false) on every return after the selection prompt.
 */
using CADFramework;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using static ExpressTools.SystemVariablesControl;

namespace ExpressTools
{
    public partial class TSpaceInvaders
        {
            /// <summary>
            /// Cached corner outlines per selected object, filled from the selection and read by the
            /// crossing test and by the zoom step; cleared at the start and end of each run.
            /// </summary>
            private static Dictionary<ObjectId, List<Point3dCollection>> EntityExtentsDic = new Dictionary<ObjectId, List<Point3dCollection>>();
            /// <summary>
            /// Layers this command unlocked, recorded so that exactly those, and no layer that was
            /// already unlocked, are locked again afterwards.
            /// </summary>
            private static List<ObjectId> lstLockedLayerObjId = new List<ObjectId>();

            public static void ExecuteCalc()
            {
                // Both static collections carry state between the helper methods, so they are
                // emptied first; the return after an empty answer to the first prompt leaves
                // EntityExtentsDic filled.
                EntityExtentsDic.Clear();
                lstLockedLayerObjId.Clear();

                SelectionSet selSet = null;
                List<ObjectId> lstCrossTextObjId = new List<ObjectId>();
                List<ObjectId> lstSelectedObjId = new List<ObjectId>();
                List<ObjectId> lstUnselectedObjId = new List<ObjectId>();
                List<Point3dCollection> lstPt3dCollection = new List<Point3dCollection>();
                // False means the prompt did not return OK; GetSelectedResult has already relocked
                // the layers, so nothing else needs undoing.
                if (GetSelectedResult(out selSet) == false)
                    return;

                // Switches HIGHLIGHT to 1 and PICKSTYLE to 0 for the run; the saved values are put
                // back when the method returns, on every path.
                using SystemVariablesControl systemVariablesControl = new SystemVariablesControl();
                using (Transaction trans = CADFramework.Cad.StartTransaction)
                {
                    // Objects for which GetTextExtentsPointCollection returns false get no entry
                    // and are never tested or counted.
                    foreach (SelectedObject item in selSet)
                    {
                        if (GetTextExtentsPointCollection(trans.GetObject(item.ObjectId, OpenMode.ForRead), trans, ref lstPt3dCollection, false) == true)
                        {
                            // lstPt3dCollection is reused for every object, so it is emptied right
                            // after its outlines are stored under the object's id.
                            EntityExtentsDic.Add(item.ObjectId, lstPt3dCollection.Copy());
                            lstPt3dCollection.Clear();
                        }
                    }
                    trans.Commit();
                }
                int iMax = 0;
                // Sums the outline count over all objects to size the progress bar; for example,
                // three objects with 1, 2 and 1 outlines give a limit of 4. Because the inner loop
                // stops at an object's first hit, the meter can end below this limit.
                EntityExtentsDic.Keys.ToList().ForEach(key => { iMax += EntityExtentsDic[key].Count; });
                // Saved so the view can be put back after the crossing tests move it.
                ViewTableRecord viewTabRecord = CADFramework.Cad.Editor.GetCurrentView();

                using (Gssoft.Gscad.Runtime.ProgressMeter pm = new Gssoft.Gscad.Runtime.ProgressMeter())
                {
                    pm.SetLimit(iMax);
                    pm.Start(RxEntryPoint<ExpressToolsLocalSetting>.L("Calculating..."));

                    foreach (ObjectId objId in EntityExtentsDic.Keys)
                    {
                        // Each outline of an object is tested in turn; one crossing is enough to
                        // flag the object, so the rest of its outlines are skipped.
                        foreach (Point3dCollection extents in EntityExtentsDic[objId])
                        {
                            pm.MeterProgress();
                            double dDiagonal;
                            Point3d pt3dCenter;
                            // The zoom depends only on the object, not on the outline, so every
                            // outline of one object is tested with the same view.
                            CalcDiagonalAndCenterPoint(objId, out dDiagonal, out pt3dCenter);
                            ZoomViewControl(dDiagonal, pt3dCenter);
                            // The outline itself is the polygon, so a count of two or more is
                            // taken as the object plus at least one other object crossing it.
                            PromptSelectionResult selResult = CADFramework.Cad.Editor.SelectCrossingPolygon(extents);
                            if ((PromptStatus.OK == selResult.Status) && (selResult.Value.Count >= 2))
                            {
                                lstCrossTextObjId.Add(objId);
                                break;
                            }
                        }
                    }
                    pm.Stop();
                }

                // Puts back the view saved before the crossing tests, since every test moved it.
                CADFramework.Cad.Editor.SetCurrentView(viewTabRecord);
                // With nothing flagged, both prompts are skipped and the run goes straight to
                // relocking and the no-overlap message.
                if (lstCrossTextObjId.Count > 0)
                {
                    CADFramework.CadEditor.AddKeyword("Yes", RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Display"));
                    CADFramework.CadEditor.AddKeyword("No", RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Display"));
                    CADFramework.CadEditor.SetDefaultValue("No");

                    string strResult = CADFramework.CadEditor.GetKeyword("\n" + RxEntryPoint<ExpressToolsLocalSetting>.L("Step through each one for visual verification?"));
                    // An empty or null answer relocks the layers and ends without setting a
                    // selection or printing the result; any answer other than yes, compared
                    // case-insensitively, selects all flagged objects at once.
                    if (string.IsNullOrEmpty(strResult))
                    {
                        LayerStatusControl(false);
                        return;
                    }
                    else if (strResult.ToLower() == "yes")
                    {
                        // Each flagged object in turn is framed, highlighted and asked about, with
                        // Yes as the default.
                        foreach (ObjectId objId in lstCrossTextObjId)
                        {
                            double dDiagonal;
                            Point3d pt3dCenter;
                            CalcDiagonalAndCenterPoint(objId, out dDiagonal, out pt3dCenter);
                            ZoomViewControl(dDiagonal, pt3dCenter);
                            //重置十字，避免显示上一个选择的十字样式
                            CADFramework.Cad.Editor.SelectCrossingWindow(new Point3d(), new Point3d());
                            EntityHighlightControl(objId, true);

                            CADFramework.CadEditor.AddKeyword("Yes", RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_Yes_Display"));
                            CADFramework.CadEditor.AddKeyword("No", RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_No_Display"));
                            CADFramework.CadEditor.AddKeyword("Exit", RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_EXIT_Local"), RxEntryPoint<ExpressToolsLocalSetting>.L("IDK_EXIT_Local"));

                            CADFramework.CadEditor.SetDefaultValue("Yes");
                            string strResult2 = CADFramework.CadEditor.GetKeyword("\n" + RxEntryPoint<ExpressToolsLocalSetting>.L("Include this one in selection set?"));
                            // An empty answer ends the stepping but keeps the objects already
                            // answered Yes; later ones are neither shown nor selected.
                            if (string.IsNullOrEmpty(strResult2))
                            {
                                EntityHighlightControl(objId, false);
                                break;
                            }
                            else if (strResult2.ToLower() == "yes")
                                lstSelectedObjId.Add(objId);
                            else if (strResult2.ToLower() == "no")
                                lstUnselectedObjId.Add(objId);
                            else
                            {
                                // Exit selects every flagged object not answered No, including the
                                // current one and those not yet shown; for example, with A, B, C
                                // and D flagged, Yes to A, No to B and Exit at C selects A, C and
                                // D.
                                lstUnselectedObjId.ForEach(id =>
                                {
                                    if (lstCrossTextObjId.Contains(id))
                                        lstCrossTextObjId.Remove(id);
                                });
                                // From here both names refer to the same list, so the clears at
                                // the end of the method empty it through either name.
                                lstSelectedObjId = lstCrossTextObjId;
                                break;
                            }
                            //消除高亮
                            EntityHighlightControl(objId, false);
                        }
                    }
                    else
                        lstSelectedObjId = lstCrossTextObjId;
                }

                // Runs on every path that reaches here, whether or not anything was flagged, so
                // the layers unlocked by GetSelectedResult are locked again before the selection
                // is set.
                LayerStatusControl(false);
                CADFramework.Cad.Editor.SetImpliedSelection(lstSelectedObjId.ToArray());

                // The localized message carries a '*' placeholder that is replaced by the count;
                // for example, 5 selected objects give "5 objects were placed in this selection
                // set."
                CADFramework.CadConsole.WriteLine((lstSelectedObjId.Count != 0) ? RxEntryPoint<ExpressToolsLocalSetting>.L("* objects were placed in this selection set.").Replace("*", $"{lstSelectedObjId.Count}") : RxEntryPoint<ExpressToolsLocalSetting>.L("No text with overlapping objects found."));

                EntityExtentsDic.Clear();
                lstSelectedObjId.Clear();
                lstCrossTextObjId.Clear();
            }

            /// <summary>
            /// Unlocks every locked layer before prompting; on success the layers stay unlocked and
            /// ExecuteCalc must relock them through LayerStatusControl(false).
            /// </summary>
            private static bool GetSelectedResult(out SelectionSet selSet)
            {
                selSet = null;
                LayerStatusControl(true);

                // Accepts ATTDEF, TEXT, MTEXT or RTEXT, or an INSERT that also has the subentities
                // flag set to 1; the nested AND makes both conditions apply to the same block
                // reference.
                SelectionFilter filter = new SelectionFilter(new TypedValue[]
                {
                    new TypedValue((int)DxfCode.Operator, "<OR"),
                    new TypedValue((int)DxfCode.Start, "ATTDEF"),
                    new TypedValue((int)DxfCode.Start, "TEXT"),
                    new TypedValue((int)DxfCode.Start, "MTEXT"),
                    new TypedValue((int)DxfCode.Start, "RTEXT"),
                    new TypedValue((int)DxfCode.Operator, "<AND"),
                    new TypedValue((int)DxfCode.Start, "INSERT"),
                    new TypedValue((int)DxfCode.HasSubentities, 1),
                    new TypedValue((int)DxfCode.Operator, "AND>"),
                    new TypedValue((int)DxfCode.Operator, "OR>")
                });
                PromptSelectionResult selResult = CADFramework.Cad.Editor.GetSelection(new PromptSelectionOptions(), filter);
                if (selResult.Status != PromptStatus.OK)
                {
                    LayerStatusControl(false);
                    return false;
                }
                selSet = selResult.Value;
                return true;
            }

            /// <summary>
            /// Averages over all outlines stored for the object, taking corners 0 and 2 as opposite
            /// corners: one outline from (0,0) to (4,3) gives diagonal 5 and centre (2,1.5); adding
            /// one from (10,0) to (13,4), diagonal 5 and centre (11.5,2), gives 5 and (6.75,1.75).
            /// The centre's Z is always 0, and objId must be a key of EntityExtentsDic or the
            /// lookup throws.
            /// </summary>
            private static void CalcDiagonalAndCenterPoint(ObjectId objId, out double dDiagonal, out Point3d pt3dCenter)
            {
                dDiagonal = 0;
                pt3dCenter = new Point3d(0, 0, 0);
                double dSumX = 0;
                double dSumY = 0;
                List<Point3dCollection> lstExtents = EntityExtentsDic[objId];
                foreach (Point3dCollection extents in lstExtents)
                {
                    dDiagonal += extents[0].GetVectorTo(extents[2]).Length;
                    dSumX += extents[0].X + (extents[2].X - extents[0].X) / 2;
                    dSumY += extents[0].Y + (extents[2].Y - extents[0].Y) / 2;
                }
                dDiagonal = dDiagonal / lstExtents.Count;
                pt3dCenter = new Point3d(dSumX / lstExtents.Count, dSumY / lstExtents.Count, 0);
            }

            /// <summary>
            /// True unlocks every locked layer in the drawing and records each; false relocks only
            /// the recorded ones and forgets them, so one call of each restores the lock states as
            /// found.
            /// </summary>
            private static void LayerStatusControl(bool bIsUnlock)
            {
                // A relock after a run that found no locked layers returns here without opening a
                // transaction.
                if (!bIsUnlock && (lstLockedLayerObjId == null || lstLockedLayerObjId.Count == 0))
                    return;

                using (Transaction trans = CADFramework.Cad.StartTransaction)
                {
                    LayerTable layerTable = (LayerTable)trans.GetObject(CADFramework.Cad.Database.LayerTableId, OpenMode.ForWrite);
                    if (!bIsUnlock)
                    {
                        foreach (ObjectId layerId in lstLockedLayerObjId)
                            ((LayerTableRecord)trans.GetObject(layerId, OpenMode.ForWrite)).IsLocked = true;
                        // Emptying the list readies it for the next unlock and makes a second
                        // relock return early.
                        lstLockedLayerObjId.Clear();
                    }
                    else
                    {
                        foreach (ObjectId layerId in layerTable)
                        {
                            LayerTableRecord layerRecord = (LayerTableRecord)trans.GetObject(layerId, OpenMode.ForWrite);
                            if (layerRecord.IsLocked)
                            {
                                layerRecord.IsLocked = false;
                                lstLockedLayerObjId.Add(layerId);
                            }
                        }
                    }
                    trans.Commit();
                }
            }

            /// <summary>
            /// Builds a plan view looking down the Z axis and centred on pt3dCenter, whose square
            /// window is six times the object's diagonal; for example, a diagonal of 5 gives a 30
            /// by 30 view. Target set to the centre with CenterPoint (0,0) puts that centre in the
            /// middle of the view.
            /// </summary>
            private static void ZoomViewControl(double dDiagonal, Point3d pt3dCenter)
            {
                double dSize = 6 * dDiagonal;
                ViewTableRecord viewTabRecord = CADFramework.Cad.Editor.GetCurrentView();
                viewTabRecord.Target = pt3dCenter;
                viewTabRecord.CenterPoint = new Point2d(0, 0);
                viewTabRecord.ViewDirection = new Vector3d(0, 0, 1);
                viewTabRecord.Width = dSize;
                viewTabRecord.Height = dSize;
                CADFramework.Cad.Editor.SetCurrentView(viewTabRecord);
            }

            /// <summary>
            /// bIsHighlight only picks which of the two redraw modes is passed for the object.
            /// </summary>
            private static void EntityHighlightControl(ObjectId objId, bool bIsHighlight)
            {
                RxManaged.RxUtils.RedrawEntity(objId, bIsHighlight ? 3 : 4);
            }
        }
}
