/*
 * Adds a "save" tab to the game's settings menu and draws a save-slot page inside it. InstallTab
 * clones an existing tab button once, and each later tab switch arrives at OnTabSelected, which
 * destroys every object the page made and rebuilds it from scratch. All state is static and shared
 * by the builders: the menu, the list of created objects, the current screen (Main or Options),
 * the selected slot, saved scroll positions and the set of collapsed groups. BuildPage draws
 * either two scrolling columns (actions on the left, slot list on the right) or one Options
 * column. Each column stacks cloned setting-row prefabs using a running vertical cursor. Most
 * click handlers change this state and then call Rebuild, so the page is never patched in place;
 * Open and RenderStandalone show the same page outside the normal tab flow.
 */
namespace SaveManager
{
    using BepInEx.Configuration;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using TMPro;
    using UnityEngine;
    using UnityEngine.UI;

    internal static class SavePage
    {
        // 存档分页的下标，同时作为分页类别值使用
        public const int TabIndex = 5;
        /// <summary>
        /// Resource paths passed to Utils.Create; Bind and Section expect a row made from RowPrefab
        /// to have its label TextMeshProUGUI as child 0.
        /// </summary>
        private const string RowPrefab = "Special/GameSettingLanguage";
        private const string InputPrefab = "Special/GameSettingInt";
        private const float LeftWidth = 196f;                 // 左栏：操作按钮
        private const float Gap = 8f;                         // 栏间距
        private const float TabGap = 4f;                      // 分页按钮间距

        private static RectTransform _content;     // 设置页右侧面板（窗口内容区）
        private static RectTransform _leftContent; // 左栏内容根（带滚动）
        private static RectTransform _rightContent;// 右栏内容根（带滚动）
        private static ScrollRect _leftScroll;
        private static ScrollRect _rightScroll;
        private static SettingsMenu _menu;
        private static Button _tabButton;
        /// <summary>
        /// Name of the selected slot, or null for none; BuildRight clears it when that slot is not
        /// in the list for the current mode.
        /// </summary>
        private static string _selected;
        private static TMP_FontAsset _font;
        /// <summary>
        /// Shared cursor for Fold, BoolRow, IntRow and DropdownRow while BuildOptions runs; it is
        /// reset to 0 at the start of each options build.
        /// </summary>
        private static float _optY;                 // 选项页纵向游标
        /// <summary>
        /// Every object the page creates; ClearRows destroys them, and ClearVanillaRows keeps any
        /// child of the content area that appears in this list.
        /// </summary>
        private static readonly List<GameObject> _rows = new List<GameObject>();
        private static float _pageHeight = 430f;    // 设置窗可用高度，两栏同高
        /// <summary>
        /// Default 1 is the top of a ScrollRect's vertical normalized range, so a first build opens
        /// scrolled to the top.
        /// </summary>
        private static float _keepLeft = 1f;        // 刷新前左栏滚动位置
        private static float _keepRight = 1f;       // 刷新前右栏滚动位置

        private enum Screen { Main, Options }
        private static Screen _screen = Screen.Main;
        /// <summary>
        /// Starts at -1, so the first visit to the save tab counts as arriving from another tab and
        /// resets to the Main screen.
        /// </summary>
        private static int _lastCat = -1;
        /// <summary>
        /// Keys of collapsed Fold groups; being static, collapsed groups stay collapsed across
        /// rebuilds.
        /// </summary>
        private static readonly HashSet<string> Folded = new HashSet<string>();
        /// <summary>
        /// Width of the column NewColumn built most recently; left-column and options rows use it,
        /// so it must be set before those rows are created.
        /// </summary>
        private static float _colWidth = LeftWidth;

        // === 注册分页按钮 ===
        public static void InstallTab(SettingsMenu menu)
        {
            // The menu is recorded even when the checks below return early.
            _menu = menu;
            if (menu == null || menu.buttons == null || menu.buttons.Count == 0) return;
            // 分页按钮只建一次
            if (_tabButton != null && _tabButton.gameObject != null) return;
            // The last existing tab is the template, so the clone gets its look and its parent in
            // the tab bar.
            Button template = menu.buttons[menu.buttons.Count - 1];
            if (template == null || template.transform.parent == null) return;

            GameObject go = UnityEngine.Object.Instantiate(template.gameObject, template.transform.parent);
            go.name = "SaveManagerTab";
            go.SetActive(true);

            // Copying anchors, pivot, size and position puts the clone on top of the template;
            // RelayoutTabRow then spreads the row out.
            RectTransform src = template.GetComponent<RectTransform>();
            RectTransform dst = go.GetComponent<RectTransform>();
            if (src != null && dst != null)
            {
                dst.anchorMin = src.anchorMin;
                dst.anchorMax = src.anchorMax;
                dst.pivot = src.pivot;
                dst.sizeDelta = src.sizeDelta;
                dst.anchoredPosition = src.anchoredPosition;
            }

            // The template's caption texts and its child images are hidden, and only the root
            // image is kept as the background; AddLabel supplies the new caption.
            foreach (TextMeshProUGUI text in go.GetComponentsInChildren<TextMeshProUGUI>(true)) text.enabled = false;
            foreach (Image img in go.GetComponentsInChildren<Image>(true))
                if (img.gameObject != go) img.enabled = false;

            AddLabel(go);

            Button b = go.GetComponent<Button>();
            if (b == null) { UnityEngine.Object.Destroy(go); return; }
            // A fresh event replaces the template's listeners, so clicking the clone no longer
            // selects the template's tab.
            b.onClick = new Button.ButtonClickedEvent();
            // SettingsMenu.instance is read at click time rather than the menu captured at install
            // time.
            b.onClick.AddListener(() => { if (SettingsMenu.instance != null) SettingsMenu.instance.SelectTab(TabIndex); });

            // Appended after the original buttons, so RelayoutTabRow can treat the last entry as
            // this tab and the ones before it as the originals.
            menu.buttons.Add(b);
            _tabButton = b;
            RelayoutTabRow();
            Log.Info("设置页已注册「存档」分页（buttons index " + (menu.buttons.Count - 1) + "）");
        }

