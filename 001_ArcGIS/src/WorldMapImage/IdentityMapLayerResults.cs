/*
 * Json.NET model of a map service identify reply. Each result names the layer that was hit, that
 * layer's display field and the value of that field. The full attributes are left as an untyped
 * object, so Json.NET keeps them as a JObject.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ArcGIS.WorldMapImage
{
    public class IdentityMapLayerResults
    {
        [JsonProperty("results")]
        public List<IdentifyDetails> Results { get; set; }

        public class IdentifyDetails
        {
            [JsonProperty("layerId")]
            public int LayerId { get; set; }

            [JsonProperty("layerName")]
            public string LayerName { get; set; }

            [JsonProperty("displayFieldName")]
            public string DisplayFieldName { get; set; }

            [JsonProperty("value")]
            public string Value { get; set; }

            [JsonProperty("attributes")]
            public object Attributes { get; set; }
        }
    }
}
