using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using BepInEx.Logging;
using Newtonsoft.Json;

namespace QoL_Unknown
{
    // --- MAIN PATCHER CLASS ---
    internal class SaveSaveMenuPatcher
    {
        private static ManualLogSource Logger;
        private static GameObject pauseMenuRef;
        private static GameObject savePanelObj;

        // The embedded visuals
        internal static readonly Dictionary<int, Sprite> layerBackgrounds = new Dictionary<int, Sprite>();
        internal static readonly Dictionary<int, Sprite> layerIcons = new Dictionary<int, Sprite>();

        private static SaveSlotListView slotList;

        // Utilities
        private static PauseHandler pauseHandlerRef;
        private static bool initialized;
        private static bool wasPausedByMenu = false;
        private static float previousTimeScale = 1f;

        // Panel layout. The panel is anchored to the pause-menu's vertical centre and placed just
        // outside its central square so the two panels reslot/scale around that axis together.
        private const float PANEL_WIDTH = 560f;
        private const float PANEL_HEIGHT = 360f;
        private const float PANEL_PAUSE_MENU_GAP = 24f;

        // Folder path
        private static string SaveFolder => Application.persistentDataPath;

        public static void Initialize(ManualLogSource logger)
        {
            // A disabled module returns before initialized is set, so a later call checks again.
            if (initialized) return;
            if (!QoLModuleManager.IsEnabled("qol_save_menu")) return;
            Logger = logger;
            SaveSlotRegistry.Logger = logger;
            LoadLayerImages();

            new Harmony("org.bepinex.plugins.qol.savesavemenu").PatchAll(typeof(SaveSaveMenuPatcher));
            initialized = true;

            // The panel and its references die with the scene and are rebuilt by the next
            // PlayerCamera.Start. Time is forced back to 1 so a scene unloaded while the menu held
            // it at 0 does not start the next one frozen. This handler is registered once, since
            // initialized blocks repeat calls.
            SceneManager.sceneUnloaded += scene =>
            {
                pauseMenuRef = null;
                savePanelObj = null;
                slotList = null;
                pauseHandlerRef = null;
                wasPausedByMenu = false;
                Time.timeScale = 1f;
            };
        }

        private const int LAYER_BACKGROUND_COUNT = 12;

        private static void LoadLayerImages()
        {
            for (int i = 0; i < LAYER_BACKGROUND_COUNT; i++)
            {
                Sprite spr = Images.Helper.LoadEmbeddedSprite($"layer{i}");
                // Missing sprites are skipped, so keys can have gaps. An existing entry is kept.
                if (spr != null && !layerBackgrounds.ContainsKey(i)) layerBackgrounds[i] = spr;
            }
        }

