/*
 * Provides the shared symbol-table operations that the block, layer, linetype and text style
 * helpers delegate to: checking a name, adding a record, looking up an id by name, erasing a
 * record and reading a record's name. Each method runs its work inside a Cad.DoTran callback. It
 * passes the caller's transaction and the database taken from the table or record id, then casts
 * the callback's object result to the return type. Tables are opened for read for queries and for
 * write for adding and erasing. On most paths the opened wrappers are disposed before a value is
 * returned.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Runtime;

namespace CADFramework
{
    public static class CadSymbolTable
    {
        /// <summary>
        /// 在传入的事务和一个符号表内，如果存在指定名称的表记录，则返回True
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="tableID"></param>
        /// <param name="recordName"></param>
        /// <returns></returns>
        public static bool ExistTableRecord(Transaction trans, ObjectId tableID, string recordName)
        {
            bool retFlag = (bool)Cad.DoTran(_trans =>
            {
                SymbolTable symbolTable = tableID.GetObject<SymbolTable>(_trans, OpenMode.ForRead);
                if (symbolTable == null)
                {
                    // A table id that yields no SymbolTable reports false instead of throwing.
                    return false;
                }
                bool rs = symbolTable.Has(recordName);
                symbolTable.Dispose();
                return rs;
            }, trans, tableID.Database);

            return retFlag;
        }
        /// <summary>
        /// 增加一个符号表对象
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="tableID"></param>
        /// <param name="newTableRecord">需要添加的表记录对象 需要在外部初始化并赋予表名</param>
        /// <returns></returns>
        public static ObjectId AddTableRecord(Transaction trans, ObjectId tableID, SymbolTableRecord newTableRecord)
        {
            ObjectId retId = (ObjectId)Cad.DoTran(_trans =>
            {
                SymbolTable symbolTable = tableID.GetObject<SymbolTable>(_trans , OpenMode.ForWrite);
                if (symbolTable == null)
                {
                    return ObjectId.Null;
                }
                // Duplicate names are not added: the existing record's id is returned and
                // newTableRecord stays outside the database.
                if (symbolTable.Has(newTableRecord.Name))
                {
                    //已经存在
                    return symbolTable[newTableRecord.Name];
                }
                symbolTable.Add(newTableRecord);

                // Registering the record with _trans after Add ties the new record to that
                // transaction's commit or abort.
                _trans.AddNewlyCreatedDBObject(newTableRecord, true);
                // The id is read before Dispose so the returned value outlives the wrapper.
                ObjectId oid = newTableRecord.ObjectId;
                newTableRecord.Dispose();
                symbolTable.Dispose();
                return oid;

            }, trans, tableID.Database);
            return retId;
        }

        /// <summary>
        /// 根据表的名称获取该表RecordID
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="tableID"></param>
        /// <param name="recordName"></param>
        /// <returns>如果不存在返回NUll </returns>
        public static ObjectId GetTableRecord(Transaction trans, ObjectId tableID, string recordName)
        {
            ObjectId objId = (ObjectId)Cad.DoTran(_trans =>
            {
                SymbolTable symbolTable = tableID.GetObject<SymbolTable>(_trans, OpenMode.ForRead);
                if (symbolTable == null)   //对象不存在
                {
                    return ObjectId.Null;
                }
                // This stays ObjectId.Null when the name is missing, which the linetype loader
                // tests with IsNull.
                ObjectId temp = ObjectId.Null;
                if (symbolTable.Has(recordName))
                {
                    temp = symbolTable[recordName];
                }
                symbolTable.Dispose();
                return temp;
            }, trans, tableID.Database);
            return objId;
        }

        /// <summary>
        /// 移除表记录
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="tableID"></param>
        /// <param name="recordName"></param>
        /// <returns>成功返回true,失败返回false</returns>
        public static bool RemoveTableRecord(Transaction trans, ObjectId tableID, string recordName)
        {
            bool ret = (bool)Cad.DoTran((_trans) =>
            {

                SymbolTable symbolTable = tableID.GetObject<SymbolTable>(_trans, OpenMode.ForWrite);
                if (symbolTable == null)
                {
                    return false;
                }
                if (!symbolTable.Has(recordName))
                {
                    symbolTable.Dispose();
                    return false;
                }
                SymbolTableRecord tableRecord = symbolTable[recordName].GetObject<SymbolTableRecord>(_trans, OpenMode.ForWrite);
                // A block table record that any block reference still uses is kept, and false is
                // returned. Other kinds of record skip this check.
                if (tableRecord is BlockTableRecord && (tableRecord as BlockTableRecord).GetBlockReferenceIds(false, true).Count > 0)
                {
                    //若试图删除的为块表记录并且它正在被引用,则终止删除
                    tableRecord.Dispose();
                    symbolTable.Dispose();
                    return false;
                }
                else
                {
                    // Erase(true) marks the record as erased within _trans, so it is undone if
                    // that transaction is aborted.
                    tableRecord.Erase(true);
                    tableRecord.Dispose();
                    symbolTable.Dispose();
                    return true;
                }
            }, trans, tableID.Database);
            return ret;
        }

        /// <summary>
        /// 根据块表记录ID,获得名称
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="recordID"></param>
        /// <returns></returns>
        public static string GetTableRecordName(Transaction trans, ObjectId recordID)
        {
            string name = (string)Cad.DoTran((_trans) =>
            {
                string _name = string.Empty;
                SymbolTableRecord record = recordID.GetObject<SymbolTableRecord>(_trans, OpenMode.ForRead);
                if (record == null)
                {
                    // A missing record gives null, not an empty string.
                    return null;
                }
                _name = record.Name;
                record.Dispose();
                return _name;
            }, trans, recordID.Database);

            return name;
        }
    }
}
