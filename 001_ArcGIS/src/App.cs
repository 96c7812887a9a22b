using System.Windows;

namespace ArcGIS
{
    /// <summary>
    /// ArcGISDesigner.xaml 的交互逻辑
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
