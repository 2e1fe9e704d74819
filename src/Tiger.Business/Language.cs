/*
 * Reads every SYS_LANGUAGE row for one locale into a key-to-text map, using zh-CN when no locale
 * is given.
 */
using Tiger.Api.iBiz;
using Tiger.IBusiness;
using Tiger.Model;

namespace Tiger.Business
{
    /// <summary>
    /// 多语言文本
    /// </summary>
    public class Language : ILanguage
    {
        /// <summary>
        /// 该语言的 { LANG_KEY: LANG_VALUE }，默认 zh-CN
        /// </summary>
        public Dictionary<string, string> GetJson(string locale)
        {
            var json = new Dictionary<string, string>();
            var texts = new Biz.Repository<SYS_LANGUAGE>().Query("LOCALE = @locale", new { locale = string.IsNullOrEmpty(locale) ? "zh-CN" : locale });
            // Duplicate keys do not throw; the row read last wins.
            texts.ForEach(t => json[t.LANG_KEY] = t.LANG_VALUE);
            return json;
        }
    }
}
