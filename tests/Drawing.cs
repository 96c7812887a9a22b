using System.Text;
using Gssoft.Gscad.ApplicationServices;

// The host stand-in has one active document and reads standard input, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

/// <summary>Opens drawings on the host stand-in and runs code with answers on standard input.</summary>
public static class Drawing
{
    /// <summary>Writes the drawing XML to a new file and opens it as the only document.</summary>
    public static Document Open(string szXml, string szFileName = "test.dwg")
    {
        string szPath = Path.Combine(NewFolder(), szFileName);
        File.WriteAllText(szPath, szXml);
        return OpenFile(szPath);
    }

    public static Document OpenFile(string szPath)
    {
        foreach (Document doc in Application.DocumentManager.Cast<Document>().ToList())
        {
            Application.DocumentManager.Close(doc);
        }
        return Application.DocumentManager.Open(szPath);
    }

    public static string NewFolder()
    {
        string szFolder = Path.Combine(Path.GetTempPath(), "gscad-tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(szFolder);
        return szFolder;
    }

    /// <summary>Runs the action with these answer lines as standard input and returns what it wrote.</summary>
    public static string Run(Action action, params string[] answers)
    {
        TextReader oldIn = Console.In;
        TextWriter oldOut = Console.Out;
        StringWriter output = new StringWriter();
        Console.SetIn(new StringReader(string.Join("\n", answers) + (answers.Length > 0 ? "\n" : "")));
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetIn(oldIn);
            Console.SetOut(oldOut);
        }
        return output.ToString();
    }
}
