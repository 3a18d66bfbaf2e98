/*
 * Polls the configured keys once per frame from two prefixes. PlayerCamera.HandleInput drives the
 * in-run keys for the panel, save and load. PreRunScript.Update drives only the panel key on the
 * main menu.
 */
using System;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;

namespace SaveManager
{
    /// <summary>
    /// 热键轮询：PlayerCamera.HandleInput 前缀轮询面板/保存/读档键。
    /// </summary>
    internal static class Hotkeys
    {
        public static void PollInGame()
        {
            if (Pressed(Plugin.CfgKeyPanel)) SavePage.Open();
            // The save result and message are discarded here.
            if (Pressed(Plugin.CfgKeySave)) { string _; Plugin.DoSave(null, out _); }
            // The load key loads directly only when ExperimentalInGameLoad is on; otherwise it
            // opens the panel and says why.
            if (Pressed(Plugin.CfgKeyLoad))
            {
                if (Plugin.CfgInGameLoad != null && Plugin.CfgInGameLoad.Value)
                {
                    string msg;
                    Plugin.DoQuickLoad(out msg);
                    Ui.Notify(msg);
                }
                else
                {
                    SavePage.Open();
                    Ui.Notify(Lang.T("游戏内读档没开（ExperimentalInGameLoad=false）：先在暂停菜单里选档"));
                }
            }
        }

        public static void PollMenu()
        {
            if (Pressed(Plugin.CfgKeyPanel)) SavePage.Open();
        }

        /// <summary>
        /// A null entry or KeyCode.None disables the action. GetKeyDown fires once per press, not
        /// while held, and a key bound to several entries triggers each of them in the same frame.
        /// </summary>
        private static bool Pressed(BepInEx.Configuration.ConfigEntry<KeyCode> key)
            => key != null && key.Value != KeyCode.None && Input.GetKeyDown(key.Value);
    }

    [HarmonyPatch(typeof(PlayerCamera), "HandleInput")]
    internal static class Patch_PlayerCamera_HandleInput
    {
        private static void Prefix()
        {
            try { Hotkeys.PollInGame(); }
            catch (Exception ex) { Log.Error("热键处理异常：" + ex); }
        }
    }

    [HarmonyPatch(typeof(PreRunScript), "Update")]
    internal static class Patch_PreRunScript_Update
    {
        private static void Prefix()
        {
            try { Hotkeys.PollMenu(); }
            catch (Exception ex) { Log.Error("主菜单热键异常：" + ex); }
        }
    }
}
