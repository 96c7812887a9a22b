/*
 * Registers the plug-in's command-line commands with the CAD host. Each method marked with
 * CommandMethod hands a lambda to the inherited RunCommand, and that lambda calls one tool's entry
 * point and returns 0. The class supplies its assembly and application ID through overrides, and
 * it names ExpressToolsLocalSetting as its settings type, so the base class can reach all three.
 * The commands keep no state of their own: each call builds a fresh tool object or calls a static
 * helper.
 */
using CADFramework;
using Gssoft.Gscad.ApplicationServices;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System.Reflection;
using System.Xml.Serialization;
using Gssoft.Gscad.Colors;

namespace ExpressTools
{
    public class ExpressToolsCommand : RxEntryPoint<ExpressToolsLocalSetting>
    {
        public override Assembly assembly() => Assembly.GetExecutingAssembly();

        public override ApplicationSoftID appId() => ApplicationSoftID.kExpressTools;

        [CommandMethod("TS_TSPACEINVADERS")]
        public void CheckOverlapping() => RunCommand(() => { TSpaceInvaders.ExecuteCalc(); return 0; });

        [CommandMethod("TS_Propulate")]
        public void PropulateFunc() => RunCommand(() => { new ExpressTools.Propulate.PropulateEntry().Propulate(); return 0; });

        [CommandMethod("TS_Gatte")]
        public void NewGatte() => RunCommand(() => { new Gatte().GatteEntry(); return 0; });

        [CommandMethod("TS_ShowURLs")]
        public void ShowURLs() => RunCommand(() => { new ExpressTools.URLCommands.URLEntry().ShowURLs(); return 0; });

        [CommandMethod("TS_ChURLs")]
        public void ChURLs() => RunCommand(() => { new ExpressTools.URLCommands.URLEntry().ChURLs(); return 0; });

        [CommandMethod("TS_RepURLs")]
        public void RepURLs() => RunCommand(() => { new ExpressTools.URLCommands.URLEntry().RepURLs(); return 0; });

        [CommandMethod("TS_RedirMode")]
        public void RedirMode() => RunCommand(() => { ExpressTools.Redir.RedirHelper.RedirMode(); return 0; });
        /// <summary>
        /// The hyphen-prefixed name registers a second command, which calls the separate _RedirMode
        /// helper instead of RedirMode.
        /// </summary>
        [CommandMethod("-TS_RedirMode")]
        public void _RedirMode() => RunCommand(() => { ExpressTools.Redir.RedirHelper._RedirMode(); return 0; });
        [CommandMethod("TS_Redir")]
        public void RedirFunc() => RunCommand(() => { ExpressTools.Redir.RedirHelper.RedirEntry(); return 0; });
    }
}
