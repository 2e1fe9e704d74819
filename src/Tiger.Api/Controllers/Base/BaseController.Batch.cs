/*
 * Handles generic create, read, delete and batch-update requests, plus a few SMS queue actions,
 * for BaseController. Each method unwraps an ApiAction, hands its data entity to a Biz service and
 * returns the service's response inside Ok. Every method starts from action.GetResponse() as its
 * default result. The try replaces it with the service result, and any exception replaces it with
 * a fresh response from CatchExceptionWithLog, so failures reach the caller inside the response
 * body rather than as an error status. Delete and update methods read members such as ids, id,
 * TableEntityType, list and model by reflection or dynamic binding. They pick a per-table service
 * where one is mapped and otherwise fall back to Biz.Base.
 */
using Newtonsoft.Json;
using Rhea;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.IBusiness.MES;
using System;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using System.Reflection;
using System.Data;
using Tiger.Model;

namespace Tiger.Api.Controllers.Base
{
    public partial class BaseController : ControllerBase
    {
        /// <summary>
        /// Passes the whole data entity to Biz.Base.CreateAsync along with action.IsAsync; the
        /// initial response is only a placeholder until the try or the catch assigns its result.
        /// </summary>
        public async Task<IActionResult> Create(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                json = await Biz.Base.CreateAsync(action.GetDataEntity(), action.IsAsync);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }
        //批次删除的方法
        public async Task<IActionResult> BatchDelete(ApiAction action)
        {
            // If the switch below reaches its default branch, this initial response is what the
            // caller receives.
            var json = action.GetResponse();
            try
            {
                var entity = action.GetDataEntity();
                // The entity must expose a property named exactly "ids" holding an int[]. If the
                // property is missing, GetProperty returns null and the GetValue call throws; a
                // value of another type fails the cast. Either way the catch below turns it into a
                // logged error response.
                var ids = (int[])entity.GetType().GetProperty("ids").GetValue(entity);
                // Read the same way as ids; the boxed value must unbox to TableEntityType, and
                // this value alone decides which service deletes the ids.
                TableEntityType tableEntityType = (TableEntityType)entity.GetType().GetProperty("TableEntityType").GetValue(entity);
                // Each mapped table type forwards the same ids array and IsAsync flag to its own
                // service's DeleteAsync, and that service's response becomes the result.
                switch (tableEntityType)
                {
                    case TableEntityType.Employee:

                        json = await Biz.Employee.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.Menu:
                        json = await Biz.Menu.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.Bom:
                        json = await Biz.Bom.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.BomDetail:
                        json = await Biz.BomDetail.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.LIMS_Record:
                        json = await Biz.LIMS_Record.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.LIMS_Record_Formula:
                        json = await Biz.LIMS_Record_Formula.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.ProducProductionBill:
                        json = await Biz.ProductionBill.DeleteAsync(ids, action.IsAsync);
                        break;
                    // ProducProductionCard and ProductionCard further down both route to
                    // Biz.ProductionCard, so either enum value deletes through the same service.
                    case TableEntityType.ProducProductionCard:
                        json = await Biz.ProductionCard.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.ProducProductionBatch:
                        json = await Biz.ProductionBatch.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.ProDevice:
                        json = await Biz.Device.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.ProFormula:
                        json = await Biz.Formula.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.DeviceWeighing:
                        json = await Biz.DeviceWeighing.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.PagerConfig:
                        json = await Biz.PagerConfig.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.ProcessProcedure:
                        json = await Biz.ProcessProcedure.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.ProductionCard:
                        json = await Biz.ProductionCard.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.MCUSTOM:
                        json = await Biz.MCUSTOM.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.PAction:
                        json = await Biz.PAction.DeleteAsync(ids, action.IsAsync);
                        break;
                    case TableEntityType.PKcInventoryLibrar:
                        json = await Biz.PKcInventoryLibrar.DeleteAsync(ids, action.IsAsync);
                        break;
                    // A table type with no case here calls no service, so json keeps the initial
                    // response from action.GetResponse().
                    default:
                         
                        break;
                }
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }
        public async Task<IActionResult> DeleteStr(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                var entity = action.GetDataEntity();
                // The entity's "id" property must be a string of comma-separated ids, for example
                // "3,7,9" becomes ["3","7","9"]. Split does not trim, so "3, 7" yields "3" and "
                // 7", and an empty string yields one empty element. A null value throws on Split
                // and is handled by the catch.
                string[] ids = ((string)entity.GetType().GetProperty("id").GetValue(entity)).Split(',');
                // Unlike BatchDelete, this path does not look at TableEntityType; every id goes to
                // the generic Biz.Base.DeleteAsync.
                json = await Biz.Base.DeleteAsync(ids, action.IsAsync);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }
        public async Task<IActionResult> DeleteInt(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                var entity = action.GetDataEntity();
                // Here "id" must be a boxed int; it is turned into a one-element string array (42
                // becomes ["42"]), so DeleteInt and DeleteStr share the same string-based
                // Biz.Base.DeleteAsync.
                string[] ids = new string[] { ((int)entity.GetType().GetProperty("id").GetValue(entity)).ToString() };
                json = await Biz.Base.DeleteAsync(ids, action.IsAsync);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }
        public async Task<IActionResult> GetEntity(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                // The whole data entity goes to Biz.Base.GetEntityAsync, which returns the
                // response carrying the looked-up record.
                json = await Biz.Base.GetEntityAsync(action.GetDataEntity(), action.IsAsync);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }

        public async Task<IActionResult> BatchCreate(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                // The whole data entity goes to Biz.Base.BatchCreateAsync; no per-table dispatch
                // happens for batch creation.
                json = await Biz.Base.BatchCreateAsync(action.GetDataEntity(), action.IsAsync);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }
        public async Task<IActionResult> BatchUpdate(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                var obj = action.GetDataEntity();

                // Only entities that declare a TableEntityType property can take a per-table path;
                // any other entity goes straight to Biz.Base.BatchUpdateAsync at the end.
                if (obj.GetType().GetProperty("TableEntityType") != null)
                {
                    TableEntityType type = (TableEntityType)obj.GetType().GetProperty("TableEntityType").GetValue(obj);
                    // Treating the entity as dynamic lets list and model be resolved at run time.
                    // If the entity lacks either member, binding throws and the catch handles it.
                    dynamic input = obj;
                    switch (type)
                    {
                        case TableEntityType.ProcessProcedureType:
                            // A non-empty list means a batch update, otherwise the single model is
                            // updated. These per-table calls pass true instead of action.IsAsync
                            // and return at once, so they never reach the generic update below.
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.ProcessProcedureType.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.ProcessProcedureType.UpdateAsync(input.model, true));
                        // DeviceType has no single-model branch. With an empty list it breaks out
                        // and falls through to Biz.Base.BatchUpdateAsync, as ProductionBatch,
                        // ProLabel and ProductionCardDetail do.
                        case TableEntityType.DeviceType:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.DeviceType.BatchUpdateAsync(input.list, true));
                            }
                            break;
                        case TableEntityType.ProductionBatch:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionBatch.BatchUpdateAsync(input.list, true));
                            }
                            break;
                        case TableEntityType.Formula:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.Formula.BatchUpdateAsync(input.list, true));
                            }
                            // Formula, like ProcessProcedureType, ProductionLineFeeding,
                            // WorkIndicatoPlan, BasicReason, QCCheckPlan, EquipmentSchedul,
                            // ProductionPackage and Production_Certificate, updates input.model
                            // when the list is empty, so those types never fall through.
                            return Ok(await Biz.Formula.UpdateAsync(input.model, true));
                        case TableEntityType.ProductionLineFeeding:
                            if (input.list.Count > 0)
                            {
                                // The ProductionLineFeeding table type is served by Biz.PFeeding.
                                return Ok(await Biz.PFeeding.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.PFeeding.UpdateAsync(input.model, true));
                        case TableEntityType.WorkIndicatoPlan:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.WorkIndicatoPlan.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.WorkIndicatoPlan.UpdateAsync(input.model, true));
                        case TableEntityType.BasicReason:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.BasicReason.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.BasicReason.UpdateAsync(input.model, true));
                        case TableEntityType.QCCheckPlan:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.QCCheckPlan.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.QCCheckPlan.UpdateAsync(input.model, true));
                        case TableEntityType.EquipmentSchedul:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.EquipmentSchedul.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.EquipmentSchedul.UpdateAsync(input.model, true));
                        case TableEntityType.ProLabel:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.ProLabel.BatchUpdateAsync(input.list, true));
                            }
                            break;
                        case TableEntityType.ProductionCardDetail:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionCardDetail.BatchUpdateAsync(input.list, true));
                            }
                            break;
                        case TableEntityType.ProductionPackage:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionPackage.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.ProductionPackage.UpdateAsync(input.model, true));
                        case TableEntityType.Production_Certificate:
                            if (input.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionCertificate.BatchUpdateAsync(input.list, true));
                            }
                            return Ok(await Biz.ProductionCertificate.UpdateAsync(input.model, true));
                        // Table types without a case share the generic path below, together with
                        // the cases that break on an empty list.
                        default:
                            break;
                    }
                }
                // The generic handler receives the untouched entity object and the caller's
                // IsAsync flag.
                json = await Biz.Base.BatchUpdateAsync(obj, action.IsAsync);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }

        #region SmsSend
        /// <summary>
        /// Cancels queued SMS work by trace id through the shared SmsSend instance.
        /// </summary>
        public async Task<IActionResult> CancelQueueSubmit(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                var entity = action.GetDataEntity();

                // TraceId is bound dynamically from the entity; the Cancel result is not assigned
                // to json, so on success the caller gets the initial response.
                await Common.People.SmsSend.GetInstance().Cancel(((dynamic)entity).TraceId);
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }

        public async Task<IActionResult> DataReceivingSubmit(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                action.GetDataEntity();

                // DataReceiving takes no request data; as with cancel, the response sent back on
                // success is the initial one from action.GetResponse().
                await Common.People.SmsSend.GetInstance().DataReceiving();
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }

        public async Task<IActionResult> DataReceivingSubmitWX(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                // No other work happens here, so the caller gets the initial response unless
                // reading the data entity throws.
                action.GetDataEntity();
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            // Returns either the untouched initial response or the logged error response built in
            // the catch.
            return Ok(json);
        }


        #endregion


    }
}
