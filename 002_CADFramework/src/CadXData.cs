/*
 * Reads and writes Xrecords kept directly under a drawing's named objects dictionary, one per
 * string key. Both methods do their work through Cad.DoTran, passing the caller's transaction and
 * the given database. Inside, they use Cad.Database when no database is given.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using System;
using System.Collections.Generic;

using System.Linq;

namespace CADFramework
{
    /// <summary>
    /// XData 扩展相关操作
    /// </summary>
    public static class CadXData
    {
        /// <summary>
        /// 查询xdata
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="strKey"></param>
        /// <param name="dbObj"></param>
        /// <returns></returns>
        public static TypedValue[] QueryXData(Transaction trans, string strKey, Database dbObj = null)
        {
            // A missing key gives an empty array, not null. If the entry under the key is not an
            // Xrecord, the cast throws.
            return Cad.DoTran((Transaction _trans) =>
            {
                Database db = dbObj ?? Cad.Database;
                // 获取当前图形指定对象
                DBDictionary namedDic = (DBDictionary)_trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                if (!namedDic.Contains(strKey))
                {
                    return new TypedValue[] { };
                }
                Xrecord content = (Xrecord)_trans.GetObject(namedDic.GetAt(strKey), OpenMode.ForRead);
                return content.Data.AsArray();
            }, trans, dbObj) as TypedValue[];
        }

        /// <summary>
        /// 插入或修改组信息
        /// </summary>
        /// <param name="trans">要写入的事务，如果为null,则在方法中开启一个新的事务,并最后提交</param>
        /// <param name="dicContent">要写入的数据集合  Key:xdata的key Value：Key对应的xdata的值</param>
        /// <param name="canOverride">true:xdata存在时替换原有值 false:xdata存在时保持原有值不变</param>
        /// <returns></returns>
        public static int InsertOrUpdateXData(Transaction trans, Dictionary<string, TypedValue[]> dicContent, bool canOverride, Database dbObj = null)
        {
            // Counts the keys written: new keys always count, existing keys only when canOverride
            // is true. With {a, b} where only a exists, the result is 1 without override and 2
            // with it.
            int iSuccessfulCount = 0;
            return (int)Cad.DoTran((Transaction _trans)=> {
                Database db = dbObj ?? Cad.Database;
                // 获取当前图形指定对象
                DBDictionary namedDic = (DBDictionary)_trans.GetObject(db.NamedObjectsDictionaryId, OpenMode.ForRead);

                foreach (string strKey in dicContent.Keys)
                {
                    // A buffer is built for each key, even one that is skipped because it already
                    // exists and canOverride is false.
                    ResultBuffer rsbBuffer = new ResultBuffer(dicContent[strKey]);

                    if (namedDic.Contains(strKey))
                    {
                        if (canOverride)
                        {
                            // An existing record is changed in place, so its object id stays the
                            // same.
                            Xrecord content = (Xrecord)_trans.GetObject(namedDic.GetAt(strKey), OpenMode.ForWrite);
                            content.Data = rsbBuffer;
                            iSuccessfulCount++;
                        }
                    }
                    else
                    {
                        // The named dictionary is upgraded to write only when a new key has to be
                        // added.
                        namedDic.UpgradeOpen();
                        Xrecord newContent = new Xrecord();
                        newContent.Data = rsbBuffer;
                        namedDic.SetAt(strKey, newContent);
                        _trans.AddNewlyCreatedDBObject(newContent, true);
                        iSuccessfulCount++;
                    }
                }
                // Cad.DoTran commits the transaction it opens; a transaction the caller passed is
                // left for the caller to commit.
                return iSuccessfulCount;
            },trans,dbObj);
        }
    }
}