        // 按 (旧按钮数+1) 重新均分分页条宽度并写回。
        private static void RelayoutTabRow()
        {
            try
            {
                if (_menu == null || _menu.buttons == null) return;
                // total includes this tab; orig is the number of original buttons, and the method
                // does nothing when there are none.
                int total = _menu.buttons.Count;          // 含自己
                int orig = total - 1;
                if (orig < 1) return;

                Transform anchorT = _tabButton != null ? _tabButton.transform : null;
                // Starts from this tab's transform and looks upward for the bar's layout group,
                // which sets spacing, padding and available width.
                RectTransform group = FindLayoutGroup(anchorT);
                HorizontalLayoutGroup h = group != null ? group.GetComponent<HorizontalLayoutGroup>() : null;
                GridLayoutGroup grid = group != null ? group.GetComponent<GridLayoutGroup>() : null;

                float w0 = 0f;
                for (int i = 0; i < orig; i++)
                {
                    RectTransform rt = _menu.buttons[i] != null ? _menu.buttons[i].GetComponent<RectTransform>() : null;
                    if (rt == null) continue;
                    // Uses the laid-out width when there is one, otherwise the sizeDelta width; w0
                    // ends up as the widest original button.
                    float wi = rt.rect.width > 1f ? rt.rect.width : Mathf.Abs(rt.sizeDelta.x);
                    if (wi > w0) w0 = wi;
                }

                float spacing = 4f;
                float available = 0f;
                if (h != null)
                {
                    spacing = h.spacing;
                    available = group.rect.width - h.padding.left - h.padding.right;
                }
                else if (grid != null)
                {
                    spacing = grid.spacing.x;
                    available = group.rect.width - grid.padding.left - grid.padding.right;
                }

                float bw;
                // With a layout group the gaps count is orig, one fewer than total buttons.
                // Example: available 600, spacing 4, orig 5, total 6: floor((600-20)/6) - 1 = 95.
                // Without width info the old row width orig*w0 is shared instead: w0 120 gives
                // floor((600-4)/6) - 1 = 98.
                if (available > 1f)
                    bw = Mathf.Floor((available - orig * spacing) / total) - 1f;
                else if (w0 > 1f)
                    bw = Mathf.Floor((orig * w0 - TabGap) / total) - 1f;
                else
                    return; // 布局尚未算过

                // Buttons are never made narrower than 24.
                bw = Mathf.Max(24f, bw);

                for (int i = 0; i < total; i++)
                {
                    RectTransform rt = _menu.buttons[i] != null ? _menu.buttons[i].GetComponent<RectTransform>() : null;
                    if (rt == null) continue;
                    rt.sizeDelta = new Vector2(bw, rt.sizeDelta.y);
                    LayoutElement le = rt.GetComponent<LayoutElement>();
                    // A LayoutElement would otherwise override sizeDelta, so its preferred width
                    // is set too, and its min width is lowered if it exceeds the new width.
                    if (le != null) { le.preferredWidth = bw; if (le.minWidth > bw) le.minWidth = bw; }
                }
                if (group != null)
                {
                    // The rebuild is marked and canvases are forced to update so the new widths
                    // apply at once; the layout group then positions the buttons.
                    LayoutRebuilder.MarkLayoutForRebuild(group);
                    Canvas.ForceUpdateCanvases();
                    return; // 布局组会负责 y/锚点
                }

                // 条里没有布局组件：按原最左位置均匀摆开
                float x = float.MaxValue;
                for (int i = 0; i < orig; i++)
                {
                    RectTransform rt = _menu.buttons[i].GetComponent<RectTransform>();
                    if (rt != null) x = Mathf.Min(x, rt.anchoredPosition.x);
                }
                // x is still float.MaxValue when no original button had a RectTransform, so
                // nothing is moved.
                if (x > 1e6f) return;
                for (int i = 0; i < total; i++)
                {
                    RectTransform rt = _menu.buttons[i].GetComponent<RectTransform>();
                    if (rt == null) continue;
                    rt.anchoredPosition = new Vector2(x + i * (bw + 4f), rt.anchoredPosition.y);
                }
            }
            catch (Exception e) { Log.Warn("分页排版修正失败：" + e.Message); }
        }

