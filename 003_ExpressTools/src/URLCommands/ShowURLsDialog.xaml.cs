/*
 * Lists URL items and lets the user show, edit or replace them. Each item is wrapped in a
 * ListViewItem whose double-click runs the same path as the Show button. Show hides this window,
 * calls ShowEntity for the selected item, then reopens the window as a modal dialog. Edit and
 * Replace pass the selected items to an EditURLsDialog or a RepURLsDialog through PopDlg, and the
 * keyboard command bindings route to these same handlers. Closing the window clears
 * URLHelper.CurShowDlg.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static ExpressTools.URLCommands.URLHelper;

using Entity = Gssoft.Gscad.DatabaseServices.Entity;

namespace ExpressTools.URLCommands
{
    /// <summary>
    /// ShowURLsDialog.xaml 的交互逻辑
    /// </summary>
    public partial class ShowURLsDialog : Window
    {
        /// <summary>
        /// Bound as the list's ItemsSource; each entry keeps its URLLstItem in Content, which the
        /// handlers cast back.
        /// </summary>
        private ObservableCollection<ListViewItem> URLListSource = new ObservableCollection<ListViewItem>();
        public ShowURLsDialog(List<URLLstItem> lst)
        {
            InitializeComponent();

            WindowStartupLocation = WindowStartupLocation.CenterScreen;

            //处理资源文件的多语言
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;

            for (int i = 0; i < lst.Count; i++)
            {
                ListViewItem lstItem = new ListViewItem();
                // The handler is attached per row, so double-clicks on empty list space do
                // nothing.
                lstItem.MouseDoubleClick += Item_MouseDoubleClick;
                lstItem.Content = lst[i];
                URLListSource.Add(lstItem);
            }
            URLList.ItemsSource = URLListSource;
        }

        private void Item_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            Btn_ShowURL_Click(sender, e);
        }

        private void Btn_ShowURL_Click(object sender, RoutedEventArgs e)
        {
            // Uses the single selected row; the Show button is enabled only for exactly one
            // selection, while its shortcut may come with none, which shows nothing.
            if (this.URLList.SelectedItem == null)
                return;
            URLLstItem item = (URLLstItem)((ListViewItem)this.URLList.SelectedItem).Content;

            // Hiding first takes the window off the screen while ShowEntity runs; ShowDialog then
            // brings it back modal, so this handler returns only after the window closes again.
            Hide();
            ShowEntity(item);
            ShowDialog();
        }

        private void Btn_EditOrReplace_Click(object sender, RoutedEventArgs e)
        {
            // The sender's Name is compared with btn_Edit and btn_Replace in PopEditOrReplaceDlg,
            // so only those two buttons open a dialog.
            PopEditOrReplaceDlg((sender as Button).Name);
        }

        private void PopEditOrReplaceDlg(string buttonName)
        {
            List<URLLstItem> selectedItems = new List<URLLstItem>();

            // Collects the Content of every selected row; Replace still opens with none selected,
            // passing an empty list.
            for (int i = 0; i < this.URLList.SelectedItems.Count; i++)
            {
                selectedItems.Add((URLLstItem)((ListViewItem)this.URLList.SelectedItems[i]).Content);

            }

            Window dialog;
            // The clicked button's name picks the dialog; any other name opens nothing, nor does
            // Edit with no row selected, as its dialog shows the first row's URL.
            if (buttonName == this.btn_Edit.Name && selectedItems.Count > 0)
                dialog = new EditURLsDialog(selectedItems);
            else if (buttonName == this.btn_Replace.Name)
                dialog = new RepURLsDialog(selectedItems);
            else
                return;
            PopDlg(this, dialog);
        }

        private void Btn_Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Btn_Help_Click(object sender, RoutedEventArgs e)
        {
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Any later reader of URLHelper.CurShowDlg finds no open dialog.
            URLHelper.CurShowDlg = null;
            resetSuccess = false;
            if (resetSuccess)
            {
                RestoreDrawing();
            }
        }

        #region Binding
        /// <summary>
        /// Every bound command is always enabled; the handlers themselves check for an empty
        /// selection where it matters.
        /// </summary>
        private void CommandBinding_CanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            e.CanExecute = true;
        }

        private void CommandBinding_Show_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Btn_ShowURL_Click(sender, e);
        }

        private void CommandBinding_Edit_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            // The keyboard Edit and Replace commands pass the button names directly, so they go
            // through the same selection checks as clicking.
            PopEditOrReplaceDlg(this.btn_Edit.Name);
        }
        private void CommandBinding_Replace_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            PopEditOrReplaceDlg(this.btn_Replace.Name);
        }
        private void CommandBinding_Close_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Btn_Close_Click(sender, e);
        }

        private void CommandBinding_Help_Executed(object sender, ExecutedRoutedEventArgs e)
        {
            Btn_Help_Click(sender, e);
        }
        #endregion
    }
}
