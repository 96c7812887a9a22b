/*
 * Runs the Propulate helpers on drawings written as XML files in a new folder. It covers stamping
 * summary information from a template, listing it, removing it, finding the other drawings in a
 * folder, and refusing templates whose custom keys repeat. The constructor runs for every test and
 * repeats the start-up steps up to the licence check, so the helpers find the environment and
 * local settings they read.
 */
using CADFramework;
using ExpressTools;
using ExpressTools.Propulate;
using Gssoft.Gscad.DatabaseServices;

namespace Tests;

// TS_Propulate reads the registry first, so these go through the helpers its options call after it.
public class PropulateTests
{
    public PropulateTests()
    {
        // What Initialize does up to the licence check.
        Setting.InitEnvironment<ExpressToolsLocalSetting>(typeof(ExpressToolsCommand).Assembly);
        // The local setting comes from the table that InitEnvironment filled, keyed by the
        // plug-in's name.
        RxEntryPoint<ExpressToolsLocalSetting>.localSetting = (ExpressToolsLocalSetting)Setting.dictLocalSetting["ExpressTools"];
    }

    // No "list" in this name: ApplyFuncToDwgs takes any callback whose method name holds it for a listing.
    [Fact]
    public void UpdateStampsOtherDrawingsAndRemoveClearsThem()
    {
        string szFolder = Drawing.NewFolder();
        // a.dwg holds a TB block whose AUTHOR attribute reads Ann; b.dwg only defines a text style
        // that uses romans.shx.
        File.WriteAllText(Path.Combine(szFolder, "a.dwg"), "<Drawing><BlockTable><BlockTableRecord Name=\"TB\"><AttributeDefinition Tag=\"AUTHOR\" /></BlockTableRecord>"
            + "<BlockTableRecord Name=\"*Model_Space\"><BlockReference Name=\"TB\"><AttributeReference Tag=\"AUTHOR\" TextString=\"Ann\" /></BlockReference></BlockTableRecord></BlockTable></Drawing>");
        File.WriteAllText(Path.Combine(szFolder, "b.dwg"), "<Drawing><TextStyleTable><TextStyleTableRecord Name=\"S\" FileName=\"romans.shx\" /></TextStyleTable></Drawing>");
        // Author and Comments are field codes: the author is read from the TB block's AUTHOR
        // attribute, and the comments come from the drawing's font list.
        TemplateInfor tpl = new TemplateInfor { Title = "T", Author = "@[TB.AUTHOR]", Comments = "@[FONTLIST]", Custom1a = "Client", Custom1b = "ACME" };
        // The custom name and value pairs are moved into the custom property table that stamping
        // uses.
        Assert.True(tpl.AddCustompropToTable());
        // The default answer of GetOtherFiles for a drawing in this folder: every drawing in it.
        string[] files = PropulateHelper.GetOutsideFiles(PropulateHelper.GetLastDwg(szFolder), false).Order().ToArray();
        // This callback's method name holds List, so ApplyFuncToDwgs treats it as a listing and
        // returns each drawing's property report.
        static bool ListProps(Database db) => true;
        List<Database> lstRead = new List<Database>();

        // Each database handed to the callback is kept so it can later be checked as disposed; the
        // update returns one writing message per drawing.
        List<string> lstUpdated = PropulateHelper.ApplyFuncToDwgs(db => { lstRead.Add(db); return PropulateHelper.SetSummaryInforToDatabase(db, tpl); }, files);
        List<string> lstListed = PropulateHelper.ApplyFuncToDwgs(ListProps, files);
        // The removal's output is not checked; the listing that follows shows its result.
        PropulateHelper.ApplyFuncToDwgs(db => PropulateHelper.RemoveSummaryInforFromDatabase(db), files);
        List<string> lstCleared = PropulateHelper.ApplyFuncToDwgs(ListProps, files);

        Assert.Equal(2, files.Length);
        Assert.Equal(files.Select(f => $"Writing {f} Drawing Properties Info."), lstUpdated);
        // Each side database is released once its drawing is written.
        Assert.All(lstRead, db => Assert.True(db.IsDisposed));
        Assert.All(lstListed, s => Assert.Contains("\r\nTitle: T\r\n", s));
        Assert.All(lstListed, s => Assert.EndsWith("Custom Drawing Properties: \r\nClient     ACME", s));
        // a.dwg's author is resolved from its block attribute, and its comments are empty.
        Assert.Contains("\r\nAuthor: Ann\r\n", lstListed[0]);
        Assert.Contains("\r\nCommonts: \r\n", lstListed[0]);
        Assert.Contains("\r\nAuthor: \r\n", lstListed[1]);
        // b.dwg has no TB block, so its author is empty, and its comments list its font; the font
        // lines use the platform's line break while the report itself uses CR LF.
        Assert.Contains($"\r\nCommonts: Font:{Environment.NewLine}  romans.shx{Environment.NewLine}", lstListed[1]);
        // After removal every summary field is empty and no custom property follows the heading.
        Assert.All(lstCleared, s => Assert.Contains("\r\nTitle: \r\nSubject: \r\nAuthor: \r\n", s));
        Assert.All(lstCleared, s => Assert.EndsWith("\r\nCustom Drawing Properties", s));
    }

    [Fact]
    public void OtherDrawingsNamedWithUpperCaseExtensionAreListed()
    {
        Drawing.Open("<Drawing />");
        string szPath = Path.Combine(Drawing.NewFolder(), "A.DWG");
        File.WriteAllText(szPath, "<Drawing />");
        object files = null;

        // The prompt for other drawings, as List, Remove and Update ask it after the registry step.
        string szOut = Drawing.Run(() => files = typeof(PropulateEntry).GetMethod("GetOtherFiles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
            .Invoke(new PropulateEntry(), null), szPath, "");

        // A file with an upper-case extension is still read as a drawing, so no bad-header error
        // is printed.
        Assert.DoesNotContain("eBadDwgHeader", szOut);
        Assert.Equal([szPath], (List<string>)files);
    }

    [Fact]
    public void TemplateWithRepeatedCustomKeyIsRefusedForStampingNotForEditing()
    {
        Drawing.Open("<Drawing />");
        string szPath = Path.Combine(Drawing.NewFolder(), "dup.prp");
        // Client is used for two custom names, so the table would hold the same key twice.
        File.WriteAllText(szPath, "[Custom]\r\nCustom1a=Client\r\nCustom1b=A\r\nCustom2a=Client\r\nCustom2b=B\r\n");
        bool bRead = true;

        // With the last argument false the template is refused and the reason is printed.
        string szOut = Drawing.Run(() => bRead = PropulateHelper.GetTemplateInfor(szPath, new TemplateInfor(), false));

        Assert.False(bRead);
        Assert.Contains("Custom property table contains same keys or blank keys.", szOut);
        // With the last argument true the same file is read without refusal.
        Assert.True(PropulateHelper.GetTemplateInfor(szPath, new TemplateInfor(), true));
    }
}
