/*
 * Finds, shows, zooms to and rewrites the URL strings that entities keep as pe_url extended data.
 * FindURLs walks each layout, selects the entities holding that data and turns them into list
 * items. ShowEntity briefly clears layer and viewport restrictions, zooms to an item, waits for a
 * click, then puts the view and layers back. StoreDrawing saves the tab and viewport in static
 * state that RestoreDrawing reads, so it must run first. Edits go through the two PublicFunction
 * overloads to ChangeURL or ReplaceURL, which both end in ApplyNewURL.
 */
using CADFramework;
using ExpressTools.URLCommands;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using System;
using System.Collections.Generic;
using System.Windows;
using Application = Gssoft.Gscad.ApplicationServices.Core.Application;

namespace ExpressTools.URLCommands
{
    public static class URLHelper
    {
        /// <summary>
        /// Holds the list dialog recorded by the first PopDlg call; PopWndClose reopens it modally
        /// after each popup.
        /// </summary>
        public static ShowURLsDialog? CurShowDlg { get; set; }
        /// <summary>
        /// ShowEntity sets this to ResetView's result and reads it to decide whether the original
        /// view is put back.
        /// </summary>
        public static bool resetSuccess = false;
        /// <summary>
        /// StoreDrawing fills this and RestoreDrawing reads it, so RestoreDrawing assumes
        /// StoreDrawing has already run.
        /// </summary>
        private static ViewInfo? OrgViewInfo;

        /// <summary>
        /// Returns true only when the child window closes with DialogResult true; null and false
        /// both give false. The list dialog stays hidden while the child is shown modally.
        /// </summary>
        public static bool PopDlg(ShowURLsDialog? curShowDlg, Window newDlg)
        {
            if (CurShowDlg == null)
            {
                CurShowDlg = curShowDlg;
            }
            CurShowDlg.Hide();
            bool? dialogResult = newDlg.ShowDialog();
            if (dialogResult != null && (bool)dialogResult) { return true; }
            return false;
        }

        /// <summary>
        /// The popup is closed first, and the saved list dialog is then reopened modally to hand
        /// control back to the list.
        /// </summary>
        public static void PopWndClose(Window curPopWnd)
        {
            curPopWnd.Close();
            if (CurShowDlg != null)
            {
                CurShowDlg.ShowDialog();
            }
        }

        /// <summary>
        /// Searches for the URLs of the drawings
        /// </summary>
        /// <param name="urlList"></param>
        /// <returns>False if no urls are found</returns>
        public static bool FindURLs(List<URLLstItem> urlList)
        {
            Database db = Cad.Database;
            using (Transaction trans = Cad.StartTransaction)
            {
                RegAppTable? regTab = trans.GetObject(db.RegAppTableId, OpenMode.ForRead) as RegAppTable;
                if (regTab == null) { return false; }
                // If the pe_url application was never registered in the drawing, no entity can
                // carry its data, so the layout scan is skipped.
                if (!regTab.Has("pe_url")) { return false; }
                var layoutNames = new List<string>();
                // Entities are gathered layout by layout, so each item records the layout it came
                // from.
                GetLayoutNames(layoutNames, trans, db);
                for (var i = 0; i < layoutNames.Count; i++)
                {
                    ReadLayouts(urlList, trans, layoutNames[i]);
                }
                // Returning here leaves the transaction uncommitted; it was only read from, so
                // disposing it discards nothing.
                if (urlList.Count == 0) { return false; }
                trans.Commit();
            }
            return true;
        }

        private static void GetLayoutNames(List<string> layoutNames, Transaction trans, Database db)
        {
            BlockTable? blkTab = trans.GetObject(db.BlockTableId, OpenMode.ForRead) as BlockTable;
            if (blkTab == null) { return; }
            foreach (ObjectId id in blkTab)
            {
                BlockTableRecord? blkTabRcd = trans.GetObject(id, OpenMode.ForRead) as BlockTableRecord;
                // IsLayout holds for the model space record as well as for each paper layout, so
                // Model is among the collected names.
                if (blkTabRcd != null && blkTabRcd.IsLayout)
                {
                    Layout? lay = trans.GetObject(blkTabRcd.LayoutId, OpenMode.ForRead) as Layout;
                    if (lay == null) { return; }
                    layoutNames.Add(lay.LayoutName);
                }
            }
        }

