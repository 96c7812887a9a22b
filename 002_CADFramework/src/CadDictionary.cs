/*
 * Stores, reads, tests and removes objects in a tree of DBDictionary objects addressed by
 * slash-separated paths such as "A/B/C". Each public method forwards to a private worker. The
 * worker checks its arguments, splits the path, and runs its body through Cad.DoTran with the
 * caller's transaction and the database of the root dictionary. TrackPathToNameDict walks every
 * segment except the last; the worker then handles the last key itself. Bad arguments go to
 * Cad.ShowErrorAlertDialog and come back as ObjectId.Null or false rather than as exceptions.
 */
using Gssoft.Gscad.DatabaseServices;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;


namespace CADFramework
{
    /// <summary>
    /// 字典相关操作(异常没有exception中抛出,这里统一catch住,已弹框提示)
    /// </summary>
    public static class CadDictionary
    {
        /// <summary>
        /// 字典中放xrecord
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="path">字典的路径(/拼接,如果没有对应的key,则创建)</param>
        /// <param name="dictID"></param>
        /// <param name="newBuf">xrecord newValue</param>
        /// <returns></returns>
        public static ObjectId SetXrecordToDict(Transaction trans, string path, ObjectId dictID, ResultBuffer newBuf)
        {
            // The record is new and not yet in any database; SetValueToDict registers it with
            // AddNewlyCreatedDBObject, and the buffer becomes its data.
            Xrecord record = new Xrecord();
            record.Data = newBuf;
            return SetValueToDict(trans, path, dictID, record);
        }
        /// <summary>
        /// 字典中放字典
        /// <para>如果最后结点已有对象字典,则覆盖原有字典</para>
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="path"></param>
        /// <param name="dictID"></param>
        /// <param name="newDict"></param>
        /// <returns></returns>
        public static ObjectId SetDictToDict(Transaction trans, string path, ObjectId dictID, DBDictionary newDict)
        {
            // newDict must be a new object, because SetValueToDict registers it with
            // AddNewlyCreatedDBObject and then disposes it. Any object already stored at the last
            // key is erased first, so an existing sub-dictionary at that key is replaced as a
            // whole.
            return SetValueToDict(trans, path, dictID, newDict);
        }
        /// <summary>
        /// 根据路径获取字典中的对象
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="path">字典的路径(/拼接,如果没有对应的key,则返回null)</param>
        /// <param name="dictID"></param>
        /// <returns></returns>
        public static ObjectId GetAtByPath(Transaction trans, string path, ObjectId dictID)
        {
            // Returns ObjectId.Null when an intermediate segment or the last key is missing. For
            // example, "A/B" with A present but no B inside it gives Null.
            return GetValueToDict(trans, path, dictID);
        }
        /// <summary>
        /// 根据路径获取字典中的对象
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="trans"></param>
        /// <param name="path">字典的路径(/拼接,如果没有对应的key,则返回null)</param>
        /// <param name="dictID"></param>
        /// <returns></returns>
        public static T GetAtByPath<T>(Transaction trans, string path, ObjectId dictID) where T : DBObject
        {
            ObjectId value = GetValueToDict(trans, path, dictID);
            // A missing entry maps to default(T), which is null for these reference types;
            // otherwise the id is opened through the given transaction.
            if (value == ObjectId.Null) return default(T);
            return value.GetObject<T>(trans);
        }
        /// <summary>
        /// 判断是否存在path字段或字典值
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="path"></param>
        /// <param name="dictID"></param>
        /// <returns></returns>
        public static bool IsExistPath(Transaction trans, string path, ObjectId dictID)
        {
            // True only when every segment before the last exists and the dictionary it leads to
            // contains the last key; a missing intermediate segment gives false with no alert.
            return ExistPathToDict(trans, path, dictID);
        }
        /// <summary>
        /// 根据路径删除字典中的值
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="path"></param>
        /// <param name="dictID"></param>
        public static void RemoveAtByPath(Transaction trans, string path, ObjectId dictID)
        {
            // A missing path or key is reported by an alert inside RemoveToDict; this wrapper
            // returns nothing.
            RemoveToDict(trans, path, dictID);
        }

        /// <summary>
        /// Walks every segment except the last and returns the dictionary that should hold the last
        /// key; the caller looks up that key itself. With bCreate, missing dictionaries on the way
        /// are created.
        /// </summary>
        private static DBDictionary TrackPathToNameDict(Transaction trans, string[] paths, ObjectId dictID, bool bCreate = false)
        {
            // A path without '/' splits into one segment, so the loop below does not run and the
            // root dictionary itself is returned as the parent.
            if (trans == null || paths == null || paths.Length == 0 || dictID == ObjectId.Null)
            {
                Cad.ShowErrorAlertDialog("参数异常");
                return null;
            }
            DBDictionary _dict = dictID.GetObject<DBDictionary>(trans);
            // For {"A","B","C"} the loop steps into A and then B and returns B, leaving "C" to the
            // caller.
            for (int i = 0; i < paths.Length - 1; i++)
            {
                // A missing intermediate key returns null without an alert, unless bCreate asks for
                // it to be created; only non-dictionary nodes are reported.
                if (_dict.Contains(paths[i]) == false)
                {
                    if (bCreate == false) return null;
                    // The parent is upgraded to write before SetAt. The new dictionary is then
                    // registered with the transaction so that it is saved along with it.
                    _dict.UpgradeOpen();
                    DBDictionary newDict = new DBDictionary();
                    _dict.SetAt(paths[i], newDict);
                    trans.AddNewlyCreatedDBObject(newDict, true);
                }
                _dict = _dict.GetAt(paths[i]).GetObject<DBDictionary>(trans);
                // A null result means a segment before the last names something other than a
                // dictionary; the walk stops here with an alert.
                if (_dict == null)
                {
                    Cad.ShowErrorAlertDialog("路径中最后结点之前有非字典对象");
                    return null;
                }
            }
            return _dict;
        }

