/*
 * Runs the game's map-generation coroutines on a private UnityEngine.Random stream, seeded from
 * the current layer seed plus a fixed per-stage salt, so that a given seed rebuilds the same map.
 * Harmony postfixes on each WorldGeneration stage replace the returned iterator with a wrapper.
 * The wrapper steps the original and any nested iterators itself. Around each step it swaps the
 * world RNG state in, then saves it back and restores the main state, so code outside generation
 * sees the main stream unchanged.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SaveManager
{
    /// <summary>
    /// 独立地图种子：地形生成使用独立 RNG，只在地图协程执行 MoveNext 时生效，
    /// 其余时间保留主 RNG 的状态不受影响。
    /// 目标是让输入相同的种子复现同一张地图。
    /// </summary>
    internal static class IndependentWorldSeedPatch
    {
        /// <summary>
        /// Runs as a postfix on iterator methods. Their bodies have not started yet, so every step
        /// of the stage runs inside the seeded wrapper. Salt addition is unchecked by default in
        /// C#, so a large layer seed wraps around instead of throwing. For example, a layer seed of
        /// 12345 and stage salt 4000 give seed 16345.
        /// </summary>
        private static void Wrap(ref IEnumerator result, int stageSalt)
        {
            // 兼容模式/关闭时直接放行，保持原版地图
            if (result == null || !IndependentSeedSystem.ShouldSeedTerrain || IndependentSeedSystem.UseQoLProvider) return;
            IndependentSeedSystem.EnsureForGeneration();
            int seed = IndependentSeedSystem.CurrentLayerSeed() + stageSalt;
            result = SeededCoroutine(result, seed);
        }

        /// <summary>
        /// Unlike the patched stages, this adds no stage salt and seeds with the bare layer seed.
        /// </summary>
        internal static IEnumerator SeededCoroutineForTest(IEnumerator root)
            => SeededCoroutine(root);

        private static IEnumerator SeededCoroutine(IEnumerator root)
            => SeededCoroutine(root, null);

        private static IEnumerator SeededCoroutine(IEnumerator root, int? seedOverride)
        {
            int seed = seedOverride ?? IndependentSeedSystem.CurrentLayerSeed();
            // The world state is built by seeding once and snapshotting. The finally block
            // restores the main state even if InitState throws, so creating the wrapper never
            // disturbs the main stream.
            IndependentSeedSystem.CommitGenerationStart();
            var mainState = UnityEngine.Random.state;
            UnityEngine.Random.State worldState;
            try
            {
                UnityEngine.Random.InitState(seed);
                worldState = UnityEngine.Random.state;
            }
            finally
            {
                UnityEngine.Random.state = mainState;
            }
            Log.Info("独立地图 RNG 已初始化：" + seed);
            // Nested IEnumerators yielded by a stage are pushed here and stepped inline instead of
            // being handed to Unity. Their random calls then continue the same world stream in a
            // fixed order.
            var stack = new Stack<IEnumerator>();
            stack.Push(root);
            try
            {
                while (stack.Count > 0)
                {
                    bool hasNext;
                    object current = null;
                    var active = stack.Peek();
                    // The main state is re-read every step, not reused from before the loop,
                    // because other code may have advanced it during the previous yield.
                    var main = UnityEngine.Random.state;
                    try
                    {
                        // 只把当前地图协程真正执行 MoveNext 的那几步放在地图 RNG 里。
                        // 不在整个协程生命周期持续持有 RNG，避免外层 yield / progress UI / 其他地图协程
                        // 干扰 Random.state。MoveNext 内部的 UnityEngine.Random.xxx() 会看到 worldState，
                        // 返回外层前把推进后的状态存回 worldState，再恢复主 RNG。
                        UnityEngine.Random.state = worldState;
                        hasNext = active.MoveNext();
                        if (hasNext) current = active.Current;
                        worldState = UnityEngine.Random.state;
                    }
                    finally
                    {
                        UnityEngine.Random.state = main;
                    }
                    // A finished iterator is popped and disposed. The loop then resumes its parent
                    // on the next pass without yielding a frame.
                    if (!hasNext)
                    {
                        stack.Pop();
                        if (active is IDisposable disposable) disposable.Dispose();
                        continue;
                    }
                    if (current is IEnumerator child)
                    {
                        stack.Push(child);
                        continue;
                    }
                    // Anything that is not an IEnumerator, such as null or a wait instruction,
                    // goes to the outer coroutine runner while the main RNG is active.
                    yield return current;
                }
            }
            finally
            {
                // Runs when the wrapper completes or is disposed early. It disposes every iterator
                // still on the stack, innermost first. One failing Dispose is logged and does not
                // stop the rest.
                while (stack.Count > 0)
                {
                    try
                    {
                        if (stack.Pop() is IDisposable d) d.Dispose();
                    }
                    catch (Exception e)
                    {
                        Log.Warn("释放地形生成协程失败：" + e.Message);
                    }
                }
            }
        }

        /// <summary>阶段 ①：预处理</summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPreprocess")]
        internal static class WorldPreprocessPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 2000);
        }

        /// <summary>阶段 ②：背景</summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldCreateBackground")]
        internal static class WorldCreateBackgroundPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 3000);
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldGenerateTerrain")]
        internal static class WorldGenerateTerrainPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 4000);
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldGenerateWorldBorders")]
        internal static class WorldGenerateWorldBordersPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 4500);
        }

        /// <summary>晶块放置，与 WorldGenerateTerrain 使用同一阶段盐值</summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPlaceChip")]
        internal static class WorldPlaceChipPatch
        {
            /// <summary>
            /// Shares salt 4000 with WorldGenerateTerrain, so both stages start from an identical
            /// world RNG state for the same layer seed.
            /// </summary>
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 4000);
        }

        /// <summary>阶段 ③：建筑/洞穴</summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldGenerateStructures")]
        internal static class WorldGenerateStructuresPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 5000);
        }

        /// <summary>阶段 ④：玩家放置</summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPlacePlayer")]
        internal static class WorldPlacePlayerPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 6000);
        }

        /// <summary>阶段 ⑤：实体/陷阱</summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPlaceEntities")]
        internal static class WorldPlaceEntitiesPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 7000);
        }

        /// <summary>阶段 ⑥：收尾</summary>
        [HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
        internal static class FinishWorldGenerationPatch
        {
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 8000);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GeothermalLavaCool")]
        internal static class IndependentGeothermalSeedPatch
        {
            /// <summary>
            /// The geothermal lava cooling stage uses the highest salt, 9000, and is wrapped in the
            /// same way as the other stages.
            /// </summary>
            static void Postfix(ref IEnumerator __result) => Wrap(ref __result, 9000);
        }
    }
}
