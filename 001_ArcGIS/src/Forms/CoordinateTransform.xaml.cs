using System.IO;
using System.Windows;
using ArcGIS.CoordinateSystem;
using CADFramework;

namespace ArcGIS.Forms
{
    /// <summary>
    /// CoordinateTransform.xaml 的交互逻辑
    /// Asks for the coordinate system and the drawing file the current GIS data is written to.
    /// </summary>
    public partial class CoordinateTransform : Window
    {
        public XmlCoordinateSystem OutputCrdn { get; private set; }

        public string FileSavePath { get; private set; }

        /// <summary>
        /// The file defaults to "&lt;drawing&gt;_transformed.dwg" beside the saved drawing.
        /// </summary>
        public CoordinateTransform(string szCurrentCsName)
        {
            InitializeComponent();
            txt_currentCrdn.Text = szCurrentCsName;
            txt_filePath.Text = Path.Combine(CadDocument.DocumentPath, CadDocument.DocumentNameWithoutExtension + "_transformed.dwg");
        }

        private void Btn_selectCrdn_Click(object sender, RoutedEventArgs e)
        {
            CoordinateSystemSelector coordinateSelector = new CoordinateSystemSelector { Owner = this };
            if (coordinateSelector.ShowDialog().GetValueOrDefault() == false)
                return;
            OutputCrdn = coordinateSelector.CrdnSystem;
            txt_outputCrdn.Text = OutputCrdn.CoordinateSystemName;
        }

        private void Btn_browse_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog saveFileDialog = new System.Windows.Forms.SaveFileDialog
            {
                Filter = "DWG(*.dwg)|*.dwg",
                FileName = txt_filePath.Text
            };
            if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                txt_filePath.Text = saveFileDialog.FileName;
        }

        /// <summary>
        /// Both an output system and a file are needed; without them the dialog stays open.
        /// </summary>
        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            if (OutputCrdn == null || string.IsNullOrWhiteSpace(txt_filePath.Text))
                return;
            FileSavePath = txt_filePath.Text;
            DialogResult = true;
        }
    }
}