        private static void ReadLayouts(List<URLLstItem> uRLLst, Transaction trans, string layoutName)
        {
            // Matching both the application name and the layout name limits the selection to
            // entities with pe_url data that lie on this layout.
            SelectionFilter selFltr = new SelectionFilter(
                [
                    new TypedValue((int)DxfCode.ExtendedDataRegAppName, "PE_URL"),
                    new TypedValue((int)DxfCode.LayoutName, layoutName)
                ]);
            var psr = Cad.Editor.SelectAll(selFltr);
            // A non-OK status, such as when nothing matches, adds no items for this layout.
            if (psr.Status != PromptStatus.OK) { return; }
            SelectionSet ss = psr.Value;
            if (ss.Count == 0) { return; }
            foreach (ObjectId eId in ss.GetObjectIds())
            {
                Entity? ent = trans.GetObject(eId, OpenMode.ForRead) as Entity;
                // The item shows the entity's runtime class name as its type.
                string objType = ent.GetType().Name;
                string URLName = GetURL(ent);
                URLLstItem newItem = new URLLstItem(eId, URLName, objType, layoutName);
                uRLLst.Add(newItem);
            }
        }

        /// <summary>
        /// Returns the first ASCII string in the entity's pe_url data; an entity without that data,
        /// or with no string entry, yields an empty string.
        /// </summary>
        public static string GetURL(Entity ent)
        {
            TypedValue[]? xData = ent.GetXDataForApplication("pe_url").AsArray();
            if (xData == null) { return ""; }
            for (int i = 0; i < xData.Length; i++)
            {
                if (xData[i].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                {
                    return xData[i].Value.ToString();
                }
            }
            return "";
        }

        public static void StoreDrawing()
        {
            OrgViewInfo = new ViewInfo();
            OrgViewInfo.TabName = Cad.SysVar["ctab"].ToString();
            OrgViewInfo.CVport = Convert.ToInt32(Cad.SysVar["cvport"]);
            // The current view is classified from ctab and cvport. The Model tab gives Modelspace;
            // on a layout, cvport below 2 gives Paperspace and any higher value gives ModelVPort.
            // For example, ctab Layout1 with cvport 3 is stored as ModelVPort.
            if (OrgViewInfo.TabName != "Model")
            {
                if (OrgViewInfo.CVport < 2)
                {
                    OrgViewInfo.ViewType = ViewType.Paperspace; return;
                }
                OrgViewInfo.ViewType = ViewType.ModelVPort; return;
            }
            OrgViewInfo.ViewType = ViewType.Modelspace; return;
        }

        public static void RestoreDrawing()
        {
            // The tab is switched back before the viewport handling, so the cvport read below
            // reflects the restored tab.
            Application.SetSystemVariable("ctab", OrgViewInfo.TabName);
            if (OrgViewInfo.ViewType == ViewType.Modelspace) { Application.SetSystemVariable("cvport", OrgViewInfo.CVport); }
            else
            {
                // On a layout, a cvport below 2 means no viewport is active, so model space is
                // entered before the saved viewport number is set.
                int cvPort = Convert.ToInt32(Application.GetSystemVariable("cvport"));
                if (OrgViewInfo.ViewType == ViewType.ModelVPort)
                {
                    if (cvPort < 2) { Cad.Editor.SwitchToModelSpace(); }
                    Application.SetSystemVariable("cvport", OrgViewInfo.CVport); //We are doing this all over again since SwitchToModelSpace() does something strange to this variable.
                    return;
                }
                //ViewType == PaperSpace
                if (cvPort > 1)
                {
                    // For a saved Paperspace view, leaving an active viewport is needed only when
                    // cvport is above 1.
                    Cad.Editor.SwitchToPaperSpace();
                }
            }
        }

        /// <summary>
        /// Zooms to one listed entity, highlights it until the user clicks, then restores the view
        /// and each layer or viewport setting it changed. Layer changes are committed first so the
        /// entity can be seen, and the zoom, view restore and layer restore follow in their own
        /// transactions.
        /// </summary>
        public static void ShowEntity(URLLstItem item)
        {
            Database dbase = Cad.Database;
            _ = Cad.LockDocument;
            bool origCvTileStatus = false;
            // A viewmode of 1 stops the command with the perspective message before anything is
            // changed.
            if (Convert.ToInt32(Cad.SysVar["viewmode"]) == 1)
            {
                CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("That command may not be invoked in a perspective view  "));
                return;
            }
            ViewInfo viewInfo = new();
            // A model-space item keeps the Modelspace type unless tilemode is 0 and a viewport is
            // active (cvport 2 or more); in that case the zoom acts on that viewport as
            // ModelVPort.
            if (item.LayoutName == "Model")
            {
                viewInfo.ViewType = ViewType.Modelspace;
                if (Convert.ToInt32(Cad.SysVar["tilemode"]) == 0) //If Tilemode is zero, in Model Space
                {
                    if (Convert.ToInt32(Cad.SysVar["cvport"]) < 2) //If cvport is one, should be in main model view
                    {
                        Application.SetSystemVariable("ctab", item.LayoutName);
                    }
                    else //Must be in one of the viewports
                    {
                        viewInfo.ViewType = ViewType.ModelVPort;
                    }
                }
            }
            else //Not ModelSpace. We will assume PaperSpace
            {
                // For a layout item the tab switches to that layout. If a viewport is active
                // there, it leaves to paper space, and origCvTileStatus records that it must
                // switch back at the end.
                Application.SetSystemVariable("ctab", item.LayoutName);
                if (Convert.ToInt32(Cad.SysVar["cvport"]) > 1)
                {
                    Cad.Editor.SwitchToPaperSpace();
                    origCvTileStatus = true;
                }
                viewInfo.ViewType = ViewType.Paperspace;
            }
            // cvport is read after any tab or space switch, so it describes the view that the zoom
            // will act on.
            viewInfo.CVport = Convert.ToInt32(Cad.SysVar["cvport"]);
            using (Transaction trans = Cad.StartTransaction)
            {
                Entity? ent = trans.GetObject(item.Id, OpenMode.ForRead) as Entity;
                // IncludingHidden lets the lookup by name find hidden layers too.
                LayerTable? lyrTable = (trans.GetObject(dbase.LayerTableId, OpenMode.ForWrite) as LayerTable).IncludingHidden;
                if (lyrTable == null) { return; }
                ObjectId layerId = lyrTable[ent.Layer];
                LayerTableRecord? curLyr = trans.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                // All four layer states are saved before they are cleared, so the last transaction
                // can put them back exactly.
                bool hiddenFlag = curLyr.IsHidden;
                bool offFlag = curLyr.IsOff;
                bool lockedFlag = curLyr.IsLocked;
                bool frozenFlag = curLyr.IsFrozen;
                bool curLayerFlag = dbase.Clayer == layerId;
                curLyr.IsHidden = false;
                curLyr.IsOff = false;
                curLyr.IsLocked = false;
                // The current layer's frozen state is never changed, here or when restoring.
                if (!curLayerFlag)
                {
                    curLyr.IsFrozen = false;
                }
                bool modelFlag = false;
                bool paperFlag = false;
                // Outside plain model space, the active viewport can also hide the entity: its
                // layer may be frozen in that viewport, or the viewport's own layer may be locked.
                // Both are undone here and recorded in modelFlag and paperFlag.
                if (viewInfo.ViewType != ViewType.Modelspace)
                {
                    Viewport? vPort = trans.GetObject(Cad.Editor.CurrentViewportObjectId, OpenMode.ForRead) as Viewport;
                    LayerTableRecord? tLayer = trans.GetObject(lyrTable[vPort.Layer], OpenMode.ForWrite) as LayerTableRecord;
                    paperFlag = tLayer.IsLocked;
                    if (paperFlag)
                    {
                        tLayer.IsLocked = false;
                    }
                    vPort.UpgradeOpen();
                    modelFlag = vPort.IsLayerFrozenInViewport(layerId);
                    if (modelFlag)
                    {
                        ObjectId[] layerIds = [layerId];
                        // ThawLayersInViewport takes an enumerator, so the single layer id is
                        // wrapped in an array.
                        vPort.ThawLayersInViewport(layerIds.GetEnumerator());
                        vPort.DowngradeOpen();
                    }
                }
                // Committing now makes the layer changes take effect before the view moves.
                trans.Commit();

                using (Transaction transScale = Cad.StartTransaction)
                {
                    Point3d curCenter = GetEntCenter(ent);
                    double newScale;
                    // The zoom centres the view on the entity's extents midpoint and multiplies
                    // the current height by the computed factor.
                    if (GetNewViewData(ent, out newScale))
                    {
                        resetSuccess = ResetView(viewInfo, new Point2d(curCenter.X, curCenter.Y), newScale, true);
                        transScale.Commit();
                    }
                    else
                    {
                        transScale.Commit(); return;
                    }
                    ent.Highlight();
                    // With arbitrary input allowed, any click or typed entry ends the wait; the
                    // result is ignored and only pauses while the entity is highlighted.
                    PromptPointOptions promptPt = new PromptPointOptions("\n" + RxEntryPoint<ExpressToolsLocalSetting>.L("Click to continue"));
                    promptPt.AllowArbitraryInput = true;
                    Cad.Editor.GetPoint(promptPt);
                    ent.Unhighlight();

                    using (Transaction transOrgView = Cad.StartTransaction)
                    {
                        // The saved view is put back only if the zoom succeeded, because ResetView
                        // records the original centre and height during that zoom.
                        if (resetSuccess)
                        {
                            RestoreView(viewInfo);
                        }
                        transOrgView.Commit();
                    }
                    // The layer states are restored first. The viewport part sits inside a try, so
                    // a failure there still lets the layer restore be committed.
                    using (Transaction transLyr = Cad.StartTransaction)
                    {
                        LayerTableRecord? transCurLyr = transLyr.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                        transCurLyr.IsHidden = hiddenFlag;
                        transCurLyr.IsOff = offFlag;
                        transCurLyr.IsLocked = lockedFlag;
                        if (!curLayerFlag)
                        {
                            transCurLyr.IsFrozen = frozenFlag;
                        }
                        try
                        {
                            if (viewInfo.ViewType != ViewType.Modelspace)
                            {
                                Viewport? vPort = transLyr.GetObject(Cad.Editor.CurrentViewportObjectId, OpenMode.ForWrite) as Viewport;
                                LayerTableRecord? tLayer = transLyr.GetObject(lyrTable[vPort.Layer], OpenMode.ForWrite) as LayerTableRecord;
                                if (modelFlag)
                                {
                                    ObjectId[] layerIds = [layerId];
                                    vPort.FreezeLayersInViewport(layerIds.GetEnumerator());
                                }
                                if (paperFlag)
                                {
                                    tLayer.IsLocked = true;
                                }
                            }
                        }
                        catch (Exception) { }
			            // Model space is re-entered only when ShowEntity itself left an active
			            // viewport earlier.
			            if (origCvTileStatus) { Cad.Editor.SwitchToModelSpace(); }
                        transLyr.Commit();
                    }
                }
            }
        }

