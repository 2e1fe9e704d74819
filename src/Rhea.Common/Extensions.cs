/*
 * Shared helpers: a static service-provider holder, general object extensions, and converters that
 * turn text or JSON conditions into a QueryEntity. A text condition is classified as raw SQL, a
 * JSON equality filter or a where clause. The ToQueryEntityByContext overloads then fill
 * {UserCode} and {OrgCode} from the login found by token. DI.ServiceProvider must be assigned
 * before any Resolve call. An expression combinator and an enum lister complete the file.
 */
using System.Collections;
using System.Linq.Expressions;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json.Linq;
using Tiger.Model.Ext;

namespace Rhea.Common
{
    /// <summary>
    /// 服务容器
    /// </summary>
    public static class DI
    {
        /// <summary>
        /// Must be set at startup, because both Resolve methods dereference it directly.
        /// </summary>
        public static IServiceProvider ServiceProvider { get; set; }

        /// <summary>
        /// 从容器取服务
        /// </summary>
        public static T Resolve<T>()
        {
            return ServiceProvider.GetService<T>();
        }

        /// <summary>
        /// 按类型全名取服务，容器中没有时以构造函数的服务新建
        /// </summary>
        public static object Resolve(string typeFullName)
        {
            // The type is searched only in this assembly. An unknown name throws instead of
            // returning null.
            var type = typeof(DI).Assembly.GetType(typeFullName) ?? throw new Exception($"找不到类型 {typeFullName}");
            // A registered service wins. Otherwise each call builds a new instance whose
            // constructor arguments come from the container.
            return ServiceProvider.GetService(type) ?? ActivatorUtilities.CreateInstance(ServiceProvider, type);
        }
    }

    /// <summary>
    /// 通用扩展
    /// </summary>
    public static class Extensions
    {
        /// <summary>
        /// 是否为 null、空字符串或空集合
        /// </summary>
        public static bool IsNullOrEmpty(this object obj)
        {
            // Only the first element is probed, so a string is empty only at length zero. A
            // non-null object that is not enumerable never counts as empty.
            return obj == null || obj is IEnumerable list && !list.GetEnumerator().MoveNext();
        }

        /// <summary>
        /// 转为整数
        /// </summary>
        public static int ToInt32(this object obj)
        {
            // Convert.ToInt32 turns null into 0 and throws FormatException for non-numeric text.
            return Convert.ToInt32(obj);
        }

        /// <summary>
        /// select 开头为 SQL，JSON 对象为相等条件，其它为 where 条件
        /// </summary>
        public static QueryEntity ToQueryEntity(this string text)
        {
            // Null text becomes an empty where clause instead of throwing.
            var trimmed = text?.Trim() ?? "";
            // The test ignores case and leading spaces. For example, " SELECT * FROM T " yields
            // Sql "SELECT * FROM T".
            if (trimmed.StartsWith("select", StringComparison.OrdinalIgnoreCase))
            {
                return new QueryEntity { Sql = trimmed };
            }
            // Text starting with "{" must be valid JSON, or JObject.Parse throws.
            return trimmed.StartsWith("{") ? JObject.Parse(trimmed).ToQueryEntity() : new QueryEntity { Where = trimmed };
        }

        /// <summary>
        /// 转为查询条件，并设表、列和最大条数
        /// </summary>
        public static QueryEntity ToQueryEntity(this string text, string entity, string selectColumns, int maxNumber)
        {
            // Entity, columns and limit are applied to all three parsed forms, raw SQL included.
            var query = text.ToQueryEntity();
            query.Entity = entity;
            query.SelectColumns = selectColumns;
            query.MaxNumber = maxNumber;
            return query;
        }

