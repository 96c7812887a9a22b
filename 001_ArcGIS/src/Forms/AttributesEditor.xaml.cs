/*
 * Shows the feature attributes stored on selected drawing objects in an editable grid and writes
 * changed cells back. Each attribute is an Xrecord in a dictionary inside the object's extension
 * dictionary. The constructor loads them into a DataTable with one row per object, and
 * AcceptChanges marks that state as original. The OK handler compares every modified row with its
 * original values and rewrites only the Xrecords whose cells changed, keeping their group codes.
 * The window's position is restored on load and stored on close.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Globalization;
using System.Windows;
using CADFramework;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;

namespace ArcGIS.Forms
{
    /// <summary>
    /// AttributesEditor.xaml 的交互逻辑
    /// </summary>
    public partial class AttributesEditor : Window
    {
        /// <summary>
        /// Column 0 holds the handle as text and column 1 the DXF class name. The other columns are
        /// attribute keys, added as they are first met, so an entity lacking a key keeps DBNull in
        /// that column.
        /// </summary>
        private readonly DataTable m_attrDt = new DataTable();

        /// <summary>
        /// One row per selected entity that carries web feature attributes, after the two fixed
        /// columns one column per attribute. OK writes the edited cells back to the drawing.
        /// </summary>
        public AttributesEditor(SelectionSet selSet)
        {
            InitializeComponent();
            // Both fixed columns are read-only, which keeps the handle that the OK handler uses to
            // find the entity again from being edited.
            m_attrDt.Columns.Add(ArcGISCommand.TableHeaderFixed.EntityHandle.ToString()).ReadOnly = true;
            m_attrDt.Columns.Add(ArcGISCommand.TableHeaderFixed.EntityType.ToString()).ReadOnly = true;
            using (Transaction trans = Cad.StartTransaction)
            {
                foreach (ObjectId objId in selSet.GetObjectIds())
                {
                    DBObject dbObj = trans.GetObject(objId, OpenMode.ForRead);
                    DBDictionary attrDict = GetAttributesDictionary(trans, dbObj);
                    // Objects without an attributes dictionary get no row.
                    if (attrDict == null)
                        continue;
                    DataRow dr = m_attrDt.NewRow();
                    dr[0] = dbObj.Handle.ToString();
                    dr[1] = dbObj.GetRXClass().DxfName;
                    foreach (DBDictionaryEntry item in attrDict)
                    {
                        if (!m_attrDt.Columns.Contains(item.Key))
                            m_attrDt.Columns.Add(item.Key);
                        // A null from an Xrecord without values is stored as DBNull, the
                        // DataTable's marker for a missing value.
                        dr[item.Key] = GetAttributeValue(trans, item.Value) ?? DBNull.Value;
                    }
                    m_attrDt.Rows.Add(dr);
                }
                trans.Commit();
            }
            // AcceptChanges turns the loaded values into the Original version and leaves every row
            // Unchanged, so the OK handler sees only the user's edits as Modified.
            m_attrDt.AcceptChanges();
            dataGrd_Attributes.ItemsSource = m_attrDt.DefaultView;
        }

        /// <summary>
        /// The ESRI_ATTRIBUTES dictionary in the object's extension dictionary, or null.
        /// </summary>
        public static DBDictionary GetAttributesDictionary(Transaction trans, DBObject dbObj)
        {
            // With no extension dictionary the id is null, and the object has no attributes.
            if (dbObj.ExtensionDictionary.IsNull)
                return null;
            DBDictionary extDict = trans.GetObject(dbObj.ExtensionDictionary, OpenMode.ForRead) as DBDictionary;
            string szKey = ArcGISCommand.ArcGISDicKey.ESRI_ATTRIBUTES.ToString();
            return extDict.Contains(szKey) ? trans.GetObject(extDict[szKey], OpenMode.ForRead) as DBDictionary : null;
        }

        /// <summary>
        /// The first value of an attribute's Xrecord; null when it holds none.
        /// </summary>
        public static object GetAttributeValue(Transaction trans, ObjectId xRecId)
        {
            TypedValue[] values = (trans.GetObject(xRecId, OpenMode.ForRead) as Xrecord).Data?.AsArray();
            return values == null || values.Length == 0 ? null : values[0].Value;
        }

        private void Btn_ok_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                using (Transaction trans = Cad.StartTransaction)
                {
                    foreach (DataRow dr in m_attrDt.Rows)
                    {
                        if (dr.RowState != DataRowState.Modified)
                            continue;
                        DBObject dbObj = trans.GetObject(Cad.HandleToObjectId((string)dr[0]), OpenMode.ForRead);
                        foreach (DBDictionaryEntry item in GetAttributesDictionary(trans, dbObj))
                        {
                            // Equals compares the boxed values, so a cell still holding its loaded
                            // value is skipped; DBNull in both versions also compares equal.
                            if (Equals(dr[item.Key, DataRowVersion.Original], dr[item.Key]))
                                continue;
                            Xrecord xRec = trans.GetObject(item.Value, OpenMode.ForWrite) as Xrecord;
                            // The value keeps the group code, and so the type, it was stored with:
                            // 90 integer, 40 double, any other code text.
                            short iTypeCode = xRec.Data.AsArray()[0].TypeCode;
                            Type valueType = iTypeCode == 90 ? typeof(int) : iTypeCode == 40 ? typeof(double) : typeof(string);
                            // The columns were added without a type, so every non-null cell is a
                            // string, while DBNull writes a null value under the old group code.
                            // Example: code 90 with the text "2.5" fails integer conversion with a
                            // FormatException, so nothing is written.
                            object value = dr[item.Key] is string szValue ? Convert.ChangeType(szValue, valueType, CultureInfo.InvariantCulture) : null;
                            xRec.Data = new ResultBuffer(new TypedValue(iTypeCode, value));
                        }
                    }
                    trans.Commit();
                }
            }
            catch (FormatException)
            {
                // Nothing is written when a value does not fit its field's type.
                MessageBox.Show(this, RxEntryPoint<ArcGISLocalSetting>.L("Invalid Input."), Title);
                // Returning before DialogResult is set keeps the window open, so the value can be
                // corrected.
                return;
            }
            // Setting DialogResult closes the dialog and reports success to the code that showed
            // it.
            DialogResult = true;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Reapplies the placement kept in the local settings, which Window_Closing writes
            // back.
            WindowPosition.Restore(this, RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesEditor);
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            WindowPosition.Store(this, winInfo => RxEntryPoint<ArcGISLocalSetting>.localSetting.WinInfo_AttributesEditor = winInfo);
        }
    }
}
