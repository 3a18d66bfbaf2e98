/*
 * Binds keybind, slot, UI, compatibility and autosave settings, applies Harmony patches, and runs
 * a timed autosave check every frame. Saving and loading, shared by hotkeys and the save page, go
 * through SlotStore. A load first checks that the slot's sandbox flag matches the current mode. A
 * coroutine then returns to the main menu if a run is active, lays out the slot with PrepareLoad,
 * and starts the run through PreRunScript.LoadRun, or through a reflection-driven direct load when
 * the basic tutorial flag is unset and the bypass is on. Small helper classes handle logging,
 * sandbox detection and on-screen notices.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SaveManager
{
    /// <summary>
    /// SM（Save Manager）—— 多存档系统。
    ///
    /// 工作方式：
    ///   存入：SlotStore.Capture 把当前存档收进 SaveSlots/<slot>/
    ///   读出：已在局里 → 回主菜单 → SlotStore.PrepareLoad 铺档 → PreRunScript.LoadRun()
    /// </summary>
    [BepInPlugin(Guid, "SM (Save Manager)", VersionStr)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "dalvivex.savemanager";
        public const string VersionStr = "0.4.6";

        /// <summary>
        /// Set in Awake; DoLoad and RawLoad start their coroutines on it, so both depend on Awake
        /// having run.
        /// </summary>
        internal static Plugin Instance;

        // ---------- 配置 ----------
        internal static ConfigEntry<KeyCode> CfgKeySave;
        internal static ConfigEntry<KeyCode> CfgKeyPanel;
        internal static ConfigEntry<KeyCode> CfgKeyLoad;

        internal static ConfigEntry<bool> CfgCheatMark;
        internal static ConfigEntry<bool> CfgSandboxNoCheat;
        internal static ConfigEntry<bool> CfgInGameLoad;
        internal static ConfigEntry<bool> CfgAllowMp;
        internal static ConfigEntry<bool> CfgKeepBackup;
        internal static ConfigEntry<bool> CfgBypassGate;
        internal static ConfigEntry<bool> CfgAutoSave;
        internal static ConfigEntry<int>  CfgAutoSaveMinutes;
        internal static ConfigEntry<string> CfgRootDir;

        /// <summary>界面语言：auto=跟随游戏 / zh / en。</summary>
        internal static ConfigEntry<string> CfgLang;

        /// <summary>
        /// Unscaled seconds since the last autosave; it is zeroed whenever no world is loaded, so
        /// each run starts a fresh interval.
        /// </summary>
        private float _autoTimer;

        // ---------- 生命周期 ----------
        private void Awake()
        {
            Instance = this;
            // Initialised before anything else so that messages logged during Awake go to the
            // BepInEx log instead of the Debug fallback.
            Log.Init(Logger);

            // —— 键位 ——
            CfgKeySave  = Config.Bind("键位 Keybinds", "QuickSave", KeyCode.F5, "游戏内随时存一个新槽");
            CfgKeyLoad  = Config.Bind("键位 Keybinds", "QuickLoad", KeyCode.F9, "读最近一次存档（需启用 ExperimentalInGameLoad）");
            CfgKeyPanel = Config.Bind("键位 Keybinds", "Panel", KeyCode.F8, "打开设置菜单里的「存档」分页");

            // —— 存档语义 ——
            CfgCheatMark = Config.Bind("存档 Slot", "MarkCheatedSave", false,
                "存档时把本局标记为 cheated（原版语义：成就关闭到重启）。默认关。");
            CfgSandboxNoCheat = Config.Bind("存档 Slot", "SandboxNoCheatMark", true,
                "沙盒模式里不标记作弊（沙盒本身就允许随便用控制台）。");
            CfgAllowMp = Config.Bind("存档 Slot", "AllowInMultiplayer", true,
                "联机时也允许存/读档（会连同 mp_save 一起收进槽里）。");
            CfgKeepBackup = Config.Bind("存档 Slot", "KeepLastBackup", true,
                "覆盖同名槽前，把上一份挪进 backup/。");

            // —— 界面 ——
            CfgLang = Config.Bind("界面 UI", "Language", "auto",
                "界面语言：auto=跟随游戏 / zh=中文 / en=English");

            // —— 兼容 ——
            CfgRootDir = Config.Bind("存档 Slot", "SlotRootOverride", "",
                "留空 = 游戏存档目录下的 SaveSlots\\。");
            CfgBypassGate = Config.Bind("兼容 Compatibility", "BypassTutorialGate", true,
                "没做完基础教程(didbasiccourse)时也允许读档：跳过原版「先做教程」的拦截，直接铺档读。沙盒/教程玩家需要。");
            CfgInGameLoad = Config.Bind("兼容 Compatibility", "ExperimentalInGameLoad", true,
                "允许游戏内直接读档：存档页点「读取此档」/ F9 会自动回主菜单→铺档→继续。默认开。");

            CfgAutoSave = Config.Bind("自动存档 AutoSave", "Enabled", false, "定时自动存一个新槽（默认关）");
            CfgAutoSaveMinutes = Config.Bind("自动存档 AutoSave", "Minutes", 5, "自动存档间隔（分钟）");

            // A patch failure is only logged, not rethrown, so config binding and the hotkey and
            // autosave logic stay active even without the patches.
            try
            {
                new Harmony(Guid).PatchAll();
                Log.Info("Harmony 补丁已打上");
            }
            catch (Exception e)
            {
                Log.Error("Harmony 补丁失败：" + e);
            }

            Log.Info("存档根目录：" + Paths.SlotRoot);
            Log.Info("联机存档目录存在：" + Paths.MpPresent);
        }

        private void Update()
        {
            // While autosave is disabled the timer is left untouched, so re-enabling it resumes
            // from the previous count instead of zero.
            if (CfgAutoSave == null || !CfgAutoSave.Value) return;
            if (!SlotStore.InWorld) { _autoTimer = 0f; return; }
            // Unscaled delta keeps counting even when Time.timeScale is 0.
            _autoTimer += Time.unscaledDeltaTime;
            // Values below 1 are clamped to 1, so Minutes = 0 or -3 gives a 60 s interval, and 5
            // gives 300 s.
            float span = Mathf.Max(1, CfgAutoSaveMinutes.Value) * 60f;
            if (_autoTimer < span) return;
            // The timer is reset before capturing, so a failed capture waits a full interval
            // before retrying instead of retrying every frame.
            _autoTimer = 0f;

            // No name is passed; the slot name actually used comes back through slot for the
            // notice.
            if (!SlotStore.Capture(null, out var slot, out var msg))
            {
                Log.Warn("自动存档失败：" + msg);
                return;
            }
            Ui.Notify("已自动存档：" + slot);
        }

        // ============================================================
        //  动作（被 SavePage（面板按钮）与热键共用）
        // ============================================================
        internal static bool MpAllowed => CfgAllowMp == null || CfgAllowMp.Value;

        /// <summary>把配置写回该插件自己的文件。</summary>
        public static void SaveConfig()
        {
            // Failures are only warned about; callers get no signal that the config was not
            // written.
            try { if (Instance != null && Instance.Config != null) Instance.Config.Save(); }
            catch (Exception e) { Log.Warn("保存配置失败：" + e.Message); }
        }

        /// <summary>
        /// On failure the message from Capture is returned unchanged and nothing is shown; on
        /// success it is replaced with the slot name and also shown via Ui.Notify.
        /// </summary>
        public static bool DoSave(string name, out string message)
        {
            if (!SlotStore.Capture(name, out var slot, out message))
                return false;
            message = "已存档：" + slot;
            Ui.Notify(message);
            return true;
        }

        /// <summary>
        /// Checks the name, then that the slot folder exists, then the mode, then in-game
        /// permission. After that it only starts LoadRoutine, so true means the load began, not
        /// that it succeeded; later failures surface only through Ui.Notify.
        /// </summary>
        public static bool DoLoad(string slotName, out string message)
        {
            if (string.IsNullOrEmpty(slotName)) { message = "没有选中存档槽"; return false; }
            if (!Directory.Exists(Paths.SlotDir(slotName))) { message = "槽不存在：" + slotName; return false; }

            // 读档必须校验模式。
            var meta = SlotStore.ReadMeta(slotName);
            // A slot with no readable meta counts as non-sandbox, so it can only be loaded outside
            // sandbox.
            bool slotSandbox = meta != null && meta.sandbox;
            if (slotSandbox != Sandbox.IsActive)
            {
                message = slotSandbox ? "这是沙盒存档，只能在沙盒场地里读" : "这是实机存档，沙盒场地里读不了";
                return false;
            }

            // This gate applies only inside a world; from the main menu a load proceeds whatever
            // ExperimentalInGameLoad says.
            if (SlotStore.InWorld)
            {
                if (CfgInGameLoad == null || !CfgInGameLoad.Value)
                {
                    message = "游戏内读档没开（ExperimentalInGameLoad=false）：先在暂停菜单里选档";
                    return false;
                }
            }
            message = "正在读档：" + slotName;
            Instance.StartCoroutine(LoadRoutine(slotName));
            return true;
        }

        public static bool DoQuickLoad(out string message)
        {
            // 模式过滤：沙盒场地不能读实机存档，实机局也不能读沙盒档
            bool sandbox = Sandbox.IsActive;
            // Takes the first slot of the current mode in the order SlotStore.List returns them.
            var cand = SlotStore.List().Where(s => s.sandbox == sandbox).ToList();
            if (cand.Count == 0) { message = "当前模式还没有任何存档槽"; return false; }
            return DoLoad(cand[0].name, out message);
        }

        public static void OpenSavePage()
        {
            SavePage.Open();
        }

        // ============================================================
        //  真正的读档流程
        //
        //  已进局时：先回主菜单，再铺档并触发 PreRunScript.LoadRun()
        // ============================================================
        private static IEnumerator LoadRoutine(string slotName)
        {
            // ---- 还在局里：先回主菜单再读 ----
            if (SlotStore.InWorld)
            {
                try
                {
                    // The pause is lifted before leaving for the menu; a failure here is only
                    // warned about and the load continues.
                    if (PauseHandler.main != null && PauseHandler.paused) PauseHandler.TogglePause();
                }
                catch (Exception e) { Log.Warn("解除暂停失败：" + e.Message); }

                // The current instance is remembered so the wait below can tell a freshly created
                // menu instance from the old one still alive.
                var oldPre = PreRunScript.instance;
                {
                    try { PlayerCamera.main.ToMainMenu(); }
                    catch (Exception e) { Log.Error("回主菜单失败：" + e.Message); }

                    // 等新的 PreRunScript 出现（最多 12 秒）。
                    float waited = 0f;
                    // Waits up to 12 s of unscaled time; on timeout it still goes on to
                    // PrepareLoad, and a missing instance is caught by the null check further
                    // down.
                    while (waited < 12f)
                    {
                        var now = PreRunScript.instance;
                        if (now != null && now != oldPre) break;
                        waited += Time.unscaledDeltaTime;
                        yield return null;
                    }

                    Log.Info("等主菜单结束，等待 " + waited.ToString("0.0") + "s");
                    // Two more frames pass after the new instance appears before any slot files
                    // are laid out.
                    yield return null;
                    yield return null;
                }
            }

            // If the slot cannot be laid out, neither loadedRun nor any load path is touched.
            if (!SlotStore.PrepareLoad(slotName, out var err))
            {
                Log.Error(err);
                Ui.Notify("读档失败：" + err);
                yield break;   // ★ 铺档失败就不 LoadRun
            }

            // Set after the files are in place and before either LoadRun or RawLoad, so both paths
            // see it.
            SaveSystem.loadedRun = true;

            // Read again here because the instance may have changed during the return to the menu.
            var pre = PreRunScript.instance;
            if (pre == null)
            {
                Log.Error("找不到 PreRunScript.instance");
                Ui.Notify("读档失败：找不到主菜单脚本");
                yield break;
            }

            // ★ 没做完基础教程时，按 BypassTutorialGate 决定拦下还是走直连读档。
            if (PlayerPrefs.GetInt("didbasiccourse") == 0)
            {
                // A missing config entry counts as no bypass, so the vanilla block applies.
                if (CfgBypassGate == null || !CfgBypassGate.Value)
                {
                    Ui.Notify("原版要求先做完基础教程才能读档（BypassTutorialGate 可关掉这条限制）");
                    yield break;
                }
                Ui.Notify("没做完基础教程 → 走直连读档");
                RawLoad(pre);
                yield break;
            }

            try
            {
                // An exception is only logged; the final log line below still runs.
                pre.LoadRun();
            }
            catch (Exception e)
            {
                Log.Error("LoadRun 抛异常：" + e);
            }

            Log.Info("已触发读档：" + slotName);
        }

        /// <summary>
        /// 直连读档 —— 不调 pre.LoadRun()，自己接管最后几步：
        ///   savedCharacter → characterSelected，置 startedLoading，
        ///   关掉教程提醒和开局设置界面，然后切到 SampleScene。
        ///
        /// ★ 不在这里碰存档文件 —— 铺档已由 PrepareLoad 事先做完且成功才会走到这里。
        /// </summary>
        private static void RawLoad(PreRunScript pre)
        {
            // The fields used here are read and written by reflection, including the non-public
            // ones.
            var t = typeof(PreRunScript);
            try
            {
                var fLoaded = t.GetField("savedCharacter",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                var fSel = t.GetField("characterSelected",
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                // Copies the instance's savedCharacter into the static characterSelected; it is
                // skipped if either field is not found.
                if (fLoaded != null && fSel != null)
                    fSel.SetValue(null, fLoaded.GetValue(pre));

                var fStarted = t.GetField("startedLoading",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                // startedLoading is set to true on this instance.
                if (fStarted != null) fStarted.SetValue(pre, true);

                if (pre.tutorialWarning != null) pre.tutorialWarning.SetActive(false);
                if (pre.runSettingsScreen != null) pre.runSettingsScreen.SetActive(false);
            }
            catch (Exception e)
            {
                Log.Warn("直连读档准备失败：" + e.Message);
            }

            // Runs even if the reflection steps above threw, because that catch only warns.
            Instance.StartCoroutine(SceneLoadRoutine());
        }

        private static IEnumerator SceneLoadRoutine()
        {
            // Starts the fade; a missing or throwing GlobalDark is ignored.
            try { if (GlobalDark.main != null) GlobalDark.main.Darken(); } catch { }
            float t = 0f;
            // Waits while the fade reports darkening, for at most 6 s; if GlobalDark is absent or
            // throws, the scene loads on the first pass.
            while (t < 6f)
            {
                bool dark = false;
                try { dark = GlobalDark.main != null && GlobalDark.main.IsDarkening(); } catch { }
                if (!dark) break;
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            SceneManager.LoadScene("SampleScene");
        }
    }

    /// <summary>
    /// Writes to the BepInEx source once Init has run; before that it falls back to Unity's Debug
    /// with an "[SM]" prefix.
    /// </summary>
    internal static class Log
    {
        private static BepInEx.Logging.ManualLogSource _src;
        public static void Init(BepInEx.Logging.ManualLogSource src) => _src = src;
        public static void Info(string m)  { if (_src != null) _src.LogInfo(m);    else Debug.Log("[SM] " + m); }
        public static void Warn(string m)  { if (_src != null) _src.LogWarning(m); else Debug.LogWarning("[SM] " + m); }
        public static void Error(string m) { if (_src != null) _src.LogError(m);   else Debug.LogError("[SM] " + m); }
    }

    /// <summary>
    /// 沙盒检测：看 TutorialHandler.main.activeCourse 的名字里是否含 sandbox。
    /// </summary>
    internal static class Sandbox
    {
        /// <summary>
        /// Gets TutorialHandler.main and its activeCourse by reflection and matches "sandbox"
        /// case-insensitively in the course's LocaleName, so a name like "Sandbox Arena" counts.
        /// Any missing piece or exception yields false, so such cases are treated as a real run.
        /// </summary>
        public static bool IsActive
        {
            get
            {
                try
                {
                    var ht = typeof(TutorialHandler);
                    var fMain = ht.GetField("main", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    var main = fMain != null ? fMain.GetValue(null) as UnityEngine.Object : null;
                    if (main == null) return false;

                    var fCourse = ht.GetField("activeCourse", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                    if (fCourse == null) return false;
                    var course = fCourse.GetValue(main) as TutorialCourse;
                    if (course == null) return false;

                    var name = course.LocaleName();
                    return !string.IsNullOrEmpty(name) && name.IndexOf("sandbox", StringComparison.OrdinalIgnoreCase) >= 0;
                }
                catch (Exception e)
                {
                    Log.Warn("沙盒检测失败：" + e.Message);
                    return false;
                }
            }
        }
    }

    internal static class Ui
    {
        /// <summary>
        /// Always writes to the log first; on-screen output happens only when
        /// ConsoleScript.instance is set and a LogToConsole(string) method exists. Reflection
        /// errors are swallowed.
        /// </summary>
        public static void Notify(string msg)
        {
            Log.Info(msg);
            try
            {
                var t = typeof(ConsoleScript);
                var f = t.GetField("instance", System.Reflection.BindingFlags.Static |
                    System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                var inst = f != null ? f.GetValue(null) : null;
                if (inst == null) return;
                var m = t.GetMethod("LogToConsole",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic, null, new[] { typeof(string) }, null);
                m?.Invoke(inst, new object[] { msg });
            }
            catch { }
        }

        /// <summary>
        /// Logs, then shows the text through PlayerCamera.main.DoAlert, passing important through;
        /// if the camera is missing, only the log entry remains.
        /// </summary>
        public static void Alert(string msg, bool important = false)
        {
            Log.Info(msg);
            try { if (PlayerCamera.main != null) PlayerCamera.main.DoAlert(msg, important); }
            catch { }
        }
    }
}