        // 分页文字：给分页按钮加一个自有的 TMP 子节点
        private static void AddLabel(GameObject go)
        {
            try
            {
                // The label fills the button with a 2-unit inset on each side.
                GameObject lg = new GameObject("Label", new Type[] { typeof(RectTransform) });
                lg.transform.SetParent(go.transform, false);
                RectTransform lrt = lg.GetComponent<RectTransform>();
                lrt.anchorMin = Vector2.zero;
                lrt.anchorMax = Vector2.one;
                lrt.offsetMin = new Vector2(2f, 2f);
                lrt.offsetMax = new Vector2(-2f, -2f);
                TextMeshProUGUI tmp = lg.AddComponent<TextMeshProUGUI>();
                TMP_FontAsset font = BorrowFont();
                if (font != null) tmp.font = font;
                tmp.text = "存档";
                tmp.fontSize = 15f;
                tmp.alignment = TextAlignmentOptions.Center;
                tmp.color = new Color(0.92f, 0.92f, 0.88f, 1f);
                // Turning off raycasting lets clicks on the text reach the button beneath it.
                tmp.raycastTarget = false;
            }
            catch (Exception e) { Log.Warn("分页文字创建失败：" + e.Message); }
        }

        private static TMP_FontAsset BorrowFont()
        {
            // The first font found is cached. The menu's own TMP texts are preferred, then the
            // first TMP font asset loaded; the result stays null if neither is found, and
            // exceptions are swallowed.
            if (_font != null) return _font;
            try
            {
                if (_menu != null)
                {
                    foreach (TextMeshProUGUI t in _menu.GetComponentsInChildren<TextMeshProUGUI>(true))
                        if (t.font != null) { _font = t.font; return _font; }
                }
                TMP_FontAsset[] all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                if (all != null && all.Length > 0) _font = all[0];
            }
            catch { }
            return _font;
        }

        // 从某子按钮向上找最近的布局组（最多 6 层）
        private static RectTransform FindLayoutGroup(Transform from)
        {
            Transform t = from;
            // Checks the starting transform and up to five ancestors, and returns the first one
            // that has any LayoutGroup (horizontal, vertical or grid).
            for (int i = 0; i < 6 && t != null; i++, t = t.parent)
            {
                LayoutGroup lg = t.GetComponent<LayoutGroup>();
                if (lg != null) return lg.transform as RectTransform;
            }
            return null;
        }

        public static void OnTabSelected(SettingsMenu menu, Setting.SettingCategory category)
        {
            _menu = menu;
            // Rows are cleared on every tab change, so the save page never stays behind on another
            // tab.
            ClearRows();
            if (category != (Setting.SettingCategory)TabIndex) { _lastCat = (int)category; return; }
            // 切离分页再回来，回到主屏
            if (_lastCat != (int)category) { _screen = Screen.Main; }
            _lastCat = (int)category;
            try { BuildPage(); }
            catch (Exception e) { Log.Error("渲染存档页失败：" + e); }
        }

        // 只删自己建的行
        private static void ClearRows()
        {
            // 先记一下滚动位置，再建新页面。
            if (_leftScroll != null) _keepLeft = _leftScroll.verticalNormalizedPosition;
            // Scroll positions are saved before the columns are destroyed; RestoreScroll applies
            // them after the rebuild.
            if (_rightScroll != null) _keepRight = _rightScroll.verticalNormalizedPosition;
            // Unity destroys objects at the end of the frame, so the old rows still exist briefly
            // while the new page is built; the references below are dropped so later code cannot
            // reach them.
            for (int i = _rows.Count - 1; i >= 0; i--)
                if (_rows[i] != null) UnityEngine.Object.Destroy(_rows[i]);
            _rows.Clear();
            _leftScroll = null;
            _rightScroll = null;
            _leftContent = null;
            _rightContent = null;
        }

        private static void BuildPage()
        {
            // Without the menu's content area there is nowhere to draw, so nothing is built.
            if (_menu == null || _menu.content == null) return;
            _content = _menu.content;

            float w = PageWidth();
            _pageHeight = PageHeight();

            // 页容器：满幅，内部自己画两栏，各自带滚动
            RectTransform root = NewRect("SaveManager.Page", _content);
            // Anchored top-center with a top pivot, so the page hangs from the top of the content
            // area at full width.
            root.anchorMin = new Vector2(0.5f, 1f);
            root.anchorMax = new Vector2(0.5f, 1f);
            root.pivot = new Vector2(0.5f, 1f);
            root.sizeDelta = new Vector2(w, _pageHeight);
            root.anchoredPosition = Vector2.zero;
            // Tracking the root lets ClearRows remove the whole page with all its children in one
            // destroy.
            _rows.Add(root.gameObject);

            if (_screen == Screen.Options)
            {
                BuildOptions(root, w);
                // The content area's height is set to the page height; the columns scroll inside
                // it instead of growing it.
                _content.sizeDelta = new Vector2(_content.sizeDelta.x, _pageHeight);
                if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(RestoreScroll());
                return;
            }

            // 左栏：操作（新建/读档/清理）
            RectTransform leftCol = NewColumn("Left", root, 0f, LeftWidth, out _leftScroll, out _leftContent);
            BuildLeft(leftCol);

            // 右栏：存档列表
            float rw = w - LeftWidth - Gap;
            RectTransform rightCol = NewColumn("Right", root, LeftWidth + Gap, rw, out _rightScroll, out _rightContent);
            BuildRight(rightCol);

            _content.sizeDelta = new Vector2(_content.sizeDelta.x, _pageHeight);

            if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(RestoreScroll());
        }

