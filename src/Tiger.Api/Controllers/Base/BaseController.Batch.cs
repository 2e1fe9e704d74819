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
            var json = action.GetResponse();
            try
            {
                var entity = action.GetDataEntity();
                var ids = entity.GetType().GetProperty("ids").GetValue(entity);
                TableEntityType tableEntityType = (TableEntityType)entity.GetType().GetProperty("TableEntityType").GetValue(entity);
                switch (tableEntityType)
                {
                    case TableEntityType.Employee:

                        json = await Biz.Employee.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.Menu:
                        json = await Biz.Menu.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.Bom:
                        json = await Biz.Bom.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.BomDetail:
                        json = await Biz.BomDetail.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.LIMS_Record:
                        json = await Biz.LIMS_Record.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.LIMS_Record_Formula:
                        json = await Biz.LIMS_Record_Formula.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProducProductionBill:
                        json = await Biz.ProductionBill.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProducProductionCard:
                        json = await Biz.ProductionCard.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProducProductionBatch:
                        json = await Biz.ProductionBatch.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProDevice:
                        json = await Biz.Device.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProFormula:
                        json = await Biz.Formula.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.DeviceWeighing:
                        json = await Biz.DeviceWeighing.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.PagerConfig:
                        json = await Biz.PagerConfig.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProcessProcedure:
                        json = await Biz.ProcessProcedure.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.ProductionCard:
                        json = await Biz.ProductionCard.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.MCUSTOM:
                        json = await Biz.MCUSTOM.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.PAction:
                        json = await Biz.PAction.DeleteAsync((int[])ids, action.IsAsync);
                        break;
                    case TableEntityType.PKcInventoryLibrar:
                        json = await Biz.PKcInventoryLibrar.DeleteAsync((int[])ids, action.IsAsync);
                        break;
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
                string[] ids = ((string)entity.GetType().GetProperty("id").GetValue(entity)).Split(',');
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

                if (obj.GetType().GetProperty("TableEntityType") != null)
                {
                    TableEntityType type = (TableEntityType)obj.GetType().GetProperty("TableEntityType").GetValue(obj);
                    switch (type)
                    {
                        case TableEntityType.ProcessProcedureType:
                            dynamic processProcedureType = obj;
                            if (processProcedureType.list.Count > 0)
                            {
                                return Ok(await Biz.ProcessProcedureType.BatchUpdateAsync(processProcedureType.list, true));
                            }
                            return Ok(await Biz.ProcessProcedureType.UpdateAsync(((dynamic)obj).model, true));
                        case TableEntityType.DeviceType:
                            dynamic deviceType = obj;
                            if (deviceType.list.Count > 0)
                            {
                                return Ok(await Biz.DeviceType.BatchUpdateAsync(deviceType.list, true));
                            }
                            break;
                        case TableEntityType.ProductionBatch:
                            dynamic production = obj;
                            if (production.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionBatch.BatchUpdateAsync(production.list, true));
                            }
                            break;
                        case TableEntityType.Formula:
                            dynamic Formula = obj;
                            if (Formula.list.Count > 0)
                            {
                                return Ok(await Biz.Formula.BatchUpdateAsync(Formula.list, true));
                            }
                            return Ok(await Biz.Formula.UpdateAsync(Formula.model, true));
                        case TableEntityType.ProductionLineFeeding:
                            dynamic ProductionLineFeeding = obj;
                            if (ProductionLineFeeding.list.Count > 0)
                            {
                                return Ok(await Biz.PFeeding.BatchUpdateAsync(ProductionLineFeeding.list, true));
                            }
                            return Ok(await Biz.PFeeding.UpdateAsync(ProductionLineFeeding.model, true));
                        case TableEntityType.WorkIndicatoPlan:
                            dynamic WorkIndicatoPlan = obj;
                            if (WorkIndicatoPlan.list.Count > 0)
                            {
                                return Ok(await Biz.WorkIndicatoPlan.BatchUpdateAsync(WorkIndicatoPlan.list, true));
                            }
                            return Ok(await Biz.WorkIndicatoPlan.UpdateAsync(WorkIndicatoPlan.model, true));
                        case TableEntityType.BasicReason:
                            dynamic BasicReason = obj;
                            if (BasicReason.list.Count > 0)
                            {
                                return Ok(await Biz.BasicReason.BatchUpdateAsync(BasicReason.list, true));
                            }
                            return Ok(await Biz.BasicReason.UpdateAsync(BasicReason.model, true));
                        case TableEntityType.QCCheckPlan:
                            dynamic QCCheckPlanList = obj;
                            if (QCCheckPlanList.list.Count > 0)
                            {
                                return Ok(await Biz.QCCheckPlan.BatchUpdateAsync(QCCheckPlanList.list, true));
                            }
                            return Ok(await Biz.QCCheckPlan.UpdateAsync(QCCheckPlanList.model, true));
                        case TableEntityType.EquipmentSchedul:
                            dynamic EquipmentSchedul = obj;
                            if (EquipmentSchedul.list.Count > 0)
                            {
                                return Ok(await Biz.EquipmentSchedul.BatchUpdateAsync(EquipmentSchedul.list, true));
                            }
                            return Ok(await Biz.EquipmentSchedul.UpdateAsync(EquipmentSchedul.model, true));
                        case TableEntityType.ProLabel:
                            dynamic proLabel = obj;
                            if (proLabel.list.Count > 0)
                            {
                                return Ok(await Biz.ProLabel.BatchUpdateAsync(proLabel.list, true));
                            }
                            break;
                        case TableEntityType.ProductionCardDetail:
                            dynamic proCardDetail = obj;
                            if (proCardDetail.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionCardDetail.BatchUpdateAsync(proCardDetail.list, true));
                            }
                            break;
                        case TableEntityType.ProductionPackage:
                            dynamic proPackage = obj;
                            if (proPackage.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionPackage.BatchUpdateAsync(proPackage.list, true));
                            }
                            return Ok(await Biz.ProductionPackage.UpdateAsync(proPackage.model, true));
                        case TableEntityType.Production_Certificate:
                            dynamic iProductionCertificate = obj;
                            if (iProductionCertificate.list.Count > 0)
                            {
                                return Ok(await Biz.ProductionCertificate.BatchUpdateAsync(iProductionCertificate.list, true));
                            }
                            return Ok(await Biz.ProductionCertificate.UpdateAsync(iProductionCertificate.model, true));
                        default:
                            break;
                    }
                }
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
        public async Task<IActionResult> CancelQueueSubmit(ApiAction action)
        {
            var json = action.GetResponse();
            try
            {
                var entity = action.GetDataEntity();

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
                var entity = action.GetDataEntity();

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
                var entity = action.GetDataEntity();
            }
            catch (Exception ex)
            {
                //记录异常日志
                json = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(json);
        }


        #endregion


    }
}
