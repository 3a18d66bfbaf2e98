/*
 * Adds one floppy-icon button to the main menu canvas that plays a click sound and opens
 * SaveWindow. Install builds it once and keeps it in a static field; later calls only re-parent it
 * to the current canvas. RefreshTooltip rewrites the tooltip text on that same object.
 */
using UnityEngine;
using UnityEngine.UI;

namespace SaveManager
{
    /// <summary>
    /// 主菜单右上角的软盘小图标按钮，点开存档窗口。
    /// </summary>
    internal static class MenuButton
    {
        /// <summary>
        /// The single button instance, null until Install has finished building it.
        /// </summary>
        private static GameObject _go;

        internal static void RefreshTooltip()
        {
            if (_go == null) return;
            var tip = _go.GetComponent<UITooltip>();
            // Does nothing if the button was never built or its tooltip failed to attach.
            if (tip == null) return;
            tip.skipLocale = true;
            tip.tipName = Lang.T("存档");
            tip.tipDesc = Lang.T("打开存档窗口（SM · Save Manager）", "Open the save window (SM)");
        }

        public static void Install(PreRunScript pre)
        {
            try
            {
                if (pre == null || pre.mainCanvas == null) return;
                if (_go != null)
                {
                    // 返回主菜单可能销毁并重建 mainCanvas；只修引用，不能制造第二个按钮。
                    if (_go.transform.parent != pre.mainCanvas.transform)
                        _go.transform.SetParent(pre.mainCanvas.transform, false);
                    return;
                }

                var canvasRt = pre.mainCanvas.transform as RectTransform;
                var go = new GameObject("SM.MenuSaveButton",
                    typeof(RectTransform), typeof(Image), typeof(Button));
                go.transform.SetParent(pre.mainCanvas.transform, false);

                var rt = go.GetComponent<RectTransform>();
                rt.anchorMin = rt.anchorMax = new Vector2(1f, 1f);
                rt.pivot = new Vector2(1f, 1f);
                float size = 84f;
                // Scales with canvas height at 12%, clamped to 64–132. A 1080-high canvas gives
                // 129.6, and a 480-high one gives 57.6, raised to 64; with no usable canvas rect
                // it stays 84.
                if (canvasRt != null && canvasRt.rect.height > 1f)
                    size = Mathf.Clamp(canvasRt.rect.height * 0.12f, 64f, 132f);
                rt.sizeDelta = new Vector2(size, size);
                // Anchored and pivoted at the top-right corner, then pushed inward by 0.6 of its
                // size on both axes.
                rt.anchoredPosition = new Vector2(-size * 0.6f, -size * 0.6f);

                var img = go.GetComponent<Image>();
                img.sprite = Icons.Floppy();
                img.type = Image.Type.Simple;
                img.preserveAspect = true;
                // 不用灰蒙蒙整图，让软盘本色浮在深色上
                img.color = Color.white;

                var btn = go.GetComponent<Button>();
                btn.targetGraphic = img;
                var colors = btn.colors;
                colors.normalColor = Color.white;
                // Tint channels above 1 brighten the sprite on hover, and channels below 1 darken
                // it on press.
                colors.highlightedColor = new Color(1.25f, 1.25f, 1.2f, 1f);
                colors.pressedColor = new Color(0.75f, 0.75f, 0.7f, 1f);
                btn.colors = colors;
                btn.onClick.AddListener(() =>
                {
                    // A failing click sound is swallowed so the window still opens.
                    try { PlayerCamera.PlayUISound("miniClick", 1f); } catch { }
                    SaveWindow.Open();
                });

                // 悬停提示
                try
                {
                    // A tooltip failure is swallowed so the button still works without one.
                    var tip = go.AddComponent<UITooltip>();
                    tip.skipLocale = true;
                    tip.tipName = Lang.T("存档");
                    tip.tipDesc = Lang.T("打开存档窗口（SM · Save Manager）", "Open the save window (SM)");
                }
                catch { }

                go.AddComponent<MenuButtonDriver>().Bind(rt, img, btn);

                // Set last, so an exception during setup leaves it null and a later Install call
                // builds the button again.
                _go = go;
                Log.Info("主菜单：已加入存档图标按钮");
            }
            catch (System.Exception e) { Log.Error("主菜单按钮注入失败：" + e); }
        }
    }
}
