/*
 * Json.NET models for feature service metadata. FeatureLayerLayerInfo reads a service's layer
 * list, spatial reference and full extent. FeatureLayerDrawingInfo reads one layer's geometry
 * type, extent, renderer and Z/M flags. FeatureLayerIds pairs a list of object IDs with the name
 * of the field that holds them. SpatialReference is shared by the extent classes and the service
 * info.
 */
using CADFramework.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ArcGIS.WebFeature
{
    /// <summary>
    /// Json.NET matches property names case-insensitively by default, so JSON members named wkid
    /// and latestWkid bind to these two properties.
    /// </summary>
    public class SpatialReference
    {
        public int WKID { get; set; }
        public int LatestWkid { get; set; }
    }

    public class FeatureLayerLayerInfo
    {
        public class Layer
        {
            public int Id { get; set; }                         //图层ID
            public string Name { get; set; }                    //图层名称
            public int ParentLayerId { get; set; }              //父图层ID
            public bool DefaultVisibility { get; set; }         //图层可见性
            public string SubLayerIds { get; set; }             //子图层ID
            public double MinScale { get; set; }                //最小比例尺
            public double MaxScale { get; set; }                //最大比例尺
            public string Type { get; set; }                    //图层类型："Feature Layer" or "Group Layer Type"
            public string GeometryType { get; set; }            //几何类型，用于创建LayerType
        }

        /// <summary>
        /// Holds group layers alongside feature layers; Type tells them apart.
        /// </summary>
        [JsonProperty("Layers")]
        public List<Layer> LayerList { get; set; } //特征类型图层列表，包括群组图层

        [JsonProperty("SpatialReference")]
        public SpatialReference SpatialReference { get; set; }

        public class FullExtent
        {
            public double XMin { get; set; }
            public double YMin { get; set; }
            public double XMax { get; set; }
            public double YMax { get; set; }
            public SpatialReference SpatialReference { get; set; }
        }
        /// <summary>
        /// The JSON FullExtent object is read into CADFramework's BoundingBox and not into the
        /// nested FullExtent class. Its members must therefore match the names that BoundingBox
        /// uses.
        /// </summary>
        [JsonProperty("FullExtent")]
        public BoundingBox FeatureFullExtent { get; set; }

    }

    public class FeatureLayerDrawingInfo
    {
        public class ExtentClass
        {
            public double XMin { get; set; }
            public double YMin { get; set; }
            public double XMax { get; set; }
            public double YMax { get; set; }
            public SpatialReference SpatialReference { get; set; }
        }

        [JsonProperty("GeometryType")]
        public string GeometryType { get; set; }    //esriGeometryPoint, esriGeometryMultipoint,esriGeometryPolyline, or esriGeometryPolygon
        [JsonProperty("Extent")]
        public ExtentClass Extent { get; set; }
        [JsonProperty("DrawingInfo")]
        public DrawingInfoClass DrawingInfo { get; set; }


        public class DrawingInfoClass//制图信息
        {
            public Renderer Renderer { get; set; }
        }

        /// <summary>
        /// Which members are filled depends on Type. A simple renderer carries one symbol in
        /// SimpleSymbol, read from JSON Symbol. A uniqueValue renderer names its attribute in
        /// Field1 and gives one UniqueValueInfos entry per value, each with its own Symbol.
        /// </summary>
        public class Renderer
        {
            public enum RenderLayerType
            {
                simple,
                uniqueValue
            }
            //渲染图层类型,"simple"
            public string Type { get; set; }

            //渲染图层类型，"uniqueValue"
            public string Field1 { get; set; }
            [JsonProperty("UniqueValueInfos")]
            public List<UniqueValueInfos> UniqueValueInfosList { get; set; }

            //渲染图层类型
            [JsonProperty("Symbol")]
            public Symbol SimpleSymbol { get; set; }

        }

        public class UniqueValueInfos
        {
            public string Value { get; set; }
            public Symbol Symbol { get; set; }
            public string Label { get; set; }
        }

        public class Symbol
        {
            /// <summary>
            /// In ArcGIS renderer JSON a color is a list of RGBA components from 0 to 255; for
            /// example [255,0,0,255] is opaque red.
            /// </summary>
            public List<int> Color { get; set; }

            public Outline Outline { get; set; }
            //Line
            public double Width { get; set; }


            public string Type { get; set; }
            public string Style { get; set; }
        }

        public  class Outline
        {
            public List<int> Color { get; set; }
        }

        /// <summary>
        /// Declared as object, so the types JSON is kept in whatever shape it has, without a fixed
        /// schema.
        /// </summary>
        [JsonProperty("Types")]
        public object Types { get; set; }

        /// <summary>
        /// Given lowercase JSON names explicitly. hasM marks measure values and hasZ marks
        /// elevation values.
        /// </summary>
        [JsonProperty("hasM")]
        public bool HasM { get; set; }

        [JsonProperty("hasZ")]
        public bool HasZ { get; set; }
    }
    public class FeatureLayerIds
    {
        public string ObjectIdFieldName { get; set; }
        public List<int> ObjectIds { get; set; }
    }
}
