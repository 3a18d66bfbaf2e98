using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
#if TMP
using TMPro;
#endif

namespace SaveManager
{
    /// <summary>
    /// 存档窗口：完全复用原版「设置」窗口（Resources/Special/SettingsMenu）。
    /// 找不到设置预制体则直接打开失败，不再退化成自绘面板。
    /// </summary>
    internal static class SaveWindow
    {
        internal const string WindowName = "SM.SaveWindow";
        private static int _styledId;   // 已经做过「按钮改造」的 SettingsMenu 实例ID（每次打开重做一次）
        private static SettingsMenu _window;
        private static int _openGeneration;

        public static bool Open()
        {
            GameObject clone = null;
            try
            {
                if (Plugin.Instance == null || InstanceField == null) return false;
                if (_window != null)
                {
                    if (_window.gameObject.activeInHierarchy && SettingsMenu.instance == _window)
                    {
                        _window.transform.SetAsLastSibling();
                        return true;
                    }
                    Abort(_window, _openGeneration);
                }
                Transform parent = null;
                if (PauseHandler.main != null) parent = PauseHandler.main.transform;
                else if (PreRunScript.instance != null && PreRunScript.instance.mainCanvas != null) parent = PreRunScript.instance.mainCanvas.transform;
                if (parent == null) { Ui.Notify(Lang.T("找不到界面，无法打开存档窗口")); return false; }

                var template = Resources.Load<GameObject>("Special/SettingsMenu");
                if (template == null) return false;
                var oldMenu = SettingsMenu.instance;
                if (oldMenu != null)
                {
                    oldMenu.Close();
                    if (ReferenceEquals(SettingsMenu.instance, oldMenu))
                        InstanceField.SetValue(null, null);
                }
                if (PauseHandler.main != null && !PauseHandler.paused) PauseHandler.TogglePause();
                clone = UnityEngine.Object.Instantiate(template, parent);
                clone.name = WindowName;
                var menu = clone.GetComponent<SettingsMenu>();
                if (menu == null) { UnityEngine.Object.Destroy(clone); return false; }
                var canvasGroup = clone.GetComponent<CanvasGroup>();
                if (canvasGroup == null) canvasGroup = clone.AddComponent<CanvasGroup>();
                canvasGroup.alpha = 0f;
                canvasGroup.blocksRaycasts = false;
                canvasGroup.interactable = false;
                _window = menu;
                InstanceField.SetValue(null, menu);
                var generation = ++_openGeneration;
                clone.AddComponent<SaveWindowLifetime>().Bind(menu, generation);
                Plugin.Instance.StartCoroutine(OpenRoutine(menu, canvasGroup, generation));
                return true;
            }
            catch (Exception ex)
            {
                if (clone != null)
                {
                    Release(clone.GetComponent<SettingsMenu>(), _openGeneration);
                    UnityEngine.Object.Destroy(clone);
                }
                Log.Error("打开存档窗口失败：" + ex);
                return false;
            }
        }

        private static IEnumerator OpenRoutine(SettingsMenu menu, CanvasGroup cg, int generation)
        {
            yield return null;
            if (!Current(menu, generation)) { Abort(menu, generation); yield break; }
            yield return null;
            if (!Current(menu, generation)) { Abort(menu, generation); yield break; }
            if (menu.content == null) { Abort(menu, generation); yield break; }   // 版本没有共享容器就没有安全渲染位置
            Style(menu);
            SavePage.RenderStandalone(menu);
            if (!Current(menu, generation)) { Abort(menu, generation); yield break; }
            if (cg != null)
            {
                cg.alpha = 1f;
                cg.blocksRaycasts = true;
                cg.interactable = true;
            }
            yield return null;
            if (!Current(menu, generation)) { Abort(menu, generation); yield break; }
        }

        private static bool Current(SettingsMenu menu, int generation) =>
            generation == _openGeneration && menu != null && _window == menu &&
            SettingsMenu.instance == menu && menu.gameObject.activeInHierarchy;

        internal static void Closing(SettingsMenu menu)
        {
            if (ReferenceEquals(_window, menu)) Release(menu, _openGeneration);
        }

        private static void Abort(SettingsMenu menu, int generation)
        {
            if (generation != _openGeneration || !ReferenceEquals(_window, menu)) return;
            Release(menu, generation);
            if (menu != null) UnityEngine.Object.Destroy(menu.gameObject);
        }

        internal static void Release(SettingsMenu menu, int generation)
        {
            if (generation != _openGeneration || !ReferenceEquals(_window, menu)) return;
            _openGeneration++;
            _window = null;
            _styledId = 0;
            try { SavePage.Release(menu); }
            finally { if (ReferenceEquals(SettingsMenu.instance, menu) && InstanceField != null) InstanceField.SetValue(null, null); }
        }

        /// <summary>按原版语义隐藏设置页自己的切换入口与重置按钮；不销毁，也不删除监听器。</summary>
        private static void Style(SettingsMenu menu)
        {
            if (menu == null || menu.GetInstanceID() == _styledId) return;
            try
            {
                int hidden = 0;
                if (menu.buttons != null)
                    foreach (var b in menu.buttons)
                    {
                        if (b == null) continue;
                        b.gameObject.SetActive(false);
                        hidden++;
                    }
                int reset = 0;
                // 「重置」按钮按 onClick 里持久监听的方法名 ResetToDefault 来识别。
                foreach (var b in menu.GetComponentsInChildren<Button>(true))
                {
                    if (b == null) continue;
                    if (PersistentMethod(b) != "ResetToDefault") continue;
                    b.gameObject.SetActive(false);
                    reset++;
                }
                _styledId = menu.GetInstanceID();
                Log.Info("存档窗口：隐藏分页按钮 " + hidden + " 个、重置按钮 " + reset + " 个");
            }
            catch (Exception ex) { Log.Warn("改造存档窗口失败：" + ex.Message); }
        }

        private static string PersistentMethod(Button b)
        {
            try
            {
                var ev = b.onClick;
                if (ev == null) return null;
                int n = ev.GetPersistentEventCount();
                for (int i = 0; i < n; i++)
                {
                    string m = ev.GetPersistentMethodName(i);
                    if (!string.IsNullOrEmpty(m)) return m;
                }
            }
            catch { }
            return null;
        }
        private static readonly FieldInfo InstanceField = typeof(SettingsMenu).GetField("instance",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
    }

    [HarmonyLib.HarmonyPatch(typeof(SettingsMenu), "Close")]
    internal static class Patch_SaveWindow_Close
    {
        private static void Prefix(SettingsMenu __instance) => SaveWindow.Closing(__instance);
    }

    internal sealed class SaveWindowLifetime : MonoBehaviour
    {
        private SettingsMenu _menu;
        private int _generation;
        internal void Bind(SettingsMenu menu, int generation)
        {
            _menu = menu;
            _generation = generation;
        }
        private void OnDisable() { SaveWindow.Release(_menu, _generation); UnityEngine.Object.Destroy(gameObject); }
        private void OnDestroy() { SaveWindow.Release(_menu, _generation); }
    }
}
