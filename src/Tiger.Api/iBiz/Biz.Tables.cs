/*
 * Gives each production table a small set of key-based write operations through the generic
 * TableBiz. Its empty subclasses bind it to one model class, and so to the table with that class's
 * name. Each delete or update runs in one Db transaction and is answered through the current API
 * action's GetResponse. MaterialArrival updates arrival documents, their details, the location
 * stock they affect, the linked tasks and a notice, all in a single transaction. It also deletes a
 * document with its details and tasks, in the order those depend on each other.
 */
using Newtonsoft.Json.Linq;
using Rhea.Common;
using Tiger.Model;

namespace Tiger.Api.iBiz
{
    public static partial class Biz
    {
        /// <summary>
        /// 生产表的通用业务
        /// </summary>
        public class TableBiz<T> where T : TableEntity
        {
            /// <summary>
            /// 按 id 删除
            /// </summary>
            public static async Task<ApiAction> DeleteAsync(int[] ids, bool isAsync)
            {
                // Numeric ids become strings for KeysQuery, which keys on id when T has that
                // property and on ID otherwise; Dapper expands the array into an IN list.
                var query = Db.KeysQuery(typeof(T), ids.Select(i => i.ToString()).ToArray());
                // The delete runs in its own transaction, and its row count is what gets answered.
                return ApiAction.Current.GetResponse(Db.Run(tx => Db.Delete(tx, typeof(T).Name, query.Where, query.SqlParameters)));
            }

            /// <summary>
            /// 按 id 批量更新
            /// </summary>
            public static async Task<ApiAction> BatchUpdateAsync(List<JObject> list, bool isAsync)
            {
                // Each JSON item becomes a T, so any field it omits takes T's default value and is
                // written too, because Update sets every scalar column. The null entity works
                // because TableOf names the table by T. If a row is missing, Update throws and
                // none of the list is committed.
                return ApiAction.Current.GetResponse(Db.Write(list.ConvertAll(r => (object)r.ToObject<T>()), null, Db.Update));
            }

            /// <summary>
            /// 按 id 更新一条
            /// </summary>
            public static Task<ApiAction> UpdateAsync(JObject model, bool isAsync)
            {
                // A single model goes through the batch path, so the same missing-row rule holds.
                return BatchUpdateAsync(new List<JObject> { model }, isAsync);
            }
        }

        /// <summary>
        /// Each subclass binds TableBiz to one model, and that model's class name is the table
        /// used.
        /// </summary>
        public class Employee : TableBiz<Model.Employee> { }
        public class Menu : TableBiz<Model.Menu> { }
        public class Bom : TableBiz<Model.Bom> { }
        public class BomDetail : TableBiz<Model.BomDetail> { }
        public class LIMS_Record : TableBiz<Model.LIMS_Record> { }
        public class LIMS_Record_Formula : TableBiz<Model.LIMS_Record_Formula> { }
        public class ProductionBill : TableBiz<Model.ProductionBill> { }
        public class ProductionCard : TableBiz<Model.ProductionCard> { }
        public class ProductionBatch : TableBiz<Model.ProductionBatch> { }
        public class Device : TableBiz<Model.Device> { }
        public class Formula : TableBiz<Model.Formula> { }
        public class DeviceWeighing : TableBiz<Model.DeviceWeighing> { }
        public class PagerConfig : TableBiz<Model.PagerConfig> { }
        public class ProcessProcedure : TableBiz<Model.ProcessProcedure> { }
        public class MCUSTOM : TableBiz<Model.MCUSTOM> { }
        public class PAction : TableBiz<Model.PAction> { }
        public class PKcInventoryLibrar : TableBiz<Model.PKcInventoryLibrar> { }
        public class ProcessProcedureType : TableBiz<Model.ProcessProcedureType> { }
        public class DeviceType : TableBiz<Model.DeviceType> { }
        public class PFeeding : TableBiz<Model.PFeeding> { }
        public class WorkIndicatoPlan : TableBiz<Model.WorkIndicatoPlan> { }
        public class BasicReason : TableBiz<Model.BasicReason> { }
        public class QCCheckPlan : TableBiz<Model.QCCheckPlan> { }
        public class EquipmentSchedul : TableBiz<Model.EquipmentSchedul> { }
        public class ProLabel : TableBiz<Model.ProLabel> { }
        public class ProductionCardDetail : TableBiz<Model.ProductionCardDetail> { }
        public class ProductionPackage : TableBiz<Model.ProductionPackage> { }
        public class ProductionCertificate : TableBiz<Model.ProductionCertificate> { }

        /// <summary>
        /// 物料到货
        /// </summary>
        public static class MaterialArrival
        {
            public class MaterialArrivalIBusiness
            {
                /// <summary>
                /// 物料到货业务
                /// </summary>
                public static MaterialArrivalIBusiness GetIBusiness()
                {
                    // Answers a new instance on each call.
                    return new MaterialArrivalIBusiness();
                }

