/*
 * Tests the Redir steps of RedirHelper by calling its private static methods through reflection on
 * a drawing built from markup. The tests then read the database back in a transaction to check the
 * new paths. Open prepares the settings, a scratch folder and the drawing. Call invokes a step by
 * name and returns its text, and Lines makes that text comparable. Steps that change the drawing
 * run inside Drawing.Run, while the bracket match is called directly. In the first test one counts
 * array of four slots goes to every step and is checked once at the end.
 */
using System.Reflection;
using CADFramework;
using ExpressTools;
using ExpressTools.Redir;
using Gssoft.Gscad.DatabaseServices;

namespace Tests;

/// <summary>The registry read comes first in every Redir command and is absent here: tests start right after it.</summary>
public class RedirTests
{
    /// <summary>
    /// Does what Initialize does up to the licence check and opens a drawing whose text style, shape
    /// style, xref and image name files in folder A (or szOld); folder B holds copies of them. The
    /// shape and the image are in model space; the shape also sits in paper space and block P, the
    /// image in paper space. The folders are relative, as typed at the prompts, because the steps
    /// write the new folder upper-cased.
    /// </summary>
    static Database Open(string szOld = "A")
    {
        Setting.InitEnvironment<ExpressToolsLocalSetting>(typeof(ExpressToolsCommand).Assembly);
        // The cast assumes InitEnvironment registered a setting under the key ExpressTools. This
        // copy must come after InitEnvironment, or the dictionary lookup fails.
        RxEntryPoint<ExpressToolsLocalSetting>.localSetting = (ExpressToolsLocalSetting)Setting.dictLocalSetting["ExpressTools"];
        // Every call moves the process into a new folder, so the relative names A, B and szOld
        // resolve there and tests do not see each other's files.
        Directory.SetCurrentDirectory(Drawing.NewFolder());
        Directory.CreateDirectory(szOld);
        Directory.CreateDirectory("B");
        foreach (string szFile in new[] { "f.shx", "p.shx", "x.dwg", "i.png" })
        {
            // The files are empty because the tests check only paths, never contents.
            File.WriteAllText(Path.Combine(szOld, szFile), "");
            File.WriteAllText(Path.Combine("B", szFile), "");
        }
        // Replace rewrites every "A/" in the markup, so with szOld "A(1)" all four stored paths
        // become "A(1)/...". Handles 30 and 40 tie the shapes to the shape-file style and the
        // images to the image definition.
        return Drawing.Open(@"<Drawing>
  <TextStyleTable><TextStyleTableRecord Name=""S"" FileName=""A/f.shx"" /><TextStyleTableRecord Handle=""30"" IsShapeFile=""true"" FileName=""A/p.shx"" /></TextStyleTable>
  <BlockTable>
    <BlockTableRecord Name=""X"" IsFromExternalReference=""true"" PathName=""A/x.dwg"" />
    <BlockTableRecord Name=""*Model_Space"">
      <BlockReference Name=""X"" Position=""0,0,0"" />
      <Shape StyleId=""30"" />
      <RasterImage ImageDefId=""40"" />
    </BlockTableRecord>
    <BlockTableRecord Name=""*Paper_Space""><Shape StyleId=""30"" /><RasterImage ImageDefId=""40"" /></BlockTableRecord>
    <BlockTableRecord Name=""P""><Shape StyleId=""30"" /></BlockTableRecord>
  </BlockTable>
  <DBDictionary>
    <DBDictionary Key=""ACAD_IMAGE_DICT""><RasterImageDef Key=""I"" Handle=""40"" SourceFileName=""A/i.png"" /></DBDictionary>
  </DBDictionary>
</Drawing>".Replace("A/", szOld + "/")).Database;
    }

    /// <summary>The report or listing lines with their padding collapsed.</summary>
    static string[] Lines(string szText) => szText.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries).Select(s => string.Join(" ", s.Split(' ', StringSplitOptions.RemoveEmptyEntries))).ToArray();

    /// <summary>
    /// Looks up a non-public static method of RedirHelper by its name, so a misspelled step makes
    /// GetMethod return null and Invoke throw.
    /// </summary>
    static string Call(string szStep, params object[] args) => (string)typeof(RedirHelper).GetMethod(szStep, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);

