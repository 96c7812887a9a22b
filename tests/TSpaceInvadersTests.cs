/*
 * Tests TSpaceInvaders.ExecuteCalc, which finds texts that other objects cross and leaves them as
 * the implied selection. Open builds three texts plus any extra markup, and Implied reads the
 * selection back as handle strings. The checks cover the chosen handles and the reported count.
 * They also confirm that the locked layer stays locked, the view is unchanged, and HIGHLIGHT and
 * PICKSTYLE are set during the run and restored afterwards.
 */
using CADFramework;
using ExpressTools;
using Gssoft.Gscad.DatabaseServices;
using Core = Gssoft.Gscad.ApplicationServices.Core;

namespace Tests;

public class TSpaceInvadersTests
{
    // A (1) is crossed by a line, B (2) lies on a locked layer and is crossed by a polyline, C (3) is alone.
    const string Texts = """
        <Drawing>
          <LayerTable><LayerTableRecord Name="Locked" IsLocked="true" /></LayerTable>
          <BlockTable><BlockTableRecord Name="*Model_Space">
            <DBText Handle="1" Position="0,0,0" TextString="AAA" />
            <DBText Handle="2" Position="0,20,0" TextString="BBB" Layer="Locked" />
            <DBText Handle="3" Position="0,40,0" TextString="CCC" />
            {0}
          </BlockTableRecord></BlockTable>
        </Drawing>
        """;
    /// <summary>
    /// The line at y=1 runs across text A at the origin. The polyline from 1,19 to 6,24 passes
    /// through B at y=20, and C at y=40 is touched by neither.
    /// </summary>
    const string Crossing = """
        <Line StartPoint="-5,1,0" EndPoint="20,1,0" />
        <Polyline Layer="Locked"><Vertex Point="1,19" /><Vertex Point="6,24" /></Polyline>
        """;

    static void Open(string szOthers)
    {
        Setting.InitEnvironment<ExpressToolsLocalSetting>(typeof(ExpressToolsCommand).Assembly);
        RxEntryPoint<ExpressToolsLocalSetting>.localSetting = (ExpressToolsLocalSetting)Setting.dictLocalSetting["ExpressTools"];
        Drawing.Open(Texts.Replace("{0}", szOthers));
    }

    /// <summary>
    /// Value is null when there is no implied selection, and the ?? maps that to an empty array.
    /// </summary>
    static string[] Implied() => Cad.Editor.SelectImplied().Value?.GetObjectIds().Select(id => id.Handle.ToString()).ToArray() ?? [];

    [Fact]
    public void CrossedTextsBecomeTheImpliedSelection()
    {
        Open(Crossing);
        ViewTableRecord before = Cad.Editor.GetCurrentView();
        object[] variables = [Core.Application.GetSystemVariable("HIGHLIGHT"), Core.Application.GetSystemVariable("PICKSTYLE")];
        List<string> lstSet = new List<string>();
        // Records each change together with the value at that moment, proving HIGHLIGHT became 1
        // and PICKSTYLE 0 while the command ran.
        Gssoft.Gscad.ApplicationServices.SystemVariableChangedEventHandler record = (s, e) => lstSet.Add(e.Name + "=" + Core.Application.GetSystemVariable(e.Name));
        Core.Application.SystemVariableChanged += record;

        // ALL selects everything, and No declines to step through the matches one by one.
        string szOut = Drawing.Run(TSpaceInvaders.ExecuteCalc, "ALL", "No");

        Core.Application.SystemVariableChanged -= record;
        Assert.Equal(["1", "2"], Implied());
        Assert.Contains("2 objects were placed in this selection set.", szOut);
        using (Transaction trans = Cad.StartTransaction)
        {
            // B was selected although its layer is locked, and the layer must still be locked
            // afterwards.
            Assert.True(((LayerTableRecord)trans.GetObject(((LayerTable)trans.GetObject(Cad.Database.LayerTableId, OpenMode.ForRead))["Locked"], OpenMode.ForRead)).IsLocked);
        }
        // The view width and target must equal those taken before the run.
        Assert.Equal((before.Width, before.Target), (Cad.Editor.GetCurrentView().Width, Cad.Editor.GetCurrentView().Target));
        Assert.Contains("HIGHLIGHT=1", lstSet);
        Assert.Contains("PICKSTYLE=0", lstSet);
        // Both are back as soon as the command ends, not at some later collection.
        Assert.Equal(variables, [Core.Application.GetSystemVariable("HIGHLIGHT"), Core.Application.GetSystemVariable("PICKSTYLE")]);
    }

    [Fact]
    public void StepThroughKeepsOnlyTheAnsweredYesAndNothingCrossedSaysSo()
    {
        Open(Crossing);
        // The first Yes asks to step through the matches, then Yes keeps A and No drops B.
        string szOut = Drawing.Run(TSpaceInvaders.ExecuteCalc, "ALL", "Yes", "Yes", "No");
        Assert.Equal(["1"], Implied());
        Assert.Contains("1 objects were placed in this selection set.", szOut);

        // With no extra markup no text is crossed, so the command only prints its message and
        // leaves the selection empty.
        Open("");
        szOut = Drawing.Run(TSpaceInvaders.ExecuteCalc, "ALL");
        Assert.Empty(Implied());
        Assert.Contains("No text with overlapping objects found.", szOut);
    }
}
