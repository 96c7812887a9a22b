/*
 * Json.NET model of a feature-layer query reply. It holds the field definitions, which may carry a
 * coded-value domain, and the features, each with untyped attributes and a geometry given as
 * nested coordinate lists.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArcGIS.WebFeature
{
    public class FeatureLayerEntity
    {
        public class FieldsClass //所有字段
        {
            public enum EsriFieldType
            {
                esriFieldTypeOID = 0,
                esriFieldTypeInteger = 1,
                esriFieldTypeString = 2,
                esriFieldTypeDouble = 3,
            }
            public string Name { get; set; }
            public string Type { get; set; } // "esriFieldTypeOID", "esriFieldTypeInteger", "esriFieldTypeString"等
            public string Alias { get; set; }
            public string SqlType { get; set; }
            public DomainClass Domain { get; set; }
            public string DefaultValue { get; set; }

            public class DomainClass
            {
                public string Type { get; set; }
                public string Name { get; set; }
                public List<CodedValuesClass> CodedValues { get; set; }
                public class CodedValuesClass
                {
                    public string Name { get; set; }
                    public string Code { get; set; }
                }
            }
        }
        public List<FieldsClass> Fields { get; set; }

        public class FeaturesClass
        {
            /// <summary>
            /// Declared as object, so Json.NET leaves the attributes as a JObject and not as typed
            /// members.
            /// </summary>
            public object Attributes { get; set; }

            public GeometryClass Geometry { get; set; }

            public class GeometryClass
            {
                [JsonProperty("Paths")]
                public List<List<List<double>>> Paths { get; set; } //线：几何要素所有点的集合

                [JsonProperty("Rings")]
                public List<List<List<double>>> Rings { get; set; } //面：几何要素所有点的集合

                /// <summary>
                /// Paths takes precedence and Rings is used when Paths is null; the result is null
                /// when both are. Each innermost list is one point, so FinalResults[0][1][0] is the
                /// first coordinate of the second point of the first path or ring.
                /// </summary>
                public List<List<List<double>>> FinalResults => Paths ?? Rings;
            }
        }
        public List<FeaturesClass> Features { get; set; } // 服务中每个要素所有属性
    }
}
