/*
 * Sends messages to the player. Notify logs the text and echoes it to the in-game console through
 * reflection on ConsoleScript.instance and LogToConsole(string). Alert logs the text and shows it
 * as a PlayerCamera alert. Both log first, so the message survives when the console or camera is
 * unavailable.
 */
using System;
using System.Reflection;
using Newtonsoft.Json.Linq;

namespace SaveManager
{
    /// <summary>
    /// Ui 工具。
    /// </summary>
    internal static class Ui
    {
        private static readonly FieldInfo InstanceField =
            typeof(ConsoleScript).GetField("instance",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
        private static readonly MethodInfo LogMethod =
            typeof(ConsoleScript).GetMethod("LogToConsole",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null, new Type[] { typeof(string) }, null);

        public static void Notify(string msg)
        {
            Log.Info(msg);
            try
            {
                object console = InstanceField != null ? InstanceField.GetValue(null) : null;
                // With no console instance the message stays in the log only.
                if (console == null) return;
                LogMethod?.Invoke(console, new object[] { msg });
            }
            catch { /* 反射失败只影响回显，不影响保存本身 */ }
        }
        public static void Alert(string msg, bool important = false)
        {
            Log.Info(msg);
            try
            {
                if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(msg, important);
            }
            catch { }
        }
    }
}