        // 一栏 = 裁剪视口 + 可滚动内容
        private static RectTransform NewColumn(string name, RectTransform parent, float x, float width, out ScrollRect scroll, out RectTransform content)
        {
            RectTransform col = NewRect(name, parent);
            col.anchorMin = new Vector2(0f, 1f);
            col.anchorMax = new Vector2(0f, 1f);
            col.pivot = new Vector2(0f, 1f);
            col.sizeDelta = new Vector2(width, _pageHeight);
            col.anchoredPosition = new Vector2(x, 0f);
            // Side effect: the row builders that follow use this width.
            _colWidth = width;
            // 视口裁剪 + 近乎透明的底图
            col.gameObject.AddComponent<RectMask2D>();
            // The almost transparent image gives the column a raycast target, so drags over empty
            // space still reach the ScrollRect.
            col.gameObject.AddComponent<Image>().color = new Color(0f, 0f, 0f, 0.001f);

            RectTransform c = NewRect(name + ".Content", col);
            c.anchorMin = new Vector2(0f, 1f);
            c.anchorMax = new Vector2(1f, 1f);
            // Content stretches to the column's width; its height starts at 0 and the column
            // builder sets it after placing rows.
            c.pivot = new Vector2(0.5f, 1f);
            c.anchoredPosition = Vector2.zero;
            c.sizeDelta = new Vector2(0f, 0f);

            ScrollRect sr = col.gameObject.AddComponent<ScrollRect>();
            sr.viewport = col;
            sr.content = c;
            sr.horizontal = false;
            sr.vertical = true;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.scrollSensitivity = 40f;
            scroll = sr;
            content = c;
            return col;
        }

        private static IEnumerator RestoreScroll()
        {
            // Waits one frame so the new content sizes are in place before the saved normalized
            // positions are applied.
            yield return null;
            if (_leftScroll != null) _leftScroll.verticalNormalizedPosition = Mathf.Clamp01(_keepLeft);
            if (_rightScroll != null) _rightScroll.verticalNormalizedPosition = Mathf.Clamp01(_keepRight);
        }

        private static void BuildLeft(RectTransform column)
        {
            float y = 0f;
            // In sandbox the new-save button gets a different tint.
            bool sbx = Sandbox.IsActive;

            Section(Lang.T("操作"), ref y);
            LRow(Lang.T("＋ 新建存档"), ref y, () =>
            {
                // On success the reason text is shown as the message; the page is rebuilt either
                // way so the list reflects the new slot.
                string reason; Ui.Notify(Plugin.DoSave(null, out reason) ? reason : "存档失败：" + reason); Rebuild();
            }, sbx ? new Color(0.98f, 0.86f, 0.52f, 1f) : (Color?)null);
            LRow(Lang.T("读取最近一档"), ref y, () =>
            {
                string reason; Ui.Notify(Plugin.DoQuickLoad(out reason) ? reason : "读档失败：" + reason);
            });
            LRow(Lang.T("打开文件夹"), ref y, () =>
            {
                try { if (!System.IO.Directory.Exists(Paths.SlotRoot)) System.IO.Directory.CreateDirectory(Paths.SlotRoot); PreRunScript.OpenInFileBrowser(Paths.SlotRoot); }
                catch (Exception e) { Ui.Notify("打开目录失败：" + e.Message); }
            });

            // Load, roll back and delete act on the selected slot, so they appear only while one
            // is selected.
            if (_selected != null)
            {
                Section(Lang.T("已选存档"), ref y);
                LRow(Lang.T("读取此档"), ref y, () =>
                {
                    string reason; Ui.Notify(Plugin.DoLoad(_selected, out reason) ? reason : "读档失败：" + reason);
                });
                LRow(Lang.T("回滚上一档"), ref y, () =>
                {
                    string reason; Ui.Notify(SlotStore.RestoreBackup(_selected, out reason) ? "已回滚：" + _selected : "回滚失败：" + reason); Rebuild();
                });
                LRow(Lang.T("删除此档"), ref y, () =>
                {
                    string reason; Ui.Notify(SlotStore.Delete(_selected, out reason) ? "已删除：" + _selected : "删除失败：" + reason);
                    // The selection is cleared and the page rebuilt whether or not the delete
                    // succeeded.
                    _selected = null; Rebuild();
                });
            }

            // 设置入口（底部固定）：跳到选项页
            float avail = Mathf.Max(y + 8f, _pageHeight - 46f);
            float ly = avail;
            GameObject settingsGo = NewRow(RowPrefab, _leftContent, _colWidth, ref ly);
            if (settingsGo != null)
            {
                Bind(settingsGo, Lang.T("设置", "Settings"), () => { _screen = Screen.Options; Rebuild(); },
                    new Color(0.86f, 0.9f, 0.98f, 1f), true);
                RectTransform srt = settingsGo.GetComponent<RectTransform>();
                if (srt != null && y + 8f <= _pageHeight - 46f) srt.anchoredPosition = new Vector2(srt.anchoredPosition.x, -(_pageHeight - 27f));
            }
            // Left content is at least one page tall, so the button at the bottom stays inside the
            // scroll range.
            _leftContent.sizeDelta = new Vector2(_leftContent.sizeDelta.x, Mathf.Max(ly + 8f, _pageHeight));
        }

