/*
 * Drives the GIS palette's commands against drawings opened in a test session and checks what they
 * leave behind: layer lock states, erased entities and groups, the web-feature dictionary, the
 * view after a zoom, transient markers, map-layer records, raster images and the snapshot prompts.
 * Most tests open a session and then open a saved or newly written drawing with OpenBeside. The
 * document reactor restores that drawing's GIS record, and the tests act on the collections the
 * record holds. Model space is read back through ModelSpace inside a Cad.DoTran transaction.
 */
using System.Reflection;
using ArcGIS;
using ArcGIS.Common;
using ArcGIS.TransientHelper;
using ArcGIS.WebFeature;
using ArcGIS.WorldMapImage;
using CADFramework;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using RxManaged;

namespace Tests;

public class ArcGISPaletteTests
{
    /// <summary>What importing the SampleTown feature service leaves in a drawing, saved.</summary>
    static readonly string FeatureLayerDwg = Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "data", "FeatureLayer.dwg");

    /// <summary>Opens a drawing beside the session's one, so that the plug-in's document reactor restores its GIS data.</summary>
    static ArcGISInformation OpenBeside(string szPath)
    {
        Application.DocumentManager.Open(szPath);
        // The GIS record is keyed by the current document's full path, so this lookup expects the
        // opened drawing to have become the current one.
        return ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath];
    }

    static Entity[] ModelSpace(Transaction tr)
    {
        BlockTable bt = (BlockTable)tr.GetObject(Cad.Database.BlockTableId, OpenMode.ForRead);
        // Opens every object id in model space for read in the caller's transaction and casts it
        // to Entity, so the array is meant to be used inside that transaction.
        return ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
    }

    [Fact]
    public void LockStatusControlLocksAndUnlocksAFeaturesLayersTheirLeavesOrAllFeatures()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        OpenBeside(FeatureLayerDwg);

        // A feature's node, one of its subtype leaves, then the "lock all" menu.
        ArcGISCommand.WebFeatureLayerLockStatusControl(false, false, "Parcels");
        // The first call unlocks the Parcels node together with its Park subtype layer, while
        // Roads is left untouched and stays locked as the drawing was saved.
        Assert.False(ArcGISCommand.GetLayerLockStatus("ESRI_Parcels") || ArcGISCommand.GetLayerLockStatus("ESRI_Parcels_Park"));
        Assert.True(ArcGISCommand.GetLayerLockStatus("ESRI_Roads"));
        // Locking a leaf affects only that subtype layer: Park becomes locked, and its sibling
        // Residential stays unlocked.
        ArcGISCommand.WebFeatureLayerLockStatusControl(false, true, "Park");
        Assert.True(ArcGISCommand.GetLayerLockStatus("ESRI_Parcels_Park"));
        Assert.False(ArcGISCommand.GetLayerLockStatus("ESRI_Parcels_Residential"));
        // With the first flag set and no name, every feature's layers are locked.
        ArcGISCommand.WebFeatureLayerLockStatusControl(true, true);
        Assert.True(ArcGISCommand.GetLayerLockStatus("ESRI_Parcels") && ArcGISCommand.GetLayerLockStatus("ESRI_Parcels_Residential"));
        // Layer 0 belongs to no feature, so lock-all leaves it unlocked.
        Assert.False(ArcGISCommand.GetLayerLockStatus("0"));
    }

    [Fact]
    public void RemoveWebFeatureErasesItsEntitiesAndGroupsUnlocksItsLayersAndDropsItsRecord()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Dictionary<string, WebFeatureLayerInfo> dicLayers = OpenBeside(FeatureLayerDwg).WebFeatureLayers;

        // The command reports through the editor, so Drawing.Run returns the printed text, and the
        // message is matched exactly as the command prints it.
        Assert.Contains("Remove web feature Parcels seccessed!", Drawing.Run(() => ArcGISCommand.RemoveWebFeature(dicLayers["Parcels"])));

        // The record is removed from the same dictionary instance that the drawing's information
        // holds, so the local variable now sees only Roads.
        Assert.Equal(["Roads"], dicLayers.Keys);
        Assert.False(ArcGISCommand.GetLayerLockStatus("ESRI_Parcels") || ArcGISCommand.GetLayerLockStatus("ESRI_Parcels_Commercial"));
        Cad.DoTran(tr =>
        {
            // Every entity left in model space is on the Roads layer, which shows that all Parcels
            // entities were erased.
            Assert.All(ModelSpace(tr), entity => Assert.Equal("ESRI_Roads", entity.Layer));
            // The group left is the one of a two-part road.
            Assert.Equal(1, ((DBDictionary)tr.GetObject(Cad.Database.GroupDictionaryId, OpenMode.ForRead)).Count);
            // The features' dictionary is found by its name in the drawing and must keep only the
            // Roads entry.
            CadHelper.GetDictionaryContentByName(tr, "ESRI_WEBFEATURELAYERS", out ObjectId featuresId);
            Assert.Equal(["Roads"], ((DBDictionary)tr.GetObject(featuresId, OpenMode.ForRead)).Cast<DBDictionaryEntry>().Select(entry => entry.Key));
        });
    }

    [Fact]
    public void ZoomToFeatureLayerCentresTheViewOnTheEntitiesOfTheSubtypeLayer()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        Dictionary<string, WebFeatureLayerInfo> dicLayers = OpenBeside(FeatureLayerDwg).WebFeatureLayers;
        // The view-change handler arms the DispatcherTimer that Initialize makes after the palette;
        // neither can be made here.
        object reactor = typeof(ArcGISCommand).GetField("m_docReactor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // Nulling the reactor's private OnViewChanged field stops the zoom's view change from
        // arming a timer this test cannot create.
        typeof(DocReactor).GetField("OnViewChanged", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(reactor, null);

        // The park is a two-part feature: a group of two parcels, 100 wide and 200 high together.
        ArcGISCommand.ZoomToFeatureLayer(dicLayers["Parcels"].OriginalIDs, "ESRI_Parcels_Park");

        Assert.True(CadHelper.GetCurrentViewBounding(out CADFramework.Common.BoundingBox view));
        // The view centres on the park group, and its height of 220 against the group's 200 shows
        // that the zoom leaves room around the entities.
        Assert.Equal(new Point3d(1000290, 6000100, 0), view.Center);
        Assert.Equal(220, view.Height, 6);
    }

    [Fact]
    public void LocationMarkerIsDrawnAtItsAddressAndPointThenCleared()
    {
        // As a double-click on a search result draws it and "clear markers" erases it.
        TransientLocationMarker marker = new TransientLocationMarker("1 Main St", 120.5, -40) { MarkerGUID = Guid.NewGuid().ToString().ToUpper() };
        // Drawing registers a TransientMarker under the marker's GUID, carrying the address and
        // the point with z set to 0.
        marker.DrawLocationMarker();
        Assert.Equal(new TransientMarker("1 Main St", new Point3d(120.5, -40, 0)), RxUtils.LocationMarkers[marker.MarkerGUID]);

        // Erasing removes the entry by the same GUID, so the GUID must not change between draw and
        // erase.
        marker.EraseLocationMarker();
        Assert.False(RxUtils.LocationMarkers.ContainsKey(marker.MarkerGUID));
    }

    [Fact]
    public void RemoveMapLayerTakesTheMapLayerRestoredWithTheDrawingOutOfItsMapLayers()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        string szPath = Path.Combine(Drawing.NewFolder(), "map.dwg");
        // The drawing is written as XML whose ESRI_MAPLAYERS Xrecord holds the layer settings as
        // JSON for one map named World; opening it lets the reactor restore that map into
        // WorldMapLayers.
        File.WriteAllText(szPath, """
            <Drawing><DBDictionary><Xrecord Key="ESRI_MAPLAYERS">
              <Value Code="1" Type="String">{"LayerSettings":[{"Name":"World","SourceUri":"http://127.0.0.1:9/MapServer","Visible":true}]}</Value>
            </Xrecord></DBDictionary></Drawing>
            """);
        List<JsonMapImageDetail> lstMaps = OpenBeside(szPath).WorldMapLayers;

        // A null layer is refused with a failure message rather than an exception.
        Assert.Contains("Remove map Layer failed!", Drawing.Run(() => ArcGISCommand.RemoveMapLayer(null)));
        Assert.Contains("Remove World map layer successed!", Drawing.Run(() => ArcGISCommand.RemoveMapLayer(lstMaps[0])));
        // The removal acts on the list the drawing's information holds, so that list is empty
        // afterwards.
        Assert.Empty(lstMaps);
    }

    [Fact]
    public void InsertRasterImageDefinesTheImageAndPlacesItInModelSpaceAtTheCornerAndSize()
    {
        // Only an open drawing is needed here, since its folder receives the image file.
        Drawing.Open("<Drawing />");
        string szImage = Path.Combine(CadDocument.DocumentPath, "snap.jpg");
        // The file's content is not examined below; only its path and the placed image are
        // checked.
        File.WriteAllBytes(szImage, [0xFF, 0xD8, 0xFF, 0xD9]);

        // The point is the lower-left corner, followed by a width of 200 and a height of 100.
        Assert.True(CadHelper.InsertRasterImage(szImage, new Point3d(10, 20, 0), 200, 100));

        Cad.DoTran(tr =>
        {
            DBDictionary images = (DBDictionary)tr.GetObject(RasterImageDef.GetImageDictionary(Cad.Database), OpenMode.ForRead);
            // The definition is stored in the image dictionary under the file name without its
            // extension, so snap.jpg is found as snap.
            RasterImageDef imageDef = (RasterImageDef)tr.GetObject(images.GetAt("snap"), OpenMode.ForRead);
            RasterImage image = ModelSpace(tr).OfType<RasterImage>().Single();
            Assert.Equal(szImage, imageDef.SourceFileName);
            Assert.Equal(imageDef.ObjectId, image.ImageDefId);
            // The extents run from the corner (10, 20) to (10 + 200, 20 + 100) = (210, 120).
            Assert.Equal(new Point3d(10, 20, 0), image.GeometricExtents.MinPoint);
            Assert.Equal(new Point3d(210, 120, 0), image.GeometricExtents.MaxPoint);
        });
    }

    [Fact]
    public void SnapshotNeedsASavedDrawingThenTwoCornersBeforeTheScreenCapture()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        int iResult = -1;
        // Cancelling at the first-corner prompt makes the command return 0.
        Assert.Contains("Specify first corner", Drawing.Run(() => iResult = ArcGISCommand.Entry_Snapshot(), "^C"));
        Assert.Equal(0, iResult);
        // With one corner given, cancelling at the opposite-corner prompt also returns 0.
        Assert.Contains("Specify opposite corner", Drawing.Run(() => iResult = ArcGISCommand.Entry_Snapshot(), "0,0", "^C"));
        Assert.Equal(0, iResult);
        // Both corners given, the desktop is captured through user32/gdi32, which this machine lacks.
        Drawing.Run(() => Assert.Throws<DllNotFoundException>(() => ArcGISCommand.Entry_Snapshot()), "0,0", "100,50");

        // A newly added drawing has never been saved, so the command stops before it asks for any
        // corner.
        Application.DocumentManager.Add("");
        Assert.Contains("Please save the DWG file first.", Drawing.Run(() => iResult = ArcGISCommand.Entry_Snapshot()));
        Assert.Equal(0, iResult);
    }
}
