using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Reflection.Emit;

namespace QoL_Unknown
{
    /// <summary>
    /// Applies the entity multipliers to world generation through Harmony.
    /// </summary>
    internal class EntitySpawnPatcher
    {
        public static void Initialize(ManualLogSource logger)
        {
            // Loaded before patching, so the first generation already sees saved values.
            EntitySpawnManager.LoadMultipliers();

            var harmony = new Harmony("org.bepinex.plugins.qol.entityspawn");
            harmony.PatchAll(typeof(EntitySpawnPatcher));
            harmony.PatchAll(typeof(ElderThornbackSpawnPatcher));

            CuCoreLibSpawnCompat.Initialize(harmony, logger);
        }

        /// <summary>
        /// Scales the per-chunk range of the entity being distributed, keyed by its GameObject
        /// name. Example: ×2 turns 1–3 into 2–6, and ×0 gives 0–0.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "DistributeEntities")]
        [HarmonyPrefix]
        static void DistributeEntities_Prefix(GameObject basObj, ref float minPerChunk, ref float maxPerChunk)
        {
            if (basObj == null) return;
            
            float mult = EntitySpawnManager.GetMultiplier(basObj.name);
            // At ×1 the arguments are left untouched.
            if (mult != 1f)
            {
                minPerChunk = minPerChunk * mult;
                maxPerChunk = maxPerChunk * mult;
            }
        }
    }

    /// <summary>
    /// Patches the iterator body of WorldPlaceEntities, where the elder limit is compared.
    /// </summary>
    [HarmonyPatch(typeof(WorldGeneration), "WorldPlaceEntities", MethodType.Enumerator)]
    internal static class ElderThornbackSpawnPatcher
    {
        [HarmonyTranspiler]
        static IEnumerable<CodeInstruction> WorldPlaceEntities_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);

            // Find the pattern: Ldstr "thornbackelder" followed by Ldc_I4_3 Blt_S (or Blt)
            // This is the vanilla hardcoded 3-spawn limit for Elder Thornbacks
            for (int i = 0; i < codes.Count; i++)
            {
                // Look for the string load "thornbackelder" as the objectName for structures
                if (codes[i].opcode == System.Reflection.Emit.OpCodes.Ldstr
                    && (codes[i].operand as string) == "thornbackelder")
                {
                    // Look ahead for Ldc_I4_3 followed by Blt_S or Blt (the I < 3 check)
                    int searchStart = i + 1;
                    // Scans at most 60 instructions past the string. With no match, the
                    // instructions are returned unchanged.
                    for (int j = searchStart; j < codes.Count - 1 && j < i + 60; j++)
                    {
                        if (codes[j].opcode == System.Reflection.Emit.OpCodes.Ldc_I4_3
                            && (codes[j + 1].opcode == System.Reflection.Emit.OpCodes.Blt_S
                                || codes[j + 1].opcode == System.Reflection.Emit.OpCodes.Blt))
                        {
                            // Replace Ldc_I4_3 with a call to our multiplied count method
                            codes[j] = new CodeInstruction(
                                System.Reflection.Emit.OpCodes.Call,
                                AccessTools.Method(typeof(ElderThornbackSpawnPatcher), nameof(GetElderThornbackCount))
                            );
                            break;
                        }
                    }
                    // Only the first "thornbackelder" load is considered.
                    break;
                }
            }

            return codes;
        }

        // Called whenever the game would use the hardcoded 3 for thornbackelder,
        // returns base 3 * multiplier (min 0, can reduce below 3)
        private static int GetElderThornbackCount()
        {
            float mult = EntitySpawnManager.GetMultiplier("thornbackelder");
            // Example: ×0.5 gives RoundToInt(1.5) = 2, ×0 gives 0, and ×10 gives 30.
            return Mathf.Max(0, Mathf.RoundToInt(3f * mult));
        }
    }
}
