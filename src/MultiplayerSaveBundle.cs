using System;
using System.IO;
using System.Text;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Slot metadata for every save, and the multiplayer extras kept beside a slot file: a host
    /// bundle directory "slot_N.sv.mpbundle" (the host's save plus Together's worldgen state) and a
    /// client item snapshot "slot_N.sv.mpclient.json".
    /// </summary>
    internal static class MultiplayerSaveBundle
    {
        private static ManualLogSource Logger;

        private const string BundleSuffix = ".mpbundle";
        private const string ClientSnapshotSuffix = ".mpclient.json";
        private const string BundleSaveFileName = "save.sv";
        private const string BundleWorldgenFileName = "worldgen.txt";
        private const string MultiplayerPluginGuid = "CasualtiesMP";
        private const int PayloadVersion = 1;
        // The same 1 MiB limit MultiplayerCompat puts on one message payload.
        private const int MaxPayloadBytes = 1024 * 1024;

        public static void SetLogger(ManualLogSource logger)
        {
            Logger = logger;
        }

        private static string BundleDirectory(string folder, string fileName) => Path.Combine(folder, fileName + BundleSuffix);
        private static string ClientSnapshotPath(string folder, string fileName) => Path.Combine(folder, fileName + ClientSnapshotSuffix);
        private static Body LocalBody => PlayerCamera.main != null ? PlayerCamera.main.body : null;

        // ------------------------------------------------------------ metadata

        /// <summary>
        /// Everything but SaveKind, which each save path sets itself. Without a world the layer
        /// fields keep their defaults; without a body the load uses the layer's own spawn.
        /// </summary>
        public static SaveMetadata BuildBaseMetadata()
        {
            WorldGeneration world = WorldGeneration.world;
            Body body = LocalBody;
            var meta = new SaveMetadata
            {
                SeedInput = SeedManager.InputString,
                SeedValue = SeedManager.CurrentSeed,
                SeedFormatVersion = SeedManager.SeedFormatVersion,
                // Same form as the list's fallback for saves without metadata, e.g. "250m deep".
                LocationName = world != null ? world.totalTraveled + "m deep" : "Unknown",
                Timestamp = DateTime.Now.ToString("g"),
                BiomeIndex = world != null ? world.biomeDepth : -1,
                // Without a body there is no position to go back to.
                UseVanillaLayerSpawn = body == null,
                IGTSeconds = TimerMenuPatcher.IGTSeconds,
                RTASeconds = TimerMenuPatcher.RTASeconds,
                LoadedFromMenu = SaveSystemPatcher.LoadedFromMenu,
                SavedDuringMultiplayer = MultiplayerCompat.IsActive,
                Mods = ModManagementSettings.CaptureLoadedMods()
            };

            if (body != null)
                meta.PlayerPosition = new SerialVec3(body.transform.position);

            if (RadiationLine.line != null)
            {
                meta.RadLinePosY = RadiationLine.line.transform.position.y;
                meta.RadLineActive = RadiationLine.line.active;
            }

            // Stored as time left, which is what the load turns back into time spent.
            if (world != null)
                meta.RadLineRemainingSeconds = Mathf.Max(0f, world.maxTimePerLayer - world.layerTimeSpent);

            if (MultiplayerCompat.IsActive)
            {
                meta.LocalPersistentPlayerId = MultiplayerCompat.TryGetLocalPersistentPlayerId();
                if (Chainloader.PluginInfos.TryGetValue(MultiplayerPluginGuid, out var info) && info?.Metadata != null)
                    meta.MultiplayerVersion = info.Metadata.Version?.ToString();
                meta.MultiplayerGameVersion = Application.version;
            }

            return meta;
        }

        /// <summary>
        /// Sets the seed and the state SaveSystemPatcher applies once the loaded layer finishes
        /// generating. The numeric seed is taken as saved, so a text seed is not hashed again.
        /// </summary>
        public static void ApplyMetadataForLoad(SaveMetadata meta)
        {
            if (meta == null) return;

            if (meta.SeedValue != 0)
            {
                SeedManager.SetNetworkSeed(meta.SeedValue, meta.SeedInput ?? string.Empty);
                // The layers still to come are generated the way the saved ones were.
                SeedManager.SeedFormatVersion = meta.SeedFormatVersion;
            }
            else
                SeedManager.SetSeed(meta.SeedInput ?? string.Empty);

            SaveSystemPatcher.PendingLoadPosition = meta.UseVanillaLayerSpawn ? (Vector3?)null : meta.PlayerPosition.ToVector3();
            SaveSystemPatcher.PendingRadLineY = meta.RadLinePosY;
            SaveSystemPatcher.PendingRadLineActive = meta.RadLineActive;
            SaveSystemPatcher.PendingRadLineRemainingSeconds = meta.RadLineRemainingSeconds;
            SaveSystemPatcher.PendingIGTSeconds = meta.IGTSeconds;
            SaveSystemPatcher.PendingRTASeconds = meta.RTASeconds;
            // Saves of this run are marked as coming from a loaded save from now on.
            SaveSystemPatcher.LoadedFromMenu = true;
        }

        // ------------------------------------------------------------ slot extras

        public static void DeleteSlotExtras(string folder, string fileName)
        {
            SaveFileStore.TryDeleteDirectory(BundleDirectory(folder, fileName), Logger, "delete multiplayer bundle of '" + fileName + "'");
            SaveFileStore.TryDelete(ClientSnapshotPath(folder, fileName), Logger, "delete client snapshot of '" + fileName + "'");
        }

        public static bool HasBundle(string folder, string fileName)
        {
            return File.Exists(Path.Combine(BundleDirectory(folder, fileName), BundleSaveFileName));
        }

        /// <summary>
        /// Host only. Saves through the local snapshot scope, so save.sv is written under the
        /// local data path, then builds the bundle in a temporary directory and swaps it in.
        /// bundlePath is the bundle's save file, which the caller copies into the slot.
        /// </summary>
        public static bool SaveHostBundle(string folder, string fileName, SaveMetadata meta, out string bundlePath)
        {
            bundlePath = null;
            if (!MultiplayerCompat.IsNetworkRunning || !MultiplayerCompat.IsServer || meta == null)
                return false;

            string savePath = Path.Combine(folder, "save.sv");
            string bundleDirectory = BundleDirectory(folder, fileName);
            string tempDirectory = bundleDirectory + ".qol-tmp-" + Guid.NewGuid().ToString("N");

            try
            {
                using (MultiplayerCompat.BeginVanillaSaveSnapshot())
                    SaveSystem.SaveGame();

                if (!File.Exists(savePath))
                {
                    Logger?.LogError("Host bundle save did not write save.sv.");
                    return false;
                }

                Directory.CreateDirectory(tempDirectory);
                File.Copy(savePath, Path.Combine(tempDirectory, BundleSaveFileName), overwrite: true);
                // Without Together's worldgen state the bundle still loads, from the save alone.
                if (MultiplayerCompat.TryCaptureHostWorldgenState(out string worldgen) && !string.IsNullOrEmpty(worldgen))
                    File.WriteAllText(Path.Combine(tempDirectory, BundleWorldgenFileName), worldgen, new UTF8Encoding(false));

                if (!SaveFileStore.TryReplaceDirectory(tempDirectory, bundleDirectory, Logger, "write multiplayer bundle '" + fileName + "'"))
                    return false;

                meta.SaveKind = "MultiplayerHostBundle";
                meta.SavedDuringMultiplayer = true;
                meta.MultiplayerBundleName = Path.GetFileName(bundleDirectory);
                meta.MultiplayerSaveId = Guid.NewGuid().ToString("N");
                bundlePath = Path.Combine(bundleDirectory, BundleSaveFileName);
                return File.Exists(bundlePath);
            }
            catch (Exception ex)
            {
                Logger?.LogError("Failed to save multiplayer host bundle: " + ex);
                return false;
            }
            finally
            {
                SaveFileStore.TryDeleteDirectory(tempDirectory, Logger, "clean up temporary multiplayer bundle");
            }
        }

        /// <summary>
        /// Stages the bundle's save as save.sv and hands its worldgen state to MultiplayerCompat,
        /// then readies connected clients for the reload.
        /// </summary>
        public static bool RestoreHostBundleToMultiplayerSave(string folder, string fileName)
        {
            string bundleDirectory = BundleDirectory(folder, fileName);
            if (!HasBundle(folder, fileName))
                return false;

            if (!SaveFileStore.TryCopyAtomic(
                    Path.Combine(bundleDirectory, BundleSaveFileName),
                    Path.Combine(folder, "save.sv"),
                    Logger,
                    "stage multiplayer bundle '" + fileName + "'"))
                return false;

            try
            {
                string worldgenPath = Path.Combine(bundleDirectory, BundleWorldgenFileName);
                if (File.Exists(worldgenPath))
                    MultiplayerCompat.SetPendingHostWorldgenStatePayload(File.ReadAllText(worldgenPath));
                else
                    MultiplayerCompat.ClearPendingHostWorldgenStatePayload();
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Could not read the bundle's worldgen state: " + ex.Message);
                MultiplayerCompat.ClearPendingHostWorldgenStatePayload();
            }

            PrepareConnectedClients();
            return true;
        }

        /// <summary>
        /// A singleplayer slot becomes the host's start: it is staged as save.sv and the world is
        /// generated fresh from it.
        /// </summary>
        public static bool StageSingleplayerSlotAsHostBundle(string folder, string fileName, SaveMetadata meta)
        {
            string slotPath = Path.Combine(folder, fileName);
            if (!File.Exists(slotPath))
                return false;

            if (!SaveFileStore.TryCopyAtomic(slotPath, Path.Combine(folder, "save.sv"), Logger,
                    "stage singleplayer slot '" + fileName + "' for the multiplayer host"))
                return false;

            MultiplayerCompat.ClearPendingHostWorldgenStatePayload();
            PrepareConnectedClients();
            return true;
        }

        // Live inventories are read before the clients leave, so they can be given back after the reload.
        private static void PrepareConnectedClients()
        {
            MultiplayerCompat.PreparePostWorldgenClientInventoryRestores();
            MultiplayerCompat.PrepareClientsForHostSaveLoad();
            MultiplayerCompat.BeginConnectedHostSaveLoad();
        }

        // ------------------------------------------------------------ client inventories

        public static bool SaveClientInventorySnapshot(string folder, string fileName, SaveMetadata meta, out string snapshotPath)
        {
            snapshotPath = null;
            if (meta == null || !TryBuildInventoryPayload(LocalBody, out string payload))
                return false;

            string path = ClientSnapshotPath(folder, fileName);
            if (!SaveFileStore.TryWriteAllTextAtomic(path, payload, Logger, "write client snapshot '" + fileName + "'"))
                return false;

            meta.SaveKind = "MultiplayerClientInventory";
            meta.SavedDuringMultiplayer = true;
            snapshotPath = path;
            return true;
        }

        /// <summary>
        /// Client side. Sends the slot's item snapshot to the host, which answers with the result.
        /// message is always set for the player.
        /// </summary>
        public static bool TryRequestClientInventoryRestore(string folder, string fileName, out string message)
        {
            string path = ClientSnapshotPath(folder, fileName);
            if (!File.Exists(path))
            {
                message = "This slot has no MP item snapshot.";
                return false;
            }

            string payload;
            try
            {
                payload = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Could not read client snapshot: " + ex.Message);
                message = "The MP item snapshot could not be read.";
                return false;
            }

            if (!MultiplayerCompat.SendClientInventoryRestoreRequest(payload))
            {
                message = "Could not send the item snapshot to the host.";
                return false;
            }

            message = "Requested item restore from the host.";
            return true;
        }

        /// <summary>
        /// Host side. A remote player's persistent id is "NAME_" and the hex of their name's
        /// UTF-8 bytes, the same form MultiplayerCompat infers for the host.
        /// </summary>
        public static bool TryReadLiveMpPlayerInventorySnapshot(string persistentId, out string payload)
        {
            payload = null;
            if (string.IsNullOrWhiteSpace(persistentId))
                return false;

            foreach (var player in MultiplayerCompat.GetConnectedPlayerBodies())
            {
                string id = "NAME_" + BitConverter.ToString(Encoding.UTF8.GetBytes(player.Key)).Replace("-", string.Empty);
                if (string.Equals(id, persistentId, StringComparison.Ordinal))
                    return TryBuildInventoryPayload(player.Value, out payload);
            }

            return false;
        }

        /// <summary>
        /// Replaces the items in the body's slots with the payload's. Slots the payload does not
        /// list keep their items.
        /// </summary>
        public static bool TryApplyClientInventoryPayload(Body body, string payload, out string error)
        {
            error = null;
            if (body == null)
            {
                error = "No player body.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(payload) || Encoding.UTF8.GetByteCount(payload) > MaxPayloadBytes)
            {
                error = "Item snapshot is empty or too large.";
                return false;
            }

            JObject root;
            try
            {
                root = JObject.Parse(payload);
            }
            catch (Exception)
            {
                error = "Item snapshot is not readable.";
                return false;
            }

            if ((root["v"]?.Value<int>() ?? 0) != PayloadVersion || !(root["slots"] is JArray slots))
            {
                error = "Item snapshot has an unknown format.";
                return false;
            }

            int missing = 0;
            foreach (JToken token in slots)
            {
                if (!(token is JObject entry) || !(entry["item"] is JObject record))
                    continue;

                int slot = entry["s"]?.Value<int>() ?? -1;
                if (slot < 0 || slot >= body.slots.Length)
                    continue;

                Item existing = body.GetItem(slot);
                if (existing != null)
                {
                    body.DropItem(existing);
                    UnityEngine.Object.Destroy(existing.gameObject);
                }

                Item item = InDepthSaveObjects.SpawnItem(record, body.transform.position, 0f, ref missing);
                if (item == null)
                {
                    missing++;
                    continue;
                }

                body.PickUpItem(item, slot, false);
            }

            if (missing > 0)
                Logger?.LogWarning($"[MultiplayerSaveBundle] {missing} snapshot item(s) could not be respawned (missing prefab).");
            return true;
        }

        // Each filled slot as its slot index and an item record with its contents.
        private static bool TryBuildInventoryPayload(Body body, out string payload)
        {
            payload = null;
            if (body == null || body.slots == null)
                return false;

            var slots = new JArray();
            for (int i = 0; i < body.slots.Length; i++)
            {
                Item item = body.GetItem(i);
                if (item != null && !string.IsNullOrEmpty(item.id))
                    slots.Add(new JObject { ["s"] = i, ["item"] = InDepthSaveObjects.CaptureItem(item, false) });
            }

            payload = new JObject { ["v"] = PayloadVersion, ["slots"] = slots }.ToString(Formatting.None);
            return Encoding.UTF8.GetByteCount(payload) <= MaxPayloadBytes;
        }
    }
}
