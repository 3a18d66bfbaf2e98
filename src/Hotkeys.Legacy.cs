/*
 * Polls the configured hotkeys once per frame from two Harmony prefixes, one on
 * PlayerCamera.HandleInput in game and one on PreRunScript.Update on the main menu. In game the
 * panel, save and load keys are checked; the menu handles only the panel key. Each prefix logs
 * exceptions so the patched method still runs.
 */
using System;
using HarmonyLib;
using UnityEngine;
namespace SaveManager
{
    internal static class Hotkeys
    {
        public static void PollInGame()
        {
            if (Plugin.CfgKeyPanel != null && Input.GetKeyDown(Plugin.CfgKeyPanel.Value)) SavePage.Open();
            // A null name asks DoSave to name the slot automatically; its message is discarded.
            if (Plugin.CfgKeySave != null && Input.GetKeyDown(Plugin.CfgKeySave.Value)) { string msg; Plugin.DoSave(null, out msg); }
            if (Plugin.CfgKeyLoad != null && Input.GetKeyDown(Plugin.CfgKeyLoad.Value))
            {
                // Quick load runs only when the in-game load setting is on; otherwise the save
                // page opens with a hint.
                if (Plugin.CfgInGameLoad != null && Plugin.CfgInGameLoad.Value){ string msg; Plugin.DoQuickLoad(out msg); Ui.Notify(msg); }
                else { SavePage.Open(); Ui.Notify("游戏内读档没开：在「存档」分页里选档，或打开 ExperimentalInGameLoad"); }
            }
        }
        public static void PollMenu()
        {
            if (Plugin.CfgKeyPanel != null && Input.GetKeyDown(Plugin.CfgKeyPanel.Value)) SavePage.Open();
        }
    }
    // 游戏内：PlayerCamera.HandleInput 每帧执行一次
    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    internal static class Patch_PlayerCamera_HandleInput
    {
        static void Prefix()
        {
            try { Hotkeys.PollInGame(); }
            catch (Exception ex) { Log.Error("热键处理异常：" + ex); }
        }
    }
    // 主菜单：PreRunScript.Update
    [HarmonyPatch(typeof(PreRunScript), "Update")]
    internal static class Patch_PreRunScript_Update
    {
        static void Prefix()
        {
            try { Hotkeys.PollMenu(); }
            catch (Exception ex) { Log.Error("主菜单热键异常：" + ex); }
        }
    }
}
