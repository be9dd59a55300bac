/*
 * Lists the game's plugins in a settings tab named "Mods" and enables or disables each one by
 * renaming its DLL to or from a ".disabled" suffix. Entries come from the plugins the BepInEx
 * chainloader loaded plus loose .dll and .dll.disabled files under the plugins folder. If a rename
 * cannot be done at once, it is queued in PendingStates and retried when the Close Game button is
 * pressed. RebuildCache is the hub that every reader calls first; it merges each plugin's own
 * version, an on-disk version cache (loaded once in Initialize) and latest versions fetched in the
 * background from a JSON endpoint. On the menu side, the Reset button is cloned into a Close Game
 * button, and three preset slot buttons are added whose saved toggle lists persist as JSON under
 * the persistent data path.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// All state is static and shared by the settings menu, the row spawner, save staging and the
    /// console autofill, so RebuildCache replacing CachedEntries affects every caller at once.
    /// </summary>
    internal static class ModManagementSettings
    {
        /// <summary>
        /// Grey tint for a preset slot with nothing saved; slots that hold a saved list are drawn
        /// white in RefreshPresetButtons.
        /// </summary>
        private static readonly Color PresetSlotEmptyColor = new Color(0.5f, 0.5f, 0.5f, 1f);
        /// <summary>
        /// GetCategoryIndex finds the tab by this display name, case-insensitively, and every
        /// registered option is placed in this category.
        /// </summary>
        private const string CategoryName = "Mods";
        /// <summary>
        /// Appended to a full DLL path to mark it disabled, so "x.dll" becomes "x.dll.disabled";
        /// stripping exactly this many characters gives back the enabled path.
        /// </summary>
        private const string DisabledExtension = ".disabled";
        /// <summary>
        /// Buttons are found again by name on later refreshes, so existing ones are reused rather
        /// than duplicated; FindBackButtonRect also skips children whose names start with these
        /// prefixes.
        /// </summary>
        private const string RestartButtonName = "QoL_ModRestartButton";
        private const string PresetButtonNamePrefix = "QoL_ModPresetButton_";
        /// <summary>
        /// LoadPresets pads the list to at least this many slots, so indexing presets[0..2] never
        /// goes out of range.
        /// </summary>
        private const int PresetSlotCount = 3;
        private const string PresetTooltipDescription = "Click to load, right click to save current list as preset";
        private const string RowNexusButtonName = "QoL_OpenNexusButton";
        /// <summary>
        /// Default address of a JSON object that maps plugin GUIDs to their latest version strings;
        /// FetchNexusVersionsAsync uses the PlayerPrefs value below instead when one is set.
        /// </summary>
        internal const string NexusVersionsUrl = "https://mod-metadata.example/nexusmods-versions.json";
        /// <summary>
        /// PlayerPrefs key that may replace NexusVersionsUrl, e.g. with a local mirror.
        /// </summary>
        internal const string NexusVersionsUrlPrefKey = "qol.mods.versionsurl";
        /// <summary>
        /// Every Nexus link and alias points to this one listing page, not to a page for each mod.
        /// </summary>
        private const string NexusModsListingUrl = "https://www.nexusmods.com/scavprototype/mods";
        /// <summary>
        /// Remembers versions by plugin path and DLL file name, so a plugin that the loader did not
        /// load this session can still show the version it had when it was last loaded.
        /// </summary>
        private static readonly string VersionCachePath = Path.Combine(Application.persistentDataPath, "qol-mod-plugin-version-cache.json");
        private static readonly string PresetCachePath = Path.Combine(Application.persistentDataPath, "qol-mod-presets.json");
        /// <summary>
        /// Holds queued toggles, keyed by plugin path without regard to case; a key exists only
        /// while its rename has failed and is still waiting for a retry.
        /// </summary>
        private static readonly Dictionary<string, PendingModState> PendingStates = new Dictionary<string, PendingModState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Cleared and refilled by each RebuildCache and then sorted by display name; rows, presets
        /// and lookups all read this list.
        /// </summary>
        private static readonly List<ModEntry> CachedEntries = new List<ModEntry>();
        /// <summary>
        /// Each setting id registered with ModOptionsMenu, so repeated RegisterSettings calls
        /// register each id only once; RebuildCache also treats membership as proof that a loose
        /// DLL was listed before.
        /// </summary>
        private static readonly HashSet<string> RegisteredSettingIds = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Written by the background fetch and read on the main thread, so every access goes
        /// through a lock on VersionsSync.
        /// </summary>
        private static readonly Dictionary<string, string> LatestVersionByGuid = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both maps hold the same CachedVersionEntry objects. The DLL-name map lets a version
        /// still be found after a plugin file moves to another folder.
        /// </summary>
        private static readonly Dictionary<string, CachedVersionEntry> VersionCacheByPluginPath = new Dictionary<string, CachedVersionEntry>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, CachedVersionEntry> VersionCacheByDllName = new Dictionary<string, CachedVersionEntry>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Used only when an entry has no version of its own; TryApplyHardcodedVersionOverride
        /// matches keys against the GUID, the display name or the DLL file name without its
        /// extension.
        /// </summary>
        private static readonly Dictionary<string, string> HardcodedVersionOverrides = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "multiupdater", "0.0.1" },
        };
        /// <summary>
        /// FetchNexusVersionsAsync continues on a thread-pool thread because of
        /// ConfigureAwait(false), so LatestVersionByGuid needs this lock against main-thread
        /// readers.
        /// </summary>
        private static readonly object VersionsSync = new object();
        /// <summary>
        /// Stays null until LoadPresets first reads the file; after that, this same list is changed
        /// in place and written back by SavePresets.
        /// </summary>
        private static List<ModPresetSlot> loadedPresets;
        private static ManualLogSource logger;
        private static bool initialized;
        /// <summary>
        /// versionsFetchStarted makes the fetch run at most once per session. versionsLoaded is set
        /// only after a successful parse, and until then ApplyLatestVersion does nothing.
        /// </summary>
        private static bool versionsFetchStarted;
        private static bool versionsLoaded;
        /// <summary>
        /// Raised on the main thread once the version fetch has ended, whether or not it succeeded.
        /// </summary>
        internal static event Action VersionsFetchFinished;

        /// <summary>
        /// Each call replaces the logger, but the remaining setup runs only once. The version cache
        /// must load before RebuildCache so entries can pick up cached versions, and the fetch
        /// starts last.
        /// </summary>
        internal static void Initialize(ManualLogSource log)
        {
            logger = log;
            if (initialized)
            {
                return;
            }

            initialized = true;
            LoadVersionCache();
            RebuildCache();
            BeginVersionsFetch();
        }

        /// <summary>
        /// Registers one bool option per cached entry, skipping only this plugin itself. Core
        /// entries are still registered; PrepareSpawnedRow locks their toggles. Each option's
        /// initial value is whether the DLL existed at rebuild time.
        /// </summary>
        internal static void RegisterSettings()
        {
            RebuildCache();
            // When no entry is left after excluding self and core plugins, no option is
            // registered, so the Mods category stays empty.
            if (!HasVisibleEntries())
            {
                return;
            }

            for (var i = 0; i < CachedEntries.Count; i++)
            {
                var entry = CachedEntries[i];
                // HashSet.Add returns false for an id that is already present, so two GUIDs that
                // reduce to the same id, such as "a-b" and "a_b" (both "mods.a_b"), only register
                // the first one.
                if (entry == null || entry.IsSelf || !RegisteredSettingIds.Add(entry.SettingId))
                {
                    continue;
                }

                ModOptionsMenu.Register(
                    ModOptionDefinition.Bool(
                        entry.SettingId,
                        entry.Name,
                        entry.Guid,
                        CategoryName,
                        entry.IsEnabled).WithoutSavedValueRestore());
            }
        }

        /// <summary>
        /// Called with the currently selected category. It shows or hides the Close Game and preset
        /// buttons, creating them the first time the Mods tab is shown.
        /// </summary>
        internal static void RefreshMenuAffordances(SettingsMenu menu, Setting.SettingCategory category)
        {
            if (menu == null)
            {
                return;
            }

            var existingRestartButton = FindChildRecursive(menu.transform, RestartButtonName);
            // GetCategoryIndex returns -1 when the Mods category is missing, so this comparison
            // fails and the extra buttons are hidden.
            var shouldShowMods = HasVisibleEntries() && (int)category == GetCategoryIndex();
            if (!shouldShowMods)
            {
                logger?.LogDebug(string.Format("Hiding Mods affordances: category={0} modsIndex={1} visibleEntries={2}", (int)category, GetCategoryIndex(), HasVisibleEntries()));
                SetAffordancesVisible(menu, false);
                return;
            }

            var resetButton = FindResetButton(menu);
            if (resetButton == null)
            {
                logger?.LogWarning("Mods tab could not find the SettingsMenu Reset button to clone.");
                return;
            }

            // Reuses a button created on an earlier refresh; it is only cloned when none is found
            // by name.
            var restartButton = existingRestartButton != null ? existingRestartButton.GetComponent<Button>() : null;
            if (restartButton == null)
            {
                var clone = UnityEngine.Object.Instantiate(resetButton.gameObject, resetButton.transform.parent, false);
                clone.name = RestartButtonName;
                restartButton = clone.GetComponent<Button>();

                var resetRect = resetButton.GetComponent<RectTransform>();
                var cloneRect = clone.GetComponent<RectTransform>();
                if (resetRect != null && cloneRect != null)
                {
                    cloneRect.anchorMin = resetRect.anchorMin;
                    cloneRect.anchorMax = resetRect.anchorMax;
                    cloneRect.pivot = resetRect.pivot;
                    cloneRect.sizeDelta = resetRect.sizeDelta;
                    // Moves the clone left of Reset by Reset's width plus a 20-unit gap; for
                    // example, Reset at x=300 with width 160 puts the clone at x=120.
                    cloneRect.anchoredPosition = resetRect.anchoredPosition + new Vector2(-(resetRect.sizeDelta.x + 20f), 0f);
                }
            }

            if (restartButton == null)
            {
                return;
            }

            restartButton.gameObject.SetActive(true);
            // Instantiate copies Reset's serialized click handlers onto the clone, so replacing
            // the event object first keeps a click from also running the reset.
            restartButton.onClick = new Button.ButtonClickedEvent();
            restartButton.onClick.AddListener(CloseGame);

            var restartLabel = restartButton.GetComponentInChildren<TextMeshProUGUI>(true);
            if (restartLabel != null)
            {
                restartLabel.text = "Close Game";
                // The localizer is looked up by type name and destroyed, so the text set just
                // above is all that remains on the label.
                var localizer = restartLabel.GetComponent("UILocalizer");
                if (localizer != null)
                {
                    UnityEngine.Object.Destroy(localizer);
                }
            }

            var tooltip = restartButton.GetComponent<UITooltip>();
            if (tooltip == null)
            {
                tooltip = restartButton.gameObject.AddComponent<UITooltip>();
            }

            tooltip.skipLocale = true;
            tooltip.tipName = "Close Game";
            tooltip.tipDesc = "Closes the game and applies any queued mod toggles. Relaunch to load the new set.";

            // Preset slots are anchored relative to buttons that share a parent with Reset, so
            // they are refreshed only after Reset has been found.
            RefreshPresetButtons(menu, resetButton);
        }

        /// <summary>
        /// Creates the preset slot buttons if they are missing, then on every call lays them out,
        /// rewires their clicks and updates their colour and tooltip from the saved presets.
        /// </summary>
        private static void RefreshPresetButtons(SettingsMenu menu, Button resetButton)
        {
            if (menu == null || resetButton == null)
            {
                return;
            }

            var backButtonRect = FindBackButtonRect(menu, resetButton);
            if (backButtonRect == null)
            {
                logger?.LogWarning("Mods tab could not find the SettingsMenu Back button to anchor preset slots to.");
                return;
            }

            // Either the cached list or a freshly padded one, so it always has at least
            // PresetSlotCount items, some of which may be null.
            var presets = LoadPresets();
            var referenceButton = backButtonRect.GetComponent<Button>();
            for (var i = 0; i < PresetSlotCount; i++)
            {
                var buttonName = PresetButtonNamePrefix + i;
                var existingButtonTransform = FindChildRecursive(menu.transform, buttonName);
                var slotButton = existingButtonTransform != null ? existingButtonTransform.GetComponent<Button>() : null;
                if (slotButton == null)
                {
                    slotButton = CreatePresetSlotButton(resetButton.transform.parent, buttonName, referenceButton);
                }

                if (slotButton == null)
                {
                    continue;
                }

                slotButton.gameObject.SetActive(true);
                var rect = slotButton.GetComponent<RectTransform>();
                rect.anchorMin = backButtonRect.anchorMin;
                rect.anchorMax = backButtonRect.anchorMax;
                rect.pivot = backButtonRect.pivot;
                rect.sizeDelta = new Vector2(44f, backButtonRect.sizeDelta.y);
                // Puts each slot to the right of the Back button's right edge. With pivot 0.5,
                // Back at x=0 and width 200: slot 0 is at x = 100 + 8 + 0 + 22 = 130, so its left
                // edge sits 8 units past Back's edge at 100. Each further slot is 52 units on (44
                // wide plus an 8-unit gap).
                rect.anchoredPosition = backButtonRect.anchoredPosition + new Vector2((1f - rect.pivot.x) * backButtonRect.sizeDelta.x + 8f + (i * 52f) + (rect.pivot.x * 44f), 0f);

                slotButton.onClick = new Button.ButtonClickedEvent();
                // A for-loop variable is shared across iterations, so without this copy every
                // lambda would see the final value 3.
                var slotIndex = i;
                // Unity's Button.onClick fires only on a left click, so a left click loads the
                // preset; a right click reaches ModPresetClickHandler, which saves one.
                slotButton.onClick.AddListener(() => ApplyPreset(slotIndex));
                var clickHandler = slotButton.GetComponent<ModPresetClickHandler>();
                if (clickHandler == null)
                {
                    clickHandler = slotButton.gameObject.AddComponent<ModPresetClickHandler>();
                }
                clickHandler.Configure(slotIndex);

                var label = slotButton.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    label.text = (i + 1).ToString();
                    label.enableWordWrapping = false;
                    var localizer = label.GetComponent("UILocalizer");
                    if (localizer != null)
                    {
                        UnityEngine.Object.Destroy(localizer);
                    }
                }

                var slotImage = slotButton.GetComponent<Image>();
                if (slotImage != null)
                {
                    // A slot whose entry or entry list is null counts as empty and is tinted grey.
                    slotImage.color = presets[i]?.Entries != null ? Color.white : PresetSlotEmptyColor;
                }

                var tooltip = slotButton.GetComponent<UITooltip>();
                if (tooltip == null)
                {
                    tooltip = slotButton.gameObject.AddComponent<UITooltip>();
                }

                tooltip.skipLocale = true;
                tooltip.tipName = string.Format("Mod Presets {0}", i + 1);
                // For a saved slot the tooltip adds a summary line, for example "Saved: 4 enabled
                // / 7 mods".
                tooltip.tipDesc = presets[i]?.Entries != null
                    ? string.Format("{0}\nSaved: {1} enabled / {2} mods", PresetTooltipDescription, presets[i].Entries.Count(entry => entry.Enabled), presets[i].Entries.Count)
                    : PresetTooltipDescription;
            }
        }

        /// <summary>
        /// Builds a button from scratch under the Reset button's parent. It copies the sprite and
        /// font from the reference button when it can and otherwise falls back to looking them up
        /// by name fragment.
        /// </summary>
        private static Button CreatePresetSlotButton(Transform parent, string buttonName, Button reference)
        {
            if (parent == null)
            {
                return null;
            }

            var buttonGo = new GameObject(buttonName, typeof(RectTransform), typeof(Image), typeof(Button));
            buttonGo.transform.SetParent(parent, false);
            // Takes the parent's layer so the new button is drawn and raycast together with its
            // sibling buttons.
            buttonGo.layer = parent.gameObject.layer;

            var image = buttonGo.GetComponent<Image>();
            var referenceImage = reference != null ? FindSlotSpriteSource(reference) : null;
            if (referenceImage != null)
            {
                image.sprite = referenceImage.sprite;
                image.type = referenceImage.type;
            }
            else
            {
                image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            }
            image.color = Color.white;
            image.raycastTarget = true;

            var button = buttonGo.GetComponent<Button>();
            button.transition = Selectable.Transition.ColorTint;
            button.targetGraphic = image;

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelGo.transform.SetParent(buttonGo.transform, false);
            labelGo.layer = buttonGo.layer;

            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            var label = labelGo.GetComponent<TextMeshProUGUI>();
            label.fontSize = 18f;
            label.alignment = TextAlignmentOptions.Center;
            label.enableWordWrapping = false;
            label.color = Color.white;
            // The label ignores raycasts so pointer clicks land on the button's image, which is
            // the button's target graphic.
            label.raycastTarget = false;

            var referenceLabel = reference != null ? reference.GetComponentInChildren<TextMeshProUGUI>(true) : null;
            var referenceFont = referenceLabel != null && referenceLabel.font != null ? referenceLabel.font : ResourceLookupCache.FindFontContains("Retro GamingPix");
            if (referenceFont != null)
            {
                label.font = referenceFont;
            }

            return button;
        }

        /// <summary>
        /// Prefers the reference button's own Image when it has a sprite; otherwise returns the
        /// first descendant Image with a sprite, including inactive ones, or null.
        /// </summary>
        private static Image FindSlotSpriteSource(Button reference)
        {
            var direct = reference.GetComponent<Image>();
            if (direct != null && direct.sprite != null)
            {
                return direct;
            }

            return reference.GetComponentsInChildren<Image>(true)
                .FirstOrDefault(candidate => candidate != null && candidate.sprite != null);
        }

        /// <summary>
        /// Only shows or hides buttons that already exist; it never creates any.
        /// </summary>
        private static void SetAffordancesVisible(SettingsMenu menu, bool visible)
        {
            if (menu == null)
            {
                return;
            }

            var restartButton = FindChildRecursive(menu.transform, RestartButtonName);
            if (restartButton != null)
            {
                restartButton.gameObject.SetActive(visible);
            }

            for (var i = 0; i < PresetSlotCount; i++)
            {
                var presetButton = FindChildRecursive(menu.transform, PresetButtonNamePrefix + i);
                if (presetButton != null)
                {
                    presetButton.gameObject.SetActive(visible);
                }
            }
        }

        /// <summary>
        /// Picks the leftmost button that shares a parent with Reset, leaving out Reset and this
        /// code's own buttons so preset slots never anchor to themselves. If none is found it falls
        /// back to a child named "Back" and then to a Button above a localizer whose key is "back".
        /// </summary>
        internal static RectTransform FindBackButtonRect(SettingsMenu menu, Button resetButton)
        {
            if (menu == null)
            {
                return null;
            }

            var buttonParent = resetButton != null ? resetButton.transform.parent : null;
            if (buttonParent != null)
            {
                Button leftMostButton = null;
                for (var i = 0; i < buttonParent.childCount; i++)
                {
                    var child = buttonParent.GetChild(i);
                    if (child == null || child.name.StartsWith(RestartButtonName, StringComparison.Ordinal) || child.name.StartsWith(PresetButtonNamePrefix, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    var candidate = child.GetComponent<Button>();
                    if (candidate == null || candidate == resetButton)
                    {
                        continue;
                    }

                    // Compares anchoredPosition.x directly, which orders buttons by screen
                    // position when the siblings share the same anchors.
                    if (leftMostButton == null || candidate.GetComponent<RectTransform>().anchoredPosition.x < leftMostButton.GetComponent<RectTransform>().anchoredPosition.x)
                    {
                        leftMostButton = candidate;
                    }
                }

                if (leftMostButton != null)
                {
                    return leftMostButton.GetComponent<RectTransform>();
                }
            }

            var backTransform = FindChildRecursive(menu.transform, "Back");
            var back = backTransform != null ? backTransform.GetComponent<Button>() : null;
            if (back == null)
            {
                back = menu.GetComponentsInChildren<Button>(true)
                    .FirstOrDefault(button => button != null && string.Equals(button.name, "Back", StringComparison.Ordinal));
            }

            if (back == null)
            {
                var localizer = menu.GetComponentsInChildren<UILocalizer>(true)
                    .FirstOrDefault(candidate => candidate != null && string.Equals(candidate.key, "back", StringComparison.OrdinalIgnoreCase));
                back = localizer != null ? localizer.GetComponentInParent<Button>() : null;
            }

            return back != null ? back.GetComponent<RectTransform>() : null;
        }

        /// <summary>
        /// Reads the file once per session. A missing, unreadable or unparsable file gives three
        /// empty slots, and a file with fewer slots is padded with nulls; extra slots in the file
        /// are kept.
        /// </summary>
        private static List<ModPresetSlot> LoadPresets()
        {
            if (loadedPresets != null)
            {
                return loadedPresets;
            }

            var presets = new List<ModPresetSlot>();
            try
            {
                if (File.Exists(PresetCachePath))
                {
                    var parsed = JsonConvert.DeserializeObject<List<ModPresetSlot>>(File.ReadAllText(PresetCachePath));
                    if (parsed != null)
                    {
                        presets = parsed;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to load mod presets: " + ex.Message);
            }

            while (presets.Count < PresetSlotCount)
            {
                presets.Add(null);
            }

            loadedPresets = presets;
            return loadedPresets;
        }

        /// <summary>
        /// Writes the whole list; empty slots are stored as JSON null. Write failures are logged,
        /// and the list in memory is kept.
        /// </summary>
        private static void SavePresets(List<ModPresetSlot> presets)
        {
            try
            {
                var directory = Path.GetDirectoryName(PresetCachePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                File.WriteAllText(PresetCachePath, JsonConvert.SerializeObject(presets, Formatting.Indented));
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to save mod presets: " + ex.Message);
            }
        }

        /// <summary>
        /// Saves a snapshot of every toggleable entry, using its desired state (a queued change
        /// wins over the disk state), then refreshes the slot buttons so the colour and tooltip
        /// show the new save.
        /// </summary>
        private static void SavePreset(int slot)
        {
            if (slot < 0 || slot >= PresetSlotCount)
            {
                return;
            }

            RebuildCache();
            // Only toggleable entries are saved, so core plugins and this plugin itself are never
            // part of a preset.
            var entries = CachedEntries
                .Where(entry => entry != null && entry.CanToggle)
                .Select(entry => new ModPresetEntry
                {
                    Guid = entry.Guid,
                    PluginPath = entry.PluginPath,
                    Enabled = GetDesiredEnabled(entry),
                })
                .ToList();

            var presets = LoadPresets();
            presets[slot] = new ModPresetSlot { Entries = entries };
            SavePresets(presets);

            if (SettingsMenu.instance != null)
            {
                RefreshPresetButtons(SettingsMenu.instance, FindResetButton(SettingsMenu.instance));
            }
        }

        /// <summary>
        /// An empty slot does nothing. Mods that are missing from the saved list keep their current
        /// state, and the live menu is refreshed once at the end instead of once per entry.
        /// </summary>
        private static void ApplyPreset(int slot)
        {
            if (slot < 0 || slot >= PresetSlotCount)
            {
                return;
            }

            var presets = LoadPresets();
            var preset = presets[slot];
            if (preset == null || preset.Entries == null)
            {
                return;
            }

            RebuildCache();
            foreach (var entry in CachedEntries)
            {
                if (entry == null || !entry.CanToggle)
                {
                    continue;
                }

                // MatchesPresetEntry checks the plugin path first, so a preset still finds a mod
                // whose GUID was guessed from its file name.
                var savedEntry = preset.Entries.FirstOrDefault(candidate => MatchesPresetEntry(candidate, entry));
                if (savedEntry == null)
                {
                    continue;
                }

                SetEntryDesiredState(entry, savedEntry.Enabled, refresh: false);
            }

            SettingsMenuCategoryExtender.RefreshLiveMenu();
        }

        /// <summary>
        /// Covers only plugins the chainloader loaded this session, sorted by display name; the
        /// name falls back to the GUID when metadata cannot be read.
        /// </summary>
        internal static List<SerialMod> CaptureLoadedMods()
        {
            var mods = new List<SerialMod>();
            foreach (var pair in Chainloader.PluginInfos.OrderBy(pair => SafeReadMetadataName(pair.Value) ?? pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                mods.Add(new SerialMod
                {
                    Guid = pair.Key,
                    Name = SafeReadMetadataName(pair.Value) ?? pair.Key,
                });
            }

            return mods;
        }

        /// <summary>
        /// Joins the names into one line, such as "Mods: A, B"; null items are skipped, and a null
        /// or empty list gives "Mods: none".
        /// </summary>
        internal static string DescribeMods(List<SerialMod> mods)
        {
            if (mods == null || mods.Count == 0)
            {
                return "Mods: none";
            }

            return "Mods: " + string.Join(", ", mods.Where(mod => mod != null).Select(mod => mod.Name));
        }

        /// <summary>
        /// Makes the toggleable set match a saved mod list: a matched entry is enabled and every
        /// other toggleable entry is disabled. A null list therefore disables all toggleable mods.
        /// </summary>
        internal static void StageModsForSave(List<SerialMod> mods)
        {
            RebuildCache();
            foreach (var entry in CachedEntries)
            {
                if (entry == null || !entry.CanToggle)
                {
                    continue;
                }

                var shouldEnable = mods != null && mods.Any(saved => MatchesSavedMod(saved, entry));
                SetEntryDesiredState(entry, shouldEnable, refresh: false);
            }

            SettingsMenuCategoryExtender.RefreshLiveMenu();
        }

        /// <summary>
        /// Reads the tab index before opening the menu, and selects the tab one frame later through
        /// a coroutine.
        /// </summary>
        internal static void OpenModsTab()
        {
            var modsIndex = GetCategoryIndex();
            SettingsMenu.OpenMenu(PreRunScript.instance != null ? PreRunScript.instance.mainCanvas.transform : null);
            if (SettingsMenu.instance == null || modsIndex < 0)
            {
                return;
            }

            SharedCoroutineStarter.StartCoroutine(SelectTabWhenStarted(modsIndex));
        }

        private static IEnumerator SelectTabWhenStarted(int categoryIndex)
        {
            // Yields one frame, so the tab is selected after the frame in which OpenMenu ran.
            yield return null;
            if (SettingsMenu.instance != null)
            {
                SettingsMenu.instance.SelectTab((Setting.SettingCategory)categoryIndex);
            }
        }

        /// <summary>
        /// Matches by GUID first and then by display name, both without regard to case; blank saved
        /// fields never match.
        /// </summary>
        private static bool MatchesSavedMod(SerialMod saved, ModEntry entry)
        {
            if (saved == null || entry == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(saved.Guid) && string.Equals(saved.Guid, entry.Guid, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(saved.Name) && string.Equals(saved.Name, entry.Name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches by plugin path first and then by GUID; blank saved fields never match.
        /// </summary>
        private static bool MatchesPresetEntry(ModPresetEntry candidate, ModEntry entry)
        {
            if (candidate == null)
            {
                return false;
            }

            if (!string.IsNullOrWhiteSpace(candidate.PluginPath) && string.Equals(candidate.PluginPath, entry.PluginPath, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return !string.IsNullOrWhiteSpace(candidate.Guid) && string.Equals(candidate.Guid, entry.Guid, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The row layout is child 0 for the label and icon and child 1 for the toggle. Only rows
        /// whose setting name matches a cached entry's SettingId are changed.
        /// </summary>
        internal static void PrepareSpawnedRow(GameObject row, Setting setting)
        {
            if (row == null || setting == null || !TryGetEntryBySettingId(setting.name, out var entry))
            {
                return;
            }

            var label = row.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            if (label != null)
            {
                // Compares the disk state with the desired state. For example, if the file exists
                // but a disable is queued, the second line reads "Enabled" followed by "Queued:
                // Disable".
                var currentlyEnabled = IsEnabledOnDisk(entry);
                var desiredEnabled = GetDesiredEnabled(entry);
                var hasQueuedChange = currentlyEnabled != desiredEnabled;
                var stateText = currentlyEnabled ? "Enabled" : "Disabled";
                var stateColor = currentlyEnabled ? "#FFEA00" : "#FF5A5A";
                var versionText = string.IsNullOrWhiteSpace(entry.Version) ? string.Empty : " <color=#9a9a9a>(v" + entry.Version + ")</color>";
                var nexusVersionText = entry.HasUpdate && !string.IsNullOrWhiteSpace(entry.LatestVersion)
                    ? " <color=#E6A15A>(v" + entry.LatestVersion + " Nexus version)</color>"
                    : string.Empty;
                var queuedText = hasQueuedChange
                    ? "  <color=#7CFF7C>Queued: " + (desiredEnabled ? "Enable" : "Disable") + "</color>"
                    : string.Empty;
                label.text =
                    entry.Name + versionText + nexusVersionText + "\n" +
                    "<size=80%><color=#b6b6b6>" + entry.Guid + "</color>  <color=" + stateColor + ">" + stateText + "</color>" + queuedText + "</size>";
                var localizer = label.GetComponent("UILocalizer");
                if (localizer != null)
                {
                    UnityEngine.Object.Destroy(localizer);
                }
            }

            var iconButton = row.transform.GetChild(0).GetComponent<Button>();
            if (iconButton == null)
            {
                iconButton = row.transform.GetChild(0).gameObject.AddComponent<Button>();
            }

            iconButton.transition = Selectable.Transition.None;
            iconButton.onClick.RemoveAllListeners();
            // The icon is clickable only when a newer version was found, and it then opens the
            // listing page.
            iconButton.interactable = entry.HasUpdate;
            if (iconButton.interactable)
            {
                iconButton.onClick.AddListener(() => Application.OpenURL(NexusModsListingUrl));
            }

            var iconTooltip = row.transform.GetChild(0).GetComponent<UITooltip>();
            if (iconTooltip == null)
            {
                iconTooltip = row.transform.GetChild(0).gameObject.AddComponent<UITooltip>();
            }

            iconTooltip.skipLocale = true;
            iconTooltip.tipName = entry.Name;
            iconTooltip.tipDesc = entry.HasUpdate
                ? entry.Guid + "\nUpdate available! click to open Nexus page"
                : entry.Guid;

            EnsureOpenNexusButton(row);

            var toggle = row.transform.GetChild(1).GetComponent<Toggle>();
            if (toggle != null)
            {
                var interactable = entry.CanToggle;
                var desiredEnabled = GetDesiredEnabled(entry);

                toggle.interactable = interactable;
                toggle.onValueChanged.RemoveAllListeners();
                // Listeners are removed before the value is set, and the value is set without
                // notifying, so filling in the row never calls SetEntryDesiredState.
                toggle.SetIsOnWithoutNotify(desiredEnabled);

                var toggleLabel = toggle.GetComponentInChildren<TextMeshProUGUI>(true);
                if (toggleLabel != null)
                {
                    toggleLabel.text = interactable ? string.Empty : "Locked";
                }

                // Keeps the stored setting value in step with the desired state shown by the
                // toggle.
                var cachedSetting = Settings.Get<SettingBool>(entry.SettingId);
                if (cachedSetting != null)
                {
                    cachedSetting.value = desiredEnabled;
                }

                if (interactable)
                {
                    // The listener keeps the entry object from this cache build. Pending changes
                    // are keyed by plugin path, so they still line up with later rebuilds.
                    toggle.onValueChanged.AddListener(isOn => SetEntryDesiredState(entry, isOn));
                }
            }
        }

        /// <summary>
        /// Adds or updates an Open Nexus button placed beside the row's toggle. Rows without a
        /// toggle hide any existing button instead.
        /// </summary>
        private static void EnsureOpenNexusButton(GameObject row)
        {
            if (row == null)
            {
                return;
            }

            var existingButtonTransform = row.transform.Find(RowNexusButtonName);
            var toggle = row.transform.GetChild(1).GetComponent<Toggle>();
            if (toggle == null)
            {
                if (existingButtonTransform != null)
                {
                    existingButtonTransform.gameObject.SetActive(false);
                }
                return;
            }

            var button = existingButtonTransform != null ? existingButtonTransform.GetComponent<Button>() : null;
            if (button == null)
            {
                button = CreateOpenNexusButton(row.transform);
            }

            if (button == null)
            {
                return;
            }

            button.gameObject.name = RowNexusButtonName;

            var toggleRect = toggle.GetComponent<RectTransform>();
            var buttonRect = button.GetComponent<RectTransform>();
            if (toggleRect != null && buttonRect != null)
            {
                buttonRect.anchorMin = toggleRect.anchorMin;
                buttonRect.anchorMax = toggleRect.anchorMax;
                buttonRect.pivot = toggleRect.pivot;
                buttonRect.sizeDelta = new Vector2(132f, 26f);
                // Uses the toggle's anchors and pivot and sits 128 units left of the toggle, sized
                // 132 by 26.
                buttonRect.anchoredPosition = toggleRect.anchoredPosition + new Vector2(-128f, 0f);
            }

            var label = button.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = "Open Nexus";
                label.fontSize = 16f;
                label.alignment = TextAlignmentOptions.Center;
                label.enableWordWrapping = false;
                var localizer = label.GetComponent("UILocalizer");
                if (localizer != null)
                {
                    UnityEngine.Object.Destroy(localizer);
                }
            }

            button.onClick.RemoveAllListeners();
            button.interactable = true;
            button.gameObject.SetActive(true);
            button.onClick.AddListener(() => Application.OpenURL(NexusModsListingUrl));
        }

        /// <summary>
        /// The layout set here is a default only; EnsureOpenNexusButton overwrites it relative to
        /// the toggle.
        /// </summary>
        private static Button CreateOpenNexusButton(Transform parent)
        {
            var go = new GameObject(RowNexusButtonName, typeof(RectTransform), typeof(Image), typeof(Button));
            go.transform.SetParent(parent, false);

            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(132f, 26f);
            rect.anchoredPosition = new Vector2(-128f, 0f);

            var image = go.GetComponent<Image>();
            image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = Color.white;

            var labelGo = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelGo.transform.SetParent(go.transform, false);
            var labelRect = labelGo.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;
            var label = labelGo.GetComponent<TextMeshProUGUI>();
            label.text = "Open Nexus";
            label.fontSize = 16f;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            var referenceFont = ResourceLookupCache.FindFontContains("Retro GamingPix");
            if (referenceFont != null)
            {
                label.font = referenceFont;
            }

            return go.GetComponent<Button>();
        }

        /// <summary>
        /// If the requested state already matches the disk, any queued change is dropped. Otherwise
        /// the rename is tried at once, and if it fails the change is queued for CloseGame. Batch
        /// callers pass refresh: false and refresh the menu once themselves.
        /// </summary>
        private static void SetEntryDesiredState(ModEntry entry, bool enabled, bool refresh = true)
        {
            if (entry == null || !entry.CanToggle)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(entry.PluginPath))
            {
                return;
            }

            var currentlyEnabled = IsEnabledOnDisk(entry);
            if (enabled == currentlyEnabled)
            {
                PendingStates.Remove(entry.PluginPath);
                entry.IsEnabled = enabled;
                if (refresh)
                {
                    SettingsMenuCategoryExtender.RefreshLiveMenu();
                }

                return;
            }

            var pendingState = new PendingModState
            {
                PluginPath = entry.PluginPath,
                Guid = entry.Guid,
                DesiredEnabled = enabled,
            };

            string error;
            if (TryApplyPendingRename(pendingState, out error))
            {
                PendingStates.Remove(entry.PluginPath);
                entry.IsEnabled = enabled;
            }
            else
            {
                PendingStates[entry.PluginPath] = pendingState;
                logger?.LogWarning("Could not toggle '" + entry.Guid + "' now: " + error + ". It will be retried when the game closes.");
            }

            if (refresh)
            {
                SettingsMenuCategoryExtender.RefreshLiveMenu();
            }
        }

        /// <summary>
        /// Returns true whenever the file already ends up in the wanted state, including when the
        /// file is already correct. Enabling fails only when neither the .dll nor the .dll.disabled
        /// file exists. A null or blank path returns true, so a flush simply drops it.
        /// </summary>
        private static bool TryApplyPendingRename(PendingModState pendingState, out string error)
        {
            error = null;
            if (pendingState == null || string.IsNullOrWhiteSpace(pendingState.PluginPath))
            {
                return true;
            }

            var enabledPath = pendingState.PluginPath;
            var disabledPath = enabledPath + DisabledExtension;

            try
            {
                if (pendingState.DesiredEnabled)
                {
                    if (File.Exists(enabledPath))
                    {
                        return true;
                    }

                    if (!File.Exists(disabledPath))
                    {
                        error = "the mod file is missing";
                        return false;
                    }

                    File.Move(disabledPath, enabledPath);
                    return true;
                }

                if (!File.Exists(enabledPath))
                {
                    return true;
                }

                // File.Move throws when the target already exists, so a leftover .disabled copy is
                // deleted before the enabled DLL is moved onto that name.
                if (File.Exists(disabledPath))
                {
                    File.Delete(disabledPath);
                }

                File.Move(enabledPath, disabledPath);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Retries every queued rename; successful ones are removed from the queue and failed ones
        /// stay queued and are logged with the context.
        /// </summary>
        private static void FlushPendingStates(string context)
        {
            if (PendingStates.Count == 0)
            {
                return;
            }

            // Keys are collected and removed after the loop because changing a Dictionary while
            // enumerating it throws.
            var completed = new List<string>();
            foreach (var kvp in PendingStates)
            {
                var pendingState = kvp.Value;
                string error;
                if (TryApplyPendingRename(pendingState, out error))
                {
                    completed.Add(kvp.Key);
                    continue;
                }

                logger?.LogWarning("Could not apply the " + (pendingState.DesiredEnabled ? "enable" : "disable") + " for '" + pendingState.Guid + "' during " + context + ": " + error);
            }

            foreach (var key in completed)
            {
                PendingStates.Remove(key);
            }
        }

        /// <summary>
        /// Applies queued renames first, because a running game may hold the DLL files open, and
        /// then quits through the game's own quit coroutine when it exists, or Application.Quit
        /// otherwise.
        /// </summary>
        private static void CloseGame()
        {
            FlushPendingStates("game close");

            var preRunScript = PreRunScript.instance;
            if (preRunScript != null)
            {
                preRunScript.StartCoroutine(preRunScript.QuitCoroutine());
                return;
            }

            Application.Quit();
        }

        private static void BeginVersionsFetch()
        {
            if (versionsFetchStarted)
            {
                return;
            }

            versionsFetchStarted = true;
            // FetchNexusVersionsAsync starts running here; the coroutine only polls it from the
            // main thread.
            SharedCoroutineStarter.StartCoroutine(WaitForVersionsFetchCoroutine(FetchNexusVersionsAsync()));
        }

        /// <summary>
        /// Polls once per frame until the task ends, then rebuilds entries so they gain latest
        /// versions, refreshes console autofill and the live menu, and raises the event. The task
        /// catches its own exceptions, so this also runs after a failed fetch.
        /// </summary>
        private static IEnumerator WaitForVersionsFetchCoroutine(Task versionsTask)
        {
            if (versionsTask == null)
            {
                yield break;
            }

            while (!versionsTask.IsCompleted)
            {
                yield return null;
            }

            RebuildCache();
            ConsoleScriptPatcher.RefreshNexusCommandAutofill();
            SettingsMenuCategoryExtender.RefreshLiveMenu();
            VersionsFetchFinished?.Invoke();
        }

        /// <summary>
        /// Downloads the GUID-to-version JSON map. A failed status or a parse error is logged and
        /// leaves the previous map and versionsLoaded unchanged; the map is cleared only after a
        /// successful response and parse.
        /// </summary>
        private static async Task FetchNexusVersionsAsync()
        {
            try
            {
                using (var client = new HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(20);
                    client.DefaultRequestHeaders.UserAgent.ParseAdd("QoLUnknownMod");

                    // The address is read before the first await, so PlayerPrefs is read on the
                    // thread that started the fetch.
                    var response = await client.GetAsync(PlayerPrefs.GetString(NexusVersionsUrlPrefKey, NexusVersionsUrl)).ConfigureAwait(false);
                    var payload = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    var json = System.Text.Encoding.UTF8.GetString(payload);
                    if (!response.IsSuccessStatusCode)
                    {
                        logger?.LogWarning($"Failed to fetch Nexus mod versions: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return;
                    }

                    var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
                    lock (VersionsSync)
                    {
                        LatestVersionByGuid.Clear();
                        if (parsed != null)
                        {
                            foreach (var kvp in parsed)
                            {
                                if (string.IsNullOrWhiteSpace(kvp.Key) || string.IsNullOrWhiteSpace(kvp.Value))
                                {
                                    continue;
                                }

                                // Keys and values are trimmed, and a duplicate key after trimming
                                // overwrites the earlier one; blank keys or values are skipped.
                                LatestVersionByGuid[kvp.Key.Trim()] = kvp.Value.Trim();
                            }
                        }
                    }

                    versionsLoaded = true;
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to fetch or parse Nexus mod versions: " + ex.Message);
            }
        }

        /// <summary>
        /// Builds entries in three passes: plugins the loader knows about, .dll.disabled files not
        /// yet listed (as disabled entries), and loose .dll files not yet listed but seen in an
        /// earlier session. The last pass keeps other DLLs in the plugins folder out of the list.
        /// </summary>
        private static void RebuildCache()
        {
            CachedEntries.Clear();
            var seenPlugins = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in Chainloader.PluginInfos.OrderBy(pair => SafeReadMetadataName(pair.Value) ?? pair.Key, StringComparer.OrdinalIgnoreCase))
            {
                var pluginInfo = pair.Value;
                if (pluginInfo == null)
                {
                    continue;
                }

                var guid = pair.Key;
                var name = SafeReadMetadataName(pluginInfo) ?? guid;

                var pluginPath = ResolvePluginDllPath(SafeReadLocation(pluginInfo));
                var version = SafeReadMetadataVersion(pluginInfo);
                if (!string.IsNullOrWhiteSpace(pluginPath))
                {
                    seenPlugins.Add(pluginPath);
                }

                var isCore = IsCorePlugin(pluginPath);
                var isSelf = IsSelf(guid);
                // Enabled means the DLL file exists now, not that it was loaded, so a loaded
                // plugin renamed to .disabled this session shows as disabled.
                var isEnabled = !string.IsNullOrWhiteSpace(pluginPath) && File.Exists(pluginPath);
                var entry = new ModEntry
                {
                    Guid = guid,
                    Name = name,
                    PluginPath = pluginPath,
                    IsEnabled = isEnabled,
                    IsCore = isCore,
                    IsSelf = isSelf,
                    SettingId = BuildSettingId(guid),
                    Version = version,
                };

                // Order matters: a cached version fills a missing one, the result is written back
                // to the cache, and only then is the fetched latest version compared.
                ApplyCachedVersion(entry);
                UpdateCachedVersion(entry);
                ApplyLatestVersion(entry);
                CachedEntries.Add(entry);
            }

            var pluginsDirectory = GetPluginsDirectory();
            if (!string.IsNullOrWhiteSpace(pluginsDirectory) && Directory.Exists(pluginsDirectory))
            {
                IEnumerable<string> disabledFiles;
                try
                {
                    disabledFiles = Directory.EnumerateFiles(pluginsDirectory, "*.dll.disabled", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    logger?.LogWarning("Failed to scan for disabled mods in " + pluginsDirectory + ": " + ex.Message);
                    disabledFiles = Enumerable.Empty<string>();
                }

                foreach (var disabledPath in disabledFiles)
                {
                    // Removes the suffix; "plugins/a/x.dll.disabled" becomes "plugins/a/x.dll".
                    var enabledPath = disabledPath.Substring(0, disabledPath.Length - DisabledExtension.Length);
                    // A disabled copy of a plugin that was loaded this session is already listed
                    // through the chainloader pass.
                    if (seenPlugins.Contains(enabledPath))
                    {
                        continue;
                    }

                    if (CachedEntries.Any(entry => entry != null && string.Equals(entry.PluginPath, enabledPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    AddDiskModEntry(enabledPath, false);
                }

                IEnumerable<string> enabledFiles;
                try
                {
                    enabledFiles = Directory.EnumerateFiles(pluginsDirectory, "*.dll", SearchOption.AllDirectories).ToList();
                }
                catch (Exception ex)
                {
                    logger?.LogWarning("Failed to scan for enabled mods in " + pluginsDirectory + ": " + ex.Message);
                    enabledFiles = Enumerable.Empty<string>();
                }

                foreach (var dllPath in enabledFiles)
                {
                    if (seenPlugins.Contains(dllPath))
                    {
                        continue;
                    }

                    if (CachedEntries.Any(entry => entry != null && string.Equals(entry.PluginPath, dllPath, StringComparison.OrdinalIgnoreCase)))
                    {
                        continue;
                    }

                    var guessedGuid = Path.GetFileNameWithoutExtension(dllPath);
                    // A loose DLL counts only if the version cache knows its path or file name or
                    // its setting id was registered; unknown DLLs are skipped.
                    var seenBefore = VersionCacheByPluginPath.ContainsKey(dllPath) || VersionCacheByDllName.ContainsKey(Path.GetFileName(dllPath)) || RegisteredSettingIds.Contains(BuildSettingId(guessedGuid));
                    if (!seenBefore)
                    {
                        continue;
                    }

                    AddDiskModEntry(dllPath, true);
                }
            }

            // Final order is by display name without regard to case, mixing loaded and disk-only
            // entries; string.Compare sorts null names first.
            CachedEntries.Sort((a, b) => string.Compare(a?.Name, b?.Name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// For files the loader did not load, the GUID and name are guessed from the file name.
        /// ApplyCachedVersion may swap in the cached real GUID, but SettingId stays based on the
        /// file name, and these entries never write to the version cache.
        /// </summary>
        private static void AddDiskModEntry(string enabledPath, bool isEnabled)
        {
            var guessedGuid = Path.GetFileNameWithoutExtension(enabledPath);
            var entry = new ModEntry
            {
                Guid = guessedGuid,
                Name = guessedGuid,
                PluginPath = enabledPath,
                IsEnabled = isEnabled,
                IsCore = IsCorePlugin(enabledPath),
                IsSelf = IsSelfPathOrName(enabledPath, guessedGuid),
                SettingId = BuildSettingId(guessedGuid),
                Version = null,
            };

            ApplyCachedVersion(entry);

            ApplyLatestVersion(entry);
            CachedEntries.Add(entry);
        }

        /// <summary>
        /// Runs only when the entry has no version. A hard-coded override wins over the cache, and
        /// a path match wins over a DLL-name match. A cache hit can also replace the entry's GUID.
        /// </summary>
        private static void ApplyCachedVersion(ModEntry entry)
        {
            if (entry == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(entry.Version))
            {
                return;
            }

            if (TryApplyHardcodedVersionOverride(entry))
            {
                return;
            }

            CachedVersionEntry cached = null;
            if (!string.IsNullOrWhiteSpace(entry.PluginPath))
            {
                VersionCacheByPluginPath.TryGetValue(entry.PluginPath, out cached);
            }

            if (cached == null)
            {
                var dllName = !string.IsNullOrWhiteSpace(entry.PluginPath) ? Path.GetFileName(entry.PluginPath) : null;
                if (!string.IsNullOrWhiteSpace(dllName))
                {
                    VersionCacheByDllName.TryGetValue(dllName, out cached);
                }
            }

            if (cached == null)
            {
                return;
            }

            if (!string.IsNullOrWhiteSpace(cached.Version))
            {
                entry.Version = cached.Version;
            }

            if (!string.IsNullOrWhiteSpace(cached.Guid))
            {
                entry.Guid = cached.Guid;
            }
        }

        /// <summary>
        /// Tries the GUID, then the display name, then the DLL file name without its extension; the
        /// first key found sets the version.
        /// </summary>
        private static bool TryApplyHardcodedVersionOverride(ModEntry entry)
        {
            if (entry == null)
            {
                return false;
            }

            string version;
            if (!string.IsNullOrWhiteSpace(entry.Guid) && HardcodedVersionOverrides.TryGetValue(entry.Guid, out version))
            {
                entry.Version = version;
                return true;
            }

            if (!string.IsNullOrWhiteSpace(entry.Name) && HardcodedVersionOverrides.TryGetValue(entry.Name, out version))
            {
                entry.Version = version;
                return true;
            }

            var dllNameWithoutExt = !string.IsNullOrWhiteSpace(entry.PluginPath) ? Path.GetFileNameWithoutExtension(entry.PluginPath) : null;
            if (!string.IsNullOrWhiteSpace(dllNameWithoutExt) && HardcodedVersionOverrides.TryGetValue(dllNameWithoutExt, out version))
            {
                entry.Version = version;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores the entry under both its path and its DLL name and rewrites the cache file each
        /// time, so one RebuildCache can save once for every loaded plugin that has a version.
        /// </summary>
        private static void UpdateCachedVersion(ModEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.PluginPath) || string.IsNullOrWhiteSpace(entry.Version))
            {
                return;
            }

            var dllName = Path.GetFileName(entry.PluginPath);
            var cacheEntry = new CachedVersionEntry
            {
                PluginPath = entry.PluginPath,
                DllName = dllName,
                Guid = entry.Guid,
                Version = entry.Version,
            };

            VersionCacheByPluginPath[entry.PluginPath] = cacheEntry;
            if (!string.IsNullOrWhiteSpace(dllName))
            {
                VersionCacheByDllName[dllName] = cacheEntry;
            }

            SaveVersionCache();
        }

        /// <summary>
        /// Needs a finished fetch and a plugin path, and looks up by GUID. An unusable latest
        /// version such as "0.0" is ignored. If the installed version is unusable, the latest is
        /// shown in its place, which makes HasUpdate false.
        /// </summary>
        private static void ApplyLatestVersion(ModEntry entry)
        {
            if (entry == null || !versionsLoaded || string.IsNullOrWhiteSpace(entry.PluginPath))
            {
                return;
            }

            string latestVersion = null;
            if (!string.IsNullOrWhiteSpace(entry.Guid))
            {
                lock (VersionsSync)
                {
                    LatestVersionByGuid.TryGetValue(entry.Guid, out latestVersion);
                }
            }

            if (!IsUsableDisplayVersion(latestVersion))
            {
                return;
            }

            if (!IsUsableDisplayVersion(entry.Version))
            {
                entry.Version = latestVersion;
            }

            entry.LatestVersion = latestVersion;
            entry.HasVersionMismatch = IsVersionMismatch(entry.Version, latestVersion);
            // Comparison is numeric per part, so installed "1.2" against latest "1.10" counts as
            // an update, since 2 < 10.
            entry.HasUpdate = IsUpdateAvailable(entry.Version, latestVersion);
        }

        /// <summary>
        /// Every known alias maps to the same listing page, so a true result only says that the
        /// alias names a known mod.
        /// </summary>
        internal static bool TryGetNexusPageUrl(string alias, out string nexusPageUrl)
        {
            nexusPageUrl = null;
            if (string.IsNullOrWhiteSpace(alias))
            {
                return false;
            }

            var aliasMap = BuildNexusAliasMap();
            return aliasMap.TryGetValue(alias.Trim(), out nexusPageUrl) && !string.IsNullOrWhiteSpace(nexusPageUrl);
        }

        internal static List<string> GetNexusAutofillEntries()
        {
            return BuildNexusAliasMap()
                .Keys
                .OrderBy(value => value, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Aliases come from cached names and GUIDs and from every fetched GUID. Keys are
        /// case-insensitive and the first insert wins, so later duplicates are ignored.
        /// </summary>
        private static Dictionary<string, string> BuildNexusAliasMap()
        {
            var aliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < CachedEntries.Count; i++)
            {
                var entry = CachedEntries[i];
                if (entry == null)
                {
                    continue;
                }

                AddNexusAlias(aliases, entry.Name, NexusModsListingUrl);
                AddNexusAlias(aliases, entry.Guid, NexusModsListingUrl);
            }

            lock (VersionsSync)
            {
                foreach (var guid in LatestVersionByGuid.Keys)
                {
                    AddNexusAlias(aliases, guid, NexusModsListingUrl);
                }
            }

            return aliases;
        }

        private static void AddNexusAlias(Dictionary<string, string> aliases, string alias, string nexusPageUrl)
        {
            if (aliases == null || string.IsNullOrWhiteSpace(alias) || string.IsNullOrWhiteSpace(nexusPageUrl))
            {
                return;
            }

            var normalized = alias.Trim();
            if (!aliases.ContainsKey(normalized))
            {
                aliases[normalized] = nexusPageUrl;
            }
        }

        /// <summary>
        /// True only when both versions are non-blank and the installed one compares lower.
        /// </summary>
        private static bool IsUpdateAvailable(string installedVersion, string latestVersion)
        {
            if (string.IsNullOrWhiteSpace(installedVersion) || string.IsNullOrWhiteSpace(latestVersion))
            {
                return false;
            }

            return CompareVersionStrings(installedVersion, latestVersion) < 0;
        }

        /// <summary>
        /// True when both versions are non-blank and compare as different; "1.2" and "1.2.0" count
        /// as equal.
        /// </summary>
        private static bool IsVersionMismatch(string installedVersion, string latestVersion)
        {
            if (string.IsNullOrWhiteSpace(installedVersion) || string.IsNullOrWhiteSpace(latestVersion))
            {
                return false;
            }

            return CompareVersionStrings(installedVersion, latestVersion) != 0;
        }

        /// <summary>
        /// Compares part by part when both versions parse as dotted integers, treating missing
        /// parts as 0; otherwise it falls back to a case-insensitive ordinal string compare. For
        /// example, "v1.2" against "1.2.0" gives [1,2] against [1,2], which is 0; "1.0-beta"
        /// against "1.0" does not parse and compares as text, so it comes out greater.
        /// </summary>
        private static int CompareVersionStrings(string leftVersion, string rightVersion)
        {
            var left = NormalizeVersionText(leftVersion);
            var right = NormalizeVersionText(rightVersion);

            // A blank side becomes null, and string.Compare ranks null below any string.
            if (string.IsNullOrWhiteSpace(left) || string.IsNullOrWhiteSpace(right))
            {
                return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
            }

            if (TryParseComparableVersion(left, out var leftParts) && TryParseComparableVersion(right, out var rightParts))
            {
                var max = Math.Max(leftParts.Count, rightParts.Count);
                for (var i = 0; i < max; i++)
                {
                    var leftValue = i < leftParts.Count ? leftParts[i] : 0;
                    var rightValue = i < rightParts.Count ? rightParts[i] : 0;
                    var comparison = leftValue.CompareTo(rightValue);
                    if (comparison != 0)
                    {
                        return comparison;
                    }
                }

                return 0;
            }

            return string.Compare(left, right, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// TrimStart removes every leading v or V, so "vV1.0" becomes "1.0"; blank input gives
        /// null.
        /// </summary>
        private static string NormalizeVersionText(string version)
        {
            return string.IsNullOrWhiteSpace(version)
                ? null
                : version.Trim().TrimStart('v', 'V');
        }

        /// <summary>
        /// A version is usable unless it is blank or parses as all zeros: "0.0" is not usable,
        /// while "0.1" and non-numeric text such as "beta" are.
        /// </summary>
        private static bool IsUsableDisplayVersion(string version)
        {
            var normalized = NormalizeVersionText(version);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            if (TryParseComparableVersion(normalized, out var parts))
            {
                for (var i = 0; i < parts.Count; i++)
                {
                    if (parts[i] != 0)
                    {
                        return true;
                    }
                }

                return false;
            }

            return true;
        }

        private static bool TryParseComparableVersion(string version, out List<int> parts)
        {
            parts = null;
            if (string.IsNullOrWhiteSpace(version))
            {
                return false;
            }

            var segments = version.Split('.');
            var parsedParts = new List<int>(segments.Length);
            for (var i = 0; i < segments.Length; i++)
            {
                int value;
                if (!int.TryParse(segments[i], out value))
                {
                    return false;
                }

                parsedParts.Add(value);
            }

            while (parsedParts.Count > 1 && parsedParts[parsedParts.Count - 1] == 0)
            {
                parsedParts.RemoveAt(parsedParts.Count - 1);
            }

            parts = parsedParts;
            return true;
        }

        /// <summary>
        /// True when the fetched versions list a newer version for a listed mod with this GUID.
        /// </summary>
        internal static bool TryGetAvailableUpdate(string guid, out string installedVersion, out string latestVersion)
        {
            // Only entries already flagged with an update are considered, so false also covers
            // mods that are unknown or up to date.
            var entry = CachedEntries.FirstOrDefault(candidate => candidate != null && candidate.HasUpdate && string.Equals(candidate.Guid, guid, StringComparison.OrdinalIgnoreCase));
            installedVersion = entry?.Version;
            latestVersion = entry?.LatestVersion;
            return entry != null;
        }

        private static bool TryGetEntryBySettingId(string settingId, out ModEntry entry)
        {
            // Setting ids are compared exactly, as written by BuildSettingId.
            entry = CachedEntries.FirstOrDefault(candidate => candidate != null && string.Equals(candidate.SettingId, settingId, StringComparison.Ordinal));
            return entry != null;
        }

        /// <summary>
        /// Looks up the index the options menu gave the Mods category; -1 means it was never
        /// registered.
        /// </summary>
        private static int GetCategoryIndex()
        {
            var customCategories = ModOptionsMenu.GetCustomCategories();
            for (var i = 0; i < customCategories.Count; i++)
            {
                var entry = customCategories[i];
                if (entry != null &&
                    string.Equals(entry.DisplayName, CategoryName, StringComparison.OrdinalIgnoreCase))
                {
                    return entry.CategoryIndex;
                }
            }

            return -1;
        }

        /// <summary>
        /// The Mods tab and its buttons only appear when at least one entry is neither this plugin
        /// nor a core plugin.
        /// </summary>
        private static bool HasVisibleEntries()
        {
            return CachedEntries.Any(entry => entry != null && !entry.IsSelf && !entry.IsCore);
        }

        /// <summary>
        /// A queued change wins over the state recorded at the last rebuild or rename.
        /// </summary>
        private static bool GetDesiredEnabled(ModEntry entry)
        {
            PendingModState pendingState;
            if (entry != null && !string.IsNullOrWhiteSpace(entry.PluginPath) && PendingStates.TryGetValue(entry.PluginPath, out pendingState))
            {
                return pendingState.DesiredEnabled;
            }

            return entry != null && entry.IsEnabled;
        }

        /// <summary>
        /// Checks only whether the enabled DLL path exists now, ignoring any queued change.
        /// </summary>
        private static bool IsEnabledOnDisk(ModEntry entry)
        {
            return entry != null && !string.IsNullOrWhiteSpace(entry.PluginPath) && File.Exists(entry.PluginPath);
        }

        /// <summary>
        /// Searches by name depth-first, then scans every Button under the menu, including inactive
        /// ones; returns null when neither finds one.
        /// </summary>
        internal static Button FindResetButton(SettingsMenu menu)
        {
            if (menu == null)
            {
                return null;
            }

            var resetTransform = FindChildRecursive(menu.transform, "Reset");
            var reset = resetTransform != null ? resetTransform.GetComponent<Button>() : null;
            if (reset != null)
            {
                return reset;
            }

            return menu.GetComponentsInChildren<Button>(true)
                .FirstOrDefault(button => button != null && string.Equals(button.name, "Reset", StringComparison.Ordinal));
        }

        /// <summary>
        /// Depth-first, pre-order search through inactive children too; the root itself is never
        /// matched, and the first hit is returned.
        /// </summary>
        private static Transform FindChildRecursive(Transform root, string childName)
        {
            if (root == null || string.IsNullOrEmpty(childName))
            {
                return null;
            }

            for (var i = 0; i < root.childCount; i++)
            {
                var child = root.GetChild(i);
                if (string.Equals(child.name, childName, StringComparison.Ordinal))
                {
                    return child;
                }

                var nested = FindChildRecursive(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }

        /// <summary>
        /// Reads the plugin info's Metadata and Name through reflection; a missing property, a
        /// non-string value or any exception gives null.
        /// </summary>
        private static string SafeReadMetadataName(object pluginInfo)
        {
            try
            {
                var metadata = pluginInfo.GetType().GetProperty("Metadata")?.GetValue(pluginInfo, null);
                return metadata?.GetType().GetProperty("Name")?.GetValue(metadata, null) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns Metadata.Version as text through ToString, or null on a missing property or any
        /// exception.
        /// </summary>
        private static string SafeReadMetadataVersion(object pluginInfo)
        {
            try
            {
                var metadata = pluginInfo.GetType().GetProperty("Metadata")?.GetValue(pluginInfo, null);
                var version = metadata?.GetType().GetProperty("Version")?.GetValue(metadata, null);
                return version?.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static string SafeReadLocation(object pluginInfo)
        {
            try
            {
                return pluginInfo.GetType().GetProperty("Location")?.GetValue(pluginInfo, null) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Returns a path that exists as it is. For a ".disabled" location whose enabled file
        /// exists, it returns the enabled path; otherwise it returns the location unchanged even if
        /// the file is missing.
        /// </summary>
        private static string ResolvePluginDllPath(string location)
        {
            if (string.IsNullOrWhiteSpace(location))
            {
                return null;
            }

            if (File.Exists(location))
            {
                return location;
            }

            if (location.EndsWith(DisabledExtension, StringComparison.OrdinalIgnoreCase))
            {
                var enabledCandidate = location.Substring(0, location.Length - DisabledExtension.Length);
                if (File.Exists(enabledCandidate))
                {
                    return enabledCandidate;
                }
            }

            return location;
        }

        /// <summary>
        /// A blank path counts as core, so entries without a file can never be toggled. Slashes are
        /// normalized, so "/BepInEx/core/" matches too.
        /// </summary>
        private static bool IsCorePlugin(string pluginPath)
        {
            if (string.IsNullOrWhiteSpace(pluginPath))
            {
                return true;
            }

            var normalized = pluginPath.Replace('/', '\\');
            return normalized.IndexOf("\\BepInEx\\core\\", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsSelf(string guid)
        {
            return string.Equals(guid, "org.bepinex.plugins.qol_unknown", StringComparison.Ordinal);
        }

        /// <summary>
        /// Disk-only entries have only a guessed GUID, so this plugin itself is recognized by
        /// display name or DLL file name instead.
        /// </summary>
        private static bool IsSelfPathOrName(string pluginPath, string name)
        {
            if (string.Equals(name, "QoL Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (!string.IsNullOrWhiteSpace(pluginPath) && string.Equals(Path.GetFileNameWithoutExtension(pluginPath), "QoL Unknown", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Walks up from each loaded plugin's location and returns the nearest ancestor folder
        /// named "plugins". Returns null when none is found, and RebuildCache then skips both disk
        /// scans.
        /// </summary>
        private static string GetPluginsDirectory()
        {
            foreach (var pair in Chainloader.PluginInfos)
            {
                var location = SafeReadLocation(pair.Value);
                if (string.IsNullOrWhiteSpace(location))
                {
                    continue;
                }

                try
                {
                    var directory = new FileInfo(location).Directory;
                    while (directory != null)
                    {
                        if (string.Equals(directory.Name, "plugins", StringComparison.OrdinalIgnoreCase))
                        {
                            return directory.FullName;
                        }

                        directory = directory.Parent;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Clears both maps before reading, so a failed read leaves them empty. Entries without a
        /// version are dropped, and later duplicates overwrite earlier ones.
        /// </summary>
        private static void LoadVersionCache()
        {
            VersionCacheByPluginPath.Clear();
            VersionCacheByDllName.Clear();

            try
            {
                if (!File.Exists(VersionCachePath))
                {
                    return;
                }

                var parsed = JsonConvert.DeserializeObject<List<CachedVersionEntry>>(File.ReadAllText(VersionCachePath));
                if (parsed == null)
                {
                    return;
                }

                for (var i = 0; i < parsed.Count; i++)
                {
                    var entry = parsed[i];
                    if (entry == null || string.IsNullOrWhiteSpace(entry.Version))
                    {
                        continue;
                    }

                    if (!string.IsNullOrWhiteSpace(entry.PluginPath))
                    {
                        VersionCacheByPluginPath[entry.PluginPath] = entry;
                    }

                    if (!string.IsNullOrWhiteSpace(entry.DllName))
                    {
                        VersionCacheByDllName[entry.DllName] = entry;
                    }
                }
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to load mod version cache: " + ex.Message);
            }
        }

        private static void SaveVersionCache()
        {
            try
            {
                var directory = Path.GetDirectoryName(VersionCachePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Only the path-keyed map is written, so entries known only by DLL name are not
                // saved; the grouping keeps one entry per path, and the output is ordered by DLL
                // name.
                var entries = VersionCacheByPluginPath.Values
                    .Where(entry => entry != null && !string.IsNullOrWhiteSpace(entry.Version))
                    .GroupBy(entry => entry.PluginPath ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
                    .OrderBy(entry => entry.DllName, StringComparer.OrdinalIgnoreCase)
                    .ToList();

                File.WriteAllText(VersionCachePath, JsonConvert.SerializeObject(entries, Formatting.Indented));
            }
            catch (Exception ex)
            {
                logger?.LogWarning("Failed to save mod version cache: " + ex.Message);
            }
        }

        /// <summary>
        /// Lowercases letters and digits, keeps dots and turns every other character into '_':
        /// "com.Foo-Bar" becomes "mods.com.foo_bar".
        /// </summary>
        private static string BuildSettingId(string guid)
        {
            var safe = new string(guid.Select(ch => char.IsLetterOrDigit(ch) || ch == '.' ? char.ToLowerInvariant(ch) : '_').ToArray());
            return "mods." + safe;
        }

        /// <summary>
        /// One row in the Mods tab. IsEnabled tracks the disk state after a rename, while HasUpdate
        /// and LatestVersion are set only once fetched versions exist.
        /// </summary>
        private sealed class ModEntry
        {
            public string Guid;
            public string Name;
            public string PluginPath;
            public bool IsEnabled;
            public bool IsCore;
            public bool IsSelf;
            public string SettingId;
            public string Version;
            public bool HasUpdate;
            public bool HasVersionMismatch;
            public string LatestVersion;

            public bool CanToggle
            {
                // Core plugins, this plugin itself and entries without a DLL path are shown but
                // locked.
                get { return !IsCore && !IsSelf && !string.IsNullOrWhiteSpace(PluginPath); }
            }
        }

        /// <summary>
        /// A rename still waiting to be applied, keyed in PendingStates by PluginPath; Guid is kept
        /// only for log messages.
        /// </summary>
        private sealed class PendingModState
        {
            public string PluginPath;
            public string Guid;
            public bool DesiredEnabled;
        }

        /// <summary>
        /// Shape of one slot in the presets JSON file; a null Entries list is treated as an empty
        /// slot.
        /// </summary>
        private sealed class ModPresetSlot
        {
            public List<ModPresetEntry> Entries { get; set; }
        }

        private sealed class ModPresetEntry
        {
            public string Guid { get; set; }
            public string PluginPath { get; set; }
            public bool Enabled { get; set; }
        }

        /// <summary>
        /// Handles right clicks only, saving the current list into its slot; left clicks are left
        /// to the Button's onClick. Configure must run first, because slot otherwise stays 0.
        /// </summary>
        private sealed class ModPresetClickHandler : MonoBehaviour, IPointerClickHandler
        {
            private int slot;

            public void Configure(int newSlot)
            {
                slot = newSlot;
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData == null || eventData.button != PointerEventData.InputButton.Right)
                {
                    return;
                }

                ModManagementSettings.SavePreset(slot);
            }
        }

        /// <summary>
        /// Shape of one record in the version cache file, indexed both by PluginPath and by
        /// DllName.
        /// </summary>
        private sealed class CachedVersionEntry
        {
            public string PluginPath { get; set; }
            public string DllName { get; set; }
            public string Guid { get; set; }
            public string Version { get; set; }
        }

    }
}