        // --- GAME HOOKS ---

        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        static void Start_Postfix(PlayerCamera __instance)
        {
            // Try to find the menu
            Transform menuTransform = __instance.transform.Find("Canvas/PauseMenu");
            if (menuTransform == null) menuTransform = GameObject.Find("Main Camera/Canvas/PauseMenu")?.transform;
            if (menuTransform == null)
            {
                // Fallback search
                Transform canvas = __instance.transform.Find("Canvas");
                if (canvas == null) canvas = GameObject.Find("Canvas")?.transform;
                menuTransform = canvas?.Find("PauseMenu");
            }

            if (menuTransform != null)
            {
                pauseMenuRef = menuTransform.gameObject;
                pauseHandlerRef = pauseMenuRef.GetComponent<PauseHandler>() ?? PauseHandler.main;
                BuildSaveUI();
            }
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        static void Update_Postfix(PlayerCamera __instance)
        {
            // Nothing happens until Start_Postfix has found a pause menu.
            if (pauseMenuRef == null) return;

            PauseHandler pauseHandler = pauseHandlerRef != null
                ? pauseHandlerRef
                : PauseHandler.main;

            // Any pauseProgress above 0 counts as paused, including the opening animation. Without
            // a handler, the menu's active state decides.
            bool isPaused = pauseHandler != null
                ? pauseHandler.pauseProgress > 0f
                : pauseMenuRef.activeInHierarchy;

            // 1. Visibility Logic
            if (savePanelObj != null && savePanelObj.activeSelf != isPaused)
            {
                savePanelObj.SetActive(isPaused);
                if (isPaused)
                {
                    try
                    {
                        RefreshSlots();
                    }
                    catch (Exception e)
                    {
                        Logger.LogError("Error refreshing slots: " + e);
                    }
                }
            }

            // 2. Positioning Logic
            if (savePanelObj != null && isPaused)
            {
                UpdateSavePanelTransform(pauseHandler);
            }

            // 3. Pause logic
            if (isPaused)
            {
                // The time scale is captured once per pause; without the flag, later frames would
                // overwrite the stored scale with 0. Time is frozen only while MultiplayerCompat
                // reports inactive.
                if (!wasPausedByMenu && !MultiplayerCompat.IsActive)
                {
                    previousTimeScale = Time.timeScale;
                    Time.timeScale = 0f;
                    wasPausedByMenu = true;
                }
            }
            else
            {
                // Only a time scale this menu changed is restored. A pause reached some other way
                // leaves timeScale alone.
                if (wasPausedByMenu)
                {
                    Time.timeScale = previousTimeScale;
                    wasPausedByMenu = false;
                }
            }
        }

        // --- UI AND BUTTONS ---

        private static void BuildSaveUI()
        {
            // The panel is built once per scene; sceneUnloaded clears the reference.
            if (savePanelObj != null) return;

            try
            {
                savePanelObj = new GameObject("SaveManagerPanel", typeof(RectTransform), typeof(Image));
                // The panel is a sibling of the pause menu, and being last sibling draws it on
                // top.
                savePanelObj.transform.SetParent(pauseMenuRef.transform.parent, false);

                RectTransform panelRT = savePanelObj.GetComponent<RectTransform>();
                panelRT.anchorMin = new Vector2(0.5f, 0.5f);
                panelRT.anchorMax = new Vector2(0.5f, 0.5f);
                // The left-middle pivot makes the panel grow rightward from its position while
                // staying vertically centred on the menu.
                panelRT.pivot = new Vector2(0.0f, 0.5f);
                panelRT.sizeDelta = new Vector2(PANEL_WIDTH, PANEL_HEIGHT);
                UpdateSavePanelTransform(pauseHandlerRef != null ? pauseHandlerRef : PauseHandler.main);
                savePanelObj.transform.SetAsLastSibling();

                Image bg = savePanelObj.GetComponent<Image>();
                bg.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
                // Sliced is used only when the sprite was found; otherwise the image is drawn
                // Simple.
                bg.type = bg.sprite != null ? Image.Type.Sliced : Image.Type.Simple;
                bg.color = new Color(0f, 0f, 0f, 0.92f);

                var vLayout = savePanelObj.AddComponent<VerticalLayoutGroup>();
                vLayout.padding = new RectOffset(14, 14, 14, 14);
                vLayout.spacing = 8f;
                vLayout.childControlHeight = true;
                vLayout.childControlWidth = true;
                vLayout.childForceExpandHeight = false;
                vLayout.childForceExpandWidth = true;

                TMP_FontAsset saveMenuFont = GetSaveMenuFont();
                Sprite glowBarSprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");

                GameObject headerObj = new GameObject("Header", typeof(RectTransform), typeof(TextMeshProUGUI));
                headerObj.transform.SetParent(savePanelObj.transform, false);
                TextMeshProUGUI headerTxt = headerObj.GetComponent<TextMeshProUGUI>();
                headerTxt.text = "SAVE SLOTS";
                if (saveMenuFont) headerTxt.font = saveMenuFont;
                headerTxt.fontSize = PANEL_PAUSE_MENU_GAP;
                headerTxt.alignment = TextAlignmentOptions.Center;
                headerTxt.color = Color.yellow;
                var headerLayout = headerObj.AddComponent<LayoutElement>();
                headerLayout.minHeight = 38f;
                headerLayout.preferredHeight = 38f;

                slotList = new SaveSlotListView(savePanelObj.transform, saveMenuFont, glowBarSprite,
                    slot => DoSave(SaveSlotRegistry.FileName(slot), slot),
                    slot => DoLoad(SaveSlotRegistry.FileName(slot), slot),
                    slot => DoDelete(SaveSlotRegistry.FileName(slot), slot));
                slotList.AddAutosaveRow("autosave.sv",
                    slot => DoSave("autosave.sv", slot),
                    slot => DoLoad("autosave.sv", slot),
                    slot => DoDelete("autosave.sv", slot));

                savePanelObj.SetActive(pauseMenuRef.activeInHierarchy);
            }
            catch (Exception e)
            {
                Logger.LogError("Error building Save UI: " + e);
            }
        }

        private static void UpdateSavePanelTransform(PauseHandler pauseHandler)
        {
            RectTransform panelRT = savePanelObj != null ? savePanelObj.GetComponent<RectTransform>() : null;
            RectTransform parentRT = savePanelObj != null ? savePanelObj.transform.parent as RectTransform : null;
            if (panelRT == null || parentRT == null) return;

            RectTransform center = pauseHandler != null ? pauseHandler.center : null;

            Vector2 menuPosition;
            float menuRadius;

            if (center != null)
            {
                // The centre is converted into the panel parent's space so both share one
                // coordinate system.
                Vector3 centerInParent = parentRT.InverseTransformPoint(center.position);
                menuPosition = new Vector2(centerInParent.x, centerInParent.y);
                menuRadius = Mathf.Max(center.rect.width, center.rect.height) * 0.5f;
            }
            else
            {
                RectTransform fallback = pauseMenuRef != null ? pauseMenuRef.GetComponent<RectTransform>() : null;
                menuPosition = fallback != null ? fallback.anchoredPosition : Vector2.zero;
                // Without a pause handler centre or a menu RectTransform, a radius of 300 around
                // the origin is assumed.
                menuRadius = fallback != null ? Mathf.Max(fallback.rect.width, fallback.rect.height) * 0.5f : 300f;
            }

            // With a left-edge pivot, this x is the panel's left side. A 400×300 centre at (0, 0)
            // gives radius 200 and x = 0 + 200 + 24 = 224.
            panelRT.anchoredPosition = new Vector2(
                menuPosition.x + menuRadius + PANEL_PAUSE_MENU_GAP,
                menuPosition.y);

            // Scale follows pause progress clamped to 0..1, and is full size when no handler
            // exists.
            float openProgress = pauseHandler != null ? Mathf.Clamp01(pauseHandler.pauseProgress) : 1f;
            panelRT.localScale = Vector3.one * Utils.OutCubic(openProgress);
        }

        private static TMP_FontAsset GetSaveMenuFont()
        {
            // Inactive children are included. The first font that is not LiberationSans is used,
            // then fonts looked up by name.
            TextMeshProUGUI[] texts = pauseMenuRef.GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (TextMeshProUGUI text in texts)
            {
                TMP_FontAsset font = text != null ? text.font : null;
                if (font != null && font.name.IndexOf("LiberationSans", StringComparison.OrdinalIgnoreCase) < 0)
                    return font;
            }

            return ResourceLookupCache.FindFontContains("Retro GamingPix")
                ?? ResourceLookupCache.FindFontContains("Retro Gaming")
                ?? FontPatcher.GetRetroPixelExtendedFont();
        }

        /// <summary>
        /// An unexpected exception is kept from escaping the button handler. The list is refreshed
        /// so the rows match what reached disk.
        /// </summary>
        private static void DoSave(string filename, int index)
        {
            try
            {
                DoSaveCore(filename, index);
            }
            catch (Exception e)
            {
                Logger?.LogError($"Unexpected error while saving slot {index}: {e}");
                PlayerCamera.main?.DoAlert("Save failed unexpectedly. Your previous slot data was left intact where possible.", false);
                RefreshSlots();
            }
        }

        private static void DoSaveCore(string filename, int index)
        {
            // With no player, nothing is written; the refusal is only logged.
            if (!PlayerCamera.main || !PlayerCamera.main.body)
            {
                Logger?.LogWarning($"Cannot save slot {index}: player is not available.");
                return;
            }

            // Dead or ragdolled players are refused before any file is touched.
            if (!PlayerCamera.main.body.alive)
            {
                PlayerCamera.main.DoAlert("Cannot save while dead!", false);
                return;
            }
            if (!PlayerCamera.main.body.standing)
            {
                PlayerCamera.main.DoAlert("Cannot save while ragdolled!", false);
                return;
            }

            string sourcePath = Path.Combine(SaveFolder, "save.sv");
            string destPath = Path.Combine(SaveFolder, filename);
            string metaPath = Path.Combine(SaveFolder, filename + ".meta");
            SaveMetadata meta = MultiplayerSaveBundle.BuildBaseMetadata();
            // Extras from whatever this slot held before are removed before anything is written,
            // so files from an earlier save of another kind do not outlive it. If a later step
            // fails, they are already gone. The metadata is built first, from the current state.
            MultiplayerSaveBundle.DeleteSlotExtras(SaveFolder, filename);

            if (MultiplayerCompat.IsNetworkRunning && MultiplayerCompat.IsServer)
            {
                if (!MultiplayerSaveBundle.SaveHostBundle(SaveFolder, filename, meta, out string bundlePath) || !File.Exists(bundlePath))
                {
                    PlayerCamera.main.DoAlert("Multiplayer save failed!", false);
                    RefreshSlots();
                    return;
                }

                // The slot data is written before its metadata. A failure in either step alerts,
                // refreshes and stops.
                if (!SaveFileStore.TryCopyAtomic(bundlePath, destPath, Logger, $"save multiplayer slot {index}") ||
                    !SaveFileStore.TryWriteAllTextAtomic(
                        metaPath,
                        JsonConvert.SerializeObject(meta, Formatting.Indented),
                        Logger,
                        $"write metadata for slot {index}"))
                {
                    PlayerCamera.main.DoAlert("Multiplayer save failed while writing the slot!", false);
                    RefreshSlots();
                    return;
                }

                PlayerCamera.main.DoAlert($"Saved MP host bundle to Slot {index}", false);
                RefreshSlots();
                return;
            }

            if (MultiplayerCompat.IsNetworkRunning && MultiplayerCompat.IsClient)
            {
                if (!MultiplayerSaveBundle.SaveClientInventorySnapshot(SaveFolder, filename, meta, out string snapshotPath))
                {
                    PlayerCamera.main.DoAlert("Client snapshot save failed!", false);
                    RefreshSlots();
                    return;
                }

                using (MultiplayerCompat.BeginVanillaSaveSnapshot())
                    SaveSystem.SaveGame();

                // When SaveGame left no save.sv, the copy is skipped and the client save still
                // succeeds on the snapshot and metadata alone.
                if (File.Exists(sourcePath) &&
                    !SaveFileStore.TryCopyAtomic(sourcePath, destPath, Logger, $"save client snapshot slot {index}"))
                {
                    PlayerCamera.main.DoAlert("Client snapshot save failed while writing the slot!", false);
                    RefreshSlots();
                    return;
                }

                if (!SaveFileStore.TryWriteAllTextAtomic(
                        metaPath,
                        JsonConvert.SerializeObject(meta, Formatting.Indented),
                        Logger,
                        $"write metadata for slot {index}"))
                {
                    PlayerCamera.main.DoAlert("Client snapshot metadata could not be saved!", false);
                    RefreshSlots();
                    return;
                }

                PlayerCamera.main.DoAlert($"Saved MP client snapshot to Slot {index}", false);
                RefreshSlots();
                return;
            }

            using (MultiplayerCompat.BeginVanillaSaveSnapshot())
                SaveSystem.SaveGame();

            // A missing save.sv after SaveGame is reported as a failure, and the slot file is not
            // touched.
            if (File.Exists(sourcePath))
            {
                if (!SaveFileStore.TryCopyAtomic(sourcePath, destPath, Logger, $"save slot {index}"))
                {
                    PlayerCamera.main.DoAlert("Save failed while writing the slot!", false);
                    RefreshSlots();
                    return;
                }

                // Only this path sets the kind here. DoLoadCore treats an empty or "Singleplayer"
                // kind as importable into a host start.
                meta.SaveKind = "Singleplayer";
                meta.SavedDuringMultiplayer = false;

                string json = JsonConvert.SerializeObject(meta, Formatting.Indented);
                if (!SaveFileStore.TryWriteAllTextAtomic(metaPath, json, Logger, $"write metadata for slot {index}"))
                {
                    PlayerCamera.main.DoAlert("Save data was written, but its metadata could not be saved.", false);
                    RefreshSlots();
                    return;
                }

                PlayerCamera.main.DoAlert($"Saved to Slot {index}", false);
            }
            else
            {
                PlayerCamera.main.DoAlert("Save failed!", false);
            }
            RefreshSlots();
        }

        public static void DoLoad(string filename, int index)
        {
            try
            {
                DoLoadCore(filename, index);
            }
            catch (Exception e)
            {
                Logger?.LogError($"Unexpected error while loading slot {index}: {e}");
                PlayerCamera.main?.DoAlert("Load failed unexpectedly. The current save was left intact where possible.", false);
                // loadedRun is cleared so a load that failed partway is not taken as a loaded run.
                SaveSystem.loadedRun = false;
            }
        }

        private static void DoLoadCore(string filename, int index)
        {
            string slotPath = Path.Combine(SaveFolder, filename);
            string metaPath = Path.Combine(SaveFolder, filename + ".meta");
            string activeSavePath = Path.Combine(SaveFolder, "save.sv");

            if (!File.Exists(slotPath))
            {
                if (PlayerCamera.main != null) PlayerCamera.main.DoAlert("Slot is empty!", false);
                return;
            }

            if (SaveMenuPatcher.ShouldBlockQuickLoad(filename))
            {
                MultiplayerCompat.NotifyLoadBlocked();
                return;
            }

            SaveMetadata meta = null;
            // Unreadable metadata is logged and treated like a missing file, so the slot loads
            // down the no-metadata path.
            if (File.Exists(metaPath))
            {
                try { meta = JsonConvert.DeserializeObject<SaveMetadata>(File.ReadAllText(metaPath)); }
                catch (Exception e) { Logger.LogError("Meta Load Error: " + e); }
            }

            // A host bundle needs both the kind in the metadata and the bundle on disk. Either one
            // alone falls through to the later checks.
            bool hasHostBundle = meta != null && meta.SaveKind == "MultiplayerHostBundle" &&
                                 MultiplayerSaveBundle.HasBundle(SaveFolder, filename);
            bool hasClientSnapshot = meta != null && meta.SaveKind == "MultiplayerClientInventory";

            // A client never loads a scene from here. It can only request an item snapshot
            // restore, and every branch returns.
            if (MultiplayerCompat.IsNetworkRunning && MultiplayerCompat.IsClient)
            {
                if (hasClientSnapshot)
                {
                    // Either outcome shows its message when there is one. An empty message on
                    // either outcome ends with no alert.
                    if (MultiplayerSaveBundle.TryRequestClientInventoryRestore(SaveFolder, filename, out var requestMessage) &&
                        !string.IsNullOrWhiteSpace(requestMessage))
                    {
                        PlayerCamera.main?.DoAlert(requestMessage, false);
                        return;
                    }

                    if (!string.IsNullOrWhiteSpace(requestMessage))
                    {
                        PlayerCamera.main?.DoAlert(requestMessage, false);
                        return;
                    }
                }
                else
                {
                    PlayerCamera.main?.DoAlert("Clients can only restore MP item snapshots.", false);
                }

                return;
            }

            if (MultiplayerCompat.IsNetworkRunning && MultiplayerCompat.IsServer && hasHostBundle)
            {
                BeginHostMultiplayerLoad(filename, meta, restoreHostBundle: true);
                return;
            }

            // Metadata without a kind counts as singleplayer, the same as a save with no metadata
            // at all.
            bool isSingleplayerSnapshot = meta == null ||
                                          string.IsNullOrEmpty(meta.SaveKind) ||
                                          meta.SaveKind == "Singleplayer";
            if (MultiplayerCompat.CanImportSingleplayerSlotAsHostStart && isSingleplayerSnapshot)
            {
                BeginHostMultiplayerLoad(filename, meta, restoreHostBundle: false);
                return;
            }

            if (MultiplayerCompat.ShouldBlockQoLLoads && !hasHostBundle && !hasClientSnapshot)
            {
                MultiplayerCompat.NotifyLoadBlocked();
                return;
            }

            // Metadata is applied only after the blocking paths above. A refused MP-client load
            // must not already have replaced the seed/position the in-flight MP session runs with.
            if (meta != null)
                MultiplayerSaveBundle.ApplyMetadataForLoad(meta);
            else
            {
                // Old save (no metadata): clear any current seed/position.
                SeedManager.SetSeed("");
                SaveSystemPatcher.PendingLoadPosition = null;
            }

            // Only slots saved during multiplayer are marked here, while the host path always
            // marks.
            if (meta != null && meta.SavedDuringMultiplayer)
                MultiplayerSaveLoadPatcher.MarkMultiplayerSlotLoad();

            // Run settings are read from the slot file itself, before save.sv is replaced by it.
            SaveSystemPatcher.TryRestoreRunSettingsFromSave(slotPath);

            // Game loader reads "save.sv". Do not replace the last complete save with a partial slot file.
            if (!SaveFileStore.TryCopyAtomic(slotPath, activeSavePath, Logger, $"stage slot {index} for loading"))
            {
                PlayerCamera.main?.DoAlert("Could not stage this save for loading. The existing save was left untouched.", false);
                return;
            }

            // The character is read from the staged copy. If reading fails, the previously
            // selected character stays; a save without "character" selects 0.
            try
            {
                string saveJson = SaveSystem.Unzip(File.ReadAllBytes(activeSavePath));
                var save = Newtonsoft.Json.Linq.JObject.Parse(saveJson);
                PreRunScript.characterSelected = ((int?)save["character"]).GetValueOrDefault();
            }
            catch (Exception e)
            {
                Logger?.LogWarning($"Could not read saved character from slot {index}: {e.Message}");
            }

            // The pause menu may still hold timeScale at 0 when the scene load starts.
            SaveSystem.loadedRun = true;
            Time.timeScale = 1f;
            SceneManager.LoadScene("SampleScene");
        }

        private static void BeginHostMultiplayerLoad(string filename, SaveMetadata meta, bool restoreHostBundle)
        {
            bool staged = restoreHostBundle
                ? MultiplayerSaveBundle.RestoreHostBundleToMultiplayerSave(SaveFolder, filename)
                : MultiplayerSaveBundle.StageSingleplayerSlotAsHostBundle(SaveFolder, filename, meta);

            if (!staged)
            {
                PlayerCamera.main?.DoAlert(
                    restoreHostBundle
                        ? "MP save bundle is missing or corrupt."
                        : "Could not stage QoL save for multiplayer host.",
                    false);
                return;
            }

            SharedCoroutineStarter.StartCoroutine(HostMultiplayerLoadThroughMainMenu(meta));
        }

        private static IEnumerator HostMultiplayerLoadThroughMainMenu(SaveMetadata meta)
        {
            // A running world is left through the main menu first. The wait ends once the pre-run
            // screen exists and the world is gone, plus one real-time second, which ignores
            // timeScale.
            if (WorldGeneration.world != null && PlayerCamera.main != null)
            {
                Time.timeScale = 1f;
                PlayerCamera.main.ToMainMenu();
                yield return new WaitUntil(() =>
                    PreRunScript.instance != null && WorldGeneration.world == null);
                yield return new WaitForSecondsRealtime(1f);
            }

            // Metadata is applied after the return to the menu, right before LoadRun.
            if (meta != null)
                MultiplayerSaveBundle.ApplyMetadataForLoad(meta);
            else
            {
                SeedManager.SetSeed("");
                SaveSystemPatcher.PendingLoadPosition = null;
            }

            MultiplayerSaveLoadPatcher.MarkMultiplayerSlotLoad();
            Time.timeScale = 1f;
            PreRunScript.instance.LoadRun();
        }

        internal static void DoDelete(string filename, int index)
        {
            // Emptiness is checked before deleting. Deleting a filled slot clears it but keeps its
            // row; deleting an already empty row is what removes it. Rows with index 0 or below
            // are never removed.
            bool wasEmpty = !File.Exists(Path.Combine(SaveFolder, filename));
            SaveManager.DeleteSave(filename);
            try
            {
                // A failure here is only logged. The main file is already gone, so the list is
                // still refreshed.
                MultiplayerSaveBundle.DeleteSlotExtras(SaveFolder, filename);
            }
            catch (Exception e)
            {
                Logger?.LogWarning($"Deleted slot {index}, but could not remove all multiplayer extras: {e.Message}");
            }
            if (wasEmpty && index > 0)
                SaveSlotRegistry.TryRemoveEmptySlot(index);
            RefreshSlots();
        }

        private static void RefreshSlots()
        {
            if (slotList != null) slotList.Refresh();
        }
    }

