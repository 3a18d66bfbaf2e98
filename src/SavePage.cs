/*
 * Builds a two-column save manager page, or a single-column options page, from cloned game rows
 * inside a SettingsMenu's content area. Each click handler changes static state such as _screen,
 * _selected, _batchMode or a confirmation flag, then calls Rebuild, which destroys every tracked
 * row and runs BuildPage again. Layout passes a running y offset through NewRow, which stacks rows
 * downward and records each one in _rows for the next teardown. Scroll positions saved at teardown
 * are restored one frame later, guarded by a generation counter. Only the language search list is
 * rebuilt in place, so its input keeps focus.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;

namespace SaveManager;

// 游戏自己的字体与颜色：克隆官方成品行（语言下拉同款行）保证字体/字距/尺寸
// 跟按钮、生存选项一致；列背景是几乎透明的底板，只用来接收滚轮/点击。
internal static class SavePage
{
    /// <summary>
    /// Holds the page root and every row made by NewRow; ClearRowsCore destroys all of them, so an
    /// object created outside NewRow or NewRect-with-page-parent is not removed by a rebuild.
    /// </summary>
    private static readonly List<GameObject> _rows = new();
    /// <summary>
    /// Ordinal comparison keeps slot names case-sensitive; the set is emptied whenever batch mode
    /// toggles or the mode filter switches, so it only holds names from the list being shown.
    /// </summary>
    private static readonly HashSet<string> _batchSel = new(StringComparer.Ordinal);  // 批量管理已勾选的(本模式)
    private const string RowPrefab = "Special/GameSettingLanguage";   // 可点行：← 主菜单那个，字体/边框一致
    private const string InputPrefab = "Special/GameSettingInt";      // 文本输入行：左标签+右输入框（现成带框输入样式）
    private const float LeftWidth = 196f;                            // 左栏宽度：常驻可点按钮
    private const float Gap = 8f;
    /// <summary>
    /// Fallback page height when neither the parent nor the content reports a usable height, and
    /// the starting value of _pageHeight.
    /// </summary>
    private const float MinPageHeight = 430f;

    // 文字颜色
    private static readonly Color GoldText = new(0.98f, 0.86f, 0.52f, 1f);      // 浅金：分节标题 / 当前项提示
    private static readonly Color DimText = new(0.72f, 0.72f, 0.68f, 1f);      // 灰：说明文字
    private static readonly Color DangerText = new(1.0f, 0.55f, 0.50f, 1f);    // 删除确认红
    private static readonly Color SoftText = new(0.86f, 0.90f, 0.98f, 1f);     // ★ 通用按钮偏白淡蓝——区别于这几个「状态有色」按钮

    private static RectTransform _content;
    private static RectTransform _leftContent;
    private static RectTransform _rightContent;
    private static ScrollRect _leftScroll;
    private static ScrollRect _rightScroll;
    private static SettingsMenu _menu;
    /// <summary>
    /// True while rows are torn down or built; the rename handler checks it so an end-edit event
    /// fired during teardown does not rename anything.
    /// </summary>
    private static bool _rebuilding;
    /// <summary>
    /// Incremented on every teardown; closures and coroutines capture it to tell whether the page
    /// they belong to still exists.
    /// </summary>
    private static int _pageGeneration;
    private static Screen _screen = Screen.Main;
    private static float _pageHeight = MinPageHeight;
    /// <summary>
    /// Normalized vertical scroll positions saved at teardown; 1 is the top in ScrollRect terms, so
    /// the first page shown starts scrolled to the top.
    /// </summary>
    private static float _keepLeft = 1f;
    private static float _keepRight = 1f;
    /// <summary>
    /// Name of the selected slot, or null; BuildRight clears it when the name is not in the list
    /// for the current mode.
    /// </summary>
    private static string _selected;
    private static bool _batchMode;
    /// <summary>
    /// Slot name armed for deletion; the delete button only deletes on a click while this equals
    /// _selected, otherwise it arms.
    /// </summary>
    private static string _confirmDelete;
    private static bool _confirmBatch;
    private static float _optY;                                                  // 选项页当前纵坐标
    private static float _colWidth = LeftWidth;                      // 最近一次 NewColumn 的列宽
    private static readonly HashSet<string> Folded = new();                      // 已折叠的设置分组
    private static string _langQuery = "";                                       // 语言/区域搜索关键字
    private static readonly List<GameObject> _langRows = new();                  // 当前渲染出的语言行

    // 存档列表是否显示沙盒模式：null=跟随当前是否沙盒（默认）；切换后可查看并读取另一种模式的存档。
    private static bool? _modeFilter;
    /// <summary>
    /// Example: with _modeFilter null and sandbox active this is true; after SwitchMode(false) it
    /// is false no matter what Sandbox.IsActive says.
    /// </summary>
    private static bool WantSandbox => _modeFilter ?? Sandbox.IsActive;

    /// <summary>主菜单入口同样独立开窗，不碰 SettingsMenu 的原版行/列表。</summary>
    public static bool Open() => SaveWindow.Open();

    /// <summary>供独立 SaveWindow 复用这套页面；调用时不改动任何游戏界面。</summary>
    public static void RenderStandalone(SettingsMenu menu)
    {
        if (menu == null || menu.content == null) return;
        _menu = menu;
        _content = menu.content;
        // Every open starts on the save list and follows the live sandbox state again, discarding
        // a filter chosen in an earlier session.
        _screen = Screen.Main;
        _modeFilter = null;
        try
        {
            _rebuilding = true;
            ClearRows();
            // Runs after ClearRows has emptied _rows, so every child currently under the content
            // transform is destroyed before BuildPage adds the new page root.
            ClearVanillaRows(menu);   // 共用 SettingsMenu 组件，先清掉它自己的设置行，避免残留
            BuildPage();
        }
        catch (Exception e) { Log.Error("渲染存档窗口失败：" + e); }
        finally { _rebuilding = false; }
    }


    /// <summary>
    /// Full teardown plus rebuild used by every click handler; errors are logged and the flag is
    /// reset in finally so a failed build does not leave the rename guard stuck.
    /// </summary>
    private static void Rebuild() { try { _rebuilding = true; ClearRows(); BuildPage(); } catch (Exception e) { Log.Error("重建存档页失败：" + e); } finally { _rebuilding = false; } }

    /// <summary>主窗口关闭时立即释放共享裸 SettingsMenu 引用和临时状态，避免延迟销毁误删稳定存档页。</summary>
    internal static void Release(SettingsMenu menu)
    {
        // Only the menu this page is bound to may release it, so a window closing late does not
        // wipe state belonging to a newer window.
        if (!ReferenceEquals(_menu, menu)) return;
        _rebuilding = true;
        try { ClearRows(); }
        finally
        {
            _rebuilding = false;
            // Dropping the references makes BuildPage and RestoreScroll return early until
            // RenderStandalone binds a menu again.
            _menu = null; _rightContent = null;_leftContent = null;_content = null;
            _screen = Screen.Main; _modeFilter = null;
            _selected = null; _batchMode = false; _batchSel.Clear(); _confirmDelete = null; _confirmBatch = false;
        }
    }

    private static void BuildPage()
    {
        // Width and height are measured on each build, so the page follows the current size of the
        // window.
        if (_menu == null || _menu.content == null) return;
        _content = _menu.content;
        float w = PageWidth();
        _pageHeight = PageHeight();

        var page = NewRect("SaveManager.Page", _content);
        // Top-center anchor and pivot make the page hang from the top of content, centered
        // horizontally.
        page.anchorMin = page.anchorMax = new Vector2(0.5f, 1f);
        page.pivot = new Vector2(0.5f, 1f);
        page.sizeDelta = new Vector2(w, _pageHeight);
        page.anchoredPosition = Vector2.zero;
        _rows.Add(page.gameObject);

        if (_screen == Screen.Options)
        {
            BuildOptions(page, w);
        }
        else
        {
            // Left column is fixed at 196 wide from x 0; the right column starts at 204 and takes
            // the rest, e.g. page width 760 gives a right column of 760 - 196 - 8 = 556.
            var left = NewColumn("Left", page, 0f, LeftWidth, out _leftScroll, out _leftContent);
            BuildLeft(left);
            var right = NewColumn("Right", page, LeftWidth + Gap, w - LeftWidth - Gap, out _rightScroll, out _rightContent);
            BuildRight(right);
        }

        // The settings content is resized to the page height, leaving its width untouched.
        _content.sizeDelta = new Vector2(_content.sizeDelta.x, _pageHeight);
        // The restore is tagged with the current generation; without a plugin instance to run the
        // coroutine, scroll positions are simply not restored.
        if (Plugin.Instance != null) Plugin.Instance.StartCoroutine(RestoreScroll(_pageGeneration));
    }

    /// <summary>
    /// Returns the viewport; the scrollable content comes back through the out parameter, stretched
    /// to the viewport width with zero height until the caller sets sizeDelta.y after laying out
    /// rows.
    /// </summary>
    private static RectTransform NewColumn(string name, RectTransform parent, float x, float width,
        out ScrollRect scroll, out RectTransform content)
    {
        var view = NewRect(name, parent);
        view.anchorMin = view.anchorMax = new Vector2(0f, 1f);
        view.pivot = new Vector2(0f, 1f);
        view.sizeDelta = new Vector2(width, _pageHeight);
        view.anchoredPosition = new Vector2(x, 0f);
        // LRow, Section and the option rows read this width, so rows built after a call to
        // NewColumn take that column's width; BuildRight passes its width explicitly instead.
        _colWidth = width;
        view.gameObject.AddComponent<RectMask2D>();
        var bg = view.gameObject.AddComponent<Image>();
        bg.color = new Color(0f, 0f, 0f, 0.001f);

        content = NewRect(name + ".Content", view);
        content.anchorMin = new Vector2(0f, 1f);
        content.anchorMax = new Vector2(1f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;
        content.sizeDelta = new Vector2(0f, 0f);

        scroll = view.gameObject.AddComponent<ScrollRect>();
        scroll.viewport = view;
        scroll.content = content;
        scroll.horizontal = false;
        scroll.vertical = true;
        // Clamped movement stops the content at its edges; only vertical scrolling is enabled,
        // with 40 units per wheel step.
        scroll.movementType = ScrollRect.MovementType.Clamped;
        scroll.scrollSensitivity = 40f;
        return view;
    }

    private static void ClearRows()
    {
        // Restores the caller's flag instead of forcing false, so a ClearRows inside Rebuild or
        // Release does not drop the guard before the rebuild finishes.
        var oldRebuilding = _rebuilding;
        _rebuilding = true;
        try { ClearRowsCore(); }
        finally { _rebuilding = oldRebuilding; }
    }

    private static void ClearRowsCore()
    {
        // Scroll positions are captured before the scroll rects are destroyed, for RestoreScroll
        // to reapply after the rebuild.
        if (_leftScroll != null) _keepLeft = _leftScroll.verticalNormalizedPosition;
        if (_rightScroll != null) _keepRight = _rightScroll.verticalNormalizedPosition;
        // Bumping the generation invalidates pending RestoreScroll coroutines and rename handlers
        // bound to the page being destroyed.
        _pageGeneration++;
        // Destroys in reverse creation order; null entries are skipped because Unity reports
        // destroyed objects as null.
        for (int i = _rows.Count - 1; i >= 0; i--)
        {
            if (_rows[i] != null) UnityEngine.Object.Destroy(_rows[i]);
        }
        _rows.Clear();
        // Language rows are already in _rows and destroyed above, so only their tracking list is
        // emptied here.
        LangPickerReset();                       // 顺带清掉语言列表行的记录
        _leftScroll = null; _rightScroll = null; _leftContent = null; _rightContent = null;
    }

    private static IEnumerator RestoreScroll(int generation)
    {
        // Waits one frame after the build before touching the new scroll rects.
        yield return null;
        // A newer rebuild or a Release in the meantime makes this restore stale, so it stops.
        if (generation != _pageGeneration || _menu == null) yield break;
        if (_leftScroll != null) _leftScroll.verticalNormalizedPosition = Mathf.Clamp01(_keepLeft);
        if (_rightScroll != null) _rightScroll.verticalNormalizedPosition = Mathf.Clamp01(_keepRight);
    }

    /// <summary>
    /// Reads SettingsMenu's private spawnedSettings list through reflection, destroys its rows,
    /// then removes any other children of content; any exception is only logged as a warning.
    /// </summary>
    private static void ClearVanillaRows(SettingsMenu menu)
    {
        try
        {
            // 首选：原版自己的行追踪表（只清它 spawn 的行）
            var fi = typeof(SettingsMenu).GetField("spawnedSettings", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            if (fi != null && fi.GetValue(menu) is List<GameObject> lst)
            {
                foreach (var go in lst) if (go != null) UnityEngine.Object.Destroy(go);
                lst.Clear();
            }
            // 再清 settings 容器下剩余的所有子级
            if (_content == null) return;
            // Iterates children in reverse so destroying one does not shift the indices still to
            // be visited.
            for (int i = _content.childCount - 1; i >= 0; i--)
            {
                var go = _content.GetChild(i).gameObject;
                // 只清非我们自己创建的行（_rows 里的首个 page 根）
                if (!_rows.Contains(go)) UnityEngine.Object.Destroy(go);
            }
            Log.Info("存档窗口：已清空原版设置行");
        }
        catch (Exception e) { Log.Warn("清空原版设置行失败：" + e.Message); }
    }

    // RectTransform 的本地布局尺寸；rect.width 可能短暂为 0，
    // 依次回退到 sizeDelta、父级宽度，最后才用 760。
    private static float PageWidth()
    {
        // Example: rect width 0 and sizeDelta.x 0 with a parent 900 wide gives 900; if all three
        // are at most 1, the page is 760 wide.
        float w = _content.rect.width;
        if (w <= 1f) w = _content.sizeDelta.x;
        if (w <= 1f)
        {
            var p = _content.parent as RectTransform;
            if (p != null) w = p.rect.width;
        }
        if (w <= 1f) w = 760f;
        return w;
    }

    /// <summary>
    /// Prefers the parent's height; example: parent 0, content rect 0 and sizeDelta.y 0 give
    /// MinPageHeight, 430.
    /// </summary>
    private static float PageHeight()
    {
        var p = _content.parent as RectTransform;
        if (p != null && p.rect.height > 1f) return p.rect.height;
        float h = _content.rect.height;
        if (h <= 1f) h = _content.sizeDelta.y;
        if (h <= 1f) h = MinPageHeight;
        return h;
    }

    private static void BuildOptions(RectTransform root, float width)
    {
        // 选项页占满整页宽度的单列。
        var left = NewColumn("Options", root, 0f, width, out _leftScroll, out _leftContent);
        // _optY is the shared running offset that Fold, BoolRow, IntRow, ChoiceRow and the
        // language picker all advance in order.
        _optY = 0f;
        var back = NewRow(RowPrefab, _leftContent, _colWidth, ref _optY);
        if (back != null)
            Bind(back, Lang.T("← 返回存档列表"), () => { _screen = Screen.Main; Rebuild(); }, GoldText);

        // Each Fold key's collapsed state lives in the static Folded set, so it survives rebuilds
        // and reopening; the lambda only runs when the group is expanded.
        Fold("behaviour", Lang.T("行为"), () => {
            BoolRow(Lang.T("游戏内读档"), Plugin.CfgInGameLoad);
            BoolRow(Lang.T("自动存档"), Plugin.CfgAutoSave);
            // Typed values outside 1 to 120 are clamped by IntRow before they are saved.
            IntRow(Lang.T("自动存档间隔"), Plugin.CfgAutoSaveMinutes, 1, 120);
        });
        Fold("worldgen", Lang.T("世界生成"), () => {
            // Only the number of choices is read; the label shows the current number and each
            // click cycles it.
            ChoiceRow(Lang.T("地形生成模式：1=SaveManager，2=原版"), Plugin.CfgTerrainGenerationMode, new[] { "1", "2" });
            BoolRow(Lang.T("启用 QoL 种子系统（仅模式 1）"), Plugin.CfgUseQoLSeedSystem);
            // LRow is passed ref _optY so this button stacks with the option rows instead of the
            // left column offset.
            LRow(Lang.T("查看当前种子（csseed）"), ref _optY, () => Ui.Notify(IndependentSeedSystem.GetSeedDescription()));
        });
        Fold("marking", Lang.T("存档标记"), () => {
            BoolRow(Lang.T("标记作弊（成就关闭）"), Plugin.CfgCheatMark);
            BoolRow(Lang.T("沙盒不标作弊"), Plugin.CfgSandboxNoCheat);
        });
        Fold("other", Lang.T("其它"), () => {
            BoolRow(Lang.T("联机允许存读档"), Plugin.CfgAllowMp);
            BoolRow(Lang.T("覆盖前保留上一档"), Plugin.CfgKeepBackup);
            BoolRow(Lang.T("绕过教程门禁"), Plugin.CfgBypassGate);
        });
        Fold("lang", Lang.T("界面"), () => {
            BoolRow(Lang.T("ESC 菜单「保存并退出」按钮"), Plugin.CfgEscQuit);
            BuildLangPicker();
        });
        // Content height is the last row bottom plus an 8 unit margin, so the column scrolls
        // exactly to the final row.
        if (_leftContent != null)
            _leftContent.sizeDelta = new Vector2(_leftContent.sizeDelta.x, _optY + 8f);
    }

    /// <summary>
    /// The header arrow shows the state; clicking toggles the key in Folded and rebuilds, which
    /// reruns the build callback only if it is now expanded.
    /// </summary>
    private static void Fold(string key, string title, Action build)
    {
        bool folded = Folded.Contains(key);
        var hd = NewRow(RowPrefab, _leftContent, _colWidth, ref _optY);
        if (hd != null)
            Bind(hd, (folded ? "▸ " : "▾ ") + title, () => { if (Folded.Contains(key)) Folded.Remove(key); else Folded.Add(key); Rebuild(); }, GoldText);
        if (!folded) build();
    }

        /// <summary>
        /// Clicking advances the value and wraps; with two choices 1 becomes 2 and 2 becomes 1,
        /// then the config is saved and the page rebuilt while staying on the options screen.
        /// </summary>
        private static void ChoiceRow(string label, ConfigEntry<int> entry, string[] choices)
    {
        if (entry == null || choices == null || choices.Length == 0) return;
        // A stored value out of range is shown clamped, e.g. 0 shows as 1 and 5 as 2, and the next
        // click continues from the clamped value.
        var cur = Mathf.Clamp(entry.Value, 1, choices.Length);
        var row = NewRow(RowPrefab, _leftContent, _colWidth, ref _optY);
        if (row == null) return;
        Bind(row, label + "  [" + cur + "]", () => {
            cur = cur >= choices.Length ? 1 : cur + 1;
            entry.Value = cur;
            Plugin.SaveConfig();
            _screen = Screen.Options;
            Rebuild();
        }, SoftText);
    }

    /// <summary>
    /// Uses the game's bool row, whose first child is the label and second the toggle; a toggle
    /// change is saved at once without rebuilding the page.
    /// </summary>
    private static void BoolRow(string label, ConfigEntry<bool> entry)
    {
        var row = NewRow("Special/GameSettingBool", _leftContent, _colWidth, ref _optY);
        if (row == null || entry == null) return;
        var text = Child(row, 0)?.GetComponent<TextMeshProUGUI>();
        if (text != null) text.text = label;
        var toggle = Child(row, 1)?.GetComponent<Toggle>();
        if (toggle != null)
        {
            // Setting the initial state without notification keeps the build itself from writing
            // or saving the config.
            toggle.SetIsOnWithoutNotify(entry.Value);
            // Only the ESC quit option needs the pause menu button refreshed, so the entry is
            // compared by reference.
            toggle.onValueChanged.AddListener(v => { entry.Value = v; Plugin.SaveConfig(); if (ReferenceEquals(entry, Plugin.CfgEscQuit)) PauseButton.Refresh(); });
        }
    }

    /// <summary>
    /// The suffix is translated and appended to the label; passing null leaves the label bare.
    /// </summary>
    private static void IntRow(string label, ConfigEntry<int> entry, int min, int max, string suffixKey = "（分钟）")
    {
        var row = NewRow(InputPrefab, _leftContent, _colWidth, ref _optY);
        if (row == null || entry == null) return;
        var text = Child(row, 0)?.GetComponent<TextMeshProUGUI>();
        if (text != null) text.text = label + (suffixKey != null ? Lang.T(suffixKey) : "");
        var input = Child(row, 1)?.GetComponent<TMP_InputField>();
        if (input == null) return;
        StretchInput(row);
        input.SetTextWithoutNotify(entry.Value.ToString());
        input.onEndEdit.AddListener(v => {
            // Text that does not parse keeps the current value, then clamping applies: "abc" keeps
            // the old value, "500" with range 1 to 120 becomes 120 and is written back into the
            // box.
            if (!int.TryParse(v, out var parsed)) parsed = entry.Value;
            parsed = Mathf.Clamp(parsed, min, max);
            input.SetTextWithoutNotify(parsed.ToString());
            entry.Value = parsed;
            Plugin.SaveConfig();
        });
    }

    // 克隆出来的输入框行记下原来的布局（窄的绝对宽度）。放进左豆腐块内容区后要让它 stretch 填满 —— 否则输入框斜着/破版。
    private static void StretchInput(GameObject row)
    {
        try
        {
            if (row == null || row.transform.childCount < 2) return;
            var box = row.transform.GetChild(1) as RectTransform;   // 输入框
            if (box == null) return;
            box.anchorMin = new Vector2(0.32f, 0f);
            box.anchorMax = new Vector2(1f, 1f);
            box.offsetMin = new Vector2(2f, 3f);
            box.offsetMax = new Vector2(-3f, -3f);
            box.pivot = new Vector2(0.5f, 0.5f);
        }
        catch (Exception e) { Log.Warn("输入框拉伸失败：" + e.Message); }
    }

    // 左栏：操作 / 批量管理 / 已选存档 / 进入设置 —— 全部用现成样式
    private static void BuildLeft(RectTransform column)
    {
        // y is this column's running offset; sandbox only decides whether the new-save button is
        // gold.
        float y = 0f;
        bool sandbox = Sandbox.IsActive;

        // ── 操作（菜单按钮）
        Section(Lang.T("操作"), ref y);
        // A null name is passed to DoSave, and the page is rebuilt so the new slot appears in the
        // list.
        LRow(Lang.T("＋ 新建存档"), ref y, () => { Ui.Notify(Plugin.DoSave(null, out var msg) ? msg : (Lang.T("存档失败：") + msg)); Rebuild(); },
            sandbox ? GoldText : default(Color?));
        // Quick load follows WantSandbox, so it reads from the list currently shown rather than
        // the live game mode.
        LRow(Lang.T("读取最近一档"), ref y, () => Ui.Notify(Plugin.DoQuickLoad(WantSandbox, out var msg) ? msg : (Lang.T("读档失败：") + msg)));
        LRow(Lang.T("打开文件夹"), ref y, () => {
            // The slot folder is created first so the file browser always has a folder to open;
            // any failure becomes a notification.
            try { if (!System.IO.Directory.Exists(Paths.SlotRoot)) System.IO.Directory.CreateDirectory(Paths.SlotRoot);
                PreRunScript.OpenInFileBrowser(Paths.SlotRoot); }
            catch (Exception e) { Ui.Notify(Lang.T("打开目录失败：") + e.Message); }
        });

        // ── 批量管理
        Section(Lang.T("管理", "Manage"), ref y);
        // Entering or leaving batch mode clears the ticked names and disarms the batch delete; the
        // count in brackets appears only while batch mode is on.
        LRow((_batchMode ? "▣ " : "▢ ") + Lang.T("批量管理") + (_batchMode ? $" ({_batchSel.Count})" : ""), ref y, () => {
            _batchMode = !_batchMode; _batchSel.Clear(); _confirmBatch = false; Rebuild();
        }, _batchMode ? GoldText : default(Color?));
        if (_batchMode)
        {
            LRow(Lang.T("全选"), ref y, () => ChangeBatchSelection(false));
            LRow(Lang.T("反选"), ref y, () => ChangeBatchSelection(true));
            // Two clicks are needed: the first only sets _confirmBatch and rebuilds in red, the
            // second deletes; ticking or unticking any row disarms it again.
            LRow((_confirmBatch ? Lang.T("确认删除所选（再点一次）") : Lang.T("删除所选")) + $" ({_batchSel.Count})", ref y, () => {
                if (_batchSel.Count == 0) { Ui.Notify(Lang.T("还没有勾选存档")); return; }
                if (!_confirmBatch) { _confirmBatch = true; Rebuild(); return; }
                int n = 0;
                // Iterates a snapshot list of the ticked names, and n counts only the deletes that
                // report success.
                foreach (var nm in new List<string>(_batchSel)) if (SlotStore.Delete(nm, out _)) n++;
                Ui.Notify(string.Format(Lang.T("已删除 {0} 个存档"), n));
                _batchSel.Clear(); _confirmBatch = false;
                // If the selected slot's folder is gone after the batch delete, the selection is
                // dropped so the selected-slot actions disappear.
                if (_selected != null && !System.IO.Directory.Exists(Paths.SlotDir(_selected))) _selected = null;
                Rebuild();
            }, _confirmBatch ? DangerText : default(Color?));
        }

        // ── 已选存档操作
        if (_selected != null && !_batchMode)
        {
            Section(Lang.T("已选存档"), ref y);
            LRow(Lang.T("读取此档"), ref y, () => Ui.Notify(Plugin.DoLoad(_selected, out var msg) ? msg : (Lang.T("读档失败：") + msg)));
            LRow(Lang.T("回滚上一档"), ref y, () => { Ui.Notify(SlotBackup.Restore(_selected, out var msg) ? (Lang.T("已回滚：") + _selected) : (Lang.T("回滚失败：") + msg)); Rebuild(); });
            // The button turns red only while the armed name matches the current selection;
            // selecting another row clears the arm in BuildSlotRow.
            bool confirming = _confirmDelete == _selected;
            LRow(confirming ? Lang.T("确认删除？再点一次") : Lang.T("删除此档"), ref y, () => {
                if (_confirmDelete != _selected) { _confirmDelete = _selected; Ui.Notify(Lang.T("再点一次「确认删除」才会真的删除")); Rebuild(); return; }
                Ui.Notify(SlotStore.Delete(_selected, out var msg) ? (Lang.T("已删除：") + _selected) : (Lang.T("删除失败：") + msg));
                _selected = null; _confirmDelete = null; Rebuild();
            }, confirming ? DangerText : default(Color?));
        }

        // ── 进入设置（垫在左栏底部）
        float bottomY = Mathf.Max(y + 8f, _pageHeight - 46f);
        var goOpt = NewRow(RowPrefab, _leftContent, _colWidth, ref bottomY);
        if (goOpt != null)
        {
            Bind(goOpt, Lang.T("设置"), () => { _screen = Screen.Options; Rebuild(); }, SoftText);
            var rect = goOpt.GetComponent<RectTransform>();
            if (rect != null && y + 8f <= _pageHeight - 46f) rect.anchoredPosition = new Vector2(rect.anchoredPosition.x, -(_pageHeight - 27f));  // 钉在列底部（行超过一页时留在最后一行之下）
        }
        // Content is at least one page tall, so the pinned settings button is always inside the
        // scrollable area.
        if (_leftContent != null) _leftContent.sizeDelta = new Vector2(_leftContent.sizeDelta.x, Mathf.Max(bottomY + 8f, _pageHeight));
    }

    // 右栏（剩余空间）：模式切换 + 存档列表
    private static void BuildRight(RectTransform column)
    {
        // The slot list is read once per build; the two mode buttons show per-mode counts, with a
        // filled circle and gold text on the active list.
        var slots = SlotStore.List();
        bool wantSandbox = WantSandbox;
        float w = column.sizeDelta.x;
        float y = 0f;

        // ── 游戏模式（沙盒/非沙盒互斥预设）：点哪个切到哪个存档列表（读/写都跟着它走）。
        // 每档都记着它是沙盒非沙盒（来路标签），切换不会误混。
        int nNormal = slots.Count(s => !s.sandbox), nSandbox = slots.Count(s => s.sandbox);
        RRow((wantSandbox ? "○ " : "● ") + Lang.T("游戏模式") + $"  ({nNormal})", ref y, w, () => SwitchMode(false), wantSandbox ? null : GoldText);
        RRow((wantSandbox ? "● " : "○ ") + Lang.T("沙盒模式") + $"  ({nSandbox})", ref y, w, () => SwitchMode(true), wantSandbox ? GoldText : null);

        // Keeps SlotStore's order and only the slots whose sandbox flag matches the chosen mode.
        var listed = slots.Where(s => s.sandbox == wantSandbox).ToList();

        // 当前选中档若不在本列表（另一种模式的档），清掉选中避免改名/删除/读档错位。
        if (_selected != null && listed.All(s => s.name != _selected)) _selected = null;

        // 已选时顶部改名框（必须用输入框样式；普通按钮长得像抄一遍名字）
        if (_selected != null) BuildRenameRow(listed, w, ref y);

        // Info rows get no click handler, so Bind leaves them inert.
        RRow(string.Format(Lang.T("共 {0} 档（无上限，按时间倒序）"), listed.Count), ref y, w, null, DimText);
        if (listed.Count == 0)
            RRow(Lang.T("（还没有存档：进游戏按 F5，或点左边「新建存档」）"), ref y, w, null, DimText);
        else
            foreach (var m in listed) BuildSlotRow(m, w, ref y);

        // 滚动内容高度取 max(实际, 页高)，保证列表不足一屏时右栏也铺满、不空一截
        if (_rightContent != null) _rightContent.sizeDelta = new Vector2(0f, Mathf.Max(y, _pageHeight));
    }

    /// <summary>全选(invert=false) / 反选(invert=true)：在当前模式的档之间操作。</summary>
    private static void ChangeBatchSelection(bool invert)
    {
        // Example: listed slots a, b, c with a ticked: select all ticks all three, invert ticks b
        // and c; either way the batch delete is disarmed.
        var names = new HashSet<string>(SlotStore.List().Where(s => s.sandbox == WantSandbox).Select(s => s.name), StringComparer.Ordinal);
        if (invert) names.ExceptWith(_batchSel);
        _batchSel.Clear(); _batchSel.UnionWith(names); _confirmBatch = false; Rebuild();
    }

    /// <summary>切换存档列表的模式过滤（非沙盒/沙盒两个互斥预设），清掉选中以免错位。</summary>
    private static void SwitchMode(bool sandbox)
    {
        // A non-null filter overrides the live sandbox state until RenderStandalone or Release
        // resets it to null.
        _modeFilter = sandbox;
        _selected = null; _batchSel.Clear(); _confirmBatch = false; _confirmDelete = null;
        Rebuild();
    }

    /// <summary>右栏顶部的改名行：左标签（已选：X）+ 右真正的输入框（复用 InputPrefab / GameSettingInt，能输入）。</summary>
    private static void BuildRenameRow(List<SlotMeta> slots, float w, ref float y)
    {
        // The selected name is captured at build time so the handler can tell whether the
        // selection changed before the edit ended.
        string oldName = _selected;
        var meta = slots.FirstOrDefault(s => s.name == oldName);
        // 标签行（提示当前选中）
        RRow(Lang.T("已选：") + _selected, ref y, w, null, GoldText);
        var row = NewRow(InputPrefab, _rightContent, w, ref y);
        if (row == null) return;
        try
        {
            var label = Child(row, 0)?.GetComponent<TextMeshProUGUI>();
            if (label != null) label.text = Lang.T("新名字");
            var input = Child(row, 1)?.GetComponent<TMP_InputField>();
            if (input == null) return;
            StretchInput(row);                                  // 克隆出来的输入框被复位成绝对小条 → 拉伸填满右栏
            input.contentType = TMP_InputField.ContentType.Standard;
            // Single-line input with at most 80 characters.
            input.characterLimit = 80;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.SetTextWithoutNotify(meta == null ? oldName : meta.name);
            // The page generation is captured so an edit ending after a rebuild is recognised as
            // belonging to a destroyed page.
            int generation = _pageGeneration;
            input.onEndEdit.AddListener(v => {
                // End-edit also fires when the field loses focus, including during teardown, so it
                // is ignored while rebuilding, on a stale page, after the selection changed, or
                // once the field is gone or inactive.
                if (_rebuilding || generation != _pageGeneration || _selected != oldName ||
                    input == null || !input.gameObject.activeInHierarchy) return;
                try
                {
                    // Leaving the text unchanged does nothing, so merely focusing and leaving the
                    // field never calls Rename.
                    if (string.Equals(v, oldName, StringComparison.Ordinal)) return;
                    if (!SlotStore.Rename(oldName, v, out var msg)) { Ui.Notify(Lang.T("改名失败：") + msg); return; }
                    Ui.Notify(Lang.T("已改名：") + v);
                    // Selection moves to the name as Paths.SafeName normalises it, falling back to
                    // the old name if that returns null.
                    _selected = Paths.SafeName(v) ?? oldName;
                    Rebuild();
                }
                catch (Exception e) { Log.Error("改名异常：" + e); }
            });
        }
        catch (Exception ex) { Log.Warn("改名输入行失败：" + ex.Message); }
    }

    /// <summary>
    /// A click either toggles the slot in the batch set and disarms the batch delete, or selects it
    /// and clears any armed delete, then rebuilds.
    /// </summary>
    private static void BuildSlotRow(SlotMeta m, float w, ref float y)
    {
        // The prefix is a checkbox in batch mode, an arrow on the selected slot, or an em space
        // that keeps names aligned.
        string mark = _batchMode ? (_batchSel.Contains(m.name) ? "☑ " : "☐ ") : (m.name == _selected ? "▶ " : "\u2003");
        // A mode value of "mp" shows the multiplayer label, anything else single player; sandbox
        // and cheat flags are appended.
        string mode = m.mode == "mp" ? Lang.T("联机") : Lang.T("单人");
        if (m.sandbox) mode += Lang.T("·沙盒");
        if (m.cheated) mode += Lang.T("·作弊");
        RRow(string.Format(Lang.T("{0}{1}\u2003底层 {2} · {3} · {4}件 · {5}"), mark, m.name, m.biome, m.DurationText(), m.itemCount, mode), ref y, w, () => {
            if (_batchMode)
            {
                if (_batchSel.Contains(m.name)) _batchSel.Remove(m.name); else _batchSel.Add(m.name);
                _confirmBatch = false;
            }
            else
            {
                _selected = m.name;
                _confirmDelete = null;
            }
            Rebuild();
        });
    }

    // ================= 语言设置（区域搜索选择器） =================
    private static bool _langOpen;
    /// <summary>
    /// Y offset just below the search box; RebuildLangRows restarts from here on every keystroke.
    /// </summary>
    private static float _langListBaseY;                                  // 语言选项在左栏的起始纵坐标

    /// <summary>语言行：展开后搜一个框 + 跟随现成输入框样式一致的语言行。</summary>
    private static void BuildLangPicker()
    {
        // In auto mode the header shows the follow-game label with the language currently resolved
        // in brackets.
        string sel = Lang.Mode == "auto" ? Lang.T("跟随游戏") + " (" + Lang.CurrentName + ")" : Lang.CurrentName;
        LRow(Lang.T("语言") + "：" + sel + (_langOpen ? "   ▴" : "   ▾"), ref _optY, () => {
            // Opening the list always starts with an empty search.
            _langOpen = !_langOpen; if (_langOpen) _langQuery = "";
            Rebuild();
        }, _langOpen ? GoldText : default(Color?));
        if (!_langOpen) return;

        // 搜索框：跟现成游戏行一样，左标签「搜索」+ 右真正的输入框（复用 InputPrefab / GameSettingInt）
        var row = NewRow(InputPrefab, _leftContent, _colWidth, ref _optY);   // 现成带框输入行
        if (row != null)
        {
            try
            {
                var label = Child(row, 0)?.GetComponent<TextMeshProUGUI>();
                if (label != null) label.text = Lang.T("搜索");
                var input = Child(row, 1)?.GetComponent<TMP_InputField>();
                if (input != null)
                {
                    StretchInput(row);                               // 克隆出来的输入框被复位成绝对小条 → 拉伸填满左栏
                    input.contentType = TMP_InputField.ContentType.Standard;
                    input.characterLimit = 24;
                    input.lineType = TMP_InputField.LineType.SingleLine;
                    try { if (input.placeholder is TextMeshProUGUI ph) ph.text = Lang.T("输入关键字…"); } catch { }
                    input.SetTextWithoutNotify(_langQuery);
                    // Any runtime listeners already on the field are dropped, so a keystroke runs
                    // only the handler added next.
                    input.onValueChanged.RemoveAllListeners();
                    // Each keystroke updates the query and rebuilds just the language rows,
                    // leaving the search field and its focus in place.
                    input.onValueChanged.AddListener(v => { _langQuery = v ?? ""; RebuildLangRows(); });
                }
            }
            catch (Exception ex) { Log.Warn("语言搜索框失败：" + ex.Message); }
        }
        // Must be recorded after the search row is placed so results start below it.
        _langListBaseY = _optY;
        RebuildLangRows();
    }

    /// <summary>搜索框输入后只重建语言行（不重建整页，保留焦点不被 Rebuild 打断）。</summary>
    private static void RebuildLangRows()
    {
        // 清掉旧的语言行（同时从 _rows 里移除）
        for (int i = 0; i < _langRows.Count; i++)
        {
            var go = _langRows[i];
            _rows.Remove(go);
            if (go != null) UnityEngine.Object.Destroy(go);
        }
        _langRows.Clear();
        if (_leftContent == null) return;
        float y = _langListBaseY;
        // The query is trimmed and lowercased once; LangHit relies on it already being lowercase.
        string q = (_langQuery ?? "").Trim().ToLowerInvariant();
        // The auto entry also matches "auto follow", so typing "fol" finds it.
        if (LangHit(q, "auto", Lang.T("跟随游戏") + " auto follow"))
            AddLangRow("auto", Lang.T("跟随游戏"), ref y);
        // Reads all Lang.Count entries of Lang.Codes and Lang.Names, with Lang.SearchKey adding
        // extra text to match for each.
        for (int i = 0; i < Lang.Count; i++)
            if (LangHit(q, Lang.Codes[i], Lang.Names[i] + " " + Lang.SearchKey(i)))
                AddLangRow(Lang.Codes[i], Lang.Names[i], ref y);
        // If no row was added y has not moved, so a single note row reports no match.
        if (y <= _langListBaseY + 1f) AddLangNote(Lang.T("（没有匹配的语言）"), ref y);
        // _optY and the content height follow the new list length, since the picker sits at the
        // end of the options page.
        _optY = y;
        _leftContent.sizeDelta = new Vector2(_leftContent.sizeDelta.x, _optY + 8f);
    }

    /// <summary>
    /// An empty query matches everything; the code is matched ignoring case, and the text is
    /// lowercased and compared ordinally because the query is already lowercase.
    /// </summary>
    private static bool LangHit(string q, string code, string text)
    {
        if (string.IsNullOrEmpty(q)) return true;
        if (code != null && code.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0) return true;
        if (string.IsNullOrEmpty(text)) return false;
        return text.ToLowerInvariant().IndexOf(q, StringComparison.Ordinal) >= 0;
    }

    private static void AddLangRow(string code, string label, ref float y)
    {
        // The current choice is compared ignoring case and drawn with a filled marker in gold.
        bool cur = string.Equals(Lang.Mode, code, StringComparison.OrdinalIgnoreCase);
        var row = NewRow(RowPrefab, _leftContent, _colWidth, ref y);
        if (row == null) return;
        _langRows.Add(row);
        Bind(row, (cur ? "● " : "○ ") + label, () => {
            // Choosing a language saves it, invalidates Lang's cached state, refreshes the menu
            // tooltip and pause button, closes the picker and rebuilds so every label is
            // retranslated.
            Plugin.CfgLang.Value = code; Plugin.SaveConfig(); Lang.Invalidate(); MenuButton.RefreshTooltip(); PauseButton.Refresh();
            _langOpen = false; _langQuery = ""; Rebuild();
        }, cur ? GoldText : default(Color?));
    }

    /// <summary>
    /// A dim label row with its click event replaced and no RowClick attached, so it cannot be
    /// clicked; it is tracked in _langRows so the next search removes it.
    /// </summary>
    private static void AddLangNote(string text, ref float y)
    {
        var row = NewRow(RowPrefab, _leftContent, _colWidth, ref y);
        if (row == null) return;
        _langRows.Add(row);
        var label = Child(row, 0)?.GetComponent<TextMeshProUGUI>();
        if (label != null) { label.text = text; label.color = DimText; }
        var b = row.GetComponent<Button>();
        if (b != null) b.onClick = new Button.ButtonClickedEvent();
    }

    private static void LangPickerReset() { _langRows.Clear(); }

    // ---- 行 / 标签 / 样式 ----
    //
    // 行用 Special/GameSettingLanguage（游戏自己用来切语言的那一行，能点）。
    // 语言选项列表里放的行也是它。
    // 需要输入文字的地方（改名、语言搜索、自动存档间隔）用 Special/GameSettingInt 的带框输入行。

    private static Transform Child(GameObject go, int index)
    {
        // Returns null when the object is missing or has no child at that index, and turns any
        // exception into null.
        try { return go != null && go.transform.childCount > index ? go.transform.GetChild(index) : null; }
        catch { return null; }
    }

    /// <summary>给行打标签 + 点击回调（同时去掉克隆出来的原版点击）。color=null 用游戏默认色。
    /// dragGuard 交给 RowClick，用于防误触。</summary>
    private static void Bind(GameObject go, string label, Action onClick, Color? color, bool dragGuard = true)
    {
        // The cloned Button's click event is replaced with an empty one, so clicks reach only
        // RowClick.Tap; a null onClick leaves the row inert.
        if (go == null) return;
        var text = Child(go, 0)?.GetComponent<TextMeshProUGUI>();
        if (text != null) { text.text = label; if (color.HasValue) text.color = color.Value; }
        var btn = go.GetComponent<Button>();
        if (btn != null) btn.onClick = new Button.ButtonClickedEvent();
        if (onClick != null)
        {
            var rc = go.GetComponent<RowClick>();
            // An existing RowClick is reused, so binding the same row again replaces its Tap
            // instead of stacking handlers.
            if (rc == null) rc = go.AddComponent<RowClick>();
            rc.dragGuard = dragGuard;
            // Exceptions from the handler are logged, so a failing action does not escape the
            // click.
            rc.Tap = () => { try { onClick(); } catch (Exception e) { Log.Error("行点击异常：" + e); } };
        }
    }

    /// <summary>
    /// Example: y 0 and a 44 unit row put the row center at -22 and advance y to 46; a prefab
    /// height of at most 1 falls back to 44.
    /// </summary>
    private static GameObject NewRow(string prefab, RectTransform parent, float width, ref float y)
    {
        if (parent == null) return null;
        GameObject row;
        // On a null parent or a failed clone this returns null without advancing y, so the next
        // row takes the same slot.
        try { row = Utils.Create(prefab, parent); }
        catch (Exception e) { Log.Warn("生成行失败 [" + prefab + "]：" + e.Message); return null; }
        if (row == null) return null;
        var rect = row.GetComponent<RectTransform>();
        if (rect != null)
        {
            float rowH = rect.sizeDelta.y > 1f ? rect.sizeDelta.y : 44f;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.sizeDelta = new Vector2(width, rowH);
            // With a center pivot the row's position is half its height below the running offset.
            rect.anchoredPosition = new Vector2(0f, -(y + rowH * 0.5f));
            y += rowH + 2f;
        }
        _rows.Add(row);
        return row;
    }

    private static RectTransform NewRect(string name, Transform parent)
    {
        var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
        // Passing false keeps the new rect's local values instead of preserving its world
        // position.
        rect.SetParent(parent, false);
        return rect;
    }

    /// <summary>
    /// A gold heading built from the clickable row with its click event cleared and no RowClick, so
    /// it does not respond.
    /// </summary>
    private static void Section(string title, ref float y)
    {
        var row = NewRow(RowPrefab, _leftContent, _colWidth, ref y);
        if (row == null) return;
        var text = Child(row, 0)?.GetComponent<TextMeshProUGUI>();
        if (text != null) { text.text = title; text.color = GoldText; }
        var btn = row.GetComponent<Button>();
        if (btn != null) btn.onClick = new Button.ButtonClickedEvent();
    }

    // ---- 两种布局的行 ----
    private static void LRow(string label, ref float y, Action onClick, Color? color = null) { var row = NewRow(RowPrefab, _leftContent, _colWidth, ref y); if (row != null) Bind(row, label, onClick, color); }
    private static void RRow(string label, ref float y, float width, Action onClick, Color? color = null) { var row = NewRow(RowPrefab, _rightContent, width, ref y); if (row != null) Bind(row, label, onClick, color); }

    /// <summary>
    /// Private nested enum named Screen; inside this class it hides UnityEngine.Screen. Main is the
    /// two-column save list, Options the single-column settings page.
    /// </summary>
    private enum Screen
    {
        Main,
        Options,
    }
}