        private static void BuildOptions(RectTransform root, float width)
        {
            // Options is one full-width column held in the left fields, so ClearRows and
            // RestoreScroll handle it like the left column.
            RectTransform col = NewColumn("Options", root, 0f, width, out _leftScroll, out _leftContent);
            _optY = 0f;

            GameObject backGo = NewRow(RowPrefab, _leftContent, _colWidth, ref _optY);
            if (backGo != null)
                Bind(backGo, Lang.T("← 返回存档列表"), () => { _screen = Screen.Main; Rebuild(); }, new Color(0.98f, 0.86f, 0.52f, 1f), true);

            Fold("behaviour", Lang.T("行为"), () =>
            {
                BoolRow(Lang.T("游戏内读档"), Plugin.CfgInGameLoad);
                BoolRow(Lang.T("自动存档"), Plugin.CfgAutoSave);
                IntRow(Lang.T("自动存档间隔"), Plugin.CfgAutoSaveMinutes, 1, 120);
            });
            Fold("marking", Lang.T("存档标记"), () =>
            {
                BoolRow(Lang.T("标记作弊（成就关闭）"), Plugin.CfgCheatMark);
                BoolRow(Lang.T("沙盒不标作弊"), Plugin.CfgSandboxNoCheat);
            });
            Fold("other", Lang.T("其它"), () =>
            {
                BoolRow(Lang.T("联机允许存读档"), Plugin.CfgAllowMp);
                BoolRow(Lang.T("覆盖前保留上一档"), Plugin.CfgKeepBackup);
                BoolRow(Lang.T("绕过教程门禁"), Plugin.CfgBypassGate);
            });
            Fold("lang", Lang.T("界面", "Interface"), () =>
            {
                // 语言下拉
                DropdownRow("Language / 语言", new string[] { Lang.T("跟随游戏", "Follow game"), "中文", "English" },
                    Lang.Mode == "zh" ? 1 : Lang.Mode == "en" ? 2 : 0,
                    idx =>
                    {
                        // Index 2 maps to "en", 1 to "zh" and anything else to "auto"; after
                        // saving, Lang is invalidated and the page rebuilt so every label is drawn
                        // in the new language.
                        Plugin.CfgLang.Value = idx == 2 ? "en" : (idx == 1 ? "zh" : "auto"); Plugin.SaveConfig();
                        Lang.Invalidate(); Rebuild();
                    });
            });

            // Unlike the main columns, the options content height is just the cursor plus 8, with
            // no one-page minimum.
            _leftContent.sizeDelta = new Vector2(_leftContent.sizeDelta.x, _optY + 8f);
        }

        // 可折叠分组
        private static void Fold(string key, string title, Action build)
        {
            // The header's arrow shows the group's state. Clicking it flips the key and rebuilds,
            // and a collapsed group's rows are not created at all.
            bool shut = Folded.Contains(key);
            GameObject h = NewRow(RowPrefab, _leftContent, _colWidth, ref _optY);
            if (h != null)
                Bind(h, (shut ? "▸ " : "▾ ") + title, () =>
                {
                    if (Folded.Contains(key)) Folded.Remove(key); else Folded.Add(key);
                    Rebuild();
                }, new Color(0.98f, 0.86f, 0.52f, 1f), true);
            if (!shut) build();
        }

        // 开关：克隆原版 GameSettingBool 行（左文字 + 右 Toggle），直接绑 ConfigEntry
        private static void BoolRow(string label, ConfigEntry<bool> entry)
        {
            GameObject go = NewRow("Special/GameSettingBool", _leftContent, _colWidth, ref _optY);
            if (go == null || entry == null) return;
            // The cloned bool row is expected to hold its label at child 0 and its Toggle at child
            // 1.
            TextMeshProUGUI t = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            if (t != null) t.text = label;
            Toggle tg = go.transform.GetChild(1).GetComponent<Toggle>();
            if (tg != null)
            {
                // Setting the initial value without notifying keeps the listener below from
                // writing the config during the build.
                tg.SetIsOnWithoutNotify(entry.Value);
                tg.onValueChanged.AddListener(v => { entry.Value = v; Plugin.SaveConfig(); });
            }
        }

        // 整数框：克隆原版 GameSettingInt 行（左文字 + 右 TMP_InputField）
        private static void IntRow(string label, ConfigEntry<int> entry, int min, int max)
        {
            GameObject go = NewRow(InputPrefab, _leftContent, _colWidth, ref _optY);
            if (go == null || entry == null) return;
            TextMeshProUGUI t = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            if (t != null) t.text = label + Lang.T("（分钟）", " (min)");
            TMP_InputField input = go.transform.GetChild(1).GetComponent<TMP_InputField>();
            if (input != null)
            {
                input.SetTextWithoutNotify(entry.Value.ToString());
                input.onEndEdit.AddListener(v =>
                {
                    // Text that cannot be parsed keeps the current value, and the result is
                    // clamped. Examples: "abc" keeps the current value, "0" becomes 1 and "500"
                    // becomes 120 for the 1..120 range. The normalized text is written back into
                    // the box.
                    if (!int.TryParse(v, out int n)) n = entry.Value;
                    n = Mathf.Clamp(n, min, max);
                    input.SetTextWithoutNotify(n.ToString());
                    entry.Value = n; Plugin.SaveConfig();
                });
            }
        }

