/*
 * Shows four checkboxes holding the current redirection mode flags, read from RedirHelper when the
 * dialog is built. OK writes the flags back by position and closes the window. Every close,
 * whether after OK or not, calls RedirHelper.OutputMode.
 */
using CADFramework;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Input;

namespace ExpressTools.Redir
{
    /// <summary>
    /// 描述几何裁剪图纸外图元时，是否勾寻找选项块的dlg
    /// </summary>
    public partial class RedirModeDlg : Window
    {
        public RedirModeDlg()
        {
            this.InitializeComponent();
            // The window's resources come from the shared translation table, which supplies
            // localized text.
            this.Resources = RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            // Checkbox i in chksContainer maps to index i of a four-element array, so the
            // container's children must all be CheckBoxes and there must be at most four of them.
            bool[] arrBoolValues = new bool[4];
            RedirHelper.GetCurBoolMode(arrBoolValues);

            for (int i = 0; i < chksContainer.Children.Count; i++)
            {
                (chksContainer.Children[i] as CheckBox).IsChecked = arrBoolValues[i];
            }
        }

        /// <summary>
        /// Keeps the bound commands enabled at all times.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }
        private void CommandBinding_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Btn_Help_Click(sender, e);
        }

        private void Btn_OK_Click(object sender, RoutedEventArgs e)
        {
            bool[] arrBoolValues = new bool[4];
            for (int i = 0; i < chksContainer.Children.Count; i++)
            {
                // An indeterminate checkbox (IsChecked null) is saved as false.
                arrBoolValues[i] = (chksContainer.Children[i] as CheckBox).IsChecked.GetValueOrDefault();
            }

            RedirHelper.WriteChkValue(arrBoolValues);
            this.Close();
        }

        private void Btn_Help_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Closed fires for OK and for any other close, so OutputMode runs in both cases, after
        /// WriteChkValue when OK was used.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            RedirHelper.OutputMode();
        }
    }
}
