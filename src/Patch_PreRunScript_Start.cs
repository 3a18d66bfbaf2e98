/*
 * Hooks PreRunScript.Start with a Harmony postfix that passes the instance to MenuButton.Install,
 * logging any exception instead of letting it reach the game.
 */
using System;
using HarmonyLib;

namespace SaveManager
{
    // Main menu (PreRunScript): installs the menu button once the page has started.
    [HarmonyPatch(typeof(PreRunScript), "Start")]
    static class Patch_PreRunScript_Start
    {
        static void Postfix(PreRunScript __instance)
        {
            try
            {
                MenuButton.Install(__instance);
            }
            catch (Exception e)
            {
                Log.Error("主菜单按钮异常：" + e);
            }
        }
    }
}
