/*
 * Json.NET models for saved map-layer settings and for geocoder replies. JsonMapLayerSettings
 * wraps a list of JsonMapImageDetail under LayerSettings. Each detail records one map service's
 * source, type, transparency, visibility and tree of JsonSubLayers. Its per-viewport TileMap set
 * is excluded from the JSON. LocationServices reads a candidates list, where each entry gives an
 * address, a point, a score, attributes and an extent.
 */
using System;
using System.Collections.Generic;
using CADFramework;
using CADFramework.Common;
using Newtonsoft.Json;
using ArcGIS.CoordinateSystem;
using Gssoft.Gscad.Runtime;
using Gssoft.Gscad.DatabaseServices;
using static ArcGIS.Common.CadHelper;

namespace ArcGIS.WorldMapImage
{
    /// <summary>
    /// 序列化，
    /// </summary>
    public class JsonMapLayerSettings
    {
        [JsonProperty("LayerSettings")]
        public List<JsonMapImageDetail> MapDetails { get; set; }

        /// <summary>
        /// Creates the list so a new settings object serializes as an empty array. With Json.NET's
        /// default handling, items read from JSON are added to this existing list.
        /// </summary>
        public JsonMapLayerSettings()
        {
            MapDetails = new List<JsonMapImageDetail>();
        }
    }

    public class JsonMapImageDetail
    {
        [JsonProperty("MapIndex")]
        public int MapIndex { get; set; }

        [JsonProperty("Dynamic")]
        public bool Dynamic { get; set; }

        [JsonProperty("LayerId")]
        public int LayerId { get; set; }

        [JsonProperty("LayerType")]
        public JsonLayerType LayerType { get; set; }

        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("PortalItemId")]
        public string PortalItemId { get; set; }

        [JsonProperty("PortalUri")]
        public string PortalUri { get; set; }

        [JsonProperty("AboutMapUri")]
        public string AboutMapUri { get; set; }

        [JsonProperty("SourceUri")]
        public string SourceUri { get; set; }
        [JsonProperty("SubLayers")]
        public List<JsonSubLayers> SubLayers { get; set; }
        [JsonProperty("Transparency")]
        public int Transparency { get; set; }

        [JsonProperty("Version")]
        public int Version { get; set; }

        [JsonProperty("Visible")]
        public bool Visible { get; set; }

        /// <summary>
        /// Keyed by viewport number, the same value as TileMap.ViewportNumber. JsonIgnore keeps it
        /// out of saved settings, and the constructor does not create it, so it is null after
        /// construction or loading until it is assigned.
        /// </summary>
        [JsonIgnore]
        public Dictionary<int, TileMap> TileMapDic { get; set; }

        [JsonProperty("FullExtent")]
        public BoundingBox FullExtent { get; set; }

        [JsonProperty("IsSupportIdentify")]
        public bool IsSupportIdentify { get; set; }

        /// <summary>
        /// SubLayers is created so that a detail without sublayers serializes as an empty array and
        /// not as null.
        /// </summary>
        public JsonMapImageDetail()
        {
            SubLayers = new List<JsonSubLayers>();
        }

    }

    public class JsonLayerType
    {
        [JsonProperty("DisplayName")]
        public string DisplayName { get; set; }

        [JsonProperty("Value")]
        public int Value { get; set; }

    }

    /// <summary>
    /// Recursive, because a sublayer can hold its own sublayers to mirror group layers; ServiceId
    /// is the layer's ID within the service.
    /// </summary>
    public class JsonSubLayers
    {
        [JsonProperty("Name")]
        public string Name { get; set; }

        [JsonProperty("ServiceId")]
        public int ServiceId { get; set; }

        [JsonProperty("SubLayers")]
        public List<JsonSubLayers> SubLayers { get; set; }

        [JsonProperty("Visible")]
        public bool Visible { get; set; }
        /// <summary>
        /// Each node starts with an empty child list, so a walk over the tree can recurse without
        /// checking for null.
        /// </summary>
        public JsonSubLayers()
        {
            SubLayers = new List<JsonSubLayers>();
        }
    }

    #region Location Services
    //定位服务
    public class LocationServices
    {
        /// <summary>
        /// Bound to the geocoder's lowercase candidates array.
        /// </summary>
        [JsonProperty("candidates")]
        public List<LocationInfo> ResultsList { get; set; }
    }

    public class LocationInfo
    {
        [JsonProperty("Address")]
        public string Address { get; set; }
        [JsonProperty("Location")]
        public Location Location { get; set; }
        /// <summary>
        /// Match quality reported by the geocoder; ArcGIS geocoding scores run from 0 to 100.
        /// </summary>
        [JsonProperty("Score")]
        public double Score { get; set; }
        [JsonProperty("Attributes")]
        public Attributes Attributes { get; set; }
        [JsonProperty("Extent")]
        public BoundingBox Extent { get; set; }

    }

    public class Location
    {
        [JsonProperty("X")]
        public double X { get; set; }
        [JsonProperty("Y")]
        public double Y { get; set; }
    }

    public class Attributes
    {
        /// <summary>
        /// Property names repeat the geocoder's attribute keys as they stand.
        /// </summary>
        [JsonProperty("Match_addr")]
        public string Match_addr { get; set; }
        [JsonProperty("Addr_type")]
        public string Addr_type { get; set; }
        [JsonProperty("StAddr")]
        public string StAddr { get; set; }
        [JsonProperty("City")]
        public string City { get; set; }

    }
    #endregion
}