        // 下拉：克隆原版 GameSettingDropdown 行（左文字 + 右 TMP_Dropdown）
        private static void DropdownRow(string label, string[] options, int current, System.Action<int> pick)
        {
            GameObject go = NewRow("Special/GameSettingDropdown", _leftContent, _colWidth, ref _optY);
            if (go == null) return;
            TextMeshProUGUI t = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            if (t != null) t.text = label;
            TMP_Dropdown d = go.transform.GetChild(1).GetComponent<TMP_Dropdown>();
            if (d == null) return;
            d.ClearOptions();
            var list = new System.Collections.Generic.List<TMP_Dropdown.OptionData>();
            foreach (string o in options) list.Add(new TMP_Dropdown.OptionData(o));
            d.AddOptions(list);
            // The index is clamped into the option range, so an out-of-range current value selects
            // the first or last entry.
            d.SetValueWithoutNotify(Mathf.Clamp(current, 0, options.Length - 1));
            // Clears any runtime listeners the prefab brought before this row's handler is added;
            // exceptions from the handler are logged.
            d.onValueChanged.RemoveAllListeners();
            d.onValueChanged.AddListener(i =>
            {
                try { pick(i); }
                catch (System.Exception ex) { Log.Error("下拉框异常：" + ex); }
            });
        }

        private static string LangModeLabel()
        {
            // Maps "zh" and "en" to their display names; any other mode shows the localized
            // follow-game label.
            return Lang.Mode == "zh" ? "中文" : (Lang.Mode == "en" ? "English" : Lang.T("跟随游戏", "Follow game"));
        }

        // 右栏：存档列表 + 选中档的操作 + 改名
        private static void BuildRight(RectTransform column)
        {
            var metas = SlotStore.List();
            bool sandboxNow = Sandbox.IsActive;
            // 只显示本模式存档：沙盒一局和生存一局分开，不能互相读写。
            metas = metas.Where(s => s.sandbox == sandboxNow).ToList();
            if (_selected != null)
            {
                // 只有在当前模式可见的档才保留选中（避免沙盒/生存切换后 UI 指着看不见的档）
                bool visible = metas.Any(s => s.name == _selected);
                if (!visible) _selected = null;
            }
            // Uses the right column's width (page width minus left column and gap), not _colWidth.
            float w = column.sizeDelta.x;
            float y = 0f;

            if (_selected != null)
            {
                SlotMeta sel = metas.FirstOrDefault(s => s.name == _selected);
                RRow(Lang.T("已选：") + _selected, ref y, w, null, new Color(0.98f, 0.86f, 0.52f, 1f));

                // 改名输入行：编辑结束时生效
                GameObject nameRow = NewRow(InputPrefab, _rightContent, w, ref y);
                if (nameRow != null)
                {
                    try
                    {
                        TextMeshProUGUI lab = nameRow.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
                        if (lab != null) lab.text = Lang.T("新名字");
                        TMP_InputField box = nameRow.transform.GetChild(1).GetComponent<TMP_InputField>();
                        if (box != null)
                        {
                            // Falls back to _selected if the metadata lookup found no slot.
                            box.SetTextWithoutNotify(sel != null ? sel.name : _selected);
                            box.onEndEdit.AddListener(v =>
                            {
                                try
                                {
                                    string reason;
                                    // Renames from the currently selected name to the text as
                                    // typed; on failure the reason is shown and the selection is
                                    // left unchanged.
                                    if (!SlotStore.Rename(_selected, v, out reason)) { Ui.Notify("改名失败：" + reason); return; }
                                    Ui.Notify("已改名：" + v);
                                    // The selection follows the renamed slot through
                                    // Paths.SafeName of the entered text rather than the raw text.
                                    _selected = Paths.SafeName(v);
                                    Rebuild();
                                }
                                catch (Exception e) { Log.Error("改名异常：" + e); }
                            });
                        }
                    }
                    catch (Exception e) { Log.Warn("改名输入行失败：" + e.Message); }
                }
            }

            // The Chinese text has prefix and suffix around the count; the English version uses an
            // empty prefix and puts everything after the number.
            RRow(Lang.T("共 ", "") + metas.Count + Lang.T(" 档（无上限，按时间倒序）", " slots (unlimited, newest first)"), ref y, w, null, new Color(0.72f, 0.72f, 0.68f, 1f));

            if (metas.Count == 0)
                RRow(Lang.T("（还没有存档：进游戏按 F5，或点左边「新建存档」）"), ref y, w, null, new Color(0.72f, 0.72f, 0.68f, 1f));
            else
            {
                foreach (SlotMeta m in metas)
                {
                    SlotMeta captured = m;
                    // The selected slot gets an arrow; every other slot gets an em space as its
                    // prefix instead.
                    string mark = m.name == _selected ? "▶ " : "\u2003";
                    string tag = m.mode == "mp" ? Lang.T("联机", "MP") : Lang.T("单人", "SP");
                    if (m.sandbox) tag += Lang.T("·沙盒", "·sbx");
                    if (m.cheated) tag += Lang.T("·作弊", "·cheat");
                    string line = string.Format(
                        Lang.T("{0}{1}\u2003D{2} · {3} · {4}件 · {5}", "{0}{1}\u2003D{2} · {3} · {4} items · {5}"),
                        mark, m.name, m.biome, m.DurationText(), m.itemCount, tag);
                    // Clicking a slot only selects it and rebuilds; loading it is done from the
                    // left column.
                    RRow(line, ref y, w, () => { _selected = captured.name; Rebuild(); });
                }
            }

            // 内容高度至少一页
            _rightContent.sizeDelta = new Vector2(0f, Mathf.Max(y, _pageHeight));
        }