    [Fact]
    public void RedirStepsPointStyleShapeXrefAndImageAtNewFolder()
    {
        Database db = Open();
        int[] counts = new int[4];
        // The first pass targets folder C, which does not exist. The step reports the missing
        // font, and the second pass still finds the paths under A.
        string szMissing = Drawing.Run(() => Call("RedirStylesAndShapes", "A", "C", counts));
        string szReport = "";
        // The three reports are joined in the order styles, xrefs, images, which is the order the
        // expected lines follow.
        Drawing.Run(() => szReport = Call("RedirStylesAndShapes", "A", "B", counts) + Call("RedirXrefs", "A", "B", counts) + Call("RedirImages", "A", "B", counts));

        Assert.Contains("Can not find font: " + Path.Combine("C", "f.shx"), szMissing);
        // These totals include whatever the failed pass to C added.
        Assert.Equal(new[] { 2, 1, 1, 0 }, counts);
        char c = Path.DirectorySeparatorChar;
        // Old paths keep the forward slash as stored, while new ones are joined with the platform
        // separator, hence c.
        Assert.Equal(new[] { $"STYLE S A/f.shx->B{c}f.shx", $"SHAPE A/p.shx->B{c}p.shx", $"XREF X A/x.dwg->B{c}x.dwg", $"IMAGES I A/i.png->B{c}i.png" }, Lines(szReport));
        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        TextStyleTableRecord style = (TextStyleTableRecord)tr.GetObject(((TextStyleTable)tr.GetObject(db.TextStyleTableId, OpenMode.ForRead))["S"], OpenMode.ForRead);
        BlockTableRecord xref = (BlockTableRecord)tr.GetObject(blocks["X"], OpenMode.ForRead);
        List<Entity> lstEntities = ((BlockTableRecord)tr.GetObject(blocks[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToList();
        Assert.Equal(Path.Combine("B", "f.shx"), style.FileName);
        Assert.Equal(Path.Combine("B", "x.dwg"), xref.PathName);
        // The model-space reference still points at the same xref record, so the step changes that
        // record's path instead of replacing the record.
        Assert.Equal(xref.ObjectId, lstEntities.OfType<BlockReference>().Single().BlockTableRecord);
        Assert.Equal(Path.Combine("B", "p.shx"), ((TextStyleTableRecord)tr.GetObject(lstEntities.OfType<Shape>().Single().StyleId, OpenMode.ForRead)).FileName);
        Assert.Equal(Path.Combine("B", "i.png"), lstEntities.OfType<RasterImage>().Single().Path);
    }

    [Fact]
    public void RedirStepsKeepShapesAndImagesOutsideModelSpaceInTheirBlock()
    {
        Database db = Open();
        // Fresh count arrays are passed because this test checks only paths.
        Drawing.Run(() => { Call("RedirStylesAndShapes", "A", "B", new int[4]); Call("RedirImages", "A", "B", new int[4]); });

        using Transaction tr = db.TransactionManager.StartTransaction();
        BlockTable blocks = (BlockTable)tr.GetObject(db.BlockTableId, OpenMode.ForRead);
        Entity[] Entities(string szBlock) => ((BlockTableRecord)tr.GetObject(blocks[szBlock], OpenMode.ForRead)).Cast<ObjectId>().Select(id => (Entity)tr.GetObject(id, OpenMode.ForRead)).ToArray();
        foreach (string szBlock in new[] { BlockTableRecord.PaperSpace, "P" })
        {
            Assert.Equal(Path.Combine("B", "p.shx"), ((TextStyleTableRecord)tr.GetObject(Entities(szBlock).OfType<Shape>().Single().StyleId, OpenMode.ForRead)).FileName);
        }
        Assert.Equal(Path.Combine("B", "i.png"), Entities(BlockTableRecord.PaperSpace).OfType<RasterImage>().Single().Path);
        // Model space still holds exactly one image after the other spaces are handled.
        Assert.Single(Entities(BlockTableRecord.ModelSpace).OfType<RasterImage>());
    }

    [Fact]
    public void RedirMatchesOldFolderWithBracketsAsTyped()
    {
        Open("A(1)");

        // The old folder is typed in lower case with brackets and still matches "A(1)". The
        // comparison ignores case and takes the brackets as literal characters.
        string szReport = Call("RedirXrefs", "a(1)", "B", new int[4]);

        Assert.Equal(new[] { $"XREF X A(1)/x.dwg->B{Path.DirectorySeparatorChar}x.dwg" }, Lines(szReport));
    }

    [Fact]
    public void ImageStepsPassDrawingWithoutImages()
    {
        Drawing.Open("<Drawing />");

        // A drawing with no image dictionary makes both image steps return an empty string instead
        // of failing.
        Assert.Equal("", Call("ListImages", "*") + Call("RedirImages", "A", "B", new int[4]));
    }

    [Fact]
    public void ListingsShowReferencesMatchingPattern()
    {
        Open();

        // The lower-case pattern "a/" matches the stored "A/" in all three listings. The xref
        // listing is headed XREFS, while the redirect report uses XREF.
        string szList = Call("ListStylesAndShapes", "a/") + Call("ListXrefs", "a/") + Call("ListImages", "a/");

        Assert.Equal(new[] { "STYLE S A/f.shx", "SHAPE A/p.shx", "XREFS X A/x.dwg", "IMAGES I A/i.png" }, Lines(szList));
    }

    [Fact]
    public void DashRedirModeRejectsUnknownTypeAndAsksAgain()
    {
        Open();

        // "zz" is given as the reference type.
        string szOut = Drawing.Run(RedirHelper._RedirMode, "zz");

        Assert.Contains("*Invalid*", szOut);
        // Splitting on the prompt gives one more part than it has occurrences, so 2 means the
        // invalid answer brought the same prompt back once.
        Assert.Equal(2, szOut.Split("Replace directories in Styles,Xrefs,Images,Rtext.").Length - 1);
    }

    /// <summary>Visibility lives in PresentationCore, which cannot load here, so only the bool converter runs.</summary>
    [Fact]
    public void BoolConverterCountsUnsetAndNonBoolValuesAsFalse()
    {
        // UnsetValue, a string and false each count as false, so all three together must give
        // false.
        object[] values = [System.Windows.DependencyProperty.UnsetValue, "x", false];

        Assert.Equal(false, new MultiBoolsToBoolConverter().Convert(values, typeof(bool), null, null));
    }
}
