/*
 * Routes messages to the BepInEx log source once Init has supplied one; before that they go to
 * Unity's Debug log with an "[SM] " prefix, and Init may be called again to swap the source.
 */
using BepInEx.Logging;

namespace SaveManager
{
    /// <summary>
    /// 日志封装：优先走 BepInEx 日志源，Init 之前回退 Debug.Log。
    /// </summary>
    internal static class Log
    {
        private static ManualLogSource _src;
        public static void Init(ManualLogSource src) { _src = src; }
        public static void Info(string m)  { if (_src != null) _src.LogInfo(m);    else UnityEngine.Debug.Log("[SM] " + m); }
        public static void Warn(string m)  { if (_src != null) _src.LogWarning(m); else UnityEngine.Debug.LogWarning("[SM] " + m); }
        public static void Error(string m) { if (_src != null) _src.LogError(m);   else UnityEngine.Debug.LogError("[SM] " + m); }
    }
}
