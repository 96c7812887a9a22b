using System.Windows;
using System.Windows.Controls;
using ArcGIS.CoordinateSystem;

namespace ArcGIS.Forms
{
    /// <summary>
    /// CoordinateSystemSelector.xaml 的交互逻辑
    /// Picks one system from the projected or the geographic list.
    /// </summary>
    public partial class CoordinateSystemSelector : Window
    {
        public XmlCoordinateSystem CrdnSystem { get; private set; }

        public CoordinateSystemSelector()
        {
            InitializeComponent();
            lst_projected.ItemsSource = ArcGISCommand.ProjectedCoordinate;
            lst_geographic.ItemsSource = ArcGISCommand.GeographicCoordinate;
        }

        private void Lst_crdn_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            txt_information.Text = ((sender as ListBox).SelectedItem as XmlCoordinateSystem)?.Information;
        }

        /// <summary>
        /// The selection of the list on the open tab is taken; with none the dialog stays open.
        /// </summary>
        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            CrdnSystem = (tab_crdnType.SelectedIndex == 0 ? lst_projected : lst_geographic).SelectedItem as XmlCoordinateSystem;
            if (CrdnSystem == null)
                return;
            DialogResult = true;
        }
    }
}
