/*
 * Scales structure and entity spawn density during world generation and can replace the ore pass.
 * CuCoreLibSpawnCompat reaches CUCoreLib only through reflection, multiplying building spawn
 * ranges and structure counts around each generation call and restoring the originals afterwards.
 * StructureSpawnPatcher uses a per-structure multiplier as the chance to stamp each tilemap,
 * sharing SkippingCurrent with the entity prefix so a skipped stamp also loses its entity; pod and
 * capsule generators scale their amount instead and set IsGeneratingComplexStructure so their
 * stamps are not filtered twice. IlmeniteWorldGenPatcher, toggled through PlayerPrefs, writes ore
 * ids directly into the world block array.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Tilemaps;

namespace QoL_Unknown
{
    // CUCoreLib is an optional compat layer. Resolve its API with reflection only after CUCoreLib
    // is present, so the plugin never imports or links CUCoreLib types directly.
    internal static class CuCoreLibSpawnCompat
    {
        /// <summary>
        /// Unscaled counts per structure id, filled by ApplyStructureMultipliers and emptied by
        /// RestoreStructureCounts; an id listed here has scaled counts in CUCoreLib right now.
        /// </summary>
        private static readonly Dictionary<string, int[]> originalStructureCounts = new();
        private static ManualLogSource Logger;
        /// <summary>
        /// These handles stay null when CUCoreLib is not loaded; the id getters check their method
        /// for null and return an empty list.
        /// </summary>
        private static MethodInfo getBuildingIdsMethod;
        private static MethodInfo tryGetBuildingDefinitionMethod;
        private static FieldInfo spawnMinPerChunkField;
        private static FieldInfo spawnMaxPerChunkField;
        private static FieldInfo generationStyleField;

        private static MethodInfo getStructureIdsMethod;
        private static MethodInfo tryGetSpawnCountsMethod;
        private static MethodInfo trySetSpawnCountsMethod;

        public static void Initialize(Harmony harmony, ManualLogSource logger)
        {
            Logger = logger;
            // Checking the plugin GUID first means no CUCoreLib type name is resolved when that
            // plugin is absent.
            if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("net.cucorelib"))
                return;

            try
            {
                var buildingRegistryType = AccessTools.TypeByName("CUCoreLib.Registries.BuildingEntityRegistry");
                var buildingDefinitionType = AccessTools.TypeByName("CUCoreLib.Data.CustomBuildingEntityDefinition");
                var structureRegistryType = AccessTools.TypeByName("CUCoreLib.Registries.StructureRegistry");

                getBuildingIdsMethod = AccessTools.Method(buildingRegistryType, "GetRegisteredIds");
                // The definition comes back through an out parameter, so the overload lookup needs
                // the by-ref definition type.
                tryGetBuildingDefinitionMethod = AccessTools.Method(buildingRegistryType, "TryGetDefinition",
                    new[] { typeof(string), buildingDefinitionType.MakeByRefType() });
                spawnMinPerChunkField = AccessTools.Field(buildingDefinitionType, "SpawnMinPerChunk");
                spawnMaxPerChunkField = AccessTools.Field(buildingDefinitionType, "SpawnMaxPerChunk");
                generationStyleField = AccessTools.Field(buildingDefinitionType, "GenerationStyle");

                // The finalizer runs whether or not DistributeInWorld throws, so the scaled min
                // and max are put back after every call the prefix changed.
                harmony.Patch(AccessTools.Method(buildingRegistryType, "DistributeInWorld"),
                    prefix: new HarmonyMethod(typeof(CuCoreLibSpawnCompat), nameof(DistributeInWorld_Prefix)),
                    finalizer: new HarmonyMethod(typeof(CuCoreLibSpawnCompat), nameof(DistributeInWorld_Finalizer)));

                getStructureIdsMethod = AccessTools.Method(structureRegistryType, "GetRegisteredIds");
                tryGetSpawnCountsMethod = AccessTools.Method(structureRegistryType, "TryGetSpawnCounts");
                trySetSpawnCountsMethod = AccessTools.Method(structureRegistryType, "TrySetSpawnCounts");

                harmony.Patch(AccessTools.Method(structureRegistryType, "GenerateRegisteredStructures"),
                    postfix: new HarmonyMethod(typeof(CuCoreLibSpawnCompat), nameof(GenerateRegisteredStructures_Postfix)));
            }
            catch (Exception e)
            {
                // A missing type or member throws here; hooks installed before the failure stay
                // active and the remaining ones are skipped.
                Logger.LogWarning($"[SpawnDensity] Failed to hook CUCoreLib spawns: {e.Message}");
            }
        }

        // Only definitions with a non-zero generation style are returned.
        public static List<string> GetBuildingEntityIds()
        {
            if (getBuildingIdsMethod == null) return new List<string>();
            return ((IEnumerable<string>)getBuildingIdsMethod.Invoke(null, null))
                .Where(id =>
                {
                    var definition = GetBuildingDefinition(id);
                    // Convert.ToInt32 reads GenerationStyle as an integer whatever its declared
                    // type; a value of 0 excludes the definition.
                    return definition != null && Convert.ToInt32(generationStyleField.GetValue(definition)) != 0;
                })
                .ToList();
        }

        public static List<string> GetStructureIds()
        {
            if (getStructureIdsMethod == null) return new List<string>();
            return ((IEnumerable<string>)getStructureIdsMethod.Invoke(null, null)).ToList();
        }

        private static object GetBuildingDefinition(string id)
        {
            var args = new object[] { id, null };
            // args[1] receives the out value from the reflected call; an unknown id gives null.
            return (bool)tryGetBuildingDefinitionMethod.Invoke(null, args) ? args[1] : null;
        }

        private static void DistributeInWorld_Prefix(string id, out float[] __state)
        {
            __state = null;
            var multiplier = EntitySpawnManager.GetMultiplier(id);
            // A multiplier of exactly 1 leaves __state null, so the finalizer does nothing.
            if (multiplier == 1f) return;

            var definition = GetBuildingDefinition(id);
            if (definition == null) return;

            var min = (float)spawnMinPerChunkField.GetValue(definition);
            var max = (float)spawnMaxPerChunkField.GetValue(definition);
            // The originals travel to the finalizer through Harmony's __state: min 2 and max 4
            // with multiplier 1.5 are written as 3 and 6 for this one call, then restored.
            __state = new[] { min, max };
            spawnMinPerChunkField.SetValue(definition, min * multiplier);
            spawnMaxPerChunkField.SetValue(definition, max * multiplier);
        }

        private static void DistributeInWorld_Finalizer(string id, float[] __state)
        {
            if (__state == null) return;
            var definition = GetBuildingDefinition(id);
            if (definition == null) return;
            // Writes back the unscaled pair captured by the prefix onto the definition found for
            // the same id.
            spawnMinPerChunkField.SetValue(definition, __state[0]);
            spawnMaxPerChunkField.SetValue(definition, __state[1]);
        }

        private static void GenerateRegisteredStructures_Postfix(ref System.Collections.IEnumerator __result)
        {
            // In multiplayer the coroutine is left unchanged and structure counts stay unscaled.
            if (MultiplayerCompat.IsActive) return;
            // The original returns a coroutine, so the postfix swaps in a wrapper that drives it.
            __result = ScaleStructureCounts(__result);
        }

        // The counts are scaled for the coroutine run and restored once it has finished.
        private static System.Collections.IEnumerator ScaleStructureCounts(System.Collections.IEnumerator inner)
        {
            // Iterator bodies are lazy, so scaling happens on the wrapper's first MoveNext; the
            // finally restores counts when the inner coroutine ends, throws, or the wrapper is
            // disposed.
            ApplyStructureMultipliers();
            try
            {
                while (inner.MoveNext())
                    yield return inner.Current;
            }
            finally
            {
                RestoreStructureCounts();
            }
        }

        private static void ApplyStructureMultipliers()
        {
            // Restoring first puts back counts still scaled from an earlier run, so a second run
            // does not multiply already scaled values.
            RestoreStructureCounts();

            foreach (var id in GetStructureIds())
            {
                var mult = StructureSpawnManager.GetMultiplier(id);
                // Ids with multiplier 1 are neither read nor stored, so restore leaves them alone.
                if (mult == 1f) continue;

                var args = new object[] { id, null };
                if (!(bool)tryGetSpawnCountsMethod.Invoke(null, args))
                    continue;
                if (!(args[1] is int[] counts))
                    continue;

                // The array read from CUCoreLib is kept for restore, while Select below builds a
                // separate array for the scaled values.
                originalStructureCounts[id] = counts;
                // Each count is rounded on its own, halves to even: counts {1, 3} with multiplier
                // 0.5 become {0, 2}.
                var scaled = counts.Select(count => Mathf.RoundToInt(count * mult)).ToArray();
                trySetSpawnCountsMethod.Invoke(null, new object[] { id, scaled });
            }
        }

        private static void RestoreStructureCounts()
        {
            foreach (var kvp in originalStructureCounts)
                trySetSpawnCountsMethod.Invoke(null, new object[] { kvp.Key, kvp.Value });

            // Clearing stops the same originals from being written again by a later restore.
            originalStructureCounts.Clear();
        }
    }

    /// Patches for custom structure spawn-density multipliers.
    internal class StructureSpawnPatcher
    {
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // Multipliers are loaded before the patches are installed, so the first generation
            // already sees them.
            StructureSpawnManager.LoadMultipliers();

            var harmony = new Harmony("org.bepinex.plugins.qol.structurespawn");
            harmony.PatchAll(typeof(StructureSpawnPatcher));
        }

        /// <summary>
        /// Set when a stamp is skipped; the next GenerateEntityAtPos call reads it, is skipped too,
        /// and clears it.
        /// </summary>
        public static bool SkippingCurrent = false;
        /// <summary>
        /// True while a pod or capsule generator runs; its stamps then go straight to the
        /// reimplemented placement without the random skip.
        /// </summary>
        public static bool IsGeneratingComplexStructure = false;
        private static readonly FieldInfo worldBlocksField = AccessTools.Field(typeof(WorldGeneration), "worldBlocks");

        [HarmonyPatch(typeof(WorldGeneration), "GenerateObjectAtPos")]
        [HarmonyPrefix]
        private static bool GenerateObjectAtPos_Prefix(WorldGeneration __instance, Vector2Int pos, Tilemap tilemap, float blockChance, bool genMode)
        {
            // In multiplayer both flags are reset and the original method runs unchanged.
            if (ShouldBypassStructureSpawnPatches())
            {
                SkippingCurrent = false;
                IsGeneratingComplexStructure = false;
                return true;
            }

            if (IsGeneratingComplexStructure)
            {
                // Even without the random skip, the stamp is placed by the reimplementation rather
                // than the original method.
                return ExecuteVanillaGeneration(__instance, pos, tilemap, blockChance, genMode);
            }

            // The multiplier key is the tilemap's parent name, else the tilemap's own name, else
            // "Unknown" when there is no tilemap.
            string structName = "Unknown";
            if (tilemap != null)
            {
                if (tilemap.transform.parent != null)
                {
                    structName = tilemap.transform.parent.name;
                }
                else
                {
                    structName = tilemap.name;
                }
            }

            float multiplier = StructureSpawnManager.GetMultiplier(structName);
            // The multiplier acts as a keep chance: 0.25 keeps about a quarter of stamps, and at 1
            // or more Random.value (at most 1) never exceeds it, so every stamp is kept.
            if (UnityEngine.Random.value > multiplier)
            {
                SkippingCurrent = true;
                return false;
            }

            SkippingCurrent = false;
            // Places the stamp here and returns false so the original method does not place it
            // again.
            return ExecuteVanillaGeneration(__instance, pos, tilemap, blockChance, genMode);
        }

        private static bool ExecuteVanillaGeneration(WorldGeneration instance, Vector2Int pos, Tilemap tilemap, float blockChance, bool genMode)
        {
            ushort[,] worldBlocks = null;
            // Only in genMode are blocks written into the private worldBlocks array; otherwise
            // each cell goes through SetBlock.
            if (genMode && worldBlocksField != null)
            {
                worldBlocks = worldBlocksField.GetValue(instance) as ushort[,];
            }

            for (int x = tilemap.cellBounds.xMin; x < tilemap.cellBounds.xMax; x++)
            {
                for (int y = tilemap.cellBounds.yMin; y < tilemap.cellBounds.yMax; y++)
                {
                    // Each occupied cell is placed with probability blockChance, at its cell
                    // coordinates offset by pos.
                    if (tilemap.HasTile(new Vector3Int(x, y)) && UnityEngine.Random.Range(0, 1f) < blockChance)
                    {
                        try
                        {
                            var tilePos = new Vector3Int(x, y, 0);
                            var tile = tilemap.GetTile(tilePos);
                            
                            // The special null tile clears the target cell to 0.
                            if (tile == instance.specialNullTile)
                            {
                                if (genMode) SetWorldBlock(instance, worldBlocks, pos.x + x, pos.y + y, 0);
                                else instance.SetBlock(new Vector2Int(pos.x + x, pos.y + y), 0);
                            }
                            else
                            {
                                // A tile's block id is its index in instance.tiles.
                                ushort tileId = (ushort)Array.IndexOf(instance.tiles, tile);
                                if (genMode) SetWorldBlock(instance, worldBlocks, pos.x + x, pos.y + y, tileId);
                                else instance.SetBlock(new Vector2Int(pos.x + x, pos.y + y), tileId);
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }

            // Always false, so callers skip the original method after this runs.
            return false;
        }

        private static void SetWorldBlock(WorldGeneration world, ushort[,] worldBlocks, int x, int y, ushort val)
        {
            // Writes outside the world rectangle, or with no block array, are dropped.
            if (worldBlocks != null && x >= 0 && y >= 0 && x < world.width && y < world.height)
            {
                worldBlocks[x, y] = val;
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateEntityAtPos")]
        [HarmonyPrefix]
        private static bool GenerateEntityAtPos_Prefix()
        {
            if (ShouldBypassStructureSpawnPatches())
            {
                SkippingCurrent = false;
                return true;
            }

            // Consumes the flag set by a skipped stamp, dropping exactly one entity call.
            if (SkippingCurrent)
            {
                SkippingCurrent = false;
                return false;
            }
            return true;
        }

        private static bool ShouldBypassStructureSpawnPatches()
        {
            return MultiplayerCompat.IsActive;
        }


        // Complex Structure Generators

        [HarmonyPatch(typeof(WorldGeneration), "GenerateLifePods")]
        [HarmonyPrefix]
        private static void GenerateLifePods_Prefix(ref float amt, ref bool __state)
        {
            if (ShouldBypassStructureSpawnPatches())
            {
                SkippingCurrent = false;
                IsGeneratingComplexStructure = false;
                __state = false;
                return;
            }

            // Pods scale their amount instead of being filtered stamp by stamp: a multiplier of 2
            // turns amt 5 into 10.
            amt *= StructureSpawnManager.GetMultiplier("Lifepod");
            SkippingCurrent = false;
            // Keeps GenerateObjectAtPos from applying a second random skip to this generator's
            // stamps.
            IsGeneratingComplexStructure = true;
            // __state tells the postfix whether this prefix set the flags, so a bypassed run
            // leaves them alone.
            __state = true;
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateLifePods")]
        [HarmonyPostfix]
        private static void GenerateLifePods_Postfix(bool __state)
        {
            if (__state)
            {
                // Clearing here returns stamp filtering to normal for structures generated
                // afterwards.
                IsGeneratingComplexStructure = false;
                SkippingCurrent = false;
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateCollapsedPods")]
        [HarmonyPrefix]
        private static void GenerateCollapsedPods_Prefix(ref float amt, ref bool __state)
        {
            if (ShouldBypassStructureSpawnPatches())
            {
                SkippingCurrent = false;
                IsGeneratingComplexStructure = false;
                __state = false;
                return;
            }

            // Same scheme as life pods, keyed by "LifepodCollapsed".
            amt *= StructureSpawnManager.GetMultiplier("LifepodCollapsed");
            SkippingCurrent = false;
            IsGeneratingComplexStructure = true;
            __state = true;
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateCollapsedPods")]
        [HarmonyPostfix]
        private static void GenerateCollapsedPods_Postfix(bool __state)
        {
            if (__state)
            {
                // Ends the no-filter window opened by the collapsed pod prefix.
                IsGeneratingComplexStructure = false;
                SkippingCurrent = false;
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateDropCapsules")]
        [HarmonyPrefix]
        private static void GenerateDropCapsules_Prefix(ref float amt, ref bool __state)
        {
            if (ShouldBypassStructureSpawnPatches())
            {
                SkippingCurrent = false;
                IsGeneratingComplexStructure = false;
                __state = false;
                return;
            }

            // Same scheme as life pods, keyed by "dropcapsule".
            amt *= StructureSpawnManager.GetMultiplier("dropcapsule");
            SkippingCurrent = false;
            IsGeneratingComplexStructure = true;
            __state = true;
        }

        [HarmonyPatch(typeof(WorldGeneration), "GenerateDropCapsules")]
        [HarmonyPostfix]
        private static void GenerateDropCapsules_Postfix(bool __state)
        {
            if (__state)
            {
                // Ends the no-filter window opened by the drop capsule prefix.
                IsGeneratingComplexStructure = false;
                SkippingCurrent = false;
            }
        }
    }

    /// <summary>
    /// When enabled, replaces the ore worldgen pass on biome depths below 4 with the v6 ilmenite placement.
    /// </summary>
    internal static class IlmeniteWorldGenPatcher
    {
        /// <summary>
        /// The PlayerPrefs value 1 enables the replacement; any other value, or none stored, leaves
        /// it off.
        /// </summary>
        private const string EnabledPrefKey = "UseV6IlmeniteWorldgen";
        private static readonly FieldInfo WorldBlocksField = AccessTools.Field(typeof(WorldGeneration), "worldBlocks");
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.ilmeniteworldgen");
            harmony.PatchAll(typeof(IlmeniteWorldGenPatcher));
        }

        public static bool IsEnabled()
        {
            return PlayerPrefs.GetInt(EnabledPrefKey, 0) == 1;
        }

        public static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(EnabledPrefKey, enabled ? 1 : 0);
            // Save writes the preference out at once instead of waiting for the next automatic
            // save.
            PlayerPrefs.Save();
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.GenerateOres))]
        [HarmonyPrefix]
        private static bool GenerateOres_Prefix(WorldGeneration __instance)
        {
            // The original ore pass runs when the toggle is off, the instance is null, or
            // biomeDepth is 4 or more.
            if (!IsEnabled() || __instance == null || __instance.biomeDepth >= 4)
                return true;

            GenerateIlmeniteUsingV6Threshold(__instance);
            // Returning false skips the original pass, so only the blocks placed below appear.
            return false;
        }

        private static void GenerateIlmeniteUsingV6Threshold(WorldGeneration world)
        {
            var amount = WorldGeneration.GetRunSettingFloat("oreamount");
            var worldBlocks = WorldBlocksField?.GetValue(world) as ushort[,];
            if (worldBlocks == null)
            {
                // The original pass is already skipped, so in this case no ore blocks are placed
                // at all.
                Logger?.LogWarning("Skipping v6 ilmenite worldgen because worldBlocks was unavailable.");
                return;
            }

            // Vein count is chunkWidth * chunkHeight / 2 * amount, rounded: a 32 by 32 chunk with
            // amount 1.5 gives 512 * 1.5 = 768 veins.
            for (var spawn = Mathf.RoundToInt(world.chunkWidth * world.chunkHeight / 2 * amount); spawn > 0; spawn--)
            {
                var origin = new Vector2Int(
                    (int)UnityEngine.Random.Range(0f, world.width),
                    (int)UnityEngine.Random.Range(0f, world.height));
                // The integer overload excludes the upper bound, so a vein walks 1 to 25 steps.
                var steps = UnityEngine.Random.Range(1, 26);
                for (var step = steps; step > 0; step--)
                {
                    // Only interior, non-empty cells get id 34, so empty cells and the outer
                    // border row and column are never changed.
                    if (origin.x > 0 && origin.x < world.width - 1 &&
                        origin.y > 0 && origin.y < world.height - 1 &&
                        worldBlocks[origin.x, origin.y] > 0)
                    {
                        worldBlocks[origin.x, origin.y] = 34;
                    }

                    // Each axis moves with chance one half, by +1 or -1 equally, so a step may
                    // leave the walker in place.
                    origin += new Vector2Int(
                        UnityEngine.Random.value > 0.5f ? (UnityEngine.Random.value > 0.5f ? 1 : -1) : 0,
                        UnityEngine.Random.value > 0.5f ? (UnityEngine.Random.value > 0.5f ? 1 : -1) : 0);
                }
            }

            var counter = 0;
            // Minimum cells between scattered blocks: amount 1 gives 1024, amount 2 gives 512, and
            // the clamp turns amount 0 into 102400.
            var failsafe = Mathf.RoundToInt(1024f / Mathf.Clamp(amount, 0.01f, 999f));
            for (var x = 0; x < world.width; x++)
            {
                for (var y = 0; y < world.height; y++)
                {
                    counter++;
                    // Past the failsafe, each cell has a 0.1 percent chance to be picked; the
                    // counter resets on a pick whether or not the cell is filled.
                    if (counter <= failsafe || !(UnityEngine.Random.value < 0.001f))
                        continue;

                    // Empty cells stay empty, so a pick on air only restarts the count.
                    if (worldBlocks[x, y] > 0)
                        worldBlocks[x, y] = 35;
                    counter = 0;
                }
            }
        }
    }
}