        /// <summary>
        /// Passes this tab's own category, so _lastCat already matches and the current screen and
        /// selection are kept.
        /// </summary>
        private static void Rebuild() { OnTabSelected(_menu, (Setting.SettingCategory)TabIndex); }

        // 独立窗口：清掉原版设置行，只画存档页。
        public static void RenderStandalone(SettingsMenu menu)
        {
            if (menu == null || menu.content == null) return;
            _menu = menu;
            _content = menu.content;
            // A standalone open always starts on the Main screen.
            _screen = Screen.Main;
            ClearRows();
            // ClearRows runs first and empties _rows, so the sweep below removes every child of
            // the content area, including this page's pending-destroy objects; BuildPage runs
            // afterwards, so its new rows are not swept.
            ClearVanillaRows(menu);
            try { BuildPage(); }
            catch (Exception e) { Log.Error("渲染存档窗口失败：" + e); }
        }

        // 清掉原版生成的设置行，以及内容区里所有不是我们自己的节点。
        private static void ClearVanillaRows(SettingsMenu menu)
        {
            try
            {
                // Reads SettingsMenu's non-public spawnedSettings list by reflection; if the field
                // is not found this step is skipped.
                FieldInfo f = typeof(SettingsMenu).GetField("spawnedSettings", BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null)
                {
                    var list = f.GetValue(menu) as List<GameObject>;
                    if (list != null)
                    {
                        foreach (GameObject g in list)
                            if (g != null) UnityEngine.Object.Destroy(g);
                        list.Clear();
                    }
                }
                // 兜底：凡不是我们自己的行节点，一律清掉。
                if (_content == null) return;
                // Walks children from last to first and destroys each one that is not in _rows.
                for (int i = _content.childCount - 1; i >= 0; i--)
                {
                    GameObject c = _content.GetChild(i).gameObject;
                    if (!_rows.Contains(c)) UnityEngine.Object.Destroy(c);
                }
                Log.Info("存档窗口：已清空原版设置行");
            }
            catch (Exception e) { Log.Warn("清空原版设置行失败：" + e.Message); }
        }

        // ------------------------- 从设置行预制体克隆 -------------------------
        // 克隆一行并按纵向游标 y 手工摆放，y 随之下移。

        private static GameObject NewRow(string prefab, RectTransform parent, float width, ref float y)
        {
            GameObject go;
            try { go = Utils.Create(prefab, parent); }
            catch (Exception e) { Log.Warn("生成行失败 [" + prefab + "]：" + e.Message); return null; }
            if (go == null) return null;
            RectTransform rt = go.GetComponent<RectTransform>();
            if (rt != null)
            {
                // Keeps the prefab's height, or uses 44 when it has none. Example: y 0 and h 44
                // center the row at -22 and move y to 46, leaving a 2-unit gap before the next
                // row. A failed Utils.Create is logged and returns null, and every caller checks
                // for that.
                float h = rt.sizeDelta.y > 1f ? rt.sizeDelta.y : 44f;
                rt.anchorMin = new Vector2(0.5f, 1f);
                rt.anchorMax = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.sizeDelta = new Vector2(width, h);
                rt.anchoredPosition = new Vector2(0f, -(y + h * 0.5f));
                y += h + 2f;
            }
            _rows.Add(go);
            return go;
        }

        // 左栏小节标题
        private static void Section(string title, ref float y)
        {
            GameObject go = NewRow(RowPrefab, _leftContent, _colWidth, ref y);
            if (go == null) return;
            TextMeshProUGUI tmp = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            if (tmp != null) { tmp.text = title; tmp.color = new Color(0.98f, 0.86f, 0.52f, 1f); }
            // 小节标题不响应点击
            Button b = go.GetComponent<Button>();
            // A fresh event leaves the title with no click action, and no RowClick is attached.
            if (b != null) b.onClick = new Button.ButtonClickedEvent();
        }

        // 左窗行
        private static void LRow(string label, ref float y, Action onClick, Color? color = null)
        {
            GameObject go = NewRow(RowPrefab, _leftContent, _colWidth, ref y);
            if (go == null) return;
            Bind(go, label, onClick, color, true);
        }