        private static void RestoreView(ViewInfo viewInfo)
        {
            try
            {
                // cvport is set first so the reset acts on the saved viewport. Passing the saved
                // height with isParamScale false makes ResetView scale the current height back to
                // it.
                Application.SetSystemVariable("cvport", viewInfo.CVport);
                ResetView(viewInfo, viewInfo.PtCenter, (double)viewInfo.Height, false);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// param is either a direct factor (isParamScale true) or a target height from which the
        /// factor is derived. Height starts null, so the first call on a ViewInfo records the
        /// view's centre and height and later calls leave them alone. Any exception returns false.
        /// </summary>
        private static bool ResetView(ViewInfo viewInfo, Point2d newCenter, double param, bool isParamScale = true)
        {
            try
            {
                if (viewInfo.ViewType == ViewType.Paperspace)
                {
                    Viewport? vPort = Cad.Editor.CurrentViewportObjectId.GetObject(OpenMode.ForWrite) as Viewport;
                    if (viewInfo.Height == null)
                    {
                        viewInfo.PtCenter = vPort.ViewCenter;
                        viewInfo.Height = vPort.ViewHeight;
                    }
                    vPort.ViewCenter = newCenter;
                    // Example: with a target height of 40 and a current height of 10, the factor
                    // is 4, so the height returns to 40.
                    double height_scale = isParamScale ? param : param / vPort.ViewHeight;
                    vPort.ViewHeight = vPort.ViewHeight * height_scale;
                }
                else //ModelVPort or Modelspace
                {
                    ViewTableRecord v = Cad.Editor.GetCurrentView();
                    if (viewInfo.Height == null)
                    {
                        if (viewInfo.ViewType == ViewType.Modelspace)
                        {
                            // In Modelspace the view is moved by its target while its centre stays
                            // at the origin, so the saved centre is the target unless the target
                            // sits at the origin.
                            if (v.Target.IsEqualTo(Point3d.Origin)) { viewInfo.PtCenter = v.CenterPoint; }
                            else { viewInfo.PtCenter = new Point2d(v.Target.X, v.Target.Y); }
                        }
                        else
                        {
                            // In a model viewport the view is moved by its centre point. A centre
                            // at the origin with a nonzero target is converted by saving the
                            // target and zeroing it.
                            if (!v.CenterPoint.IsEqualTo(Point2d.Origin)) { viewInfo.PtCenter = v.CenterPoint; }
                            else if (!v.Target.IsEqualTo(Point3d.Origin))
                            {
                                viewInfo.PtCenter = new Point2d(v.Target.X, v.Target.Y);
                                v.Target = Point3d.Origin;
                            }
                            else { viewInfo.PtCenter = v.CenterPoint; }
                        }
                        viewInfo.Height = v.Height;
                    }
                    if (viewInfo.ViewType == ViewType.Modelspace)
                    {
                        v.CenterPoint = Point2d.Origin;
                        v.Target = new Point3d(newCenter.X, newCenter.Y, 0.0);
                    }
                    else
                    {
                        v.CenterPoint = newCenter;
                    }
                    double height_scale = isParamScale ? param : param / v.Height;
                    v.Height *= height_scale;
                    // Width is scaled by the same factor as height, so the aspect ratio is kept.
                    v.Width *= height_scale;
                    Cad.Editor.SetCurrentView(v);
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares the entity's planar diagonal with the shorter side of the current view. It
        /// fails only when no extents points are produced.
        /// </summary>
        private static bool GetNewViewData(Entity ent, out double scale)
        {
            scale = 1;
            Point3d[] extentPts = GetExtentPts(ent);
            if (extentPts == null) { return false; }
            // Points 0 and 2 are opposite corners, (minX, maxY) and (maxX, minY), so this is the
            // full diagonal of the entity's XY bounding box.
            Vector3d diagonal = extentPts[0].GetVectorTo(extentPts[2]);
            double diaLength = diagonal.Length;
            ViewTableRecord? scrView = Cad.Editor.GetCurrentView();
            double shortSide = scrView.Height < scrView.Width ? scrView.Height : scrView.Width;
            scale = GetAppliedScale(shortSide, diaLength);
            return true;
        }

        /// <summary>
        /// Returns 1 (size unchanged) when the view side is nearly zero, or when the diagonal
        /// already lies between one eighth of the side and the whole side. Otherwise it returns the
        /// factor that makes the short side idealScale times the diagonal. Example: with side 10
        /// and diagonal 0.5, the factor is 0.15, so height 10 becomes 1.5; diagonal 5 gives 1.
        /// </summary>
        private static double GetAppliedScale(double shortSide, double diaLength, double idealScale = 3)
        {
            if (shortSide < 0.000001) { return 1; }
            if (diaLength < shortSide && diaLength > ((shortSide * 1) / 8)) { return 1; }
            return (diaLength * idealScale) / shortSide;
        }

        /// <summary>
        /// Returns the midpoint of the entity's geometric extents.
        /// </summary>
        private static Point3d GetEntCenter(Entity ent)
        {
            Extents3d ext = ent.GeometricExtents;
            return ext.MinPoint + (ext.MinPoint.GetVectorTo(ext.MaxPoint) / 2);
        }

        /// <summary>
        /// Returns the corners of the XY extents with Z set to 0, in the order (minX, maxY), (minX,
        /// minY), (maxX, minY), (maxX, maxY).
        /// </summary>
        private static Point3d[] GetExtentPts(Entity ent)
        {
            if (ent == null) { return null; }
            Extents3d ext = ent.GeometricExtents;
            Point3d maxPt0 = new Point3d(ext.MaxPoint.X, ext.MaxPoint.Y, 0);
            Point3d minPt0 = new Point3d(ext.MinPoint.X, ext.MinPoint.Y, 0);
            Point3d minPt1 = new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, 0);
            Point3d maxPt1 = new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, 0);
            return new Point3d[] { minPt1, minPt0, maxPt1, maxPt0 };
        }

        /// <summary>
        /// Prompts the user to pick entities that carry PE_URL data and passes their ids to the
        /// given routine inside one transaction, committed after it returns. A cancelled or failed
        /// selection returns false without calling the routine.
        /// </summary>
        public static bool PublicFunction(Action<Transaction, ObjectId[]> ChOrRep)
        {
            SelectionFilter filWithXData = new SelectionFilter([new TypedValue((int)DxfCode.ExtendedDataRegAppName, "PE_URL")]);
            PromptSelectionResult selResult = Cad.Editor.GetSelection(filWithXData);
            if (selResult.Status != PromptStatus.OK)
            {
                return false;
            }
            SelectionSet selSet = selResult.Value;
            using (Transaction trans = Cad.StartTransaction)
            {
                ChOrRep(trans, selSet.GetObjectIds());
                trans.Commit();
            }
            return true;
        }

        /// <summary>
        /// Runs the given function on each listed entity and stores the returned URL in the item.
        /// Each entity's layer is unlocked only during its own edit. A missing layer table stops
        /// without committing, and any exception discards every edit; the items take their new
        /// URLs only once the edits are committed.
        /// </summary>
        public static void PublicFunction(List<URLLstItem> itemList, Func<Entity, string, string> ChOrRepFunc)
        {
            try
            {
                Database dbase = Cad.Database;
                string?[] newURLNames = new string?[itemList.Count];
                using (Transaction trans = Cad.StartTransaction)
                {
                    for (var i = 0; i < itemList.Count; i++)
                    {
                        Entity? ent = trans.GetObject(itemList[i].Id, OpenMode.ForRead) as Entity;
                        // IncludingHidden lets the name lookup find hidden layers as well.
                        LayerTable? lyrTable = (trans.GetObject(dbase.LayerTableId, OpenMode.ForWrite) as LayerTable).IncludingHidden;
                        if (lyrTable == null) { return; }
                        ObjectId layerId = lyrTable[ent.Layer];
                        LayerTableRecord? curLyr = trans.GetObject(layerId, OpenMode.ForWrite) as LayerTableRecord;
                        bool lockedFlag = curLyr.IsLocked;
                        curLyr.IsLocked = false;
                        // The entity was opened for read, so it is upgraded before the callback
                        // writes its extended data; the layer lock is restored right after.
                        ent.UpgradeOpen();
                        newURLNames[i] = ChOrRepFunc(ent, itemList[i].URLName);
                        if (lockedFlag) { curLyr.IsLocked = true; }
                        ent.DowngradeOpen();
                        curLyr.DowngradeOpen();
                    }
                    trans.Commit();
                }
                for (var i = 0; i < itemList.Count; i++)
                    itemList[i].URLName = newURLNames[i];
            }
            catch (Exception) { }
        }

        public static string ChangeURL(Entity ent, string newURL)
        {
            ApplyNewURL(ent, newURL);
            return newURL;
        }

        /// <summary>
        /// Opens each picked entity for write and shows an edit dialog for it, one at a time, all
        /// within the caller's transaction.
        /// </summary>
        public static void ChangeURL(Transaction trans, ObjectId[] ids)
        {
            foreach (ObjectId id in ids)
            {
                EditURLsDialog editURLsDlg = new(trans.GetObject(id, OpenMode.ForWrite) as Entity);
                editURLsDlg.ShowDialog();
            }
        }

        public static void ReplaceURL(Transaction trans, ObjectId[] ids)
        {
            var inPutNStr = new List<string>();
            RepURLsDialog repURLsDlg = new(inPutNStr);
            repURLsDlg.ShowDialog();
            // The dialog fills this list. Anything other than exactly a search string and a
            // replacement changes nothing.
            if (inPutNStr.Count != 2) { return; }
            int replacedCount = 0;
            string curStr = inPutNStr[0];
            string newStr = inPutNStr[1];
            foreach (ObjectId id in ids)
            {
                Entity? ent = trans.GetObject(id, OpenMode.ForWrite) as Entity;
                string oldURL = GetURL(ent);
                string newURL = ReplaceURL(ent, oldURL, curStr, newStr);
                // Only entities whose URL text actually changed are counted. For example, the
                // message reads 2 of 5 when three of the URLs held no match.
                if (oldURL != newURL) { replacedCount++; }
            }
            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("Replaced values in {0} of {1} URLs"), [replacedCount, ids.Length]);
        }

        public static string ReplaceURL(Entity ent, string oldURL, string oldStr, string newStr)
        {
            // Replace swaps every case-sensitive occurrence of the search string.
            string newURL = oldURL.Replace(oldStr, newStr);
            ApplyNewURL(ent, newURL);
            return newURL;
        }

        public static void ApplyNewURL(Entity ent, string newURL)
        {
            // An empty URL replaces the entity's pe_url data with only the application name, which
            // clears every value stored under it.
            if (string.IsNullOrEmpty(newURL))
            {
                ent.XData = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, "pe_url"));
                return;
            }
            TypedValue[]? xData = ent.GetXDataForApplication("pe_url").AsArray();
            if (xData == null) { return; }
            List<TypedValue> xDataTypVal = new();
            for (int i = 0; i < xData.Length; i++)
            {
                TypedValue xDTyVl;
                if (xData[i].TypeCode == (int)DxfCode.ExtendedDataAsciiString)
                {
                    // When a string entry already equals the new URL, the method returns without
                    // writing.
                    if (xData[i].Value.ToString().CompareTo(newURL) == 0) { return; }
                    xDTyVl = new TypedValue((int)DxfCode.ExtendedDataAsciiString, newURL);
                }
                else { xDTyVl = xData[i]; }
                xDataTypVal.Add(xDTyVl);
            }
            // The rebuilt list keeps every other entry in place and puts newURL in each string
            // slot. Assigning XData replaces only the pe_url group.
            ent.XData = new ResultBuffer(xDataTypVal.ToArray());
        }
    }
}
