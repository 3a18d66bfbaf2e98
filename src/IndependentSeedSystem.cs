/*
 * Keeps a reproducible terrain seed per save: a fresh run gets one from typed input or the clock,
 * CaptureInto writes it into save state and Restore reads it back. The WorldGeneration.Start
 * prefix then seeds UnityEngine.Random from it. When the QoL_Unknown.SeedManager type is loaded
 * and chosen as provider, seeding is passed to it through reflection, and Harmony prefixes on its
 * hooks stop them from acting when it is not the provider. All state is static, and the pending
 * and restore flags let a seed set before Start survive the Start prefix instead of being cleared.
 * Further prefixes pause fluid, mine, container and pump behaviour while a world generates or a
 * save is restored, but only in SaveManager seeding mode.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace SaveManager
{
    internal static class IndependentSeedSystem
    {
        /// <summary>
        /// Written into save state as SeedFormatVersion; FormatVersion reports it only once a seed
        /// exists, otherwise 0.
        /// </summary>
        private const int SeedFormatVersion = 1;
        private static int _baseSeed;
        private static string _input = string.Empty;
        private static bool _seeded;
        /// <summary>
        /// Set when a restored seed must be used by the next WorldGeneration.Start instead of a new
        /// one; the Start prefix then skips BeginNewRun.
        /// </summary>
        private static bool _restoreForNextStart;
        /// <summary>
        /// Set by SetExternalSeed so a typed seed survives BeginNewRun and the Start prefix.
        /// </summary>
        private static bool _externalSeedPending;
        /// <summary>
        /// Provider pinned for the current load: null means follow the config, otherwise a saved
        /// provider name; UseQoLProvider reads it.
        /// </summary>
        private static string _loadProvider;
        /// <summary>
        /// Guards EnsureQoLCompatibilityPatches so the lookup and patching succeed at most once.
        /// </summary>
        private static bool _qolCompatibilityPatchesInstalled;

        internal static bool IsSeeded => _seeded;
        internal static bool ShouldRestoreNextStart => _restoreForNextStart;

        internal static int TerrainMode
        {
            get
            {
                // Mode 1 seeds terrain and mode 2 leaves vanilla unseeded; a missing config entry
                // counts as 1.
                if (Plugin.CfgTerrainGenerationMode == null) return 1;
                int mode = Plugin.CfgTerrainGenerationMode.Value;
                if (mode != 1 && mode != 2)
                {
                    // Any other stored value is written back as 1 and saved, so a config value of
                    // 3 becomes 1 on the next read.
                    Plugin.CfgTerrainGenerationMode.Value = 1; Plugin.SaveConfig(); return 1;
                }
                return mode;
            }
        }

        internal static bool ShouldSeedTerrain => TerrainMode == 1;

        internal static bool UseQoLProvider
        {
            get
            {
                if (!ShouldSeedTerrain) return false;
                // && binds tighter than ||: a load pinned to QoL_Unknown asks for QoL, while an
                // unpinned load asks only when the config enables it. Either way QoL must expose
                // SetSeed, so a missing add-on falls back to SaveManager.
                if (_loadProvider == "QoL_Unknown" || _loadProvider == null && Plugin.CfgUseQoLSeedSystem != null && Plugin.CfgUseQoLSeedSystem.Value) return HasQoLSeedApi();
                return false;
            }
        }

        internal static string EffectiveProvider => !ShouldSeedTerrain ? "Vanilla (unseeded)" : UseQoLProvider ? "QoL" : "SaveManager";

        internal static void SelectLoadProvider(string provider)
        {
            _loadProvider = provider;
            // Pinning to SaveManager or Vanilla clears QoL's seed so its hooks do not reseed a
            // slot they do not own.
            if (string.Equals(provider, "SaveManager", StringComparison.Ordinal) || string.Equals(provider, "Vanilla", StringComparison.Ordinal))
                SetQoLSeed(string.Empty);
        }

        /// <summary>世界生成开始后选择新档来源；空值交还给 QoL 自己的目标目录逻辑。</summary>
        internal static void SelectConfiguredProviderForFreshRun()
        {
            // Clearing the pin sends UseQoLProvider back to the config setting.
            _loadProvider = null;
            SetQoLSeed(string.Empty);
        }

        internal static bool HasPendingFreshSeed => _externalSeedPending;
        /// <summary>玩家输入种子后视为已确认启动，之后改设置不能静默换图。</summary>
        internal static void CommitGenerationStart() { _externalSeedPending = false; _restoreForNextStart = false; }
        /// <summary>
        /// Clears the same flags as CommitGenerationStart; both keep _baseSeed and _seeded so the
        /// seed can still be reported and captured.
        /// </summary>
        internal static void ConsumeRestoredStart() { _restoreForNextStart = false; _externalSeedPending = false; }
        internal static int BaseSeed => _baseSeed;
        internal static string Input => _input ?? string.Empty;
        internal static int FormatVersion => _seeded ? SeedFormatVersion : 0;

        internal static void Restore(JObjectAdapter state)
        {
            // Starts from a clean state so a seed from the previous save never carries into this
            // one, even when state is null.
            ResetForNextLoad();
            if (!ShouldSeedTerrain)
            {
                SetQoLSeed(string.Empty);
                return;
            }
            if (state == null) return;
            string savedProvider = state.String("SeedProvider");
            // Only these three provider names pin the load; any other or missing value keeps the
            // config choice.
            if (string.Equals(savedProvider, "SaveManager", StringComparison.Ordinal) ||
                string.Equals(savedProvider, "QoL_Unknown", StringComparison.Ordinal) ||
                string.Equals(savedProvider, "Vanilla", StringComparison.Ordinal))
                SelectLoadProvider(savedProvider);
            bool isSeeded = state.Bool("IsSeeded", false);
            int seed = state.Int("SeedValue", 0);
            string input = state.String("SeedInput");
            int version = state.Int("SeedFormatVersion", 0);
            // No seed metadata means IsSeeded false, SeedValue 0 and a blank SeedInput all at
            // once.
            if (!isSeeded && seed == 0 && string.IsNullOrWhiteSpace(input))
            {
                SetQoLSeed(string.Empty);
                return; // old save without seed metadata: use current selected provider
            }

            // The local fields mirror the restored seed whatever RestoreQoLSeed returns, so
            // ReportSeed still sees it.
            if (UseQoLProvider)
            {
                RestoreQoLSeed(seed, input, version);
                _baseSeed = NormalizeSeed(seed, input);
                _input = string.IsNullOrWhiteSpace(input) ? _baseSeed.ToString(CultureInfo.InvariantCulture) : input.Trim();
                _seeded = true;
                _restoreForNextStart = true;
                return;
            }
            SetQoLSeed(string.Empty);
            RestorePersisted(seed, input);
        }

        internal static void RestorePersisted(int seed, string input)
        {
            // A zero seed is normalized and a blank input is filled from the number; seed 0 with
            // input " 42 " gives base seed 42 and input "42".
            _baseSeed = NormalizeSeed(seed, input);
            _input = string.IsNullOrWhiteSpace(input) ? _baseSeed.ToString(CultureInfo.InvariantCulture) : input.Trim();
            _seeded = true;
            _restoreForNextStart = true;
        }

        /// <summary>
        /// Full reset before each restore; unlike BeginNewRun it also drops a pending typed seed
        /// and the provider pin.
        /// </summary>
        internal static void ResetForNextLoad()
        {
            _baseSeed = 0;
            _seeded = false;
            _input = string.Empty;
            _restoreForNextStart = false;
            _externalSeedPending = false;
            _loadProvider = null;
            SetQoLSeed(string.Empty);
        }
        /// <summary>开始新一次生成前清掉上一次的种子状态，避免旧缓存被复用。</summary>
        internal static void BeginNewRun()
        {
            _restoreForNextStart = false;
            // A seed typed before Start is kept; otherwise the seed state starts from zero.
            if (!_externalSeedPending) { _baseSeed = 0; _seeded = false; _input = string.Empty; }
            // A new configured slot must not inherit the previous provider or target lock.
            SelectConfiguredProviderForFreshRun();
        }

        internal static int NormalizeSeed(int seed, string input)
        {
            // Never returns 0: a nonzero seed wins, then a nonzero integer parse of the input,
            // then a hash of the text. (0, "abc") parses nothing and uses the hash; (0, "0")
            // parses to 0 and also falls through to the hash; a hash of exactly 0 becomes 1.
            if (seed != 0) return seed;
            if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) && parsed != 0)
                return parsed;
            int hashed = StableHash(input);
            return hashed == 0 ? 1 : hashed;
        }

        internal static bool RestoreQoLSeed(int seed, string input, int formatVersion)
        {
            // Tries RestorePersistedSeed(int, string, int) first, then SetSeed plus a direct write
            // of CurrentSeed. Returns false when neither method exists or a call throws;
            // exceptions are logged, not raised.
            try
            {
                Type sm = FindType("QoL_Unknown.SeedManager");
                MethodInfo restore = sm?.GetMethod("RestorePersistedSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (restore != null)
                {
                    restore.Invoke(null, new object[] { NormalizeSeed(seed, input), input ?? string.Empty, formatVersion });
                    return true;
                }
                MethodInfo setSeed = sm?.GetMethod("SetSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                if (setSeed == null) return false;
                // A null input passes the normalized number as text; a non-null input, even a
                // blank one, is passed unchanged.
                setSeed.Invoke(null, new object[] { input ?? NormalizeSeed(seed, input).ToString(CultureInfo.InvariantCulture) });
                sm.GetField("CurrentSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?.SetValue(null, NormalizeSeed(seed, input));
                return true;
            }
            catch (Exception e)
            {
                Log.Warn("恢复 QoL 种子失败：" + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Gates QoL's seeded worldgen and loaded-run seed hooks so they only run when QoL is the active provider.
        /// SaveManager mode deliberately owns the complete worldgen sequence before loading the save.
        /// </summary>
        internal static void EnsureQoLCompatibilityPatches()
        {
            if (_qolCompatibilityPatchesInstalled) return;
            Type gates = FindType("QoL_Unknown.SeededRunPatcher");
            Type sm = FindType("QoL_Unknown.SeedManager");
            // Without both QoL types nothing is patched and the flag stays false, so a later call
            // tries again.
            if (gates == null || sm == null) return;
            try
            {
                Harmony h = new Harmony("dalvivex.savemanager.qol-seed-gates");
                MethodInfo worldgenGate = gates.GetMethod("ShouldUseQoLSeededWorldgen", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                MethodInfo ensureSeed = sm.GetMethod("EnsureNonZeroSeedForLoadedRun", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                // The owner check skips a method already prefixed under this Harmony id, so
                // repeated installs add no second prefix.
                if (worldgenGate != null && !HasHarmonyPrefixOwner(worldgenGate, "dalvivex.savemanager.qol-seed-gates"))
                    h.Patch(worldgenGate, new HarmonyMethod(typeof(IndependentSeedSystem).GetMethod(nameof(QoLWorldgenGatePrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                if (ensureSeed != null && !HasHarmonyPrefixOwner(ensureSeed, "dalvivex.savemanager.qol-seed-gates"))
                    h.Patch(ensureSeed, new HarmonyMethod(typeof(IndependentSeedSystem).GetMethod(nameof(QoLEnsureSeedPrefix), BindingFlags.NonPublic | BindingFlags.Static)));
                // Set even when one of the two target methods was not found.
                _qolCompatibilityPatchesInstalled = true;
            }
            catch (Exception e) { Log.Warn("安装 QoL 种子兼容钩子失败：" + e.Message); }
        }

        private static bool HasHarmonyPrefixOwner(MethodInfo method, string owner)
        {
            // Any failure while reading patch info counts as not patched.
            try { var i = Harmony.GetPatchInfo(method); return i?.Prefixes?.Any(p => p.owner == owner) == true; }
            catch { return false; }
        }

        private static bool QoLWorldgenGatePrefix(ref bool __result)
        {
            // Returning false skips QoL's original and forces its answer to false, keeping QoL's
            // seeded worldgen off while SaveManager or vanilla seeding is active.
            if (UseQoLProvider) return true;
            __result = false; return false;
        }

        private static bool QoLEnsureSeedPrefix()
        {
            // Skips QoL's loaded-run seed step unless QoL is the provider.
            return UseQoLProvider;
        }

        internal static void SetQoLSeed(string input)
        {
            // The callers here pass an empty string to drop QoL's seed; nothing happens when QoL
            // is absent, and failures are only logged.
            try
            {
                FindType("QoL_Unknown.SeedManager")?
                    .GetMethod("SetSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)?
                    .Invoke(null, new object[] { input ?? string.Empty });
            }
            catch (Exception e) { Log.Warn("设置 QoL 种子失败：" + e.Message); }
        }

        internal static int QoLSeed
        {
            get
            {
                try
                {
                    // Reads QoL's numeric seed; 0 when the field is missing or cannot be read.
                    var field = FindType("QoL_Unknown.SeedManager")?
                        .GetField("CurrentSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    return field == null ? 0 : Convert.ToInt32(field.GetValue(null), CultureInfo.InvariantCulture);
                }
                catch { return 0; }
            }
        }

        internal static string QoLSeedInput
        {
            get
            {
                try
                {
                    var field = FindType("QoL_Unknown.SeedManager")?
                        .GetField("InputString", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                    return field == null ? string.Empty : field.GetValue(null) as string ?? string.Empty;
                }
                catch { return string.Empty; }
            }
        }

        internal static void SetExternalSeed(string input)
        {
            // Blank input undoes any typed seed and the provider pin; non-blank input becomes a
            // pending seed for the next Start.
            string raw = (input ?? string.Empty).Trim();
            if (raw.Length == 0)
            {
                _loadProvider = null;
                if (UseQoLProvider) SetQoLSeed(string.Empty);
                _baseSeed = 0; _input = string.Empty; _seeded = false;
                _restoreForNextStart = false; _externalSeedPending = false;
                return;
            }
            // Computed first so the SaveManager fallback has a value if the QoL call fails.
            int parsed = NormalizeSeed(0, raw);
            if (UseQoLProvider)
            {
                try
                {
                    MethodInfo setSeed = FindType("QoL_Unknown.SeedManager")?
                        .GetMethod("SetSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static)
                        ?? throw new MissingMethodException("QoL_Unknown.SeedManager.SetSeed");
                    setSeed.Invoke(null, new object[] { raw });
                    // Reads back QoL's own number and text so the local copy matches what QoL
                    // derived from the input.
                    _baseSeed = QoLSeed; _input = QoLSeedInput; _seeded = true;
                    _restoreForNextStart = true; _externalSeedPending = true;
                }
                catch (Exception e)
                {
                    Log.Warn("设置 QoL 种子失败，改用 SaveManager：" + e.Message);
                    // RestorePersisted stores the seed locally and sets _restoreForNextStart,
                    // which the Start prefix honours like a pending seed.
                    RestorePersisted(parsed, raw);
                }
            }
            else { _baseSeed = parsed; _input = raw; _seeded = true; _restoreForNextStart = false; _externalSeedPending = true; }
        }

        internal static bool ReportSeed(out string provider, out string input, out int value)
        {
            // Returns whether a seed exists, along with the provider label, the input text and the
            // numeric value.
            provider = EffectiveProvider;
            if (!ShouldSeedTerrain)
            {
                input = string.Empty; value = 0; return false;
            }
            if (UseQoLProvider)
            {
                // A saved SaveManager slot may persist its seed while QoL remains globally
                // enabled for fresh games; report that seed when QoL has no seeded run.
                bool qolRunSeeded = HasQoLSeededRun();
                input = QoLSeedInput; value = QoLSeed;
                if (!qolRunSeeded && _seeded)
                {
                    input = Input; value = _baseSeed; return true;
                }
                return qolRunSeeded;
            }
            input = Input; value = _baseSeed; return _seeded;
        }

        internal static void ArmRestoredStart(int seed)
        {
            // Zero becomes 1 so a restored start never has a 0 seed; the input text is just the
            // number.
            _baseSeed = seed == 0 ? 1 : seed;
            _input = _baseSeed.ToString(CultureInfo.InvariantCulture);
            _seeded = true;
            _restoreForNextStart = true;
            _externalSeedPending = false;
        }

        internal static void EnsureForGeneration()
        {
            // QoL runs and vanilla mode are left alone.
            if (!ShouldSeedTerrain || UseQoLProvider) return;
            if (!_seeded)
            {
                // An unseeded SaveManager run gets a clock-derived seed that mixes the tick count,
                // the millisecond and both 32-bit halves of UtcNow ticks; 0 becomes 1.
                int now = Environment.TickCount ^ DateTime.UtcNow.Millisecond ^ (int)DateTime.UtcNow.Ticks ^ (int)(DateTime.UtcNow.Ticks >> 32);
                _baseSeed = now == 0 ? 1 : now;
                _input = _baseSeed.ToString(CultureInfo.InvariantCulture);
                _seeded = true;
                Log.Info("独立地图种子已创建：" + _baseSeed);
            }
        }

        internal static void CaptureInto(JObject state)
        {
            // Writes metadata only for seeded SaveManager runs; QoL runs and vanilla mode write
            // nothing, which Restore later reads as a save without seed metadata.
            if (!ShouldSeedTerrain) return;
            if (UseQoLProvider) return;
            if (!_seeded) return;
            state["SeedProvider"] = "SaveManager";
            state["SeedInput"] = Input;
            state["IsSeeded"] = true;
            state["SeedValue"] = _baseSeed;
            state["SeedFormatVersion"] = SeedFormatVersion;
        }

        /// <summary>按 QoL 风格混入当前生成阶段，避免不同阶段重复相同噪声序列。</summary>
        internal static int CurrentLayerSeed()
        {
            // Creates the base seed on demand if generation reaches here without one.
            EnsureForGeneration();
            var w = WorldGeneration.world;
            int stage = w == null ? 0 : w.totalTraveled;
            // Each stage shifts the seed by a fixed multiple computed in 64 bits and then
            // truncated; base 10 stays 10 at stage 0 and becomes 265443586 at stage 1.
            long mixed = _baseSeed + stage * 265443576L;
            int seed = unchecked((int)mixed);
            return seed == 0 ? 1 : seed;
        }

        internal static bool HasQoLInstalled() { return FindType("QoL_Unknown.SeedManager") != null; }
        internal static bool HasQoLSeedApi()
        {
            Type t = FindType("QoL_Unknown.SeedManager");
            // QoL counts as usable only if SeedManager has a SetSeed method.
            return t != null && t.GetMethod("SetSeed", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static) != null;
        }

        internal static string GetSeedDescription()
        {
            string provider, input; int value;
            ReportSeed(out provider, out input, out value);
            // Vanilla mode and an empty QoL run are checked before the generic missing-seed case,
            // so each gets its own message.
            if (!ShouldSeedTerrain) return "地形模式 2：原版无种子生成；不恢复地形 RNG 种子。存档内容与玩家位置照常恢复。";
            if (UseQoLProvider && !HasQoLSeededRun()) return "地形模式 1；QoL 种子系统已启用，但当前没有有效种子。可用 csseed <seed> 设置。";
            if (value == 0 && string.IsNullOrWhiteSpace(input)) return "地形模式 1；种子尚未创建（尚未启动生成）。";
            return "当前地图种子提供方：" + provider + "；输入=" + input + "；数值=" + value;
        }

        internal static bool TrySetQoLLoadSeed(JObject metadata)
        {
            // Returns false without touching QoL when QoL is not the provider, metadata is null,
            // or all three seed keys are present and empty. A missing IsSeeded or SeedValue key
            // makes its == test false, so such metadata still reaches the restore.
            if (!UseQoLProvider || metadata == null || (bool?)metadata["IsSeeded"] == false && (int?)metadata["SeedValue"] == 0 && string.IsNullOrWhiteSpace((string)metadata["SeedInput"])) return false;
            int version = (int?)metadata["SeedFormatVersion"] ?? 0;
            string input = (string)metadata["SeedInput"] ?? string.Empty;
            return RestoreQoLSeed((int?)metadata["SeedValue"] ?? 0, input, version);
        }

        internal static void ClearQoLIfSaveManagerOwnsSlot(JObject metadata)
        {
            // QoL keeps its seed only when it is the provider and the slot was saved as
            // QoL_Unknown; every other case clears it.
            if (UseQoLProvider && metadata != null && string.Equals((string)metadata["SeedProvider"], "QoL_Unknown", StringComparison.Ordinal)) return;
            SetQoLSeed(string.Empty);
        }

        internal static bool HasQoLSeededRun()
        {
            try
            {
                var field = FindType("QoL_Unknown.SeedManager")?
                    .GetField("IsSeeded", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
                // A missing or non-bool IsSeeded field counts as unseeded.
                return field != null && field.GetValue(null) is bool b && b;
            }
            catch { return false; }
        }

        internal static int StableHash(string input)
        {
            // Deterministic for a given text: each char is XORed in and then multiplied, wrapping
            // in 32 bits; null hashes the same as an empty string.
            unchecked
            {
                uint hash = 2166136261;
                string value = input ?? string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619;
                }
                return (int)hash;
            }
        }

        private static int Mix(int x)
        {
            unchecked
            {
                x ^= x >> 16;
                x *= 0x7feb352d;
                x ^= x >> 15;
                x *= (int)0x846ca68b;
                x ^= x >> 16;
                return x;
            }
        }

        private static Type FindType(string name)
        {
            // QoL is found only if its assembly is already loaded when this runs; otherwise the
            // result is null.
            foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type t = asm.GetType(name, false);
                if (t != null) return t;
            }
            return null;
        }
    }

    /// <summary>
    /// Reads keys from a save JObject: a missing key, a null object or a failed conversion returns
    /// the fallback instead of throwing.
    /// </summary>
    internal sealed class JObjectAdapter
    {
        private readonly JObject _value;

        internal JObjectAdapter(JObject value) { _value = value; }
        internal bool Has(string key) { return _value?[key] != null; }
        internal bool Bool(string key, bool fallback)
        {
            try { return _value[key] == null ? fallback : Convert.ToBoolean(_value[key].ToObject(typeof(bool)), CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }
        internal int Int(string key, int fallback)
        {
            try { return _value[key] == null ? fallback : Convert.ToInt32(_value[key].ToObject(typeof(int)), CultureInfo.InvariantCulture); }
            catch { return fallback; }
        }
        internal string String(string key)
        {
            // Returns an empty string, never null, for missing or unconvertible keys.
            try { return _value[key] == null ? string.Empty : Convert.ToString(_value[key].ToObject(typeof(string)), CultureInfo.InvariantCulture) ?? string.Empty; }
            catch { return string.Empty; }
        }
    }

    [HarmonyPatch(typeof(WorldGeneration), "Start")]
    internal static class IndependentWorldStartSeedPatch
    {
        private static void Prefix()
        {
            // Installs the QoL gates first so they are in place before this start proceeds.
            IndependentSeedSystem.EnsureQoLCompatibilityPatches();
            if (!IndependentSeedSystem.ShouldSeedTerrain)
            {
                IndependentSeedSystem.BeginNewRun();
                return;
            }
            // A typed or restored seed is kept as is and seeds UnityEngine.Random below.
            if (!IndependentSeedSystem.HasPendingFreshSeed && !IndependentSeedSystem.ShouldRestoreNextStart)
                IndependentSeedSystem.BeginNewRun();
            // QoL already seeds its own state before vanilla Start. Do not pre-create a
            // qol-like SaveManager seed, and never override it with UnityEngine.Random.
            if (IndependentSeedSystem.UseQoLProvider) return;
            IndependentSeedSystem.EnsureForGeneration();
            // Random draws after this point follow the base seed.
            UnityEngine.Random.InitState(IndependentSeedSystem.BaseSeed);
        }
    }

    /// <summary>在世界生成与存档恢复阶段抑制流体模拟。</summary>
    [HarmonyPatch(typeof(FluidManager), "FixedUpdate")]
    internal static class IndependentGenerationFluidPatch
    {
        internal static bool Prefix()
        {
            var world = WorldGeneration.world;
            // Skips the original only while a world generates or a position or world-state restore
            // is pending, and only in SaveManager seeding mode.
            if (world != null && (world.generatingWorld || SaveStateBridge.PositionRestorePending || SaveStateBridge.WorldStateRestorePending)
                && IndependentSeedSystem.ShouldSeedTerrain && !IndependentSeedSystem.UseQoLProvider)
                return false;
            return true;
        }
    }

    [HarmonyPatch(typeof(MineScript), "OnCollisionEnter2D")]
    internal static class IndependentGenerationMinePatch
    {
        /// <summary>
        /// Uses the same condition to ignore mine collisions during those phases.
        /// </summary>
        internal static bool Prefix() { return IndependentGenerationFluidPatch.Prefix(); }
    }

    [HarmonyPatch(typeof(WaterContainerItem), "Update")]
    internal static class IndependentGenerationContainerPatch
    {
        /// <summary>
        /// Uses the same condition to pause container updates during those phases.
        /// </summary>
        private static bool Prefix() { return IndependentGenerationFluidPatch.Prefix(); }
    }

    [HarmonyPatch(typeof(LifepodPump), "PumpLoop")]
    internal static class IndependentGenerationPumpPatch
    {
        private static void Postfix(ref System.Collections.IEnumerator __result)
        {
            // A pump coroutine created during a paused phase is wrapped so its body waits until
            // the phase ends.
            if (__result != null && !IndependentGenerationFluidPatch.Prefix())
                __result = AfterLoading(__result);
        }

        private static System.Collections.IEnumerator AfterLoading(System.Collections.IEnumerator inner)
        {
            // Yields one frame at a time until the pause condition clears, then forwards the inner
            // coroutine's steps; finally disposes the inner enumerator even if the wrapper is
            // stopped early.
            try
            {
                while (!IndependentGenerationFluidPatch.Prefix())
                    yield return null;
                while (inner.MoveNext())
                    yield return inner.Current;
            }
            finally
            {
                (inner as IDisposable)?.Dispose();
            }
        }
    }
}
