/*
 * Shows an ArcGIS map service image over a CAD viewport as a transient image.
 * TileMap.DrawTransientImageAsync takes the viewport's extent, or the current view's extent, and
 * requests a transparent PNG32 of that extent. It then downloads the file named by the reply's
 * href and passes it to a TransientImageArea, which is created on the first draw and reused after
 * that. IsDrawing makes a call that arrives during a draw return at once. CurrentBounding skips
 * calls whose extent and transparency have not changed. EraseTransient removes the image and drops
 * the area, so the next draw starts again as a first draw.
 */
using CADFramework;
using CADFramework.Common;
using Gssoft.Gscad.Geometry;
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Media;
using Gssoft.Gscad.EditorInput;
using System.Windows.Interop;
using ArcGIS.Common;
using ArcGIS.CoordinateSystem;
using Gssoft.Gscad.ApplicationServices;
using static ArcGIS.Common.NetHelper;
using System.Net.Http;
using System.Net.Http.Headers;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.GraphicsInterface;
using ArcGIS.TransientHelper;
using Newtonsoft.Json.Linq;
using Gssoft.Gscad.Colors;

namespace ArcGIS.WorldMapImage

{
    /// <summary>
    /// Holds a name, a preview image and two URIs for one map choice.
    /// </summary>
    public class MapImageSample
    {
        public string Name { get; set; }

        public ImageSource ImgSrc { get; set; }

        public string MapUri { get; set; }

        public string AboutMapUrl { get; set; }
    }

    public class TileMap
    {
        public int ViewportNumber { get; set; }              //视口号

        public string MapUri { get; set; }                   //MapServer Url

        public string MapGUID { get; set; }                  //当前图片在CAD实体上的 GUID

        /// <summary>
        /// Invalid until a draw succeeds, because it is set only after the image is updated. A
        /// failed or aborted draw therefore does not block a retry.
        /// </summary>
        public BoundingBox CurrentBounding { get; set; }     //进行瓦片拼接的四个角点坐标 （左小 右大）

        public string CurrentImagePath { get; private set; }  //当前图片的路径

        /// <summary>
        /// Compared with the szDocFullPath argument; when they differ, the downloaded image is not
        /// shown.
        /// </summary>
        public string Owner { get; set; }                   //所属文档，用于判断

        /// <summary>
        /// Checked after the download; when it is set, the displayed image is left as it is.
        /// </summary>
        public bool Abort { get; set; }

        /// <summary>
        /// Valid range is 0 to 100; the conversion caps alpha at 255 for 0, 128 for 50 and 1 for
        /// 100. Values outside the range are treated as 50.
        /// </summary>
        public int MapTransparency { get; set; }//CAD背景透明度 0~100


        public TileMap()
        {
            m_TransientImage = null;
        }

        private TransientHelper.TransientImageArea m_TransientImage;
        /// <summary>
        /// Set on entry and cleared in finally, so a call made while a draw awaits the network
        /// returns without sending a second request.
        /// </summary>
        private bool IsDrawing;
        public TransientHelper.TransientImageArea TransientImage
        {
            get { return m_TransientImage; }
        }


