/*
 * Extension methods on a block reference that read or change the block table record it points to,
 * or bind it as an external reference. Each reader and the setter opens block.BlockTableRecord
 * with the GetObject helper inside a Cad.DoTran lambda, using the transaction the lambda receives,
 * and casts the lambda's result back to the method's return type. A null reference shows an error
 * dialog and gives false or does nothing instead of throwing.
 */
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;

namespace CADFramework;

public static class BlockReferenceExtensions
{
    /// 判断块是否是外部参照
    public static bool IsExternalReference(this BlockReference block, Transaction trans)
    {
        if (block == null)
        {
            CADFramework.Cad.ShowErrorAlertDialog("参数异常");
            return false;
        }

        return (bool)CADFramework.Cad.DoTran(_trans =>
        {
            using (var blockTRecord = block.BlockTableRecord.GetObject<BlockTableRecord>(_trans))
            {
                return blockTRecord.IsFromExternalReference;
            }
        }, trans, null);
    }

    public static bool IsExplodable(this BlockReference block, Transaction trans)
    {
        if (block == null)
        {
            CADFramework.Cad.ShowErrorAlertDialog("参数异常");
            return false;
        }

        return (bool)CADFramework.Cad.DoTran(_trans =>
        {
            using (var blockTRecord = block.BlockTableRecord.GetObject<BlockTableRecord>(_trans))
            {
                return blockTRecord.Explodable;
            }
        }, trans, null);
    }

    /// <summary>
    /// Unlike the two readers above, this setter also requires a non-null transaction.
    /// </summary>
    public static void SetExplodable(this BlockReference block, Transaction trans, bool explodable)
    {
        if (block == null || trans == null)
        {
            CADFramework.Cad.ShowErrorAlertDialog("参数异常");
            return;
        }

        CADFramework.Cad.DoTran(_trans =>
        {
            using (var blockTRecord = block.BlockTableRecord.GetObject<BlockTableRecord>(_trans))
            {
                // The record is opened for read, so it is upgraded for the change and downgraded
                // again afterwards.
                blockTRecord.UpgradeOpen();
                blockTRecord.Explodable = explodable;
                blockTRecord.DowngradeOpen();
            }

            return true;
        }, trans, null);
    }

    /// <summary>
    /// 外部参照绑定
    /// </summary>
    /// <param name="block"></param>
    /// <param name="insertBind">bindType 绑定类型：false: 结合绑定(default); true: 插入绑定</param>
    /// <param name="db">database 绑定对象</param>
    public static void XrefBind(this BlockReference block, bool insertBind, Database db = null)
    {
        if (block == null)
        {
            CADFramework.Cad.ShowErrorAlertDialog("参数异常");
            return;
        }

        // With no database given, the current Cad.Database is used. BindXrefs takes a collection,
        // so the single record id is wrapped in one. Any failure is reported in a dialog, not
        // thrown.
        db = db ?? CADFramework.Cad.Database;
        var btrId = block.BlockTableRecord;
        var idCol = new ObjectIdCollection();
        idCol.Add(btrId);

        try
        {
            db.BindXrefs(idCol, insertBind);
        }
        catch (System.Exception)
        {
            CADFramework.Cad.ShowErrorAlertDialog("插入外部参照异常");
        }
    }
}
