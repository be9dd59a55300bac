/*
 * Adds timed autosaves and save-file helpers. A PlayerCamera.Update postfix adds frame time while
 * a living player is in singleplayer. Once AutosaveInterval is reached and CanAutosave agrees,
 * PerformAutosave runs. An autosave points CurrentSaveFile at autosave.sv, runs the game's own
 * SaveGame and then writes a JSON .meta file. Around this, any existing save.sv is copied to a
 * backup and restored afterwards. Settings live in PlayerPrefs as 0/1 integers, saves are listed
 * newest first, and deleting a save also deletes its metadata.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;

namespace QoL_Unknown
{
    public static class SaveManager
    {
        private static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// Swapped to "autosave.sv" only for the duration of an autosave and restored in the
        /// finally block.
        /// </summary>
        public static string CurrentSaveFile = "save.sv";
        public static bool AutosaveEnabled = true;
        /// <summary>
        /// Seconds of scaled frame time, since UpdateAutosave adds Time.deltaTime.
        /// </summary>
        public static float AutosaveInterval = 180f;
        private static float autosaveTimer = 0f;
        /// <summary>
        /// Blocks the timer and any nested PerformAutosave while an autosave is running.
        /// </summary>
        private static bool autosaveInProgress;
        private const string AutosaveOnExitPrefKey = "Setting_AutosaveOnExit";
        private const string DeleteAutosaveOnDeathPrefKey = "Setting_DeleteAutosaveOnDeath";
        private const string InDepthAutosavePrefKey = "Setting_InDepthAutosave";

        /// <summary>
        /// Accessor for WorldGeneration's non-public doingRegen field, read by CanAutosave.
        /// </summary>
        private static readonly AccessTools.FieldRef<WorldGeneration, bool> DoingRegen =
            AccessTools.FieldRefAccess<WorldGeneration, bool>("doingRegen");

        public static string SaveFolder
        {
            get { return Application.persistentDataPath; }
        }

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            Harmony harmony = new Harmony("org.bepinex.plugins.qol.savemanager");
            harmony.PatchAll(typeof(SaveManager));
        }

        public static bool IsAutosaveOnExitEnabled()
        {
            // Each of these settings defaults to off when the key has never been stored.
            return PlayerPrefs.GetInt(AutosaveOnExitPrefKey, 0) == 1;
        }

        public static void SetAutosaveOnExitEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(AutosaveOnExitPrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool IsDeleteAutosaveOnDeathEnabled()
        {
            return PlayerPrefs.GetInt(DeleteAutosaveOnDeathPrefKey, 0) == 1;
        }

        public static void SetDeleteAutosaveOnDeathEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(DeleteAutosaveOnDeathPrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        public static bool IsInDepthAutosaveEnabled()
        {
            return PlayerPrefs.GetInt(InDepthAutosavePrefKey, 0) == 1;
        }

        public static void SetInDepthAutosaveEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(InDepthAutosavePrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        static void PlayerCamera_Update_Postfix()
        {
            UpdateAutosave();
        }

        /// <summary>
        /// Creates the folder if needed and returns the .sv file names, newest write first. Any IO
        /// error is logged and gives an empty list.
        /// </summary>
        public static List<string> GetSaveFiles()
        {
            try
            {
                Directory.CreateDirectory(SaveFolder);
                return new DirectoryInfo(SaveFolder)
                    .GetFiles("*.sv")
                    .OrderByDescending(file => file.LastWriteTimeUtc)
                    .Select(file => file.Name)
                    .ToList();
            }
            catch (Exception e)
            {
                Logger?.LogError("Failed to enumerate save files: " + e);
                return new List<string>();
            }
        }

        private static void UpdateAutosave()
        {
            if (!AutosaveEnabled || autosaveInProgress)
                return;

            if (PlayerCamera.main == null || PlayerCamera.main.body == null || !PlayerCamera.main.body.alive)
                return;
            // In multiplayer the timer is reset, so time spent there does not count toward the
            // next autosave.
            if (MultiplayerCompat.IsActive)
            {
                autosaveTimer = 0f;
                return;
            }

            autosaveTimer += Time.deltaTime;

            if (!(autosaveTimer >= AutosaveInterval))
                return;

            // The timer is not reset when saving is blocked, so the check repeats every frame
            // until it passes, for example once the player stands.
            if (!CanAutosave())
                return;

            autosaveTimer = 0f;
            PerformAutosave();
        }

        private static bool CanAutosave()
        {
            // The check on autosaveInProgress and multiplayer repeats here because PerformAutosave
            // is public and calls CanAutosave directly.
            if (!QoLModuleManager.IsEnabled("qol_autosave") || autosaveInProgress || MultiplayerCompat.IsActive)
                return false;

            WorldGeneration world = WorldGeneration.world;
            if (world == null || !world.worldExists)
                return false;

            // World generation and regeneration both block saving.
            if (world.generatingWorld || DoingRegen(world))
                return false;

            // Autosaves never happen while the town override is active.
            if (world.biomeOverride == WorldGeneration.OverrideSceneType.Town)
                return false;

            if (PlayerCamera.main == null || PlayerCamera.main.body == null || !PlayerCamera.main.body.alive)
                return false;

            return PlayerCamera.main.body.standing;
        }

        public static void PerformAutosave(bool showMessage = true)
        {
            if (!CanAutosave())
                return;

            string autosavePath = Path.Combine(SaveFolder, "autosave.sv");
            string autosaveMetadataPath = Path.Combine(SaveFolder, "autosave.sv.meta");
            string vanillaSavePath = Path.Combine(SaveFolder, "save.sv");
            // The unusual runtime suffix keeps the Vanilla-compatible save.sv
            // name while reliably preserving one that already exists.
            string backupSavePath = Path.Combine(
                SaveFolder,
                "save.sv.qol-autosave-backup-" + Guid.NewGuid().ToString("N"));
            // Taken before saving, because the game's save may create or overwrite save.sv.
            bool hadVanillaSave = File.Exists(vanillaSavePath);
            string previousSaveFile = CurrentSaveFile;
            bool metadataWritten = false;

            try
            {
                autosaveInProgress = true;

                // If the backup copy fails, the autosave stops before saving. The finally block
                // still resets all state.
                if (hadVanillaSave &&
                    !SaveFileStore.TryCopyAtomic(
                        vanillaSavePath,
                        backupSavePath,
                        Logger,
                        "back up vanilla save before autosave"))
                    return;

                // Both values have to be set before SaveGame so that the save goes to autosave.sv
                // as an autosave. The finally block undoes them.
                CurrentSaveFile = "autosave.sv";
                SaveSystemPatcher.IsAutosaveOperation = true;
                using (MultiplayerCompat.BeginVanillaSaveSnapshot())
                    SaveSystem.SaveGame();

                // Both checks must pass: the redirect has to report success and the file has to
                // exist.
                if (!SaveSystemPatcher.LastSaveRedirectSucceeded ||
                    !File.Exists(autosavePath))
                {
                    Logger?.LogError(
                        "Autosave did not commit a new autosave.sv.");
                    return;
                }

                SaveMetadata metadata = MultiplayerSaveBundle.BuildBaseMetadata();
                metadata.SaveKind = "Singleplayer";
                metadata.SavedDuringMultiplayer = false;

                string metadataJson = JsonConvert.SerializeObject(
                    metadata,
                    Formatting.Indented);
                // The success message depends only on whether the metadata was written.
                metadataWritten = SaveFileStore.TryWriteAllTextAtomic(
                    autosaveMetadataPath,
                    metadataJson,
                    Logger,
                    "write autosave metadata");
            }
            catch (Exception e)
            {
                Logger?.LogError("Autosave failed: " + e);
            }
            finally
            {
                CurrentSaveFile = previousSaveFile;
                SaveSystemPatcher.IsAutosaveOperation = false;

                bool vanillaSaveRestored = true;
                // Restore happens only when a backup was actually made.
                if (hadVanillaSave && File.Exists(backupSavePath))
                {
                    if (!SaveFileStore.TryCopyAtomic(
                            backupSavePath,
                            vanillaSavePath,
                            Logger,
                            "restore vanilla save after autosave"))
                    {
                        Logger?.LogError(
                            "Vanilla save recovery copy remains at '" +
                            backupSavePath + "'.");
                        // A failed restore keeps the backup, since it may be the only copy of the
                        // previous save.
                        vanillaSaveRestored = false;
                    }
                }
                else if (!hadVanillaSave)
                {
                    // Preserve Vanilla's no-save-under-existing-slot-names
                    // state after a first-ever autosave.
                    SaveFileStore.TryDelete(
                        vanillaSavePath,
                        Logger,
                        "remove autosave staging file");
                }

                if (vanillaSaveRestored)
                {
                    SaveFileStore.TryDelete(
                        backupSavePath,
                        Logger,
                        "remove autosave recovery copy");
                }
                // The flag is cleared last, so the timer cannot start another autosave during the
                // cleanup.
                autosaveInProgress = false;
            }

            // The message is printed only after a complete save and metadata write, and only when
            // showMessage allows it.
            if (metadataWritten && showMessage)
                ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=yellow>Autosaved game.</color>");
        }

        public static void PerformAutosaveOnExit()
        {
            if (!IsAutosaveOnExitEnabled())
                return;

            // No console message is shown for an exit save.
            PerformAutosave(false);
        }

        public static void DeleteAutosave()
        {
            DeleteSave("autosave.sv");
        }

        public static void DeleteSave(string filename)
        {
            string path;
            // Names that TryGetSavePath rejects are logged and skipped, so nothing is deleted for
            // them.
            if (!SaveFileStore.TryGetSavePath(SaveFolder, filename, out path))
            {
                Logger?.LogWarning(
                    "Refusing to delete invalid save file name '" + filename + "'.");
                return;
            }

            // The metadata file sits beside the save with ".meta" appended and is deleted
            // alongside it.
            string metaPath = path + ".meta";
            SaveFileStore.TryDelete(path, Logger, "delete save '" + filename + "'");
            SaveFileStore.TryDelete(
                metaPath,
                Logger,
                "delete metadata for '" + filename + "'");
        }
    }
}
