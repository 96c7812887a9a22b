/*
 * Copies every entry of targetDict into dict under the same key, with the work run through
 * Cad.DoTran on the caller's transaction.
 */
using Gssoft.Gscad.DatabaseServices;
using System;
using System.Collections.Generic;

namespace CADFramework
{
    public static class DBDictionaryExtensions
    {
        // 根据传递的字典进行复制
        public static void CopyFrom(this DBDictionary dict, Transaction trans, DBDictionary targetDict)
        {
            Cad.DoTran(_trans =>
            {
                // The entries are first taken into an array. Each value object is then opened for
                // write before SetAt stores it in dict.
                var entArray = new DBDictionaryEntry[targetDict.Count];
                targetDict.CopyTo(entArray, 0);
                for (var i = 0; i < entArray.Length; ++i)
                {
                    var pair = entArray[i];
                    var key = pair.Key;
                    var value = pair.Value.GetObject<DBObject>(_trans, OpenMode.ForWrite);
                    dict.SetAt(key, value);
                }
            }, trans, null);
        }
    }
}
