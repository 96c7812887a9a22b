using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using ArcGIS.WebFeature;
using CADFramework;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;

namespace ArcGIS.Forms
{
    /// <summary>
    /// WebFeatureSelector.xaml 的交互逻辑
    /// Selects the entities of one web feature layer as the drawing's pick-first set. A sublayer
    /// is named by its CAD layer, "ESRI_&lt;service&gt;_&lt;subtype&gt;"; null or empty means the
    /// whole layer.
    /// </summary>
    public partial class WebFeatureSelector : Window
    {
        private readonly WebFeatureLayerInfo m_webFeatureInfo;
        private readonly string m_szSubLayer;

        public WebFeatureSelector(WebFeatureLayerInfo webFeatureInfo, string szSubLayer)
        {
            InitializeComponent();
            m_webFeatureInfo = webFeatureInfo;
            m_szSubLayer = szSubLayer;
            Title = webFeatureInfo.ServiceFullName;
            cmb_field.ItemsSource = webFeatureInfo.ESRI_ATTRIBUTES.Keys.ToList();
            cmb_field.SelectedIndex = 0;
            cmb_mergeMethod.ItemsSource = Enum.GetValues(typeof(MergeMethod));
            cmb_mergeMethod.SelectedIndex = 0;
        }

        public void SelectAllFromWebFeature(string szSubLayer)
        {
            Cad.Editor.SetImpliedSelection(GetFeatureIds(szSubLayer, null, null).ToArray());
        }

        /// <summary>
        /// Asks for objects and keeps those that belong to the layer or sublayer.
        /// </summary>
        public void SelectObjectsFromWebFeature(string szSubLayer)
        {
            PromptSelectionResult selectionRes = Cad.Editor.GetSelection();
            if (selectionRes.Status != PromptStatus.OK)
                return;
            List<ObjectId> lstFeatureIds = GetFeatureIds(szSubLayer, null, null);
            Cad.Editor.SetImpliedSelection(selectionRes.Value.GetObjectIds().Where(lstFeatureIds.Contains).ToArray());
        }

        /// <summary>
        /// Zooms to the extents of the given entities; null or an empty list leaves the view.
        /// </summary>
        public static void ZoomToSelection(List<ObjectId> lstObjIds)
        {
            if (lstObjIds == null || lstObjIds.Count == 0)
                return;
            ArcGISCommand.ZoomToFeatureLayer(lstObjIds.Select(objId => new object[] { objId }).ToList());
        }

        /// <summary>
        /// The layer's entities, a group giving its parts; with a field, only the features whose
        /// attribute reads szValue.
        /// </summary>
        private List<ObjectId> GetFeatureIds(string szSubLayer, string szField, string szValue)
        {
            List<ObjectId> lstObjIds = new List<ObjectId>();
            using (Transaction trans = Cad.StartTransaction)
            {
                m_webFeatureInfo.OriginalIDs.ForEach(obj =>
                {
                    DBObject dbObj = trans.GetObject((ObjectId)obj[0], OpenMode.ForRead);
                    if (szField != null)
                    {
                        DBDictionary attrDict = AttributesEditor.GetAttributesDictionary(trans, dbObj);
                        if (attrDict == null || !attrDict.Contains(szField) || AttributesEditor.GetAttributeValue(trans, attrDict[szField])?.ToString() != szValue)
                            return;
                    }
                    ObjectId[] objIds = dbObj is Group group ? group.GetAllEntityIds() : new[] { dbObj.ObjectId };
                    lstObjIds.AddRange(objIds.Where(objId => string.IsNullOrEmpty(szSubLayer) || (trans.GetObject(objId, OpenMode.ForRead) as Entity)?.Layer == szSubLayer));
                });
                trans.Commit();
            }
            return lstObjIds;
        }

        /// <summary>
        /// Merges the features whose field equals the value with the current pick-first set.
        /// </summary>
        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            if (cmb_field.SelectedItem == null)
                return;
            List<ObjectId> lstMatched = GetFeatureIds(m_szSubLayer, (string)cmb_field.SelectedItem, txt_value.Text);
            PromptSelectionResult impliedRes = Cad.Editor.SelectImplied();
            IEnumerable<ObjectId> selection = impliedRes.Status == PromptStatus.OK ? impliedRes.Value.GetObjectIds() : new ObjectId[0];
            switch ((MergeMethod)cmb_mergeMethod.SelectedItem)
            {
                case MergeMethod.AddToCurrentSelection:
                    selection = selection.Union(lstMatched);
                    break;
                case MergeMethod.RemoveFromcurrentSelection:
                    selection = selection.Except(lstMatched);
                    break;
                case MergeMethod.SelectFromCurrentSelection:
                    selection = selection.Intersect(lstMatched);
                    break;
                default:
                    selection = lstMatched;
                    break;
            }
            Cad.Editor.SetImpliedSelection(selection.ToArray());
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            WindowPosition.Restore(this, RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_WebFeatureSelector);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowPosition.Store(this, winInfo => RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_WebFeatureSelector = winInfo);
        }
    }
}
