/*
 * Find-and-replace dialog for URLs with two modes, set by the constructor. Given a string list, Ok
 * only appends the find text and then the replace text to that list, which belongs to the caller.
 * Given URL items, Ok runs ReplaceURL over each of them through PublicFunction. Cancel closes
 * without changes in either mode.
 */
using static ExpressTools.URLCommands.URLHelper;
using Gssoft.Gscad.DatabaseServices;
using System.Collections.Generic;
using System.Windows;

namespace ExpressTools.URLCommands
{
    /// <summary>
    /// RepURLsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class RepURLsDialog : Window
    {
        private List<URLLstItem> itemList = null;
        /// <summary>
        /// When set, it takes precedence over itemList in Ok.
        /// </summary>
        private List<string> textLst = null;
        public RepURLsDialog(List<URLLstItem> items)
        {
            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            InitializeComponent();
            itemList = items;
        }

        public RepURLsDialog(URLLstItem item)
        {
            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            InitializeComponent();
            itemList = new List<URLLstItem>();
            itemList.Add(item);
        }

        public RepURLsDialog(List<string> strLst)
        {
            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            InitializeComponent();
            textLst = strLst;
        }

        private void Btn_Ok_Click(object sender, RoutedEventArgs e)
        {
            if (textLst != null)
            {
                // The find text goes in first and the replacement second, after any entries the
                // list already held; both are added even when empty.
                textLst.Add(this.txtBox_FindWhat.Text);
                textLst.Add(this.txtBox_ReplaceWith.Text);
            }
            else
            {
                // An empty find text makes Ok close without replacing anything; an empty
                // replacement is allowed.
                if (!string.IsNullOrEmpty(this.txtBox_FindWhat.Text))
                {
                    string oldStr = this.txtBox_FindWhat.Text;
                    string newStr = this.txtBox_ReplaceWith.Text;
                    // The texts are copied into locals first, and the lambda passes each item's
                    // own string along with them to ReplaceURL.
                    PublicFunction(itemList, (ent, str) => { return ReplaceURL(ent, str, oldStr, newStr); });
                }
            }
            PopWndClose(this);
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            PopWndClose(this);
        }
    }
}
