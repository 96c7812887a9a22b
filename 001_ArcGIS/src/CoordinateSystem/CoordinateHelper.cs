using ArcGIS.Common;
using Newtonsoft.Json;
using static ArcGIS.CoordinateSystem.XmlCoordinateSystem;

namespace ArcGIS.CoordinateSystem
{
    public static class CoordinateHelper
    {
        /// <summary>
        /// 程序集内嵌的坐标系列表
        /// </summary>
        private const string CoordinateResourceName = "ArcGIS.CoordinateSystem.CoordinateSystems.xml";

        /// <summary>
        /// Reads the shipped list and splits it by kind. A list that cannot be read gives empty
        /// lists, never null.
        /// </summary>
        public static void InitCoordinateResources(out List<XmlCoordinateSystem> lstProjected, out List<XmlCoordinateSystem> lstGeographic, out List<XmlCoordinateSystem> lstVertical, out List<XmlCoordinateSystem> lstAll)
        {
            lstAll = XmlHelper.Xml2Object<List<XmlCoordinateSystem>>(CommonHelper.OpenResourceStream(CoordinateResourceName)) ?? new List<XmlCoordinateSystem>();
            lstProjected = lstAll.Where(crdn => crdn.Type == CoordinateType.Projected).ToList();
            lstGeographic = lstAll.Where(crdn => crdn.Type == CoordinateType.Geographic).ToList();
            lstVertical = lstAll.Where(crdn => crdn.Type == CoordinateType.Vertical).ToList();
        }

        /// <summary>
        /// The spatial reference for the REST parameters (bboxSR, imageSR, SR, inSR, outSR): the
        /// JSON object {"wkid":3857} with bJson, else the bare WKID; "" for no coordinate system.
        /// </summary>
        public static string GetJsonCoordinate(XmlCoordinateSystem crdnSystem, bool bJson)
        {
            if (crdnSystem == null)
                return "";
            return bJson ? JsonConvert.SerializeObject(new { wkid = crdnSystem.WKID }) : crdnSystem.WKID.ToString();
        }
    }
}
