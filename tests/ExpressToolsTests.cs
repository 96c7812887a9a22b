/*
 * Starts the express tools plug-in under an expired licence and checks that its commands are
 * blocked, then round-trips a Propulate template through its save and read helpers.
 */
using CADFramework;
using ExpressTools;
using ExpressTools.Propulate;

namespace Tests;

public class ExpressToolsTests
{
    [Fact]
    public void StartReadsConfigAndLicenceBlocksCommands()
    {
        Drawing.Open("<Drawing />");
        ExpressToolsCommand plugIn = new ExpressToolsCommand();
        // Initialize reads the settings and runs the licence check, which prints the licence
        // message.
        string szStart = Drawing.Run(plugIn.Initialize);
        // A command must not run: with no answers on standard input it would be cancelled, not
        // print the licence message.
        string szCommand = Drawing.Run(plugIn.NewGatte);

        ExpressToolsLocalSetting setting = Assert.IsType<ExpressToolsLocalSetting>(Setting.dictLocalSetting["ExpressTools"]);
        Assert.EndsWith(Path.Combine("Company", "Product", "ExpressTools", "Setting.xml"), setting.SettingFile);
        Assert.True(Directory.Exists(setting.SettingPath));
        Assert.Contains("试用期已过", szStart);
        // The command prints the same text as start-up, so the licence check stops it before any
        // prompt.
        Assert.Equal(szStart, szCommand);
        Assert.Equal(ApplicationAuthorization.kExpired, RxEntryPoint<ExpressToolsLocalSetting>.authorType);

        // Behind the check: no language table loads here, so L() gives back its key.
        RxEntryPoint<ExpressToolsLocalSetting>.lanSetting = Setting.dictLanSetting["ExpressTools"];
        Assert.Equal("IDK_Yes_Local", ExpressToolsLocalSetting.L("IDK_Yes_Local"));
    }

    [Fact]
    public void TemplateReadsBackAsWritten()
    {
        TemplateInfor written = new TemplateInfor
        {
            Title = "T",
            Author = "@[TB.AUTHOR]",
            Comments = "first line\r\nsecond line\r\n",
            RevisionNumber = "7",
            Custom1a = "Client",
            Custom1b = "ACME",
            Custom3a = "Site",
        };
        string szPath = Path.Combine(Drawing.NewFolder(), "t.prp");

        // The template is saved to a file and then read back into a fresh instance, with the last
        // argument false.
        Assert.True(PropulateHelper.SaveTemplateInfor(szPath, written));
        TemplateInfor read = new TemplateInfor();
        Assert.True(PropulateHelper.GetTemplateInfor(szPath, read, false));

        foreach (var property in typeof(TemplateInfor).GetProperties())
        {
            // Every public property, including comments with their line breaks, must read back
            // equal.
            Assert.Equal(property.GetValue(written), property.GetValue(read));
        }
        // The custom table pairs each name with its value; Site was given no value and reads back
        // as empty.
        Assert.Equal(new Dictionary<string, string> { ["Client"] = "ACME", ["Site"] = "" }, read.CustomPropertyTable);
    }
}
