using ArcGIS;
using ArcGIS.Common;
using ArcGIS.TransientHelper;
using CADFramework;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using RxManaged;

namespace Tests;

public class ArcGISPaletteTests
{
    [Fact]
    public void LocationMarkerIsDrawnAtItsAddressAndPointThenCleared()
    {
        // As a double-click on a search result draws it and "clear markers" erases it.
        TransientLocationMarker marker = new TransientLocationMarker("1 Main St", 120.5, -40) { MarkerGUID = Guid.NewGuid().ToString().ToUpper() };
        marker.DrawLocationMarker();
        Assert.Equal(new TransientMarker("1 Main St", new Point3d(120.5, -40, 0)), RxUtils.LocationMarkers[marker.MarkerGUID]);

        marker.EraseLocationMarker();
        Assert.False(RxUtils.LocationMarkers.ContainsKey(marker.MarkerGUID));
    }

    [Fact]
    public void InsertRasterImageDefinesTheImageAndPlacesItInModelSpaceAtTheCornerAndSize()
    {
        Drawing.Open("<Drawing />");
        string szImage = Path.Combine(CadDocument.DocumentPath, "snap.jpg");
        File.WriteAllBytes(szImage, [0xFF, 0xD8, 0xFF, 0xD9]);

        Assert.True(CadHelper.InsertRasterImage(szImage, new Point3d(10, 20, 0), 200, 100));

        Cad.DoTran(tr =>
        {
            DBDictionary images = (DBDictionary)tr.GetObject(RasterImageDef.GetImageDictionary(Cad.Database), OpenMode.ForRead);
            RasterImageDef imageDef = (RasterImageDef)tr.GetObject(images.GetAt("snap"), OpenMode.ForRead);
            BlockTable bt = (BlockTable)tr.GetObject(Cad.Database.BlockTableId, OpenMode.ForRead);
            RasterImage image = ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<RasterImage>().Single();
            Assert.Equal(szImage, imageDef.SourceFileName);
            Assert.Equal(imageDef.ObjectId, image.ImageDefId);
            Assert.Equal(new Point3d(10, 20, 0), image.GeometricExtents.MinPoint);
            Assert.Equal(new Point3d(210, 120, 0), image.GeometricExtents.MaxPoint);
        });
    }

    [Fact]
    public void SnapshotNeedsASavedDrawingThenTwoCornersBeforeTheScreenCapture()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");
        int iResult = -1;
        Assert.Contains("Specify first corner", Drawing.Run(() => iResult = ArcGISCommand.Entry_Snapshot(), "^C"));
        Assert.Equal(0, iResult);
        Assert.Contains("Specify opposite corner", Drawing.Run(() => iResult = ArcGISCommand.Entry_Snapshot(), "0,0", "^C"));
        Assert.Equal(0, iResult);
        // Both corners given, the desktop is captured through user32/gdi32, which this machine lacks.
        Drawing.Run(() => Assert.Throws<DllNotFoundException>(() => ArcGISCommand.Entry_Snapshot()), "0,0", "100,50");

        Gssoft.Gscad.ApplicationServices.Application.DocumentManager.Add("");
        Assert.Contains("Please save the DWG file first.", Drawing.Run(() => iResult = ArcGISCommand.Entry_Snapshot()));
        Assert.Equal(0, iResult);
    }
}