    // Autosave plus a discoverable set of manual slots. File names stay stable, while QoL owns
    // the user-facing names and the number of available rows.
    internal static class SaveSlotRegistry
    {
        internal static ManualLogSource Logger;

        private const int MinimumSlots = 3;
        private const string LayoutFileName = "qol_slots.json";
        private static readonly System.Text.RegularExpressions.Regex SlotFilePattern =
            new System.Text.RegularExpressions.Regex(
                @"^slot_(\d+)\.sv$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        /// <summary>
        /// This is the JSON shape of qol_slots.json. Json.NET writes the int keys of Names as
        /// strings.
        /// </summary>
        private class Layout
        {
            public List<int> Slots = new List<int>();
            public Dictionary<int, string> Names = new Dictionary<int, string>();
        }

        private static Layout layout;
        private static string LayoutPath => Path.Combine(SaveManager.SaveFolder, LayoutFileName);

        public static string FileName(int slot) => $"slot_{slot}.sv";
        public static string DefaultName(int slot) => slot == 0 ? "Autosave" : $"Slot {slot}";
        public static bool IsFilled(int slot) => File.Exists(Path.Combine(SaveManager.SaveFolder, FileName(slot)));

        public static List<int> GetSlots()
        {
            Layout current = GetLayout();
            bool changed = false;

            // Files on disk join the layout even if it never listed them. slot_0.sv and numbers
            // that overflow int are skipped, and the regex drops names such as slot_a.sv that the
            // wildcard still matches.
            foreach (string file in Directory.GetFiles(SaveManager.SaveFolder, "slot_*.sv"))
            {
                var match = SlotFilePattern.Match(Path.GetFileName(file));
                if (match.Success && int.TryParse(match.Groups[1].Value, out int slot) && slot > 0 && !current.Slots.Contains(slot))
                {
                    current.Slots.Add(slot);
                    changed = true;
                }
            }

            // An empty folder gives slots 1, 2 and 3.
            while (current.Slots.Count < MinimumSlots)
            {
                current.Slots.Add(LowestFreeSlot(current));
                changed = true;
            }

            // Keep one blank row available so the user can find where to start overwriting.
            if (current.Slots.All(IsFilled))
            {
                current.Slots.Add(LowestFreeSlot(current));
                changed = true;
            }

            current.Slots.Sort();
            if (changed) Save();
            // A copy is returned, so callers cannot edit the cached layout.
            return new List<int>(current.Slots);
        }

        public static bool TryRemoveEmptySlot(int slot)
        {
            // GetSlots syncs with disk and ensures layout is loaded before it is edited below.
            // Removal is refused when the slot is not listed, still has a file, would leave fewer
            // than three rows, or is the only empty row.
            List<int> slots = GetSlots();
            if (!slots.Contains(slot) || IsFilled(slot) || slots.Count <= MinimumSlots || slots.Count(s => !IsFilled(s)) <= 1)
                return false;

            layout.Slots.Remove(slot);
            layout.Names.Remove(slot);
            Save();
            return true;
        }
        public static string GetName(int slot)
        {
            return GetLayout().Names.TryGetValue(slot, out string name) && !string.IsNullOrWhiteSpace(name)
                ? name
                : DefaultName(slot);
        }

        public static void SetName(int slot, string name)
        {
            Layout current = GetLayout();
            string trimmed = name?.Trim();

            // An empty name, or one equal to the default, drops the custom entry. The file is
            // written only when something changed.
            if (string.IsNullOrEmpty(trimmed) || trimmed == DefaultName(slot))
            {
                if (!current.Names.Remove(slot)) return;
            }
            else
            {
                if (current.Names.TryGetValue(slot, out string existing) && existing == trimmed) return;
                current.Names[slot] = trimmed;
            }

            Save();
        }

        private static int LowestFreeSlot(Layout current)
        {
            // Gaps are filled first: with 1, 2 and 4 listed, this returns 3.
            int slot = 1;
            while (current.Slots.Contains(slot)) slot++;
            return slot;
        }

        private static Layout GetLayout()
        {
            // The layout is read once and cached. All later edits go through this instance.
            if (layout != null) return layout;

            try
            {
                // An unreadable file, or one holding null, yields an empty layout. Slot numbers
                // below 1 and duplicates are dropped; Names keeps every key.
                if (File.Exists(LayoutPath))
                    layout = JsonConvert.DeserializeObject<Layout>(File.ReadAllText(LayoutPath));
            }
            catch (Exception e)
            {
                Logger?.LogWarning("Could not read qol_slots.json, rebuilding slot layout: " + e.Message);
            }

            layout = layout ?? new Layout();
            layout.Slots = layout.Slots?.Where(s => s > 0).Distinct().ToList() ?? new List<int>();
            layout.Names = layout.Names ?? new Dictionary<int, string>();
            return layout;
        }

        private static void Save()
        {
            // The write result is not checked. After a failed write, the in-memory layout stays
            // ahead of the file until the next successful save.
            SaveFileStore.TryWriteAllTextAtomic(
                LayoutPath,
                JsonConvert.SerializeObject(layout, Formatting.Indented),
                Logger,
                "write save slot layout");
        }
    }
}
