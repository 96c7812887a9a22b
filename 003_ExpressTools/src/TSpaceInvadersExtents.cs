using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace ExpressTools
{
    public partial class TSpaceInvaders
    {
        /// <summary>
        /// Appends the four-corner outline of a text object (TEXT, MTEXT, ATTDEF, RTEXT), or one
        /// outline per attribute of an INSERT; corners 0 and 2 are opposite. Invisible attributes
        /// count only with bIncludeInvisible. Returns true when an outline was added.
        /// </summary>
        private static bool GetTextExtentsPointCollection(DBObject obj, Transaction trans, ref List<Point3dCollection> lstOutlines, bool bIncludeInvisible)
        {
            int nCount = lstOutlines.Count;
            if (obj is BlockReference blkRef)
            {
                foreach (ObjectId attId in blkRef.AttributeCollection)
                {
                    AttributeReference attRef = (AttributeReference)trans.GetObject(attId, OpenMode.ForRead);
                    if (bIncludeInvisible || !attRef.Invisible)
                    {
                        lstOutlines.Add(Outline(attRef.GeometricExtents));
                    }
                }
            }
            else if (obj is DBText || obj is MText || obj.GetRXClass().DxfName == "RTEXT")
            {
                lstOutlines.Add(Outline(((Entity)obj).GeometricExtents));
            }
            return lstOutlines.Count > nCount;
        }

        private static Point3dCollection Outline(Extents3d ext)
        {
            return new Point3dCollection(new[]
            {
                ext.MinPoint,
                new Point3d(ext.MaxPoint.X, ext.MinPoint.Y, ext.MinPoint.Z),
                ext.MaxPoint,
                new Point3d(ext.MinPoint.X, ext.MaxPoint.Y, ext.MaxPoint.Z)
            });
        }
    }
}
