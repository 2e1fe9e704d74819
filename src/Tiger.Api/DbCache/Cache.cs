/*
 * Keeps lazily loaded in-memory copies of the code-rule and system-parameter tables behind static
 * properties. Each cache reads its table on first access and keeps it until Cache.Reset swaps in
 * fresh instances. CodeRuleCache builds document codes from a rule's prefix, date format and
 * serial counter, and checks codes against patterns derived from the same rules.
 */
using System.Text.RegularExpressions;
using Rhea.Common;
using Tiger.Api.iBiz;
using Tiger.Model;

namespace Tiger.Api.DbCache
{
    /// <summary>
    /// 编码规则与系统参数的缓存，表有写入后重新加载
    /// </summary>
    public static class Cache
    {
        /// <summary>
        /// Replaced whole by Reset. Code holding an old instance keeps its old rows.
        /// </summary>
        public static CodeRuleCache CodeRule { get; private set; } = new CodeRuleCache();

        public static SysParamCache SysParam { get; private set; } = new SysParamCache();

        /// <summary>
        /// 清空缓存，下次使用时重新加载
        /// </summary>
        public static void Reset()
        {
            CodeRule = new CodeRuleCache();
            SysParam = new SysParamCache();
        }
    }

    /// <summary>
    /// 单据编码规则：PREFIX（可带参数）+ 日期 + 序号
    /// </summary>
    public class CodeRuleCache
    {
        private static readonly object _generating = new object();
        private List<BAS_CODE_RULE> _rules;

        /// <summary>
        /// Loaded once without a filter. Table changes show up only after Cache.Reset.
        /// </summary>
        public List<BAS_CODE_RULE> Rules => _rules ??= new Biz.Repository<BAS_CODE_RULE>().Query(null, null);

        /// <summary>
        /// Null when no rule has that code; otherwise the first match.
        /// </summary>
        public BAS_CODE_RULE this[string code] => Rules.FirstOrDefault(r => r.RULE_CODE == code);

        /// <summary>
        /// 下一个编码，不保存序号
        /// </summary>
        public Result TryGenerate(string ruleCode, string[] args)
        {
            return Next(ruleCode, args, false);
        }

        /// <summary>
        /// 下一个编码，保存序号
        /// </summary>
        public Result Generate(string ruleCode, string[] args)
        {
            // A static lock serialises every saving generation so that no two callers reuse a
            // serial. The work runs on the current Cache.CodeRule, not necessarily on this
            // instance.
            lock (_generating)
            {
                return Cache.CodeRule.Next(ruleCode, args, true);
            }
        }

        private Result Next(string ruleCode, string[] args, bool store)
        {
            var rule = this[ruleCode];
            if (rule == null)
            {
                return new Result { IsSuccessed = false, Message = $"编码规则 {ruleCode} 不存在" };
            }
            var date = string.IsNullOrEmpty(rule.DATE_FORMAT) ? "" : DateTime.Now.ToString(rule.DATE_FORMAT);
            // The serial continues only while the formatted date matches CUR_DATE, so it restarts
            // at 1 when the date text changes.
            var serial = rule.CUR_DATE == date ? rule.CUR_SERIAL + 1 : 1;
            // For example, PREFIX "PO{0}-", args ["A"], no DATE_FORMAT, CUR_DATE empty, CUR_SERIAL
            // 41 and SERIAL_LENGTH 4 give "POA-0042". PadLeft never shortens a longer serial.
            var code = string.Format(rule.PREFIX ?? "", args ?? new string[0]) + date + serial.ToString().PadLeft(rule.SERIAL_LENGTH, '0');
            if (store)
            {
                // The cached rule is changed before the write, so later calls continue from it
                // without reloading.
                rule.CUR_DATE = date;
                rule.CUR_SERIAL = serial;
                Biz.Db.Run(tx => Biz.Db.Update(tx, nameof(BAS_CODE_RULE), rule));
            }
            return new Result { Data = code };
        }

        /// <summary>
        /// 编码是否符合筛选出的某条规则，失败时 Data 为尝试过的表达式
        /// </summary>
        public Result Verify(string code, Func<BAS_CODE_RULE, bool> predicate)
        {
            var patterns = Rules.Where(predicate).Select(Pattern).ToList();
            // A null code is matched as an empty string.
            if (patterns.Any(p => Regex.IsMatch(code ?? "", p)))
            {
                return new Result { Data = code };
            }
            return new Result { IsSuccessed = false, Message = patterns.Count == 0 ? "找不到编码规则" : "编码不符合规则", Data = patterns };
        }

        private static string Pattern(BAS_CODE_RULE rule)
        {
            // Escaped "{n}" placeholders become ".+" so any argument text matches. The rest of the
            // prefix must match literally.
            var prefix = Regex.Replace(Regex.Escape(rule.PREFIX ?? ""), @"\\\{\d+}", ".+");
            // Each digit of today's formatted date becomes \d, so any date with the same layout
            // matches while separators stay literal.
            var date = string.IsNullOrEmpty(rule.DATE_FORMAT) ? "" : Regex.Replace(Regex.Escape(DateTime.Now.ToString(rule.DATE_FORMAT)), @"\d", @"\d");
            // The serial needs at least SERIAL_LENGTH digits. For example, prefix "PO{0}-" with no
            // date and length 4 gives ^PO.+-\d{4,}$.
            return $"^{prefix}{date}\\d{{{rule.SERIAL_LENGTH},}}$";
        }
    }

    /// <summary>
    /// 系统参数与参数组
    /// </summary>
    public class SysParamCache
    {
        private List<SYS_PARAM> _parameters;
        private List<SYS_PARAMGROUP> _groups;

        /// <summary>
        /// Parameters load on the first lookup. The result is null when no row has that code.
        /// </summary>
        public SYS_PARAM this[string code] => (_parameters ??= new Biz.Repository<SYS_PARAM>().Query(null, null)).FirstOrDefault(p => p.PARAM_CODE == code);

        public List<SYS_PARAMGROUP> Groups => _groups ??= new Biz.Repository<SYS_PARAMGROUP>().Query(null, null);
    }
}
