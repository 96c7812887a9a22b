/*
 * Adds to and iterates over the non-generic IList and IEnumerable interfaces. Ext_AddRange appends
 * each source item in order, keeping duplicates, and Ext_ForEach calls the action once per item.
 */
using System;

namespace CADFramework
{
    public static class CollectionExtension
    {
        public static void Ext_AddRange(this System.Collections.IList objCol, System.Collections.IEnumerable targetCol)
        {
            foreach (var item in targetCol)
            {
                objCol.Add(item);
            }
        }

        public static void Ext_ForEach(this System.Collections.IEnumerable objCol, Action<object> fun)
        {
            foreach (var item in objCol)
            {
                fun.Invoke(item);
            }
        }
    }
}
