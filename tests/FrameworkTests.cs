/*
 * Checks the framework's editor prompts and its transaction, XData, dictionary, block and object
 * helpers inside an open drawing. It also runs the host program as a separate process to see a
 * drawing saved back unchanged. Prompts take the strings passed to Drawing.Run as answers, in
 * order, and are cancelled once those run out. A helper given a null transaction makes and commits
 * its own; a helper given a transaction leaves committing to its owner.
 */
using System.Diagnostics;
using CADFramework;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;

namespace Tests;

public class FrameworkTests
{
    const string Empty = "<Drawing />";

    [Fact]
    public void KeywordPromptReturnsGlobalNameAndTakesDefault()
    {
        Drawing.Open(Empty);
        string szByLocal = null, szByEnter = null, szAfterInvalid = null;
        Drawing.Run(() =>
        {
            // Each keyword is given as a global name followed by local names; the answer ja
            // matches the local name regardless of case and gives back the global name.
            CadEditor.AddKeyword("Yes", "Ja", "Ja");
            CadEditor.AddKeyword("No", "Nein", "Nein");
            szByLocal = CadEditor.GetKeyword("Go on?");
            // The keywords are added again before each prompt, so each prompt has its own list.
            CadEditor.AddKeyword("Yes", "Ja", "Ja");
            CadEditor.AddKeyword("No", "Nein", "Nein");
            // An empty answer takes the default, so the second prompt returns No.
            CadEditor.SetDefaultValue("No");
            szByEnter = CadEditor.GetKeyword("Go on?");
            CadEditor.AddKeyword("Yes", "Ja", "Ja");
            // Only Yes is offered here, so maybe is refused and the prompt asks again, taking the
            // next answer, Yes.
            szAfterInvalid = CadEditor.GetKeyword("Go on?");
        }, "ja", "", "maybe", "Yes");

        Assert.Equal("Yes", szByLocal);
        Assert.Equal("No", szByEnter);
        Assert.Equal("Yes", szAfterInvalid);
        // The last prompt ended with an accepted answer, so the status is OK.
        Assert.Equal(PromptStatus.OK, CadEditor.Status);
    }

    [Fact]
    public void EmptyAnswerIsNoneOnlyWhenAllowed()
    {
        Drawing.Open(Empty);
        int nAllowed = -1, nAsked = -1;
        PromptStatus allowedStatus = PromptStatus.Other;
        Drawing.Run(() =>
        {
            // Allowing none lets an empty answer end the prompt with status None and result 0.
            CadEditor.SetAllowNone();
            nAllowed = CadEditor.GetInt("Count");
            allowedStatus = CadEditor.Status;
            // Without allow-none the empty answer is asked again.
            nAsked = CadEditor.GetInt("Count");
        }, "", "", "7");

        Assert.Equal(PromptStatus.None, allowedStatus);
        Assert.Equal(0, nAllowed);
        Assert.Equal(7, nAsked);
    }

    [Fact]
    public void CancelGivesCancelStatusAndDefaultResult()
    {
        Drawing.Open(Empty);
        Point3d pt = new Point3d(1, 1, 1);
        string szText = "x";
        Drawing.Run(() =>
        {
            // No answers are queued, so both prompts are cancelled.
            pt = CadEditor.GetPoint("Point");
            szText = CadConsole.ReadLine("Text");
        });

        // A cancelled prompt gives its default result, not the variable's earlier value.
        Assert.Equal(Point3d.Origin, pt);
        Assert.Equal(string.Empty, szText);
        Assert.Equal(PromptStatus.Cancel, CadEditor.Status);
    }

