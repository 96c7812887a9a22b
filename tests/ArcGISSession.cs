using System.Diagnostics;
using System.Reflection;
using ArcGIS;
using ArcGIS.Common;
using CADFramework;

namespace Tests;

/// <summary>The ArcGIS server replacement in a process of its own, on a free port of 127.0.0.1.</summary>
public sealed class LocalServer : IDisposable
{
    readonly Process m_process;

    public LocalServer(params string[] args)
    {
        ProcessStartInfo info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ArcGISServer.dll"));
        args.ToList().ForEach(info.ArgumentList.Add);
        m_process = Process.Start(info);
        Url = m_process.StandardOutput.ReadLine().Replace("Listening on ", "");
    }

    public string Url { get; }

    public void Dispose()
    {
        m_process.Kill();
        m_process.WaitForExit();
    }
}

/// <summary>
/// ArcGIS started on a drawing as the host starts it: Initialize runs up to the palette, which
/// cannot be made here; then the settings behind the licence check are handed on. Dispose stops
/// the plug-in's document reactor, as Terminate would.
/// </summary>
public sealed class ArcGISSession : IDisposable
{
    public ArcGISSession(string szXml, string szServerUrl = null)
    {
        Drawing.Open(szXml);
        Output = Drawing.Run(() => Assert.Throws<TypeInitializationException>(new ArcGISCommand().Initialize));
        RxEntryPoint<ArcGISLocalSetting>.localSetting = (ArcGISLocalSetting)Setting.dictLocalSetting["ArcGIS"];
        RxEntryPoint<ArcGISLocalSetting>.localSetting.OnlineServer = szServerUrl;
    }

    /// <summary>What Initialize wrote.</summary>
    public string Output { get; }

    public void Dispose()
    {
        DocReactor reactor = (DocReactor)typeof(ArcGISCommand).GetField("m_docReactor", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        foreach (FieldInfo handlers in typeof(DocReactor).GetFields(BindingFlags.NonPublic | BindingFlags.Instance))
        {
            handlers.SetValue(reactor, null);
        }
    }
}
