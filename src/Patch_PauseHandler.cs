/*
 * Adds save and save-and-quit buttons to PauseHandler's ring by cloning one of the game's buttons
 * and appending each clone to both handler.buttons and the private buttonPos list, which are kept
 * index-aligned. The Start postfix calls Install, which binds the static state to that handler;
 * the Update postfix calls Refresh each frame, and both end in Sync. Sync finds or creates the
 * buttons, adds or removes the quit button to follow the CfgEscQuit setting, re-places both
 * through Reposition and Place, and rewrites tooltips after a change or a language switch. Place
 * measures the game ring's radius and angular step from the other buttons' rest positions, then
 * walks around the ring until it finds a free spot.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace SaveManager
{
    // SAVE and SAVE & QUIT in the in-game pause menu (PauseHandler).
    //
    // Both are clones of the game's own ring buttons, added to its button list and
    // position list, and placed on the same ring around its center next to the
    // game's buttons without overlapping them.
    static class PauseButton
    {
        /// <summary>
        /// Reflection handle to PauseHandler's private buttonPos list. When the field is absent it
        /// is null: Sync then returns before creating anything, Register skips the list, and
        /// RestPosition falls back to localPosition.
        /// </summary>
        private static readonly FieldInfo ButtonPosField =
            typeof(PauseHandler).GetField("buttonPos", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// _handler, _save, _quit and _tooltipLanguage belong to one PauseHandler at a time;
        /// Install clears them when a different handler arrives, so a new pause menu gets fresh
        /// lookups.
        /// </summary>
        private static PauseHandler _handler;
        private static RectTransform _save;
        private static RectTransform _quit;
        private static LangId? _tooltipLanguage;

        /// <summary>
        /// Needs at least one existing ring button to clone; a null handler or an empty list leaves
        /// all state untouched. Exceptions are logged instead of being thrown back into the Harmony
        /// postfix.
        /// </summary>
        public static void Install(PauseHandler handler)
        {
            try
            {
                if (handler == null || handler.buttons == null || handler.buttons.Count < 1)
                {
                    return;
                }

                if (_handler != handler)
                {
                    _handler = handler;
                    _save = null;
                    _quit = null;
                    _tooltipLanguage = null;
                }
                Sync(handler);
            }
            catch (Exception e)
            {
                Log.Error("加暂停菜单按钮失败：" + e);
            }
        }

        /// <summary>
        /// Per-frame entry point from the Update postfix; it does nothing until Install has bound a
        /// handler.
        /// </summary>
        internal static void Refresh()
        {
            if (_handler == null)
            {
                return;
            }
            try
            {
                Sync(_handler);
            }
            catch (Exception e)
            {
                Log.Warn("刷新暂停菜单按钮失败：" + e.Message);
            }
        }

        /// <summary>
        /// Works only when the position list has exactly one entry per button, because Reposition
        /// writes positions by button index.
        /// </summary>
        private static void Sync(PauseHandler handler)
        {
            var positions = ButtonPosField != null
                ? ButtonPosField.GetValue(handler) as List<Vector2>
                : null;
            if (positions == null || positions.Count != handler.buttons.Count)
            {
                return;
            }

            bool changed = false;
            // FindButton runs first, so a button already in this handler's ring is reused by name
            // instead of being cloned a second time.
            if (_save == null)
            {
                _save = FindButton(handler, "SM.SaveButton");
                if (_save == null)
                {
                    _save = CreatePlaced(handler, 0, "SM.SaveButton", Icons.Floppy(), () => SaveWindow.Open());
                    changed = _save != null;
                }
            }

            if (_quit == null)
            {
                _quit = FindButton(handler, "SM.QuitButton");
            }

            // A missing config entry counts as enabled. Turning the option off removes the quit
            // button from both lists and destroys it; turning it back on clones a new one into
            // slot 1.
            bool wantQuit = Plugin.CfgEscQuit == null || Plugin.CfgEscQuit.Value;
            if (!wantQuit && _quit != null)
            {
                Unregister(handler, _quit, positions);
                _quit = null;
                changed = true;
            }
            else if (wantQuit && _quit == null)
            {
                // The |= keeps a true left by the save-button creation above.
                _quit = CreatePlaced(handler, 1, "SM.QuitButton", Icons.Exit(), SaveAndQuit);
                changed |= _quit != null;
            }

            LangId lang = Lang.Current;
            // Runs on every Sync, so every frame, so the clones follow the rest positions the game
            // currently holds.
            Reposition(handler, positions);
            // Tooltips are rewritten only when a button was added or removed or the language
            // changed, not every frame.
            if (changed || _tooltipLanguage != lang)
            {
                UpdateTooltip(_save, false);
                UpdateTooltip(_quit, true);
                _tooltipLanguage = lang;
            }
        }

        // Re-place our buttons every tick from the rest positions and write the
        // result back into the game's position list.
        private static void Reposition(PauseHandler handler, List<Vector2> positions)
        {
            if (handler == null || positions == null || positions.Count != handler.buttons.Count)
            {
                return;
            }

            // The save button is placed with no neighbours; the quit button then gets the save
            // button's fresh position in placed, so Busy and BusyAt keep the two apart. Writing p
            // back into positions makes RestPosition return it on the next frame.
            if (_save != null)
            {
                var p = Place(handler, _save, 0, null);
                _save.localPosition = p;
                // The index found in handler.buttons also addresses positions, because Register
                // and Unregister always grow and shrink both lists together.
                positions[handler.buttons.IndexOf(_save)] = p;
            }
            if (_quit != null)
            {
                var p = Place(handler, _quit, 1, _save != null ? new List<Vector2> { _save.localPosition } : null);
                _quit.localPosition = p;
                positions[handler.buttons.IndexOf(_quit)] = p;
            }
        }

        /// <summary>
        /// Our buttons are recognised by GameObject name alone; these strings must match the names
        /// passed to CreatePlaced and FindButton in Sync.
        /// </summary>
        private static bool IsSaveManagerButton(RectTransform b)
        {
            return b != null && (b.name == "SM.SaveButton" || b.name == "SM.QuitButton");
        }

        private static RectTransform FindButton(PauseHandler handler, string name)
        {
            return handler.buttons.Find(b => b != null && b.name == name);
        }

        // Clone one of the game's ring buttons, place it and add it to the ring.
        private static RectTransform CreatePlaced(PauseHandler handler, int slot, string name,
            Sprite glyph, Action onClick)
        {
            // Copy the last of the game's own ring buttons.
            int idx = handler.buttons.FindLastIndex(b => b != null && !IsSaveManagerButton(b));
            // idx is −1 when the ring holds only our buttons or nulls, and then nothing is
            // created.
            if (idx < 0)
            {
                return null;
            }
            var rt = Create(handler, idx, name, glyph, onClick);
            if (rt == null)
            {
                return null;
            }
            // If placing or registering throws, the clone is destroyed so no half-added button is
            // left under the page, and the exception goes on to be logged by Install or Refresh.
            try
            {
                // Placing before Register means Register copies the final localPosition into the
                // position list.
                rt.localPosition = Place(handler, rt, slot, null);
                Register(handler, rt);
            }
            catch
            {
                UnityEngine.Object.Destroy(rt.gameObject);
                throw;
            }
            return rt;
        }

        /// <summary>
        /// Removes the same index from both lists so they stay aligned. SetActive(false) hides the
        /// object at once, since Unity's Destroy only takes effect at the end of the frame.
        /// </summary>
        private static void Unregister(PauseHandler handler, RectTransform button, List<Vector2> positions)
        {
            int i = handler.buttons.IndexOf(button);
            if (i >= 0)
            {
                handler.buttons.RemoveAt(i);
                positions.RemoveAt(i);
            }
            button.gameObject.SetActive(false);
            UnityEngine.Object.Destroy(button.gameObject);
        }

        /// <summary>
        /// Reuses the UITooltip cloned from the template or adds one; quit selects the
        /// save-and-quit wording instead of the save-window wording.
        /// </summary>
        private static void UpdateTooltip(RectTransform button, bool quit)
        {
            if (button == null)
            {
                return;
            }

            var tip = button.GetComponent<UITooltip>();
            if (tip == null)
            {
                tip = button.gameObject.AddComponent<UITooltip>();
            }
            tip.skipLocale = true;
            tip.tipName = quit
                ? Lang.T("保存并退出", "Save & quit")
                : Lang.T("存档");
            tip.tipDesc = quit
                ? Lang.T("存档后回到主菜单", "Save, then back to the main menu")
                : Lang.T("打开存档窗口（SM · Save Manager）", "Open the save window (SM)");
        }

        // Quit = save + leave for the main menu. If saving fails, the player stays in the run.
        private static void SaveAndQuit()
        {
            string name, reason;
            // name is the captured save's name shown in the notice; on failure the method returns
            // before unpausing or leaving.
            if (SlotStore.Capture(null, out name, out reason))
            {
                Ui.Notify(Lang.T("已存档并退出：", "Saved, leaving: ") + name);
            }
            else
            {
                Ui.Notify(Lang.T("存档失败：") + reason);
                return;
            }

            try
            {
                // Unpauses only when the game reports it is paused; an exception here is swallowed
                // so the exit to the main menu is still attempted.
                if (PauseHandler.main != null && PauseHandler.paused)
                {
                    PauseHandler.TogglePause();   // let go of the time-stop first
                }
            }
            catch
            {
            }

            try
            {
                PlayerCamera.main.ToMainMenu();
            }
            catch (Exception e)
            {
                Log.Error("退出到主菜单失败：" + e.Message);
            }
        }

        /// <summary>
        /// Instantiates the template under the same parent, so the clone shares the ring's
        /// coordinate space; it is then activated and reset to unit scale.
        /// </summary>
        private static RectTransform Create(PauseHandler handler, int templateIdx,
            string name, Sprite glyph, Action onClick)
        {
            var template = handler.buttons[templateIdx];
            if (template == null || template.parent == null)
            {
                return null;
            }

            var go = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
            go.name = name;
            go.SetActive(true);
            var rt = go.GetComponent<RectTransform>();
            rt.localScale = Vector3.one;

            // cloned children keep the original button's glyph image — swap that one,
            // never a backdrop layer
            var images = ImagesOf(go);
            // Instantiate copies the hierarchy and ImagesOf lists images in the same order, so an
            // index found on the template selects the matching layer in the clone.
            int iconIdx = FindIconIndex(handler, templateIdx, images.Count);
            if (iconIdx >= 0 && iconIdx < images.Count && images[iconIdx] != null)
            {
                var icon = images[iconIdx];
                icon.sprite = glyph;
                icon.color = Color.white;
                icon.type = Image.Type.Simple;
                icon.preserveAspect = true;
            }

            var button = go.GetComponent<Button>();
            if (button == null)
            {
                UnityEngine.Object.Destroy(go);
                return null;
            }
            // A fresh event object means the clone keeps none of the template's click handlers.
            button.onClick = new Button.ButtonClickedEvent();
            // Plays a click sound and then runs the action; each step is wrapped separately, so a
            // failing sound never blocks the action and a failing action is only logged.
            button.onClick.AddListener(() =>
            {
                try
                {
                    PlayerCamera.PlayUISound("miniClick", 1f);
                }
                catch
                {
                }
                try
                {
                    onClick();
                }
                catch (Exception e)
                {
                    Log.Error("按钮回调异常：" + e);
                }
            });

            try
            {
                // A failure here is ignored because Sync writes the tooltips again when a button
                // was just created.
                UpdateTooltip(rt, name == "SM.QuitButton");
            }
            catch
            {
            }
            return rt;
        }

        // Add to the native ring and its position list in one go.
        private static void Register(PauseHandler handler, RectTransform rt)
        {
            if (rt == null)
            {
                return;
            }
            // Appending to the end of both lists keeps button i paired with position i.
            handler.buttons.Add(rt);
            var positions = ButtonPosField != null
                ? ButtonPosField.GetValue(handler) as List<Vector2>
                : null;
            if (positions != null)
            {
                positions.Add(rt.localPosition);
            }
        }

        private const float PairTightness = 0.72f;

        // A button's rest position from the game's position list, even while the game
        // is tweening it; falls back to its current local position.
        private static Vector2 RestPosition(RectTransform button)
        {
            // Looks the button up in the bound _handler rather than in a handler passed by the
            // caller; if the button or the list is missing, the button's current localPosition is
            // used.
            if (_handler != null && _handler.buttons != null)
            {
                int i = _handler.buttons.IndexOf(button);
                var positions = ButtonPosField != null
                    ? ButtonPosField.GetValue(_handler) as List<Vector2>
                    : null;
                if (positions != null && i >= 0 && i < positions.Count)
                {
                    return positions[i];
                }
            }
            return button.localPosition;
        }

        // The position for one of our buttons: on the game's own ring, one step past
        // the rightmost game button (slot 0, SAVE) or 1.72 steps past it (slot 1, QUIT),
        // derived from where THIS instance actually has its buttons. Then checked
        // against the other buttons, pushed further round until free, and kept inside the page.
        private static Vector2 Place(PauseHandler handler, RectTransform self, int slot, List<Vector2> placed)
        {
            var buttons = handler.buttons;
            // Size of our own clone, or 64 when sizeDelta is unset; every spacing threshold below
            // scales with it.
            float side = self.sizeDelta.x > 1f ? self.sizeDelta.x : 64f;
            if (buttons.Count == 0)
            {
                return self.localPosition;
            }

            // When IndependentSeedSystem.HasQoLInstalled() is true, PlaceQoLLeft replaces the ring
            // measurement entirely.
            if (IndependentSeedSystem.HasQoLInstalled())
            {
                return PlaceQoLLeft(handler, self, slot, placed, side);
            }

            // anchor becomes the game button with the largest rest x, the rightmost one; nulls,
            // self and our own buttons are skipped.
            RectTransform anchor = null;
            for (int i = 0; i < buttons.Count; i++)
            {
                var b = buttons[i];
                if (b == null || b == self || IsSaveManagerButton(b))
                {
                    continue;
                }
                if (anchor == null || RestPosition(b).x > RestPosition(anchor).x)
                {
                    anchor = b;
                }
            }
            if (anchor == null)
            {
                return self.localPosition;
            }

            Vector2 anchorPos = RestPosition(anchor);
            // Measure the game's own ring from its buttons.
            float radius = RingRadius(buttons, self, anchor, side);
            // Radius and step come from the game buttons' rest positions, so the clones follow
            // whatever ring this instance lays out around the parent's local origin.
            float stepDeg = RingSpacing(buttons, self, fallback: 36f);
            float angle = Mathf.Atan2(anchorPos.y, anchorPos.x) * Mathf.Rad2Deg;

            // Example: anchor at 0° with a 36° step puts SAVE at 36° and QUIT at 61.92°, 0.72 of a
            // step past SAVE.
            angle += stepDeg * (slot == 0 ? 1f : 1f + PairTightness);

            var corner = OnRing(radius, angle);
            // Up to 12 further tries, each 0.55 step further round the ring: with a 36° step the
            // spot moves to +19.8°, +39.6° and so on past the base angle. If every try is busy,
            // the last one is used anyway.
            for (int step = 1; step <= 12 && Busy(buttons, self, anchor, placed, corner, side); step++)
            {
                corner = OnRing(radius, angle + stepDeg * 0.55f * step);
            }

            var page = self.parent as RectTransform;
            if (page != null)
            {
                // only once the page has a real size
                if (page.rect.width > 1f)
                {
                    // Keeps the button's center at least 0.6 side from each page edge, for example
                    // 38.4 units when side is 64.
                    corner.x = Mathf.Clamp(corner.x, page.rect.xMin + side * 0.6f, page.rect.xMax - side * 0.6f);
                    corner.y = Mathf.Clamp(corner.y, page.rect.yMin + side * 0.6f, page.rect.yMax - side * 0.6f);
                }
            }
            return corner;
        }

        /// <summary>
        /// Layout used when HasQoLInstalled is true: a ring around handler.center that starts upper
        /// left of it and walks toward decreasing angles until a spot is free.
        /// </summary>
        private static Vector2 PlaceQoLLeft(PauseHandler handler, RectTransform self, int slot,
            List<Vector2> placed, float side)
        {
            var page = self.parent as RectTransform;
            var center = handler.center;
            if (page == null || center == null)
            {
                return self.localPosition;
            }

            // Keep both buttons on a ring left of the handler's own center, just
            // outside it, instead of inventing positions in unrelated page space.
            var centerPosition = (Vector2)page.InverseTransformPoint(center.position);
            // Radius is half the center's larger side plus half a button plus 24; for example a
            // 200×160 center and side 64 give 100 + 32 + 24 = 156.
            float radius = Mathf.Max(center.rect.width, center.rect.height) * 0.5f + side * 0.5f + 24f;
            float stepDeg = RingSpacing(handler.buttons, self, fallback: 36f);
            // With a 36° step, SAVE starts at 144° and QUIT at 118.08°.
            float angle = 180f - stepDeg * (slot == 0 ? 1f : 1f + PairTightness);
            // Move around the circle until free.
            var position = centerPosition + OnRing(radius, angle);
            // Unlike Place, step starts at 0, so up to 13 moves of 0.55 step are tried, and BusyAt
            // uses round distances instead of box overlap.
            for (int step = 0; step <= 12 && BusyAt(handler.buttons, self, placed, position, side); step++)
            {
                position = centerPosition + OnRing(radius, angle - stepDeg * 0.55f * (step + 1));
            }

            if (page.rect.width > 1f)
            {
                position.x = Mathf.Clamp(position.x, page.rect.xMin + side * 0.6f, page.rect.xMax - side * 0.6f);
                position.y = Mathf.Clamp(position.y, page.rect.yMin + side * 0.6f, page.rect.yMax - side * 0.6f);
            }
            return position;
        }

        /// <summary>
        /// Busy when within 0.78 side of an already placed position or within 0.9 side of a game
        /// button's rest position; with side 64 these are 49.92 and 57.6.
        /// </summary>
        private static bool BusyAt(List<RectTransform> list, RectTransform self, List<Vector2> placed,
            Vector2 pos, float side)
        {
            if (placed != null)
            {
                for (int i = 0; i < placed.Count; i++)
                {
                    if (Vector2.Distance(placed[i], pos) < side * 0.78f)
                    {
                        return true;
                    }
                }
            }
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b == null || b == self || IsSaveManagerButton(b))
                {
                    continue;
                }
                if (Vector2.Distance(RestPosition(b), pos) < side * 0.9f)
                {
                    return true;
                }
            }
            return false;
        }

        private static Vector2 OnRing(float radius, float deg)
        {
            float r = deg * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(r) * radius, Mathf.Sin(r) * radius);
        }

        // 环的真实步长：相邻按钮角度差的中位数，只算 3°～120° 之间的差；
        // 量不出来时用 fallback。
        private static float RingSpacing(List<RectTransform> list, RectTransform self, float fallback)
        {
            var angles = new List<float>();
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b == null || b == self || IsSaveManagerButton(b))
                {
                    continue;
                }
                var p = RestPosition(b);
                // Buttons within 1 unit of the origin have no usable angle and are skipped.
                if (p.magnitude < 1f)
                {
                    continue;
                }
                angles.Add(Mathf.Atan2(p.y, p.x) * Mathf.Rad2Deg);
            }
            if (angles.Count < 2)
            {
                return fallback;
            }
            // Atan2 angles lie between −180 and 180 and are differenced in sorted order, so the
            // gap across ±180 is never counted. Buttons at 0°, 36°, 72° and 108° give three gaps
            // of 36 and a result of 36.
            angles.Sort();
            var gaps = new List<float>();
            for (int i = 1; i < angles.Count; i++)
            {
                float d = angles[i] - angles[i - 1];
                if (d > 3f && d < 120f)
                {
                    gaps.Add(d);
                }
            }
            if (gaps.Count == 0)
            {
                return fallback;
            }
            gaps.Sort();
            // For an even count this picks the upper middle value: gaps {30, 40} return 40.
            return gaps[gaps.Count / 2];
        }

        // 当前这圈按钮的半径：离原点不到 1.2 个按钮宽的不算，其余取平均；
        // 一个都没有时退回锚点按钮的距离，再不行用 3.5 个按钮宽。
        private static float RingRadius(List<RectTransform> list, RectTransform self, RectTransform anchor, float side)
        {
            var radii = new List<float>();
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b == null || b == self || IsSaveManagerButton(b))
                {
                    continue;
                }
                float m = RestPosition(b).magnitude;
                // With side 64, rest positions nearer than 76.8 to the origin are ignored.
                if (m < side * 1.2f)
                {
                    continue;
                }
                radii.Add(m);
            }
            if (radii.Count > 0)
            {
                float sum = 0f;
                for (int i = 0; i < radii.Count; i++)
                {
                    sum += radii[i];
                }
                return sum / radii.Count;
            }
            float fromAnchor = anchor != null ? RestPosition(anchor).magnitude : 0f;
            // With side 64 the last fallback is 224.
            return fromAnchor > 1f ? fromAnchor : side * 3.5f;
        }

        /// <summary>
        /// Box test: a spot is busy when it lies within 1.02 side on both axes of a listed button's
        /// rest position or of an entry in placed (65.28 for side 64). The anchor is exempt, and
        /// unlike BusyAt our other button's rest position is checked too.
        /// </summary>
        private static bool Busy(List<RectTransform> list, RectTransform self, RectTransform anchor,
            List<Vector2> placed, Vector2 pos, float side)
        {
            for (int i = 0; i < list.Count; i++)
            {
                var b = list[i];
                if (b == null || b == self || b == anchor)
                {
                    continue;
                }
                var rp = RestPosition(b);
                if (Mathf.Abs(rp.x - pos.x) < side * 1.02f && Mathf.Abs(rp.y - pos.y) < side * 1.02f)
                {
                    return true;
                }
            }
            if (placed != null)
            {
                for (int i = 0; i < placed.Count; i++)
                {
                    if (Mathf.Abs(placed[i].x - pos.x) < side * 1.02f && Mathf.Abs(placed[i].y - pos.y) < side * 1.02f)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // The icon layer is the first image whose sprite differs between the template
        // and another of the game's ring buttons; otherwise the last image.
        private static int FindIconIndex(PauseHandler handler, int templateIdx, int selfCount)
        {
            try
            {
                // With fewer than two ring buttons there is nothing to compare, so the clone's
                // last image is chosen.
                if (handler.buttons.Count < 2)
                {
                    return selfCount > 0 ? selfCount - 1 : 0;
                }

                RectTransform other = null;
                for (int i = 0; i < handler.buttons.Count; i++)
                {
                    if (i != templateIdx && handler.buttons[i] != null && !IsSaveManagerButton(handler.buttons[i]))
                    {
                        other = handler.buttons[i];
                        break;
                    }
                }
                if (other == null)
                {
                    return selfCount > 0 ? selfCount - 1 : 0;
                }

                // Compares the template with the first other game button layer by layer; layers
                // with equal sprites are passed over.
                var mine = ImagesOf(handler.buttons[templateIdx].gameObject);
                var theirs = ImagesOf(other.gameObject);
                int count = Mathf.Min(mine.Count, theirs.Count);
                for (int i = 0; i < count; i++)
                {
                    if (mine[i] != null && theirs[i] != null && mine[i].sprite != theirs[i].sprite)
                    {
                        return i;
                    }
                }
                return selfCount > 0 ? selfCount - 1 : 0;
            }
            catch (Exception e)
            {
                Log.Warn("定位图标层失败：" + e.Message);
                return 0;
            }
        }

        // The root's own Image first, then every Image below it, inactive ones included.
        private static List<Image> ImagesOf(GameObject root)
        {
            var images = new List<Image>();
            if (root == null)
            {
                return images;
            }
            // GetComponentsInChildren also returns the root's own Image, so the loop skips the
            // root to avoid listing it twice and to keep it at index 0.
            var own = root.GetComponent<Image>();
            if (own != null)
            {
                images.Add(own);
            }
            foreach (var image in root.GetComponentsInChildren<Image>(true))
            {
                if (image.gameObject != root)
                {
                    images.Add(image);
                }
            }
            return images;
        }
    }

    [HarmonyPatch(typeof(PauseHandler), "Update")]
    static class Patch_PauseHandler_Update
    {
        /// <summary>
        /// Refresh catches its own exceptions, so nothing it throws reaches the game's Update.
        /// </summary>
        static void Postfix()
        {
            PauseButton.Refresh();
        }
    }

    [HarmonyPatch(typeof(PauseHandler), "Start")]
    static class Patch_PauseHandler_Start
    {
        /// <summary>
        /// Start is where Install binds the handler that Refresh later works on each frame.
        /// </summary>
        static void Postfix(PauseHandler __instance)
        {
            try
            {
                PauseButton.Install(__instance);
            }
            catch (Exception e)
            {
                Log.Error("暂停按钮注入失败：" + e);
            }
        }
    }
}
