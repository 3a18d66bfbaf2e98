/*
 * Redirects the main menu's continue button to a saved slot. The Start postfix calls Apply, which
 * takes the first non-sandbox slot with a save file, in SlotStore.List order, and validates its
 * bytes and header. It then rewrites the button's saved character, biome icon and time text, and
 * stores the slot name in PendingSlot. The LoadRun prefix reads PendingSlot: when it is set, the
 * prefix loads that slot through Plugin.DoLoad and skips the game's own LoadRun; when it is null,
 * the vanilla load runs. A slot that fails validation greys the button out instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SaveManager
{
    // -------------------------------------------------------------------------
    // 「继续冒险」按钮改写（PreRunScript.Start 之后）：
    // 取第一个有存档的非沙盒槽，校验通过就把按钮的角色/图标/时长换成那个槽的，
    // 校验不过按钮置灰。点继续时（PreRunScript.LoadRun）改走该槽的读档。
    // -------------------------------------------------------------------------
    internal static class ContinueFix
    {
        private static readonly FieldInfo SavedCharField =
            typeof(PreRunScript).GetField("savedCharacter", BindingFlags.NonPublic | BindingFlags.Instance);
        /// <summary>
        /// Shared between Apply and the LoadRun prefix; null means continue falls back to the
        /// game's own load.
        /// </summary>
        internal static string PendingSlot;

        public static void Apply(PreRunScript pre)
        {
            try
            {
                if (pre == null || pre.loadButton == null) return;

                // Cleared on every Apply, so a slot chosen on an earlier menu visit is not loaded
                // if this pass finds nothing.
                PendingSlot = null;
                var candidates = SlotStore.List()
                    .Where(m => !m.sandbox && SaveProbe.SlotSavePath(m.name) != null).ToList();
                if (candidates.Count == 0) return;
                SlotMeta meta = candidates[0];
                string file = SaveProbe.SlotSavePath(meta.name);
                // A missing savedCharacter field, failed validation or an unreadable header greys
                // the button and leaves PendingSlot null. A read error thrown by ReadAllBytes goes
                // to the catch below instead, leaving the vanilla button.
                if (SavedCharField == null || !SlotRepair.Validate(File.ReadAllBytes(file),
                        out System.Collections.Generic.List<string> loadErrors, out string _)
                    || !SaveProbe.ReadHeader(file, out SaveProbe.Header hdr))
                {
                    pre.loadButton.interactable = false;
                    return;
                }
                SetSavedCharacter(pre, hdr.character);
                SetIcon(pre, hdr.biome);
                SetTimeText(pre, hdr.runTime, hdr.dead);
                PendingSlot = meta.name;
                // 死亡角色则沿用原版 interactable=!isDead
                pre.loadButton.interactable = !hdr.dead;
                Log.Info("继续冒险 → 上次存档槽：" + meta.name
                         + "（角色 " + hdr.character + "，底层 " + hdr.biome
                         + (hdr.dead ? "，已死亡→置灰" : "") + "）");
            }
            catch (Exception ex)
            {
                Log.Error("继续冒险改写失败：" + ex);
                // 出问题就什么都不改，留原版那张按钮
            }
        }

        private static void SetSavedCharacter(PreRunScript pre, int character)
        {
            try
            {
                if (SavedCharField != null) SavedCharField.SetValue(pre, character);
            }
            catch (Exception ex) { Log.Warn("写 savedCharacter 失败：" + ex.Message); }
        }

        /// <summary>按根目录 save.sv 的头部对齐 savedCharacter。</summary>
        public static bool SyncSavedCharacter(PreRunScript pre, string slotName)
        {
            try
            {
                if (pre == null || SavedCharField == null) return false;
                // The header comes from the root save.sv, not the slot folder, so the result
                // reflects whatever slot file currently sits there.
                if (!SaveProbe.ReadHeader(Paths.VanillaSave, out SaveProbe.Header hdr)) return false;
                SavedCharField.SetValue(pre, hdr.character);
                Log.Info("读档角色对齐：" + slotName + " → " + hdr.character);
                return true;
            }
            catch (Exception ex) { Log.Warn("对齐角色失败：" + ex.Message); return false; }
        }

        /// <summary>读档按钮图标换成存档所在层的 BiomeIcon。</summary>
        private static void SetIcon(PreRunScript pre, int biome)
        {
            try
            {
                if (pre.loadButtonImage == null) return;
                // A biome of 0 or below is clamped to 1, so such a header loads BiomeIcon/1; a
                // missing sprite leaves the current image.
                var sp = Resources.Load<Sprite>("BiomeIcon/" + Mathf.Max(1, biome));
                if (sp != null) { pre.loadButtonImage.sprite = sp; pre.loadButtonImage.enabled = true; }
            }
            catch { }
        }

        /// <summary>读档按钮文字换成存档的游戏时长，角色已死亡时追加提示。</summary>
        private static void SetTimeText(PreRunScript pre, float runTime, bool dead)
        {
            try
            {
                if (pre.saveTimeText == null) return;
                var ts = TimeSpan.FromSeconds(runTime);
                // Hours come from TotalHours truncated to int, so runs over a day keep counting
                // hours: 100000 seconds shows as 27:46:40, and 3725.5 as 01:02:05.
                string txt = Lang.T("继续冒险") + " (" + ((int)ts.TotalHours).ToString("00") + ":"
                           + ts.Minutes.ToString("00") + ":" + ts.Seconds.ToString("00") + ")";
                if (dead) txt += "   " + Lang.T("（角色已死亡）");
                pre.saveTimeText.text = txt;
            }
            catch { }
        }
    }

    [HarmonyPatch(typeof(PreRunScript), "Start")]
    internal static class Patch_PreRunScript_Start_Continue
    {
        private static void Postfix(PreRunScript __instance)
        {
            try { ContinueFix.Apply(__instance); }
            catch (Exception ex) { Log.Error("继续冒险补丁异常：" + ex); }
        }
    }

    [HarmonyPatch(typeof(PreRunScript), "LoadRun")]
    internal static class Patch_PreRunScript_LoadRun
    {
        private static bool Prefix(PreRunScript __instance)
        {
            try
            {
                string slot = ContinueFix.PendingSlot;
                // With no pending slot, the original LoadRun runs.
                if (string.IsNullOrEmpty(slot)) return true;
                string msg;
                Plugin.DoLoad(slot, out msg);
                Ui.Notify(msg);
                // The notice is shown whatever DoLoad returned, and false skips the game's LoadRun
                // in both outcomes.
                return false;
            }
            catch (Exception ex)
            {
                Log.Error("继续冒险铺档异常：" + ex);
                // Also false on an exception, so a failed slot load does not fall back to the
                // game's own continue.
                return false;
            }
        }
    }
}
