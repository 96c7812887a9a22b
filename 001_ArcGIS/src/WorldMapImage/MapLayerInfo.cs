/*
 * Json.NET model of a map service description: its layer list, its full extent read into
 * BoundingBox, and its capabilities as text. Each layer detail gives its ID, name, parent and
 * child layer IDs, default visibility, scale range, type and geometry type.
 */
using CADFramework.Common;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ArcGIS.WorldMapImage
{
    public class MapLayerInfo
    {
        [JsonProperty("Layers")]
        public List<MapLayerDetail> MapLayerList { get; set; }

        [JsonProperty("FullExtent")]
        public BoundingBox FullExtent { get; set; }

        /// <summary>
        /// One string; ArcGIS services list capability names separated by commas, for example
        /// Map,Query,Data.
        /// </summary>
        [JsonProperty("Capabilities")]
        public string Capabilities { get; set; }

        public class MapLayerDetail
        {
            [JsonProperty("ID")]
            public int ID { get; set; }
            [JsonProperty("Name")]
            public string Name { get; set; }
            [JsonProperty("ParentLayerId")]
            public int ParentLayerId { get; set; }
            [JsonProperty("DefaultVisibility")]
            public bool DefaultVisibility { get; set; }
            /// <summary>
            /// IDs of child layers; a plain layer has none.
            /// </summary>
            [JsonProperty("SubLayerIds")]
            public string[] SubLayerIds { get; set; }
            /// <summary>
            /// Scale limits are real numbers, as services give them fractional.
            /// </summary>
            [JsonProperty("MinScale")]
            public double MinScale { get; set; }
            [JsonProperty("MaxScale")]
            public double MaxScale { get; set; }
            [JsonProperty("Type")]
            public string Type { get; set; }
            [JsonProperty("GeometryType")]
            public string GeometryType { get; set; }
        }
    }
}
