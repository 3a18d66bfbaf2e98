/*
 * Logs load diagnostics for comparing runs. The TryLoadGame prefix records the last chosen slot, a
 * SHA-256 of the root save.sv, SaveSystem.loadedRun and the save header. The postfix first applies
 * SaveStateBridge's pending world identity and then logs the restored biome depth. Watch is a
 * coroutine that polls scene and world state each frame until the world is usable, then calls
 * ReportCurrentWorld. That report puts seed inputs, derived stage seeds, sampled terrain and fluid
 * cells, player and chip positions and file hashes on one line. BeforeTryLoad and
 * ReportCurrentWorld catch their own exceptions and only log them.
 */
using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace SaveManager
{
    internal static class LoadTrace
    {
        public static void BeforeTryLoad()
        {
            try
            {
                string save = Paths.VanillaSave;
                // Stays "missing save" when no root save exists; a file whose header cannot be
                // read reports "invalid save".
                string state = "missing save";
                if (File.Exists(save))
                    state = SaveProbe.ReadHeader(save, out SaveProbe.Header h)
                        ? "character=" + h.character + ", biome=" + h.biome + ", runtime=" + h.runTime
                        : "invalid save";
                Log.Info("[读档追踪] slot=" + Plugin.LastDiagnosticSlot
                    + ";rootSave=" + FileDigest(Paths.VanillaSave)
                    + ";loadedRun=" + SaveSystem.loadedRun + ";" + state);
            }
            catch (Exception e) { Log.Warn("Load trace: " + e.Message); }
        }

        public static void ReportCurrentWorld()
        {
            try
            {
                WorldGeneration world = WorldGeneration.world;
                if (world == null)
                {
                    Log.Warn("[复现诊断] world=null");
                    return;
                }

                string save = "unavailable";
                string sidecar = "unavailable";
                // Without a recorded slot both slot hashes read "unavailable"; FileDigest itself
                // returns "missing" when SlotSavePath gives null or the file is absent.
                if (!string.IsNullOrEmpty(Plugin.LastDiagnosticSlot))
                {
                    save = FileDigest(SaveProbe.SlotSavePath(Plugin.LastDiagnosticSlot));
                    sidecar = FileDigest(Paths.SlotState(Plugin.LastDiagnosticSlot));
                }

                // An unseeded world logs layerSeed 0 and stageSeeds "none".
                int layerSeed = IndependentSeedSystem.IsSeeded ? IndependentSeedSystem.CurrentLayerSeed() : 0;
                string stageSeeds = StageSeeds(layerSeed);
                string terrain = SampleArray(GetPrivateArray(world, "worldBlocks"));
                string fluid = FluidManager.main == null ? "null" : SampleArray(FluidManager.main.fluid);
                string player = PlayerCamera.main == null || PlayerCamera.main.body == null
                    ? "null" : F(PlayerCamera.main.body.transform.position);
                string chip = ReadPrivateTransform(world, "chip");

                Log.Info("[复现诊断] slot=" + Plugin.LastDiagnosticSlot
                    + ";rootSave=" + FileDigest(Paths.VanillaSave)
                    + ";slotSave=" + save
                    + ";sidecar=" + sidecar
                    + ";provider=" + IndependentSeedSystem.EffectiveProvider
                    + ";seeded=" + IndependentSeedSystem.IsSeeded
                    + ";base=" + IndependentSeedSystem.BaseSeed
                    + ";input=" + IndependentSeedSystem.Input
                    + ";format=" + IndependentSeedSystem.FormatVersion
                    + ";layerSeed=" + layerSeed
                    + ";stageSeeds=" + stageSeeds
                    + ";biomeDepth=" + world.biomeDepth
                    + ";totalTraveled=" + world.totalTraveled
                    + ";dims=" + world.width + "x" + world.height
                    + ";terrain=" + terrain
                    + ";fluid=" + fluid
                    + ";player=" + player
                    + ";chip=" + chip
                    + ";generating=" + world.generatingWorld
                    + ";scene=" + SceneManager.GetActiveScene().name);
            }
            catch (Exception e) { Log.Error("[复现诊断] failed: " + e); }
        }

        private static string StageSeeds(int layerSeed)
        {
            if (!IndependentSeedSystem.IsSeeded) return "none";
            // Each stage offset is added to the layer seed: layerSeed 100 gives pre=2100,
            // terrain=4100, borders=4600, chip=4100 and lava=9100.
            return "pre=" + (layerSeed + 2000)
                + ",background=" + (layerSeed + 3000)
                + ",terrain=" + (layerSeed + 4000)
                + ",borders=" + (layerSeed + 4500)
                + ",chip=" + (layerSeed + 4000)
                + ",player=" + (layerSeed + 6000)
                + ",entities=" + (layerSeed + 7000)
                + ",finish=" + (layerSeed + 8000)
                + ",lava=" + (layerSeed + 9000);
        }
        /// <summary>
        /// Eight fixed diagonal coordinates, wrapped by SampleArray to the array size, give a small
        /// fingerprint without dumping whole grids.
        /// </summary>
        private static readonly int[,] SamplePoints = { { 0, 0 }, { 1, 1 }, { 8, 8 }, { 16, 16 },
            { 32, 32 }, { 64, 64 }, { 128, 128 }, { 256, 256 } };

        private static Array GetPrivateArray(WorldGeneration world, string fieldName)
        {
            FieldInfo field = typeof(WorldGeneration).GetField(
                fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(world) as Array;
        }

        private static string SampleArray(Array array)
        {
            // Only two-dimensional arrays are sampled; null or any other rank gives "null".
            if (array == null || array.Rank != 2) return "null";

            int width = array.GetLength(0);
            int height = array.GetLength(1);
            // A zero-length dimension returns only the size, which also keeps the modulo below
            // from dividing by zero.
            if (width <= 0 || height <= 0) return width + "x" + height;

            string result = width + "x" + height;
            for (int i = 0; i < SamplePoints.GetLength(0); i++)
            {
                // Wrapping with modulo keeps every point in range: on a 100x50 grid, (64,64)
                // becomes 64:14 and (128,128) becomes 28:28.
                int x = SamplePoints[i, 0] % width;
                int y = SamplePoints[i, 1] % height;
                object value = array.GetValue(x, y);
                result += "," + x + ":" + y + "="
                        + Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            }
            return result;
        }
        private static string ReadPrivateTransform(WorldGeneration world, string fieldName)
        {
            try
            {
                FieldInfo field = typeof(WorldGeneration).GetField(
                    fieldName, BindingFlags.Instance | BindingFlags.NonPublic);
                Transform transform = field == null ? null : field.GetValue(world) as Transform;
                return transform == null ? "null" : F(transform.position);
            }
            catch { return "error"; }
        }

        /// <summary>
        /// The "R" round-trip format with invariant culture prints each float with enough digits to
        /// tell apart positions that differ only slightly, and with a dot separator on every
        /// locale.
        /// </summary>
        private static string F(Vector3 v)
        {
            return v.x.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ","
                + v.y.ToString("R", System.Globalization.CultureInfo.InvariantCulture) + ","
                + v.z.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        private static string FileDigest(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path)) return "missing";
            // Returns the digest as 64 uppercase hex characters with the dashes from BitConverter
            // removed; the file is streamed rather than read whole.
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (var stream = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", string.Empty);
        }

        /// <summary>
        /// Gives up after timeoutSeconds of unscaled time, so a paused game with timeScale 0 still
        /// times out, and logs every scene change it sees along the way.
        /// </summary>
        public static System.Collections.IEnumerator Watch(float timeoutSeconds = 30f)
        {
            string before = SceneManager.GetActiveScene().name;
            float elapsed = 0f;
            int stableFrames = 0;
            while (elapsed < timeoutSeconds)
            {
                string now = SceneManager.GetActiveScene().name;
                if (now != before)
                {
                    Log.Info("[读档追踪] " + before + " -> " + now);
                    before = now;
                }

                WorldGeneration world = WorldGeneration.world;
                bool ready = now == "SampleScene" && world != null && !world.generatingWorld
                    && PlayerCamera.main != null && PlayerCamera.main.body != null;
                // Readiness must hold for three consecutive frames; any frame that is not ready
                // resets the count to zero.
                stableFrames = ready ? stableFrames + 1 : 0;
                if (stableFrames >= 3)
                {
                    ReportCurrentWorld();
                    yield break;
                }

                elapsed += Time.unscaledDeltaTime;
                yield return null;
            }
            Log.Error("[读档追踪] stable world timed out from " + before);
        }
    }

    [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
    internal static class Patch_SaveSystem_TryLoadGame
    {
        private static void Prefix() { LoadTrace.BeforeTryLoad(); }
        private static void Postfix()
        {
            // Runs after TryLoadGame returns, then logs biomeDepth only when a world object
            // exists.
            SaveStateBridge.ApplyPendingWorldIdentity();
            if (WorldGeneration.world != null)
                Log.Info("[读档追踪] restored biomeDepth=" + WorldGeneration.world.biomeDepth);
        }
    }
}
