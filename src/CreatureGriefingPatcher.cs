using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// The mode is read from PlayerPrefs on every collision, so a change applies at once.
    /// </summary>
    internal class CreatureGriefingPatcher
    {
        // ===================== TUNABLE CONSTANTS =====================
        // All creature griefing related constants are clustered here for easy tuning.
        internal const string PrefKey = "qol.game.preventcreaturegriefing";
        // Mode 0 = Off (vanilla), Mode 1 = Disable item pulling, Mode 2 = Disable wall damage, Mode 3 = Max Protection.
        private static readonly string[] ProtectedCreatures = new string[] { "snowstrider", "thornbackyoung", "cryodrone" };

        /// <summary>
        /// Resolved once. If the field is absent, the cooldown step below is skipped.
        /// </summary>
        private static readonly FieldInfo biteCooldownField = AccessTools.Field(typeof(SpiderHandler), "biteCooldown");

        // ===================== HARMONY PATCHES =====================

        public static void Initialize(ManualLogSource logger)
        {
            Harmony harmony = new Harmony("org.bepinex.plugins.qol.creaturegriefing");
            // Auto-discovers all [HarmonyPatch]-attributed methods in this class.
            harmony.PatchAll(typeof(CreatureGriefingPatcher));
        }

        // -------------------- Config accessor --------------------

        internal static int GetMode()
        {
            return PlayerPrefs.GetInt(PrefKey, 0);
        }

        // -------------------- Helper: creature detection --------------------

        private static bool IsProtectedCreature(string name)
        {
            // Spawned instances carry "(Clone)", so "SnowStrider(Clone)" still matches
            // "snowstrider".
            string cleanName = name.Replace("(Clone)", "").Trim();
            for (int i = 0; i < ProtectedCreatures.Length; i++)
            {
                if (string.Equals(cleanName, ProtectedCreatures[i], System.StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        // -------------------- Core patch: SpiderHandler --------------------

        [HarmonyPatch(typeof(SpiderHandler), "CheckForBlockDamage")]
        [HarmonyPrefix]
        private static bool CheckForBlockDamage_Prefix(SpiderHandler __instance, Collision2D collision)
        {
            int mode = GetMode();
            if (mode == 0) return true;

            // Only intervene for creatures that burrow through walls
            if (!__instance.burrowWalls) return true;

            if (!IsProtectedCreature(__instance.name))
                return true;

            // Any other nonzero mode sets neither flag, so both the wall damage and the item
            // destruction below run in place of the original.
            bool disablePulling = (mode == 1 || mode == 3);
            bool disableWallDmg = (mode == 2 || mode == 3);

            // Set the bite cooldown to a fraction of its usual value
            if (biteCooldownField != null)
                biteCooldownField.SetValue(__instance, __instance.biteCoolToSet * 0.3f);

            // Mode 3: skip the original entirely
            if (disablePulling && disableWallDmg)
            {
                return false;
            }

            // Mode 1: wall damage still applies
            if (!disableWallDmg)
            {
                // The contact point is shifted half a unit against the contact normal before it
                // becomes a block position.
                WorldGeneration.world.DamageBlock(
                    WorldGeneration.world.WorldToBlockPos(collision.GetContact(0).point - (collision.GetContact(0).normal * 0.5f)),
                    __instance.burrowWallDamage, true, false, true);
                if (collision.gameObject.TryGetComponent<BuildingEntity>(out BuildingEntity entity) && !entity.animal)
                {
                    // Non-animal buildings take half of burrowWallDamage.
                    entity.health -= __instance.burrowWallDamage * 0.5f;
                }
            }

            // Mode 2: an item that was hit is destroyed
            if (!disablePulling && collision.gameObject.TryGetComponent<Item>(out Item item))
            {
                UnityEngine.Object.Destroy(item.gameObject);
            }

            // For a protected creature in any nonzero mode the original never runs.
            return false;
        }
    }
}
