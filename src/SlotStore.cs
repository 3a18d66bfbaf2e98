/*
 * Manages slots under Paths.SlotRoot, each holding save.sv, meta.json, state.json and possibly a
 * backup folder. Capture runs the game's own SaveSystem.SaveGame into the root save, then
 * validates and summarizes it. It assembles the slot in a temporary stage and swaps that in.
 * PrepareLoad copies a validated slot save back to the root save. List, Rename and Delete work on
 * the slot directories, and every public method holds FsUtil.SyncRoot; List re-enters it through
 * SlotBackup.Has, which C# lock allows.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace SaveManager
{
    /// <summary>存档槽的增删改查；mod 自管存储。</summary>
    internal static class SlotStore
    {
        /// <summary>当前是否在世界内（能往槽写）。</summary>
        public static bool InWorld => PlayerCamera.main != null && PlayerCamera.main.body != null;

        /// <summary>
        /// 把当前状态存进槽。仍由本体 SaveGame 生成内容，但写入用隔离临槽完成，
        /// 只有核对和文件复制都成功后才替换目标槽。
        /// </summary>
        public static bool Capture(string requestedName, out string slotName, out string error)
        {
            slotName = null;
            error = null;
            // An empty or null name means an automatic name is chosen after the save is read,
            // because that name includes the save's biome.
            bool auto = string.IsNullOrEmpty(requestedName);
            if (!auto && !Paths.IsValidSlotName(requestedName))
            {
                error = Lang.T("名字不合法");
                return false;
            }

            lock (FsUtil.SyncRoot)
            {
                if (!InWorld) { error = Lang.T("当前不在游戏世界内，无法存档"); return false; }

                string stage = null;
                // Remembered before any change so both the finally below and the outer catch can
                // restore it.
                bool oldDisableAchievements = SteamManager.disableAchievements;
                try
                {
                    bool sandbox = Sandbox.IsActive;
                    using (var output = new FsUtil.FreshOutput(Paths.VanillaSave))
                    {
                        bool cheatedMark = Plugin.CfgCheatMark != null && Plugin.CfgCheatMark.Value;
                        bool noAchForCheats = sandbox && (Plugin.CfgSandboxNoCheat == null || Plugin.CfgSandboxNoCheat.Value);
                        // Saves are marked only when cheat marking is on and the sandbox rule does
                        // not exempt them. In an active sandbox with CfgSandboxNoCheat missing or
                        // on, markDisabledAchs is false even with CfgCheatMark on; outside a
                        // sandbox with CfgCheatMark on, it is true.
                        bool markDisabledAchs = cheatedMark && !noAchForCheats;

                        SteamManager.disableAchievements = markDisabledAchs;
                        try
                        {
                            SaveSystem.SaveGame();
                        }
                        finally
                        {
                            // After a successful save, a marked run keeps achievements disabled
                            // and an earlier disabled state is never cleared. The outer catch
                            // resets the flag to its original value if a later step fails.
                            SteamManager.disableAchievements = oldDisableAchievements || markDisabledAchs;
                        }

                        // A missing root save.sv aborts the capture rather than falling back to a
                        // leftover mp_save.
                        if (!File.Exists(Paths.VanillaSave))
                            throw new IOException("SaveGame 没有新建根 save.sv；拒绝使用残留 mp_save");
                        byte[] bytes = FsUtil.ReadFile(Paths.VanillaSave);

                        List<string> missing;
                        string validateError;
                        if (!SlotRepair.Validate(bytes, out missing, out validateError))
                            throw new IOException("新 save.sv 验证失败：" + validateError);

                        // SaveProbe fills meta from the same bytes; only the fields set below are
                        // overwritten afterwards.
                        if (!SaveProbe.ReadBytes(bytes, out SaveProbe.Header parsedHeader, out SlotMeta meta))
                            throw new IOException("新 save.sv 的摘要无法读取");

                        string name = auto ? UniqueAutoName(meta) : requestedName;
                        Paths.EnsureRoot();
                        string dir = Paths.SlotDir(name);
                        stage = FsUtil.TempSibling(dir, "capture_stage");
                        // Working on a copy leaves the live slot intact if a later step throws;
                        // the finally block removes the stage.
                        if (Directory.Exists(dir)) FsUtil.CopyDir(dir, stage);
                        else Directory.CreateDirectory(stage);

                        // 只有真的要覆盖已有存档时，才保留一份“覆盖前”作备份
                        if (Plugin.CfgKeepBackup != null && Plugin.CfgKeepBackup.Value)
                        {
                            // A brand-new slot has nothing to roll back to, so no backup folder is
                            // made and hasBackup stays false.
                            if (File.Exists(Path.Combine(stage, "save.sv")) ||
                                Directory.Exists(Path.Combine(stage, "mp")))
                            {
                                // Rotating inside the stage snapshots the slot's previous contents
                                // before they are overwritten, and the rotated backup is swapped
                                // in together with the new save.
                                SlotBackup.RotateDirectory(stage);
                            }
                        }

                        FsUtil.AtomicWrite(Path.Combine(stage, "save.sv"), bytes);
                        FsUtil.AtomicWrite(Path.Combine(stage, "state.json"), SaveStateBridge.Capture());
                        string mp = Path.Combine(stage, "mp");
                        // A captured slot is single-player: any mp folder carried over from the
                        // old slot is removed, matching mode sp and the empty player list.
                        if (Directory.Exists(mp)) Directory.Delete(mp, true);

                        meta.mode = "sp";
                        meta.players = new List<string>();
                        meta.sandbox = sandbox;
                        // Fixed-width invariant format, so List can sort createdAt strings
                        // ordinally and get chronological order.
                        meta.createdAt = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                        meta.name = name;
                        meta.bytes = bytes.Length;
                        meta.hasBackup = Directory.Exists(Path.Combine(stage, "backup"));
                        WriteMetaAt(stage, meta);

                        FsUtil.ReplaceDirectory(stage, dir);
                        // Cleared once handed over so the finally block leaves the new slot alone;
                        // output.Commit runs only after the slot swap has succeeded.
                        stage = null;
                        output.Commit();

                        slotName = name;
                        Log.Info("已存档 -> " + name + "（根 save.sv，" + FsUtil.FormatBytes(meta.bytes) + "）");
                        return true;
                    }
                }
                catch (Exception e)
                {
                    SteamManager.disableAchievements = oldDisableAchievements;
                    error = Lang.T("写入存档槽失败：") + e.Message;
                    Log.Error(error + "\n" + e.StackTrace);
                    return false;
                }
                finally
                {
                    if (stage != null) FsUtil.TryDeleteDirectory(stage);
                }
            }
        }

        /// <summary>铺档：把槽 save.sv 写到游戏根。只覆盖根 save.sv。</summary>
        public static bool PrepareLoad(string slotName, out string error)
        {
            error = null;
            lock (FsUtil.SyncRoot)
            {
                try
                {
                    if (!Directory.Exists(Paths.SlotDir(slotName))) { error = Lang.T("槽不存在：") + slotName; return false; }

                    string srcSave = SaveProbe.SlotSavePath(slotName);
                    if (srcSave == null) { error = Lang.T("槽里没有 save.sv：") + slotName; return false; }

                    byte[] bytes = FsUtil.ReadFile(srcSave);
                    List<string> missing;
                    string validateError;
                    // Every failure before AtomicWrite returns false with the root save.sv left as
                    // it was.
                    if (!SlotRepair.Validate(bytes, out missing, out validateError))
                    {
                        error = Lang.T("存档验证失败：") + validateError;
                        return false;
                    }

                    // Only the root save.sv is overwritten; the slot's state.json and meta.json
                    // stay in the slot.
                    FsUtil.AtomicWrite(Paths.VanillaSave, bytes);
                    Log.Info("已铺档 -> " + slotName);
                    return true;
                }
                catch (Exception e)
                {
                    error = Lang.T("铺档失败：") + e.Message;
                    Log.Error(error + "\n" + e.StackTrace);
                    return false;
                }
            }
        }

        /// <summary>把槽写回游戏根存档（同 PrepareLoad）。</summary>
        public static bool ExportToGameSave(string slotName, out string error)
        {
            return PrepareLoad(slotName, out error);
        }

        /// <summary>列出所有存档槽（倒序：最新在前）。缺 meta 时从 save.sv 读摘要。</summary>
        public static List<SlotMeta> List()
        {
            var list = new List<SlotMeta>();
            lock (FsUtil.SyncRoot)
            {
                try
                {
                    // Runs before the existence check; if it throws, the outer catch logs it and
                    // an empty list is returned.
                    FsUtil.EnsureNoLinks(Paths.SlotRoot);
                    if (!Directory.Exists(Paths.SlotRoot)) return list;

                    foreach (var d in Directory.GetDirectories(Paths.SlotRoot))
                    {
                        string name = Path.GetFileName(d);
                        if (!Paths.IsValidSlotName(name)) continue;
                        try
                        {
                            // The result is unused; if this call throws, the inner catch skips
                            // just this slot.
                            Paths.SlotDir(name);
                            SlotMeta meta = ReadMeta(name);
                            if (meta == null)
                            {
                                string save = SaveProbe.SlotSavePath(name);
                                // A slot with neither meta.json nor a save is skipped; one whose
                                // save cannot be summarized still appears with default values.
                                if (save == null) continue;
                                if (!SaveProbe.Read(save, out _, out meta)) meta = new SlotMeta();
                            }
                            // The folder name overrides any name recorded in the meta, so the list
                            // always shows the directory's name.
                            meta.name = name;
                            if (string.IsNullOrEmpty(meta.createdAt))
                                meta.createdAt = Directory.GetLastWriteTime(d).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture);
                            meta.hasBackup = SlotBackup.Has(name);
                            list.Add(meta);
                        }
                        catch (Exception e) { Log.Warn("跳过无法读取的槽 " + name + "：" + e.Message); }
                    }
                }
                catch (Exception e) { Log.Error("列存档失败：" + e.Message); }
            }
            // Sorted after the lock is released, newest first; ordinal descending matches time
            // order for the fixed-width timestamps that Capture writes.
            return list.OrderByDescending(m => m.createdAt, StringComparer.Ordinal).ToList();
        }

        public static bool Delete(string slotName, out string error)
        {
            error = null;
            lock (FsUtil.SyncRoot)
            {
                try
                {
                    string dir = Paths.SlotDir(slotName);
                    if (!Directory.Exists(dir)) { error = Lang.T("槽不存在"); return false; }

                    // Any exception from the tree check or the recursive delete is returned as the
                    // error message.
                    FsUtil.EnsureTree(dir);
                    Directory.Delete(dir, true);
                    Log.Info("已删除槽：" + slotName);
                    return true;
                }
                catch (Exception e)
                {
                    error = Lang.T("删除失败：") + e.Message;
                    return false;
                }
            }
        }

        /// <summary>重命名槽（改 meta.name + 目录名）。</summary>
        public static bool Rename(string oldName, string newNameRaw, out string error)
        {
            error = null;
            lock (FsUtil.SyncRoot)
            {
                string oldDir = null, newDir = null;
                bool moved = false;
                try
                {
                    oldDir = Paths.SlotDir(oldName);
                    newDir = Paths.SlotDir(newNameRaw);
                    if (!Directory.Exists(oldDir)) { error = Lang.T("槽不存在"); return false; }
                    // Renaming to the same name succeeds without change, but only after the old
                    // slot is confirmed to exist.
                    if (string.Equals(oldName, newNameRaw, StringComparison.Ordinal)) return true;
                    // A file at the target path also blocks the rename, the same test
                    // UniqueAutoName applies.
                    if (Directory.Exists(newDir) || File.Exists(newDir)) { error = Lang.T("目标名字已存在"); return false; }

                    FsUtil.EnsureTree(oldDir);
                    Directory.Move(oldDir, newDir);
                    moved = true;

                    // The moved slot's meta is read under its new name; a missing or unreadable
                    // meta is replaced by a default one carrying only the name.
                    SlotMeta meta = ReadMeta(newNameRaw) ?? new SlotMeta();
                    meta.name = newNameRaw;
                    WriteMetaAt(newDir, meta);
                    Log.Info("已改名：" + oldName + " -> " + newNameRaw);
                    return true;
                }
                catch (Exception e)
                {
                    // Only a completed move is undone; if moving back also fails, the error says
                    // where the slot now is.
                    if (moved)
                    {
                        try
                        {
                            Directory.Move(newDir, oldDir);
                        }
                        catch (Exception rollbackError)
                        {
                            error = Lang.T("改名失败：") + e.Message + "；回滚失败，原槽保留于 " + newDir + "：" + rollbackError.Message;
                            return false;
                        }
                    }
                    error = Lang.T("改名失败：") + e.Message;
                    return false;
                }
            }
        }

        /// <summary>读槽的 meta.json；不存在或读不了时返回 null。</summary>
        public static SlotMeta ReadMeta(string slotName)
        {
            lock (FsUtil.SyncRoot)
            {
                try
                {
                    string path = Paths.SlotMeta(slotName);
                    if (!File.Exists(path)) return null;
                    // The bytes are decoded as UTF-8 before Newtonsoft parses them.
                    return JsonConvert.DeserializeObject<SlotMeta>(System.Text.Encoding.UTF8.GetString(FsUtil.ReadFile(path)));
                }
                catch { return null; }
            }
        }

        /// <summary>仅写 meta.json。</summary>
        public static void WriteMeta(string slotName, SlotMeta meta)
        {
            lock (FsUtil.SyncRoot)
            {
                try
                {
                    string dir = Paths.SlotDir(slotName);
                    // Creates the slot directory if it is absent; failures are only logged, not
                    // returned.
                    Directory.CreateDirectory(dir);
                    WriteMetaAt(dir, meta);
                }
                catch (Exception e) { Log.Warn("写 meta 失败：" + e.Message); }
            }
        }

        /// <summary>
        /// Takes no lock; every caller already holds SyncRoot.
        /// </summary>
        private static void WriteMetaAt(string dir, SlotMeta meta)
        {
            FsUtil.AtomicWrite(Path.Combine(dir, "meta.json"),
                System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(meta, Formatting.Indented)));
        }

        private static string UniqueAutoName(SlotMeta meta)
        {
            // A biome of 0 or 1 both give the suffix D1. If the base name is taken, base_2 then
            // base_3 are tried until neither a directory nor a file has that name.
            string b = $"{DateTime.Now:yyyy-MM-dd_HHmm}_D{Math.Max(1, meta.biome)}";
            string n = b;
            int i = 2;
            while (Directory.Exists(Paths.SlotDir(n)) || File.Exists(Paths.SlotDir(n))) n = b + "_" + (i++);
            return n;
        }
    }
}
