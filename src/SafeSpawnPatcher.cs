using System.Collections;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// After the game places the player on a new layer, moves the player to the nearest open
    /// spot (two free, dry blocks with solid ground below) if the spawn point is not one.
    /// </summary>
    internal static class SafeSpawnPatcher
    {
        /// <summary>
        /// Stored in PlayerPrefs. It defaults to on; only 0 turns it off.
        /// </summary>
        private const string EnabledPrefKey = "SafeLayerSpawn";
        /// <summary>
        /// Spots further than this many blocks from the spawn point are not considered.
        /// </summary>
        private const int SearchRadius = 32;
        private static readonly FieldInfo WorldBlocksField = AccessTools.Field(typeof(WorldGeneration), "worldBlocks");
        private static ManualLogSource Logger;
        private static bool initialized;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (initialized)
                return;

            initialized = true;
            var harmony = new Harmony("org.bepinex.plugins.qol.safespawn");
            harmony.PatchAll(typeof(SafeSpawnPatcher));
        }

        public static bool IsEnabled()
        {
            return PlayerPrefs.GetInt(EnabledPrefKey, 1) == 1;
        }

        public static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(EnabledPrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        [HarmonyPatch(typeof(WorldGeneration), "WorldPlacePlayer")]
        [HarmonyPostfix]
        private static void WorldPlacePlayer_Postfix(WorldGeneration __instance, ref IEnumerator __result)
        {
            // The placement runs inside the coroutine, so the check waits for it to finish.
            __result = MoveToSafeSpawn(__instance, __result);
        }

        private static IEnumerator MoveToSafeSpawn(WorldGeneration world, IEnumerator original)
        {
            while (original.MoveNext())
                yield return original.Current;

            if (!IsEnabled() || world == null)
                yield break;

            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            ushort[,] blocks = WorldBlocksField?.GetValue(world) as ushort[,];
            if (body == null || blocks == null)
                yield break;

            Vector2Int spawn = world.WorldToBlockPos(body.transform.position);
            if (IsSafe(world, blocks, spawn.x, spawn.y))
                yield break;

            // Rings of growing size around the spawn; within a ring the closest spot wins.
            for (int radius = 1; radius <= SearchRadius; radius++)
            {
                Vector2Int? best = null;
                float bestDistance = float.MaxValue;
                for (int dx = -radius; dx <= radius; dx++)
                {
                    for (int dy = -radius; dy <= radius; dy++)
                    {
                        if (Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) != radius)
                            continue;
                        int x = spawn.x + dx, y = spawn.y + dy;
                        float distance = dx * dx + dy * dy;
                        if (distance < bestDistance && IsSafe(world, blocks, x, y))
                        {
                            best = new Vector2Int(x, y);
                            bestDistance = distance;
                        }
                    }
                }

                if (best != null)
                {
                    // Keeps the body's offset inside its block, so it lands the same way it spawned.
                    Vector2 offset = (Vector2)body.transform.position - world.BlockToWorldPos(spawn);
                    body.transform.position = world.BlockToWorldPos(best.Value) + offset;
                    Logger?.LogInfo($"[SafeSpawn] Moved the player from {spawn} to {best.Value}.");
                    yield break;
                }
            }

            Logger?.LogWarning($"[SafeSpawn] No open spot within {SearchRadius} blocks of {spawn}.");
        }

        /// <summary>
        /// The block and the one above it are empty and dry, and the one below is solid.
        /// </summary>
        private static bool IsSafe(WorldGeneration world, ushort[,] blocks, int x, int y)
        {
            if (x < 0 || x >= world.width || y < 1 || y + 1 >= world.height)
                return false;
            if (blocks[x, y] != 0 || blocks[x, y + 1] != 0 || blocks[x, y - 1] == 0)
                return false;
            FluidManager fluids = FluidManager.main;
            return fluids == null || (!fluids.HasLiquid(new Vector2Int(x, y)) && !fluids.HasLiquid(new Vector2Int(x, y + 1)));
        }
    }
}
