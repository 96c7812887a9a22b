using System.ComponentModel;
using System.Reflection;
using ArcGIS.WorldMapImage;
using CADFramework;
using CADFramework.Common;
using Gssoft.Gscad.EditorInput;

namespace ArcGIS.Common
{
    public static class Ext
    {
        /// <summary>
        /// 当前活动视口号（CVPORT）
        /// </summary>
        public static int CurrentViewportNumber(Editor editor)
        {
            return Convert.ToInt32(Cad.SysVar["CVPORT"]);
        }

        /// <summary>
        /// The [Description] text of the value, or its name when it has none.
        /// </summary>
        public static string GetDescription(this Enum value)
        {
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }

        /// <summary>
        /// Moves the value of oldKey to newKey; nothing happens when oldKey is absent.
        /// </summary>
        public static void RenameKey<K, V>(this Dictionary<K, V> dic, K oldKey, K newKey)
        {
            if (dic.Remove(oldKey, out V value))
                dic[newKey] = value;
        }

        /// <summary>
        /// A new map layer of the service: shown, following the view, with one tile map for each
        /// viewport. The name is the service's folder in the address (.../World_Imagery/MapServer).
        /// </summary>
        public static JsonMapImageDetail ToJsonMapImageDetail(this MapLayerInfo mapLayerInfo, string szMapUri, string szAboutMapUrl, string szDocFullPath)
        {
            string[] arrUriParts = szMapUri.TrimEnd('/').Split('/');
            JsonMapImageDetail mapDetail = new JsonMapImageDetail
            {
                SourceUri = szMapUri,
                AboutMapUri = szAboutMapUrl,
                Name = arrUriParts.Length > 1 ? arrUriParts[arrUriParts.Length - 2] : szMapUri,
                FullExtent = mapLayerInfo.FullExtent,
                IsSupportIdentify = mapLayerInfo.Capabilities.Contains("Query,Data"),
                Visible = true,
                Dynamic = true,
                Transparency = 0,
                SubLayers = SubLayersOf(mapLayerInfo.MapLayerList ?? new List<MapLayerInfo.MapLayerDetail>(), -1),
                TileMapDic = new Dictionary<int, TileMap>()
            };
            foreach (int vpNum in CadHelper.GetAllViewportNumber())
            {
                mapDetail.TileMapDic.Add(vpNum, new TileMap
                {
                    ViewportNumber = vpNum,
                    Owner = szDocFullPath,
                    CurrentBounding = new BoundingBox(),
                    MapUri = mapDetail.SourceUri,
                    MapGUID = Guid.NewGuid().ToString().ToUpper(),
                    MapTransparency = mapDetail.Transparency
                });
            }
            return mapDetail;
        }

        /// <summary>
        /// The layers whose parent is iParentId (-1 for the top), each with its own sub-layers.
        /// </summary>
        private static List<JsonSubLayers> SubLayersOf(List<MapLayerInfo.MapLayerDetail> lstLayers, int iParentId)
        {
            return lstLayers.Where(layer => layer.ParentLayerId == iParentId).Select(layer => new JsonSubLayers
            {
                Name = layer.Name,
                ServiceId = layer.ID,
                Visible = layer.DefaultVisibility,
                SubLayers = SubLayersOf(lstLayers, layer.ID)
            }).ToList();
        }
    }
}
