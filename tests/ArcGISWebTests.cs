/*
 * Runs the GIS commands and raw web requests against LocalServer, whose URL the session is given,
 * and checks both the drawing state and how answers deserialize into the plug-in's model types.
 * Requests are built from RequestDict templates keyed by request type. Get sends them through
 * WebRequestInvoke and returns the body. Map drawing finishes in the background, so those tests
 * wait on the TransientImages table. The token test reads and then deletes the settings file that
 * a refresh writes.
 */
using System.Reflection;
using ArcGIS;
using ArcGIS.Common;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;
using CADFramework;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RxManaged;
using static ArcGIS.Common.NetHelper;

namespace Tests;

/// <summary>
/// The web jobs against the ArcGIS server replacement. AddWebFeatureLayer, IdentifyMapLayer and the
/// geocoder search name window types and cannot be compiled here: their requests go through the
/// plug-in's templates and their answers into its model types, which is what their tests run.
/// </summary>
public class ArcGISWebTests
{
    static string Get(Uri uri)
    {
        // Only the URI is set on the request parameters, and only the body of the result is handed
        // back.
        WebRequestInvoke(new HttpRequestParameters(null) { Uri = uri }, out HttpResponseResult result);
        return result.Body;
    }

    [Fact]
    public void AddMapLayerGivesTheDrawing3857AndDrawsTheExportedImageOfEachViewport()
    {
        using LocalServer server = new LocalServer();
        using ArcGISSession session = new ArcGISSession("<Drawing />", server.Url);
        // Initialize stops before the timer that view changes arm (a DispatcherTimer cannot be made here).
        DocReactor reactor = (DocReactor)typeof(ArcGISCommand).GetField("m_docReactor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        typeof(DocReactor).GetField("OnViewChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(reactor, null);
        // AddMapLayer stores its maps and the drawing's coordinate system in this record.
        ArcGISInformation info = ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath];
        // A TileMap draws once its export answer and image download are awaited: wait for its transient.
        TransientImage Drawn(JsonMapImageDetail map, string szOldPath = null)
        {
            // Each map here has exactly one tile map, so Single throws if the export produced none
            // or several.
            TileMap tile = map.TileMapDic.Values.Single();
            // Polls for up to 10 seconds until the tile's transient exists and, when an earlier
            // path is given, points at a different file, which tells a redraw apart from the first
            // drawing.
            Assert.True(SpinWait.SpinUntil(() => RxUtils.TransientImages.TryGetValue(tile.MapGUID, out TransientImage image) && image.ImagePath != szOldPath, 10000));
            return RxUtils.TransientImages[tile.MapGUID];
        }

        // The service URL is built on the local server's base URL, so the export request and the
        // image download both go to it.
        string szOutput = Drawing.Run(() => ArcGISCommand.AddMapLayer(server.Url + "/arcgis/rest/services/SampleTown/MapServer"));
        TransientImage image = Drawn(info.WorldMapLayers.Single());

        // Leading line breaks of the command output are trimmed before the comparison.
        Assert.Equal("Add SampleTown map successed!\n", szOutput.TrimStart('\n'));
        // The drawing had no coordinate system, so it takes 3857 from the added map.
        Assert.Equal(3857, info.CoordinateSystem.WKID);
        // The project area spans the coordinate system's full x extent.
        Assert.Equal(info.CoordinateSystem.XYExtent.XMax, info.ProjectArea.Bounding.XMax);
        Assert.Equal(["Parcels", "Roads"], info.WorldMapLayers[0].SubLayers.Select(layer => layer.Name));
        CadHelper.GetCurrentViewBounding(out CADFramework.Common.BoundingBox view);
        // The image is inserted at the view's lower-left corner, spans the view's width and
        // carries viewport number 2.
        Assert.Equal((view.XMin, view.YMin, view.Width, 2), (image.InsertLowerLeft.X, image.InsertLowerLeft.Y, image.Width, image.ViewportNumber));
        // Downloaded images are written to the temporary image folder and must exist on disk.
        Assert.Equal(ArcGISCommand.ImageDirectoryTempPath, Path.GetDirectoryName(image.ImagePath));
        Assert.True(File.Exists(image.ImagePath));

        // A second map is drawn, then the first is redrawn over it.
        Drawing.Run(() => ArcGISCommand.AddMapLayer(OnlineUrl("https://services.arcgisonline.com/ArcGIS/rest/services/World_Street_Map/MapServer")));
        // Adding a second map draws it and then redraws the first, whose transient must now point
        // at a new image file.
        Drawn(info.WorldMapLayers[1]);
        Drawn(info.WorldMapLayers[0], image.ImagePath);
        // Maps keep the order in which they were added.
        Assert.Equal(["SampleTown", "World_Street_Map"], info.WorldMapLayers.Select(map => map.Name));
    }