        /// <summary>
        /// bIsTransparencyChanged forces a redraw even when the extent is the same.
        /// </summary>
        public async Task DrawTransientImageAsync(bool bIsTransparencyChanged,string szDocFullPath)
        {
            if (IsDrawing)
                return;

            IsDrawing = true;
            bool IsUpdateImage = true;
            string szUri = "";
            try
            {
                // A new GUID file name is used on every call, so downloads never overwrite an
                // image that is being displayed. It becomes CurrentImagePath once it is drawn.
                string szImagePath = System.IO.Path.Combine(ArcGISCommand.ImageDirectoryTempPath, Guid.NewGuid().ToString() + ".png");

                #region 参数设置 


                ImageProperty property = new ImageProperty();
                property.MapDomain = MapUri;

                //BBox
                if (!(CadHelper.GetBoundingByViewportNumber(ViewportNumber, out BoundingBox bBox) || CadHelper.GetCurrentViewBounding(out bBox)))
                    return;

                //视口范围没变,且CAD背景透明度未变
                if (!CurrentBounding.IsInvalid&&CurrentBounding.IsEquals(bBox) && !bIsTransparencyChanged)
                    return;

                // InvariantCulture keeps '.' as the decimal separator, so a culture that uses
                // commas cannot break the comma-separated box, for example 100.5,200,300.25,400.
                property.BBox = string.Format(CultureInfo.InvariantCulture, "{0},{1},{2},{3}", bBox.XMin, bBox.YMin, bBox.XMax, bBox.YMax);

                //BBoxSR
                if (ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                {
                    // The document's stored coordinate system, when one exists, sets the spatial
                    // reference of the box.
                    property.BBoxSR = CoordinateHelper.GetJsonCoordinate(ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem, true);
                }
                if (string.IsNullOrEmpty(property.BBoxSR))
                {
                    // Falls back to WKID 3857 (WGS84 Pseudo-Mercator) when the document has no
                    // entry or the entry gives empty JSON.
                    property.BBoxSR = CoordinateHelper.GetJsonCoordinate(ArcGISCommand.ProjectedCoordinate.Find(coord => coord.WKID == 3857), false);
                }

                //Size
                int[] pixelSize = CadHelper.GetImgPropFromBounding(bBox);
                // Width and height in pixels for the request, derived from the extent.
                property.Size = string.Format(CultureInfo.InvariantCulture, $"{pixelSize[0]},{pixelSize[1]}");

                //ImageSR
                property.ImageSR = property.BBoxSR;

                //Format
                property.Format = ImageProperty.ImageType.PNG32.ToString();

                //Transparent
                property.Transparent = true;

                #endregion

                HttpRequestParameters parameters = new HttpRequestParameters(null, HttpRequestMethod.GET);
                parameters.Uri = NetHelper.RequestDict[RequestType.kRequestMapImage](
                    new string[]{
                        property.MapDomain,
                        property.BBox,
                        property.BBoxSR,
                        property.Size,
                        property.ImageSR,
                        property.Format,
                        property.Transparent.ToString(),
                        });

                // A missing, non-OK or empty reply ends the call and leaves CurrentBounding
                // unchanged, so the next call tries again.
                HttpResponseResult response = await NetHelper.WebRequestInvokeAsync(parameters);

                if (response == null || response.StatusCode != HttpStatusCode.OK || string.IsNullOrEmpty(response.Body))
                    return;

                // The reply is JSON whose href points to the generated image; a body that is not
                // JSON throws, and the catch below absorbs it.
                szUri = (string)JObject.Parse(response.Body)["href"];
                if (string.IsNullOrEmpty(szUri))
                {
                    IsUpdateImage = false;
                    return;
                }
                // Saves to the new GUID path; if the download fails, the shown image and
                // CurrentBounding stay as they were.
                if (!await NetHelper.DownloadFileAsync(szUri, szImagePath))
                    return;
                //不符合下载条件时不更新CAD图片
                if (!IsUpdateImage || Owner != szDocFullPath)
                    return;

                if (Abort)
                    return;

                bool bIsFirstUpdate = false;
                // The area is created only on the first successful draw, and bIsFirstUpdate tells
                // UpdateImage that no earlier image exists.
                if (m_TransientImage == null)
                {
                    m_TransientImage = new TransientImageArea();
                    bIsFirstUpdate = true;
                }
                CurrentImagePath = szImagePath;
                m_TransientImage.UpdateImage(MapGUID, CurrentImagePath, ViewportNumber, ImageHelper.CadTransparencyToImageTransparency(MapTransparency), bBox, bIsFirstUpdate);
                CADFramework.Cad.Editor.UpdateScreen();
                // Set last, so if UpdateImage throws, the old extent remains and the next call
                // redraws.
                CurrentBounding = bBox;
            }
            catch (Exception)
            {

            }
            finally
            {
                // Runs on every path, including early returns and caught exceptions, so later
                // draws are never left blocked.
                IsDrawing = false;
            }

        }

        /// <summary>
        /// Returns true when nothing is drawn or when the erase works. Returns false if EraseImage
        /// throws, and in that case m_TransientImage is kept.
        /// </summary>
        public bool EraseTransient()
        {
            if (m_TransientImage == null)
                return true;
            try
            {
                m_TransientImage.EraseImage(MapGUID);
                m_TransientImage = null;
                CADFramework.Cad.Editor.UpdateScreen();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

    }
}
