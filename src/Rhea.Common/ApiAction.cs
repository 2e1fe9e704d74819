/*
 * Defines the shared request/response envelope. ApiAction<T> carries routing fields (Entity,
 * BizCode, DataType, ActionName), a payload and an outcome. ApiAction fixes T to object and adds
 * an async-local Current request. A response is built by copying a request's routing fields into a
 * fresh ApiAction, then filling Data, Success, StateCode and Message directly or from another
 * ApiAction or a Result. GetDataEntity and NewDataEntity record the request as ApiAction.Current
 * before resolving an entity type, so later code on the same async flow can read it. ApiActionExt
 * adds paging and sorting, and stores a QueryEntity that ExecuteResultAsync runs.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;
using Tiger.Api.iBiz;
using Tiger.Model.Ext;

namespace Rhea.Common
{
    /// <summary>
    /// 响应状态
    /// </summary>
    public enum StateCode
    {
        /// <summary>
        /// Success is the value 0, so a new ApiAction starts in this state until something changes
        /// it.
        /// </summary>
        Success,
        Fail,
        Exception
    }

    /// <summary>
    /// 请求与响应的统一模型
    /// </summary>
    public class ApiAction<T>
    {
        public string ID { get; set; }
        public string Entity { get; set; }
        public string DataType { get; set; }
        public string BizCode { get; set; }
        public string ActionName { get; set; }
        public bool IsAsync { get; set; }
        public object Options { get; set; }
        public object RemarkExecuteObj { get; set; }
        public T Data { get; set; }
        /// <summary>
        /// Starts true, so a response built with the parameterless constructor counts as successful
        /// until it is set false.
        /// </summary>
        public bool Success { get; set; } = true;
        public StateCode StateCode { get; set; }
        public string Message { get; set; }
        public int TotalCount { get; set; }

        /// <summary>
        /// 新建响应
        /// </summary>
        public ApiAction GetResponse()
        {
            // Copies only the routing fields. Data, Message and TotalCount stay empty, and
            // Options, IsAsync and RemarkExecuteObj are not carried over.
            return new ApiAction { ID = ID, Entity = Entity, BizCode = BizCode, DataType = DataType, ActionName = ActionName };
        }

        /// <summary>
        /// 新建响应，ApiAction 或 Result 的结果被复制，其它作为数据
        /// </summary>
        public ApiAction GetResponse(object data, bool success = true)
        {
            var response = GetResponse();
            response.Success = success;
            // An ApiAction's outcome is copied as is. A Result is first wrapped through the
            // (message, success) constructor so that the same copy path applies. In both cases the
            // success argument is overwritten by the copied flag.
            if (data is ApiAction action)
            {
                response.SetSuccessResponseByResult(action);
            }
            else if (data is Result result)
            {
                response.SetSuccessResponseByResult(new ApiAction(result.Message, result.IsSuccessed) { Data = result.Data, TotalCount = result.TotalCount });
            }
            else
            {
                response.Data = data;
            }
            // StateCode is recomputed from Success last, so a copied Exception state turns into
            // Fail. For example, a caught failure passed in as data comes back with StateCode Fail
            // and its original message.
            response.StateCode = response.Success ? StateCode.Success : StateCode.Fail;
            return response;
        }

        /// <summary>
        /// 新建类型化数据的响应
        /// </summary>
        public ApiAction GetResponse<TData>(TData data = default)
        {
            // Always forwards with success true. A default (null) argument reaches none of the
            // type checks and ends as Data null.
            return GetResponse(data, true);
        }

        /// <summary>
        /// 复制结果
        /// </summary>
        public void SetSuccessResponseByResult(ApiAction result)
        {
            Success = result.Success;
            StateCode = result.StateCode;
            Message = result.Message;
            // When T is object every value casts. For any other T, a Data of a different type
            // throws InvalidCastException.
            Data = (T)result.Data;
            TotalCount = result.TotalCount;
        }

        /// <summary>
        /// 记录异常并设为失败
        /// </summary>
        public ApiAction<T> CatchExceptionWithLog(Exception ex)
        {
            // Reflection-invoked methods wrap their exceptions in TargetInvocationException, so
            // the inner exception is the one logged and whose message is returned.
            ex = ex is TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            // Logging is skipped when no ILoggerFactory resolves. The entry is tagged with Entity
            // and BizCode for tracing.
            DI.Resolve<ILoggerFactory>()?.CreateLogger(GetType()).LogError(ex, "{Entity} {BizCode}", Entity, BizCode);
            Success = false;
            StateCode = StateCode.Exception;
            Message = ex.Message;
            return this;
        }

        /// <summary>
        /// 把 Data 转为 DataType 或 Entity 的实体（数组为列表）
        /// </summary>
        public object GetDataEntity()
        {
            // Runs before the early returns so that Current is set on every path.
            NoteCurrent();
            // A typed request already holds its entity, so no conversion is attempted.
            if (typeof(T) != typeof(object))
            {
                return Data;
            }
            // DataType takes precedence over Entity when choosing the target type.
            var type = Biz.BaseDBConfig.GetEntityType(DataType ?? Entity, null);
            // A JSON scalar is unwrapped to its plain value whether or not a type was found.
            if (Data is JValue value)
            {
                return value.Value;
            }
            if (type == null || Data is not JToken token)
            {
                return Data;
            }
            // A JArray becomes a List of the entity type and any other token becomes the type
            // itself. For example, a two-element array yields a List with two entities.
            return token.ToObject(token is JArray ? typeof(List<>).MakeGenericType(type) : type);
        }

        /// <summary>
        /// 新建 Entity 的实体
        /// </summary>
        public object NewDataEntity()
        {
            NoteCurrent();
            // Unlike GetDataEntity, this looks up by Entity and BizCode and ignores DataType. It
            // returns null when no type matches.
            var type = Biz.BaseDBConfig.GetEntityType(Entity, BizCode);
            return type == null ? null : Activator.CreateInstance(type);
        }

        private void NoteCurrent()
        {
            // A request that is already an ApiActionExt is stored as is, keeping its query
            // settings. Otherwise a new ApiActionExt gets only the routing fields and Options.
            ApiAction.Current = (object)this as ApiActionExt ?? new ApiActionExt { Entity = Entity, DataType = DataType, BizCode = BizCode, Options = Options };
        }
    }

    public class ApiAction : ApiAction<object>
    {
        /// <summary>
        /// AsyncLocal gives each async flow its own value, so concurrent requests don't see each
        /// other's Current. A value set here flows into calls awaited afterwards.
        /// </summary>
        private static readonly AsyncLocal<ApiActionExt> _current = new AsyncLocal<ApiActionExt>();

        /// <summary>
        /// 当前请求
        /// </summary>
        public static ApiActionExt Current { get => _current.Value; set => _current.Value = value; }

        public ApiAction()
        {
        }

        public ApiAction(string message, bool success)
        {
            Message = message;
            Success = success;
            StateCode = success ? StateCode.Success : StateCode.Fail;
        }

        /// <summary>
        /// Hides the base method so callers get ApiAction back. The cast holds because the base
        /// method returns this.
        /// </summary>
        public new ApiAction CatchExceptionWithLog(Exception ex)
        {
            return (ApiAction)base.CatchExceptionWithLog(ex);
        }

        /// <summary>
        /// 处理请求数据后以反射调用业务方法
        /// </summary>
        public async Task<TResult> ExecuteResult<TResult, TData>(Type entityType, object business, object query,
            Func<ApiAction, TData, Type, object> handleJson, string method, bool isAsync, object[] parameters)
        {
            try
            {
                // Called only to set ApiAction.Current; the new entity is discarded.
                NewDataEntity();
                // handleJson turns raw Data into the business argument. If Data is not a TData,
                // the cast throws into the catch below.
                var handled = handleJson(this, (TData)Data, entityType);
                // The method is looked up by name on the runtime type and receives this request,
                // the query (or else the handled data) and parameters. Its return value must be
                // awaitable for the dynamic await.
                dynamic task = business.GetType().GetMethod(method).Invoke(business, new[] { this, query ?? handled, parameters });
                return (TResult)await task;
            }
            catch (Exception ex)
            {
                // A missing method, a thrown error or a bad result cast all become an
                // Exception-state response that keeps the routing fields. TResult must accept an
                // ApiAction here.
                return (TResult)(object)GetResponse().CatchExceptionWithLog(ex);
            }
        }
    }

    /// <summary>
    /// 带查询条件的请求
    /// </summary>
    public class ApiActionExt : ApiAction
    {
        /// <summary>
        /// Set by ExecuteResult(QueryEntity) and read by ExecuteResultAsync, so those two calls
        /// must happen in that order on the same object.
        /// </summary>
        private QueryEntity _query;

        public bool NeedInclude { get; set; }
        public string SelectColumns { get; set; }
        public bool IsReturnJson { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public string SortingField1 { get; set; }
        public string SortingField2 { get; set; }
        public string SortingField3 { get; set; }
        /// <summary>
        /// All three sort levels default to ascending.
        /// </summary>
        public bool IsAsc1 { get; set; } = true;
        public bool IsAsc2 { get; set; } = true;
        public bool IsAsc3 { get; set; } = true;
        public int MaxNumber { get; set; }
        public int Take { get; set; }
        public int Skip { get; set; }
        public Dictionary<string, object> SqlParameters { get; set; }

        /// <summary>
        /// 转为不带查询条件的请求
        /// </summary>
        public ApiAction ToApiAction()
        {
            // Round-trips through JSON so only properties that ApiAction also has are copied. The
            // Ext-only settings and the private query are dropped.
            return JObject.FromObject(this).ToObject<ApiAction>();
        }

        /// <summary>
        /// 保存要执行的查询
        /// </summary>
        public void ExecuteResult(QueryEntity query)
        {
            _query = query;
        }

        /// <summary>
        /// 执行保存的查询，答响应
        /// </summary>
        public async Task<ApiAction> ExecuteResultAsync()
        {
            // The Select result goes through GetResponse, so a returned ApiAction or Result has
            // its outcome copied and any other value becomes Data.
            return ToApiAction().GetResponse(Biz.Db.Select(_query));
        }
    }

    /// <summary>
    /// 业务结果
    /// </summary>
    public class Result
    {
        /// <summary>
        /// Defaults to success, like ApiAction.Success.
        /// </summary>
        public bool IsSuccessed { get; set; } = true;
        public string Message { get; set; }
        public object Data { get; set; }
        public int TotalCount { get; set; }

        /// <summary>
        /// 以此结果作请求的响应
        /// </summary>
        public ApiAction GetResponse(ApiAction action)
        {
            // The request's GetResponse copies Message, IsSuccessed, Data and TotalCount into a
            // response that carries that request's routing fields.
            return action.GetResponse(this);
        }
    }

    /// <summary>
    /// 客户端
    /// </summary>
    public class Client
    {
        /// <summary>
        /// Heartbeat keys its records by this ID, falling back to the caller's IP when it is null.
        /// </summary>
        public string ID { get; set; }
        public string Name { get; set; }
        public string Version { get; set; }
    }
}
