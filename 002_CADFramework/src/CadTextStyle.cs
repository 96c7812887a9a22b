using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;

namespace CADFramework
{
    /// <summary>
    /// Text style helpers. They are thin wrappers over CadSymbolTable using the text style table of
    /// the given database or the current one.
    /// </summary>
    public static class CadTextStyle
    {

        /// <summary>
        /// 指定文本样式记录名称文本样式否存在
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="textStyleName">文本样式名称</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool ExistTextStyle(Transaction trans, string textStyleName, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.ExistTableRecord(trans, db.TextStyleTableId, textStyleName);
        }

        /// <summary>
        /// 增加文本样式
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="textStyle">传入指定文本样式表的实例,需要外部实现后传入</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static ObjectId AddTextStyle(Transaction trans, TextStyleTableRecord textStyle, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.AddTableRecord(trans, db.TextStyleTableId, textStyle);
        }

        /// <summary>
        /// 指定文本样式记录名称获得文本样式
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="textStyleName">文本样式名称</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static ObjectId GetTextStyle(Transaction trans, string textStyleName, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.GetTableRecord(trans, db.TextStyleTableId, textStyleName);
        }

        /// <summary>
        /// 移除文本样式
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="textStyleName">移除的文本样式</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool RemoveTextStyle(Transaction trans, string textStyleName, Database db = null)
        {
            db = db ?? Cad.Database;
            return CadSymbolTable.RemoveTableRecord(trans, db.TextStyleTableId, textStyleName);
        }

        /// <summary>
        /// 获得文本样式记录名称
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="textStyle"></param>
        /// <returns></returns>
        public static string GetTextStyleName(Transaction trans, ObjectId textStyle)
        {
            return CadSymbolTable.GetTableRecordName(trans, textStyle);
        }
    }
}
