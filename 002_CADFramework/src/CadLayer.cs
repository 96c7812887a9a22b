using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;

namespace CADFramework
{
    /// <summary>
    /// Layer helpers. All lookups are by name and go through CadSymbolTable, inside the given
    /// transaction or a new one.
    /// </summary>
    public static class CadLayer
    {
        /// <summary>
        /// 指定图层名称是否存在
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="layerName">图层名称</param>
        /// <returns></returns>
        public static bool ExistLayerTableRecord(Transaction trans, string layerName, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.ExistTableRecord(trans, db.LayerTableId, layerName);
        }

        /// <summary>
        /// 增加图层
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="layerName">图层名</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static ObjectId AddLayerTableRecord(Transaction trans, string layerName, Database db = null)
        {
            db = db ?? Cad.Database;
            LayerTableRecord layerTableRecord = new LayerTableRecord();
            layerTableRecord.Name = layerName;
            return CadSymbolTable.AddTableRecord(trans, db.LayerTableId, layerTableRecord);
        }
        /// <summary>
        /// 获得图层
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="layerName"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static ObjectId GetLayerTableRecord(Transaction trans, string layerName, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.GetTableRecord(trans, db.LayerTableId, layerName);
        }

        /// <summary>
        /// 移除图层
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="layerName"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool RemoveLayerTableRecord(Transaction trans, string layerName, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.RemoveTableRecord(trans, db.LayerTableId, layerName);
        }

        /// <summary>
        /// 获得图层名称
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="recordID"></param>
        /// <returns></returns>
        public static string GetLayerTableRecordName(Transaction trans, ObjectId recordID)
        {
            return CadSymbolTable.GetTableRecordName(trans, recordID);
        }
    }
}
