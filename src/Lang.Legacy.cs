/*
 * Chooses Chinese or English for the mod's UI text and translates Chinese source strings through a
 * fixed table. Mode normalises the language setting to zh, en or auto. Zh answers directly for zh
 * or en; for auto it inspects the game's locale name once and caches the result until Invalidate.
 * T returns the Chinese text when Zh is true, otherwise the table's English or the original
 * string.
 */
using System;
using UnityEngine;
namespace SaveManager
{
    // [0.4.5] 是否中文：按实际游戏语言（Locale.currentLangName）决定，跟"本机系统是不是中文"没关系。
    // 所以简体中文（zh_CN）、繁体中文（zh_TW）都按中文；其余语言都用英文。
    // 设置里可手动覆盖（见 ModConfig）。
    internal static class Lang
    {
        public static string Mode
        {
            get
            {
                // A null config or null value both mean auto; the value is trimmed and lowered, so
                // " ZH " becomes zh, and anything else, e.g. chinese, falls back to auto.
                try { string v = (Plugin.CfgLang != null ? Plugin.CfgLang.Value : "auto") ?? "auto"; v = v.Trim().ToLowerInvariant(); return (v == "zh" || v == "en") ? v : "auto"; }
                catch { return "auto"; }
            }
        }
        private static bool? _zh;                 // 缓存一次判定结果；语言切换时调 Invalidate()
        public static void Invalidate() { _zh = null; }
        public static bool Zh
        {
            get
            {
                string m = Mode;
                if (m == "zh") return true;
                if (m == "en") return false;
                // The cache applies only in auto mode; forced modes return before it and never
                // fill it.
                if (_zh.HasValue) return _zh.Value;
                bool r = false;
                try
                {
                    // A name counts as Chinese if it contains 中, or, ignoring case, zh, Chinese or
                    // Mandarin as a substring, so zh_CN and zh_TW both match.
                    string ln = Locale.currentLangName ?? "";
                    // 中文：zh_CN / zh_TW / 含"中"字 / "Chinese" / "Mandarin"
                    r = ln.IndexOf('中') >= 0
                        || ln.IndexOf("zh", StringComparison.OrdinalIgnoreCase) >= 0
                        || ln.IndexOf("Chinese", StringComparison.OrdinalIgnoreCase) >= 0
                        || ln.IndexOf("Mandarin", StringComparison.OrdinalIgnoreCase) >= 0;
                    // 游戏语言判不出来（比如自己补的语言没配名字）就退回系统语言
                    if (!r && string.IsNullOrEmpty(ln))
                    {
                        // The system language is used only when the locale name is null or empty;
                        // a non-empty name that matches nothing stays English.
                        var sl = UnityEngine.Application.systemLanguage;
                        r = (sl == SystemLanguage.Chinese || sl == SystemLanguage.ChineseSimplified || sl == SystemLanguage.ChineseTraditional);
                    }
                }
                catch { r = false; }
                // An exception during detection is cached as false too, so detection is not
                // retried until Invalidate.
                _zh = r;
                return r;
            }
        }
        public static string T(string zh)               // 取当前语言：中文原文 / 英文译文（查表）
        {
            if (zh == null) return null;
            if (Zh) return zh;
            // Strings missing from the table come back unchanged, so untranslated text still shows
            // in Chinese instead of vanishing.
            string en; return En.TryGetValue(zh, out en) ? en : zh;   // 没翻译的就原样返回（不丢界面）
        }
        /// <summary>
        /// Uses the pair supplied by the caller and ignores the table.
        /// </summary>
        public static string T(string zh, string en) { return Zh ? zh : en; }   // 显式传一对
        // 英文翻译表 —— 本模组 UI 里出现的所有中文原文（含状态栏文字、悬停说明）。
        // 无条件建表：就算当前游戏是中文也建（方便调试、切换语言不用重启）。
        private static readonly System.Collections.Generic.Dictionary<string, string> En = new System.Collections.Generic.Dictionary<string, string>
        {
            {"存档","Save"}, {"打开存档页面（SM · Save Manager）","Open the save slots page (SM)"}, {"打开存档页面","Open the save slots page"}, {"找不到界面，无法打开存档窗口","UI not found, cannot open the save window"},
            {"操作","Actions"}, {"＋ 新建存档","+ New save"}, {"读取最近一档","Load latest"}, {"打开文件夹","Open folder"},
            {"已选存档","Selected slot"}, {"读取此档","Load this slot"}, {"回滚上一档","Restore previous"}, {"删除此档","Delete this slot"},
            {"存档设置","Save options"}, {"设置","Settings"}, {"存档选项与设置 ▸","Save options & settings ▸"}, {"← 返回存档列表","← Back to slots"},
            {"游戏内读档","In-game load"}, {"自动存档","Auto save"}, {"标记作弊（成就关闭）","Mark cheated (no achievements)"}, {"沙盒不标作弊","No cheat mark in sandbox"}, {"联机允许存读档","Allow in multiplayer"}, {"覆盖前保留上一档","Keep previous backup"}, {"绕过教程门禁","Bypass tutorial gate"},
            {"行为","Behaviour"}, {"存档标记","Save marking"}, {"其它","Other"}, {"开","ON"}, {"关","OFF"}, {"新名字","New name"}, {"单人","SP"}, {"联机","MP"}, {"沙盒","sandbox"}, {"作弊","cheated"},
            {"（还没有存档：进游戏按 F5，或点左边「新建存档」）","(No saves yet: press F5 in game, or use \"+ New save\")"}, {"档","slots"}, {"（无上限，按时间倒序）","  (unlimited, newest first)"}, {"已选：","Selected: "}, {"共 ",""},
        };
    }
}