                /// <summary>
                /// 更新到货单及明细，明细数量加到库位库存并生成任务，每张到货单一条消息
                /// </summary>
                public async Task<ApiAction> UpdateMasterAndDetailAsync(List<dynamic> list, Repository<WMS_TASK> tasks,
                    Repository<SYS_MESSAGE> messages, Repository<WMS_LOCATION_INVENTORY> locationInventory)
                {
                    // Each item must be a JObject, or the cast fails before any write.
                    var arrivals = list.ConvertAll(a => ((JObject)a).ToObject<MATERIAL_ARRIVAL>());
                    // Everything below shares one transaction, so an exception, such as Update
                    // finding no arrival with that key, leaves stock, tasks and messages
                    // unchanged.
                    Db.Run(tx =>
                    {
                        foreach (var arrival in arrivals)
                        {
                            Db.Update(tx, nameof(MATERIAL_ARRIVAL), arrival);
                            foreach (var detail in arrival.Details ?? new List<MATERIAL_ARRIVAL_DETAIL>())
                            {
                                // The detail is tied to its arrival before saving, whatever parent
                                // value the client sent.
                                detail.MATERIAL_ARRIVAL_ID = arrival.ID;
                                // Save updates an existing detail or inserts a new one, and an
                                // insert writes its generated key back into detail before the task
                                // lookup uses it.
                                Db.Save(tx, nameof(MATERIAL_ARRIVAL_DETAIL), detail);
                                // 已入库的明细：先按它的任务把原数量从库位库存退回
                                var task = tasks.Query(tx, "SOURCE_ID = @ID", detail).FirstOrDefault();
                                // The old quantity is taken back from the location and material
                                // recorded on the old task, not the detail's current ones, so a
                                // detail moved to another location is removed from the old one.
                                var stored = task == null ? null : locationInventory.Query(tx, "LOCATION_CODE = @LOCATION_CODE AND MATERIAL_CODE = @MATERIAL_CODE", task).FirstOrDefault();
                                if (stored != null)
                                {
                                    stored.QTY -= task.QTY;
                                    locationInventory.Save(tx, stored);
                                }
                                // The reversal comes first and both reads share the transaction,
                                // so this read sees the reduced row. Example: a task of 5 at L1
                                // and a detail now at 8 at L1 take stock from 20 to 15 and then to
                                // 23. An unseen location and material pair starts a new row.
                                var stock = locationInventory.Query(tx, "LOCATION_CODE = @LOCATION_CODE AND MATERIAL_CODE = @MATERIAL_CODE", detail).FirstOrDefault()
                                    ?? new WMS_LOCATION_INVENTORY { LOCATION_CODE = detail.LOCATION_CODE, MATERIAL_CODE = detail.MATERIAL_CODE };
                                stock.QTY += detail.QTY;
                                locationInventory.Save(tx, stock);
                                // Reusing the old task's ID makes Save update that task; with no
                                // earlier task the ID is null and a new task is inserted.
                                tasks.Save(tx, new WMS_TASK { ID = task?.ID, SOURCE_ID = detail.ID, MATERIAL_CODE = detail.MATERIAL_CODE, LOCATION_CODE = detail.LOCATION_CODE, QTY = detail.QTY });
                            }
                            // Writes one message per arrival, after all of its details.
                            messages.Save(tx, new SYS_MESSAGE { TITLE = "物料到货", CONTENT = $"到货单 {arrival.ARRIVAL_NO} 已入库", CREATE_TIME = DateTime.Now });
                        }
                        // The count only fills Run's return value; the response carries the
                        // arrivals, whose details now hold any keys Save generated.
                        return arrivals.Count;
                    });
                    return new ApiAction { Data = arrivals };
                }

                /// <summary>
                /// 删除到货单、明细及其任务
                /// </summary>
                public async Task<ApiAction> DelMaster(string id, Repository<WMS_TASK> tasks)
                {
                    return new ApiAction
                    {
                        Data = Db.Run(tx =>
                        {
                            // Tasks go first because they are found through the details; deleting
                            // the details first would leave the subquery empty and the tasks
                            // behind.
                            tasks.Delete(tx, "SOURCE_ID IN (SELECT ID FROM MATERIAL_ARRIVAL_DETAIL WHERE MATERIAL_ARRIVAL_ID = @id)", new { id });
                            Db.Delete(tx, nameof(MATERIAL_ARRIVAL_DETAIL), "MATERIAL_ARRIVAL_ID = @id", new { id });
                            // Data is the number of arrival rows removed, which is 0 when the id
                            // matches none.
                            return Db.Delete(tx, nameof(MATERIAL_ARRIVAL), "ID = @id", new { id });
                        })
                    };
                }
            }
        }
    }
}