    [Fact]
    public void ConnectionTestDownloadsTheThreeWorldMapsAndReportsEachTestAlsoWhenTheServerIsDown()
    {
        using LocalServer server = new LocalServer();
        using ArcGISSession session = new ArcGISSession("<Drawing />", server.Url);

        // The first run has the server up; disposing the server before the second run makes every
        // request fail.
        string szOutput = Drawing.Run(() => ArcGISCommand.Entry_ConnectionTest());
        server.Dispose();
        string szDownOutput = Drawing.Run(() => ArcGISCommand.Entry_ConnectionTest());

        // Here L() gives its key, so the report shows its lines without the times and status.
        Assert.Equal(3, Directory.GetFiles(ArcGISCommand.ImageDirectoryTempPath, "*.png").Length);
        // Both reports, with the server up and down, list three tests each and never print the
        // failure message.
        foreach (string szReport in new[] { szOutput, szDownOutput })
        {
            Assert.Equal(3, szReport.Split("Test Status:").Length - 1);
            Assert.Contains("Average Response Time:\nAverage Download Time:\n", szReport);
            Assert.DoesNotContain("Test failed!", szReport);
        }
    }

    [Fact]
    public void TokenServiceAsksForATokenAndRefreshTokenRenewsTheStoredAccessToken()
    {
        using LocalServer server = new LocalServer();
        using ArcGISSession session = new ArcGISSession("<Drawing />", server.Url);
        // The test edits the session's live setting object, so the refreshed token lands where the
        // commands read it.
        ArcGISLocalSetting setting = RxEntryPoint<ArcGISLocalSetting>.localSetting;
        string szSecure = server.Url + "/arcgis/rest/services/SampleTownSecure/FeatureServer";
        // The token pair as the sign-in stores it; its access token has gone stale.
        setting.AuthorizeInfo = JsonConvert.DeserializeObject<AuthorizeSuccessed>(Get(RequestDict[RequestType.kRequestToken](ArcGISCommand.ClientId, "code", "verifier")));
        // Only the access token is replaced, so the refresh token from the sign-in answer stays
        // for RefreshToken to use.
        setting.AuthorizeInfo.AccessToken = "STALE";

        // Without a token the secure service answers error 499, and with the stale token it
        // answers 498.
        Assert.Equal(499, JsonConvert.DeserializeObject<AuthorizeError>(Get(RequestDict[RequestType.kRequestWebFeature](szSecure))).ErrorDetails.Code);
        Assert.Equal(498, JsonConvert.DeserializeObject<AuthorizeError>(Get(RequestDict[RequestType.kRequestWebFeatureWithToken](szSecure, "STALE"))).ErrorDetails.Code);
        // A refresh replaces the stored access token and saves the settings file, which is read
        // and then deleted so no later test starts with it.
        Assert.True(ArcGISCommand.RefreshToken());
        string szSaved = File.ReadAllText(setting.SettingFile);
        File.Delete(setting.SettingFile);

        Assert.Contains(setting.AuthorizeInfo.AccessToken, szSaved);
        // The renewed token opens the secure feature service, which lists two layers.
        FeatureLayerLayerInfo service = JsonConvert.DeserializeObject<FeatureLayerLayerInfo>(Get(RequestDict[RequestType.kRequestWebFeatureWithToken](szSecure, setting.AuthorizeInfo.AccessToken)));
        Assert.Equal(2, service.LayerList.Count);

        // A refresh token the server does not know makes RefreshToken return false and print the
        // server's message.
        setting.AuthorizeInfo.RefreshToken = "UNKNOWN";
        Assert.Equal("\nInvalid refresh_token", Drawing.Run(() => Assert.False(ArcGISCommand.RefreshToken())));
    }

