/*
 * Chooses the interface language and translates text keyed by its Simplified Chinese wording.
 * Current resolves a LangId from the configured code, then the game's language name, then the
 * Unity system language, falling back to English. It caches the result until the mode or the game
 * language string changes. T looks the Chinese key up in a table filled once on first use. A
 * LangId's number is its index into Codes and Names, and its column in a table row is one less
 * than that number.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SaveManager
{
    internal static class Lang
    {
        #region Lang  SaveManager 自建多语言

        public static readonly string[] Names = { "简体中文", "繁體中文", "English", "日本語", "한국어", "Русский", "Deutsch", "Français", "Español", "Português" };
        public static readonly string[] Codes = { "zh", "zh-hant", "en", "ja", "ko", "ru", "de", "fr", "es", "pt" };
        public const int Count = 10;

        private static bool _filled;
        private static LangId? _cur;
        private static string _resolvedMode;
        private static string _resolvedLocale;
        /// <summary>
        /// Keys compare ordinally, so a lookup must match the Chinese text exactly.
        /// </summary>
        private static readonly Dictionary<string, string[]> Tab = new Dictionary<string, string[]>(
            StringComparer.Ordinal);
        private static readonly string[] Alias =
        {
            "chinese 中文 汉语 简体 zhongwen chinese(simplified)",
            "traditional 繁體 繁体 fantizi chinese(traditional) 繁体中文",
            "english 英语 英文",
            "japanese 日本語 日语 ジャパニーズ",
            "korean 한국어 韩语 韓國語",
            "russian русский 俄语 pусский",
            "german deutsch 德语",
            "french français francais 法语",
            "spanish español espanol 西班牙语",
            "portuguese português portugues 葡萄牙语"
        };

        /// <summary>
        /// _filled is set before Fill runs, so a failing fill is logged once and never retried, and
        /// any rows added before the failure are kept.
        /// </summary>
        private static Dictionary<string, string[]> Table
        { get { if (!_filled) { _filled = true; try { LangTable.Fill(Tab); } catch (Exception e) { Log.Warn("语言表载入失败：" + e.Message); } } return Tab; } }

        /// <summary>语言模式：模组配置中选择的语言代码，或 auto 遵循游戏语言。</summary>
        public static string Mode
        {
            // A missing setting, a null value, blank text or any exception yields auto. Otherwise
            // the value is trimmed and lower-cased, so " ZH-Hant " becomes zh-hant and matches
            // Codes.
            get { try { string m = Plugin.CfgLang == null ? "auto" : (Plugin.CfgLang.Value ?? "auto");
                    m = m.Trim().ToLowerInvariant(); return m.Length == 0 ? "auto" : m; } catch { return "auto"; } }
        }
        public static LangId Current
        {
            get
            {
                // Comparing the current mode and game language with the ones last resolved makes a
                // change to either take effect on the next read, without calling Invalidate.
                string mode = Mode, locale = GameLocaleName();
                if (!_cur.HasValue || !string.Equals(_resolvedMode, mode, StringComparison.Ordinal) ||
                    !string.Equals(_resolvedLocale, locale, StringComparison.Ordinal))
                {
                    _cur = Resolve(mode, locale); _resolvedMode = mode; _resolvedLocale = locale;
                }
                return _cur.Value;
            }
        }
        public static string CurrentCode { get { return Codes[(int)Current]; } }
        public static string CurrentName { get { return Names[(int)Current]; } }

        /// <summary>第 i 种语言的搜索别名（以空格分隔的多个词）；序号越界时返回空串。</summary>
        public static string SearchKey(int i)
        {
            if (i < 0 || i >= Alias.Length) return "";
            return Alias[i];
        }

        // 清除已解析的语言缓存，下次读取 Current 时重新解析。
        public static void Invalidate()
        {
            _cur = null; _resolvedMode = null; _resolvedLocale = null;
        }

        public static bool Zh { get { return Current == LangId.ZhHans || Current == LangId.ZhHant; } }

        /// <summary>游戏自身当前语言名（Locale.currentLangName），用于「遵循游戏语言」。</summary>
        private static string GameLocaleName()
        {
            // Any exception or a null name gives an empty string, which makes Resolve skip
            // straight to the system language.
            try { return Locale.currentLangName ?? ""; } catch { return ""; }
        }

        private static LangId Resolve(string mode, string locale)
        {
            // ① 显式语言代码
            if (mode != "auto")
            {
                // A mode not in Codes, such as fr-ca, falls through to the automatic steps below.
                int i = Array.IndexOf(Codes, mode);
                if (i >= 0) return (LangId)i;
            }
            // ② 游戏语言名（以游戏自身名称为准）
            try
            {
                if (locale.Length > 0) { var fromName = FromName(locale); if (fromName.HasValue) return fromName.Value; }
            }
            catch { }
            // ③ Unity 系统语言
            try
            {
                // System languages not listed, English included, end at the English default.
                switch (Application.systemLanguage)
                {
                    case SystemLanguage.ChineseSimplified: return LangId.ZhHans;
                    case SystemLanguage.ChineseTraditional: return LangId.ZhHant;
                    case SystemLanguage.Chinese: return LangId.ZhHans;
                    case SystemLanguage.Japanese: return LangId.Ja;
                    case SystemLanguage.Korean: return LangId.Ko;
                    case SystemLanguage.Russian: return LangId.Ru;
                    case SystemLanguage.German: return LangId.De;
                    case SystemLanguage.French: return LangId.Fr;
                    case SystemLanguage.Spanish: return LangId.Es;
                    case SystemLanguage.Portuguese: return LangId.Pt;
                }
            }
            catch { }
            return LangId.En;
        }

        // 游戏自己的语言名 -> 本插件语言（按名称中的关键词匹配）。
        private static bool Has(string s, string what) { return s.IndexOf(what, StringComparison.OrdinalIgnoreCase) >= 0; }
        private static LangId? FromName(string n)
        {
            // Traditional markers are checked first, because names like 繁體中文 also contain 中 and
            // zh-tw contains zh, either of which would select Simplified. Matching is by
            // substring, so the first rule that fits wins.
            if (Has(n, "繁體") || Has(n, "繁体") || Has(n, "Traditional") || Has(n, "zh-tw") || Has(n, "zh_tw") || Has(n, "zh-hk") || Has(n, "zh_hk"))
                return LangId.ZhHant;
            if (n.IndexOf('中') >= 0 || Has(n, "zh") || Has(n, "Chinese") || Has(n, "Mandarin") || Has(n, "漢") || Has(n, "汉")) return LangId.ZhHans;
            if (Has(n, "English")) return LangId.En;
            if (Has(n, "日本語") || Has(n, "Japanese")) return LangId.Ja;
            if (Has(n, "한국") || Has(n, "Korean")) return LangId.Ko;
            if (Has(n, "Русск") || Has(n, "Russian")) return LangId.Ru;
            if (Has(n, "Deutsch") || Has(n, "German")) return LangId.De;
            if (Has(n, "Français") || Has(n, "French")) return LangId.Fr;
            if (Has(n, "Español") || Has(n, "Spanish")) return LangId.Es;
            if (Has(n, "Português") || Has(n, "Portuguese")) return LangId.Pt;
            return null;
        }

        private static string Lookup(string zh, LangId id)
        {
            string[] row;
            if (Table.TryGetValue(zh, out row) && row != null)
            {
                // Row columns start at Traditional Chinese: English, at Codes index 2, reads
                // column 1. That column is also the fallback when the wanted column is missing or
                // empty.
                int i = (int)id - 1;
                if (i >= 0 && i < row.Length && !string.IsNullOrEmpty(row[i])) return row[i];
                // 表缺该语言的译文时退回英文列。
                if (row.Length > 1 && !string.IsNullOrEmpty(row[1])) return row[1];
            }
            return null;
        }

        public static string T(string zh)
        {
            // Simplified Chinese returns the key itself, since the keys are that text. An unknown
            // key also comes back unchanged.
            if (string.IsNullOrEmpty(zh)) return zh;
            LangId id = Current;
            if (id == LangId.ZhHans) return zh;
            return Lookup(zh, id) ?? zh; // 表里没有的词原样中文
        }

        public static string T(string zh, string en)
        {
            if (string.IsNullOrEmpty(zh)) return zh;
            LangId id = Current;
            if (id == LangId.ZhHans) return zh;
            // A table entry, including its English fallback column, takes precedence over the en
            // argument.
            string v = Lookup(zh, id);
            if (v != null) return v;
            return en == null ? zh : en; // 表里没有时用调用方给的英文，而非硬塞中文
        }

        #endregion
    }
}
