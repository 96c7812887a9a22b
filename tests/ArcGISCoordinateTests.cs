/*
 * Tests the ArcGIS coordinate commands against the stub host. Each test starts a session on an
 * empty drawing and checks the message a command prints when no coordinate system or area is set.
 * It then opens a second drawing that carries GIS data and checks what the command changes.
 * Drawings come either from WithSystem, which writes an XML drawing whose ESRI_PRJ record holds
 * the WKT of a listed system, or from a sample file in the test output. AssertArea checks both the
 * stored project area and the rectangle handed to RxUtils.
 */
using System.Reflection;
using System.Xml.Linq;
using ArcGIS;
using ArcGIS.Common;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;
using CADFramework.Common;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Newtonsoft.Json;
using RxManaged;

namespace Tests;

public class ArcGISCoordinateTests
{
    /// <summary>A drawing whose ESRI_PRJ holds the system's WKT, with its active viewport and, if given, ESRI_EXTENT.</summary>
    static string WithSystem(int iWkid, string szViewport = "CenterPoint=\"0,0\" Width=\"200\" Height=\"100\"", string szExtent = "")
        => $"<Drawing><ViewportTable><ViewportTableRecord Name=\"*Active\" {szViewport} /></ViewportTable><DBDictionary>"
        + $"<Xrecord Key=\"ESRI_PRJ\"><Value Code=\"1\">{ArcGISCommand.CoordinateList.Find(crdn => crdn.WKID == iWkid).Information}</Value></Xrecord>{szExtent}</DBDictionary></Drawing>";

    /// <summary>
    /// Opens the drawing (XML, or a file under the test output) beside the session's one, as the
    /// host opens a second drawing: its created event runs DetectArcGISDictionary. (Closing the
    /// only drawing first would hide the palette, which is not made here.)
    /// </summary>
    static ArcGISInformation Open(string szDrawing)
    {
        string szPath = Path.Combine(Drawing.NewFolder(), "gis.dwg");
        // A string starting with '<' is taken as the drawing's XML. Anything else is a path
        // relative to the test output folder, copied so that saves never touch the sample file
        // itself.
        if (szDrawing.StartsWith("<"))
            File.WriteAllText(szPath, szDrawing);
        else
            File.Copy(Path.Combine(AppContext.BaseDirectory, szDrawing), szPath);
        Application.DocumentManager.Open(szPath);
        // The information is looked up by the same path string that was just opened.
        return ArcGISCommand.ArcGISInfoDic[szPath];
    }

    [Fact]
    public void ImportSchemaIsUnavailable()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");

