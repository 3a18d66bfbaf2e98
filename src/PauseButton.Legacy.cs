/*
 * Adds a round save button to the pause menu by cloning the last existing button, repainting its
 * icon layer with a generated floppy-disk sprite, and rewiring its click to open the save window.
 * The Harmony postfix on PauseHandler.Start calls Install. Install uses ImagesOf and FindIconIndex
 * to find the layer to replace, ComputePos to place the clone and Glyph to build the sprite once.
 * The clone is appended to handler.buttons and, when the reflected buttonPos list is found, to
 * that list as well. The static _go makes later Install calls return early.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
namespace SaveManager
{
    // ESC 暂停菜单：在右上角那一列竖排按钮的末尾加一个克隆自原版的圆形"存档"按钮，
    // 点了打开存档窗口。
    //
    // 实现思路（一个字都没改原版按钮，全靠克隆 + 自己新增）：
    //   1. Harmony postfix Patch_PauseHandler_Start
    //   2. 克隆 PauseHandler.buttons[last] 的 GameObject（克隆免去指定背景、阴影、
    //      按钮按压动效等各种细节）
    //   3. 找出图标层（与另一个原版按钮相比 sprite 不同的那一层 Image），换成自己生成的软盘图标
    //   4. 给克隆上的 Button.onClick 换一组我们自己的监听
    //   5. 加到 PauseHandler.buttons 与 buttonPos（反射）末尾，复用游戏自己的拖动占位逻辑
    //
    // 出问题只影响这个新按钮，原版按钮永远不受影响。
    [HarmonyPatch(typeof(PauseHandler), "Start")]
    internal static class Patch_PauseHandler_Start
    {
        static void Postfix(PauseHandler __instance)
        {
            try { PauseButton.Install(__instance); }
            catch (Exception ex) { Log.Error("暂停按钮注入失败：" + ex); }
        }
    }
    internal static class PauseButton
    {
        /// <summary>
        /// Holds the installed clone; Install does nothing while it is non-null. If Unity destroys
        /// the clone, Unity's overloaded null check reports null and a new one can be installed.
        /// </summary>
        static GameObject _go;
        /// <summary>
        /// Sprite built by Glyph on first use and shared by every install.
        /// </summary>
        static Sprite _glyph;
        /// <summary>
        /// Private instance field read by reflection; when it is null, only buttons receives the
        /// new entry.
        /// </summary>
        static readonly FieldInfo ButtonPosField = typeof(PauseHandler).GetField("buttonPos", BindingFlags.NonPublic | BindingFlags.Instance);
        public static void Install(PauseHandler handler)
        {
            try
            {
                if (_go != null) return;                                       // 已经加过就算了（PauseHandler 实例没变，正常只装一次）
                if (handler == null || handler.buttons == null || handler.buttons.Count == 0) return;
                // The last button is the template; the other buttons are used only for comparison
                // in FindIconIndex.
                int templateIdx = handler.buttons.Count - 1;                   // 末位作为模板
                RectTransform template = handler.buttons[templateIdx];
                if (template == null || template.parent == null) return;
                // ---- 克隆 ----
                GameObject go = UnityEngine.Object.Instantiate(template.gameObject, template.parent);
                go.name = "SM.SaveButton";
                go.SetActive(true);
                RectTransform rt = go.GetComponent<RectTransform>();
                // Scale is forced to 1 whatever the template's current scale.
                rt.localScale = Vector3.one;
                // ---- 换图标层 ----
                Sprite spr = Glyph();
                List<Image> tplImgs = ImagesOf(go);
                // The index is found on the original template but applied to the clone's list;
                // ImagesOf lists the root first and then the children, so the orders match while
                // the clone keeps the template's hierarchy.
                int iconIdx = FindIconIndex(handler, templateIdx, tplImgs.Count);
                if (iconIdx >= 0 && iconIdx < tplImgs.Count && tplImgs[iconIdx] != null)
                {
                    Image im = tplImgs[iconIdx];
                    im.sprite = spr;
                    im.color = Color.white;                                    // 否则图标层自带的着色（可能透明/暗）会继承过来
                    // Simple type with preserveAspect keeps the square 128 px glyph undistorted in
                    // whatever rect the layer has.
                    im.type = Image.Type.Simple;
                    im.preserveAspect = true;
                }
                // ---- 换点击行为 ----
                Button b = go.GetComponent<Button>();
                if (b == null) { UnityEngine.Object.Destroy(go); return; }      // 防御：原版按钮必有 Button，除非 PauseHandler 改结构
                b.onClick = new Button.ButtonClickedEvent();                    // 清掉克隆自模板的旧监听（省得额外跑模板原本的监听）
                // The sound call has its own try, so a failure there never stops the window from
                // opening.
                b.onClick.AddListener(() => { try { PlayerCamera.PlayUISound("miniClick", 1f); } catch {} SaveWindow.Open(); });
                // ---- UITooltip：复用原版组件，悬停时显示文字。
                // 文本不走游戏的 Locale 表（skipLocale），由 Lang.T 决定：
                // 简中/繁中用中文，其余语言切英文（[0.4.5]）。
                try
                {
                    UITooltip ttip = go.GetComponent<UITooltip>();
                    if (ttip == null) ttip = go.AddComponent<UITooltip>();
                    // skipLocale keeps the game from looking these strings up in its locale table;
                    // the text is set once here by Lang.T, so a later language change does not
                    // update it.
                    ttip.skipLocale = true;
                    ttip.tipName = Lang.T("存档");
                    ttip.tipDesc = Lang.T("打开存档页面（SM · Save Manager）", "Open the save slots page (SM)");
                }
                catch (Exception tex) { Log.Warn("tooltip 设置失败：" + tex.Message); }
                // ---- 加进 PauseHandler 自己的按钮集合，让原版拖动占位逻辑覆盖到我们 ----
                rt.localPosition = (Vector3)ComputePos(handler, template, rt);
                handler.buttons.Add(rt);
                var bpField = ButtonPosField;
                var bp = bpField != null ? bpField.GetValue(handler) as List<Vector2> : null;
                // Appended at the end, matching the entry just added to buttons.
                if (bp != null) bp.Add(rt.localPosition);
                _go = go;
                Log.Info("ESC 暂停菜单：已加入圆形存档按钮（克隆自原版按钮）");
            }
            catch (Exception ex) { Log.Error("加暂停菜单按钮失败：" + ex); }
        }
        // ---------------- 内部辅助 ----------------
        // 找出哪一层 Image 与另一个原版按钮不一致（即图标层）。
        // 多层里只有一层 sprite 不同 —— 假设原版按钮=阴影+缩放动画容器（图标）
        static int FindIconIndex(PauseHandler handler, int templateIdx, int selfCount)
        {
            try
            {
                // With fewer than two buttons there is nothing to compare, so the last layer is
                // guessed, or 0 when there is only one layer.
                if (handler.buttons.Count < 2) return selfCount > 1 ? selfCount - 1 : 0;
                RectTransform parentT = null;
                // The first non-null button other than the template becomes the comparison.
                for (int i = 0; i < handler.buttons.Count; i++)
                {
                    if (i == templateIdx || handler.buttons[i] == null) continue;
                    parentT = handler.buttons[i]; break;
                }
                if (parentT == null) return selfCount > 1 ? selfCount - 1 : 0;
                List<Image> a = ImagesOf(handler.buttons[templateIdx].gameObject);
                List<Image> b = ImagesOf(parentT.gameObject);
                int n = Mathf.Min(a.Count, b.Count);
                // Layers are compared up to the shorter list, and the first index with different
                // sprites is taken as the icon; e.g. a shared background at 0 and different icons
                // at 1 gives 1.
                for (int i = 0; i < n; i++)
                {
                    if (a[i] == null || b[i] == null) continue;
                    if (a[i].sprite != b[i].sprite) return i;
                }
                return selfCount > 0 ? selfCount - 1 : 0;   // 没结构差异就挑最后一层（通常是图标）
            }
            catch (Exception ex) { Log.Warn("定位图标层失败：" + ex.Message); return 0; }
        }
        /// <summary>
        /// Returns the root's Image first, then every descendant Image including inactive ones,
        /// skipping the root so it is not listed twice. This fixed order lets an index from one
        /// button apply to its clone.
        /// </summary>
        static List<Image> ImagesOf(GameObject root)
        {
            var list = new List<Image>();
            if (root == null) return list;
            var self = root.GetComponent<Image>();
            if (self != null) list.Add(self);
            foreach (var im in root.GetComponentsInChildren<Image>(true)) { if (im.gameObject == root) continue; list.Add(im); }
            return list;
        }
        // 位置：放在 localPosition.x 最大那个按钮的右上方一格；
        // 超出父级范围就往回收。
        static Vector2 ComputePos(PauseHandler handler, RectTransform template, RectTransform self)
        {
            var list = handler.buttons;
            // Falls back to 64 when the width is 1 or less, e.g. a stretched rect whose sizeDelta
            // is zero.
            float sz = self.sizeDelta.x > 1 ? self.sizeDelta.x : 64f;
            if (list.Count == 0) return template.localPosition;
            // 原版一列（legacy 直线布局）末尾那个 = localPosition.x 最大者
            RectTransform best = null;
            for (int i = 0; i < list.Count; i++)
            {
                RectTransform rt = list[i];
                if (rt == null) continue;
                // The rightmost button wins; on a tie the earlier one stays.
                if (best == null || rt.localPosition.x > best.localPosition.x) best = rt;
            }
            if (best == null) return template.localPosition;
            Vector2 bp = best.localPosition;
            // Offset just under one button size right and up; e.g. sz 64 with best at (100, 0)
            // gives (160.8, 62.08).
            Vector2 pos = new Vector2(bp.x + sz * 0.95f, bp.y + sz * 0.97f);
            // 超出父级的右边/上边就收回到边界以内
            RectTransform parentR = self.parent as RectTransform;
            // Bounds are taken as plus or minus half the parent's width and height around its
            // local origin; a parent width of 1 or less skips clamping.
            if (parentR != null 
                && parentR.rect.width > 1f)
            {
                float halfW = parentR.rect.width * 0.5f;
                float halfH = parentR.rect.height * 0.5f;
                // A button whose half crosses the edge is pulled 0.7 sizes inside; e.g. with
                // parent width 400, halfW is 200, and x 180 with sz 64 becomes 155.2.
                if (pos.x + sz * 0.5f > halfW)  pos.x = halfW - sz * 0.7f;
                if (pos.y + sz * 0.5f > halfH)  pos.y = halfH - sz * 0.7f;
            }
            return pos;
        }
        // ---------------- 软盘图标（程序生成） ----------------
        private static Sprite Glyph()
        {
            // Built once and reused; the texture and sprite are never released.
            if (_glyph != null) return _glyph;
            int size = 128;   // 128px 贴图，PPU=100
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,         // UI 控件不依赖它，但顺手设上防漏色
                filterMode = FilterMode.Bilinear
            };
            var px = new Color32[size * size];
            var clear = new Color32(0, 0, 0, 0);
            var white = new Color32(255, 255, 255, 255);
            // Every pixel starts transparent, so only the drawn shapes show.
            for (int i = 0; i < px.Length; i++) px[i] = clear;
            // A centre of 63.5 lies between the two middle pixels, which keeps the ring symmetric.
            float cx = (size - 1) * 0.5f, cy = (size - 1) * 0.5f;
            // 1) 圆环 —— 内外半径之间画白色（这是按钮底盘那一格的轮廓）
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    float dx = x - cx, dy = y - cy;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels 56.5 to 61 from the centre form a ring about 4.5 px thick just inside
                    // the texture edge.
                    if (r <= 61f && r >= 56.5f)
                        px[y * size + x] = white;
                }
            // 2) 软盘：外框矩形；中间挖空；上方挖一块缺口，再在缺口里填回一小块
            Fill(px, size, 46, 36, 82, 92, white);                       // 软盘外框（白）
            // Later fills overwrite earlier ones, so the order (white body, clear window, clear
            // notch, white block) produces the shape; texture rows count upward, so y 78 to 92 is
            // the top.
            Fill(px, size, 52, 44, 76, 66, clear);                        // 中间挖空
            Fill(px, size, 64, 78, 82, 92, clear);                        // 上方缺口
            Fill(px, size, 68, 82, 76, 90, white);                        // 缺口里的小块
            tex.SetPixels32(px);
            // Apply uploads the pixel array; without it the sprite would show the texture's
            // previous contents.
            tex.Apply();
            // Pivot at the centre, 100 pixels per unit.
            _glyph = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            _glyph.name = "SM.FloppyGlyph";
            return _glyph;
        }
        private static void Fill(Color32[] px, int size, int x0, int y0, int x1, int y1, Color32 c)
        {
            // Both corners are inclusive and clamped to the texture, so 46,36 to 82,92 paints 37
            // by 57 pixels, and coordinates out of range are cut off rather than throwing.
            for (int y = Mathf.Max(0, y0); y <= Mathf.Min(size - 1, y1); y++)
                for (int x = Mathf.Max(0, x0); x <= Mathf.Min(size - 1, x1); x++)
                    px[y * size + x] = c;
        }
    }
}
