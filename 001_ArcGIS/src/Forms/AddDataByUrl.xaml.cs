/*
 * Dialog that takes a data URL. On Add, for a document with an entry in
 * ArcGISCommand.ArcGISInfoDic, it saves the URL and whether the URL names a MapServer, then closes
 * with DialogResult true so callers can read Url and IsAddMapLayer.
 */
using CADFramework;
using Gssoft.Gscad.Runtime;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ArcGIS.Forms
{
    /// <summary>
    /// AddDataByUrl.xaml 的交互逻辑
    /// </summary>
    public partial class AddDataByUrl : Window
    {
        /// <summary>
        /// 是否添加为瓦片图层
        /// </summary>
        public bool IsAddMapLayer { get; set; }
        public string Url { get; set; }

        public AddDataByUrl()
        {
            InitializeComponent();
            Resources = RxEntryPoint<ArcGISLocalSetting>.lanSetting.TransTable;

        }

        public void Btn_add_Click(object sender, RoutedEventArgs e)
        {
            // If the active document's path has no entry, the click does nothing and the dialog
            // stays open.
            if (!ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
            {
                return;
            }

            // The match is case-sensitive, so "/mapserver" leaves the flag false.
            if (txt_dataUrl.Text.Contains("/MapServer"))
            {
                this.IsAddMapLayer = true;
            }
            else
            {
                this.IsAddMapLayer = false;
            }

            this.Url = txt_dataUrl.Text;
            DialogResult = true;
            Close();
        }
        public void Btn_cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();

        }
    }
}
