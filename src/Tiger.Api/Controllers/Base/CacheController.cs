/*
 * Exposes lookups over cached code-numbering rules and system parameters, plus code generation and
 * verification, as POST endpoints under api/Cache/{action}. Every action has one shape: read the
 * request's Data, query the static Cache.CodeRule or Cache.SysParam object, and wrap the result
 * with action.GetResponse. Any exception is turned into the reply by CatchExceptionWithLog, and
 * both paths return through Ok, so the HTTP status is 200 either way. The controller holds no
 * state of its own.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Rhea.Common;
using Rhea.Common.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Cors;
using Tiger.Api.DbCache;
using Tiger.IBusiness;
using Tiger.Model;
using Rhea.Common.SqlSugarX;

namespace Tiger.Api.Controllers.Base
{
    [Route("api/[controller]/[action]")]
    [EnableCors("Any")]
    [ApiController]
    public class CacheController : ControllerBase
    {
        /// <summary>
        /// 单据编码规则查询
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> GetCodeRule([FromBody] ApiAction action)
        {
            ApiAction response;
            try
            {
                // Data is used as the rule-code key; a null Data becomes the empty string, so the
                // indexer is never given a null key.
                response = action.GetResponse<BAS_CODE_RULE>(Cache.CodeRule[action.Data?.ToString() ?? ""]);
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 单据编码规则类型查询
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> GetCodeRuleType([FromBody] ApiAction action)
        {
            ApiAction response;
            try
            {
                // Filters the cached Rules list instead of indexing it. A null Data compares
                // RULE_TYPE against -1, and no match gives an empty list rather than null.
                response = action.GetResponse<List<BAS_CODE_RULE>>(Cache.CodeRule.Rules.Where(q => q.RULE_TYPE == (action.Data?.ToInt32() ?? -1)).ToList());
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 尝试生成单号
        /// 该接口不真正生成序号
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> TryGenerateCode([FromBody] ApiAction<GenerateCodeEntity> action)
        {
            ApiAction response;
            try
            {
                // A null Data passes null for both the rule code and the arguments to TryGenerate.
                response = action.GetResponse<Result>(Cache.CodeRule.TryGenerate(action.Data?.RuleCode, action.Data?.Args));
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 生成单号
        /// 该接口从DB获取单号并刷新序号
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> GenerateCode([FromBody] ApiAction<GenerateCodeEntity> action)
        {
            ApiAction response;
            try
            {
                // Takes the same inputs as TryGenerateCode but calls Generate instead; a null Data
                // again sends a null rule code and null arguments.
                response = action.GetResponse<Result>(Cache.CodeRule.Generate(action.Data?.RuleCode, action.Data?.Args));
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 验证单据是否符合编码规则
        /// 单据可以通过筛选配置确定需要检查的部分
        /// 如果找不到编码规则，则返回验证失败
        /// 如果查询条件中错误，则返回全部替换的验证表达式
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> VerifyCode([FromBody] ApiAction<VerifyCodeEntity> action)
        {
            ApiAction response;
            try
            {
                // Starts from an always-true filter, so with neither RuleCode nor RuleType given,
                // every cached rule is a candidate for Verify.
                System.Linq.Expressions.Expression<Func<BAS_CODE_RULE, bool>> predicate = q => true;
                // When Data is null the null-conditional yields null, and ?? false turns that into
                // no filter; an empty RuleCode adds none either. Example: RuleCode "PO" with an
                // empty RuleType narrows the candidates to rules whose RULE_CODE is "PO".
                if (!action.Data?.RuleCode.IsNullOrEmpty() ?? false)
                    predicate = predicate.And(q => q.RULE_CODE == action.Data.RuleCode);
                if (!action.Data?.RuleType.IsNullOrEmpty() ?? false)
                    predicate = predicate.And(q => q.RULE_TYPE == action.Data.RuleType);
                // Compile turns the expression tree into a delegate that Verify can call directly;
                // a null Data passes a null Code.
                response = action.GetResponse<Result>(Cache.CodeRule.Verify(action.Data?.Code, predicate.Compile()));
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 获取系统参数
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> GetSysParam([FromBody] ApiAction action)
        {
            ApiAction response;
            try
            {
                // Uses the same key handling as GetCodeRule: Data is the parameter code, and null
                // maps to the empty string.
                response = action.GetResponse<SYS_PARAM>(Cache.SysParam[action.Data?.ToString() ?? ""]);
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 获取系统参数组
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> GetSysParamGroup([FromBody] ApiAction action)
        {
            ApiAction response;
            try
            {
                // FirstOrDefault returns null when no group has this PRMG_CODE, so a missing group
                // comes back as a null payload rather than an error.
                response = action.GetResponse<SYS_PARAMGROUP>(Cache.SysParam.Groups.FirstOrDefault(q => q.PRMG_CODE == (action.Data?.ToString() ?? "")));
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }

        /// <summary>
        /// 获取系统参数组类型
        /// </summary>
        /// <param name="action"></param>
        /// <returns></returns>
        [HttpPost]
        public async Task<IActionResult> GetSysParamType([FromBody] ApiAction action)
        {
            ApiAction response;
            try
            {
                // Matches PRMG_TYPE instead of PRMG_CODE and returns every match; no match gives
                // an empty list.
                response = action.GetResponse<List<SYS_PARAMGROUP>>(Cache.SysParam.Groups.Where(q => q.PRMG_TYPE == (action.Data?.ToString() ?? "")).ToList());
            }
            catch (Exception ex)
            {
                response = action.GetResponse().CatchExceptionWithLog(ex);
            }
            return Ok(response);
        }
    }
}
