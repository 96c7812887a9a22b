using System;
using System.Windows;
using CADFramework;

namespace ArcGIS.Forms
{
    /// <summary>
    /// Restores a dialog's last position and size from its WinInfo_* slot of the local settings
    /// and stores them back when it closes.
    /// </summary>
    internal static class WindowPosition
    {
        public static void Restore(Window window, ArcGISLocalSetting.WindowInformation winInfo)
        {
            // A slot stays null until its window has been closed once.
            if (winInfo == null)
                return;
            window.Left = winInfo.Left;
            window.Top = winInfo.Top;
            window.Width = winInfo.Width;
            window.Height = winInfo.Height;
        }

        public static void Store(Window window, Action<ArcGISLocalSetting.WindowInformation> setSlot)
        {
            setSlot(new ArcGISLocalSetting.WindowInformation
            {
                Left = window.Left,
                Top = window.Top,
                Width = window.ActualWidth,
                Height = window.ActualHeight
            });
            RxEntryPoint<ArcGISLocalSetting>.localSetting.SaveToXml();
        }
    }
}
