/*
 * Static helpers that work on the active CAD document. They read the named objects dictionary,
 * turn the current view or a numbered viewport into a world-space BoundingBox, map world points to
 * screen pixels, insert a raster image into model space and zoom the view to a box. The methods
 * that build a box return false and leave an empty BoundingBox when the view or viewport can't be
 * found. GetImgPropFromBounding and ConvertPointToScreen both project through the current
 * viewport, so their results depend on the view at the time of the call; CommonHelper.CutPicture
 * uses the two together to crop a screenshot. InsertRasterImage depends on CreateRasterImageDef to
 * register the image definition in the same transaction before the image entity points to it.
 */
using System;
using CADFramework;
using CADFramework.Common;
using Gssoft.Gscad.ApplicationServices.Core;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace ArcGIS.Common
{
    public static class CadHelper
    {
        /// <summary>
        /// Looks up szName in the named objects dictionary inside the caller's transaction. If the
        /// dictionary can't be read or lacks the key, objId stays ObjectId.Null and the method
        /// returns false.
        /// </summary>
        public static bool GetDictionaryContentByName(Transaction trans, string szName, out ObjectId objId)
        {
            objId = ObjectId.Null;
            if (!(trans.GetObject(Cad.Database.NamedObjectsDictionaryId, OpenMode.ForRead) is DBDictionary dict) || !dict.Contains(szName))
            {
                return false;
            }

            objId = dict.GetAt(szName);
            return true;
        }

        /// <summary>
        /// Builds the box from the view's center and size. For example, center (100, 50) with width
        /// 40 and height 20 gives X from 80 to 120 and Y from 40 to 60.
        /// </summary>
        public static bool GetCurrentViewBounding(out BoundingBox bBox)
        {
            bBox = new BoundingBox();
            var view = Cad.Editor.GetCurrentView();
            if (view == null)
            {
                return false;
            }

            double dHalfWidth = view.Width / 2;
            double dHalfHeight = view.Height / 2;
            bBox = new BoundingBox()
            {
                XMin = view.CenterPoint.X - dHalfWidth,
                YMin = view.CenterPoint.Y - dHalfHeight,
                XMax = view.CenterPoint.X + dHalfWidth,
                YMax = view.CenterPoint.Y + dHalfHeight
            };

            return true;
        }

        /// <summary>
        /// Uses the same center and half-size arithmetic as GetCurrentViewBounding, but on the
        /// viewport table record for the given number. An unknown number, or a record of another
        /// type, returns false.
        /// </summary>
        public static bool GetBoundingByViewportNumber(int iVpNum, out BoundingBox bBox)
        {
            bBox = new BoundingBox();
            using (var trans = Cad.StartTransaction)
            {
                var id = Cad.Editor.ViewportIdFromNumber(iVpNum);
                if (id.IsNull)
                {
                    return false;
                }

                if (!(trans.GetObject(id, OpenMode.ForRead) is ViewportTableRecord vpRecord))
                {
                    return false;
                }

                double dHalfWidth = vpRecord.Width / 2;
                double dHalfHeight = vpRecord.Height / 2;
                bBox = new BoundingBox()
                {
                    XMin = vpRecord.CenterPoint.X - dHalfWidth,
                    YMin = vpRecord.CenterPoint.Y - dHalfHeight,
                    XMax = vpRecord.CenterPoint.X + dHalfWidth,
                    YMax = vpRecord.CenterPoint.Y + dHalfHeight
                };

                return true;
            }
        }

        /// <summary>
        /// Projects the box's lower-left and upper-right corners to screen pixels in the current
        /// viewport and returns [width, height] as rounded absolute differences. For example,
        /// corners at pixels (10, 300) and (210, 100) give [200, 200].
        /// </summary>
        public static int[] GetImgPropFromBounding(BoundingBox bBox)
        {
            int[] imgProp = new int[2];
            var pt3dLB = new Point3d(bBox.XMin, bBox.YMin, 0.0);
            var pt3dRT = new Point3d(bBox.XMax, bBox.YMax, 0.0);
            var ptManagedLB = Cad.Editor.PointToScreen(pt3dLB, Ext.CurrentViewportNumber(Cad.Editor));
            var ptManagedRT = Cad.Editor.PointToScreen(pt3dRT, Ext.CurrentViewportNumber(Cad.Editor));
            int iWidth = Convert.ToInt32(Math.Abs(ptManagedRT.X - ptManagedLB.X));
            int iHeight = Convert.ToInt32(Math.Abs(ptManagedRT.Y - ptManagedLB.Y));
            imgProp[0] = iWidth;
            imgProp[1] = iHeight;
            return imgProp;
        }

        /// <summary>
        /// Converts a world point to pixels in the current viewport, then adds the active document
        /// window's top-left corner from GetWindowRect plus fixed offsets of 10 and 34. For
        /// example, pixel (50, 60) in a window at (100, 200) gives (160, 294).
        /// </summary>
        public static int[] ConvertPointToScreen(double dSrcX, double dSrcY)
        {
            int[] ret = new int[2];

            var pt = new Point3d(dSrcX, dSrcY, 0.0);
            var ptManaged = Cad.Editor.PointToScreen(pt, Ext.CurrentViewportNumber(Cad.Editor));
            CommonHelper.GetWindowRect(Application.DocumentManager.MdiActiveDocument.Window.Handle, out var rect);

            ret[0] = Convert.ToInt32(ptManaged.X + rect.left + 10);
            ret[1] = Convert.ToInt32(ptManaged.Y + rect.top + 34);

            return ret;
        }

        /// <summary>
        /// Locks the document, then in one transaction creates the image definition, appends a
        /// RasterImage to model space and sets its size. If the definition or the entity can't be
        /// created, it returns false and the transaction is not committed.
        /// </summary>
        public static bool InsertRasterImage(string strImgPath, Point3d pt3dImgPos, int iWidth, int iHeight)
        {
            using (var doc = Cad.LockDocument)
            {
                using (var trans = Cad.StartTransaction)
                {
                    var bt = (BlockTable)trans.GetObject(Cad.Database.BlockTableId, OpenMode.ForRead);
                    var ms = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                    var imageDef = CreateRasterImageDef(Cad.Database, trans, strImgPath);
                    if (imageDef == null)
                        return false;

                    var img = new RasterImage();
                    img.ImageDefId = imageDef.ObjectId;

                    // Model space is opened for write only after a definition exists.
                    ms.UpgradeOpen();
                    var imgId = ms.AppendEntity(img);
                    if (imgId.IsNull)
                        return false;
                    trans.AddNewlyCreatedDBObject(img, true);

                    RasterImage.EnableReactors(true);
                    img.AssociateRasterDef(imageDef);
                    // The axis vectors set the size in drawing units, e.g. iWidth 200 and iHeight
                    // 100 give an image 200 units wide and 100 high with its corner at pt3dImgPos.
                    img.Orientation = new CoordinateSystem3d(pt3dImgPos, new Vector3d(iWidth, 0, 0), new Vector3d(0, iHeight, 0));

                    trans.Commit();
                }
            }

            return true;
        }

        /// <summary>
        /// Gets the database's image dictionary, creating it if it is absent, then loads the file
        /// into a new RasterImageDef and stores it under a name from SuggestName. It returns null
        /// when the dictionary is missing or when SetAt fails, and it also returns null after
        /// disposing the definition when anything throws.
        /// </summary>
        static RasterImageDef CreateRasterImageDef(Database dbTarget, Transaction trans, string strImgPath)
        {
            var dictId = RasterImageDef.GetImageDictionary(dbTarget);
            if (dictId.IsNull)
            {
                dictId = RasterImageDef.CreateImageDictionary(dbTarget);
            }

            // Checked again because CreateImageDictionary can also give a null id.
            if (dictId.IsNull)
            {
                return null;
            }

            if (!(trans.GetObject(dictId, OpenMode.ForRead) is DBDictionary dict))
            {
                return null;
            }

            var imageDef = new RasterImageDef();
            try
            {
                imageDef.SourceFileName = strImgPath;
                imageDef.Load();
                string strName = RasterImageDef.SuggestName(dict, strImgPath);

                dict.UpgradeOpen();
                if (dict.SetAt(strName, imageDef).IsNull)
                {
                    return null;
                }

                trans.AddNewlyCreatedDBObject(imageDef, true);

                return imageDef;
            }
            catch (Exception)
            {
                imageDef.Dispose();
                return null;
            }
        }


        /// <summary>
        /// 所有活动视口的视口号
        /// </summary>
        public static List<int> GetAllViewportNumber()
        {
            // Keeps the Number of each viewport table record named *Active. A drawing split into
            // tiled viewports has one such record for each viewport.
            List<int> lstVpNum = new List<int>();
            using (var trans = Cad.StartTransaction)
            {
                var vpTable = (ViewportTable)trans.GetObject(Cad.Database.ViewportTableId, OpenMode.ForRead);
                foreach (ObjectId id in vpTable)
                {
                    if (trans.GetObject(id, OpenMode.ForRead) is ViewportTableRecord vpRecord && vpRecord.Name == "*Active")
                        lstVpNum.Add(vpRecord.Number);
                }
            }

            return lstVpNum;
        }

        /// <summary>
        /// Centers the current view on the box and sizes it to the box plus 10 percent, keeping the
        /// view's width-to-height ratio.
        /// </summary>
        public static void ZoomToView(BoundingBox bBox)
        {
            if (bBox == null)
            {
                return;
            }

            var viewTable = Cad.Editor.GetCurrentView();
            double dWHRatio = viewTable.Width / viewTable.Height;
            viewTable.CenterPoint = new Point2d(bBox.Center.X, bBox.Center.Y);

            // Picks which side drives the size. For a 200 by 100 view (ratio 2) and a box 100 wide
            // and 20 high, 20*2*1.1=44 is less than 100, so the view becomes 110 by 55. For a box
            // 40 by 40, 88 is not less than 40, so the view becomes 88 by 44.
            if (bBox.Height * dWHRatio * 1.1 < bBox.Width)
            {
                viewTable.Width = bBox.Width * 1.1;
                viewTable.Height = bBox.Width / dWHRatio * 1.1;
            }
            else
            {
                viewTable.Width = bBox.Height * dWHRatio * 1.1;
                viewTable.Height = bBox.Height * 1.1;
            }

            // The edited record changes nothing on screen until it is passed back here.
            Cad.Editor.SetCurrentView(viewTable);
        }
    }
}
