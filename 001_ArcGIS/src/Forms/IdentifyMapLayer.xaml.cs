/*
 * Shows the results of an identify on a map service. A combo box lists the result layer names, and
 * picking one rebuilds the grid from that layer's features, one row per feature. The window title
 * is the map name, and its position is kept in the local settings between openings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using CADFramework;

namespace ArcGIS.Forms
{
    /// <summary>
    /// IdentifyMapLayer.xaml 的交互逻辑
    /// </summary>
    public partial class IdentifyMapLayer : Window
    {
        private readonly Dictionary<string, List<object>> m_dicResults;

        /// <summary>
        /// dicResults holds, per service layer name, one attribute object (field name to value)
        /// per feature found.
        /// </summary>
        public IdentifyMapLayer(string szMapName, Dictionary<string, List<object>> dicResults)
        {
            InitializeComponent();
            Title = szMapName;
            m_dicResults = dicResults;
            cmb_layers.ItemsSource = dicResults.Keys.ToList();
            // Setting SelectedIndex raises SelectionChanged, which fills the grid for the first
            // layer.
            cmb_layers.SelectedIndex = 0;
        }

        /// <summary>
        /// Shows the chosen layer's features as rows, one column per field.
        /// </summary>
        private void Cmb_layers_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            DataTable dt = new DataTable();
            // Each feature is cast to IDictionary<string, object>, so the objects in dicResults
            // must implement it. Columns are added as new field names appear, and a feature
            // lacking a field keeps DBNull there.
            foreach (IDictionary<string, object> feature in m_dicResults[(string)cmb_layers.SelectedItem])
            {
                DataRow dr = dt.NewRow();
                foreach (KeyValuePair<string, object> attribute in feature)
                {
                    if (!dt.Columns.Contains(attribute.Key))
                        dt.Columns.Add(attribute.Key);
                    dr[attribute.Key] = attribute.Value ?? DBNull.Value;
                }
                dt.Rows.Add(dr);
            }
            dataGrd_results.ItemsSource = dt.DefaultView;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowPosition.Restore(this, RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_IdentifyMapLayer);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowPosition.Store(this, winInfo => RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_IdentifyMapLayer = winInfo);
        }
    }
}
