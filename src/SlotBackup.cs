/*
 * Keeps one rollback copy per slot and restores it. Rotate and RotateDirectory copy the slot's
 * save.sv, meta.json, state.json and mp folder into a temporary stage, then swap that stage in as
 * the slot's backup folder. Restore validates the backed-up save, builds a new slot directory from
 * the current one with those four entries replaced, and swaps it in. Each public method takes
 * FsUtil.SyncRoot, and RotateDirectory expects its caller to hold it. StashGameMpSave moves the
 * game's whole mp_save folder into a trash folder rather than deleting it.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SaveManager
{
    /// <summary>
    /// 改档回滚：每次覆盖老档前，把当前槽里的存档搬到 <c>backup/</c>。
    /// 想坏档时可一键回滚。
    /// </summary>
    internal static class SlotBackup
    {
        public static void Rotate(string slotName)
        {
            lock (FsUtil.SyncRoot)
                RotateDirectory(Paths.SlotDir(slotName));
        }

        /// <summary>
        /// Takes no lock itself; SlotStore.Capture calls it on its capture stage while holding
        /// SyncRoot. The backup folder is not among the copied entries, so a backup never contains
        /// an older backup.
        /// </summary>
        internal static void RotateDirectory(string slotDir)
        {
            FsUtil.EnsureTree(slotDir);
            string backup = Path.Combine(slotDir, "backup");
            string stage = FsUtil.TempSibling(backup, "backup_stage");
            Directory.CreateDirectory(stage);
            try
            {
                foreach (string name in new[] { "save.sv", "meta.json", "state.json" })
                {
                    string src = Path.Combine(slotDir, name);
                    if (File.Exists(src)) File.Copy(src, Path.Combine(stage, name));
                }

                string mp = Path.Combine(slotDir, "mp");
                if (Directory.Exists(mp))
                    FsUtil.CopyDir(mp, Path.Combine(stage, "mp"));
                // The stage is fully built before ReplaceDirectory is reached, so a failed copy
                // above leaves the previous backup in place.
                FsUtil.ReplaceDirectory(stage, backup);
            }
            finally
            {
                FsUtil.TryDeleteDirectory(stage);
            }
        }

        /// <summary>该槽是否有回滚备份。</summary>
        public static bool Has(string slotName)
        {
            lock (FsUtil.SyncRoot)
            {
                // Any exception here, including one from Paths.SlotBackup, is treated as no
                // backup.
                try { return Directory.Exists(Paths.SlotBackup(slotName)); }
                catch { return false; }
            }
        }

        /// <summary>把 backup 里的存档搬回 slot 根。</summary>
        public static bool Restore(string slotName, out string error)
        {
            error = null;
            lock (FsUtil.SyncRoot)
            {
                string stage = null;
                try
                {
                    string slotDir = Paths.SlotDir(slotName);
                    string backupDir = Paths.SlotBackup(slotName);
                    if (!Directory.Exists(backupDir)) { error = Lang.T("这个槽没有上一档备份"); return false; }

                    FsUtil.EnsureTree(slotDir);
                    string srcSave = Path.Combine(backupDir, "save.sv");
                    // A backup taken from a slot that only had mp/save.sv can still be restored;
                    // that file becomes the root save.
                    if (!File.Exists(srcSave)) srcSave = Path.Combine(backupDir, "mp", "save.sv");
                    byte[] saveBytes = FsUtil.ReadFile(srcSave);

                    List<string> missing;
                    string err;
                    // Validation runs before any staging, so a corrupt backup aborts with the slot
                    // untouched.
                    if (!SlotRepair.Validate(saveBytes, out missing, out err))
                        throw new IOException("备份验证失败：" + err);

                    stage = FsUtil.TempSibling(slotDir, "restore_stage");
                    // Starting from a copy of the current slot carries over entries that are not
                    // restored below, such as the backup folder. The four restored entries are
                    // then cleared so stale ones cannot mix with the backup's.
                    FsUtil.CopyDir(slotDir, stage);
                    string stageSave = Path.Combine(stage, "save.sv");
                    string stageMp = Path.Combine(stage, "mp");
                    string stageMeta = Path.Combine(stage, "meta.json");
                    string stageState = Path.Combine(stage, "state.json");
                    if (File.Exists(stageSave)) File.Delete(stageSave);
                    if (Directory.Exists(stageMp)) Directory.Delete(stageMp, true);
                    if (File.Exists(stageMeta)) File.Delete(stageMeta);
                    if (File.Exists(stageState)) File.Delete(stageState);

                    // meta.json and state.json are copied only if the backup has them; without
                    // meta.json, SlotStore.List falls back to a summary read from save.sv.
                    FsUtil.WriteFile(stageSave, saveBytes);
                    string backupMp = Path.Combine(backupDir, "mp");
                    if (Directory.Exists(backupMp))
                        FsUtil.CopyDir(backupMp, stageMp);
                    if (File.Exists(Path.Combine(backupDir, "meta.json")))
                        File.Copy(Path.Combine(backupDir, "meta.json"), stageMeta);
                    string stateFile = Path.Combine(backupDir, "state.json");
                    if (File.Exists(stateFile)) File.Copy(stateFile, stageState);
                    FsUtil.ReplaceDirectory(stage, slotDir);
                    // Cleared after the swap so the finally block does not delete the stage path
                    // once it has been handed over.
                    stage = null;
                    Log.Info("已回滚上一档：" + slotName);
                    return true;
                }
                catch (Exception e)
                {
                    error = Lang.T("回滚失败：") + e.Message;
                    Log.Warn(error);
                    return false;
                }
                finally
                {
                    if (stage != null) FsUtil.TryDeleteDirectory(stage);
                }
            }
        }

        /// <summary>
        /// 把游戏留下的 mp_save 整个改名移入回收目录，不逐个删除用户文件。
        /// </summary>
        public static bool StashGameMpSave(out string error)
        {
            error = null;
            lock (FsUtil.SyncRoot)
            {
                try
                {
                    // Having nothing to move counts as success.
                    if (!Directory.Exists(Paths.MpSaveDir)) return true;

                    Paths.EnsureRoot();
                    string trash = Paths.MpTrashDir;
                    FsUtil.EnsureNoLinks(trash);
                    Directory.CreateDirectory(trash);
                    // The millisecond timestamp plus a GUID keeps repeated stashes from colliding
                    // on the destination name.
                    string dest = Path.Combine(trash,
                        "mp_save_" + DateTime.Now.ToString("yyyyMMdd_HHmmss_fff") + "_" + Guid.NewGuid().ToString("N"));
                    FsUtil.EnsureTree(Paths.MpSaveDir);
                    Directory.Move(Paths.MpSaveDir, dest);
                    Log.Info("旧 mp_save 已保留于 " + dest);
                    return true;
                }
                catch (Exception e)
                {
                    error = "挪走旧 mp_save 失败：" + e.Message;
                    Log.Warn(error);
                    return false;
                }
            }
        }
    }
}
