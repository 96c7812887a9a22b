/*
 * Builds block definitions in a drawing database from loose entities, and handles block table
 * lookups, removals and name queries through the shared helpers in CadSymbolTable. Entities go
 * through AddBlockTableRecord. It rejects any entity that already has an ObjectId. Inside a
 * Cad.DoTran call it can shift every entity so the chosen base point lands on the origin, then
 * passes the list to internal_AddBlockTableRecord, which appends the entities to a new record. The
 * base point actually used is returned through the ref parameter. Every public method that takes a
 * Database uses Cad.Database when it is null.
 */
using Gssoft.Gscad.Colors;
using Gssoft.Gscad.DatabaseServices;
using Gssoft.Gscad.Geometry;
using Gssoft.Gscad.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CADFramework
{
    public static class CadBlock
    {

        /// <summary>
        /// 指定块表记录名称块名是否存在
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="blockName">块名</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool ExistBlockTableRecord(Transaction trans, string blockName, Database db = null)
        {
            // A null db falls back to Cad.Database, and the block table id from that database
            // decides which drawing is searched.
            db = db ?? Cad.Database;
            return CadSymbolTable.ExistTableRecord(trans, db.BlockTableId, blockName);
        }

        /// <summary>
        /// 增加块表记录
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="blockName">要添加的块名</param>
        /// <param name="basePotMode"></param>
        /// <param name="ents"></param>
        /// <param name="retBlockBasePot">指定基点模式时传入基点,返回块的基点</param>
        /// <param name="db"></param>
        /// <returns>块表记录ObjectId</returns>
        public static ObjectId AddBlockTableRecord(Transaction trans, string blockName,DefBasePotMode basePotMode,List<Entity> ents,ref Point3d retBlockBasePot, Database db = null)
        {
            db = db ?? Cad.Database;
            // This starts as the caller's point. SpecifyPot uses it unchanged as the base, and it
            // is also what is returned when no entities are given or the mode matches no switch
            // case.
            Point3d blockBasePot = retBlockBasePot;
            if (ents!=null)
            {
                for (int i = 0; i < ents.Count; i++)
                {
                    // All entities are checked before any transaction work. A single entity
                    // already in the database rejects the whole list, returns ObjectId.Null and
                    // leaves retBlockBasePot as the caller passed it.
                    if (ents[i].ObjectId != ObjectId.Null)
                    {
                        //已经在数据库中
                        //如果增加的块中的实体存在ObjectId不为NULL的,表示这个实体已经添加进了数据库，
                        //不能直接加入块中,终止添加
                        Cad.ShowErrorAlertDialog("添加进块的实体不能是数据库中的实体,是否需要Clone？");
                        return ObjectId.Null;
                    }
                }
            }

            // The caller's trans and the resolved db are handed to Cad.DoTran, and the callback's
            // object result is cast back to ObjectId.
            ObjectId retId = (ObjectId)Cad.DoTran(_trans => {

                // Origin mode skips both the base point calculation and the translation, so the
                // entities keep their own coordinates.
                if (basePotMode != DefBasePotMode.Origin)
                {
                    #region 设置块基准点
                    if (basePotMode == DefBasePotMode.SpecifyPot)
                    {
                        //不需要特别处理,直接使用传入的基点
                    }
                    else
                    {
                        // With no entities there are no extents to measure, so the record is
                        // created empty and blockBasePot keeps the caller's value.
                        if (ents == null || ents.Count <= 0)
                        {
                            //没有实体时不计算基点,但仍需向块表添加新的块表记录后再返回
                            return internal_AddBlockTableRecord(_trans, blockName, ents, db);
                        }
                        // maxx/maxy/maxz start at the lowest double and only grow, so after the
                        // loop they hold the largest MaxPoint coordinates. minx/miny/minz start at
                        // the highest double and only shrink, so they hold the smallest MinPoint
                        // coordinates.
                        double maxx = double.MinValue;
                        double maxy = double.MinValue;
                        double maxz = double.MinValue;
                        double minx = double.MaxValue;
                        double miny = double.MaxValue;
                        double minz = double.MaxValue;
                        for (int i = 0; i < ents.Count; i++)
                        {
                            double maxPotx;
                            double maxPoty;
                            double maxPotz;
                            double minPotx;
                            double minPoty;
                            double minPotz;

                            // GetGeExtents is called once per coordinate. An entity whose extents
                            // throw is skipped and leaves the running bounds unchanged.
                            try
                            {
                                maxPotx = ents[i].GetGeExtents().MaxPoint.X;
                                maxPoty = ents[i].GetGeExtents().MaxPoint.Y;
                                maxPotz = ents[i].GetGeExtents().MaxPoint.Z;
                                minPotx = ents[i].GetGeExtents().MinPoint.X;
                                minPoty = ents[i].GetGeExtents().MinPoint.Y;
                                minPotz = ents[i].GetGeExtents().MinPoint.Z;
                            }
                            catch (System.Exception)
                            {

                                continue;
                            }
                         

                            // Example: extents (0,0,0)-(2,4,0) and (1,1,0)-(5,3,0). Afterwards
                            // maxx=5, maxy=4, minx=0, miny=0.
                            maxx = maxPotx > maxx ? maxPotx : maxx;
                            maxy = maxPoty > maxy ? maxPoty : maxy;
                            maxz = maxPotz > maxz ? maxPotz : maxz;
                            minx = minPotx < minx ? minPotx : minx;
                            miny = minPoty < miny ? minPoty : miny;
                            minz = minPotz < minz ? minPotz : minz;
                        }

                        switch (basePotMode)
                        {
                            // minx/miny/minz hold the smallest coordinates, so with the example
                            // above the base point is (0,0,0).
                            case DefBasePotMode.LeftBottom:
                                //以左下角为块的基点
                                blockBasePot = new Point3d(minx, miny, minz);
                                break;
                            // This is the midpoint of the combined box. With the earlier example,
                            // (0+5)/2=2.5, (0+4)/2=2 and (0+0)/2=0, which gives (2.5,2,0).
                            case DefBasePotMode.Center:
                                //以中心为块的基点
                                double centerx = (minx + maxx) / 2;
                                double centery = (miny + maxy) / 2;
                                double centerz = (minz + maxz) / 2;
                                blockBasePot = new Point3d(centerx, centery, centerz);
                                break;
                            default:
                                break;
                        }

                    }
                    #endregion
                    //设置块基准点 
                    Matrix3d matrix = Matrix3d.Displacement(Point3d.Origin - blockBasePot);
                    // The displacement Origin - blockBasePot moves the base point onto the origin.
                    // For base (2.5,2,0), a corner at (5,3,0) ends up at (2.5,1,0).
                    for (int i = 0; ents != null && i < ents.Count; i++)
                    {
                        // The caller's entity objects are moved in place, not copies.
                        ents[i].TransformBy(matrix);
                    }
                }

                // The Origin path and every translated path finish here, inside the same
                // transaction used for the base point work.
                return internal_AddBlockTableRecord(_trans, blockName, ents, db);


            }, trans, db);

            //返回块原点
            if (basePotMode==DefBasePotMode.Origin)
            {
                // Origin mode always reports the world origin, whatever the caller passed in.
                // Other modes report the point the entities were shifted by.
                retBlockBasePot = Point3d.Origin;
            }
            else 
            {
                retBlockBasePot = blockBasePot;
            }
            return retId;
        }
        /// <summary>
        /// 添加块表记录
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="newBTR">新建块表Record实例,此处对象死亡前需要Dispose,之后属于数据库管理</param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static ObjectId AddBlockTableRecord(Transaction trans, BlockTableRecord newBTR, Database db = null)
        {
            // The caller builds and names newBTR. If that name is already in the table, the
            // existing id is returned and newBTR is not added.
            db = db ?? Cad.Database;
            return CadSymbolTable.AddTableRecord(trans, db.BlockTableId, newBTR);
        }

        /// <summary>
        /// 根据指定块名获取块表记录的ObjectId
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="blockName"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static ObjectId GetBlockTableRecord(Transaction trans,string blockName, Database db = null)
        {
            db = db ?? Cad.Database;
            // Returns ObjectId.Null when no block of that name exists.
            return CadSymbolTable.GetTableRecord(trans, db.BlockTableId, blockName);
        }

        /// <summary>
        /// 移除块表记录
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="blockName"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        public static bool RemoveBlockTableRecord(Transaction trans, string blockName, Database db = null)
        {
            db = db ?? Cad.Database;
            // Returns false for a missing name, or for a block that block references still use.
            return CadSymbolTable.RemoveTableRecord(trans, db.BlockTableId, blockName);
        }

        /// <summary>
        /// 根据块表RecordID获取块表记录名称
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="recordID"></param>
        /// <returns></returns>
        public static string GetBlockTableRecordName(Transaction trans, ObjectId recordID)
        {
            return CadSymbolTable.GetTableRecordName(trans, recordID);
        }

        #region CadBlock 内部含实现
        /// <summary>
        /// CadBlock内部实现
        /// </summary>
        /// <param name="trans"></param>
        /// <param name="blockName"></param>
        /// <param name="ents"></param>
        /// <param name="db"></param>
        /// <returns></returns>
        static ObjectId internal_AddBlockTableRecord(Transaction trans, string blockName, List<Entity> ents, Database db = null)
        {
            // db is used here without the null fallback, so callers pass an already resolved
            // database. The table is opened for write because a record may be added.
            BlockTable blockTable = db.BlockTableId.GetObject<BlockTable>(trans, OpenMode.ForWrite);
            if (blockTable == null)
            {
                Cad.ShowErrorAlertDialog("从数据库获取表异常");
                return ObjectId.Null;
            }
            // An existing block of that name wins: its id is returned and the passed entities are
            // not appended, even though AddBlockTableRecord has already translated them.
            if (blockTable.Has(blockName))
            {
                return blockTable[blockName];
            }

            BlockTableRecord newBTR = new BlockTableRecord();
            newBTR.Name = blockName;
            //将图元添加到新块中
            if (ents != null && ents.Count > 0)
            {
                // Entities are appended in list order, and each one is placed in the new record's
                // space.
                ents.ForEach(ent => //ent是外部维护的,不需要删除
                {
                    newBTR.AppendEntity(ent);
                });
            }
            //将现块插入到块表
            blockTable.Add(newBTR);
            // The record is added to the table before it is registered with the transaction. The
            // true argument marks it as newly created, so it is committed or rolled back with
            // trans.
            trans.AddNewlyCreatedDBObject(newBTR, true);
            // The id is read before Dispose so the returned value stays usable after the wrapper
            // is released.
            ObjectId oid = newBTR.ObjectId;
            newBTR.Dispose();
            blockTable.Dispose();
            return oid;
        }
        #endregion
    }
}
