using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Wraps vanilla SaveSystem so saves are staged through save.sv and copied into named slots. It
    /// also carries run state that the save file lacks across a load.
    /// </summary>
    internal class SaveSystemPatcher
    {
        // Cached logger so patches running from this class can log without an instance.
        static ManualLogSource Logger;

        // Tracks whether the in-game auto-delete-on-death rule has already fired for
        // the current death. This is necessary because HandleDeathScreen keeps running
        // every frame while the death menu is open: allowSelfObliteration becomes false
        // after the first SelfObliterate() call but didDeathScreen stays true. Without
        // this flag, the autosave deletion would be invoked every frame.
        static bool deletedAutosaveForCurrentDeath = false;

        public static bool IsAutosaveOperation = false;
        /// <summary>
        /// Set elsewhere and consumed once by RestorePendingVanillaSave, which clears it.
        /// </summary>
        internal static string PendingVanillaSaveRestorePath;
        /// <summary>
        /// Starts true, so nothing looks failed before the first save. Each SaveGame sets it false
        /// until its finalizer confirms the slot file.
        /// </summary>
        internal static bool LastSaveRedirectSucceeded { get; private set; } = true;

        // Nesting depth of SaveGame calls; only the outermost call adjusts depth and captures extra state.
        static int saveGameNesting;

        // Last write time of save.sv before the outermost SaveGame call, used to detect whether it was written.
        static DateTime saveSvWriteBaselineUtc;

        private const string DrillPodSaveKey = "qolDrillPod";

        // If set, teleports player to this position after generation loads.
        public static Vector3? PendingLoadPosition = null;

        // If set, positions the shared radiation line and restores its active state.
        public static float? PendingRadLineY = null;
        public static bool? PendingRadLineActive = null;

        // If set, restores WorldGeneration.layerTimeSpent after generation.
        public static float? PendingRadLineRemainingSeconds = null;

        // When true, skip the biomeDepth-1 adjustment for multiplayer drill pod saves.
        // This ensures biomeDepth is saved as the target (destination) depth so that
        // resuming a singleplayer save loads the destination layer, not the source.
        public static bool BypassDepthFix = false;

        // If set, override the per-run timers for resumed saves.
        // RTA is wall-clock and isn't stored in the save file, so we carry it via statics.
        public static float? PendingIGTSeconds = null;
        public static float? PendingRTASeconds = null;

        // True when a save is loading (TryLoadGame called from the in-game load menu)
        // vs a fresh start from the main menu. Used to preserve save state and only
        // reset RunSettings on fresh starts.
        public static bool LoadedFromMenu = false;

        /// <summary>
        /// The fixed staging file vanilla reads and writes. Named slots are copied to and from it.
        /// </summary>
        static string DefaultSavePath =>
            Path.Combine(Application.persistentDataPath, "save.sv");

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            InDepthSave.SetLogger(logger);
            var harmony = new Harmony("org.bepinex.plugins.qol.savesystem");
            // Applies only the patch attributes declared in this class.
            harmony.PatchAll(typeof(SaveSystemPatcher));
        }

        /// <summary>
        /// Adjust biomeDepth around the entire SaveGame call so every write path (manual save, autosave,
        /// collectable save) writes the "was"/source depth. This fixes <see cref="WorldGeneration.LoadWorld"/>
        /// landing on the wrong layer when resuming (source/destination off-by-one).
        ///
        /// Vanilla SaveGame serializes biomeDepth first, then updates ExtractedInfo with current depth.
        /// We decrement on entry and restore on exit so gate transitions (which load the destination
        /// depth live in memory before saving) still write the source depth in the save file.
        /// </summary>
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static void SaveGame_Prefix_AdjustDepth(out int? __state)
        {
            __state = null;
            // Cleared at the start of every SaveGame call, nested ones included. It becomes true
            // again only when the finalizer confirms the slot file exists.
            LastSaveRedirectSucceeded = false;
            // Every SaveGame call increments the counter, including calls nested inside another
            // SaveGame, and the finalizer always decrements it. Only the outermost call gets past
            // this line, so nested calls leave __state null and never touch biomeDepth or the
            // write-time baseline.
            if (saveGameNesting++ > 0)
                return;
            // The finalizer compares save.sv's write time against this baseline to tell whether
            // this save actually wrote the file. For a missing file, File.GetLastWriteTimeUtc
            // returns a fixed early timestamp, so a newly created file still counts as written.
            saveSvWriteBaselineUtc = File.GetLastWriteTimeUtc(DefaultSavePath);
            // The baseline is still captured for SaveAndExit saves, so their redirect is detected.
            // Only the depth decrement is skipped, leaving the destination depth in the file.
            if (BypassDepthFix)
                return;
            if (WorldGeneration.world != null)
            {
                __state = WorldGeneration.world.biomeDepth;
                // Example: the live depth is 4. The file gets 3, and the postfix and finalizer put
                // 4 back. A resumed LoadWorld then lands on layer 4.
                WorldGeneration.world.biomeDepth--;
            }
        }

        // Adjust biomeDepth around the entire SaveGame call so every write path (manual save, autosave,
        // collectable save) writes the correct depth. This fixes LoadWorld landing on the wrong layer
        // when resuming a save.
        //
        // Background: vanilla SaveGame writes biomeDepth BEFORE it updates ExtractedInfo with the
        // current in-memory depth. That ordering produces an off-by-one on the saved value in several
        // paths:
        //
        // - Gate transition (Gate.OnTriggerExit2D): TravelThroughGate increments biomeDepth before
        //   LoadWorld, so when SaveGame runs the in-memory value is already the destination. Vanilla
        //   then writes biomeDepth = destination, but resumes LoadWorld without seed so it regenerates
        //   at "destination - 1" → off by one the wrong way (saves you up one layer /"forward" location).
        // - Multiplayer warp-back, SaveAndExit, autosave: vanilla writes biomeDepth = current, but
        //   resumes in singleplayer LoadWorld(true,…) which produces "current - 1" → off by one the
        //   wrong way (saves you back a layer /"back" location).
        //
        // Decrement on entry and restore on exit fixes all paths: the file always contains the source
        // depth, so LoadWorld's "current" matches the intended destination. ExtractedInfo[destination]
        // is also set correctly by SaveGame from the transient (restored) value, so the world map shows
        // the correct layer.
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyBefore("net.cucorelib")]
        static void SaveGame_Postfix_RestoreDepthForCapture(int? __state)
        {
            // The depth is restored before the file is edited, so the running run never sees the
            // decremented value. The finalizer restores again with the same state, and repeating
            // it has no further effect.
            RestoreSavedDepth(__state);
            // This runs while save.sv holds the file vanilla just wrote. Priority.Last and
            // HarmonyBefore keep it after the other postfixes here but ahead of Cucorelib's.
            PersistCargoState();
        }

        // Last line of defense. If anything between the Prefix and Postfix blows up, the
        // transient depth adjustment would otherwise leak into the running run.
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.SaveGame))]
        [HarmonyFinalizer]
        static Exception SaveGame_Finalizer_RestoreState(Exception __exception, int? __state)
        {
            // The counter is decremented before anything that can throw. Otherwise an exception
            // from a file operation would leave the counter raised, and every later save would be
            // treated as nested.
            saveGameNesting--;

            try
            {
                RestoreSavedDepth(__state);

                if (__exception == null)
                {
                    // The && short-circuits, so HandleFileMove runs only when save.sv is newer
                    // than the baseline. If the timestamp did not change, including when the file
                    // system's time resolution hides the write, the redirect is skipped and
                    // reported as failed.
                    LastSaveRedirectSucceeded =
                        File.GetLastWriteTimeUtc(DefaultSavePath) > saveSvWriteBaselineUtc && HandleFileMove();
                }
            }
            catch (Exception ex)
            {
                LastSaveRedirectSucceeded = false;
                Logger?.LogError($"Failed to restore state after SaveGame: {ex}");
            }

            // Returning the caught exception rethrows it. Returning null here would swallow a
            // failed save.
            return __exception;
        }

        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
        [HarmonyFinalizer]
        static Exception TryLoadGame_Finalizer(Exception __exception)
        {
            // Runs whether or not the load threw, so a staged vanilla save is always put back.
            RestorePendingVanillaSave();
            InDepthSave.RememberPlayerItems();
            // Never swallow a failed load.
            return __exception;
        }

        internal static void RestorePendingVanillaSave()
        {
            string source = PendingVanillaSaveRestorePath;
            if (source == null) return;
            // The path is cleared before copying, so the restore is tried once per pending
            // request. The recovery copy is deleted only if the copy succeeded, so it survives a
            // failed restore.
            PendingVanillaSaveRestorePath = null;

            string target = Path.Combine(Application.persistentDataPath, "save.sv");
            if (SaveFileStore.TryCopyAtomic(source, target, Logger,
                                            "restore vanilla save after layer transition"))
            {
                SaveFileStore.TryDelete(source, Logger,
                                        "remove vanilla save recovery copy");
            }
        }

        private static void RestoreSavedDepth(int? state)
        {
            // A null state means nothing was decremented, because the call was nested, the fix was
            // bypassed, or there was no world.
            if (!state.HasValue || WorldGeneration.world == null) return;
            WorldGeneration.world.biomeDepth = state.Value;
        }

        /// <summary>
        /// Stores saved-game metadata that vanilla SaveGame intentionally does not serialize.
        /// This runs before Cucorelib's own SaveGame postfix, which may redirect or
        /// remove the completed file.
        /// </summary>
        private static void PersistCargoState()
        {
            bool needsCargo = PlayerCamera.main != null
                && PlayerCamera.main.body != null
                && PlayerCamera.main.body.hasCargo;
            // The postfix runs before the finalizer decrements, so a value of 1 means the
            // outermost call. Cargo and drill-pod data are written on nested saves as well.
            bool needsInDepth = saveGameNesting == 1 && InDepthSave.ShouldCapture();
            bool needsDrillPod = BypassDepthFix && WorldGeneration.world != null
                && WorldGeneration.world.doPod;
            bool needsCustomSwatches = saveGameNesting == 1 && CustomSwatches.HasInventoryTags();

            // When none of these conditions hold, save.sv is left byte-for-byte as vanilla wrote
            // it. Once past this check, WorldSettingsRegistry.WriteToSave always runs.
            if (!needsCargo && !WorldSettingsRegistry.HasPersistedValues && !needsInDepth
                && !needsDrillPod && !needsCustomSwatches)
                return;

            string savePath = DefaultSavePath;
            if (!File.Exists(savePath))
                return;

            try
            {
                // Read-modify-write of the compressed JSON. Any parse, unzip or write failure is
                // caught below, and the save stays as vanilla wrote it.
                var root = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(savePath)));

                if (needsCargo)
                {
                    // The cargo flag is forced into the file only when the save has a body object.
                    if (root["body"] is JObject bodyObject)
                        bodyObject["hasCargo"] = true;
                }

                WorldSettingsRegistry.WriteToSave(root);
                if (needsInDepth)
                    InDepthSave.WriteToSave(root);
                if (needsDrillPod)
                    root[DrillPodSaveKey] = true;
                if (needsCustomSwatches)
                    CustomSwatches.WriteToSave(root);

                File.WriteAllBytes(
                    savePath,
                    SaveSystem.Zip(JsonConvert.SerializeObject(root, Formatting.None)));
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to persist cargo/world settings into save: " + ex.Message);
            }
        }

        private static bool HandleFileMove()
        {
            var persistentPath = Application.persistentDataPath;
            var sourcePath = Path.Combine(persistentPath, "save.sv");
            if (!SaveFileStore.TryGetSavePath(persistentPath, SaveManager.CurrentSaveFile, out string finalPath))
            {
                Logger?.LogError($"Refusing to redirect save to invalid file name '{SaveManager.CurrentSaveFile}'.");
                return false;
            }

            // Only write to the real save file if the source file exists
            if (!string.Equals(finalPath, sourcePath, StringComparison.OrdinalIgnoreCase) && File.Exists(sourcePath))
            {
                if (!SaveFileStore.TryCopyAtomic(
                        sourcePath,
                        finalPath,
                        Logger,
                        "write redirected save '" + Path.GetFileName(finalPath) + "'"))
                {
                    return false;
                }

                // The staging file is deleted only after the copy succeeded. A failed copy returns
                // earlier, so save.sv is kept as the only copy.
                if (IsAutosaveOperation)
                {
                    // Clean up the stray Autosave/AutoSave/The Autosave file
                    SaveFileStore.TryDelete(sourcePath, Logger, "remove autosave staging file");
                }
            }

            // Success means the slot file exists now. That holds even when no copy was needed.
            return File.Exists(finalPath);
        }

        // Prevent crashes when loading the game
        // .First priority ensures we run before cucorelib's prefix which dereferences
        // MainMenu.main.currentlyLoadingSave to fetch slot-cutscene data.
        [HarmonyPatch(typeof(SaveSystem), nameof(SaveSystem.TryLoadGame))]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("net.cucorelib")]
        static void TryLoadGame_Prefix()
        {
            if (!SaveSystem.loadedRun)
                return;

            var persistentPath   = Application.persistentDataPath;
            var finalFilename    = Path.Combine(persistentPath, "save.sv");
            if (!SaveFileStore.TryGetSavePath(persistentPath, SaveManager.CurrentSaveFile, out string targetFilePath))
            {
                Logger?.LogError($"Refusing to load invalid save file name '{SaveManager.CurrentSaveFile}'.");
                // Clearing loadedRun makes the WorldGeneration.Start postfix treat this run as a
                // fresh start.
                SaveSystem.loadedRun = false;
                return;
            }

            // The chosen slot is copied over save.sv before vanilla reads it. A slot that already
            // is save.sv needs no staging.
            if (!string.Equals(targetFilePath, finalFilename, StringComparison.OrdinalIgnoreCase)
                && !SaveFileStore.TryCopyAtomic(
                    targetFilePath,
                    finalFilename,
                    Logger,
                    "stage save '" + Path.GetFileName(targetFilePath) + "' for loading"))
            {
                // A failed staging copy is handled like an invalid name. The run is not marked as
                // loaded, so a stale save.sv is not resumed as this slot.
                SaveSystem.loadedRun = false;
                return;
            }

            // Pre-restore the per-run RunSettings from the save BEFORE StartWorldGeneration
            // and LoadWorld regenerate the world. This fixes ruleset values (hazard freeze,
            // hunger, in-depth time, doPod, etc.) reverting to the menu's defaults on resumed
            // saves — vanilla SaveSystem.TryLoadGame fully restores those, but in this mod
            // vanilla is overridden and the existing ApplyPendingLoadStateAfterWorldGeneration
            // pass runs after the world is already spun up, which is too late for behaviors
            // like the in-depth pod gate that latch onto runSettings during LoadWorld.
            TryRestoreRunSettingsFromSave(finalFilename);
            TryRestoreWorldSettingsFromSave(finalFilename);

            // Mark that a save is loading so multiplayer patches can preserve player positions
            MultiplayerSaveLoadPatcher.IsLoadingSave = true;
        }

        /// <summary>
        /// Restores exact player-visible mutations whose effect is established by LoadWorld
        /// rather than by world content serialization. Missing fields indicate an old or
        /// vanilla save and intentionally leave the registries at their current defaults.
        /// </summary>
        private static void TryRestoreWorldSettingsFromSave(string savePath)
        {
            try
            {
                var saveData = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(savePath)));
                CustomSwatches.ReadFromSave(saveData);
                WorldSettingsRegistry.ReadFromSave(saveData);
                InDepthSave.ReadFromSave(saveData);
                // Only an explicit true changes doPod. An absent key or false leaves the current
                // value.
                if (saveData[DrillPodSaveKey]?.Value<bool>() == true
                    && WorldGeneration.world != null)
                {
                    WorldGeneration.world.doPod = true;
                }
            }
            catch (Exception ex)
            {
                // A failure partway through would leave some registries restored and others not.
                // Resetting keeps them consistent, though anything CustomSwatches already read is
                // not undone.
                WorldSettingsRegistry.ResetToDefaults();
                InDepthSave.ClearPending();
                Logger?.LogWarning("Failed to restore QoL world settings from save: " + ex.Message);
            }
        }

        /// <summary>
        /// Pre-restores WorldGeneration.runSettings from a save file at the given path.
        /// Must be called BEFORE StartWorldGeneration so the world is built against the
        /// saved ruleset rather than the menu's defaults. Vanilla TryLoadGame does the
        /// same thing after reading the file data, but in this mod vanilla calls are
        /// overridden and our deferred ApplyPendingLoadStateAfterWorldGeneration runs
        /// after world generation has finished — too late for systems that read
        /// runSettings during LoadWorld (in-depth pod gate, hazard freeze, etc.).
        /// </summary>
        internal static bool TryRestoreRunSettingsFromSave(string savePath)
        {
            if (string.IsNullOrEmpty(savePath) || !File.Exists(savePath))
                return false;
            try
            {
                var saveData = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(savePath)));
                var token = saveData["runSettings"];
                // A save without runSettings leaves WorldGeneration.runSettings as it was.
                if (token == null) return false;

                // Saves whose entries convert as string pairs take the vanilla conversion path.
                // Empty or unconvertible lists fall through to the per-type parse below.
                var tupleList = token.ToObject<List<(string, string)>>();
                if (tupleList != null && tupleList.Count > 0)
                {
                    WorldGeneration.runSettings = SaveSystem.TupleListToDic(tupleList);
                    return true;
                }

                if (token is not JArray runSettingsArray) return false;
                // The copy starts from the "normal" preset, so keys missing from the save keep
                // preset values. An empty runSettings array restores the preset unchanged and
                // still returns true.
                var restored = new Dictionary<string, object>(RunSettings.GetPreset("normal").presetValues);
                for (int i = 0; i < runSettingsArray.Count; i++)
                {
                    if (runSettingsArray[i] is not JObject pair) continue;
                    // Accepts both Item1/Item2 (serialized tuples) and Key/Value entry shapes.
                    string key = pair["Item1"]?.ToString() ?? pair["Key"]?.ToString();
                    var valueToken = pair["Item2"] ?? pair["Value"];
                    if (string.IsNullOrEmpty(key) || valueToken == null) continue;

                    var setting = RunSettings.GetSetting(key);
                    // Keys with no known setting type are dropped. A value that cannot convert
                    // throws, and then the whole pre-restore fails and returns false.
                    if (setting is RunSettingFloat) restored[key] = valueToken.Value<float>();
                    else if (setting is RunSettingBool) restored[key] = valueToken.Value<bool>();
                    else if (setting is RunSettingDropdown) restored[key] = valueToken.Value<int>();
                }
                WorldGeneration.runSettings = restored;
                return true;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to pre-restore saved run settings: " + ex.Message);
                return false;
            }
        }

        [HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.RegisterAllCommands))]
        [HarmonyPostfix]
        static void RegisterCommands_Postfix()
        {
            // Seeded runs show the typed seed text next to the numeric seed. Other runs show only
            // the number in grey.
            ConsoleScript.Commands.Add(new Command(
                "seed",
                "Displays the current world seed.",
                (args) =>
                {
                    if (SeedManager.IsSeeded && !string.IsNullOrEmpty(SeedManager.InputString))
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance,
                            $"<color=green>Seed: {SeedManager.InputString} ({SeedManager.CurrentSeed})</color>");
                    }
                    else
                    {
                        ConsoleHelper.LogToConsole(ConsoleScript.instance,
                            $"<color=grey>{SeedManager.CurrentSeed}</color>");
                    }
                }
            ));
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.FinishWorldGeneration))]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        static void FinishWorldGeneration_Postfix(ref System.Collections.IEnumerator __result)
        {
            // LayerTransitionPatcher's prefix swaps vanilla FinishWorldGeneration with a
            // no-op for in-depth layer transitions (to stop it from asserting UI states
            // the mod removed). That path returns null, so there's no coroutine to wrap.
            // Apply the post-gen teleport inline in that case — otherwise the player stays
            // at the prior layer's spawn point.
            if (__result == null)
            {
                ApplyPendingLoadStateAfterWorldGeneration();
                return;
            }

            // The pending state is applied only after the wrapped coroutine's last step. If the
            // coroutine is stopped early or throws, nothing is applied.
            __result = RunAfterCoroutineCompletes(__result, ApplyPendingLoadStateAfterWorldGeneration);
        }

        private static System.Collections.IEnumerator RunAfterCoroutineCompletes(
            System.Collections.IEnumerator inner,
            System.Action onCompleted)
        {
            while (inner.MoveNext())
                yield return inner.Current;
            onCompleted?.Invoke();
        }

        private static void ApplyPendingLoadStateAfterWorldGeneration()
        {
            // A new world starts with no death handled yet.
            deletedAutosaveForCurrentDeath = false;

            // Read before clearing, because ClearMultiplayerSlotLoad resets the value checked
            // below.
            bool hadMultiplayerSlotLoad = MultiplayerSaveLoadPatcher.IsLoadingMultiplayerSlot;
            MultiplayerSaveLoadPatcher.ClearMultiplayerSlotLoad();

            // Clear the loading flag now that world generation is complete
            MultiplayerSaveLoadPatcher.IsLoadingSave = false;

            // Teleport all connected clients to the host after a multiplayer slot load so they
            // leave their stale local state and sit in the host's exit pod.
            if (hadMultiplayerSlotLoad && MultiplayerCompat.IsNetworkRunning && MultiplayerCompat.IsServer)
            {
                // LoadWorld teleports the host immediately after generation, but clients still have
                // stale local body positions until they receive the SafetyNet and play out the
                // transition animation. Re-nudge them shortly after load so the pod destination
                // persists through that handoff.
                MultiplayerCompat.TeleportClientsToHostAfterDelay(1f);
            }

            if (WorldGeneration.world != null && WorldGeneration.world.biomeDepth == 10)
            {
                WorldGeneration.world.totalTraveled = 0;
            }

            InDepthSave.OnWorldGenerationFinished();

            // Apply position if we have a pending save
            if (PendingLoadPosition.HasValue)
            {
                Vector3 pos = PendingLoadPosition.Value;

                if (PlayerCamera.main && PlayerCamera.main.body)
                {
                    PlayerCamera.main.body.transform.position = pos;
                    // The camera moves with the body so it does not pan over from the old spawn.
                    // Its z is fixed at -10 rather than taken from the body.
                    PlayerCamera.main.transform.position = new Vector3(pos.x, pos.y, -10f);
                    if (PlayerCamera.main.body.rb)
                    {
                        // Zeroing the velocity stops momentum from before the teleport carrying
                        // the body away from the restored spot.
                        PlayerCamera.main.body.rb.velocity = Vector2.zero;
                    }
                }

                PendingLoadPosition = null;
            }

            // Apply radiation line state/position (must be after world gen since line utils are reset)
            if (PendingRadLineY.HasValue && RadiationLine.line != null)
            {
                // Restore Y position
                var trans = RadiationLine.line.transform;
                Vector3 linePosition = trans.position;
                linePosition.y = PendingRadLineY.Value;
                trans.position = linePosition;

                // Restore activation state if available
                if (PendingRadLineActive.HasValue)
                {
                    if (PendingRadLineActive.Value)
                        RadiationLine.line.Activate();
                    else
                        RadiationLine.line.Deactivate();
                }

                // The pending values are cleared only when a radiation line exists. Without one,
                // they carry over to the next generation. An active state without a Y value is
                // never applied.
                PendingRadLineY = null;
                PendingRadLineActive = null;
            }

            // Apply timer values if we have pending load timers
            if (PendingIGTSeconds.HasValue || PendingRTASeconds.HasValue)
            {
                // If only one timer was saved, the other is set to zero rather than kept.
                float igt = PendingIGTSeconds ?? 0f;
                float rta = PendingRTASeconds ?? 0f;
                TimerMenuPatcher.SetTimers(igt, rta);
                PendingIGTSeconds = null;
                PendingRTASeconds = null;
            }

            // Reapply auto-activation in case the menu was disabled mid-session (or the enabled
            // flag was just restored from the save).
            RadlinePatcher.ApplyCurrentState();

            if (PendingRadLineRemainingSeconds.HasValue && WorldGeneration.world != null)
            {
                float maxTime = WorldGeneration.world.maxTimePerLayer;
                // The save stores time remaining, but the world tracks time spent. Example:
                // maxTime 600 and remaining 450 give layerTimeSpent 150. A remaining of 900 clamps
                // to 600, giving 0 spent.
                float remaining = Mathf.Clamp(PendingRadLineRemainingSeconds.Value, 0f, maxTime);
                WorldGeneration.world.layerTimeSpent = maxTime - remaining;
                PendingRadLineRemainingSeconds = null;
            }

            // Ensure cargo is shown after loading a save
            if (PlayerCamera.main != null && PlayerCamera.main.body != null)
            {
                Body body = PlayerCamera.main.body;
                if (body.hasCargo && body.cargo != null)
                {
                    body.cargo.SetActive(true);
                }
            }

        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Start))]
        [HarmonyPostfix]
        static void WorldGeneration_Start_Postfix()
        {
            deletedAutosaveForCurrentDeath = false;

            // On fresh start (not loading a save), reset LoadedFromMenu so future saves
            // reset RunSettings accordingly - pressing New Game then Load Game later should
            // behave like a normal save/load cycle.
            if (!SaveSystem.loadedRun)
            {
                // Only fresh starts clear pending load state. A resumed run keeps what
                // TryLoadGame_Prefix staged.
                LoadedFromMenu = false;
                InDepthSave.ClearPending();
                MultiplayerSaveLoadPatcher.ClearMultiplayerSlotLoad();
                MultiplayerSaveLoadPatcher.IsLoadingSave = false;
                // Re-enable achievements for the fresh start
                SteamManager.disableAchievements = false;
            }
        }

        [HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.RegisterAllCommands))]
        [HarmonyPostfix]
        static void RegisterAllCommands_SaveAndQuitPatch()
        {
            try
            {
                var cmds = ConsoleScript.Commands;
                // The command is replaced in place, so its position in the list is kept. If
                // vanilla has no saveandquit command, nothing is added.
                int idx = cmds.FindIndex(c => c != null && c.name == "saveandquit");
                if (idx >= 0)
                {
                    // Create a new command with the same name and updated behavior
                    cmds[idx] = new Command(
                        "saveandquit",
                        "!! NOT RECOMMENDED !!. Instantly saves the game and exits to the main menu as per vanilla. Loading the save will put you at the beginning of the current layer.",
                        (args) =>
                        {
                            ConsoleHelper.CheckForWorld(ConsoleScript.instance);
                            // Persist the current run before any menu lifecycle patches detach it.
                            SaveSystem.SaveGame();
                            // The autosave is made from the save just written, before the state
                            // reset below clears the slot name.
                            SaveManager.PerformAutosaveOnExit();
                            // ToMainMenu_Prefix resets the same state again. Running the reset
                            // twice changes nothing.
                            ResetRunLoadStateForMainMenu();
                            PlayerCamera.main.ToMainMenu();
                            ConsoleHelper.LogToConsole(ConsoleScript.instance, "Saved the game and quit to menu.");
                        }
                    );
                }
            }
            catch (Exception e)
            {
                Logger?.LogError($"Failed to patch saveandquit command: {e}");
            }
        }

        // When player presses "Save and Exit", perform the save/autosave naming logic
        // and keep the drill pod state for the save.
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit))]
        [HarmonyPrefix]
        static void SaveAndExit_Prefix(WorldGeneration __instance)
        {
            // Keep the transition's source save chain intact until SaveAndExit's final
            // SaveGame has an opportunity to create its own autosave directly.
            SaveManager.PerformAutosaveOnExit();

            // Store the current pod state so the SaveGame postfix can persist hasCargo=true
            // even though vanilla SaveAndExit calls CreatePod() before SaveGame(), which
            // consumes the cargo.  Without this, warping to layer 0 via this flow drops
            // the player's inventory.
            LayerTransitionPatcher.PrepareDrillPodSave(__instance);
            // Set after PrepareDrillPodSave. It makes SaveGame keep the destination depth and
            // write the drill-pod key. The finalizer clears it even if SaveAndExit throws.
            BypassDepthFix = true;
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.SaveAndExit))]
        [HarmonyFinalizer]
        static void SaveAndExit_Finalizer()
        {
            // A void finalizer leaves any exception from SaveAndExit unchanged.
            BypassDepthFix = false;
        }

        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.ToMainMenu))]
        [HarmonyPrefix]
        static void ToMainMenu_Prefix()
        {
            // Manual exits and post-death UI transitions must fully detach the next
            // New Game from the prior run.
            ResetRunLoadStateForMainMenu();
        }

        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.HandleDeathScreen))]
        [HarmonyPostfix]
        static void HandleDeathScreen_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || __instance.body == null)
                return;

            // Reset the per-death flag as soon as the player is alive again (e.g. after
            // Respawn() warps them back). This way every fresh death re-enables deletion
            // regardless of how it interacts with the 10s auto-respawn timer.
            if (__instance.body.alive)
            {
                deletedAutosaveForCurrentDeath = false;
                return;
            }
            if (!SaveManager.IsDeleteAutosaveOnDeathEnabled())
                return;
            // didDeathScreen stays true for the whole death screen, so the flag limits the
            // deletion to once per death.
            if (!__instance.didDeathScreen || deletedAutosaveForCurrentDeath)
                return;

            SaveManager.DeleteAutosave();
            deletedAutosaveForCurrentDeath = true;
        }

        private static void ResetRunLoadStateForMainMenu()
        {
            SaveSystem.loadedRun = false;
            LoadedFromMenu = false;
            // With the slot set back to save.sv, the next save is not redirected into the previous
            // run's slot.
            SaveManager.CurrentSaveFile = "save.sv";
            SeedManager.SetSeed("");
            IsAutosaveOperation = false;
            LastSaveRedirectSucceeded = true;
            BypassDepthFix = false;
            LayerTransitionPatcher.PendingDrillPod = null;
            deletedAutosaveForCurrentDeath = false;
            PendingLoadPosition = null;
            PendingRadLineY = null;
            PendingRadLineActive = null;
            PendingRadLineRemainingSeconds = null;
            PendingIGTSeconds = null;
            PendingRTASeconds = null;
            InDepthSave.ClearPending();
            MultiplayerSaveLoadPatcher.ClearMultiplayerSlotLoad();
        }
    }
}
