/*
 * Shows the attribute rows of one web feature layer of the current CAD drawing, optionally
 * filtered by subtype, and zooms to the entities behind the selected rows. On load it restores
 * saved window bounds and fills the layer combo from ArcGISCommand.ArcGISInfoDic, keyed by the
 * drawing's full path. Picking a layer rebuilds AttrDt through LoadData, which reads each entity's
 * extension dictionary inside a transaction, and then refills the subtype combo. GetSelObjIds maps
 * selected rows back to object IDs through the handle column. Closing saves the window bounds to
 * the local settings XML.
 */
using Gssoft.Gscad.DatabaseServices;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Data;
using Gssoft.Gscad.Runtime;
using CADFramework;
using ArcGIS;

namespace ArcGIS.Forms
{
    /// <summary>
    /// AttributesTable.xaml 的交互逻辑
    /// </summary>
    public partial class AttributesTable : Window
    {
        /// <summary>
        /// Layer to select when the window loads; empty selects the first layer.
        /// </summary>
        private string m_szWebFeatureName;
        /// <summary>
        /// Subtype to preselect once; it is cleared after first use, so later layer changes start
        /// on the blank entry.
        /// </summary>
        private string m_szSubType;
        public AttributesTable(string szWebFeatureName = "", string szSubType = "")
        {
            InitializeComponent();
            m_szWebFeatureName = szWebFeatureName;
            m_szSubType = szSubType;
            AttrDt = new DataTable();
            // The window's resources are replaced by the translation table of the current language
            // setting.
            this.Resources = RxEntryPoint<ArcGISLocalSetting>.lanSetting.TransTable;
        }

        public DataTable AttrDt { get; set; }

        private void Cmb_currentLayer_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // If the drawing has no ArcGIS info, the grid and subtype combo are left as they are.
            if (!ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath))
                return;

            // The grid is detached while LoadData clears and re-adds the columns of the same
            // AttrDt, then bound to the refreshed view.
            this.dataGrd_Attributes.ItemsSource = null;
            LoadData(this.cmb_currentLayer.SelectedItem.ToString(), AttrDt);
            this.dataGrd_Attributes.ItemsSource = AttrDt.DefaultView;

