/*
 * Adds nine save-slot commands to the game console right after the console registers its own. The
 * Harmony postfix on RegisterAllCommands passes the console instance to Register. Register reads
 * the console's Commands list by reflection into _list, then calls Add once per command. Add
 * relies on _list being set, so it only works after Register's checks pass. Each action takes its
 * arguments from index 1 of the word array, calls Plugin, SlotStore, Paths or SavePage, and
 * reports through Ui.Notify.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
namespace SaveManager
{
    // 游戏内控制台加命令（cssave 等）：
    // 在 ConsoleScript.RegisterAllCommands 之后往 Commands 列表里 Add 一个 Command。
    // 用静态补丁方法（postfix）接收控制台实例，避免 CodeMatcher 高级用法和不同版本游戏的兼容问题。
    [HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    internal static class Patch_ConsoleCommands
    {
        /// <summary>
        /// Runs after the game's own registration; the try/catch logs any failure instead of
        /// letting it escape into the console's setup.
        /// </summary>
        static void Postfix(ConsoleScript __instance)
        {
            try { ConsoleCommands.Register(__instance); }
            catch (Exception ex) { Log.Error("注册控制台命令失败：" + ex); }
        }
    }
    internal static class ConsoleCommands
    {
        /// <summary>
        /// Looked up once with public, non-public, instance and static flags, so the field is found
        /// however it is declared; null when no such field exists.
        /// </summary>
        private static readonly FieldInfo CommandsField =
            typeof(ConsoleScript).GetField("Commands", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
        /// <summary>
        /// Set by Register and read by Add; every Register call overwrites it with the list of the
        /// instance just passed.
        /// </summary>
        private static IList _list;
        public static void Register(ConsoleScript instance)
        {
            if (CommandsField == null) { Log.Warn("找不到 ConsoleScript.Commands 字段"); return; }
            // A static field is read with a null target and an instance field from the given
            // console; the as-cast yields null for anything not an IList, which the next check
            // catches.
            _list = CommandsField.GetValue(CommandsField.IsStatic ? null : (object)instance) as IList;
            if (_list == null) { Log.Warn("ConsoleScript.Commands 不是 IList"); return; }
            // 防重复：若前面已经加过（控制台对象被重新 Register 时就会出现），就不再加（按名字判）
            bool anyMine = _list.Cast<object>().Any(c => ((Command)c).name == "cssave");
            // Only the name cssave is checked, so if it is present the whole set is taken as
            // already added; the cast to Command throws on other element types, and the postfix's
            // catch logs that.
            if (anyMine) return;
            // With no argument DoSave gets a null name; otherwise every word after the command is
            // joined with single spaces, so "cssave my base" saves as "my base".
            Add("cssave", "[存档] 把当前局面存成一个新槽（不传名字=自动命名）", a => { string msg; Ui.Notify(Plugin.DoSave(a.Length > 1 ? string.Join(" ", a.Skip(1).ToArray()) : null, out msg) ? msg : "失败：" + msg); }, ("name","可选，存档名（可含中文）"));
            // Each slot becomes one line: name, D plus biome, duration, single/multiplayer text
            // from mode == "mp", then optional sandbox and cheated tags.
            Add("cslots",  "[存档] 列出所有存档槽", a => Ui.Notify(SlotStore.List().Count == 0 ? "还没有任何存档槽" : string.Join("\n", SlotStore.List().Select(s => string.Format("{0}  D{1}  {2}  {3}{4}{5}", s.name, s.biome, s.DurationText(), s.mode=="mp"?"联机":"单人", s.sandbox?" 沙盒":"", s.cheated?" 作弊":"")).ToArray())), null);
            // A missing argument throws a usage message instead of notifying; only a[1], the first
            // word after the command, is used as the slot name.
            Add("csload",  "[存档] 读取指定槽（回主菜单流程）", a => { if (a.Length < 2) throw new Exception("用法：csload <槽名>"); string m; Ui.Notify(Plugin.DoLoad(a[1], out m) ? m : "失败：" + m); }, ("name", "槽名（cslots 里看到的那个）"));
            // The slot root is created first, so the file browser is always handed an existing
            // folder.
            Add("csdir",   "[存档] 打开存档目录", a => { if (!Directory.Exists(Paths.SlotRoot)) Directory.CreateDirectory(Paths.SlotRoot); PreRunScript.OpenInFileBrowser(Paths.SlotRoot); Ui.Notify("已打开：" + Paths.SlotRoot); }, null);
            Add("csdel",   "[存档] 删除一个槽", a => { if (a.Length < 2) throw new Exception("用法：csdel <槽名>"); string m; Ui.Notify(SlotStore.Delete(a[1], out m) ? "已删除：" + a[1] : "失败：" + m); }, ("name", "槽名"));
            // Needs two words after the command: a[1] is the old name and a[2] the new name.
            Add("csrename","[存档] 给槽改名", a => { if (a.Length < 3) throw new Exception("用法：csrename <旧名> <新名>"); string m; Ui.Notify(SlotStore.Rename(a[1], a[2], out m) ? "已改名" : "失败：" + m); }, ("old", "旧名"), ("new", "新名"));
            Add("csrollback","[存档] 回滚到该槽的上一档备份", a => { if (a.Length < 2) throw new Exception("用法：csrollback <槽名>"); string m; Ui.Notify(SlotStore.RestoreBackup(a[1], out m) ? "已回滚：" + a[1] : "失败：" + m); }, ("name", "槽名"));
            Add("csexport","[存档] 把槽铺成游戏当前存档（游戏外换档同效）", a => { if (a.Length < 2) throw new Exception("用法：csexport <槽名>"); string m; Ui.Notify(SlotStore.ExportToGameSave(a[1], out m) ? "已铺成 save.sv：" + a[1] : "失败：" + m); }, ("name", "槽名"));
            Add("csslots", "[存档] 打开设置里的「存档」分页", a => SavePage.Open(), null);
            Log.Info("控制台命令已注册（cssave / cslots / csload / csdir / csdel / csrename / csrollback / csexport / csslots）");
        }
        /// <summary>
        /// Passing a lone null for argDesc hands Command a null array rather than an empty one; if
        /// one command fails to build or add, it is logged and the remaining commands are still
        /// added.
        /// </summary>
        private static void Add(string name, string desc, Command.Action action, params (string name, string desc)[] argDesc)
        {
            try { _list.Add(new Command(name, desc, action, null, argDesc)); }
            catch (Exception ex) { Log.Warn("加命令失败 " + name + "：" + ex.Message); }
        }
    }
}
