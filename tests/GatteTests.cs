using CADFramework;
using ExpressTools;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;

namespace Tests;

public class GatteTests
{
    // Two inserts of B (tags NAME, NO), one of C (tag NAME), a block D with no insert and a loose
    // line. The first B's NAME attribute covers 0..7.5, 2..4.5.
    const string Xml = """
        <Drawing>
          <BlockTable>
            <BlockTableRecord Name="B">
              <AttributeDefinition Tag="NAME" Position="0,2,0" />
              <AttributeDefinition Tag="NO" Position="0,-4,0" />
              <Line StartPoint="0,0,0" EndPoint="10,0,0" />
            </BlockTableRecord>
            <BlockTableRecord Name="C">
              <AttributeDefinition Tag="NAME" Position="0,2,0" />
            </BlockTableRecord>
            <BlockTableRecord Name="D" />
            <BlockTableRecord Name="*Model_Space">
              <BlockReference Name="B" Position="0,0,0">
                <AttributeReference Tag="NAME" TextString="Ann" Position="0,2,0" />
                <AttributeReference Tag="NO" TextString="1" Position="0,-4,0" />
              </BlockReference>
              <BlockReference Name="B" Position="50,0,0">
                <AttributeReference Tag="NAME" TextString="Bob" Position="50,2,0" />
                <AttributeReference Tag="NO" TextString="2" Position="50,-4,0" />
              </BlockReference>
              <BlockReference Name="C" Position="100,0,0">
                <AttributeReference Tag="NAME" TextString="Cy" Position="100,2,0" />
              </BlockReference>
              <Line StartPoint="0,-20,0" EndPoint="10,-20,0" />
            </BlockTableRecord>
          </BlockTable>
        </Drawing>
        """;

    /// <summary>Starts as Initialize does up to the licence check, then runs TS_Gatte's body.</summary>
    static string Gatte(params string[] answers)
    {
        Drawing.Open(Xml);
        Setting.InitEnvironment<ExpressToolsLocalSetting>(typeof(ExpressToolsCommand).Assembly);
        RxEntryPoint<ExpressToolsLocalSetting>.localSetting = (ExpressToolsLocalSetting)Setting.dictLocalSetting["ExpressTools"];
        return Drawing.Run(() => new Gatte().GatteEntry(), answers);
    }

    /// <summary>TAG=text of every attribute, insert by insert in drawing order.</summary>
    static string Texts()
    {
        Database db = Application.DocumentManager.MdiActiveDocument.Database;
        using Transaction trans = db.TransactionManager.StartTransaction();
        BlockTableRecord ms = (BlockTableRecord)trans.GetObject(((BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead))[BlockTableRecord.ModelSpace], OpenMode.ForRead);
        return string.Join(" ", ms.Cast<ObjectId>().Select(id => trans.GetObject(id, OpenMode.ForRead)).OfType<BlockReference>().Select(br => string.Join(",",
            br.AttributeCollection.Cast<ObjectId>().Select(id => (AttributeReference)trans.GetObject(id, OpenMode.ForRead)).Select(a => a.Tag + "=" + a.TextString))));
    }

    [Fact]
    public void PickOnAttributeChangesItInEveryInsertOfTheBlock()
    {
        string szOut = Gatte("1,3", "X", "");

        Assert.Equal("NAME=X,NO=1 NAME=X,NO=2 NAME=Cy", Texts());
        Assert.Contains("Block:B      Attribute tag:NAME", szOut);
        Assert.Contains("2 attribute(s) changed.", szOut);
    }

    [Fact]
    public void BlockKeywordAsksAgainUntilAnInsertThenNoChangesOnlyTheSelected()
    {
        // A line, then a block with no insert, are refused; b finds B, the tag is typed, and No
        // narrows the change to the second B picked on its attribute.
        string szOut = Gatte("5,-20", "Block", "D", "Block", "b", "no", "X", "No", "51,3");

        Assert.Contains("Selected item not an INSERT", szOut);
        Assert.Equal(3, szOut.Split("Select block or attribute").Length - 1);
        Assert.Equal("NAME=Ann,NO=1 NAME=Bob,NO=X NAME=Cy", Texts());
        Assert.Contains("1 attribute(s) changed.", szOut);
    }
}
