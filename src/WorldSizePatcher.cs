using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Changes the layer size of the world when the matching world-settings
    /// fields in this run are set.
    /// 
    /// WorldGeneration.Awake records the scene's own dimensions and the
    /// scene's boundary sprites as a 1:1 baseline. Before InstantiateWorld
    /// runs, the requested size is written to the generator and the boundary
    /// sprites are rescaled from that baseline.
    /// </summary>
    internal static class WorldSizePatcher
    {
        public const string ChunkWidthId = "qol_layer_chunk_width";
        public const string ChunkHeightId = "qol_layer_chunk_height";

        private const string VanillaWidthPref = "qol_vanilla_chunk_width";
        private const string VanillaHeightPref = "qol_vanilla_chunk_height";

        private const int MinChunks = 4; // floor
        private const int MaxScale = 4; // ceiling: 4x the normal size

        private static ManualLogSource Logger;

        private static uint vanillaWidth;
        private static uint vanillaHeight;

        // The scene's own boundary pieces, kept at their authored scale as a
        // 1:1 baseline. Rescaled from this baseline rather than accumulated,
        // so raising and lowering the size both land where they should.
        private static Transform[] sceneBounds;
        private static Vector3[] sceneBoundsPos;
        private static Vector3[] sceneBoundsScale;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;

            WorldSettingsRegistry.Initialize(logger);
            WorldSettingsRegistry.Section(id: "qol_world_size", label: "World Size");

            RegisterChunkSetting(ChunkWidthId, "Layer chunks (width)", VanillaWidthPref);
            RegisterChunkSetting(ChunkHeightId, "Layer chunks (height)", VanillaHeightPref);

            new Harmony("org.bepinex.plugins.qol.worldsize").PatchAll(typeof(WorldSizePatcher));
        }

        private static void RegisterChunkSetting(string id, string label, string vanillaPref)
        {
            // At registration this is 0 until Awake has stored a size once, so the placeholder
            // reads plain "Default".
            int vanilla = PlayerPrefs.GetInt(vanillaPref, 0);

            WorldSettingsRegistry.Register(new WorldSettingsRegistry.WorldSetting
            {
                Id = id,
                Kind = WorldSettingsRegistry.Kind.InputField,
                InputType = WorldSettingsRegistry.InputType.Integer,
                Label = label,
                Tooltip = "Number of 64-tile chunks per layer for this run. " +
                          "Leave empty for the normal world size. Clamped to " +
                          $"{MinChunks}-{MaxScale}x normal.",

                Placeholder = vanilla > 0
                    ? $"Default ({vanilla})"
                    : "Default",

                Validate = new Func<string, object>(text =>
                {
                    // Text that does not parse, zero, or a negative value all count as unset.
                    if (!int.TryParse(text, out var v) || v <= 0) return null;

                    // A value equal to the normal size counts as unset.
                    int current = PlayerPrefs.GetInt(vanillaPref, 0);
                    // The stored preference is read on each call, not captured at registration, so
                    // it follows any later update from Awake.
                    if (current > 0 && v == current) return null;

                    return v;
                }),
            });
        }

        [HarmonyPatch(typeof(WorldGeneration), "Awake")]
        [HarmonyPostfix]
        private static void WorldGeneration_Awake_Postfix(WorldGeneration __instance)
        {
            vanillaWidth = __instance.chunkWidth;
            vanillaHeight = __instance.chunkHeight;

            // Keep the stored baseline in step with the scene's own
            // dimensions; it is shown as the default in the settings.
            if (PlayerPrefs.GetInt(VanillaWidthPref, 0) != (int)vanillaWidth ||
                PlayerPrefs.GetInt(VanillaHeightPref, 0) != (int)vanillaHeight)
            {
                PlayerPrefs.SetInt(VanillaWidthPref, (int)vanillaWidth);
                PlayerPrefs.SetInt(VanillaHeightPref, (int)vanillaHeight);
            }

            // Baseline for the scene pieces: the sprite siblings of the fog
            // sprite. Without a fog sprite the scene is left as it is.
            if (__instance.fogSprite == null) return;

            var list = new List<Transform>();
            // This holds only direct children that carry a SpriteRenderer, including the fog
            // sprite itself.
            foreach (Transform t in __instance.fogSprite.transform.parent)
                if (t.GetComponent<SpriteRenderer>() != null) list.Add(t);

            sceneBounds = list.ToArray();
            sceneBoundsPos = new Vector3[sceneBounds.Length];
            sceneBoundsScale = new Vector3[sceneBounds.Length];
            for (int i = 0; i < sceneBounds.Length; i++)
            {
                sceneBoundsPos[i] = sceneBounds[i].localPosition;
                sceneBoundsScale[i] = sceneBounds[i].localScale;
            }
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.InstantiateWorld))]
        [HarmonyPrefix]
        private static void InstantiateWorld_Prefix(WorldGeneration __instance)
        {
            // No baseline, nothing to overwrite.
            if (vanillaWidth == 0 || vanillaHeight == 0)
                return;

            // In multiplayer every player stays on the normal size.
            bool useSettings = !MultiplayerCompat.IsActive;

            // Under multiplayer the normal size is written back even when settings are filled in,
            // undoing an earlier override.
            uint width = useSettings ? Resolve(ChunkWidthId, vanillaWidth) : vanillaWidth;
            uint height = useSettings ? Resolve(ChunkHeightId, vanillaHeight) : vanillaHeight;

            // The message is logged only when the size actually differs from what the generator
            // holds.
            if (__instance.chunkWidth != width || __instance.chunkHeight != height)
                Logger?.LogInfo($"With a {width}x{height} world? Oh, my.");

            __instance.chunkWidth = width;
            __instance.chunkHeight = height;

            if (sceneBounds == null) return;

            // The float casts keep the ratio from being truncated. With a normal width of 8 and a
            // requested width of 16, x is 2, so the positions and scales of the boundary pieces
            // double horizontally.
            var factor = new Vector3((float)width / vanillaWidth, (float)height / vanillaHeight, 1f);
            for (int i = 0; i < sceneBounds.Length; i++)
            {
                // A destroyed Transform compares equal to null in Unity, so destroyed pieces are
                // skipped instead of throwing.
                if (sceneBounds[i] == null) continue;
                // Baseline * factor, not the previous run's value * factor:
                // the direction the size changed must not matter.
                sceneBounds[i].localPosition = Vector3.Scale(sceneBoundsPos[i], factor);
                sceneBounds[i].localScale = Vector3.Scale(sceneBoundsScale[i], factor);
            }
        }

        private static uint Resolve(string id, uint vanilla)
        {
            int requested = WorldSettingsRegistry.Get<int>(id, 0);
            if (requested <= 0) return vanilla;

            // Limits the request to MinChunks through MaxScale times the normal size. With a
            // normal width of 8, 100 becomes 32 and 2 becomes 4. Since the normal size is at least
            // 1, the upper bound is never below MinChunks.
            return (uint)Mathf.Clamp(requested, MinChunks, (int)vanilla * MaxScale);
        }
    }
}