            if (ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Keys.Contains(this.cmb_currentLayer.SelectedItem.ToString()))
            {
                var subTypeList = ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[this.cmb_currentLayer.SelectedItem.ToString()].ESRI_Subtypes.Keys.ToList();
                // The blank entry at index 0 means "no filter". Subtypes {"A","B"} become ["",
                // "A", "B"].
                subTypeList.Insert(0, "");
                this.cmb_subType.ItemsSource = subTypeList;
                if (string.IsNullOrEmpty(m_szSubType))
                    this.cmb_subType.SelectedIndex = 0;
                else
                {
                    // Setting SelectedItem raises Cmb_subType_SelectionChanged, which applies the
                    // filter.
                    this.cmb_subType.SelectedItem = m_szSubType;
                    m_szSubType = "";
                }
            }
        }

        private void Cmb_subType_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Index 0 is the blank entry, so the unfiltered table is shown.
            if (this.cmb_subType.SelectedIndex == 0)
            {
                dataGrd_Attributes.ItemsSource = AttrDt.DefaultView;
                return;
            }
            // Replacing the combo's ItemsSource can leave no selection; that case does nothing.
            if (this.cmb_subType.SelectedItem == null)
                return;
            var web = ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[this.cmb_currentLayer.SelectedItem.ToString()];
            string szSubtype = web.SubtypeField;
            // A layer without a subtype field is not filtered.
            if (this.cmb_subType.Items.Count == 0 || string.IsNullOrEmpty(szSubtype))
                return;
            // Single quotes in the value are doubled for DataTable.Select syntax. Field SUBTYPE
            // and item A'B give "SUBTYPE = 'A''B'".
            var arSubtype = AttrDt.Select(szSubtype + " = '" + this.cmb_subType.SelectedItem.ToString().Replace("'", "''") + "'");
            // CopyToDataTable throws on an empty sequence, so a column-only Clone gives an empty
            // grid instead.
            var subtypeDt = arSubtype.Length > 0 ? arSubtype.CopyToDataTable() : AttrDt.Clone();
            dataGrd_Attributes.ItemsSource = subtypeDt.DefaultView;
        }

        private void Btn_zoomToEntity_Click(object sender, RoutedEventArgs e)
        {
            if (dataGrd_Attributes.SelectedItems.Count == 0)
                return;
            // SelectedItems holds DataRowView items, which GetSelObjIds unwraps to their rows.
            WebFeatureSelector.ZoomToSelection(GetSelObjIds<IList>(dataGrd_Attributes.SelectedItems));
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Bounds are restored only if a previous close saved them.
            if (RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable != null)
            {
                this.Left = RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Left;
                this.Top = RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Top;
                this.Width = RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Width;
                this.Height = RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Height;
            }
            var layers = ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Keys.ToList();
            this.cmb_currentLayer.ItemsSource = layers;

            // Setting the layer selection raises Cmb_currentLayer_SelectionChanged, which loads
            // the data.
            if (string.IsNullOrEmpty(m_szWebFeatureName))
                this.cmb_currentLayer.SelectedIndex = 0;
            else
                this.cmb_currentLayer.SelectedItem = m_szWebFeatureName;
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A new WindowInformation is stored on each close. ActualWidth and ActualHeight record
            // the rendered size.
            RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable = new ArcGISLocalSetting.WindowInformation();
            RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Left = this.Left;
            RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Top = this.Top;
            RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Width = this.ActualWidth;
            RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesTable.Height = this.ActualHeight;
            RxEntryPoint<ArcGISLocalSetting>.localSetting.SaveToXml();
        }

        #region load attributes data
        /// <summary>
        /// Rebuilds dt in place: the handle and type columns, then one column per ESRI_ATTRIBUTES
        /// key, then one row per OriginalIDs entry. An unknown drawing or layer leaves dt
        /// untouched.
        /// </summary>
        public static void LoadData(string szCurrentLayer, DataTable dt)
        {
            if (!ArcGISCommand.ArcGISInfoDic.Keys.Contains(CadDocument.FullPath) || !ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers.Keys.Contains(szCurrentLayer))
                return;
            // Rows and columns are cleared on the same table so callers holding dt, such as
            // AttrDt, see the new contents.
            dt.Clear();
            dt.Columns.Clear();
            dt.Columns.Add(ArcGISCommand.TableHeaderFixed.EntityHandle.ToString());
            dt.Columns.Add(ArcGISCommand.TableHeaderFixed.EntityType.ToString());
            ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[szCurrentLayer].ESRI_ATTRIBUTES.Keys.ToList().ForEach(field =>
            {
                dt.Columns.Add(field);
            });

            // The transaction only reads objects and is disposed without Commit.
            using (Transaction trans = Cad.StartTransaction)
            {
                ArcGISCommand.ArcGISInfoDic[CadDocument.FullPath].WebFeatureLayers[szCurrentLayer].OriginalIDs.ForEach(obj =>
                {
                    // Element 0 of each OriginalIDs entry is expected to be the entity's ObjectId.
                    DBObject tmpEnt = trans.GetObject((ObjectId)obj[0], OpenMode.ForRead);
                    DataRow dr = dt.NewRow();
                    dr[ArcGISCommand.TableHeaderFixed.EntityHandle.ToString()] = tmpEnt.Handle.ToString();
                    dr[ArcGISCommand.TableHeaderFixed.EntityType.ToString()] = tmpEnt.GetRXClass().DxfName;
                    // An entity without an extension dictionary gets a row with only handle and
                    // type; its other cells stay DBNull.
                    if (tmpEnt.ExtensionDictionary != ObjectId.Null)
                    {
                        var extDict = trans.GetObject(tmpEnt.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
                        if (extDict.Contains(ArcGISCommand.ArcGISDicKey.ESRI_ATTRIBUTES.ToString()))
                        {
                            var attrDict = trans.GetObject(extDict[ArcGISCommand.ArcGISDicKey.ESRI_ATTRIBUTES.ToString()], OpenMode.ForRead) as DBDictionary;
                            foreach (DBDictionaryEntry item in attrDict)
                            {
                                // For a polyline, a "layer" key (any letter case) shows the
                                // entity's current layer instead of the stored Xrecord value.
                                if (item.Key.ToLower() == "layer" && tmpEnt is Polyline)
                                {
                                    dr[item.Key] = (tmpEnt as Polyline).Layer;
                                    continue;
                                }
                                var xr = trans.GetObject(item.Value, OpenMode.ForRead) as Xrecord;
                                // Only the first TypedValue of each Xrecord is shown. Each key
                                // must name a column added above, or the DataRow indexer throws.
                                dr[item.Key] = xr.Data.AsArray()[0].Value;
                            }
                        }
                    }
                    dt.Rows.Add(dr);
                });
            }
        }
        #endregion

        #region public static method 
        /// <summary>
        /// 根据table中选中得数据返回当前CAD中新建的对象ID
        /// </summary>
        public static List<ObjectId> GetSelObjIds<T>(T dataRowCollection) where T : class, IEnumerable
        {
            // Items may be DataRow or DataRowView; any other item makes the whole call return
            // null, not a partial list.
            List<ObjectId> list = new List<ObjectId>();
            using (Transaction trans = Cad.StartTransaction)
            {
                foreach (var row in dataRowCollection)
                {
                    DataRow dataRow = row as DataRow;
                    if (dataRow == null)
                    {
                        if (row is DataRowView dRowView)
                            dataRow = dRowView.Row;
                        else
                            return null;
                    }

                    // Rows whose handle no longer resolves in the drawing are skipped.
                    var objId = Cad.HandleToObjectId(dataRow[ArcGISCommand.TableHeaderFixed.EntityHandle.ToString()].ToString());
                    if (objId == ObjectId.Null)
                        continue;
                    // A row of a group is expanded to all its member entity IDs instead of the
                    // group's own ID.
                    if (dataRow[ArcGISCommand.TableHeaderFixed.EntityType.ToString()].ToString() == new Group().GetRXClass().DxfName)
                    {
                        Group gp = trans.GetObject(objId, OpenMode.ForRead) as Group;
                        list.AddRange(gp.GetAllEntityIds());
                    }
                    else
                    {
                        list.Add(objId);
                    }
                }
                // The transaction is committed after every row has been processed.
                trans.Commit();
            }
            return list;
        }
        #endregion
    }
}