    [Fact]
    public void FeatureServiceAnswersReadIntoTheModelTypesOfAddWebFeatureLayer()
    {
        using LocalServer server = new LocalServer();
        using ArcGISSession session = new ArcGISSession("<Drawing />", server.Url);
        string szService = server.Url + "/arcgis/rest/services/SampleTown/FeatureServer";

        // The service description comes first, then each layer's drawing info by id: 0 for parcels
        // and 1 for roads.
        FeatureLayerLayerInfo service = JsonConvert.DeserializeObject<FeatureLayerLayerInfo>(Get(RequestDict[RequestType.kRequestWebFeature](szService)));
        FeatureLayerDrawingInfo parcels = JsonConvert.DeserializeObject<FeatureLayerDrawingInfo>(Get(RequestDict[RequestType.kQueryLayerById](szService, "0")));
        FeatureLayerDrawingInfo roads = JsonConvert.DeserializeObject<FeatureLayerDrawingInfo>(Get(RequestDict[RequestType.kQueryLayerById](szService, "1")));
        // The form body as AddWebFeatureLayer builds it from a QueryFeatureLayerEntity, around the parcels left of x 1000230.
        HttpRequestParameters query = new HttpRequestParameters(null, HttpRequestMethod.POST) { Uri = new Uri(szService + "/0/query"), Accept = "json", ContentType = "application/x-www-form-urlencoded" };
        // The form asks for all fields as JSON, geometry with z and true curves, input and output
        // in 3857, every row, and an envelope filter from 999000,5999000 to 1000230,6001000.
        query.Body = "&outfields=*&f=json&returngeometry=True&returnz=True&returntruecurves=True&insr={\"wkid\":3857}&outsr={\"wkid\":3857}&where=1%3d1&geometrytype=esriGeometryEnvelope&geometry=999000,5999000,1000230,6001000";
        WebRequestInvoke(query, out HttpResponseResult result);
        // The answer deserializes straight into FeatureLayerEntity, the type AddWebFeatureLayer
        // reads query answers into.
        FeatureLayerEntity features = JsonConvert.DeserializeObject<FeatureLayerEntity>(result.Body);

        // One tuple compares the layer count, the latest wkid of the spatial reference and the
        // left edge of the full extent.
        Assert.Equal((2, 3857, 999980d), (service.LayerList.Count, service.SpatialReference.LatestWkid, service.FeatureFullExtent.XMin));
        // Layer scales are fractional, as services give them.
        Assert.Equal(144447.638572, service.LayerList[1].MinScale);
        // Parcels are polygons drawn by unique values of the ZONE field.
        Assert.Equal(("esriGeometryPolygon", "uniqueValue", "ZONE"), (parcels.GeometryType, parcels.DrawingInfo.Renderer.Type, parcels.DrawingInfo.Renderer.Field1));
        // A symbol colour comes as four integer channels; this one belongs to the Commercial zone.
        Assert.Equal([255, 127, 127, 255], parcels.DrawingInfo.Renderer.UniqueValueInfosList.Single(info => info.Value == "Commercial").Symbol.Color);
        Assert.Equal(("simple", 170), (roads.DrawingInfo.Renderer.Type, roads.DrawingInfo.Renderer.SimpleSymbol.Color[1]));
        Assert.Equal("esriFieldTypeOID", features.Fields[0].Type);
        // Attributes stay a JObject and are read by field name; the envelope keeps four parcels,
        // in the server's order.
        Assert.Equal(["Elm Court", "Oak Terrace", "Market Hall", "Station Plaza"], features.Features.Select(f => (string)((JObject)f.Attributes)["NAME"]));
        // FinalResults holds the geometry's parts as point lists, and the first feature's first
        // part has five points.
        Assert.Equal(5, features.Features[0].Geometry.FinalResults[0].Count);
    }

    [Fact]
    public void IdentifyAndGeocoderAnswersReadIntoTheStructuresTheirWindowsAreHanded()
    {
        using LocalServer server = new LocalServer();
        using ArcGISSession session = new ArcGISSession("<Drawing />", server.Url);

        // The arguments IdentifyMapLayer passes: a picked box, 10 pixels, the view, its pixel size and dpi.
        IdentityMapLayerResults identified = JsonConvert.DeserializeObject<IdentityMapLayerResults>(Get(RequestDict[RequestType.kRequestMapIdentify](server.Url + "/arcgis/rest/services/SampleTown/MapServer",
            "esriGeometryEnvelope", "1000000,6000000,1000050,6000050", "10", "999000,5999000,1001000,6001000", "1000,1000,96", "false", "all", "{\"wkid\":3857}", "json")));
        // The search of LocationServiceControl for "Main Street" in a drawing without a coordinate system.
        LocationServices found = JsonConvert.DeserializeObject<LocationServices>(Get(new Uri(OnlineUrl("https://geocode.arcgis.com/arcgis/rest/services/World/GeocodeServer/findAddressCandidates?")
            + "SingleLine=Main+Street&maxLocations=50&outFields=Addr_type%2CMatch_addr%2CStAddr%2CCity&outSR=%7b%22latestWkid%22%3a3857%7d&f=json")));

        // Each result pairs its layer name with its value; the picked box hits one parcel and one
        // road.
        Assert.Equal(["Parcels:Elm Court", "Roads:River Walk"], identified.Results.Select(result => result.LayerName + ":" + result.Value));
        Assert.Equal("Residential", ((JObject)identified.Results[0].Attributes)["Zone"].Value<string>());
        // The geocoder answer gives three candidates, read through their street-address attribute.
        Assert.Equal(["10 Main Street", "12 Main Street", "20 Main Street"], found.ResultsList.Select(info => info.Attributes.StAddr));
        // The first candidate's location comes back in the 3857 coordinates that outSR asked for.
        Assert.Equal((1000050d, 6000110d, "Sample Town"), (found.ResultsList[0].Location.X, found.ResultsList[0].Location.Y, found.ResultsList[0].Attributes.City));
    }
}