        private static ObjectId GetValueToDict(Transaction trans, string path, ObjectId dictID)
        {
            if (path == null || dictID == ObjectId.Null)
            {
                Cad.ShowErrorAlertDialog("参数异常");
                return ObjectId.Null;
            }
            // The lambda yields the id stored at the last key, or ObjectId.Null, and the result is
            // cast back to ObjectId.
            return (ObjectId)Cad.DoTran((Transaction _trans) =>
            {
                var paths = path.Split('/');
                // The last segment is the key to look up; for "A/B/C" it is "C".
                string lastKey = paths[paths.Length - 1];
                DBDictionary _dict = TrackPathToNameDict(_trans, paths, dictID);
                if (_dict == null) return ObjectId.Null;
                var retValue = _dict.Contains(lastKey) ? _dict.GetAt(lastKey) : ObjectId.Null;
                // Only the id leaves the lambda; the parent dictionary is disposed here.
                _dict.Dispose();
                return retValue;
            }, trans, dictID.Database);
        }
        private static ObjectId SetValueToDict(Transaction trans, string path, ObjectId dictID, DBObject newValue)
        {
            if (path == null || dictID == ObjectId.Null || newValue == null)
            {
                Cad.ShowErrorAlertDialog("参数异常");
                return ObjectId.Null;
            }
            return (ObjectId)Cad.DoTran((Transaction _trans) =>
            {
                string[] paths = path.Split('/');
                string lastKey = paths[paths.Length - 1];
                // bCreate is true, so missing intermediate dictionaries are created on the way;
                // only a non-dictionary node on the path makes this null.
                DBDictionary _dict = TrackPathToNameDict(_trans, paths, dictID, true);
                if (_dict == null) return ObjectId.Null;
                // Opened for read while walking (a dictionary is upgraded only to create a missing
                // key); write access to the target is taken only once it is found.
                _dict.UpgradeOpen();
                if (_dict.Contains(lastKey))
                {//删除原有的
                    // The old entry is first taken out of the dictionary, then opened for write
                    // and erased, so afterwards the key refers only to the new value.
                    var objID = _dict.GetAt(lastKey);
                    _dict.Remove(objID);
                    var old = objID.GetObject<DBObject>(_trans, OpenMode.ForWrite);
                    old.Erase(true);
                    old.Dispose();
                }
                // SetAt returns the new object's id, which becomes the result. newValue is
                // disposed just after, so callers must not keep using the reference they passed
                // in.
                var result = _dict.SetAt(lastKey, newValue);
                _trans.AddNewlyCreatedDBObject(newValue, true);
                newValue.Dispose();
                _dict.Dispose();
                return result;
            }, trans, dictID.Database);
        }
        private static bool RemoveToDict(Transaction trans, string path, ObjectId dictID)
        {
            if (path == null || dictID == ObjectId.Null)
            {
                Cad.ShowErrorAlertDialog("参数异常");
                return false;
            }
            return (bool)Cad.DoTran((Transaction _trans) =>
            {
                string[] paths = path.Split('/');
                string lastKey = paths[paths.Length - 1];
                // Unlike the read and exists paths, a missing path here is reported by an alert.
                DBDictionary _dict = TrackPathToNameDict(_trans, paths, dictID);
                if (_dict == null) 
                {
                    Cad.ShowErrorAlertDialog("路径异常");
                    return false; 
                }
                if (_dict.Contains(lastKey) == false)
                {
                    Cad.ShowErrorAlertDialog("字典中未有对应的key值");
                    return false;
                }
                _dict.UpgradeOpen();
                // Remove(lastKey) returns the id of the detached entry; that object is then opened
                // for write and erased.
                DBObject obj = _dict.Remove(lastKey).GetObject<DBObject>(_trans, OpenMode.ForWrite);
                obj.Erase();
                obj.Dispose();
                _dict.Dispose();
                return true;
            }, trans, dictID.Database);
        }
        private static bool ExistPathToDict(Transaction trans, string path, ObjectId dictID)
        {
            if (path == null || dictID == ObjectId.Null)
            {
                Cad.ShowErrorAlertDialog("参数异常");
                return false;
            }
            return (bool)Cad.DoTran((Transaction _trans) =>
            {
                string[] paths = path.Split('/');
                string lastKey = paths[paths.Length - 1];
                // A missing or non-dictionary intermediate segment simply gives false, so this
                // check is silent for paths that don't exist.
                DBDictionary _dict = TrackPathToNameDict(_trans, paths, dictID);
                if (_dict == null)
                {
                    return false;
                }
                var retValue = _dict.Contains(lastKey);
                _dict.Dispose();
                return retValue;
            }, trans, dictID.Database);
        }
    }
}
