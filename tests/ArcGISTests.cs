/*
 * Checks the coordinate-system lists loaded from the plug-in's resources and the set-up that
 * starting a GIS session performs.
 */
using ArcGIS.CoordinateSystem;

namespace Tests;

public class ArcGISTests
{
    [Fact]
    public void CoordinateListsHoldWebMercatorAndWgs84WithTheirSpatialReference()
    {
        CoordinateHelper.InitCoordinateResources(out List<XmlCoordinateSystem> lstProjected, out List<XmlCoordinateSystem> lstGeographic, out List<XmlCoordinateSystem> lstVertical, out List<XmlCoordinateSystem> lstAll);

        XmlCoordinateSystem webMercator = lstProjected.Find(crdn => crdn.WKID == 3857);
        XmlCoordinateSystem wgs84 = lstGeographic.Find(crdn => crdn.WKID == 4326);
        Assert.StartsWith("PROJCS[\"WGS_1984_Web_Mercator_Auxiliary_Sphere\"", webMercator.Information);
        Assert.Equal(180, wgs84.XYExtent.XMax);
        // The combined list's count equals the projected, geographic and vertical counts added
        // together.
        Assert.Equal(lstAll.Count, lstProjected.Count + lstGeographic.Count + lstVertical.Count);
        // With the flag true the system is written as a JSON object carrying its wkid; with it
        // false only the bare number is written; a null system gives a null or empty string.
        Assert.Equal("{\"wkid\":3857}", CoordinateHelper.GetJsonCoordinate(webMercator, true));
        Assert.Equal("4326", CoordinateHelper.GetJsonCoordinate(wgs84, false));
        Assert.True(string.IsNullOrEmpty(CoordinateHelper.GetJsonCoordinate(null, true)));
    }

    [Fact]
    public void StartGoesThroughTheLicenceCheckAndTheDocumentSetUpUpToThePalette()
    {
        using ArcGISSession session = new ArcGISSession("<Drawing />");

        // Start-up prints the licence message, yet set-up still goes on to load coordinates,
        // record the document and create the image folder.
        Assert.Contains("试用期已过", session.Output);
        Assert.Contains(3857, ArcGIS.ArcGISCommand.ProjectedCoordinate.Select(crdn => crdn.WKID));
        Assert.True(ArcGIS.ArcGISCommand.ArcGISInfoDic.ContainsKey(CADFramework.CadDocument.FullPath));
        Assert.True(Directory.Exists(ArcGIS.ArcGISCommand.ImageDirectoryTempPath));
    }
}
