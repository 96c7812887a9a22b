/*
 * Edits the URL of either one entity or a list of URL items, and the constructor used decides
 * which. The entity form shows the entity's URL, and Ok calls ApplyNewURL. The item forms show the
 * first item's URL, and Ok applies ChangeURL to every item through PublicFunction. Both buttons
 * close the window through PopWndClose.
 */
using static ExpressTools.URLCommands.URLHelper;
using Gssoft.Gscad.DatabaseServices;
using System.Collections.Generic;

using System.Windows;

namespace ExpressTools.URLCommands
{
    /// <summary>
    /// EditURLsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class EditURLsDialog : Window
    {
        private List<URLLstItem> itemList = null;
        /// <summary>
        /// Set only by the entity constructor; Ok checks it first, so it takes precedence over
        /// itemList.
        /// </summary>
        private Entity urlEnt = null;
        public EditURLsDialog(Entity ent)
        {
            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            InitializeComponent();
            urlEnt = ent;
            this.txtBox_ChURL.Text = GetURL(ent);
        }

        public EditURLsDialog(List<URLLstItem> items)
        {
            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            InitializeComponent();
            itemList = items;
            // items must hold at least one entry, or indexing it throws.
            this.txtBox_ChURL.Text = items[0].URLName;
        }

        public EditURLsDialog(URLLstItem item)
        {
            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            InitializeComponent();
            itemList = new List<URLLstItem>();
            itemList.Add(item);

            this.txtBox_ChURL.Text = item.URLName;
        }

        private void Btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            if (urlEnt != null)
                ApplyNewURL(urlEnt, this.txtBox_ChURL.Text);
            else
            {
                if (itemList != null)
                    PublicFunction(itemList, (ent, str) => { return ChangeURL(ent, this.txtBox_ChURL.Text); });
            }
            PopWndClose(this);
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            PopWndClose(this);
        }
    }
}
