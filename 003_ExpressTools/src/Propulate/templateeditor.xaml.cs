/*
 * A WPF window for editing a template of summary and custom fields. A baseline copy is loaded from
 * the template path, and an editable clone of it is bound to the Summary and Custom tabs. Menu
 * actions that replace the content (New, Open) go through HasTemplateModified, which compares the
 * two copies by reflection and offers to save first. Saving reloads the baseline. A path chosen by
 * Make Active is only recorded, and OK applies it after the main save succeeds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

using ExpressTools.Propulate;

namespace ExpressTools.Propulate
{
    public partial class TemplateEditor : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Edited copy, always a clone of OriginalTemplateInfor and the DataContext of both tabs.
        /// </summary>
        private TemplateInfor CurrentTemplateInfor;
        /// <summary>
        /// Baseline that HasContentChanged compares the edited copy against; RefreshCurrentTemplate
        /// fills it in place from the current path.
        /// </summary>
        private TemplateInfor OriginalTemplateInfor;
        /// <summary>
        /// Attribute names offered in cmb_blockRefAtt, read once from the open drawing's database.
        /// </summary>
        private Dictionary<string, string> blockRefAttDic;
        /// <summary>
        /// Path recorded by Make Active Template; it is applied only when OK is clicked.
        /// </summary>
        private string newActivePath;

        public event PropertyChangedEventHandler PropertyChanged;

        private string currentTemplatePath = "";

        public string CurrentTemplatePath
        {
            get
            { return currentTemplatePath; }

            // The change notification is raised even when the value is unchanged; the IsEnabled
            // binding set up in the constructor depends on it.
            set
            {
                currentTemplatePath = value;
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, new PropertyChangedEventArgs("CurrentTemplatePath"));
                }
            }
        }

        #region Custom Methods
        /// <summary>
        /// Each name is inserted as text through ToString, so renaming a member changes the marks
        /// it produces.
        /// </summary>
        public enum ExtraMarkType { XREFLIST, FONTLIST, IMAGELIST };

        #region Containers

        public TemplateEditor()
        {
            InitializeComponent();
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Height = 580;
            Width = 400;
            // Replaces the window's resource dictionary with the localisation table.
            Resources = CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.lanSetting.TransTable;
            CurrentTemplatePath = PropulateHelper.GetDefaultTemplatePath();
            OriginalTemplateInfor = new TemplateInfor();
            // Must follow the creation of OriginalTemplateInfor, because RefreshCurrentTemplate
            // fills that object rather than creating one.
            RefreshCurrentTemplate();

            //userAttributeList
            if (blockRefAttDic == null) { blockRefAttDic = PropulateHelper.GetBlockRefAttDic(CADFramework.Cad.Database); }
            cmb_blockRefAtt.DataContext = blockRefAttDic;

            //menu items menuItem_MakeActiveTemplate: is only enabled when CurrentTemplatePath != null or ""
            Binding IsEnabledBinding = new Binding();
            IsEnabledBinding.Source = this;
            IsEnabledBinding.Path = new PropertyPath("CurrentTemplatePath");
            IsEnabledBinding.UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged;
            IsEnabledBinding.Converter = new StrToBoolConverter();
            menuItem_MakeActiveTemplate.SetBinding(IsEnabledProperty, IsEnabledBinding);
        }
        #endregion

        #region UI Control Methods

        void RefreshCurrentTemplate()
        {
            if (!String.IsNullOrEmpty(CurrentTemplatePath))
            {
                // Reassigning the property raises PropertyChanged, so the Save handlers, which set
                // the backing field directly, still update the bound menu item.
                CurrentTemplatePath = CurrentTemplatePath;
                PropulateHelper.GetTemplateInfor(CurrentTemplatePath, OriginalTemplateInfor, true);
            }

            // Editing a clone keeps the baseline intact for HasContentChanged.
            CurrentTemplateInfor = OriginalTemplateInfor.Clone();
            tabSummary.DataContext = CurrentTemplateInfor;
            tabCustom.DataContext = CurrentTemplateInfor;
        }

        /// <summary>
        /// Determines where the OriginalTmplateInfor is same with the CurentTemplateInfor
        /// </summary>
        bool HasContentChanged(TemplateInfor tplOriginal, TemplateInfor tplCurrent)
        {
            // Each public property is compared by its ToString text, and the method returns true
            // at the first one that differs.
            PropertyInfo[] pInfors = typeof(TemplateInfor).GetProperties();

            foreach (PropertyInfo pInfor in pInfors)
            {
                string strOriginal = pInfor.GetValue(tplOriginal).ToString();
                string strCurrent = pInfor.GetValue(tplCurrent).ToString();
                if (strOriginal != strCurrent) { return true; }
            }

            return false;
        }

        /// <summary>
        /// Runs TemplateModMethod right away if nothing changed. With edits it asks the user:
        /// Cancel does nothing, No discards the edits, and Yes saves first and stops if the save
        /// fails.
        /// </summary>
        void HasTemplateModified(Action TemplateModMethod)
        {
            if (!HasContentChanged(OriginalTemplateInfor, CurrentTemplateInfor))
            {
                TemplateModMethod();
                return;
            }

            MessageBoxResult r = MessageBox.Show(CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Save Changes?"), CADFramework.RxEntryPoint<ExpressToolsLocalSetting>.L("Propulate Alert"), MessageBoxButton.YesNoCancel, MessageBoxImage.Warning);

            if (r == MessageBoxResult.Cancel) { return; }

            if (r == MessageBoxResult.Yes)//SaveMethod if yes
            {
                if (!PropulateHelper.SaveOrSaveAs(currentTemplatePath, CurrentTemplateInfor)) { return; }
            }

            TemplateModMethod();
        }

        void InsertExtraMark(string szExtraMark)
        {
            // Does nothing unless a TextBox holds keyboard focus.
            if (Keyboard.FocusedElement is TextBox tb)
            {
                int iStart = tb.SelectionStart;
                // Example: with text "ab" and the caret at 1, the mark XREFLIST gives
                // "a@[XREFLIST]b", and the caret moves to 1 + 11 = 12, just after the mark.
                string szMarkFieldValue = "@[" + szExtraMark + "]";
                tb.Text = tb.Text.Insert(iStart, szMarkFieldValue);
                tb.SelectionStart = iStart + szMarkFieldValue.Length;
            }
        }

        /// <summary>
        /// Recurses only into Panel children; any other element, such as a Border or
        /// ContentControl, gets UIMethod itself and its content is not searched.
        /// </summary>
        void CheckChildUI(UIElement uiElement, Action<UIElement> UIMethod)
        {
            if (uiElement is Panel panel)
            {
                for (int i = 0; i < panel.Children.Count; i++)
                {
                    CheckChildUI(panel.Children[i], UIMethod);
                }
            }
            else//final res
            {
                UIMethod(uiElement);
            }
        }

        void ClearAllText(UIElement uiElement)
        {
            void ClearTextBoxText(UIElement temp)
            {
                if (temp is TextBox textBox) { textBox.Clear(); }
            }

            CheckChildUI(uiElement, ClearTextBoxText);
        }

        #endregion
        #endregion

        #region Control Events

        #region Menu Event

        private void MenuItem_NewTemplate_Click(object sender, RoutedEventArgs e)
        {
            void NewTemplateMethod()
            {
                // Clears the TextBoxes directly, then installs a fresh empty baseline so the bound
                // clone starts blank.
                ClearAllText(gridSummary);
                ClearAllText(pnlCustom);
                // An empty path disables Make Active Template through the binding and makes the
                // next Save prompt for a new file.
                CurrentTemplatePath = "";

                OriginalTemplateInfor = new TemplateInfor();
                RefreshCurrentTemplate();
            }

            HasTemplateModified(NewTemplateMethod);
        }

        private void MenuItem_OpenTemplate_Click(object sender, RoutedEventArgs e)
        {
            void OpenTemplateMethod()
            {
                string szPath = PropulateHelper.SelectTemplate(CurrentTemplatePath);
                // An empty result means the user cancelled the selection, and the loaded template
                // is kept.
                if (szPath == "") { return; }
                CurrentTemplatePath = szPath;
                RefreshCurrentTemplate();
            }
            HasTemplateModified(OpenTemplateMethod);
        }

        private void MenuItem_SaveTemplate_Click(object sender, RoutedEventArgs e)
        {
            // With no path yet, saving turns into Save As, where an empty returned path means the
            // dialog was cancelled.
            if (string.IsNullOrEmpty(currentTemplatePath))
            {
                currentTemplatePath = PropulateHelper.SaveAsNewTemplate(CurrentTemplateInfor, "");
                if (currentTemplatePath == "") { return; }
            }
            else
            {
                if (PropulateHelper.SaveTemplateInfor(currentTemplatePath, CurrentTemplateInfor) != true) { return; }
            }
            // Reloading from disk resets the baseline to the saved content, so later edits are
            // compared against it. A cancelled or failed save returns before it and keeps the edits.
            RefreshCurrentTemplate();
        }

        private void MenuItem_SaveAs_Click(object sender, RoutedEventArgs e)
        {
            // Offers the current path as the starting point of the dialog.
            string szPath = PropulateHelper.SaveAsNewTemplate(CurrentTemplateInfor, CurrentTemplatePath);
            if (szPath == "") { return; }
            currentTemplatePath = szPath;
            RefreshCurrentTemplate();
        }

        private void MenuItem_InsertXrefList_Click(object sender, RoutedEventArgs e)
            => InsertExtraMark(ExtraMarkType.XREFLIST.ToString());

        private void MenuItem_InsertFontList_Click(object sender, RoutedEventArgs e)
            => InsertExtraMark(ExtraMarkType.FONTLIST.ToString());

        private void MenuItem_InsertImageList_Click(object sender, RoutedEventArgs e)
            => InsertExtraMark(ExtraMarkType.IMAGELIST.ToString());

        private void MenuItem_InsertAttritube_Click(object sender, RoutedEventArgs e)
        {
            // With no attribute selected, nothing is inserted.
            if (cmb_blockRefAtt.SelectedItem == null) { return; }
            InsertExtraMark(cmb_blockRefAtt.SelectedItem.ToString());
        }

        /// <summary>
        /// Only records the path; nothing is written until OK.
        /// </summary>
        private void MenuItem_MakeActiveTemplate_Click(object sender, RoutedEventArgs e)
            => newActivePath = currentTemplatePath;

        private void MenuItem_FillFromCurrentDWG_Click(object sender, RoutedEventArgs e)
        {
            // The drawing's values become the new baseline, so they count as unchanged and New or
            // Open will not prompt about them. The template path is left as it was.
            PropulateHelper.GetSummaryInforFromDatabase(CADFramework.Cad.Database, out OriginalTemplateInfor);
            CurrentTemplateInfor = OriginalTemplateInfor.Clone();
            tabSummary.DataContext = CurrentTemplateInfor;
            tabCustom.DataContext = CurrentTemplateInfor;
        }
        #endregion

        #region Button Event
        private void Btn_OK_Click(object sender, RoutedEventArgs e)
        {
            // A failed or cancelled save keeps the window open and skips the active-template step.
            if (!PropulateHelper.SaveOrSaveAs(currentTemplatePath, CurrentTemplateInfor)) return;

            if(!String.IsNullOrEmpty(newActivePath)){
                // If the recorded path is not already a template file, an empty template is
                // written there before it is made active.
                if(!PropulateHelper.IsFileTemplate(newActivePath))
                {
                    PropulateHelper.SaveOrSaveAs(newActivePath, new TemplateInfor());
                }
                PropulateHelper.SetActiveTemplate(newActivePath);
            }

            Close();
        }

        /// <summary>
        /// Closes without checking for unsaved edits and without applying the recorded active path.
        /// </summary>
        private void Btn_Cancel_Click(object sender, RoutedEventArgs e) => Close();

        private void Btn_Help_Click(object sender, RoutedEventArgs e) { }
        #endregion

        #region TextBox Event
        private void AccessKeyPressed(object sender, AccessKeyPressedEventArgs e)
        {
            // The sender is assumed to be a Label whose name matches its TextBox with "lbl"
            // replaced by "txt", for example lblTitle and txtTitle, looked up among the names in
            // gridSummary.
            Label lbl = (Label)sender;

            //The label is sibling to text box
            string txtName = lbl.Name.Replace("lbl", "txt");
            
            //Focus to text boxt
            TextBox txt = gridSummary.FindName(txtName) as TextBox;
            Keyboard.Focus(txt);
            // Selects the existing text so typing replaces it.
            txt.SelectAll();
        }
        #endregion

        #endregion


    }
}
