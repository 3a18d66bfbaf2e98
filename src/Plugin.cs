/*
 * Registers the plugin's settings, applies Harmony patches, runs a timed auto-save and exposes the
 * save, load and quick-load entry points used by hotkeys and the slot window. A load request
 * passes through DoLoad's checks (name, folder, sandbox match, in-game option, save validation),
 * then sets a guard flag and starts LoadGuarded, which drives LoadRoutine step by step so that any
 * exception cancels the pending restore. LoadRoutine leaves the world for the main menu if needed,
 * prepares the slot's files, queues the state restore, syncs the character and then starts the
 * scene load, either through the menu's LoadRun or through RawLoad when the tutorial has not been
 * done. The steps share SaveSystem.loadedRun, SaveStateBridge's pending restore and the
 * _loadInProgress flag, and each failure path resets them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SaveManager
{
    [BepInPlugin(Guid, "SM (Save Manager)", VersionStr)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves as both the plugin id and the Harmony instance id used in Awake.
        /// </summary>
        public const string Guid = "dalvivex.savemanager";
        public const string VersionStr = "0.7.3";

        /// <summary>
        /// Set in Awake; the static helpers use it to start coroutines and save config, and DoLoad
        /// refuses to run while it is null.
        /// </summary>
        internal static Plugin Instance;
        internal static ConfigEntry<KeyCode> CfgKeySave, CfgKeyPanel, CfgKeyLoad;
        internal static ConfigEntry<bool> CfgCheatMark, CfgSandboxNoCheat, CfgInGameLoad, CfgUseQoLSeedSystem;
        internal static ConfigEntry<int> CfgTerrainGenerationMode;
        internal static ConfigEntry<bool> CfgAllowMp, CfgKeepBackup, CfgBypassGate;
        internal static ConfigEntry<bool> CfgAutoSave;
        internal static ConfigEntry<int> CfgAutoSaveMinutes;
        internal static ConfigEntry<string> CfgRootDir, CfgLang;
        internal static ConfigEntry<bool> CfgEscQuit;
        internal static string LastDiagnosticSlot;
        /// <summary>
        /// Set just before LoadGuarded starts and cleared in its finally block, or right away if
        /// StartCoroutine throws, so a second DoLoad during a running load is refused.
        /// </summary>
        static bool _loadInProgress;

        /// <summary>
        /// Reads as true until Awake has bound the setting.
        /// </summary>
        internal static bool MpAllowed => CfgAllowMp == null ? true : CfgAllowMp.Value;

        void Awake()
        {
            Instance = this;
            Log.Init(Logger);

            CfgKeySave = Config.Bind("键位 Keybinds", "QuickSave", KeyCode.F5, "游戏内随时存一个新槽");
            CfgKeyLoad = Config.Bind("键位 Keybinds", "QuickLoad", KeyCode.F9, "读当前模式下最近一次的存档（需启用 ExperimentalInGameLoad）");
            CfgKeyPanel = Config.Bind("键位 Keybinds", "Panel", KeyCode.F8, "打开存档窗口（独立窗口，不再走设置菜单分页）");
            CfgCheatMark = Config.Bind("存档 Slot", "MarkCheatedSave", false,
                "存档时把本局标记为 cheated（原版语义：成就关闭到重启）。默认关。");
            CfgSandboxNoCheat = Config.Bind("存档 Slot", "SandboxNoCheatMark", true,
                "沙盒模式里不标记作弊（沙盒本身就允许随便用控制台）。");
            CfgAllowMp = Config.Bind("存档 Slot", "AllowInMultiplayer", true,
                "联机时也允许存/读档（会连同 mp_save 一起收进槽里）。");
            CfgKeepBackup = Config.Bind("存档 Slot", "KeepLastBackup", true,
                "覆盖同名槽前，把上一份挪进 backup/。");
            CfgLang = Config.Bind("界面 UI", "Language", "auto",
                "界面语言 Interface language：auto=跟随游戏 / zh / zh-hant / en / ja / ko / ru / de / fr / es / pt");
            CfgEscQuit = Config.Bind("界面 UI", "EscSaveAndQuitButton", true,
                "在 ESC 暂停菜单里显示「保存并退出」圆按钮（默认开）。关掉后只留「存档」。");
            CfgRootDir = Config.Bind("存档 Slot", "SlotRootOverride", "",
                "留空 = 游戏存档目录下的 SaveSlots\\。");
            CfgBypassGate = Config.Bind("兼容 Compatibility", "BypassTutorialGate", true,
                "没做完基础教程(didbasiccourse)时也允许读档：跳过原版「先做教程」的拦截，直接铺档读。沙盒/教程玩家需要。");
            CfgInGameLoad = Config.Bind("兼容 Compatibility", "ExperimentalInGameLoad", true,
                "允许游戏内直接读档：存档窗口点「读取此档」/ F9 会自动回主菜单→铺档→继续。默认开。");
            CfgTerrainGenerationMode = Config.Bind("世界生成 World Generation", "TerrainGenerationMode", 1,
                "1=SaveManager 种子驱动原版地形生成（默认）；2=完全使用原版无种子生成，同时仍恢复存档内容。");
            CfgUseQoLSeedSystem = Config.Bind("世界生成 World Generation", "UseQoLSeedSystem", false,
                "启用时优先使用已安装 QoL 的种子系统；关闭时强制使用 SaveManager 种子系统。默认关。");
            CfgAutoSave = Config.Bind("自动存档 AutoSave", "Enabled", false, "定时自动存一个新槽（默认关）");
            CfgAutoSaveMinutes = Config.Bind("自动存档 AutoSave", "Minutes", 5, "自动存档间隔（分钟）");

            // Patch failures are logged and Awake goes on to log the paths; the SettingChanged
            // handler re-runs the compatibility patching whenever any of this plugin's settings
            // changes.
            try
            {
                new Harmony(Guid).PatchAll();
                IndependentSeedSystem.EnsureQoLCompatibilityPatches();
                Config.SettingChanged += delegate { IndependentSeedSystem.EnsureQoLCompatibilityPatches(); };
                Log.Info("Harmony 补丁已打上（地形生成模式=" + IndependentSeedSystem.TerrainMode + "，QoL种子=" + IndependentSeedSystem.UseQoLProvider + "）");
            }
            catch (Exception e) { Log.Error("Harmony 补丁失败：" + e); }

            Log.Info("存档根目录：" + Paths.SlotRoot);
            Log.Info("联机存档目录存在：" + Paths.MpPresent);
        }

        /// <summary>
        /// Unscaled seconds spent in the world since the last auto-save attempt; it drops back to
        /// zero whenever the player is outside the world.
        /// </summary>
        float _autoTimer;

        void Update()
        {
            if (CfgAutoSave == null || !CfgAutoSave.Value) return;
            if (!SlotStore.InWorld) { _autoTimer = 0f; return; }
            // Unscaled time keeps counting even when Time.timeScale is reduced or zero.
            _autoTimer += Time.unscaledDeltaTime;
            // Minutes = 5 gives 300 s; 0 or a negative value is clamped to 1, giving 60 s.
            float limit = Mathf.Max(1, CfgAutoSaveMinutes.Value) * 60f;
            if (_autoTimer < limit) return;
            // Reset before the capture, so a failing save is tried again only after another full
            // interval, not on every frame.
            _autoTimer = 0f;
            // A null name lets Capture choose the slot name, which it returns in nm.
            if (SlotStore.Capture(null, out var nm, out var err)) Ui.Notify(Lang.T("已自动存档：") + nm);
            else Log.Warn("自动存档失败：" + err);
        }

        public static void SaveConfig()
        {
            try { if (Instance != null && Instance.Config != null) Instance.Config.Save(); }
            catch (Exception e) { Log.Warn("保存配置失败：" + e.Message); }
        }

        /// <summary>
        /// On failure the message is Capture's error text and no notification is shown.
        /// </summary>
        public static bool DoSave(string name, out string message)
        {
            if (!SlotStore.Capture(name, out var slot, out var err)) { message = err; return false; }
            message = Lang.T("已存档：") + slot;
            Ui.Notify(message);
            return true;
        }

        /// <summary>
        /// A true result only means the load coroutine has started; later failures are reported
        /// through notifications and the log, not through this return value.
        /// </summary>
        public static bool DoLoad(string slotName, out string message)
        {
            if (Instance == null || _loadInProgress)
            {
                message = "SM: a load is already running or the plugin is unavailable.";
                return false;
            }

            if (string.IsNullOrEmpty(slotName))
            {
                message = Lang.T("没有选中存档槽");
                return false;
            }
            if (!Paths.IsValidSlotName(slotName))
            {
                message = Lang.T("名字不合法");
                return false;
            }
            // Clears a restore left pending by an earlier attempt, so a failing check below leaves
            // nothing queued.
            SaveStateBridge.CancelPendingRestore();
            string dir;
            // SlotDir can throw, and its exception message is passed straight back to the caller.
            try
            {
                dir = Paths.SlotDir(slotName);
            }
            catch (Exception e)
            {
                message = e.Message;
                return false;
            }
            if (!Directory.Exists(dir))
            {
                message = Lang.T("槽不存在：") + slotName;
                return false;
            }

            // 沙盒/实机不能混读
            var meta = SlotStore.ReadMeta(slotName);
            // A slot without readable meta counts as a normal save, so with sandbox active it is
            // refused.
            bool wantSandbox = meta != null && meta.sandbox;
            if (wantSandbox != Sandbox.IsActive)
            {
                message = wantSandbox ? Lang.T("这是沙盒存档，只能在沙盒场地里读") : Lang.T("这是实机存档，沙盒场地里读不了");
                return false;
            }

            // 世界里读档需要开启 ExperimentalInGameLoad
            if (SlotStore.InWorld && (CfgInGameLoad == null || !CfgInGameLoad.Value))
            {
                message = Lang.T("游戏内读档没开（ExperimentalInGameLoad=false）：先在暂停菜单里选档");
                return false;
            }

            var slotSave = SaveProbe.SlotSavePath(slotName);
            // The specific validation error is discarded; the caller only gets the generic
            // message.
            if (slotSave == null || !SlotRepair.Validate(slotSave, out _, out string validationError))
            {
                message = "SM: selected save is missing, corrupt or unsupported; load cancelled.";
                return false;
            }

            message = Lang.T("正在读档：") + slotName;
            // The flag is raised before StartCoroutine so a re-entrant call sees it; the catch
            // lowers it again if the coroutine never starts.
            _loadInProgress = true;
            try { Instance.StartCoroutine(LoadGuarded(slotName)); }
            catch (Exception e) { _loadInProgress = false; message = e.Message; return false; }
            return true;
        }

        public static bool DoQuickLoad(out string message)
        {
            return DoQuickLoad(Sandbox.IsActive, out message);
        }

        public static bool DoQuickLoad(bool sandbox, out string message)
        {
            // Takes the first matching entry of SlotStore.List, so which slot counts as most
            // recent depends on the order List returns.
            var list = SlotStore.List().Where(s => s.sandbox == sandbox).ToList();
            if (list.Count == 0) { message = Lang.T("当前模式还没有任何存档槽"); return false; }
            return DoLoad(list[0].name, out message);
        }

        public static void OpenSavePage() { SavePage.Open(); }

        /// <summary>
        /// C# does not allow yield return inside a try block that has a catch clause, so MoveNext
        /// is called inside try/catch and the yield happens outside it; an exception thrown from
        /// any step of LoadRoutine ends the load here instead of escaping the coroutine.
        /// </summary>
        static IEnumerator LoadGuarded(string slotName)
        {
            try
            {
                var routine = LoadRoutine(slotName);
                while (true)
                {
                    bool hasNext;
                    try { hasNext = routine.MoveNext(); }
                    catch (Exception e)
                    {
                        // Undo the loaded-run flag and the queued restore so a failed load leaves
                        // no state behind for the next scene change.
                        SaveSystem.loadedRun = false;
                        SaveStateBridge.CancelPendingRestore();
                        Log.Error("读档协程失败：" + e);
                        Ui.Notify(Lang.T("读档失败：") + e.Message);
                        yield break;
                    }
                    if (!hasNext) break;
                    yield return routine.Current;
                }
            }
            finally
            {
                // If the game scene is not active when the routine ends, a still-pending restore
                // is cancelled so it cannot apply to a later, unrelated load; the guard flag is
                // cleared on every path that reaches this block.
                if (SceneManager.GetActiveScene().name != "SampleScene")
                    SaveStateBridge.CancelPendingRestore();
                _loadInProgress = false;
            }
        }

        static IEnumerator LoadRoutine(string slotName)
        {
            // Cleared first so the state push that depends on this flag happens only for the load
            // started later in this routine, not during the trip back to the main menu.
            SaveSystem.loadedRun = false;
            if (SlotStore.InWorld)
            {
                // 先解除暂停：原版 ESC 暂停/设置面板一般走 PauseHandler.TogglePause。
                // 若此处暂停未清，退出流程常会停在半退出状态，读档会不稳定。
                try
                {
                    if (PauseHandler.main != null && PauseHandler.paused)
                        PauseHandler.TogglePause();
                }
                catch (Exception e) { Log.Warn("解除暂停失败：" + e.Message); }

                // Kept so the wait below can tell the new main-menu script apart from the instance
                // that existed before leaving the world.
                var oldPre = PreRunScript.instance;
                try { PlayerCamera.main.ToMainMenu(); }
                catch (Exception e) { Log.Error("回主菜单失败：" + e.Message); }
                float waited = 0f;
                // Waits at most 12 unscaled seconds, one frame at a time, for a different
                // PreRunScript instance to appear.
                while (waited < 12f)
                {
                    var now = PreRunScript.instance;
                    if (now != null && now != oldPre) break;
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                // Still null or still the old instance means the main menu never came up, so the
                // load is abandoned with all flags reset.
                if (PreRunScript.instance == null || PreRunScript.instance == oldPre)
                {
                    SaveSystem.loadedRun = false;
                    SaveStateBridge.CancelPendingRestore();
                    Ui.Notify("SM: timed out waiting for the main menu; load cancelled.");
                    yield break;
                }
                Log.Info("等主菜单结束，等待 " + waited.ToString("0.0") + "s");
                yield return null; yield return null; // 再等两帧把 Awake 跑完
            }

            // 没做教程且不允许绕过：保留「先做教程」的保护
            if (PlayerPrefs.GetInt("didbasiccourse") == 0 && (CfgBypassGate == null || !CfgBypassGate.Value))
            {
                // The tutorial gate is checked before PrepareLoad, so no slot files are laid out
                // when the load is refused.
                SaveStateBridge.CancelPendingRestore();
                Ui.Notify(Lang.T("原版要求先做完基础教程才能读档（BypassTutorialGate 可关掉这条限制）"));
                yield break;
            }

            // Recorded before preparation so diagnostics can name the slot even if preparing it
            // fails.
            LastDiagnosticSlot = slotName;
            // On failure the out value holds the error text rather than a path, and it is logged
            // and shown as such.
            if (!SlotStore.PrepareLoad(slotName, out var slotSave))
            {
                SaveStateBridge.CancelPendingRestore();
                Log.Error(slotSave);
                Ui.Notify(Lang.T("读档失败：") + slotSave);
                yield break;
            }

            // Queued only after the slot's files are prepared and before the scene load starts;
            // every failure path further down cancels it.
            SaveStateBridge.Restore(slotName);

            var pre = PreRunScript.instance;
            if (pre == null) { SaveStateBridge.CancelPendingRestore(); Log.Error("找不到 PreRunScript.instance"); Ui.Notify(Lang.T("读档失败：找不到主菜单脚本")); yield break; }
            // A failed character sync aborts the load, since the menu would otherwise continue
            // with a character that does not match the slot.
            if (!ContinueFix.SyncSavedCharacter(pre, slotName))
            {
                SaveSystem.loadedRun = false;
                SaveStateBridge.CancelPendingRestore();
                Ui.Notify("SM: character synchronization failed; load cancelled.");
                yield break;
            }
            // Recorded so the direct path can detect any scene change, not only a switch to
            // SampleScene.
            string sceneBeforeLoad = SceneManager.GetActiveScene().name;

            // tutorial 没做过：原版 LoadRun 会弹「先做教程」警告并 return。
            // 这种情况 → 绕过原版拦截直连铺档读。
            if (PlayerPrefs.GetInt("didbasiccourse") == 0)
            {
                if (CfgBypassGate == null || !CfgBypassGate.Value)
                {
                    SaveStateBridge.CancelPendingRestore();
                    Ui.Notify(Lang.T("原版要求先做完基础教程才能读档（BypassTutorialGate 可关掉这条限制）"));
                    yield break;
                }
                Ui.Notify(Lang.T("没做完基础教程 → 走直连读档"));
                // Set before RawLoad so the state push runs when the new scene loads, as it does
                // on the LoadRun path.
                SaveSystem.loadedRun = true;
                RawLoad(pre);
                // On this path the trace starts right away, while the LoadRun path starts it only
                // once SampleScene is active.
                Instance.StartCoroutine(LoadTrace.Watch(30f));
                float waited = 0f;
                while (waited < 15f && SceneManager.GetActiveScene().name == sceneBeforeLoad)
                {
                    waited += Time.unscaledDeltaTime;
                    yield return null;
                }
                // Waiting 15 s or more means the scene never changed, so the flags are reset; if
                // the scene did change, the restore is left queued.
                if (waited >= 15f)
                {
                    SaveSystem.loadedRun = false;
                    SaveStateBridge.CancelPendingRestore();
                    Log.Error("SM load transition timed out.");
                }
                yield break;
            }

            // Cleared before LoadRun, matching what RawLoad does on the direct path.
            ContinueFix.PendingSlot = null;

            SaveSystem.loadedRun = true;               // 让 DoQuickDataLoad 跑 PushState 铺游戏存档

            try { pre.LoadRun(); } // LoadRun 会停主菜单 BGM 并异步切场景到 SampleScene
            catch (Exception e) { SaveSystem.loadedRun = false; SaveStateBridge.CancelPendingRestore(); Log.Error("LoadRun 抛异常：" + e); Ui.Notify(Lang.T("读档失败：") + e.Message); yield break; }
            // The Unity null check also catches a destroyed menu script; an inactive menu object
            // means the load did not really start, so the flags are reset.
            if (pre == null || !pre.gameObject.activeInHierarchy)
            {
                SaveSystem.loadedRun = false;
                SaveStateBridge.CancelPendingRestore();
                Ui.Notify("SM: main menu was closed before the load started.");
                yield break;
            }
            Log.Info("已触发读档：" + slotName);
            float loadWait = 0f;
            // Polls for up to 15 unscaled seconds for SampleScene to become the active scene.
            while (loadWait < 15f && SceneManager.GetActiveScene().name != "SampleScene")
            {
                loadWait += Time.unscaledDeltaTime;
                yield return null;
            }
            if (SceneManager.GetActiveScene().name != "SampleScene")
            {
                SaveSystem.loadedRun = false;
                SaveStateBridge.CancelPendingRestore();
                Ui.Notify("SM: load transition timed out; retry is available.");
            }
            else
            {
                Instance.StartCoroutine(LoadTrace.Watch(30f));
            }
        }

        /// <summary>
        /// Repeats by reflection what the menu's own load does before switching scenes: it copies
        /// the private savedCharacter into the static characterSelected, sets startedLoading and
        /// hides the tutorial warning and run settings panels. A field that cannot be found is
        /// skipped, and if the whole step throws, a warning is logged but the scene load still
        /// starts.
        /// </summary>
        static void RawLoad(PreRunScript pre)
        {
            ContinueFix.PendingSlot = null; // 与 LoadRun 前清掉待继续
            // 没做完基础教程时走这个 Raw 路径：对齐 LoadRun 的剩余部分。
            var t = typeof(PreRunScript);
            try
            {
                var saved = t.GetField("savedCharacter", BindingFlags.Instance | BindingFlags.NonPublic);
                var charSel = t.GetField("characterSelected", BindingFlags.Public | BindingFlags.Static);
                if (saved != null && charSel != null) charSel.SetValue(null, saved.GetValue(pre));
                var startedLoading = t.GetField("startedLoading", BindingFlags.Instance | BindingFlags.NonPublic);
                if (startedLoading != null) startedLoading.SetValue(pre, true);
                if (pre.tutorialWarning != null) pre.tutorialWarning.SetActive(false);
                if (pre.runSettingsScreen != null) pre.runSettingsScreen.SetActive(false);
            }
            catch (Exception e) { Log.Warn("直连读档准备失败：" + e.Message); }
            // 先 Darken 再 LoadScene。
            Instance.StartCoroutine(SceneLoadRoutine());
        }

        /// <summary>
        /// Starts the darkening fade, waits while it is still in progress (for at most 6 unscaled
        /// seconds) and then loads SampleScene whatever the fade state; if darkening never reports
        /// true, the loop exits on the first check and the scene loads without waiting.
        /// </summary>
        static IEnumerator SceneLoadRoutine()
        {
            // Errors from the fade are swallowed so they cannot stop the scene load below.
            try { if (GlobalDark.main != null) GlobalDark.main.Darken(); } catch { }
            float t = 0f;
            while (t < 6f)
            {
                bool darkening = false;
                try { darkening = GlobalDark.main != null && GlobalDark.main.IsDarkening(); } catch { }
                if (!darkening) break;
                t += Time.unscaledDeltaTime;
                yield return null;
            }
            SceneManager.LoadScene("SampleScene");
        }
    }
}
