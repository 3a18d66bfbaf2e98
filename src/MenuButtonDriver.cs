/*
 * Drives a single title-screen icon from per-frame Update calls. Bind hands it the RectTransform,
 * Image and Button and hides it. Each frame, Update refreshes the tooltip when the language
 * changes, picks a mode from the PreRunScript state and passes mode and position to Switch. Switch
 * re-places the icon every frame while the mode is unchanged; on a mode change it toggles
 * visibility, re-anchors the icon and moves it to the end of its siblings. TryPanelSpot measures
 * the panel spot in the parent's space and checks it with Inside, and PlaceAt turns that spot into
 * a center-anchored offset.
 */
using System;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SaveManager
{
    // Places and shows the menu button.
    //
    // One button, two homes, swapped every frame:
    //  * On the MAIN MENU: docked in the top-right corner.
    //  * On the settings page over the main menu — TWO spots, in order:
    //      1) just below the panel, close to its right edge;
    //      2) right beside the panel, top height.
    //    A spot only counts if it lies inside the screen.
    // Elsewhere, and until the intro is done, it stays hidden.
    internal sealed class MenuButtonDriver : MonoBehaviour
    {
        /// <summary>
        /// ModeNone is only the starting value and Update never passes it, so the first Switch call
        /// always counts as a change and applies visibility and placement.
        /// </summary>
        private const int ModeNone = -1, ModeMenu = 0, ModePanel = 1, ModeHidden = 2;

        private RectTransform _rt;
        private Image _img;
        private Button _btn;
        /// <summary>
        /// Icon edge length used for the corner inset and the panel margins; it stays 84 unless
        /// Bind finds a wider sizeDelta. With 84 the corner inset is 50.4 and the panel margin
        /// 46.2.
        /// </summary>
        private float _side = 84f;
        private int _mode = ModeNone;
        private bool _visible;
        // Language the tooltip was last written in, so it follows a language
        // switched in the settings menu.
        private float _brightT;
        private LangId? _tooltipLanguage;
        /// <summary>
        /// Seconds of unscaled time the intro must stay finished before the icon shows; _brightT
        /// counts up toward it and drops back to zero whenever the intro is not done.
        /// </summary>
        private const float BrightDelay = 0.5f;

        /// <summary>
        /// Call this before relying on placement, because every placement method returns early
        /// while _rt is null; it hides the icon at once.
        /// </summary>
        public void Bind(RectTransform rt, Image img, Button btn)
        {
            _rt = rt;
            _img = img;
            _btn = btn;

            // Remember the real size before any moving hides the button.
            if (_rt != null && _rt.sizeDelta.x > 1f)
            {
                // A sizeDelta.x of 1 or less keeps the default of 84.
                _side = _rt.sizeDelta.x;
            }
            SetVisible(false);
        }

        /// <summary>
        /// Any exception is logged as a warning and the rest of that frame is skipped, so the
        /// previous placement stays as it was.
        /// </summary>
        private void Update()
        {
            try
            {
                // 界面语言可能在设置菜单里被切换：这里盯着当前语言，
                // 一变就把文字写回按钮上的工具提示。
                var lang = Lang.Current;
                // _tooltipLanguage starts as null, so the first frame always writes the tooltip.
                if (_tooltipLanguage != lang)
                {
                    MenuButton.RefreshTooltip();
                    _tooltipLanguage = lang;
                }

                var pre = PreRunScript.instance;
                if (pre == null)
                {
                    // Resetting the timer here makes the short delay start over once a
                    // PreRunScript exists again.
                    _brightT = 0f;
                    Switch(ModeHidden, Vector2.zero, false);
                    return;
                }

                // Hidden until the intro is done, and for a short moment after that.
                bool intro = IntroDone(pre);
                if (intro)
                {
                    // Uses unscaled time so a paused or slowed time scale does not stall the
                    // delay; at 60 fps about 30 frames pass before _brightT reaches 0.5.
                    _brightT += Time.unscaledDeltaTime;
                }
                else
                {
                    _brightT = 0f;
                }
                bool bright = intro && _brightT >= BrightDelay;

                // onPanel can only be true once bright is true, so the branches below never show
                // the icon while it is still dark.
                bool onPanel = bright && IsActive(pre.runSettingsScreen);
                Vector2 pos = Vector2.zero;
                bool center = false;
                int mode;
                if (!bright)
                {
                    mode = ModeHidden;
                }
                else if (!onPanel)
                {
                    mode = ModeMenu;
                }
                else if (TryPanelSpot(pre, out pos))
                {
                    mode = ModePanel;
                    // Panel spots are positions in the parent rect's own space, so PlaceAt must
                    // switch to center anchors to read them correctly.
                    center = true;
                }
                else
                {
                    // Settings is open and there is no free spot: stay out of the way.
                    mode = ModeHidden;
                }

                Switch(mode, pos, center);
            }
            catch (Exception e)
            {
                Log.Warn("主菜单图标刷新失败：" + e.Message);
            }
        }

        private void Switch(int mode, Vector2 pos, bool centerAnchored)
        {
            // When the mode is Hidden both times nothing happens, so the hide log line is written
            // only once per change.
            if (mode == _mode)
            {
                // Same mode: re-place every frame, the panel spot can move.
                if (mode == ModePanel)
                {
                    PlaceAt(pos, centerAnchored);
                }
                else if (mode == ModeMenu)
                {
                    PlaceTopRight();
                }
                return;
            }

            _mode = mode;
            if (mode == ModeHidden)
            {
                SetVisible(false);
                Log.Info("主菜单图标：隐藏（开场动画中 / 下洞穴界面没有空位）");
                return;
            }

            SetVisible(true);
            if (mode == ModeMenu)
            {
                PlaceTopRight();
            }
            else
            {
                PlaceAt(pos, centerAnchored);
            }
            // 最后一个兄弟：盖在菜单上画
            if (_rt != null)
            {
                _rt.SetAsLastSibling();
            }
            Log.Info(mode == ModeMenu ? "主菜单图标：右上角" : "主菜单图标：下洞穴界面 → 面板外");
        }

        // Nothing of the opening — splash text, title card, tutorial warning.
        private static bool IntroDone(PreRunScript pre)
        {
            if (ScrollableText.textExists)
            {
                return false;
            }
            if (IsActive(pre.contentWarning) || IsActive(pre.creditsScreen) || IsActive(pre.tutorialWarning))
            {
                return false;
            }
            // 设置菜单开着时也不算。
            if (SettingsMenu.instance != null)
            {
                return false;
            }
            return true;
        }

        private static bool IsActive(GameObject go)
        {
            return go != null && go.activeSelf;
        }

        /// <summary>
        /// Only the Image and Button components are toggled; the GameObject stays active and the
        /// RectTransform keeps its last position.
        /// </summary>
        private void SetVisible(bool show)
        {
            _visible = show;
            if (_img != null)
            {
                _img.enabled = show;
            }
            if (_btn != null)
            {
                _btn.enabled = show;
            }
        }

        // Main menu: top-right corner, a comfortable inset. sizeDelta left untouched
        // so the art does not stretch.
        private void PlaceTopRight()
        {
            if (_rt == null)
            {
                return;
            }
            // With side 84 the inset is 50.4, so the top-right pivot sits 50.4 units left of and
            // below the parent's top-right corner.
            var inset = _side * 0.6f;

            _rt.anchorMin = _rt.anchorMax = new Vector2(1f, 1f);
            _rt.pivot = new Vector2(1f, 1f);
            _rt.anchoredPosition = new Vector2(-inset, -inset);
        }

        /// <summary>
        /// With center anchors, anchoredPosition is an offset from the parent rect's center, so the
        /// parent-local point minus rect.center converts it. Example: a rect from (0,0) to
        /// (1920,1080) has center (960,540), and local (1200,300) becomes (240,-240).
        /// </summary>
        private void PlaceAt(Vector2 localPos, bool centerAnchored)
        {
            if (_rt == null)
            {
                return;
            }
            if (centerAnchored)
            {
                _rt.anchorMin = _rt.anchorMax = new Vector2(0.5f, 0.5f);
                _rt.pivot = new Vector2(0.5f, 0.5f);
            }
            // The panel spots are measured in the parent's space — anchored at its center.
            var parent = _rt.parent as RectTransform;
            _rt.anchoredPosition = centerAnchored && parent != null
                ? localPos - parent.rect.center
                : localPos;
        }

        // The two spots on the settings page, relative to the parent canvas and ordered
        // by preference:
        //  1) just below the panel, close to its right edge;
        //  2) right beside the panel, top height.
        // A spot only counts if it lies inside the screen.
        private bool TryPanelSpot(PreRunScript pre, out Vector2 pos)
        {
            pos = Vector2.zero;
            var parent = _rt != null ? _rt.parent as RectTransform : null;
            var panel = pre.runSettingsScreen != null ? pre.runSettingsScreen.transform as RectTransform : null;
            if (parent == null || panel == null)
            {
                return false;
            }

            Bounds b;
            try
            {
                // Gives the panel's bounds in the parent's local space, so b and parent.rect share
                // one coordinate system; an exception counts as no spot.
                b = RectTransformUtility.CalculateRelativeRectTransformBounds(parent, panel);
            }
            catch
            {
                return false;
            }

            var screen = parent.rect;
            // Example with side 84: margin is 46.2, spot 1 is (b.max.x − 42, b.min.y − 46.2) and
            // spot 2 is (b.max.x + 46.2, b.max.y − 42).
            var margin = _side * 0.55f;

            // just below the panel, close to its right edge
            var bottom = new Vector2(b.max.x - _side * 0.5f, b.min.y - margin);
            if (Inside(screen, bottom, margin))
            {
                pos = bottom;
                return true;
            }

            // right of the panel, top height
            var right = new Vector2(b.max.x + margin, b.max.y - _side * 0.5f);
            if (Inside(screen, right, margin))
            {
                pos = right;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Bounds are inclusive; if margin exceeds half the rect's width or height, no point
        /// passes.
        /// </summary>
        private static bool Inside(Rect r, Vector2 p, float margin)
        {
            return p.x >= r.xMin + margin && p.x <= r.xMax - margin
                && p.y >= r.yMin + margin && p.y <= r.yMax - margin;
        }
    }
}