        /// <summary>
        /// JSON 对象的相等条件：有主键时按主键，否则按每个有值的字段
        /// </summary>
        public static QueryEntity ToQueryEntity(this JObject obj)
        {
            // Only scalar properties with a non-null, non-empty value become conditions. Nested
            // objects, arrays and nulls are skipped.
            var fields = obj.Properties().Where(p => p.Value is JValue value && value.Value != null && value.ToString() != "").ToList();
            // An "ID" or "id" field replaces all others. For example, {"id":5,"NAME":"a"} gives
            // Where "id = @id" with the single parameter id=5.
            var key = fields.FirstOrDefault(p => p.Name == "ID" || p.Name == "id");
            if (key != null)
            {
                fields = new List<JProperty> { key };
            }
            // Each field becomes a named parameter, so {"NAME":"a","CODE":"b"} gives "NAME = @NAME
            // AND CODE = @CODE". With no usable field, Where is empty. JObject property names are
            // unique, so ToDictionary cannot hit a duplicate key.
            return new QueryEntity
            {
                Where = string.Join(" AND ", fields.Select(p => $"{p.Name} = @{p.Name}")),
                SqlParameters = fields.ToDictionary(p => p.Name, p => ((JValue)p.Value).Value)
            };
        }

        /// <summary>
        /// 以给定令牌（没有时为 Authorization 头）的登录替换 {UserCode} 和 {OrgCode}
        /// </summary>
        public static string ToQueryEntityByContext(this string text, string token = null)
        {
            // Returns early so the login lookup runs only when a placeholder exists. Null passes
            // through unchanged.
            if (text == null || !text.Contains("{UserCode}") && !text.Contains("{OrgCode}"))
            {
                return text;
            }
            // Falls back to the raw Authorization header value, which must equal a stored token
            // exactly. Outside an HTTP request the token stays null.
            token ??= DI.Resolve<IHttpContextAccessor>()?.HttpContext?.Request.Headers.Authorization.ToString();
            var login = Tiger.Business.Login.Find(token);
            // With no login found, the placeholders are replaced by null, which String.Replace
            // treats as removal.
            return text.Replace("{UserCode}", login?.UserCode).Replace("{OrgCode}", login?.OrgCode);
        }

        /// <summary>
        /// 替换查询条件和 SQL 中的 {UserCode} 和 {OrgCode}
        /// </summary>
        public static QueryEntity ToQueryEntityByContext(this QueryEntity query, string token = null)
        {
            // Both fields are processed because either may be set, depending on how the query was
            // parsed. The query is changed in place.
            query.Where = query.Where.ToQueryEntityByContext(token);
            query.Sql = query.Sql.ToQueryEntityByContext(token);
            return query;
        }
    }
}

namespace Rhea.Common.SqlSugarX
{
    /// <summary>
    /// 表达式扩展
    /// </summary>
    public static class ExpressionExtensions
    {
        /// <summary>
        /// 两个条件的与
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> left, Expression<Func<T, bool>> right)
        {
            // Invokes right with left's parameter rather than rewriting its body, producing left
            // && right(x). Right is evaluated only when left is true.
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(left.Body, Expression.Invoke(right, left.Parameters)), left.Parameters);
        }
    }
}

namespace Rhea.Common.Helper
{
    /// <summary>
    /// 枚举帮助类
    /// </summary>
    public static class EnumHelper
    {
        /// <summary>
        /// 实体的枚举属性及其各项
        /// </summary>
        public static Dictionary<string, object> GetList(object entity)
        {
            // Only properties whose declared type is an enum qualify. A nullable enum's type is
            // Nullable<>, so it is not listed.
            return entity.GetType().GetProperties().Where(p => p.PropertyType.IsEnum).ToDictionary(p => p.Name, p => GetItems(p.PropertyType));
        }

        /// <summary>
        /// 指定枚举属性的各项
        /// </summary>
        public static object GetList(object entity, string name)
        {
            // name must be an existing public property; otherwise GetProperty returns null and
            // this throws.
            return GetItems(entity.GetType().GetProperty(name).PropertyType);
        }

        private static object GetItems(Type type)
        {
            // Each member becomes {Name, Value}, where Value is its number as int.
            return Enum.GetValues(type).Cast<object>().Select(v => new { Name = v.ToString(), Value = Convert.ToInt32(v) }).ToList();
        }
    }
}