    static int ModelSpaceCount()
    {
        // DoTran returns an object, hence the cast; the count covers every object id in model
        // space.
        return (int)Cad.DoTran(tr =>
        {
            BlockTable bt = (BlockTable)tr.GetObject(Cad.Database.BlockTableId, OpenMode.ForRead);
            return ((BlockTableRecord)tr.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead)).Cast<ObjectId>().Count();
        });
    }

    [Fact]
    public void DoTranCommitsItsOwnTransactionAndLeavesAGivenOneOpen()
    {
        Drawing.Open(Empty);
        // With a null transaction the helper makes and commits its own, so the line stays.
        new Line(Point3d.Origin, new Point3d(1, 0, 0)).AppendToModelSpace(null);
        Assert.Equal(1, ModelSpaceCount());

        using (Transaction outer = Cad.StartTransaction)
        {
            new Line(Point3d.Origin, new Point3d(2, 0, 0)).AppendToModelSpace(outer);
            // The outer transaction is the top one, and the count read through DoTran inside it
            // already sees the uncommitted second line.
            Assert.Same(outer, Cad.Database.TransactionManager.TopTransaction);
            Assert.Equal(2, ModelSpaceCount());
        }
        // The given transaction was never committed, so its line is gone.
        Assert.Equal(1, ModelSpaceCount());
    }

    [Fact]
    public void XDataWrittenInAGivenTransactionIsNotCommittedByTheHelper()
    {
        Drawing.Open(Empty);
        using (Transaction outer = Cad.StartTransaction)
        {
            // The helper writes into the given transaction without committing it, so disposing
            // that transaction drops the XData.
            CadXData.InsertOrUpdateXData(outer, new Dictionary<string, TypedValue[]> { ["K"] = [new TypedValue(1, "v")] }, true);
        }
        Assert.Empty(CadXData.QueryXData(null, "K"));
    }

    [Fact]
    public void DictionaryPathCreatesMissingKeysAndGivesNullForAMissingLastKey()
    {
        Drawing.Open(Empty);
        ObjectId nod = Cad.Database.NamedObjectsDictionaryId;
        // The missing keys A and B are created along the way, and the Xrecord is stored under C.
        ObjectId id = CadDictionary.SetXrecordToDict(null, "A/B/C", nod, new ResultBuffer(new TypedValue(1, "v")));

        Assert.False(id.IsNull);
        Assert.Equal(id, CadDictionary.GetAtByPath(null, "A/B/C", nod));
        // A missing last key gives ObjectId.Null rather than an exception.
        Assert.Equal(ObjectId.Null, CadDictionary.GetAtByPath(null, "A/B/D", nod));
    }

    [Fact]
    public void BlockWithAGivenBasePointAndNoEntitiesIsAdded()
    {
        Drawing.Open(Empty);
        Point3d ptBase = new Point3d(1, 2, 0);
        // In specified-point mode the base point passed by ref is used as given and comes back
        // unchanged; the null entity list adds an empty block.
        ObjectId id = CadBlock.AddBlockTableRecord(null, "B", DefBasePotMode.SpecifyPot, null, ref ptBase);

        Assert.Equal(id, CadBlock.GetBlockTableRecord(null, "B"));
        Assert.Equal(new Point3d(1, 2, 0), ptBase);
    }

    [Fact]
    public void GetObjectOpensAnErasedObjectWhenAsked()
    {
        Drawing.Open(Empty);
        ObjectId id = new Line(Point3d.Origin, new Point3d(1, 0, 0)).AppendToModelSpace(null);
        id.Erase(null);
        Line line = null;
        // The last argument asks for erased objects too, so the erased line still opens.
        Drawing.Run(() => line = id.GetObject<Line>(null, OpenMode.ForRead, true));

        // If no line was opened, the null-conditional gives null, which fails Assert.True.
        Assert.True(line?.IsErased);
    }

    [Fact]
    public void HostOpensDrawingAndSavesItBackUnchanged()
    {
        string szFolder = Drawing.NewFolder();
        string szFile = Path.Combine(szFolder, "host.dwg");
        // The drawing file is written as XML with one line in model space.
        File.WriteAllText(szFile, "<Drawing><BlockTable><BlockTableRecord Name=\"*Model_Space\"><Line StartPoint=\"0,0,0\" EndPoint=\"3,4,0\" /></BlockTableRecord></BlockTable></Drawing>");
        // The host loads the framework assembly itself as its plug-in.
        string szPlugIn = typeof(Cad).Assembly.Location;

        // The first run saves and then quits; the second saves and then reaches the end of its
        // input.
        string szFirst = RunHost(szPlugIn, szFile, "SAVE\nQUIT\n");
        string szSaved = File.ReadAllText(szFile);
        RunHost(szPlugIn, szFile, "SAVE\n");

        Assert.Contains("Drawing: " + szFile, szFirst);
        Assert.Contains("EndPoint=\"3,4,0\"", szSaved);
        // Saving again leaves the file byte-for-byte as the first save wrote it.
        Assert.Equal(szSaved, File.ReadAllText(szFile));
    }

    static string RunHost(string szPlugIn, string szDrawing, string szInput)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        // The host program, the plug-in path and the drawing are passed to dotnet as separate
        // arguments.
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Host.dll"));
        info.ArgumentList.Add(szPlugIn);
        info.ArgumentList.Add(szDrawing);
        using Process host = Process.Start(info);
        host.StandardInput.Write(szInput);
        // Closing standard input lets the host see end of input once the commands have been read.
        host.StandardInput.Close();
        // Output is read to its end before waiting, so a full output pipe cannot stall the host.
        string szOutput = host.StandardOutput.ReadToEnd();
        host.WaitForExit();
        // Any nonzero exit code fails the test.
        Assert.Equal(0, host.ExitCode);
        return szOutput;
    }
}
