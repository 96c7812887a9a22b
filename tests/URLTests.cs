using CADFramework;
using ExpressTools;
using ExpressTools.URLCommands;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;

namespace Tests;

public class URLTests
{
    // A line in model space and a circle in Layout1 carry pe_url URLs; the text in model space has none.
    const string Tagged = """
        <Drawing>
          <RegAppTable><RegAppTableRecord Name="PE_URL" /></RegAppTable>
          <BlockTable>
            <BlockTableRecord Name="*Model_Space">
              <Line Handle="A1" StartPoint="0,0,0" EndPoint="10,0,0">
                <XData><Value Code="1001">PE_URL</Value><Value Code="1000">http://a.example/one</Value><Value Code="1071">1</Value></XData>
              </Line>
              <DBText Handle="A2" Position="1,1,0" TextString="Plain" />
            </BlockTableRecord>
            <BlockTableRecord Name="*Paper_Space">
              <Circle Handle="A3" Center="5,5,0" Radius="2">
                <XData><Value Code="1001">PE_URL</Value><Value Code="1000">http://a.example/two</Value></XData>
              </Circle>
            </BlockTableRecord>
          </BlockTable>
        </Drawing>
        """;

    static void Open(string szXml)
    {
        Drawing.Open(szXml);
        // Initialize up to the licence check.
        Setting.InitEnvironment<ExpressToolsLocalSetting>(typeof(ExpressToolsCommand).Assembly);
        RxEntryPoint<ExpressToolsLocalSetting>.localSetting = (ExpressToolsLocalSetting)Setting.dictLocalSetting["ExpressTools"];
    }

    static Entity Get(string szHandle) => (Entity)Cad.HandleToObjectId(szHandle).GetObject(OpenMode.ForRead);

    [Fact]
    public void ShowURLsFindsTaggedEntitiesOfEveryLayoutAndRestoresTheView()
    {
        Open(Tagged);
        List<URLLstItem> lstItems = new List<URLLstItem>();
        Assert.True(URLHelper.FindURLs(lstItems));
        Assert.Equal(["Model Line http://a.example/one", "Layout1 Circle http://a.example/two"],
            lstItems.Select(item => item.LayoutName + " " + item.EntityType + " " + item.URLName));

        // The view stored before the list dialog comes back after it, whatever the dialog showed.
        Application.SetSystemVariable("ctab", "Layout1");
        URLHelper.StoreDrawing();
        Application.SetSystemVariable("ctab", "Model");
        URLHelper.RestoreDrawing();
        Assert.Equal("Layout1", Application.GetSystemVariable("ctab"));

        // No pe_url application, or no entity carrying it: nothing is found ("No URLs Found.").
        Open(Tagged.Replace("PE_URL", "OTHER"));
        Assert.False(URLHelper.FindURLs(lstItems = new List<URLLstItem>()));
        Open(Tagged.Replace("<Value Code=\"1001\">PE_URL", "<Value Code=\"1001\">OTHER"));
        Assert.False(URLHelper.FindURLs(lstItems));
        Assert.Empty(lstItems);
    }

    [Fact]
    public void ChURLsAndRepURLsSelectOnlyTaggedEntities()
    {
        Open(Tagged);
        ObjectId[] ids = null;
        // The action stands where TS_ChURLs and TS_RepURLs open their dialogs on the selection.
        Drawing.Run(() => URLHelper.PublicFunction((trans, selected) => ids = selected), "A1 A2 A3");
        Assert.Equal([Get("A1").ObjectId, Get("A3").ObjectId], ids);
    }

    [Fact]
    public void EditAndReplaceRewriteTheStoredURL()
    {
        Open(Tagged);
        List<URLLstItem> lstItems = new List<URLLstItem>();
        URLHelper.FindURLs(lstItems);

        // Replace... in the list dialog, then Edit... of the circle with the new text, as the dialogs' OK does.
        URLHelper.PublicFunction(lstItems, (ent, str) => URLHelper.ReplaceURL(ent, str, "a.example", "b.example"));
        URLHelper.PublicFunction([lstItems[1]], (ent, str) => URLHelper.ChangeURL(ent, "http://c.example"));
        Assert.Equal(["http://b.example/one", "http://c.example"], lstItems.Select(item => item.URLName));
        Assert.Equal([new TypedValue(1001, "PE_URL"), new TypedValue(1000, "http://b.example/one"), new TypedValue(1071, 1)],
            Get("A1").GetXDataForApplication("pe_url").AsArray());
        Assert.Equal("http://c.example", URLHelper.GetURL(Get("A3")));

        // An empty URL writes the application name alone, which removes the entity's pe_url data.
        URLHelper.ApplyNewURL(Get("A1"), "");
        Assert.Null(Get("A1").GetXDataForApplication("pe_url"));
    }
}
