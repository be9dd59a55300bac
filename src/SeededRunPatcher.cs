/*
 * Makes each world layer's generation reproducible from the run seed by hooking the game's
 * generation methods with Harmony, and tidies the player's spawn once generation ends. A layer
 * seed is built from the run seed and the distance traveled. Each patched coroutine phase,
 * synchronous generator, trader inventory and openable gets that seed plus its own offset or
 * position term. Coroutines are wrapped so their random state is swapped in and out around every
 * step, while synchronous methods are bracketed by a prefix that reseeds and a finalizer that
 * undoes it. Static fields hold the isolated System.Random, the noise and entity counters and the
 * phase name, and they are reset around GenerateWorld, RegenerateWorld, Clear and ContinueRun.
 * When the FinishWorldGeneration coroutine ends, elders near spawn are moved, the player is put on
 * solid ground, and nearby liquids and traps are cleared.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Patches WorldGeneration to use a deterministic seed derived from the
    /// per-layer layerSeed (itself derived from the run seed) when generating
    /// each layer. This reproduces the same zone layout, enemy & spawn placement
    /// for a given seed-and-layer — not just the terrain.
    /// </summary>
    internal class SeededRunPatcher
    {
        /// <summary>
        /// Set by Initialize. EndRngScope uses it null-conditionally, but WorldGen_Start_Prefix
        /// does not, so Initialize must run before the first world generation.
        /// </summary>
        private static ManualLogSource Logger;
        /// <summary>
        /// Entity ids treated as traps near spawn. They are compared case-insensitively with names
        /// after NormalizeEntityId strips "(Clone)" and any path prefix, so "LandMine(Clone)"
        /// matches "landmine".
        /// </summary>
        private static readonly HashSet<string> TrapEntityIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "antirad",
            "barbedwirefence",
            "beartrap",
            "caveticks",
            "coil",
            "drillpod",
            "grabberplant",
            "grabbershroom",
            "gunmine",
            "jumppad",
            "landmine",
            "overgrowntick",
            "radbarrel",
            "shadecrawler",
            "sidestabber",
            "sidestabberflip",
            "snowstrider",
            "soundcannon",
            "spentfuel",
            "spikestabber",
            "thornbackyoung",
            "wallbiter"
        };

        /// <summary>
        /// Elders closer than this many world units to the player are relocated. The relocation
        /// ring starts at this radius plus SpawnLiquidClearRadius, that is 55 units.
        /// </summary>
        private const float ElderSpawnSafeRadius = 45f;
        /// <summary>
        /// A trap is removed when its y is above the spawn y minus this buffer, whatever its
        /// horizontal distance from spawn.
        /// </summary>
        private const float TrapSpawnVerticalBuffer = 5f;
        /// <summary>
        /// Traps within this straight-line distance of spawn are removed. The test compares squared
        /// distances, so the threshold is 144.
        /// </summary>
        private const float TrapClearRadius = 12f;
        /// <summary>
        /// Radius in world units of the circle drained of liquid around spawn. It also widens the
        /// inner edge of the elder relocation ring.
        /// </summary>
        private const float SpawnLiquidClearRadius = 10f;

        /// <summary>
        /// Call once at plugin load. PatchAll applies every Harmony-attributed method in this
        /// class. The structure patch is applied by hand because its target type exists only when
        /// the other plugin is loaded.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            
            var harmony = new Harmony("org.bepinex.plugins.qol.seededruns");
            harmony.PatchAll(typeof(SeededRunPatcher));

            // Optionally patch custom modded structures if the mod is loaded.
            if (BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("com.modauthor.morestructures"))
            {
                // Any failure inside is swallowed, so a missing target leaves the rest of seeded
                // generation unaffected.
                PatchCustomStructures(harmony);
            }
        }

        // --- Deterministic RNG infrastructure ---
        // Unity's Random.Range is global and can diverge between runs if coroutines
        // yield at different points. We store a stateful RNG instance that persists
        // across calls during world generation, so the seed sequence remains consistent.
        private static System.Random _worldGenRng = null;
        /// <summary>
        /// Counts FastNoiseLite constructions during generation. Each construction gets the layer
        /// seed plus this count times 8121, so noise seeds depend on construction order and the
        /// counter must be zeroed before each pass.
        /// </summary>
        private static int _noiseGenStep = 0;
        /// <summary>
        /// Numbers DistributeEntities calls within a pass, so repeated calls for the same prefab
        /// and densities still get distinct seeds. Results reproduce only if the calls happen in
        /// the same order.
        /// </summary>
        private static int _distributeEntitiesCallIndex = 0;
        /// <summary>
        /// Label of the active phase. It is read only by the error log in EndRngScope.
        /// </summary>
        private static string _currentGenerationPhase = "";
        
        /// <summary>
        /// Saved RNG state of the enclosing scope, restored when a seeded
        /// generation step finishes.
        /// </summary>
        private struct RngScopeState
        {
            /// <summary>
            /// False in the default value, which prefixes hand over when seeding is off or in
            /// legacy mode, so EndRngScope then restores nothing.
            /// </summary>
            public bool Active;
            public UnityEngine.Random.State PreviousState;
            public System.Random PreviousWorldGenRng;
            public string PreviousGenerationPhase;
        }

        /// <summary>
        /// Wraps a generation coroutine so it draws from its own Unity and System.Random state. On
        /// each step the phase state is swapped in, the inner step runs, the advanced state is
        /// saved back and the caller's state is restored. Frames or other coroutines running
        /// between steps therefore neither disturb nor see the phase's random sequence.
        /// </summary>
        private sealed class SeededCoroutine : IEnumerator, IDisposable
        {
            private readonly IEnumerator inner;
            private readonly Action onCompleted;
            private UnityEngine.Random.State phaseState;
            private System.Random phaseRng;
            private readonly string phase;
            private bool completed;

            public SeededCoroutine(IEnumerator inner, int seed, string phase, Action onCompleted)
            {
                this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
                this.phase = phase;
                this.onCompleted = onCompleted;

                // Unity only yields a state for a seed through InitState. The global generator is
                // therefore seeded briefly, its state captured, and the caller's state put back in
                // the finally block.
                UnityEngine.Random.State originalState = UnityEngine.Random.state;
                try
                {
                    UnityEngine.Random.InitState(seed);
                    this.phaseState = UnityEngine.Random.state;
                    this.phaseRng = new System.Random(seed);
                }
                finally
                {
                    UnityEngine.Random.state = originalState;
                }
            }

            public object Current => inner.Current;

            public bool MoveNext()
            {
                // The outer values are captured first, so the finally block can put them back even
                // if the inner step throws.
                UnityEngine.Random.State originalState = UnityEngine.Random.state;
                System.Random originalRng = _worldGenRng;
                string originalPhase = _currentGenerationPhase;
                try
                {
                    UnityEngine.Random.state = phaseState;
                    _worldGenRng = phaseRng;
                    _currentGenerationPhase = phase;

                    // The inner step runs with the phase state active, so anything it calls,
                    // including GetSeededValue and GetSeededRange, reads this phase's generators.
                    bool hasNext = inner.MoveNext();
                    // The completed flag stops the callback from firing twice if MoveNext is
                    // called again after the end. The callback runs while the phase state is still
                    // active, before the finally block restores the caller's state.
                    if (!hasNext && !completed)
                    {
                        completed = true;
                        onCompleted?.Invoke();
                    }

                    return hasNext;
                }
                finally
                {
                    // Saving the advanced state here lets the next step continue the sequence
                    // instead of restarting it. phaseRng is reread in case the step replaced
                    // _worldGenRng.
                    phaseState = UnityEngine.Random.state;
                    phaseRng = _worldGenRng;
                    UnityEngine.Random.state = originalState;
                    _worldGenRng = originalRng;
                    _currentGenerationPhase = originalPhase;
                }
            }

            public void Reset() => throw new NotSupportedException();

            public void Dispose()
            {
                (inner as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Used in legacy mode, below seed format version 2, where no state is swapped. Steps pass
        /// through unchanged and the callback is invoked once when the inner coroutine ends.
        /// </summary>
        private sealed class CompletionCoroutine : IEnumerator, IDisposable
        {
            private readonly IEnumerator inner;
            private readonly Action onCompleted;
            private bool completed;

            public CompletionCoroutine(IEnumerator inner, Action onCompleted)
            {
                this.inner = inner ?? throw new ArgumentNullException(nameof(inner));
                this.onCompleted = onCompleted;
            }

            public object Current => inner.Current;

            public bool MoveNext()
            {
                bool hasNext = inner.MoveNext();
                if (!hasNext && !completed)
                {
                    completed = true;
                    onCompleted?.Invoke();
                }

                return hasNext;
            }

            public void Reset() => throw new NotSupportedException();

            public void Dispose()
            {
                (inner as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// Adds totalTraveled times a fixed multiplier to the run seed, so each layer differs while
        /// staying a pure function of seed and distance; totalTraveled 0 gives the run seed itself.
        /// WorldGeneration.world must be non-null when this is called.
        /// </summary>
        private static int GetLayerSeed()
        {
            int totalTraveled = WorldGeneration.world.totalTraveled;
            int layerOffset = totalTraveled * 265443576;
            return SeedManager.CurrentSeed + layerOffset;
        }
        
        /// <summary>
        /// Accessor for other classes, with the same precondition on WorldGeneration.world.
        /// </summary>
        public static int GetCurrentLayerSeed() => GetLayerSeed();
        
        /// <summary>
        /// Initialise the isolated world-generation RNG for a new generation phase.
        /// Call this at the beginning of each coroutine phase so all subsequent
        /// Random calls are deterministic given the same phase seed.
        /// </summary>
        private static void InitializeWorldGenRng(int baseSeed, string phase)
        {
            // Replaces the instance rather than reseeding it, so the previous generator is dropped
            // unless a caller saved it first, as BeginRngScope does.
            _worldGenRng = new System.Random(baseSeed);
            _currentGenerationPhase = phase;
        }

        /// <summary>
        /// Captures the current Unity state, isolated generator and phase before reseeding, and
        /// returns them for the matching EndRngScope. With resetIsolatedRng false only Unity's
        /// generator is reseeded, and _worldGenRng keeps advancing the enclosing phase's sequence.
        /// </summary>
        private static RngScopeState BeginRngScope(int seed, string phase, bool resetIsolatedRng = true)
        {
            RngScopeState state = new RngScopeState
            {
                Active = true,
                PreviousState = UnityEngine.Random.state,
                PreviousWorldGenRng = _worldGenRng,
                PreviousGenerationPhase = _currentGenerationPhase
            };

            UnityEngine.Random.InitState(seed);
            if (resetIsolatedRng)
                InitializeWorldGenRng(seed, phase);

            return state;
        }

        /// <summary>
        /// Chooses between the seed formats. Below version 2 it reseeds globally and returns an
        /// inactive state, so the new seed stays in effect after the method. From version 2 on it
        /// opens a scope that the finalizer undoes.
        /// </summary>
        private static RngScopeState BeginGenerationRng(int seed, string phase, bool resetIsolatedRng = true)
        {
            if (!ShouldUseScopedRng())
            {
                UnityEngine.Random.InitState(seed);
                if (resetIsolatedRng)
                    InitializeWorldGenRng(seed, phase);
                return default;
            }

            return BeginRngScope(seed, phase, resetIsolatedRng);
        }

        /// <summary>
        /// Called from Harmony finalizers, which run whether or not the patched method threw. It
        /// logs any exception, restores an active scope and returns the exception unchanged so
        /// Harmony rethrows it. The phase named in the log is the patched method's own, since
        /// restoration happens afterwards.
        /// </summary>
        private static Exception EndRngScope(Exception exception, RngScopeState state)
        {
            if (exception != null)
            {
                Logger?.LogError($"[SeededRun] Exception during seeded generation ({_currentGenerationPhase}): {exception}");
            }

            if (state.Active)
            {
                try
                {
                    UnityEngine.Random.state = state.PreviousState;
                    _worldGenRng = state.PreviousWorldGenRng;
                    _currentGenerationPhase = state.PreviousGenerationPhase;
                }
                catch (Exception restoreException)
                {
                    Logger?.LogError($"[SeededRun] Failed to restore Unity RNG state: {restoreException}");
                }
            }

            return exception;
        }

        /// <summary>
        /// Replaces the coroutine returned by a patched method, and leaves a null result alone. In
        /// legacy mode seeding happens at once, when the postfix runs rather than on each step, and
        /// a wrapper is added only to fire a callback.
        /// </summary>
        private static void WrapSeededCoroutine(ref IEnumerator result, int seed, string phase, Action onCompleted = null)
        {
            if (result == null)
                return;

            if (!ShouldUseScopedRng())
            {
                UnityEngine.Random.InitState(seed);
                InitializeWorldGenRng(seed, phase);
                if (onCompleted != null)
                    result = new CompletionCoroutine(result, onCompleted);
                return;
            }

            result = new SeededCoroutine(result, seed, phase, onCompleted);
        }

        /// <summary>
        /// Seeded generation applies only to seeded single-player runs outside the Void override.
        /// Each prefix and postfix checks this before seeding, so unseeded play keeps the game's
        /// own randomness.
        /// </summary>
        private static bool ShouldUseQoLSeededWorldgen()
        {
            if (!SeedManager.IsSeeded)
                return false;

            if (MultiplayerCompat.IsActive)
                return false;

            if (WorldGeneration.world != null && WorldGeneration.world.biomeOverride == WorldGeneration.OverrideSceneType.Void)
                return false;

            return true;
        }

        /// <summary>
        /// Version 2 and later restore the enclosing random state after each scope. Lower versions
        /// reseed the global generator and leave it reseeded.
        /// </summary>
        private static bool ShouldUseScopedRng() => SeedManager.SeedFormatVersion >= 2;

        /// <summary>
        /// Combines the layer seed, a stable hash of the prefab name, both densities and the call
        /// index; for example, minPerChunk 0.5 and maxPerChunk 1.5 add 500 and 150. A null prefab
        /// would hash the empty string, but the prefix never passes null.
        /// </summary>
        private static int ComposeDistributeEntitySeed(GameObject basObj, float minPerChunk, float maxPerChunk, int callIndex)
        {
            int layerSeed = GetLayerSeed();
            int nameHash = SeedManager.GetStableHash(basObj != null ? basObj.name : string.Empty);
            int minScaled = (int)(minPerChunk * 1000f);
            int maxScaled = (int)(maxPerChunk * 100f);
            return layerSeed + nameHash + minScaled + maxScaled + (callIndex * 486187739);
        }
        
        // --- Seeded RNG wrapper methods ---
        // These wrap UnityEngine.Random with our isolated _worldGenRng when seeded,
        // ensuring deterministic generation that doesn't depend on global RNG state.
        
        public static float GetSeededValue()
        {
            // Falls back to Unity's generator when seeding is off or no phase has created
            // _worldGenRng yet, for example right after RegenerateWorld_Prefix cleared it.
            if (!ShouldUseQoLSeededWorldgen())
                return UnityEngine.Random.value;
            if (_worldGenRng == null)
                return UnityEngine.Random.value;
            return (float)_worldGenRng.NextDouble();
        }
        
        /// <summary>
        /// Max is exclusive in both branches, matching Unity's integer Range. System.Random.Next
        /// throws when min is greater than max.
        /// </summary>
        public static int GetSeededRange(int min, int max)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return UnityEngine.Random.Range(min, max);
            if (_worldGenRng == null)
                return UnityEngine.Random.Range(min, max);
            return _worldGenRng.Next(min, max);
        }
        
        /// <summary>
        /// The seeded branch maps NextDouble's [0, 1) onto [min, max), so max itself is never
        /// returned, while Unity's float Range can return it. With min 0 and max 360, a draw of
        /// 0.25 gives 90.
        /// </summary>
        public static float GetSeededRange(float min, float max)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return UnityEngine.Random.Range(min, max);
            if (_worldGenRng == null)
                return UnityEngine.Random.Range(min, max);
            return min + (float)_worldGenRng.NextDouble() * (max - min);
        }

        [HarmonyPatch(typeof(WorldGeneration), "Start")]
        [HarmonyPrefix]
        private static void WorldGen_Start_Prefix()
        {
            // Multiplayer and Void worlds keep the game's own randomness, so all seeded state is
            // cleared first so nothing from an earlier run carries over.
            if (MultiplayerCompat.IsActive)
            {
                _worldGenRng = null;
                _noiseGenStep = 0;
                _distributeEntitiesCallIndex = 0;
                return;
            }

            if (WorldGeneration.world != null && WorldGeneration.world.biomeOverride == WorldGeneration.OverrideSceneType.Void)
            {
                _worldGenRng = null;
                _noiseGenStep = 0;
                _distributeEntitiesCallIndex = 0;
                return;
            }

            // Ensure legacy saves have a valid seed before world generation
            if (SeedManager.EnsureNonZeroSeedForLoadedRun())
            {
                Logger.LogInfo($"[SeededRun] Migrated save had seed 0, assigned random seed {SeedManager.CurrentSeed}");
            }

            if (!ShouldUseQoLSeededWorldgen())
                return;

            // Only legacy mode seeds at Start. In version 2 mode each wrapped phase seeds itself
            // instead.
            if (!ShouldUseScopedRng())
            {
                // The global and isolated generators both start from the same layer seed.
                UnityEngine.Random.InitState(GetLayerSeed());
                InitializeWorldGenRng(GetLayerSeed(), "Start");
            }
        }

        /// <summary>
        /// A Harmony postfix on an iterator method runs when the enumerator is created, before any
        /// of the method body executes. The counters reset here therefore cover the whole pass.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "GenerateWorld")]
        [HarmonyPostfix]
        private static void GenerateWorld_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // Reset noise generator counter for deterministic noise order
            _noiseGenStep = 0;
            _distributeEntitiesCallIndex = 0;

            // Each phase uses the layer seed plus its own offset: 500 for InstantiateWorld, 1000
            // here, then 2000 up to 8000, with sub-generators in between. Phases therefore do not
            // share a random sequence.
            int baseSeed = GetLayerSeed() + 1000;
            WrapSeededCoroutine(ref __result, baseSeed, "GenerateWorld");
        }
        
        /// <summary>
        /// Only noise objects built while generatingWorld is set are reseeded, and the incoming
        /// seed is discarded. With layer seed S, the first construction gets S, the second S + 8121
        /// and the third S + 16242.
        /// </summary>
        [HarmonyPatch(typeof(FastNoiseLite), MethodType.Constructor, new[] { typeof(int) })]
        [HarmonyPrefix]
        private static void FastNoise_Ctor_Prefix(ref int seed)
        {
            if (ShouldUseQoLSeededWorldgen() && WorldGeneration.world != null && WorldGeneration.world.generatingWorld)
            {
                seed = GetLayerSeed() + (_noiseGenStep * 8121);
                _noiseGenStep++;
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldPreprocess")]
        [HarmonyPostfix]
        private static void WorldPreprocess_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;
            WrapSeededCoroutine(ref __result, GetLayerSeed() + 2000, "WorldPreprocess");
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldCreateBackground")]
        [HarmonyPostfix]
        private static void WorldCreateBackground_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;
            WrapSeededCoroutine(ref __result, GetLayerSeed() + 3000, "WorldCreateBackground");
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldGenerateTerrain")]
        [HarmonyPostfix]
        private static void WorldGenerateTerrain_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;
            // Reset noise generator counter just before terrain generation
            _noiseGenStep = 0;
            WrapSeededCoroutine(ref __result, GetLayerSeed() + 4000, "WorldGenerateTerrain");
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldGenerateWorldBorders")]
        [HarmonyPostfix]
        private static void WorldGenerateWorldBorders_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;
            WrapSeededCoroutine(ref __result, GetLayerSeed() + 4500, "WorldGenerateWorldBorders");
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldGenerateStructures")]
        [HarmonyPostfix]
        private static void WorldGenerateStructures_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;
            WrapSeededCoroutine(ref __result, GetLayerSeed() + 5000, "WorldGenerateStructures");
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldPlacePlayer")]
        [HarmonyPostfix]
        private static void WorldPlacePlayer_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            WrapSeededCoroutine(ref __result, GetLayerSeed() + 6000, "WorldPlacePlayer");
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldPlaceEntities")]
        [HarmonyPostfix]
        private static void WorldPlaceEntities_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            WrapSeededCoroutine(ref __result, GetLayerSeed() + 7000, "WorldPlaceEntities");
        }

        [HarmonyPatch(typeof(WorldGeneration), "FinishWorldGeneration")]
        [HarmonyPostfix]
        private static void FinishWorldGeneration_RngPostfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // In version 2 mode the callback runs while this phase's state is still active, so
            // elder relocation draws from the phase's seeded sequence.
            WrapSeededCoroutine(
                ref __result,
                GetLayerSeed() + 8000,
                "FinishWorldGeneration",
                FinishWorldGeneration_Completed);
        }

        /// <summary>
        /// Order matters. Elders are kept clear of the original spawn position, then the player may
        /// be moved, and liquid and trap clearing use the player's final position.
        /// </summary>
        private static void FinishWorldGeneration_Completed()
        {
            if (WorldGeneration.world == null ||
                PlayerCamera.main == null ||
                PlayerCamera.main.body == null)
                return;

            if (ShouldSkipSpawnSafetyForFreshRunStart())
                return;

            KeepEldersAwayFromSpawn(PlayerCamera.main.body.transform.position, ElderSpawnSafeRadius);
            EnsurePlayerOnSolidGroundLikeVanilla();
            ClearNearbyLiquidsAtSpawn();
            RemoveNearbyTrapsLikeVanilla();
        }

        /// <summary>
        /// Only fresh, unloaded runs with less than 50 traveled skip the clean-up. Loaded saves
        /// always get it; for example, a fresh run at totalTraveled 0 skips it.
        /// </summary>
        private static bool ShouldSkipSpawnSafetyForFreshRunStart()
        {
            if (SaveSystem.loadedRun)
                return false;

            if (WorldGeneration.world == null)
                return false;

            return WorldGeneration.world.totalTraveled < 50;
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateLifePods")]
        [HarmonyPrefix]
        private static void GenerateLifePods_Prefix(float amt, out RngScopeState __state)
        {
            // Harmony passes __state from this prefix to the finalizer of the same call. The
            // default value makes the finalizer a no-op when seeding is off.
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // amt is scaled by 1000 and truncated into the seed, so amounts differing by less than
            // 0.001 can share one. For example, amt 0.25 gives layer seed + 5350.
            int seed = GetLayerSeed() + 5100 + (int)(amt * 1000);
            __state = BeginGenerationRng(seed, "GenerateLifePods");
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateLifePods")]
        [HarmonyFinalizer]
        private static Exception GenerateLifePods_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateDropCapsules")]
        [HarmonyPrefix]
        private static void GenerateDropCapsules_Prefix(float amt, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            int seed = GetLayerSeed() + 5200 + (int)(amt * 1000);
            __state = BeginGenerationRng(seed, "GenerateDropCapsules");
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateDropCapsules")]
        [HarmonyFinalizer]
        private static Exception GenerateDropCapsules_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateCollapsedPods")]
        [HarmonyPrefix]
        private static void GenerateCollapsedPods_Prefix(float amt, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            int seed = GetLayerSeed() + 5300 + (int)(amt * 1000);
            __state = BeginGenerationRng(seed, "GenerateCollapsedPods");
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateCollapsedPods")]
        [HarmonyFinalizer]
        private static Exception GenerateCollapsedPods_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateOres")]
        [HarmonyPrefix]
        private static void GenerateOres_Prefix(out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            __state = BeginGenerationRng(GetLayerSeed() + 5400, "GenerateOres");
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateOres")]
        [HarmonyFinalizer]
        private static Exception GenerateOres_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateTree")]
        [HarmonyPrefix]
        private static void GenerateTree_Prefix(Vector2Int pos, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // Seeded from the tile position, so each tree is reproducible however many trees came
            // before it; pos (10, 4) gives layer seed + 5500 + 310 + 68. The isolated generator is
            // not reset, so GetSeeded calls continue the enclosing phase's sequence.
            int localSeed = GetLayerSeed() + 5500 + (pos.x * 31) + (pos.y * 17);
            __state = BeginGenerationRng(localSeed, "GenerateTree", resetIsolatedRng: false);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateTree")]
        [HarmonyFinalizer]
        private static Exception GenerateTree_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateBigMushroom")]
        [HarmonyPrefix]
        private static void GenerateBigMushroom_Prefix(Vector2Int pos, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // Same scheme as GenerateTree, with base offset 5600.
            int localSeed = GetLayerSeed() + 5600 + (pos.x * 31) + (pos.y * 17);
            __state = BeginGenerationRng(localSeed, "GenerateBigMushroom", resetIsolatedRng: false);
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateBigMushroom")]
        [HarmonyFinalizer]
        private static Exception GenerateBigMushroom_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
        [HarmonyPrefix]
        private static void ApplyLayerModifiers_Prefix(out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            __state = BeginGenerationRng(GetLayerSeed() + 10000, "ApplyLayerModifiers");
        }

        [HarmonyPatch(typeof(WorldGeneration), "ApplyLayerModifiers")]
        [HarmonyFinalizer]
        private static Exception ApplyLayerModifiers_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "DistributeEntities")]
        [HarmonyPrefix]
        private static void DistributeEntities_Prefix(GameObject basObj, float minPerChunk, float maxPerChunk, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen() || basObj == null)
                return;

            // Post-increment, so the first call in a pass uses index 0. The counter advances only
            // when seeding applies and basObj is non-null.
            int callIndex = _distributeEntitiesCallIndex++;
            int seedForThisCall = ComposeDistributeEntitySeed(basObj, minPerChunk, maxPerChunk, callIndex);
            // The prefab name is part of the phase label, so error logs identify which
            // distribution failed.
            __state = BeginGenerationRng(seedForThisCall, "DistributeEntities_" + basObj.name);
        }

        [HarmonyPatch(typeof(WorldGeneration), "DistributeEntities")]
        [HarmonyFinalizer]
        private static Exception DistributeEntities_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "PlaceLiquids")]
        [HarmonyPrefix]
        private static void PlaceLiquids_Prefix(float perChunk, byte type, int maxFill, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // For example, liquid type 2 with maxFill 50 gives layer seed + 9250.
            int localSeed = GetLayerSeed() + 9000 + (type * 100) + maxFill;
            __state = BeginGenerationRng(localSeed, $"PlaceLiquids_Type{type}");
        }

        [HarmonyPatch(typeof(WorldGeneration), "PlaceLiquids")]
        [HarmonyFinalizer]
        private static Exception PlaceLiquids_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(TraderScript), "GenerateInventory")]
        [HarmonyPrefix]
        private static void Trader_GenerateInv_Prefix(TraderScript __instance, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen() || __instance == null)
                return;

            // Depends on the character value and the trader's position to a tenth of a unit, so
            // the same trader at the same spot on a layer gets the same stock. For example,
            // character 2 at (12.5, 4.0) adds 2000 + 125 + 40.
            int localSeed = GetLayerSeed() + (__instance.character * 1000) +
                            (int)(__instance.transform.position.x * 10) +
                            (int)(__instance.transform.position.y * 10);
            __state = BeginGenerationRng(localSeed, "TraderInventory", resetIsolatedRng: false);
        }

        [HarmonyPatch(typeof(TraderScript), "GenerateInventory")]
        [HarmonyFinalizer]
        private static Exception Trader_GenerateInv_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(Openable), "OnUse")]
        [HarmonyPrefix]
        private static void Openable_OnUse_Prefix(Openable __instance, out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen() || __instance == null)
                return;

            // Each coordinate is scaled by 100 and truncated, then the two are XORed together and
            // with the layer seed. For example, (1.5, 2.0) gives 150 ^ 200 = 94.
            int posSeed = (int)(__instance.transform.position.x * 100) ^ (int)(__instance.transform.position.y * 100);
            int localSeed = GetLayerSeed() ^ posSeed;
            __state = BeginGenerationRng(localSeed, "Openable", resetIsolatedRng: false);
        }

        [HarmonyPatch(typeof(WorldGeneration), "PlaceCrystals")]
        [HarmonyPrefix]
        private static void PlaceCrystals_Prefix(out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            __state = BeginGenerationRng(GetLayerSeed() + 9100, "PlaceCrystals");
        }

        [HarmonyPatch(typeof(WorldGeneration), "PlaceCrystals")]
        [HarmonyFinalizer]
        private static Exception PlaceCrystals_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "DistributeMiniBarrels")]
        [HarmonyPrefix]
        private static void DistributeMiniBarrels_Prefix(out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            __state = BeginGenerationRng(GetLayerSeed() + 9200, "DistributeMiniBarrels");
        }

        [HarmonyPatch(typeof(WorldGeneration), "DistributeMiniBarrels")]
        [HarmonyFinalizer]
        private static Exception DistributeMiniBarrels_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        /// <summary>
        /// Pairs with Openable_OnUse_Prefix above. Harmony links them through their shared target,
        /// not their place in the class.
        /// </summary>
        [HarmonyPatch(typeof(Openable), "OnUse")]
        [HarmonyFinalizer]
        private static Exception Openable_OnUse_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        [HarmonyPatch(typeof(WorldGeneration), "ContinueRun")]
        [HarmonyPrefix]
        private static void ContinueRun_Prefix(out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // A continued run restarts entity numbering and seeds from the bare layer seed.
            _distributeEntitiesCallIndex = 0;
            __state = BeginGenerationRng(GetLayerSeed(), "ContinueRun");
        }

        [HarmonyPatch(typeof(WorldGeneration), "ContinueRun")]
        [HarmonyFinalizer]
        private static Exception ContinueRun_Finalizer(Exception __exception, RngScopeState __state)
        {
            // Restores state first, then filters. ArgumentNullException, and a
            // NullReferenceException whose message mentions a null routine, are swallowed, since
            // returning null tells Harmony the call succeeded. Other exceptions still propagate,
            // and all of them have already been logged by EndRngScope.
            __exception = EndRngScope(__exception, __state);
            if (__exception == null)
                return null;

            if (__exception is ArgumentNullException)
                return null;

            if (__exception is NullReferenceException && !string.IsNullOrEmpty(__exception.Message) &&
                __exception.Message.IndexOf("routine is null", StringComparison.OrdinalIgnoreCase) >= 0)
                return null;

            return __exception;
        }

        // --- Reset counters at the start of generation ---

        [HarmonyPatch(typeof(WorldGeneration), "RegenerateWorld")]
        [HarmonyPrefix]
        private static void RegenerateWorld_Prefix()
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            _noiseGenStep = 0;
            _distributeEntitiesCallIndex = 0;
            // With _worldGenRng cleared, GetSeeded calls fall back to Unity's generator until the
            // next phase creates one.
            _worldGenRng = null;
        }

        [HarmonyPatch(typeof(WorldGeneration), "Clear")]
        [HarmonyPostfix]
        private static void Clear_Postfix()
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // Only the counters are reset; the isolated generator is left as it is.
            _noiseGenStep = 0;
            _distributeEntitiesCallIndex = 0;
        }

        [HarmonyPatch(typeof(WorldGeneration), "InstantiateWorld")]
        [HarmonyPostfix]
        private static void InstantiateWorld_Postfix(ref IEnumerator __result)
        {
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // Offset 500 keeps instantiation apart from the GenerateWorld phase at 1000.
            WrapSeededCoroutine(ref __result, GetLayerSeed() + 500, "InstantiateWorld");
        }
        
        // --- Custom structure seeding (optional: uses reflection only if mod is present) ---

        private static void PatchCustomStructures(Harmony harmony)
        {
            try
            {
                // The target is found by type and method name. If either lookup returns null,
                // nothing is patched.
                Type moreStructsType = AccessTools.TypeByName("More_Structures.WorldGenerationPatcher");
                if (moreStructsType != null)
                {
                    var targetMethod = AccessTools.Method(moreStructsType, "GenerateStructures_Postfix");
                    if (targetMethod != null)
                    {
                        // Looked up by name, so renaming CustomStructure_Prefix or
                        // CustomStructure_Finalizer breaks this patch, and the catch below hides
                        // the failure.
                        var prefix = typeof(SeededRunPatcher).GetMethod("CustomStructure_Prefix", BindingFlags.Static | BindingFlags.NonPublic);
                        var finalizer = typeof(SeededRunPatcher).GetMethod("CustomStructure_Finalizer", BindingFlags.Static | BindingFlags.NonPublic);
                        harmony.Patch(targetMethod, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
                    }
                }
            }
            catch (Exception)
            {
                // Optional feature: continue silently if reflection patching fails.
            }
        }

        private static void CustomStructure_Prefix(out RngScopeState __state)
        {
            __state = default;
            if (!ShouldUseQoLSeededWorldgen())
                return;

            // A single fixed offset, so every run of that postfix on a layer starts from the same
            // seed.
            int localSeed = GetLayerSeed() + 99999;
            __state = BeginGenerationRng(localSeed, "CustomStructures");
        }

        private static Exception CustomStructure_Finalizer(Exception __exception, RngScopeState __state)
        {
            return EndRngScope(__exception, __state);
        }

        private static void KeepEldersAwayFromSpawn(Vector2 spawnPos, float minRadius)
        {
            // Scans every Transform in the scene. Any object whose name contains thornbackelder
            // and lies inside minRadius is moved, and it stays in place if no spot is found.
            Transform[] allTransforms = UnityEngine.Object.FindObjectsOfType<Transform>();
            for (int i = 0; i < allTransforms.Length; i++)
            {
                Transform t = allTransforms[i];
                if (t == null || t.gameObject == null) continue;

                string objName = t.gameObject.name;
                if (objName != "thornbackelder" && objName != "thornbackelder(Clone)" && !objName.Contains("thornbackelder"))
                    continue;

                float distSq = ((Vector2)t.position - spawnPos).sqrMagnitude;
                // Squared distances avoid a square root; with radius 45 the threshold is 2025.
                if (distSq >= minRadius * minRadius) continue;

                if (TryFindValidElderPositionAwayFromSpawn(spawnPos, minRadius, out Vector2 safePos))
                {
                    t.position = new Vector3(safePos.x, safePos.y, t.position.z);
                }
            }
        }

        /// <summary>
        /// Tries up to 96 random points on a ring around spawn, from minRadius + 10 out to 45% of
        /// the smaller world dimension. A point is accepted when it is at least 2 tiles inside the
        /// world edge, its tile is air and the tile below is solid. On failure pos stays at
        /// spawnPos and false is returned.
        /// </summary>
        private static bool TryFindValidElderPositionAwayFromSpawn(Vector2 spawnPos, float minRadius, out Vector2 pos)
        {
            pos = spawnPos;
            WorldGeneration world = WorldGeneration.world;
            if (world == null) return false;

            int halfW = (int)world.width / 2;
            int halfH = (int)world.height / 2;

            for (int attempt = 0; attempt < 96; attempt++)
            {
                // GetSeededRange makes the chosen spots follow the active phase's generator in
                // seeded runs.
                float angle = GetSeededRange(0f, 360f) * Mathf.Deg2Rad;
                float radius = GetSeededRange(minRadius + SpawnLiquidClearRadius, Mathf.Min(world.width, world.height) * 0.45f);
                int gx = Mathf.RoundToInt(spawnPos.x + Mathf.Cos(angle) * radius);
                int gy = Mathf.RoundToInt(spawnPos.y + Mathf.Sin(angle) * radius);

                if (gx < -halfW + 2 || gx > halfW - 2) continue;
                if (gy < -halfH + 2 || gy > halfH - 2) continue;
                if (!IsAirAtWorld(gx, gy)) continue;
                if (IsAirAtWorld(gx, gy - 1)) continue;

                pos = new Vector2(gx, gy);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Works in three stages. The position is kept if the player stands in air with solid
        /// ground below; otherwise the game's PlaceBody chooses; if that still fails, a
        /// breadth-first search looks for open land.
        /// </summary>
        private static void EnsurePlayerOnSolidGroundLikeVanilla()
        {
            if (PlayerCamera.main == null || PlayerCamera.main.body == null || WorldGeneration.world == null)
                return;

            Vector3 playerPos = PlayerCamera.main.body.transform.position;
            int px = Mathf.RoundToInt(playerPos.x);
            int py = Mathf.RoundToInt(playerPos.y);

            if (IsPlayerStandLocationValid(px, py))
                return;

            // First, try the game's own body placement logic.
            PlayerCamera.main.body.PlaceBody();

            Vector3 checkedPos = PlayerCamera.main.body.transform.position;
            px = Mathf.RoundToInt(checkedPos.x);
            py = Mathf.RoundToInt(checkedPos.y);

            if (IsPlayerStandLocationValid(px, py))
                return;

            // If still embedded/void, move to nearest valid open-ground tile near spawn.
            MovePlayerToNearestOpenLandIfEmbedded();
        }

        private static void RemoveNearbyTrapsLikeVanilla()
        {
            if (PlayerCamera.main == null || PlayerCamera.main.body == null)
                return;

            Vector2 spawnPos = PlayerCamera.main.body.transform.position;
            float nearDirectRadiusSq = TrapClearRadius * TrapClearRadius;

            // Remove trap entities near spawn, with a slight upward buffer.
            Transform[] allTransforms = UnityEngine.Object.FindObjectsOfType<Transform>();
            for (int i = 0; i < allTransforms.Length; i++)
            {
                Transform t = allTransforms[i];
                if (t == null || t.gameObject == null)
                    continue;

                if (!IsTrapObject(t.gameObject))
                    continue;

                if (ShouldPreserveTrapCandidate(t.gameObject))
                    continue;

                // A trap is removed if it lies within 12 units, or anywhere higher than 5 units
                // below spawn. Items the player holds or wears were already excluded above.
                bool isNearDirect = ((Vector2)t.position - spawnPos).sqrMagnitude <= nearDirectRadiusSq;
                bool isNearAbove = t.position.y > (spawnPos.y - TrapSpawnVerticalBuffer);

                if (isNearDirect || isNearAbove)
                {
                    // Unity defers Destroy to the end of the frame, so the transforms array stays
                    // usable for the rest of the loop.
                    UnityEngine.Object.Destroy(t.gameObject);
                }
            }
        }

        /// <summary>
        /// Keeps trap items that the player holds or wears, or that sit in a container item that is
        /// held or worn. Only one level of nesting is checked.
        /// </summary>
        private static bool ShouldPreserveTrapCandidate(GameObject candidate)
        {
            Item trapItem = candidate != null ? candidate.GetComponent<Item>() : null;
            if (trapItem == null)
                return false;

            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body == null)
                return false;

            if (IsHeldOrWorn(body, trapItem))
                return true;

            Container parent = trapItem.ParentContainer();
            if (parent == null)
                return false;

            Item parentItem = parent.GetComponent<Item>();
            return IsHeldOrWorn(body, parentItem);
        }

        private static bool IsHeldOrWorn(Body body, Item item)
        {
            if (body == null || item == null)
                return false;

            if (body.HoldingItem(item))
                return true;

            // Wearing is confirmed through the item's global info: it must be wearable, its
            // desired limb must exist on the body, and the body must report it as worn. An item
            // missing from GlobalItems counts as not worn.
            if (Item.GlobalItems.TryGetValue(item.id, out ItemInfo itemInfo) &&
                itemInfo.wearable &&
                body.LimbByName(itemInfo.desiredWearLimb) != null &&
                body.HasWearable(item))
            {
                return true;
            }

            return false;
        }

        private static void ClearNearbyLiquidsAtSpawn()
        {
            if (PlayerCamera.main == null || PlayerCamera.main.body == null || WorldGeneration.world == null || FluidManager.main == null)
                return;

            Vector2 spawnPos = PlayerCamera.main.body.transform.position;
            Vector2Int centerBlock = WorldGeneration.world.WorldToBlockPos(spawnPos);
            // Scans a square of blocks from -r to r on each axis and keeps only blocks whose
            // centre lies inside the circle, which skips the corners.
            int r = Mathf.CeilToInt(SpawnLiquidClearRadius);

            float radiusSq = SpawnLiquidClearRadius * SpawnLiquidClearRadius;

            for (int dx = -r; dx <= r; dx++)
            {
                for (int dy = -r; dy <= r; dy++)
                {
                    Vector2Int blockPos = new Vector2Int(centerBlock.x + dx, centerBlock.y + dy);
                    Vector2 blockCentre = WorldGeneration.world.BlockToWorldPos(blockPos);
                    if ((blockCentre - spawnPos).sqrMagnitude > radiusSq)
                        continue;

                    if (FluidManager.main.HasLiquid(blockPos))
                    {
                        // Setting the amount to 0 removes the liquid from that block.
                        FluidManager.main.SetLiquid(blockPos.x, blockPos.y, 0);
                    }
                }
            }
        }

        private static bool IsTrapObject(GameObject candidate)
        {
            if (candidate == null)
                return false;

            // Checks the object name first, then the BuildingEntity id, and both go through
            // NormalizeEntityId. An object whose name misses and that has no id is not a trap.
            string nameId = NormalizeEntityId(candidate.name);
            if (TrapEntityIds.Contains(nameId))
                return true;

            BuildingEntity buildingEntity = candidate.GetComponent<BuildingEntity>();
            if (buildingEntity != null && !string.IsNullOrEmpty(buildingEntity.id))
            {
                string buildingId = NormalizeEntityId(buildingEntity.id);
                return TrapEntityIds.Contains(buildingId);
            }

            return false;
        }

        private static string NormalizeEntityId(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            // Strips every "(Clone)", trims, and keeps only the text after the last slash unless
            // that slash is the final character. For example, "props/landmine(Clone)" becomes
            // "landmine", while "landmine/" stays as it is.
            string normalized = value.Replace("(Clone)", "").Trim();
            int slash = normalized.LastIndexOf('/');
            if (slash >= 0 && slash < normalized.Length - 1)
            {
                normalized = normalized.Substring(slash + 1);
            }

            return normalized;
        }

        private static void MovePlayerToNearestOpenLandIfEmbedded()
        {
            if (PlayerCamera.main == null || PlayerCamera.main.body == null || WorldGeneration.world == null)
                return;

            Vector3 current = PlayerCamera.main.body.transform.position;
            Vector2Int start = new Vector2Int(Mathf.RoundToInt(current.x), Mathf.RoundToInt(current.y));

            if (IsPlayerStandLocationValid(start.x, start.y))
                return;

            // Searches up to 80 steps away. If nothing is found, the player stays where they are.
            if (!TryFindNearestOpenLand(start, 80, out Vector2Int found))
                return;

            Vector3 newPos = new Vector3(found.x, found.y, current.z);

            // Move both player and camera.
            PlayerCamera.main.body.transform.position = newPos;
            // The camera follows to the same x and y at z -10, and velocity is zeroed so the body
            // carries no motion into the new spot.
            PlayerCamera.main.transform.position = new Vector3(newPos.x, newPos.y, -10);

            if (PlayerCamera.main.body.rb != null)
            {
                PlayerCamera.main.body.rb.velocity = Vector2.zero;
            }
        }

        /// <summary>
        /// Breadth-first flood over the four neighbours, passing through solid tiles as well as
        /// air. The first valid tile found is therefore nearest by grid steps, not by walkable
        /// path, with ties going to left, right, up, down order. Tiles outside the world are never
        /// queued. On failure, found stays at start.
        /// </summary>
        private static bool TryFindNearestOpenLand(Vector2Int start, int maxRadius, out Vector2Int found)
        {
            found = start;
            var visited = new HashSet<Vector2Int>();
            var queue = new Queue<Vector2Int>();

            queue.Enqueue(start);
            visited.Add(start);

            Vector2Int[] directions = {
                new Vector2Int(-1, 0),
                new Vector2Int(1, 0),
                new Vector2Int(0, 1),
                new Vector2Int(0, -1)
            };

            while (queue.Count > 0)
            {
                Vector2Int p = queue.Dequeue();

                // Tiles beyond maxRadius in Manhattan distance are dequeued but not expanded,
                // which is what bounds the search.
                if (Mathf.Abs(p.x - start.x) + Mathf.Abs(p.y - start.y) > maxRadius)
                    continue;

                if (IsPlayerStandLocationValid(p.x, p.y))
                {
                    found = p;
                    return true;
                }

                for (int i = 0; i < directions.Length; i++)
                {
                    Vector2Int n = p + directions[i];
                    if (visited.Contains(n))
                        continue;
                    if (!IsInsideWorld(n.x, n.y))
                        continue;

                    visited.Add(n);
                    queue.Enqueue(n);
                }
            }

            return false;
        }

        private static bool IsPlayerStandLocationValid(int x, int y)
        {
            // The inside checks come first because GetWorldBlock reports tiles outside the world
            // as air. Without them, the edge of the world could look like valid open space.
            if (!IsInsideWorld(x, y) || !IsInsideWorld(x, y + 1) || !IsInsideWorld(x, y - 1))
                return false;

            bool bodyCell = IsAirAtWorld(x, y);
            bool headCell = IsAirAtWorld(x, y + 1);
            bool groundBelow = !IsAirAtWorld(x, y - 1);

            return bodyCell && headCell && groundBelow;
        }

        private static bool IsAirAtWorld(int x, int y)
        {
            // Block id 0 is air. This also returns true outside the world, or while the block
            // array is missing.
            return GetWorldBlock(x, y) == 0;
        }

        private static ushort GetWorldBlock(int x, int y)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
                return 0;

            if (!IsInsideWorld(x, y))
                return 0;

            // World coordinates are centred on the origin, so the array index adds half the size.
            // With width 400, x -200 maps to column 0 and x 199 to column 399.
            int originX = (int)world.width / 2;
            int originY = (int)world.height / 2;
            int localX = x + originX;
            int localY = y + originY;

            if (localX < 0 || localY < 0 || localX >= (int)world.width || localY >= (int)world.height)
                return 0;

            // Reads the private worldBlocks field through Harmony's Traverse on every call.
            ushort[,] worldBlocks = Traverse.Create(world).Field("worldBlocks").GetValue<ushort[,]>();
            if (worldBlocks == null)
                return 0;

            return worldBlocks[localX, localY];
        }

        private static bool IsInsideWorld(int x, int y)
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null)
                return false;

            int originX = (int)world.width / 2;
            int originY = (int)world.height / 2;

            // The lower bound is inclusive and the upper exclusive, so with width 400, x runs from
            // -200 to 199.
            return x >= -originX && x < originX && y >= -originY && y < originY;
        }
    }
}
