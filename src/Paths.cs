/*
 * Every slot file path comes from one root. SlotRoot is the configured folder when that setting
 * holds a usable path, and otherwise the game's persistent data folder. Each slot getter runs the
 * name through IsValidSlotName, then calls FsUtil.EnsureNoLinks before returning the combined
 * path. An invalid name makes the getters throw ArgumentException rather than return null, so
 * callers get either a checked path or an exception. The game's own save.sv and mp_save folder are
 * exposed beside the slot paths so other code can copy between the two.
 */
using System;
using System.IO;

namespace SaveManager
{
    /// <summary>
    /// 存档目录结构，槽文件的路径都从这里取。
    ///
    /// 结构：
    ///   SaveSlots/
    ///     <slotName>/                 每个槽一个目录
    ///       meta.json                 元数据
    ///       state.json                运行态
    ///       save.sv                   单人档
    ///       mp/save.sv                联机档
    ///       backup/                   覆盖前的自动备份
    /// </summary>
    internal static class Paths
    {
        /// <summary>Application.persistentDataPath，save.sv / mp_save/ 所在的目录。</summary>
        public static string DataPath => UnityEngine.Application.persistentDataPath;

        public static string VanillaSave  => Path.Combine(DataPath, "save.sv");
        public static string MpSaveDir    => Path.Combine(DataPath, "mp_save");

        /// <summary>
        /// 槽目录的根：默认 DataPath/SaveSlots，可用配置覆盖。
        /// </summary>
        public static string SlotRoot
        {
            get
            {
                // CfgRootDir can be null before the config is bound, so the value falls back to
                // empty and the default root is used.
                string custom = Plugin.CfgRootDir != null ? Plugin.CfgRootDir.Value : string.Empty;
                // A relative setting is resolved by GetFullPath against the process working
                // directory; a malformed one throws and falls through to the default below.
                if (!string.IsNullOrWhiteSpace(custom))
                    try { return Path.GetFullPath(custom.Trim()); }
                    catch { /* 写了个坏路径就回退默认，不把游戏搞崩 */ }
                return Path.Combine(DataPath, "SaveSlots");
            }
        }

        /// <summary>这个 persistentDataPath 下出现过联机档。</summary>
        public static bool MpPresent => Directory.Exists(MpSaveDir);

        public static void EnsureRoot()
        {
            // FsUtil.EnsureNoLinks is called on the root before it is created, and again by
            // SlotDir and SlotChild on every path below it.
            FsUtil.EnsureNoLinks(SlotRoot);
            Directory.CreateDirectory(SlotRoot);
        }

        /// <summary>相对路径式的槽名拒收：空名、'.'/'..'、路径穿越都不写进磁盘。</summary>
        public static bool IsValidSlotName(string slotName)
        {
            if (string.IsNullOrWhiteSpace(slotName) || slotName.Length > 80) return false;
            if (slotName == "." || slotName == ".." || Path.IsPathRooted(slotName)) return false;
            if (!string.Equals(slotName, slotName.Trim(), StringComparison.Ordinal)) return false;
            // A leading underscore is refused, which keeps slot names apart from entries under the
            // root such as _mp_trash; a trailing dot is refused as well.
            if (slotName[0] == '_' || slotName[slotName.Length - 1] == '.') return false;
            foreach (char c in slotName)
            {
                if (char.IsControl(c) || "<>:\"/\\|?*".IndexOf(c) >= 0
                    || Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0)
                    return false;
            }
            // Device names are checked on the part before the first dot, with trailing spaces
            // removed: "con.txt" gives stem "con" and "NUL .log" gives "NUL", and both are
            // rejected.
            string stem = slotName.Split('.')[0].TrimEnd(' ');
            if (string.Equals(stem, "CON", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stem, "PRN", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stem, "AUX", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stem, "NUL", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stem, "CONIN$", StringComparison.OrdinalIgnoreCase)
                || string.Equals(stem, "CONOUT$", StringComparison.OrdinalIgnoreCase)) return false;
            // COM and LPT are rejected only as exactly four characters ending in 1 to 9 or a
            // superscript one to three, so "COM1" fails while "COM10" and "COM0" pass.
            if (stem.Length == 4 && (stem.StartsWith("COM", StringComparison.OrdinalIgnoreCase)
                || stem.StartsWith("LPT", StringComparison.OrdinalIgnoreCase))
                && "123456789\u00b9\u00b2\u00b3".IndexOf(stem[3]) >= 0) return false;
            return true;
        }

        public static string RequireSlotName(string slotName)
        {
            if (!IsValidSlotName(slotName))
                throw new ArgumentException("无效存档槽名称", nameof(slotName));
            return slotName;
        }

        public static string SlotDir(string slotName)
        {
            // RequireSlotName throws before any path is built, so no invalid name reaches
            // Path.Combine.
            string path = Path.Combine(SlotRoot, RequireSlotName(slotName));
            FsUtil.EnsureNoLinks(path);
            return path;
        }
        private static string SlotChild(string slotName, params string[] children)
        {
            string path = SlotDir(slotName);
            foreach (string child in children) path = Path.Combine(path, child);
            // The combined child path goes through EnsureNoLinks too, not only the slot folder
            // checked inside SlotDir.
            FsUtil.EnsureNoLinks(path);
            return path;
        }
        public static string SlotSave(string slotName)   => SlotChild(slotName, "save.sv");
        public static string SlotMp(string slotName)     => SlotChild(slotName, "mp");
        /// <summary>
        /// For example, SlotMpSave("run1") yields SlotRoot/run1/mp/save.sv.
        /// </summary>
        public static string SlotMpSave(string slotName) => SlotChild(slotName, "mp", "save.sv");
        public static string SlotMeta(string slotName)   => SlotChild(slotName, "meta.json");
        public static string SlotState(string slotName)  => SlotChild(slotName, "state.json");
        public static string SlotBackup(string slotName) => SlotChild(slotName, "backup");

        /// <summary>
        /// 联机档的回收目录（槽根下的 _mp_trash）。
        /// </summary>
        public static string MpTrashDir => Path.Combine(SlotRoot, "_mp_trash");

        /// <summary>
        /// 把一个展示用的名字收成安全的槽名。
        /// 不做替换清理，不合法的名字直接拒掉（返回 null）。
        /// </summary>
        public static string SafeName(string raw) => IsValidSlotName(raw) ? raw : null;
    }
}
