/*
 * WPF code behind a place search panel. It sends the search text to the ArcGIS World geocoding
 * service, lists the candidates, and on a double-click draws a location marker and zooms to it.
 * The search, clear-marker and double-click handlers first need an ArcGISInformation entry in
 * ArcGISCommand.ArcGISInfoDic for the current document path, and do nothing without one. Markers
 * are kept in that entry's LocationMarkersList so the clear-marker button can erase them later.
 * Results are requested in the document's coordinate system WKID, or 3857 when none is set, so
 * candidate locations come back in that spatial reference.
 */
using System.Globalization;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ArcGIS.Common;
using static ArcGIS.Common.NetHelper;
using ArcGIS.TransientHelper;
using ArcGIS.WorldMapImage;
using CADFramework;
using CADFramework.Common;
using Newtonsoft.Json;

namespace ArcGIS.UserControls
{
    /// <summary>
    /// LocationServiceControl.xaml
    /// </summary>

    public partial class LocationServiceControl : UserControl
    {
        /// <summary>
        /// The search handler adds query parameters directly after this value.
        /// </summary>
        private readonly string m_LocationRequestUrl = OnlineUrl("https://geocode.arcgis.com/arcgis/rest/services/World/GeocodeServer/findAddressCandidates?");
        public LocationServiceControl()
        {
            InitializeComponent();
        }

        private void Btn_clear_Click(object sender, RoutedEventArgs e)
        {
            txt_searchContent.Text = "";
        }
        
        // 地理搜索
        private void Btn_search_Click(object sender, RoutedEventArgs e)
        {
            if (!ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return;
            }

            // Empty search text clears the list and shows a count of 0 without sending a request.
            if (string.IsNullOrEmpty(txt_searchContent.Text))
            {
                lst_results.ItemsSource = null;
                lbl_resultFounded.Content = "0";
                return;
            }

            // outSR is sent as a JSON object with latestWkid set to the WKID, which is then
            // URL-encoded. For example, WKID 4326 becomes {"latestWkid":4326} before encoding.
            var cs = ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem == null ? "3857" : ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].CoordinateSystem.WKID.ToString();
            cs = $"{{\"latestWkid\":{cs}}}";
            cs = System.Web.HttpUtility.UrlEncode(cs);
            // Asks for up to 50 candidates with the address type, matched address, street address
            // and city fields. The invariant culture keeps the formatting the same on every
            // locale.
            var strRequestUrl = string.Format(CultureInfo.InvariantCulture, "{0}SingleLine={1}&maxLocations=50&outFields=Addr_type%2CMatch_addr%2CStAddr%2CCity&outSR={2}&f=json", m_LocationRequestUrl, System.Web.HttpUtility.UrlEncode(txt_searchContent.Text), cs);
            var httpParas = new HttpRequestParameters(null, HttpRequestMethod.GET);
            // If System.Uri rejects the URL, the search ends silently and the previous results
            // stay shown.
            try
            {
                httpParas.Uri = new System.Uri(strRequestUrl);
            }
            catch (System.Exception)
            {
                return;
            }

            HttpResponseResult result;
            WebRequestInvoke(httpParas, out result);
            // Any status other than 200 OK clears the list and the count.
            if (result.StatusCode != HttpStatusCode.OK)
            {
                lst_results.ItemsSource = null;
                lbl_resultFounded.Content = "0";
                return;
            }

            var locationServices = JsonConvert.DeserializeObject<LocationServices>(result.Body);
            lst_results.ItemsSource = locationServices.ResultsList;
            lbl_resultFounded.Content = locationServices.ResultsList.Count;
        }

        // 清除定位标记
        private void Btn_clearMarker_Click(object sender, RoutedEventArgs e)
        {
            if (!ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath) || ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].LocationMarkersList == null)
            {
                return;
            }

            // Each marker is erased from the display before the list is emptied, so no drawn
            // marker is left without an entry that can reach it.
            ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].LocationMarkersList.ForEach(marker =>
            {
                marker?.EraseLocationMarker();
            });

            ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].LocationMarkersList.Clear();
        }

        // 搜索结果双击
        private void Label_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (lst_results.SelectedItem == null || !ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return;
            }

            if (!(lst_results.SelectedItem is LocationInfo locationInfo))
            {
                return;
            }

            // The marker gets a new upper-case GUID and is stored in the document's list so
            // Btn_clearMarker_Click can erase it, then it is drawn.
            var locationMarker = new TransientLocationMarker(locationInfo.Address, locationInfo.Location.X, locationInfo.Location.Y)
            {
                MarkerGUID = System.Guid.NewGuid().ToString().ToUpper()
            };
            ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].LocationMarkersList.Add(locationMarker);
            locationMarker.DrawLocationMarker();
            // Zooms to a 600-unit square centered on the candidate. For example, location (1000,
            // 2000) gives X from 700 to 1300 and Y from 1700 to 2300, and ZoomToView then adds 10
            // percent and matches the view ratio.
            CadHelper.ZoomToView(new BoundingBox(locationInfo.Location.X - 300, locationInfo.Location.Y - 300, locationInfo.Location.X + 300, locationInfo.Location.Y + 300));
        }
    }
}