        Assert.Contains("This function is unavailable!", Drawing.Run(() => ArcGISCommand.Entry_ImportSchema()));
    }

    [Fact]
    public void CoordinateListNeedsASystemAndShowsItsWktInAMessageBox()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Assert.Contains("No coordinate system assigned!", Drawing.Run(() => ArcGISCommand.Entry_CoordinateList()));

        // With a system the WKT goes to a WPF message box, which needs user32: that is as far as it runs here.
        Open(WithSystem(3857));
        // The stack trace is checked, so the test passes only if the missing-library failure came
        // from inside MessageBox.Show, not from an earlier step.
        Assert.Contains("System.Windows.MessageBox.Show", Assert.Throws<DllNotFoundException>(() => ArcGISCommand.Entry_CoordinateList()).StackTrace);
    }

    [Fact]
    public void RemoveCoordinateIsRefusedWithoutASystemOrWhileFeatureLayersExist()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Assert.Contains("Unable to remove coordinate system!", Drawing.Run(() => ArcGISCommand.Entry_RemoveCoordinate()));

        // The sample file holds feature layers and a 3857 system. The refusal must leave that
        // system in place, as the next assert checks.
        ArcGISInformation featureDrawing = Open("data/FeatureLayer.dwg");
        Assert.Contains("Unable to remove coordinate system!", Drawing.Run(() => ArcGISCommand.Entry_RemoveCoordinate()));
        Assert.Equal(3857, featureDrawing.CoordinateSystem.WKID);

        ArcGISInformation wgs84Drawing = Open(WithSystem(4326));
        // With no feature layers present, removal succeeds and clears the system.
        Assert.Contains("Remove GCS_WGS_1984 coordinate system successed!", Drawing.Run(() => ArcGISCommand.Entry_RemoveCoordinate()));
        Assert.Null(wgs84Drawing.CoordinateSystem);
    }

    [Fact]
    public void SetProjectAreaFromViewTakesTheCurrentViewport()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Assert.Contains("Please set a coordinate system before generate project area.", Drawing.Run(() => ArcGISCommand.Entry_SetProjectAreaFromView()));

        ArcGISInformation info = Open(WithSystem(3857, "CenterPoint=\"100,50\" Width=\"40\" Height=\"20\""));
        Assert.Equal(1, ArcGISCommand.Entry_SetProjectAreaFromView());
        // The viewport center (100,50) with width 40 and height 20 gives corners 100±20 and 50±10,
        // so the area is (80,40)-(120,60).
        AssertArea(info, 80, 40, 120, 60);
    }

    [Fact]
    public void SetProjectAreaFromAreaTakesTwoCornersThroughTheJig()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Assert.Contains("Please set a coordinate system before generate project area.", Drawing.Run(() => ArcGISCommand.Entry_SetProjectAreaFromArea()));

        ArcGISInformation info = Open("data/FeatureLayer.dwg");
        // The first answer goes to the first corner prompt and the second to the jig's
        // opposite-corner prompt. The upper-right corner is typed first, yet the area is asserted
        // as min/max, so the command must order the corners.
        string szOutput = Drawing.Run(() => ArcGISCommand.Entry_SetProjectAreaFromArea(), "1000100,6000150", "1000000,6000050");

        Assert.Contains("Specify opposite corner", szOutput);
        AssertArea(info, 1000000, 6000050, 1000100, 6000150);
    }

    [Fact]
    public void ZoomToProjectAreaKeepsTheViewRatioWithAMargin()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Assert.Contains("No project area assigned.", Drawing.Run(() => ArcGISCommand.Entry_ZoomToProjectArea()));

        // The view-change redraw runs on the timer that Initialize makes after the palette, so it is not made here.
        object reactor = typeof(ArcGISCommand).GetField("m_docReactor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        typeof(DocReactor).GetField("OnViewChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(reactor, null);
        // The extent record gives the project area (0,0)-(1000,100).
        Open(WithSystem(3857, szExtent: "<Xrecord Key=\"ESRI_EXTENT\"><Value Code=\"10\">0,0,0</Value><Value Code=\"10\">1000,100,0</Value></Xrecord>"));
        Assert.Equal(1, ArcGISCommand.Entry_ZoomToProjectArea());

        ViewTableRecord view = CADFramework.Cad.Editor.GetCurrentView();
        // The area is 1000 by 100, centered at (500,50). Its width 1000 plus a 10% margin gives
        // 1100, and the height follows the viewport's 200:100 ratio to 550, which still covers the
        // area's 100.
        Assert.Equal((500d, 50d, 1100d, 550d), (view.CenterPoint.X, view.CenterPoint.Y, Math.Round(view.Width, 6), Math.Round(view.Height, 6)));
    }

    [Fact]
    public void SaveWritesTheGisDataAndOpeningRestoresIt()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        ArcGISInformation info = Open("data/FeatureLayer.dwg");
        string szPath = CADFramework.CadDocument.FullPath;
        // The area set here is (1000000,6000000)-(1000340,6000200), checked again after reopening.
        Drawing.Run(() => ArcGISCommand.Entry_SetProjectAreaFromArea(), "1000000,6000000", "1000340,6000200");
        // The map layer is added straight to the list, so saving must write map layers the drawing
        // did not have when opened.
        info.WorldMapLayers.Add(new JsonMapImageDetail { Name = "SampleTown", SourceUri = "http://127.0.0.1:1/arcgis/rest/services/SampleTown/MapServer", FullExtent = new BoundingBox(0, 0, 10, 10) });
        // The feature layers are captured as JSON before saving, so the reopened ones can be
        // compared field by field, with ids written as handles.
        string szLayers = Records(info.WebFeatureLayers);
        // Reads the saved file and maps each ESRI_ entry of its DBDictionary to its Handle
        // attribute.
        Dictionary<string, string> EsriEntries() => XDocument.Load(szPath).Root.Element("DBDictionary").Elements().Where(e => ((string)e.Attribute("Key")).StartsWith("ESRI_"))
            .ToDictionary(e => (string)e.Attribute("Key"), e => (string)e.Attribute("Handle"));
        Dictionary<string, string> dicBefore = EsriEntries();

        Application.DocumentManager.MdiActiveDocument.Save();
        // The keys are compared in sequence, in the order read from the file, so the order in
        // which saving writes them matters.
        Assert.Equal(["ESRI_DOMAINS", "ESRI_EXTENT", "ESRI_EXTENT_VISIBLE", "ESRI_PRJ", "ESRI_WEBFEATURELAYERS", "ESRI_MAPLAYERS"], EsriEntries().Keys);
        // No entry keeps its earlier handle: saving writes every ESRI_ record anew.
        Assert.DoesNotContain(EsriEntries(), entry => dicBefore[entry.Key] == entry.Value);
        Application.DocumentManager.Close(Application.DocumentManager.MdiActiveDocument);
        Application.DocumentManager.Open(szPath);

        ArcGISInformation reopened = ArcGISCommand.ArcGISInfoDic[szPath];
        // Reopening must build a new information object from the file, not reuse the one held in
        // memory.
        Assert.NotSame(info, reopened);
        Assert.Equal(info.CoordinateSystem, reopened.CoordinateSystem);
        AssertArea(reopened, 1000000, 6000000, 1000340, 6000200);
        // The tile-map key 2 was never set by this test, so it must come from saving or loading
        // the layer.
        Assert.Equal(("SampleTown", 10d, 2), (reopened.WorldMapLayers.Single().Name, reopened.WorldMapLayers[0].FullExtent.XMax, reopened.WorldMapLayers[0].TileMapDic.Keys.Single()));
        Assert.Equal(["Parcels", "Roads"], reopened.WebFeatureLayers.Keys);
        Assert.Equal(szLayers, Records(reopened.WebFeatureLayers));
    }

    /// <summary>The drawing's project area, and the rectangle last drawn through the host's bridge.</summary>
    static void AssertArea(ArcGISInformation info, double dXMin, double dYMin, double dXMax, double dYMax)
    {
        Assert.Equal((dXMin, dYMin, dXMax, dYMax), (info.ProjectArea.Bounding.XMin, info.ProjectArea.Bounding.YMin, info.ProjectArea.Bounding.XMax, info.ProjectArea.Bounding.YMax));
        // The bridge holds the area as two points at z 0, the lower-left corner first.
        Assert.Equal((new Point3d(dXMin, dYMin, 0), new Point3d(dXMax, dYMax, 0)), RxUtils.ProjectArea);
    }

    /// <summary>The feature layer records as JSON, ids written as handles.</summary>
    static string Records(Dictionary<string, WebFeatureLayerInfo> dicLayers) => JsonConvert.SerializeObject(dicLayers, new HandleConverter());

    /// <summary>
    /// Only writing is used, to compare layer records. Reading is refused.
    /// </summary>
    sealed class HandleConverter : JsonConverter<ObjectId>
    {
        /// <summary>
        /// The handle stays the same across save and reopen, while the ObjectId belongs to one open
        /// database.
        /// </summary>
        public override void WriteJson(JsonWriter writer, ObjectId value, JsonSerializer serializer) => writer.WriteValue(value.Handle.ToString());
        public override ObjectId ReadJson(JsonReader reader, Type objectType, ObjectId existingValue, bool hasExistingValue, JsonSerializer serializer) => throw new NotSupportedException();
    }
}
