using CADFramework.Common;

namespace ArcGIS.CoordinateSystem
{
    /// <summary>
    /// One coordinate system of the shipped list (CoordinateSystems.xml): its WKID, name, kind,
    /// valid XY extent and the Esri WKT text that the drawing's ESRI_PRJ entry holds.
    /// </summary>
    public class XmlCoordinateSystem
    {
        public enum CoordinateType
        {
            Projected = 0,
            Geographic,
            Vertical,
        }

        public int WKID { get; set; }

        public string CoordinateSystemName { get; set; }

        public CoordinateType Type { get; set; }

        public BoundingBox XYExtent { get; set; }

        public string Information { get; set; }
    }
}
