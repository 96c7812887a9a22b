/*
 * Parameters of a feature-layer query request, mostly kept as strings as they are sent, such as
 * object IDs, output fields, where clause, input geometry, spatial references and token.
 * eGeometryType gives the esriGeometry type names, each with a short Description text.
 */
using System.ComponentModel;

namespace ArcGIS.WebFeature
{
    public class QueryFeatureLayerEntity
    {
        /// <summary>
        /// Enum member names are the REST geometryType values, so ToString() gives, for example,
        /// esriGeometryPolygon. The Description attribute holds the short form, Polygon.
        /// </summary>
        public enum eGeometryType
        {
            [Description("Envelope")]
            esriGeometryEnvelope = 0,
            [Description("Polygon")]
            esriGeometryPolygon = 1,
            [Description("Polyline")]
            esriGeometryPolyline = 2,
            [Description("Multipoint")]
            esriGeometryMultipoint = 3,
            [Description("Point")]
            esriGeometryPoint = 4,
        }

        /// <summary>
        /// Object IDs held in a single string; in the REST query form they are comma-separated, for
        /// example 1,2,3.
        /// </summary>
        public string ObjectIds { get; set; }

        //查询要返回的字段的String类型列表。字段的名称区分大小写。如果为 "*"，则查询操作将返回所有可编辑属性。
        public string OutFields { get; set; }

        /// <summary>
        /// 指定名为pjson的响应输出格式类型（人类可读JSON格式），名为json的响应输出格式类型（计算机可读JSON格式）
        /// </summary>
        public string F { get; set; }

        /// <summary>
        /// 如果为 true，则请求的要素几何图形及其相应属性将包含在查询结果中。如果为 false，则几何图形及其相应属性将从查询结果中排除。
        /// </summary>
        public bool ReturnGeometry { get; set; }

        /// <summary>
        ///如果为 true，则结果中请求的几何图形及其属性将在空间参考系统outSR上包含Z值。
        ///如果为 false，则几何图形及其相应属性将在不带Z值的条件下返回，即使服务支持Z时也是如此。
        /// </summary>
        public bool ReturnZ { get; set; }

        /// <summary>
        ///如果为 true，则返回真弧；如果为 false，则将以近似形状的形式返回真弧 （
        /// </summary>
        public bool ReturnTrueCurves { get; set; }

        /// <summary>
        ///  inGeometry参数中的几何图形的空间参考系统（wkid）(WGS84_Pseudo_Mercator：3857），如果inSR为空，则服务地图的空间参考系统将被假定为输入几何图形的空间参考系统。
        /// </summary>
        public string InSR { get; set; }

        /// <summary>
        /// 输出几何图形要应用的空间参考系统（wkid）(3857）
        /// </summary>
        public string OutSR { get; set; }

        /// <summary>
        /// SQL-style filter on attribute values, in the form SubLayerInfo.FeatureQuery holds, for
        /// example TYPE='1'.
        /// </summary>
        public string Where { get; set; }

        /// <summary>
        /// 指定传入的几何图形的类型。必须是下表中的一个值。  esriGeometryPoint、esriGeometryMultipoint、esriGeometryPolyline、esriGeometryPolygon、esriGeometryEnvelope 
        /// </summary>
        public string GeometryType { get; set; }

        /// <summary>
        /// 传入的几何图形可以作为一个 JSON 几何图形传递，也可以通过一组逗号分隔坐标的方式传递。几何图形可以是以下任何 JSON 格式中的一种：点、多点、折线或多边形。
        /// <see cref="http://desktop.arcgis.com/zh-cn/arcmap/10.3/implement/map-float/geometry-object.htm"/>
        /// </summary>
        public string Geometry { get; set; }

        /// <summary>
        /// Access token sent with the query.
        /// </summary>
        public string Token { get; set; }
    }
}
