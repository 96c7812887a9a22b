using System.Windows;
using CADFramework;

namespace ExpressTools
{
    /// <summary>
    /// ExpressToolsDesigner.xaml 的交互逻辑
    /// </summary>
    public partial class App : Application
    {
    }

}
