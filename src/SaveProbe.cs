/*
 * Reads a save file or raw save bytes without writing anything back. It decompresses them through
 * SaveSystem.Unzip and parses the JSON into a Header and a SlotMeta for the save list. Missing or
 * malformed fields fall back to defaults through small guarded lookups, and any failure is logged
 * and reported as false.
 */
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace SaveManager
{
    /// <summary>
    /// 从存档只读解析头部信息（角色、生物群落、时长、物品数量、作弊记载）。
    /// 只为列表展示解析头部，不修改任何东西。
    /// </summary>
    internal static class SaveProbe
    {
        /// <summary>
        /// The display summary of a save. Here biome is at least 1, and dead comes only from the
        /// body's brain health.
        /// </summary>
        internal struct Header
        {
            public int character;
            public int biome;
            public float runTime;
            public int itemCount;
            public bool cheated;
            public bool dead;
        }

        /// <summary>解析存档路径对应的头部。失败返回 false。</summary>
        public static bool Read(string savePath, out Header h, out SlotMeta meta)
        {
            // Both out values are assigned before the try so they are defined even if reading the
            // file throws. On a false return they hold defaults or partial data and should not be
            // shown.
            h = new Header { biome = 1 };
            meta = new SlotMeta();
            try
            {
                return ReadBytes(FsUtil.ReadFile(savePath), out h, out meta);
            }
            catch (Exception e) { Log.Warn("解析存档失败（" + savePath + "）：" + e.Message); return false; }
        }

        /// <summary>字节级解析（单机/联机共用）。</summary>
        internal static bool ReadBytes(byte[] bytes, out Header h, out SlotMeta meta)
        {
            h = new Header { biome = 1 };
            meta = new SlotMeta();
            try
            {
                var o = JObject.Parse(SaveSystem.Unzip(bytes));
                h.character = I(o, "character", 0);
                // Clamped so a stored 0 or negative biome, for example -3, becomes 1.
                h.biome = Math.Max(1, I(o, "biome", 1));
                h.runTime = F(o, "runTime", 0f);
                h.cheated = B(o, "cheatedSave");
                JToken items = o["items"];
                // A missing or non-array items field counts as 0 items.
                h.itemCount = items is JArray ja ? ja.Count : 0;
                h.dead = ReadDead(o);
                meta.bytes = bytes.Length;
                meta.biome = h.biome;
                meta.runTime = h.runTime;
                // The character id is stored as text, for example 2 becomes "2". Dead is not
                // copied into meta.
                meta.character = h.character.ToString();
                meta.itemCount = h.itemCount;
                meta.cheated = h.cheated;
                return true;
            }
            catch (Exception e) { Log.Warn("解析存档字节失败：" + e.Message); return false; }
        }

        /// <summary>
        /// Discards the SlotMeta and returns only the header.
        /// </summary>
        public static bool ReadHeader(string savePath, out Header h) => Read(savePath, out h, out _);

        /// <summary>
        /// Dead only when body.brainHealth exists and is 0 or below. A missing body or value, or
        /// one that fails to convert to a float, counts as alive.
        /// </summary>
        private static bool ReadDead(JObject o)
        {
            try
            {
                JToken body = o["body"];
                if (body == null || body["brainHealth"] == null) return false;
                return body["brainHealth"].Value<float>() <= 0f;
            }
            catch { return false; }
        }

        /// <summary>返回某槽位对应存档文件路径（save* 或 savemp*）；不存在返回 null</summary>
        public static string SlotSavePath(string slotName)
        {
            try
            {
                // The single-player path is checked first, so it wins when both files exist. Path
                // errors are swallowed and return null.
                string sp = Paths.SlotSave(slotName);
                if (File.Exists(sp)) return sp;
                string mp = Paths.SlotMpSave(slotName);
                if (File.Exists(mp)) return mp;
            }
            catch { }
            return null;
        }

        // ---- 防御式安全读取（字段不存在时返回默认值）----
        internal static int I(JObject o, string k, int d)
        {
            // A missing key or a value that fails conversion returns the caller's default d. The
            // F, B and S helpers follow the same pattern, with false and "" as their fixed
            // defaults.
            try { return o[k] != null ? o[k].Value<int>() : d; }
            catch { return d; }
        }
        internal static float F(JObject o, string k, float d)
        {
            try { return o[k] != null ? o[k].Value<float>() : d; }
            catch { return d; }
        }
        internal static bool B(JObject o, string k)
        {
            try { return o[k] != null && o[k].Value<bool>(); }
            catch { return false; }
        }
        internal static string S(JObject o, string k)
        {
            try { return o[k] != null ? o[k].Value<string>() : ""; }
            catch { return ""; }
        }
    }
}
