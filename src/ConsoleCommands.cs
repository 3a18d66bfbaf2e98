/*
 * Adds the mod's commands to the game console after RegisterAllCommands runs. The command list is
 * fetched by reflection from ConsoleScript.Commands, whether static or per instance. Each entry
 * wraps a one-line call into Plugin, SlotStore, SlotBackup, IndependentSeedSystem, SavePage or
 * LoadTrace, and its result goes to Ui.Notify. args[0] holds the command name, so the first user
 * argument is args[1].
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace SaveManager
{
    /// <summary>
    /// 游戏控制台命令注册（cssave/cslots/csload 等）。
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ConsoleScript), "RegisterAllCommands")]
    internal static class Patch_ConsoleCommands
    {
        private static void Postfix(ConsoleScript __instance)
        {
            try { ConsoleCommands.Register(__instance); }
            catch (Exception ex) { Log.Error("注册控制台命令失败：" + ex); }
        }
    }

    internal static class ConsoleCommands
    {
        private static readonly FieldInfo CommandsField =
            typeof(ConsoleScript).GetField("Commands",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);

        /// <summary>
        /// Set by Register and used by Add, so Add must only run after Register has stored a list.
        /// </summary>
        private static System.Collections.IList _list;

        public static void Register(ConsoleScript instance)
        {
            if (CommandsField == null) { Log.Warn("找不到 ConsoleScript.Commands 字段"); return; }
            _list = CommandsField.GetValue(CommandsField.IsStatic ? null : instance) as System.Collections.IList;
            if (_list == null) { Log.Warn("ConsoleScript.Commands 不是 IList"); return; }
            // Finding cssave already in the list ends registration, so a second
            // RegisterAllCommands call does not add the commands twice.
            if (_list.Cast<object>().Any(c => ((Command)c).name == "cssave")) return;

            // 以下都是转发给 SlotStore/Plugin 的一行命令，结果打印到游戏控制台

            Add("cssave", "[SM] snapshot current run into a new slot",
                args => { string m; Ui.Notify(Plugin.DoSave(args.Length > 1 ? string.Join(" ", args.Skip(1)) : null, out m) ? m : Lang.T("存档失败：") + m); },
                ("name", "optional slot name"));
            // With arguments, all words after the command are joined with spaces and set as the
            // seed before the description is printed; with none it only prints.
            Add("csseed", "[SM] show or set the active terrain seed",
                args => { if (args.Length > 1) IndependentSeedSystem.SetExternalSeed(string.Join(" ", args.Skip(1))); Ui.Notify(IndependentSeedSystem.GetSeedDescription()); },
                ("seed", "optional numeric or text seed"));

            Add("cslots", "[SM] list all slots",
                _ =>
                {
                    // One line per slot: name, biome, duration text, then mode, plus the sandbox
                    // and cheat markers when set.
                    var items = SlotStore.List();
                    Ui.Notify(items.Count == 0 ? Lang.T("当前模式还没有任何存档槽")
                        : string.Join("\n", items.Select(s =>
                            $"{s.name}  {Lang.T("底层")}{s.biome}  {s.DurationText()}  " + (s.mode == "mp" ? Lang.T("联机") : Lang.T("单人")) + (s.sandbox ? "  " + Lang.T("沙盒") : "") + (s.cheated ? "  " + Lang.T("作弊") : ""))));
                }, null);

            // Missing arguments throw; on failure the message is prefixed with the localized
            // failure text instead of replacing it.
            Add("csload", "[SM] load a slot (via main menu)",
                args => { if (args.Length < 2) throw new Exception("usage: csload <slot>"); string m; Ui.Notify(Plugin.DoLoad(args[1], out m) ? m : Lang.T("读档失败：") + m); },
                ("name", "slot name"));

            // The root is created if absent so the file browser has a folder to open.
            Add("csdir", "[SM] open the slot folder",
                _ => { if (!Directory.Exists(Paths.SlotRoot)) Directory.CreateDirectory(Paths.SlotRoot); PreRunScript.OpenInFileBrowser(Paths.SlotRoot); Ui.Notify(Lang.T("已打开：") + Paths.SlotRoot); }, null);

            Add("csdel", "[SM] delete a slot", args => { if (args.Length < 2) throw new Exception("usage: csdel <slot>"); string m; Ui.Notify(SlotStore.Delete(args[1], out m) ? Lang.T("已删除：") + args[1] : Lang.T("删除失败：") + m); },
                ("name", "slot name"));
            // Only args[1] and args[2] are used, so names containing spaces cannot be renamed from
            // the console.
            Add("csrename", "[SM] rename a slot", args => { if (args.Length < 3) throw new Exception("usage: csrename <old> <new>"); string m; Ui.Notify(SlotStore.Rename(args[1], args[2], out m) ? Lang.T("已改名：") + args[2] : Lang.T("改名失败：") + m); },
                ("old", "old name"), ("new", "new name"));
            Add("csrollback", "[SM] restore the previous backup of a slot", args => { if (args.Length < 2) throw new Exception("usage: csrollback <slot>"); string m; Ui.Notify(SlotBackup.Restore(args[1], out m) ? Lang.T("已回滚：") + args[1] : Lang.T("回滚失败：") + m); },
                ("name", "slot name"));
            Add("csexport", "[SM] write a slot into the game's save.sv", args => { if (args.Length < 2) throw new Exception("usage: csexport <slot>"); string m; Ui.Notify(SlotStore.ExportToGameSave(args[1], out m) ? Lang.T("已铺成 save.sv：") + args[1] : Lang.T("铺档失败：") + m); },
                ("name", "slot name"));
            Add("csslots", "[SM] open the save window", _ => SavePage.Open(), null);
            Add("csdiag", "[SM] report current deterministic world inputs and bounded fingerprints",
                _ => LoadTrace.ReportCurrentWorld(), null);

            Log.Info("控制台命令已注册（cssave / cslots / csload / csdir / csdel / csrename / csrollback / csexport / csslots / csdiag）");
        }

        /// <summary>
        /// Each command is added in its own try, so one failing constructor logs a warning and the
        /// rest are still registered.
        /// </summary>
        private static void Add(string name, string desc, Command.Action action,
            params (string name, string desc)[] argDesc)
        {
            try { _list.Add(new Command(name, desc, action, null, argDesc)); }
            catch (Exception ex) { Log.Warn("加命令失败 " + name + "：" + ex.Message); }
        }
    }
}
