/*
 * Maps the LINETYPE enum to linetype names and uses those names to query, load and remove records
 * in a database's linetype table through CadSymbolTable. GetLineTypeName is the one place where
 * this mapping happens, so the exist, get and remove methods all look up the same name for a given
 * enum value. GetLinetypeTableRecord is the only method that adds to the table on a miss. It loads
 * the linetype from a .lin file chosen by the MEASUREMENT system variable, then looks the name up
 * again.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;
using System;

namespace CADFramework
{
    public static class CadLinetype
    {

        /// <summary>
        /// 根据枚举获取系统线型名称
        /// </summary>
        /// <param name="eLineType">线型枚举值</param>
        /// <returns></returns>
        public static string GetLineTypeName(LINETYPE eLineType)
        {
            // Enum values with no case fall through to default and return ByLayer, the same name
            // that LINETYPE.BYLAYER gives.
            string retLType = "ByLayer";
            switch (eLineType)
            {
                case LINETYPE.BYLAYER:
                    {
                        retLType = "ByLayer";
                        break;
                    }
                case LINETYPE.BYBLOCK:
                    {
                        retLType = "ByBlock";
                        break;
                    }
                case LINETYPE.CONTINUOUS:
                    {
                        retLType = "CONTINUOUS";
                        break;
                    }
                case LINETYPE.BORDER:
                    {
                        retLType = "BORDER";
                        break;
                    }
                case LINETYPE.CENTER:
                    {
                        retLType = "CENTER";
                        break;
                    }
                case LINETYPE.DASHDOT:
                    {
                        retLType = "DASHDOT";
                        break;
                    }
                case LINETYPE.DASHED:
                    {
                        retLType = "DASHED";
                        break;
                    }
                case LINETYPE.DIVIDE:
                    {
                        retLType = "DIVIDE";
                        break;
                    }
                case LINETYPE.DOT:
                    {
                        retLType = "DOT";
                        break;
                    }
                case LINETYPE.HIDDEN:
                    {
                        retLType = "HIDDEN";
                        break;
                    }
                case LINETYPE.PHANTOM:
                    {
                        retLType = "PHANTOM";
                        break;
                    }
                // Three ISO members map to names with a GCAD_ prefix, while ISO12W100 maps to its
                // bare name. The lookup and file loading below use these exact strings.
                case LINETYPE.ISO02W100: //手动载入样本定义文件
                    {
                        retLType = "GCAD_ISO02W100";
                        break;
                    }
                case LINETYPE.ISO03W100: //手动载入样本定义文件
                    {
                        retLType = "GCAD_ISO03W100";
                        break;
                    }
                case LINETYPE.ISO10W100: //手动载入样本定义文件
                    {
                        retLType = "GCAD_ISO10W100";
                        break;
                    }
                case LINETYPE.ISO12W100:
                    {
                        retLType = "ISO12W100";
                        break;
                    }
                default:
                    break;
            }
            return retLType;
        }

        /// <summary>
        /// 指定线型记录名称线型是否存在
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="eLineType">线型枚举值</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool ExistLinetypeTableRecord(Transaction trans, LINETYPE eLineType, Database db = null)
        {
            db = db ?? Cad.Database;
            // A null db falls back to Cad.Database, and the enum is turned into its table name
            // before the check.
            return CadSymbolTable.ExistTableRecord(trans, db.LinetypeTableId, GetLineTypeName(eLineType));
        }

        /// <summary>
        /// 根据线型枚举获得线型记录,不存在时从线型文件载入
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="eLineType">线型枚举值</param>
        /// <param name="db"></param>
        /// <returns>载入失败返回NULL</returns>
        public static ObjectId GetLinetypeTableRecord(Transaction trans, LINETYPE eLineType, Database db = null)
        {
            db = db ?? Cad.Database;
            // A record that is already present is returned without reading any linetype file.
            ObjectId lineType = CadSymbolTable.GetTableRecord(trans, db.LinetypeTableId, GetLineTypeName(eLineType));
            if (!lineType.IsNull)
            {
                return lineType;
            }


            // A MEASUREMENT value of 1 selects gcadiso.lin and any other value selects gcad.lin.
            // The short cast and the load both sit inside the try, so a failure in either returns
            // ObjectId.Null.
            try
            {
                //1表示公制
                if ((short)Cad.SysVar["MEASUREMENT"] == 1)
                {
                    db.LoadLineTypeFile(GetLineTypeName(eLineType), "gcadiso.lin");
                }
                else
                {
                    db.LoadLineTypeFile(GetLineTypeName(eLineType), "gcad.lin");
                }
            }
            catch (System.Exception)
            {
                return ObjectId.Null;
            }

            // The name is looked up again after loading. The result is whatever record the table
            // now holds under that name, or ObjectId.Null if there is none.
            return CadSymbolTable.GetTableRecord(trans, db.LinetypeTableId, GetLineTypeName(eLineType));
        }

        /// <summary>
        /// 移除线性
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="eLineType">线型枚举值</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool RemoveLinetypeTableRecord(Transaction trans, LINETYPE eLineType, Database db = null)
        {
            db = db ?? Cad.Database;
            // Removal goes by the mapped name, and CadSymbolTable returns false when that name is
            // missing.
            return CadSymbolTable.RemoveTableRecord(trans, db.LinetypeTableId, GetLineTypeName(eLineType));
        }

        /// <summary>
        /// 获得线型名称
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="recordID"></param>
        /// <returns></returns>
        public static string GetLinetypeTableRecordName(Transaction trans, ObjectId recordID)
        {
            return CadSymbolTable.GetTableRecordName(trans, recordID);
        }
    }
}