        // 开关行：读/写 ConfigEntry，状态直接显示在按钮上
        private static void ToggleRow(string label, ref float y, ConfigEntry<bool> entry, string tip = null)
        {
            // The state is read once at build time; a click writes the opposite of that snapshot
            // and rebuilds so the ON/OFF text updates.
            bool on = entry != null && entry.Value;
            string text = label + (on ? Lang.T("：开", " : ON") : Lang.T("：关", " : OFF"));
            LRow(text, ref y, () =>
            {
                if (entry != null) entry.Value = !on;
                Plugin.SaveConfig();
                Rebuild();
            }, on ? new Color(0.72f, 0.92f, 0.72f, 1f) : (Color?)null);
        }

        // 右窗行
        private static void RRow(string label, ref float y, float width, Action onClick, Color? color = null)
        {
            GameObject go = NewRow(RowPrefab, _rightContent, width, ref y);
            if (go == null) return;
            Bind(go, label, onClick, color);
        }

        private static void Bind(GameObject go, string label, Action onClick, Color? color, bool dragGuard = true)
        {
            // Rows are expected to hold their label at child 0.
            TextMeshProUGUI tmp = go.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            if (tmp != null)
            {
                tmp.text = label;
                if (color.HasValue) tmp.color = color.Value;
            }
            Button b = go.GetComponent<Button>();
            // The button's own click event is emptied; clicks are handled by RowClick.Tap instead,
            // so a row with a null onClick stays inert.
            if (b != null) b.onClick = new Button.ButtonClickedEvent();
            if (onClick == null) return;
            RowClick rc = go.GetComponent<RowClick>();
            // An existing RowClick is reused, so its Tap is replaced rather than a second
            // component added.
            if (rc == null) rc = go.AddComponent<RowClick>();
            rc.dragGuard = dragGuard;
            // Handler exceptions are logged instead of propagating out of the click.
            rc.Tap = () => { try { onClick(); } catch (Exception e) { Log.Error("行点击异常：" + e); } };
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            GameObject go = new GameObject(name, new Type[] { typeof(RectTransform) });
            RectTransform rt = go.GetComponent<RectTransform>();
            // Parenting without keeping world position lets the local layout values set by callers
            // apply directly.
            rt.SetParent(parent, false);
            return rt;
        }

        // 设置页窗口的可用宽高
        private static float PageWidth()
        {
            // Fallback order: laid-out width, then sizeDelta width, then the parent's width, then
            // 760.
            float w = _content.rect.width;
            if (w <= 1f) w = _content.sizeDelta.x;
            if (w <= 1f)
            {
                RectTransform p = _content.parent as RectTransform;
                if (p != null) w = p.rect.width;
            }
            return w > 1f ? w : 760f;
        }
        private static float PageHeight()
        {
            RectTransform p = _content.parent as RectTransform;
            // The parent panel's height comes first, then the content's own rect or sizeDelta,
            // then 430.
            if (p != null && p.rect.height > 1f) return p.rect.height; // 面板有多高就填多高
            float h = _content.rect.height;
            if (h <= 1f) h = _content.sizeDelta.y;
            return h > 1f ? h : 430f;
        }

        // 把内容区高度设回页面高度。
        public static void CommitLayout()
        {
            // Does nothing until a page has been built, because _content is null until then.
            if (_content != null) _content.sizeDelta = new Vector2(_content.sizeDelta.x, _pageHeight);
        }

        // 独立打开：先暂停，隔两帧再打开设置页并跳到存档分页。
        public static bool Open()
        {
            // Returns true as soon as the coroutine starts, before the menu is actually open.
            if (Plugin.Instance == null) return false;
            Plugin.Instance.StartCoroutine(OpenRoutine());
            return true;
        }

        private static IEnumerator OpenRoutine()
        {
            if (PauseHandler.main != null)
            {
                // Pause is toggled only when the game is not already paused, then two frames pass
                // before the pause handler's settings are opened.
                if (!PauseHandler.paused) PauseHandler.TogglePause(); // 已暂停就别再切一次
                yield return null;
                yield return null;
                if (PauseHandler.main != null) PauseHandler.main.Settings();
            }
            else
            {
                // 没有暂停处理器：直接在主画布下打开设置菜单。
                Transform parent = null;
                try
                {
                    // Without a pause handler, the main canvas of PreRunScript is tried first,
                    // then that of PlayerCamera.
                    if (PreRunScript.instance != null && PreRunScript.instance.mainCanvas != null)
                        parent = PreRunScript.instance.mainCanvas.transform;
                    else if (PlayerCamera.main != null && PlayerCamera.main.mainCanvas != null)
                        parent = PlayerCamera.main.mainCanvas.transform;
                }
                catch { }
                if (parent == null) { Ui.Notify("找不到 UI，无法打开存档页"); yield break; }
                SettingsMenu.OpenMenu(parent);
            }
            // Two more frames give SettingsMenu.instance time to exist before the save tab is
            // selected.
            yield return null;
            yield return null;

            // 直接落在存档分页上。
            if (SettingsMenu.instance != null)
            {
                try { SettingsMenu.instance.SelectTab(TabIndex); }
                catch (Exception e) { Log.Error("跳转存档页失败：" + e); }
            }
        }
    }
}
