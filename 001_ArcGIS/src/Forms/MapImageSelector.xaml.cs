using System.Linq;
using System.Windows;
using ArcGIS.WorldMapImage;

namespace ArcGIS.Forms
{
    /// <summary>
    /// MapImageSelector.xaml 的交互逻辑
    /// A gallery of the world map services to add as a map layer.
    /// </summary>
    public partial class MapImageSelector : Window
    {
        private const string MapServiceUri = "https://services.arcgisonline.com/ArcGIS/rest/services/{0}/MapServer";

        public string MapUri { get; private set; }

        public string AboutMapUrl { get; private set; }

        public MapImageSelector()
        {
            InitializeComponent();
            lst_maps.ItemsSource = new[] { "World_Imagery", "World_Street_Map", "World_Topo_Map" }.Select(szService => new MapImageSample
            {
                Name = szService.Replace('_', ' '),
                MapUri = ArcGIS.Common.NetHelper.OnlineUrl(string.Format(MapServiceUri, szService))
            }).ToList();
        }

        /// <summary>
        /// With no map chosen the dialog stays open.
        /// </summary>
        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            if (!(lst_maps.SelectedItem is MapImageSample mapSample))
                return;
            MapUri = mapSample.MapUri;
            AboutMapUrl = mapSample.AboutMapUrl;
            DialogResult = true;
        }
    }
}
