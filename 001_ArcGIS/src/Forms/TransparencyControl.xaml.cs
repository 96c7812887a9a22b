using System;
using System.Windows;
using System.Windows.Controls.Primitives;
using ArcGIS.WorldMapImage;
using CADFramework;

namespace ArcGIS.Forms
{
    /// <summary>
    /// TransparencyControl.xaml 的交互逻辑
    /// </summary>
    public partial class TransparencyControl : Window
    {
        private JsonMapImageDetail m_mapDetail;
        private bool m_bIsDragging;

        public TransparencyControl(JsonMapImageDetail mapDetail)
        {
            InitializeComponent();
            // The layer is taken only after the slider shows its value, so that showing it
            // changes nothing.
            sld_transparency.Value = mapDetail.Transparency;
            m_mapDetail = mapDetail;
        }

        /// <summary>
        /// Sets the layer's transparency (0 to 100) and that of each of its tile maps. While
        /// bIsDragging is true only the values change; otherwise a visible layer is redrawn in
        /// every viewport.
        /// </summary>
        public static void AdjustTransparency(JsonMapImageDetail mapDetail, int iTransparency, bool bIsDragging)
        {
            mapDetail.Transparency = iTransparency;
            foreach (TileMap tileMap in mapDetail.TileMapDic.Values)
            {
                tileMap.MapTransparency = iTransparency;
                // A hidden layer keeps the value for its next draw.
                if (!bIsDragging && mapDetail.Visible)
                    _ = tileMap.DrawTransientImageAsync(true, CadDocument.FullPath);
            }
        }

        private void Sld_transparency_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (m_mapDetail != null)
                AdjustTransparency(m_mapDetail, Convert.ToInt32(e.NewValue), m_bIsDragging);
        }

        private void Sld_transparency_DragStarted(object sender, DragStartedEventArgs e)
        {
            m_bIsDragging = true;
        }

        private void Sld_transparency_DragCompleted(object sender, DragCompletedEventArgs e)
        {
            m_bIsDragging = false;
            AdjustTransparency(m_mapDetail, Convert.ToInt32(sld_transparency.Value), false);
        }

        private void Window_Deactivated(object sender, EventArgs e)
        {
            Close();
        }
    }
}
