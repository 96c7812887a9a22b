/*
 * Reads and changes the object an ObjectId names through Cad.DoTran lambdas. GetObject<T> is the
 * typed opener that the other extensions in this library call. Erase, ColorIndex and SetColorIndex
 * act only on entities; any other object gives false, or ByLayer for the color. GetObject<T>
 * catches exceptions raised while opening. A null id, a failed open, a missing object or a wrong
 * type each show an error dialog and return null.
 */
using System;
using Gssoft.Gscad.DatabaseServices;

namespace CADFramework;

public static class ObjectIdExtensions
{
    public static bool Erase(this ObjectId id, Transaction baseTrans)
    {
        return (bool)CADFramework.Cad.DoTran(tran =>
        {
            // The object is opened for write because Erase changes it.
            if (tran.GetObject(id, OpenMode.ForWrite) is not Entity ent)
            {
                return false;
            }

            ent.Erase();
            return true;
        }, baseTrans, null);
    }

    /// <summary>
    /// 获取实体的ColorIndex
    /// </summary>
    /// <param name="id"></param>
    /// <param name="baseTrans"></param>
    /// <returns></returns>
    public static int ColorIndex(this ObjectId id, Transaction baseTrans)
    {
        return (int)CADFramework.Cad.DoTran(tran =>
        {
            if (tran.GetObject(id, OpenMode.ForRead) is not Entity ent)
            {
                // A non-entity gives ByLayer.
                return CADFramework.ColorIndex.ByLayer;
            }

            return ent.ColorIndex;
        }, baseTrans, null);
    }

    public static bool SetColorIndex(this ObjectId id, Transaction baseTrans, int nColorIndex)
    {
        // An index that ColorIndex.IsValid rejects returns false before any object is opened.
        if (!CADFramework.ColorIndex.IsValid(nColorIndex))
        {
            return false;
        }

        return (bool)CADFramework.Cad.DoTran(tran =>
        {
            if (tran.GetObject(id, OpenMode.ForWrite) is not Entity ent)
            {
                return false;
            }

            ent.ColorIndex = nColorIndex;
            return true;
        }, baseTrans, null);
    }

    /// <summary>
    /// 根据ObjectId获取数据库中的图形对象
    /// </summary>
    /// <typeparam name="T"></typeparam>
    /// <param name="id"></param>
    /// <param name="trans"></param>
    /// <param name="mode"></param>
    /// <param name="openErased"></param>
    /// <param name="forceOpenOnLockedLayer"></param>
    /// <returns></returns>
    public static T GetObject<T>(this ObjectId id, Transaction trans, OpenMode mode = OpenMode.ForRead,
        bool openErased = false, bool forceOpenOnLockedLayer = false) where T : DBObject
    {
        if (id.IsNull)
        {
            CADFramework.Cad.ShowErrorAlertDialog("传入的ID为null");
            return default(T);
        }

        DBObject obj = null;
        try
        {
            // The id's own database is passed to DoTran alongside the caller's transaction.
            obj = (DBObject)CADFramework.Cad.DoTran(_trans =>
            {
                return _trans.GetObject(id, mode, openErased, forceOpenOnLockedLayer);
            }, trans, id.Database);
        }
        catch (Exception ex)
        {
            CADFramework.Cad.ShowErrorAlertDialog("获取对象失败，{0}", ex.Message);
            return default(T);
        }

        if (obj == null)
        {
            CADFramework.Cad.ShowErrorAlertDialog("获取对象失败，通过ID[{0}]未获取到对象", id);
            return default(T);
        }

        // An object that is not a T is disposed and null is returned, so the caller gets nothing
        // to use.
        if (obj is not T)
        {
            CADFramework.Cad.ShowErrorAlertDialog("无法将[{0}]类型转换为指定的泛型类型[{1}]", obj.GetType().FullName, typeof(T).ToString());
            obj.Dispose();
            return default(T);
        }

        return obj as T;
    }
}
