/*
 * Adds a new entity to a drawing's model space and measures an entity's geometric extents.
 * AppendToModelSpace works inside Cad.DoTran. It opens the block table for read and the
 * model-space record for write, then returns the new ObjectId, or ObjectId.Null when it cannot
 * append. GetGeExtents regenerates dimension and table blocks before reading GeometricExtents, and
 * passes attribute definitions to AttributeDefinitionExtensions.
 */
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.EditorInput;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;

namespace CADFramework;

public static class EntityExtensions
{
    /// <summary>
    /// 将实体添加到模型空间
    /// </summary>
    /// <param name="ent"></param>
    /// <param name="baseTrans"></param>
    /// <param name="database"></param>
    /// <returns></returns>
    public static ObjectId AppendToModelSpace(this Entity ent, Transaction baseTrans, Database database = null)
    {
        // An entity that already has an id already belongs to a database, so it is not appended
        // again and Null is returned.
        if (ent.ObjectId != ObjectId.Null)
        {
            return ObjectId.Null;
        }

        return (ObjectId)CADFramework.Cad.DoTran(tran =>
        {
            if (ent == null)
            {
                return ObjectId.Null;
            }

            // With no database given, the current Cad.Database is used.
            database = database ?? CADFramework.Cad.Database;
            ObjectId id = ObjectId.Null;

            using (var bt = tran.GetObject(database.BlockTableId, OpenMode.ForRead) as BlockTable)
            {
                if (bt == null)
                {
                    return ObjectId.Null;
                }

                using (var btr =
                       tran.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite) as BlockTableRecord)
                {
                    if (btr == null)
                    {
                        return ObjectId.Null;
                    }

                    id = btr.AppendEntity(ent);
                    // The new entity is registered with the transaction, as a newly created object
                    // must be after AppendEntity.
                    tran.AddNewlyCreatedDBObject(ent, true);
                }
            }

            return id;
        }, baseTrans, null);
    }

    /// <summary>
    /// 获取几何包围盒
    /// </summary>
    /// <param name="ent"></param>
    /// <returns></returns>
    public static Extents3d GetGeExtents(this Entity ent)
    {
        if (ent is Dimension)
        {
            //标注 
            (ent as Dimension).RecomputeDimensionBlock(true);
        }
        else if (ent is Table)
        {
            //表格
            (ent as Table).RecomputeTableBlock(true);
        }
        else if (ent is AttributeDefinition)
        {
            //属性定义
            return AttributeDefinitionExtensions.GetGeExtents((AttributeDefinition)ent);
        }

        return ent.GeometricExtents;
    }
}
