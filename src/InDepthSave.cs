/*
 * Captures the active layer's tile grid, fluid grid, block damage, earthquake timers, merc flags,
 * objects, items and decals into one JSON section of the save, and on load lays that state back
 * over the freshly generated layer. Loading runs in stages: ReadFromSave stashes the section in
 * pending, RememberPlayerItems snapshots items that exist before generation, and
 * OnWorldGenerationFinished checks the data against the new layer, writes terrain at once and
 * starts a coroutine that restores objects, items and decals over the next frames. ShouldCapture
 * stays false until that coroutine sets baselineReady for the same world instance, so a save taken
 * mid-restore does not record half-applied state. Custom tile and liquid IDs are stored with name
 * tables and remapped by name on load.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QoL_Unknown
{
    // Persists the current layer's terrain, fluids, block damage, objects, items and decals in the save, so that
    // reloading restores them over the regenerated layer instead of losing the player's changes.
    internal static class InDepthSave
    {
        public const string ModuleId = "qol_save_indepth";
        /// <summary>
        /// Property name of the whole section in the save JSON; WriteToSave writes it and
        /// ReadFromSave reads it.
        /// </summary>
        public const string SaveKey = "qolWorld";

        /// <summary>
        /// Written as "v"; IsForThisLayer rejects any other value, and a missing "v" reads as 0 and
        /// is rejected too.
        /// </summary>
        const int FormatVersion = 1;

        /// <summary>
        /// Gives direct access to the private worldBlocks array, so ApplyTerrain writes restored
        /// tiles straight into the live grid.
        /// </summary>
        static readonly AccessTools.FieldRef<WorldGeneration, ushort[,]>  BlocksRef        = AccessTools.FieldRefAccess<WorldGeneration, ushort[,]>("worldBlocks");
        /// <summary>
        /// This private flag is saved with canStartMercRun as the two-element "merc" array and
        /// restored only when terrain restore succeeds.
        /// </summary>
        static readonly AccessTools.FieldRef<WorldGeneration, bool>       SpawnedMercBallRef = AccessTools.FieldRefAccess<WorldGeneration, bool>("spawnedMercBall");
        /// <summary>
        /// Items that existed before generation; filled by RememberPlayerItems, handed to
        /// RestoreItems, then cleared, or cleared at once when nothing is restored.
        /// </summary>
        static readonly HashSet<Item> playerLoadItems = new HashSet<Item>();
        // At this many loaded plugins or more, the module is off by default.
        const int AutoEnablePluginLimit = 6;
        const int KeepRegenerated = -1;

        static ManualLogSource Logger;
        /// <summary>
        /// Save section read at load; OnWorldGenerationFinished takes it and nulls it, so it is
        /// applied to at most one generated layer.
        /// </summary>
        static JObject pending;

        /// <summary>
        /// The world whose generated state was hashed and tagged; capture and the coroutine both
        /// require it to be the current world.
        /// </summary>
        static WorldGeneration baselineWorld;
        static bool baselineReady;
        /// <summary>
        /// Tile hash taken right after generation and before restored terrain overwrites it, saved
        /// as genHash to tell whether a later regeneration produced the same layer.
        /// </summary>
        static int generatedHash;
        /// <summary>
        /// Keys of generated objects filled by TagGenerated; its count is saved as genCount and
        /// used to spot removed objects on capture.
        /// </summary>
        static readonly HashSet<string> generatedKeys = new HashSet<string>();

        public static void SetLogger(ManualLogSource logger)
        {
            Logger = logger;
            InDepthSaveObjects.Logger = logger;
        }

        public static bool IsEnabled => QoLModuleManager.IsEnabled(ModuleId);
        /// <summary>
        /// With 5 loaded plugins the module defaults to on; with 6 or more it defaults to off.
        /// </summary>
        public static bool DefaultEnabled() => Chainloader.PluginInfos.Count < AutoEnablePluginLimit;

        /// <summary>
        /// Only single-player layers without a biome override are saved or restored.
        /// </summary>
        static bool IsSupportedWorld(WorldGeneration world) =>
            world != null && !MultiplayerCompat.IsActive && world.biomeOverride == WorldGeneration.OverrideSceneType.None;

        /// <summary>
        /// Besides a ready baseline for this exact world, a finished generation and no bypass,
        /// autosaves are captured only when the in-depth autosave setting is on.
        /// </summary>
        public static bool ShouldCapture() =>
            IsEnabled && IsSupportedWorld(WorldGeneration.world) && baselineReady &&
            ReferenceEquals(baselineWorld, WorldGeneration.world) && WorldGeneration.world.worldExists &&
            !WorldGeneration.world.generatingWorld &&
            (!SaveSystemPatcher.IsAutosaveOperation || SaveManager.IsInDepthAutosaveEnabled()) &&
            !SaveSystemPatcher.BypassDepthFix;

        /// <summary>
        /// A null save is ignored; on any capture failure the key is removed so the save has no
        /// partial section, while the rest of the save still goes ahead.
        /// </summary>
        public static void WriteToSave(JObject save)
        {
            if (save == null) return;
            try { save[SaveKey] = Capture(WorldGeneration.world); }
            catch (Exception e)
            {
                save.Remove(SaveKey);
                Logger?.LogWarning($"[InDepthSave] World state was not saved: {e}");
            }
        }

        static JObject Capture(WorldGeneration world)
        {
            ushort[,] blocks = BlocksRef(world);
            byte[,] fluid = FluidManager.main != null ? FluidManager.main.fluid : null;
            // Width and height come from the tile grid; fluid is saved only when its grid has the
            // same dimensions.
            int width = blocks.GetLength(0), height = blocks.GetLength(1);

            JObject save = new JObject { ["v"] = FormatVersion };
            // biome, totalTraveled, width and height are what IsForThisLayer compares on load;
            // genHash and genCount are checked later in AfterGeneration.
            save["layer"] = new JObject
            {
                ["biome"] = world.biomeDepth,
                ["totalTraveled"] = world.totalTraveled,
                ["seed"] = SeedManager.CurrentSeed,
                ["width"] = width,
                ["height"] = height,
                ["genHash"] = generatedHash,
                ["genCount"] = generatedKeys.Count,
                ["merc"] = new JArray { world.canStartMercRun, SpawnedMercBallRef(world) }
            };
            // Custom terrain IDs are process-local, so store the run-length encoded IDs together with a name table for custom ones.
            save["tiles"] = new JObject
            {
                ["rle"] = InDepthSaveCodec.Encode(blocks),
                ["custom"] = CaptureCustomTiles(blocks)
            };
            // When fluid is absent or a different size the "fluid" key is left out, and a load
            // then keeps the regenerated fluid.
            if (fluid != null && fluid.GetLength(0) == width && fluid.GetLength(1) == height)
                save["fluid"] = new JObject { ["rle"] = InDepthSaveCodec.Encode(fluid), ["custom"] = CaptureCustomLiquids(fluid) };

            JArray damages = new JArray();
            // Each damage is stored as [x, y, damage]; null entries are skipped.
            foreach (BlockDamage damage in world.blockDamages)
                if (damage != null) damages.Add(new JArray { damage.pos.x, damage.pos.y, damage.damage });
            save["blockDamages"] = damages;
            save["quake"] = new JArray { world.earthquakeDelay, world.earthquakeTime, world.earthquakeIntensity };
            save["items"] = InDepthSaveObjects.CaptureItems();
            // CaptureObjects compares live objects with generatedKeys and reports generated ones
            // that are gone through the out array.
            save["objects"] = InDepthSaveObjects.CaptureObjects(generatedKeys, out JArray removed);
            save["removed"] = removed;
            save["decals"] = InDepthSaveObjects.CaptureDecals(world);
            return save;
        }

        // Custom tile and liquid IDs may differ between sessions, so save an ID→name table and remap it on load.
        static JObject CaptureCustomTiles(ushort[,] blocks)
        {
            JObject table = new JObject();
            // Without the compat layer the table is empty, so BuildRemap returns null on load and
            // saved IDs are used as they are.
            if (!InDepthSaveCompat.Present) return table;
            // One flag per possible ushort ID means each distinct ID is looked up once, however
            // large the grid; table keys are the decimal ID strings.
            bool[] seen = new bool[ushort.MaxValue + 1];
            foreach (ushort id in blocks)
            {
                if (seen[id]) continue;
                seen[id] = true;
                if (InDepthSaveCompat.TryGetTileId(id, out string name)) table[id.ToString()] = name;
            }
            return table;
        }

        static JObject CaptureCustomLiquids(byte[,] fluid)
        {
            JObject table = new JObject();
            if (!InDepthSaveCompat.Present) return table;
            // Same single-lookup scheme as for tiles, sized for the 256 byte values.
            bool[] seen = new bool[byte.MaxValue + 1];
            foreach (byte id in fluid)
            {
                if (seen[id]) continue;
                seen[id] = true;
                if (InDepthSaveCompat.TryGetLiquidId(id, out string name)) table[id.ToString()] = name;
            }
            return table;
        }

        /// <summary>
        /// A missing or non-object section leaves pending null, so the next generation loads as
        /// plain.
        /// </summary>
        public static void ReadFromSave(JObject save) => pending = save?[SaveKey] as JObject;
        public static void ClearPending()
        {
            pending = null;
            playerLoadItems.Clear();
        }

        // Remember the items that already exist before world generation, so the item restore can tell them apart.
        public static void RememberPlayerItems()
        {
            playerLoadItems.Clear();
            // Items are snapshotted only when there is a pending section to restore.
            if (pending == null) return;
            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
                if (item != null) playerLoadItems.Add(item);
        }

        public static void OnWorldGenerationFinished()
        {
            // Taking pending and resetting the baseline first makes ShouldCapture false until
            // AfterGeneration finishes for this world, even if setup below fails.
            JObject data = pending; pending = null;
            baselineReady = false; baselineWorld = null; generatedKeys.Clear();
            InDepthSaveObjects.ClearDeferred();

            WorldGeneration world = WorldGeneration.world;
            if (!IsSupportedWorld(world)) return;
            try
            {
                ushort[,] blocks = BlocksRef(world);
                if (blocks == null) return;
                generatedHash = InDepthSaveCodec.Hash(blocks);
                baselineWorld = world;

                // Short-circuit order matters: ApplyTerrain writes into the grid only after the
                // module is enabled and the layer checks pass.
                bool restored = data != null && IsEnabled && IsForThisLayer(data, world, blocks) &&
                                ApplyTerrain(data, world, blocks);
                // Without a restore the player snapshot is dropped; the coroutine still runs with
                // null data so generated objects are tagged and capture is enabled.
                if (!restored) playerLoadItems.Clear();
                else if (data["layer"]?["merc"] is JArray merc && merc.Count >= 2)
                {
                    world.canStartMercRun = merc[0].Value<bool>();
                    SpawnedMercBallRef(world) = merc[1].Value<bool>();
                }
                // Running the coroutine on the world object ties it to that object's lifetime.
                world.StartCoroutine(AfterGeneration(world, restored ? data : null));
            }
            catch (Exception e) { Logger?.LogError($"[InDepthSave] Failed to prepare the generated layer: {e}"); }
        }

        static bool IsForThisLayer(JObject data, WorldGeneration world, ushort[,] blocks)
        {
            int version = data["v"]?.Value<int>() ?? 0;
            if (version != FormatVersion)
            {
                Logger?.LogWarning($"[InDepthSave] Saved world state is format {version}, this build reads {FormatVersion}. Loading the regenerated layer instead.");
                return false;
            }

            // The seed is not compared here; a changed seed or mod list shows up later as a
            // genHash or genCount mismatch.
            bool matches = data["layer"] is JObject layer && layer["biome"]?.Value<int>() == world.biomeDepth &&
                           layer["totalTraveled"]?.Value<int>() == world.totalTraveled &&
                           layer["width"]?.Value<int>() == blocks.GetLength(0) &&
                           layer["height"]?.Value<int>() == blocks.GetLength(1);
            if (!matches) Logger?.LogInfo("[InDepthSave] Saved world state is for a different layer or world size. Loading the regenerated layer instead.");
            return matches;
        }

        static bool ApplyTerrain(JObject data, WorldGeneration world, ushort[,] blocks)
        {
            int width = blocks.GetLength(0), height = blocks.GetLength(1);
            try
            {
                // Unreadable terrain rejects the whole restore before any cell is changed.
                ushort[,] saved = InDepthSaveCodec.DecodeUShort((data["tiles"] as JObject)?["rle"]?.Value<string>() ?? string.Empty, width, height);
                if (saved == null) { Logger?.LogWarning("[InDepthSave] Saved terrain is unreadable. Loading the regenerated layer instead."); return false; }

                JObject fluidData = data["fluid"] as JObject;
                byte[,] currentFluid = FluidManager.main != null ? FluidManager.main.fluid : null;
                byte[,] savedFluid = null;
                // Fluid is restored only when the live fluid grid exists at the same size;
                // otherwise savedFluid stays null and the loop writes tiles only.
                if (fluidData != null && currentFluid != null && currentFluid.GetLength(0) == width && currentFluid.GetLength(1) == height)
                    savedFluid = InDepthSaveCodec.DecodeByte(fluidData["rle"]?.Value<string>() ?? string.Empty, width, height);

                // Name beats number: a custom type is found by its saved name even if its ID changed;
                // a type that is no longer registered maps to -1 and leaves the fresh generated tile in place.
                Dictionary<int, int> tileRemap =
                    BuildRemap(
                        (data["tiles"] as JObject)?["custom"] as JObject,
                        id => InDepthSaveCompat.TryGetTileIndex(id, out ushort index) ? index : -1);
                Dictionary<int, int> liquidRemap =
                    BuildRemap(
                        (data["fluid"] as JObject)?["custom"] as JObject,
                        id => InDepthSaveCompat.TryGetLiquidByte(id, out byte liquid) ? liquid : -1);
                // Example: saved tile 300 listed in the table under a name now registered as 312
                // writes 312; if the name is unregistered it maps to -1 and the generated tile
                // stays; IDs not in the table are written unchanged.
                for (int x = 0; x < width; x++)
                    for (int y = 0; y < height; y++)
                    {
                        int tile = saved[x, y];
                        if (tileRemap != null && tileRemap.TryGetValue(tile, out int newTile)) tile = newTile;
                        if (tile != -1) blocks[x, y] = (ushort) tile;
                        if (savedFluid == null) continue;
                        int liquid = savedFluid[x, y];
                        if (liquidRemap != null && liquidRemap.TryGetValue(liquid, out int newLiquid)) liquid = newLiquid;
                        if (liquid != -1) currentFluid[x, y] = (byte) liquid;
                    }

                // Runs once after the whole grid is written, so it sees the restored tiles and
                // fluid.
                world.UpdateWorld();
                ApplyBlockDamages(world, data["blockDamages"] as JArray);
                // Earthquake timers are restored only when all three values are present.
                if (data["quake"] is JArray quake && quake.Count >= 3)
                {
                    world.earthquakeDelay = quake[0].Value<float>();
                    world.earthquakeTime = quake[1].Value<float>();
                    world.earthquakeIntensity = quake[2].Value<float>();
                }
                return true;
            }
            catch (Exception e) { Logger?.LogError($"[InDepthSave] Failed to restore terrain: {e}"); return false; }
        }

        // Maps saved custom IDs to current ones; names that are no longer registered map to -1.
        static Dictionary<int, int> BuildRemap(JObject custom, Func<string, int> resolve)
        {
            // A null result tells ApplyTerrain to skip lookups entirely.
            if (custom == null || custom.Count == 0) return null;
            Dictionary<int, int> remap = new Dictionary<int, int>();
            int removed = 0;
            foreach (JProperty property in custom.Properties())
            {
                // Keys that are not integers are skipped; unregistered names are counted so one
                // warning covers them all.
                if (!int.TryParse(property.Name, out int savedId)) continue;
                int currentId = resolve(property.Value.Value<string>());
                if (currentId == -1) removed++;
                remap[savedId] = currentId;
            }
            if (removed > 0)
                Logger?.LogWarning($"{removed} saved custom tile/liquid type(s) are not registered any more..? Stop changing your mods mid-run!");
            return remap;
        }

        static void ApplyBlockDamages(WorldGeneration world, JArray damages)
        {
            // Damage from generation is removed, sprites included, before saved damage is added,
            // so the two never stack; a missing array leaves the layer undamaged.
            foreach (BlockDamage damage in world.blockDamages)
                damage?.DestroySprite();
            world.blockDamages.Clear();

            if (damages == null) return;
            foreach (JToken token in damages)
            {
                // Entries that are not arrays of at least three values are skipped.
                if (!(token is JArray values) || values.Count < 3) continue;
                BlockDamage damage = new BlockDamage { pos = new Vector2Int(values[0].Value<int>(), values[1].Value<int>()), damage = values[2].Value<float>() };
                world.blockDamages.Add(damage);
                damage.UpdateSprite();
            }
        }

        /// <summary>
        /// Catches and logs a step's failure so later restore steps still run; the result matters
        /// only for tagging.
        /// </summary>
        static bool Guard(string what, Action action)
        {
            try
            {
                action();
                return true;
            }
            catch (Exception e)
            {
                Logger?.LogError($"[InDepthSave] Failed to {what}: {e}");
                return false;
            }
        }

        // Waits a frame so the generated objects exist before they are tagged, restores a saved layer's
        // objects, items and decals over the following frames, and only then allows capturing.
        static IEnumerator AfterGeneration(WorldGeneration world, JObject data)
        {
            // Stop if the world was unloaded or replaced in the meantime.
            yield return null;
            // The baselineWorld check stops this run when a newer generation has already reset the
            // baseline.
            if (world == null || WorldGeneration.world != world || !ReferenceEquals(baselineWorld, world)) yield break;
            // If tagging fails the coroutine ends without setting baselineReady, so this layer is
            // never captured.
            if (!Guard("tag generated objects", () => InDepthSaveObjects.TagGenerated(generatedKeys))) yield break;

            // Saved objects only line up with the generated ones when the generated terrain hash and object count match.
            if (data != null)
            {
                JObject layer = data["layer"] as JObject;
                // Example: saved genCount 40 but 42 objects tagged now gives matched false, which
                // RestoreObjects receives.
                bool matched = layer?["genHash"]?.Value<int>() == generatedHash && layer["genCount"]?.Value<int>() == generatedKeys.Count;
                if (!matched) Logger?.LogWarning("The regenerated layer differs from the saved one (mod list or seed changed). Bleh.");
                Guard("restore world objects", () => InDepthSaveObjects.RestoreObjects(data["objects"] as JArray, data["removed"] as JArray, matched));
                // Deferred object state runs one frame after RestoreObjects, and is skipped if the
                // world was replaced in that frame.
                yield return null;
                if (world == null || WorldGeneration.world != world) yield break;
                Guard("restore object state", InDepthSaveObjects.RunDeferred);
                // The generated chip is looked up before items are restored so it can be rebound
                // afterwards.
                Item generatedChip = InDepthSaveObjects.GeneratedChip(world);
                Guard("restore items", () => InDepthSaveObjects.RestoreItems(data["items"] as JArray, playerLoadItems));
                playerLoadItems.Clear();
                Guard("rebind chip", () => InDepthSaveObjects.RebindChip(world, generatedChip));
                Guard("restore decals", () => InDepthSaveObjects.RestoreDecals(world, data["decals"] as JArray));
                yield return null;
                if (world == null || WorldGeneration.world != world) yield break;
                Guard("restore item state", InDepthSaveObjects.RunDeferred);
            }
            // Reached only when every frame check passed; failures in the guarded restore steps
            // other than tagging still let capture start.
            baselineReady = true;
        }
    }
}
