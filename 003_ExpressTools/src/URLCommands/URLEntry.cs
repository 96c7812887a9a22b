/*
 * Provides three commands over entities that carry pe_url extended data: listing them in a dialog,
 * replacing text inside their URLs, and editing the URLs of picked entities. Each command nests
 * the same three system-variable overrides around its work and hands the real work to URLHelper.
 */
using CADFramework;
using Gssoft.Gscad.DatabaseServices;
using System.Collections.Generic;
using SysVarOverwrite = CADFramework.Cad.SysVarOverwrite;

namespace ExpressTools.URLCommands
{
    public class URLEntry
    {
        /// <summary>
        /// Every layout is searched first, and with no hits a message is printed and no dialog
        /// opens. Otherwise StoreDrawing saves the current tab and viewport before the modal
        /// dialog, and RestoreDrawing reads them after it returns, so that pair must stay around
        /// ShowDialog.
        /// </summary>
        public void ShowURLs()
        {
            using (new SysVarOverwrite("cmdecho", 0))
            {
                using (new SysVarOverwrite("ucsfollow", 0))
                {
                    // The overrides are nested, so on disposal they unwind in reverse order,
                    // limcheck first.
                    using (new SysVarOverwrite("limcheck", 0))
                    {
                        var urlList = new List<URLLstItem>();
                        if (!URLHelper.FindURLs(urlList))
                        {
                            CadConsole.WriteLine(RxEntryPoint<ExpressToolsLocalSetting>.L("No URLs Found."));
                            return;
                        }
                        URLHelper.StoreDrawing();
                        ShowURLsDialog showURLsDlg = new(urlList);
                        showURLsDlg.ShowDialog();
                        URLHelper.RestoreDrawing();
                    }
                }
            }
        }

        public void RepURLs()
        {
            using (new SysVarOverwrite("cmdecho", 0))
            {
                using (new SysVarOverwrite("ucsfollow", 0))
                {
                    using (new SysVarOverwrite("limcheck", 0))
                    {
                        // PublicFunction prompts for entities and runs the replace routine inside
                        // one committed transaction.
                        URLHelper.PublicFunction(URLHelper.ReplaceURL);
                    }
                }
            }
        }

        public void ChURLs()
        {
            using (new SysVarOverwrite("cmdecho", 0))
            {
                using (new SysVarOverwrite("ucsfollow", 0))
                {
                    using (new SysVarOverwrite("limcheck", 0))
                    {
                        // Same flow as RepURLs, but each picked entity gets its own edit dialog.
                        URLHelper.PublicFunction(URLHelper.ChangeURL);
                    }
                }
            }
        }
    }
}
