/*
 * Registers the mod's options with ModOptionsMenu and stores most of their values as PlayerPrefs
 * keys. Initialize runs the registration once. Standard bool, float, int and dropdown definitions
 * get callbacks that write prefs, push values into patcher or manager classes, or do both. Custom
 * rows get binders that rebuild a cloned settings-row template into dropdown, slider, toggle,
 * button or keybind controls, and some rows keep the current selection in closures. Starting stats
 * use -1 as "unset". A one-time migration, run once Settings has loaded, turns values still equal
 * to the old defaults into that unset value. Small accessors let other code read the stack,
 * liquid-container and experimental flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Static holder whose only in-memory state is the initialized flag, the logger and the legacy
    /// starting-stat list; every setting value lives in PlayerPrefs or in the classes the callbacks
    /// forward to.
    /// </summary>
    internal static class QoLModSettings
    {
        /// <summary>
        /// PlayerPrefs key names; the bool settings written in this class store 1 for on and 0 for
        /// off under these keys.
        /// </summary>
        private const string MinigameQoLPrefKey = "Setting_Minigame_QoL";
        private const string SkillPointAllocationPrefKey = "Setting_SkillPointAllocation";
        /// <summary>
        /// Internal, so code outside this class can read the same key the toggle below writes.
        /// </summary>
        internal const string BestToolByEfficiencyPrefKey = "Setting_BestToolByEfficiency";
        private const string UiScalePrefKey = "UIScale";
        private const string ShowFpsPrefKey = "ShowFPSCounter";
        private const string LightIntensityPrefKey = "LightIntensity";
        private const string StartStrPrefKey = "StartSTR";
        private const string StartResPrefKey = "StartRES";
        private const string StartIntPrefKey = "StartINT";
        /// <summary>
        /// Sentinel for "no starting stat chosen"; it is also the int option's minimum and default,
        /// so the control can hold it, and the apply callback deletes the pref rather than storing
        /// it.
        /// </summary>
        private const int StartingStatUnset = -1;
        /// <summary>
        /// Once this pref is 1, MigrateLegacyStartingStats returns at its first check, so the
        /// migration happens at most once per PlayerPrefs store.
        /// </summary>
        private const string StartingStatLegacyMigratedPrefKey = "qol.startingstat.legacy.migrated";
        /// <summary>
        /// These three keys remember which item each density-style row last had selected, so the
        /// row reopens on it; ResetCustomSettingsToDefaults deletes them.
        /// </summary>
        private const string SelectedEntityDensityPrefKey = "SelectedEntityDensityTarget";
        private const string SelectedStructureDensityPrefKey = "SelectedStructureDensityTarget";
        private const string SelectedLayerModifierFrequencyPrefKey = "SelectedLayerModifierFrequencyTarget";
        internal const string ExperimentalFeaturesPrefKey = "ExperimentalFeatures";
        internal const string StackLiquidContainersPrefKey = "qol.game.stackliquidcontainers";
        private const string StackExpandEnabledPrefKey = "qol.game.stackexpandenabled";
        private const string StackExpandKeyPrefKey = "qol.game.stackexpandkey";
        /// <summary>
        /// Id of the custom row and the name given to its SettingKeybind; it is separate from the
        /// two pref keys that hold the row's checkbox state and key.
        /// </summary>
        private const string StackExpandSettingId = "qol.game.stackexpand";
        /// <summary>
        /// UI scale bounds; the formatter shows 0.75 as 75% and 1.5 as 150%.
        /// </summary>
        private const float UiScaleMin = 0.75f;
        private const float UiScaleMax = 1.5f;
        /// <summary>
        /// Upper end of the per-sound volume slider; 1.2 displays as 120%.
        /// </summary>
        private const float SoundOverrideMax = 1.2f;

        /// <summary>
        /// Guards registration so a second Initialize call neither registers the options again nor
        /// subscribes MigrateLegacyStartingStats to SettingsLoaded a second time.
        /// </summary>
        private static bool initialized;
        private static ManualLogSource Logger;
        // setting id paired with the old default value that is migrated to "no value"
        private static readonly List<KeyValuePair<string, int>> LegacyStartingStats = new List<KeyValuePair<string, int>>();

        /// <summary>
        /// Entry point. ModOptionsMenu is set up first, the standard and custom definitions are
        /// registered against it, and the mod management settings are initialized and registered
        /// last.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            // The logger is assigned before the guard, so a repeated call replaces it even though
            // nothing else runs again.
            Logger = logger;

            if (initialized)
            {
                return;
            }

            initialized = true;
            ModOptionsMenu.Initialize(logger);
            RegisterStandardSettings();
            RegisterCustomSettings();
            ModManagementSettings.Initialize(logger);
            ModManagementSettings.RegisterSettings();
        }

        /// <summary>
        /// Each definition receives an id, label, description, menu category, default value and a
        /// callback that is handed the value. Float definitions also take a min and max plus a
        /// formatter for the shown text, and the dropdown takes its list of choices.
        /// </summary>
        private static void RegisterStandardSettings()
        {
            // Default 100 with range 0 to 200. The callback clamps again and stores the result
            // both in AntiGlarePatcher.MasterLightScale and under LightIntensity. It sweeps the
            // lights last, so lights already in the world pick up the new scale.
            ModOptionsMenu.Register(ModOptionDefinition.Float(
                "qol.video.intensity",
                "Intensity",
                "Controls the maximum brightness of in-world lights. Similar to the V6 brightness slider (with a higher range).",
                Setting.SettingCategory.Video,
                100f,
                0f,
                200f,
                value =>
                {
                    AntiGlarePatcher.MasterLightScale = Mathf.Clamp(value, 0f, 200f);
                    PlayerPrefs.SetFloat(LightIntensityPrefKey, AntiGlarePatcher.MasterLightScale);
                    PlayerPrefs.Save();
                    AntiGlarePatcher.SweepAllLights();
                },
                value => $"{Mathf.RoundToInt(Mathf.Clamp(value, 0f, 200f))}%"));

            // Range 0 to 1, shown through FormatPercent, so 0.45 reads as 45%.
            ModOptionsMenu.Register(ModOptionDefinition.Float(
                "qol.video.effects",
                "Effect %",
                "Scales screen effect intensity.",
                Setting.SettingCategory.Video,
                1f,
                0f,
                1f,
                value => AntiGlarePatcher.SetScreenEffectsIntensity(value, true),
                FormatPercent));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.video.antiepilepsy",
                "Anti-Epilepsy",
                "Reduces flashing and strobing effects.",
                Setting.SettingCategory.Video,
                false,
                value => AntiGlarePatcher.SetAntiEpilepsyEnabled(value, true)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.video.camerazoom",
                "Enable zoom in/out",
                "Hold + or - to smoothly zoom the camera in or out (numpad supported). Disables pixel snapping.",
                Setting.SettingCategory.Video,
                false,
                value => CameraZoomPatcher.SetEnabled(value)));

            // The value is clamped to 0.75–1.5 and saved under UIScale before ApplySavedUiScale is
            // called, so the scale is applied right away and stored for later.
            ModOptionsMenu.Register(ModOptionDefinition.Float(
                "qol.video.uiscale",
                "UI Scale",
                "Adjusts UI scale across menus and overlays.",
                Setting.SettingCategory.Video,
                1f,
                UiScaleMin,
                UiScaleMax,
                value =>
                {
                    float scale = Mathf.Clamp(value, UiScaleMin, UiScaleMax);
                    PlayerPrefs.SetFloat(UiScalePrefKey, scale);
                    PlayerPrefs.Save();
                    EnhancedMenuController.ApplySavedUiScale(scale);
                },
                value => $"{Mathf.RoundToInt(Mathf.Clamp(value, UiScaleMin, UiScaleMax) * 100f)}%"));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.video.fpscounter",
                "FPS",
                "Shows the QoL FPS counter overlay.",
                Setting.SettingCategory.Video,
                false,
                value =>
                {
                    // The FPS flag is saved as 1 or 0 and then passed to the controller's static
                    // setter.
                    PlayerPrefs.SetInt(ShowFpsPrefKey, value ? 1 : 0);
                    PlayerPrefs.Save();
                    EnhancedMenuController.SetFpsCounterEnabledStatic(value);
                }));

            // This toggle and most that follow pass the value straight to a patcher or manager and
            // write no PlayerPrefs in this class.
            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.pauseonunfocus",
                "Pause on application unfocus",
                "Pauses the game when the application loses focus.",
                Setting.SettingCategory.Mechanics,
                false,
                value => EnhancedMenuController.SetPauseOnUnfocusEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.v6ilmenite",
                "V6 Titanium Generation",
                "Makes Ilmenite generate in earlier layers, similar to V6.",
                Setting.SettingCategory.Mechanics,
                false,
                value => IlmeniteWorldGenPatcher.SetEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.nanotechrealtime",
                "Real-time Nano-tech scanner",
                "Changes the nano-tech scanner arrow to point toward the chip from your position, flipping when you pass it.",
                Setting.SettingCategory.Mechanics,
                false,
                value => NanoTechScannerPatcher.SetEnabled(value)));

            // One of the toggles that default to on.
            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.safespawn",
                "Safe layer spawn",
                "Locates a safe open spawn point upon starting a new layer.",
                Setting.SettingCategory.Mechanics,
                true,
                value => SafeSpawnPatcher.SetEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.skipexitanimation",
                "Skip exit animation",
                "Instantly returns to the main menu on exit without playing the exit animation.",
                Setting.SettingCategory.Mechanics,
                false,
                value => ExitConfirmationPatcher.SetSkipExitAnimationEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.autosaveonexit",
                "Autosave on exit",
                "Updates the autosave slot when using save-and-exit.",
                Setting.SettingCategory.Mechanics,
                false,
                value => SaveManager.SetAutosaveOnExitEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.indepthautosave",
                "In-depth Autosaving",
                "Autosaves save the full world state. Enabling this may cause stutters for lower end devices. Experimental.",
                Setting.SettingCategory.Mechanics,
                false,
                value => SaveManager.SetInDepthAutosaveEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.deleteautosaveondeath",
                "Delete autosave on death",
                "Deletes the autosave slot once the death screen is reached.",
                Setting.SettingCategory.Mechanics,
                false,
                value => SaveManager.SetDeleteAutosaveOnDeathEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.disableradline",
                "Disable radline",
                "Prevents the radline from appearing, even if already active.",
                Setting.SettingCategory.Mechanics,
                false,
                value => RadlinePatcher.SetDisabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.disablelineofsight",
                "Disable unchipped line of sight",
                "Disables line of sight in unchipped. Woah.",
                Setting.SettingCategory.Mechanics,
                false,
                value => LineOfSightPatcher.SetLineOfSightDisabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.emetophobia",
                "Emetophobia",
                "Prevents vomit and blood vomit visuals, particles, and text. Stat loss is preserved.",
                Setting.SettingCategory.Mechanics,
                false,
                value => EmetophobiaPatcher.SetEnabled(value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.achievementswithcheats",
                "Keep achievements with console commands",
                "Allows achievements to keep unlocking after using console/cheat commands, instead of disabling them for the rest of the session.",
                Setting.SettingCategory.Mechanics,
                false,
                value => AchievementCheatsPatcher.SetEnabled(value)));

            // This toggle and the next two only store 1 or 0 under their pref key; nothing else is
            // called, so the change reaches only code that reads the key.
            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.minigameqol",
                "Faster minigames",
                "Makes lockpicking faster and shortens keypad codes to 5-9 digits.",
                Setting.SettingCategory.Mechanics,
                false,
                value =>
                {
                    PlayerPrefs.SetInt(MinigameQoLPrefKey, value ? 1 : 0);
                    PlayerPrefs.Save();
                }));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.skillallocation",
                "Skill point allocation",
                "Enables the QoL skill allocation adjustments for starting stats.",
                Setting.SettingCategory.Mechanics,
                true,
                value =>
                {
                    PlayerPrefs.SetInt(SkillPointAllocationPrefKey, value ? 1 : 0);
                    PlayerPrefs.Save();
                }));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.besttoolefficiency",
                "Use best tool by efficiency",
                "Crafting selects the most efficient tool rather than the first one found.",
                Setting.SettingCategory.Mechanics,
                true,
                value =>
                {
                    PlayerPrefs.SetInt(BestToolByEfficiencyPrefKey, value ? 1 : 0);
                    PlayerPrefs.Save();
                }));

            // These two toggles switch QoLModuleManager modules by id instead of calling a
            // patcher.
            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.additionalrecipes",
                "Additional Recipe Options",
                "Shows the bookmark and uncrafted recipe buttons in the crafting menu.",
                Setting.SettingCategory.Mechanics,
                true,
                value => QoLModuleManager.SetEnabled("qol_craft_uncrafted", value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.containerscroll",
                "Container Scroll",
                "Adds scroll wheel support to containers.",
                Setting.SettingCategory.Mechanics,
                true,
                value => QoLModuleManager.SetEnabled("qol_ui_scroll", value)));

            ModOptionsMenu.Register(ModOptionDefinition.Bool(
                "qol.game.categorytint",
                "Automatically color-code items by type",
                "Tints inventory slots a light color based on item category (tool, medicine, food, etc.). Manual color-codes and favourites keep their color.",
                Setting.SettingCategory.Mechanics,
                false,
                value => MiscPatches.SetCategoryTintEnabled(value)));

            // Default index 0 ("off"). The callback stores the chosen index (0 off, 1 items, 2
            // blocks, 3 both) using the option id itself as the pref key.
            // ResetCustomSettingsToDefaults deletes that same literal key.
            ModOptionsMenu.Register(ModOptionDefinition.Dropdown(
                "qol.game.preventcreaturegriefing",
                "Prevent Creature Griefing",
                "Prevents certain creatures from causing world damage, excluding the elder thornback.",
                Setting.SettingCategory.Mechanics,
                0,
                new[] { new ModDropdownChoice("off", "Off"), new ModDropdownChoice("items", "Items"), new ModDropdownChoice("blocks", "Blocks"), new ModDropdownChoice("both", "Items and Blocks") },
                value =>
                {
                    PlayerPrefs.SetInt("qol.game.preventcreaturegriefing", value);
                    PlayerPrefs.Save();
                }));

            // The last argument is each stat's legacy default (STR 9, RES 8, INT 7); the migration
            // resets only stored values equal to these.
            RegisterStartingStat("qol.game.skillallocation.str", "Starting STR", StartStrPrefKey, 9);
            RegisterStartingStat("qol.game.skillallocation.res", "Starting RES", StartResPrefKey, 8);
            RegisterStartingStat("qol.game.skillallocation.int", "Starting INT", StartIntPrefKey, 7);

            // The migration is subscribed to SettingsLoaded and also called at once. If
            // Settings.settings is still null, the immediate call returns early, and the migrated
            // pref keeps later loads from repeating it.
            ModOptionsMenu.SettingsLoaded += MigrateLegacyStartingStats;
            MigrateLegacyStartingStats();
        }

        // stats are plain ints, -1 means "leave at the character's default"
        private static void RegisterStartingStat(string id, string label, string prefKey, int legacyDefault)
        {
            // An int option from -1 to 20 with -1 as default, so a fresh install starts with no
            // stored stat.
            var definition = ModOptionDefinition.Int(
                id,
                label,
                "Sets the starting stat value used by the QoL skill allocation patch. Leave blank to use the character's default stats.",
                Setting.SettingCategory.Mechanics,
                StartingStatUnset,
                StartingStatUnset,
                20,
                value =>
                {
                    // Any negative value deletes the pref, so readers of the key find nothing.
                    // Other values are clamped to 0–20 before saving.
                    if (value < 0)
                    {
                        PlayerPrefs.DeleteKey(prefKey);
                    }
                    else
                    {
                        PlayerPrefs.SetInt(prefKey, Mathf.Clamp(value, 0, 20));
                    }

                    PlayerPrefs.Save();
                });
            // Replaces the default int row binding with the blank-aware input, matching the
            // description's "leave blank" wording for the -1 value.
            definition.IntRowBinder = ModOptionsMenu.BindBlankAwareIntInput;
            // The id is recorded with its old default before registering, so the migration can
            // look the setting up by id later.
            LegacyStartingStats.Add(new KeyValuePair<string, int>(id, legacyDefault));
            ModOptionsMenu.Register(definition);
        }

        // runs once: only values that exactly match the legacy defaults are
        // reset to "no value"
        private static void MigrateLegacyStartingStats()
        {
            // Skips while Settings has not loaded, and skips for good once the migrated flag reads
            // 1.
            if (Settings.settings == null || PlayerPrefs.GetInt(StartingStatLegacyMigratedPrefKey, 0) == 1)
            {
                return;
            }

            // The flag is saved before the loop, so a setting that Settings.Get cannot find (null)
            // is skipped now and never revisited.
            PlayerPrefs.SetInt(StartingStatLegacyMigratedPrefKey, 1);
            PlayerPrefs.Save();

            bool changed = false;
            for (int i = 0; i < LegacyStartingStats.Count; i++)
            {
                var setting = Settings.Get<SettingInt>(LegacyStartingStats[i].Key);
                if (setting == null)
                {
                    continue;
                }

                // Only an exact match is reset. With STR's legacy default of 9, a stored 9 becomes
                // -1 while a stored 10 is kept.
                if (setting.value == LegacyStartingStats[i].Value)
                {
                    setting.SetValue(StartingStatUnset);
                    // Apply follows SetValue so the new -1 takes effect and does not merely sit in
                    // the setting object.
                    setting.Apply();
                    changed = true;
                }
            }

            // Settings are written to disk only when at least one stat was reset.
            if (changed)
            {
                Settings.SaveSettings();
            }
        }

        private static void RegisterCustomSettings()
        {
            // Custom rows give only a template prefab path plus a Binder; the binder receives the
            // instantiated row and rebuilds its children. IsVisible, where set, is a predicate
            // that decides whether the row is shown.
            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = "qol.game.downloadlocale",
                Label = "Download Locale",
                Description = "Downloads and installs additional locale files from the locale repository. Warning: WILL RESET THE LAYER IF USED IN-GAME",
                Category = Setting.SettingCategory.Controls,
                TemplateResourcePath = "Special/GameSettingFloat",
                Binder = BindLocaleRow
            });

            // The entity, structure and layer modifier rows all use the float template, which
            // BindDensityRow turns into a dropdown plus slider.
            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = "qol.game.entitydensity",
                Label = "Individual Entity Density",
                Description = "Adjust any entity's spawn multiplier.",
                Category = Setting.SettingCategory.Mechanics,
                TemplateResourcePath = "Special/GameSettingFloat",
                Binder = BindEntityDensityRow
            });

            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = "qol.game.structuredensity",
                Label = "Individual Structure Density",
                Description = "Adjust any structure's spawn multiplier.",
                Category = Setting.SettingCategory.Mechanics,
                TemplateResourcePath = "Special/GameSettingFloat",
                Binder = BindStructureDensityRow
            });

            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = "qol.game.layermodifierdensity",
                Label = "Layer Modifier Frequency",
                Description = "Adjust the frequency of layer modifiers.",
                Category = Setting.SettingCategory.Mechanics,
                TemplateResourcePath = "Special/GameSettingFloat",
                Binder = BindLayerModifierFrequencyRow
            });

            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = "qol.audio.soundoverride",
                Label = "Individual Sound Overrides",
                Description = "Adjust the volume of any specific sound",
                Category = Setting.SettingCategory.Audio,
                TemplateResourcePath = "Special/GameSettingFloat",
                Binder = BindSoundOverrideRow
            });

            // Shown only while the ExperimentalFeatures pref is 1.
            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = "qol.game.discordpresence",
                Label = "Discord Presence",
                Description = "Edit Discord Rich Presence templates for details, state, and image tooltips.",
                Category = Setting.SettingCategory.Mechanics,
                TemplateResourcePath = "Special/GameSettingInput",
                Binder = BindDiscordPresenceRow,
                IsVisible = AreExperimentalFeaturesEnabled
            });

            // The row id doubles as the pref key the toggle writes and
            // StackLiquidContainersEnabled reads.
            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = StackLiquidContainersPrefKey,
                Label = "Stack Liquid Containers",
                Description = "Groups same-type bottles and canteens into a single container slot even when their fill levels differ. Hover the stack to reveal each container.",
                Category = Setting.SettingCategory.Mechanics,
                TemplateResourcePath = "Special/GameSettingBool",
                Binder = BindStackLiquidContainersRow,
                IsVisible = IsContainerStackingEnabled
            });

            ModOptionsMenu.RegisterCustom(new ModCustomSettingDefinition
            {
                Id = StackExpandSettingId,
                Label = "Hold Key to Expand Stacks",
                Description = "Adds a checkbox and a keybind. With the checkbox on, a stack only opens while you hold that key instead of on plain hover.",
                Category = Setting.SettingCategory.Mechanics,
                TemplateResourcePath = "Special/GameSettingInput",
                Binder = BindStackExpandRow,
                IsVisible = IsContainerStackingEnabled
            });
        }

        internal static bool StackExpandEnabled()
        {
            // Off unless the pref holds exactly 1; a missing key reads as 0.
            return PlayerPrefs.GetInt(StackExpandEnabledPrefKey, 0) == 1;
        }

        internal static KeyCode StackExpandKey()
        {
            // The key is stored as the KeyCode's int value; with no pref saved, it reads as
            // LeftControl.
            return (KeyCode)PlayerPrefs.GetInt(StackExpandKeyPrefKey, (int)KeyCode.LeftControl);
        }

        // when the toggle is on, a stack only opens while the chosen key is held
        internal static bool StackExpandAllowed()
        {
            // Always true while the feature is off. When it is on with the default key, expansion
            // is allowed only while ModKeybinds reports LeftControl held.
            return !StackExpandEnabled() || ModKeybinds.Held(StackExpandKey());
        }

        // a toggle plus a button that captures one key for ModKeybinds to poll
        private static void BindStackExpandRow(GameObject row)
        {
            // Expects the input template to have the label at child 0 and a Button at child 1; if
            // there is no button, the row is left as the template built it.
            var button = row.transform.childCount > 1 ? row.transform.GetChild(1).GetComponent<Button>() : null;
            if (button == null)
            {
                return;
            }

            // A SettingKeybind built locally for this row holds the current key; its apply
            // callback is what saves a newly captured key.
            var keybind = new SettingKeybind
            {
                name = StackExpandSettingId,
                category = Setting.SettingCategory.Mechanics,
                value = StackExpandKey()
            };
            // The closure reads keybind.value when it runs, so it saves whatever key was last put
            // into the object, not the one it started with.
            keybind.apply = () =>
            {
                PlayerPrefs.SetInt(StackExpandKeyPrefKey, (int)keybind.value);
                PlayerPrefs.Save();
            };

            // The label is pinned to the left edge, 14px in and 320px wide, which leaves the right
            // side free for the button and checkbox.
            var label = row.transform.GetChild(0).GetComponent<RectTransform>();
            if (label != null)
            {
                label.anchorMin = new Vector2(0f, 0.5f);
                label.anchorMax = new Vector2(0f, 0.5f);
                label.pivot = new Vector2(0f, 0.5f);
                label.sizeDelta = new Vector2(320f, label.sizeDelta.y);
                label.anchoredPosition = new Vector2(14f, 0f);
            }

            // The key button is pinned to the right edge, 20px in and 120px wide.
            var buttonRect = button.GetComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(1f, 0.5f);
            buttonRect.anchorMax = new Vector2(1f, 0.5f);
            buttonRect.pivot = new Vector2(1f, 0.5f);
            buttonRect.sizeDelta = new Vector2(120f, buttonRect.sizeDelta.y);
            buttonRect.anchoredPosition = new Vector2(-20f, 0f);

            // The button text starts as the stored key's display string.
            TextMeshProUGUI keyText = button.GetComponentInChildren<TextMeshProUGUI>();
            if (keyText != null)
            {
                keyText.text = keybind.GetDisplayString();
            }

            // Listeners the template brought along are removed first, so a click only starts this
            // capture.
            button.onClick.RemoveAllListeners();
            // Each click starts KeybindCombos.Capture as a coroutine on SharedCoroutineStarter,
            // with the keybind and its text label passed along.
            button.onClick.AddListener(() => SharedCoroutineStarter.StartCoroutine(KeybindCombos.Capture(keybind, keyText)));

            // the enable checkbox sits to the left of the right-aligned keybind button
            var enableToggle = CreateInlineToggle(row.transform);
            // Without the inline toggle, the keybind button still works, but there is no checkbox,
            // so the enabled flag keeps whatever is stored.
            if (enableToggle == null)
            {
                return;
            }

            var toggleRect = enableToggle.GetComponent<RectTransform>();
            toggleRect.anchorMin = new Vector2(1f, 0.5f);
            toggleRect.anchorMax = new Vector2(1f, 0.5f);
            toggleRect.pivot = new Vector2(1f, 0.5f);
            toggleRect.sizeDelta = new Vector2(30f, 30f);
            // -152 is the button's 20px offset plus its 120px width plus a 12px gap, so the 30px
            // checkbox sits just left of the button.
            toggleRect.anchoredPosition = new Vector2(-152f, 0f);

            var toggleLabel = enableToggle.GetComponentInChildren<TextMeshProUGUI>(true);
            if (toggleLabel != null)
            {
                // The checkbox's own text is cleared because the row label already names the
                // setting.
                toggleLabel.text = string.Empty;
            }

            // Clear, then set without notify, then subscribe: showing the stored state this way
            // never triggers a write back to PlayerPrefs.
            enableToggle.onValueChanged.RemoveAllListeners();
            enableToggle.SetIsOnWithoutNotify(StackExpandEnabled());
            enableToggle.onValueChanged.AddListener(isOn =>
            {
                PlayerPrefs.SetInt(StackExpandEnabledPrefKey, isOn ? 1 : 0);
                PlayerPrefs.Save();
            });
        }

        /// <summary>
        /// Builds a bare Toggle by instantiating the bool row template under parent and keeping
        /// only its child 1. Returns null if Utils.Create gives nothing.
        /// </summary>
        private static Toggle CreateInlineToggle(Transform parent)
        {
            GameObject template = Utils.Create("Special/GameSettingBool", parent);
            if (template == null)
            {
                return null;
            }

            // hide the template's label, keep only the toggle and drop the rest
            template.transform.GetChild(0).gameObject.SetActive(false);
            // Child 1 is moved onto parent without keeping its world position, so the caller's
            // anchors apply in parent space.
            Transform toggleChild = template.transform.GetChild(1);
            toggleChild.SetParent(parent, false);
            // Object.Destroy is deferred to the end of the frame, and the toggle has already left
            // the template by then, so only the template and its label go.
            UnityEngine.Object.Destroy(template);

            return toggleChild.GetComponent<Toggle>();
        }

        internal static bool StackLiquidContainersEnabled()
        {
            return PlayerPrefs.GetInt(StackLiquidContainersPrefKey, 0) == 1;
        }

        // when the container stacking module is off none of the stack settings are shown
        private static bool IsContainerStackingEnabled()
        {
            // Visibility for both stack rows follows the "qol_inv_stacking" module state.
            return QoLModuleManager.IsEnabled("qol_inv_stacking");
        }

        private static void BindStackLiquidContainersRow(GameObject row)
        {
            // Child 1 of the bool template holds the Toggle; the row is left unchanged if it has
            // none.
            var toggle = row.transform.GetChild(1).GetComponent<Toggle>();
            if (toggle == null)
            {
                return;
            }

            // Same clear, set-silently, subscribe order as the expand checkbox, so binding does
            // not rewrite the pref.
            toggle.onValueChanged.RemoveAllListeners();
            toggle.SetIsOnWithoutNotify(StackLiquidContainersEnabled());
            toggle.onValueChanged.AddListener(isOn =>
            {
                PlayerPrefs.SetInt(StackLiquidContainersPrefKey, isOn ? 1 : 0);
                PlayerPrefs.Save();

                // repopulate an open container in place so the new layout shows at once
                var camera = PlayerCamera.main;
                // An open container is repopulated only when the camera exists, the container menu
                // is active and a container is set; otherwise only the pref changes here.
                if (camera != null && camera.containerMenu != null && camera.containerMenu.activeSelf && camera.currentContainer != null)
                {
                    camera.RepopulateContainer();
                }
            });
        }

        internal static bool AreExperimentalFeaturesEnabled()
        {
            return PlayerPrefs.GetInt(ExperimentalFeaturesPrefKey, 0) == 1;
        }

        internal static bool ToggleExperimentalFeatures()
        {
            // Flips the stored flag and returns the new state. With no pref saved it reads 0, so
            // the first call stores 1 and returns true.
            bool enabled = !AreExperimentalFeaturesEnabled();
            PlayerPrefs.SetInt(ExperimentalFeaturesPrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            return enabled;
        }

        internal static void ResetCustomSettingsToDefaults()
        {
            // Only the custom rows' own keys are removed here. Options registered through
            // ModOptionsMenu, the starting stats and the experimental flag are left untouched.
            PlayerPrefs.DeleteKey(SelectedEntityDensityPrefKey);
            PlayerPrefs.DeleteKey(SelectedStructureDensityPrefKey);
            PlayerPrefs.DeleteKey(SelectedLayerModifierFrequencyPrefKey);
            PlayerPrefs.DeleteKey(StackLiquidContainersPrefKey);
            PlayerPrefs.DeleteKey(StackExpandEnabledPrefKey);
            PlayerPrefs.DeleteKey(StackExpandKeyPrefKey);
            PlayerPrefs.DeleteKey("qol.game.preventcreaturegriefing");

            // Multipliers and sound overrides live in their managers, so clearing the prefs alone
            // would leave them in effect; each manager is reset as well.
            EntitySpawnManager.ResetMultipliers();
            StructureSpawnManager.ResetMultipliers();
            LayerModifierPatcher.ResetMultipliers();
            AudioSafetyPatcher.ClearAllOverrides();
            // A single Save after all deletes and resets.
            PlayerPrefs.Save();
        }

        private static void BindDiscordPresenceRow(GameObject row)
        {
            // Reuses the input template: the row is set to 40px tall and the label gets 420px on
            // the left.
            var rowRect = row.GetComponent<RectTransform>();
            if (rowRect != null)
            {
                rowRect.sizeDelta = new Vector2(rowRect.sizeDelta.x, 40f);
            }

            var label = row.transform.GetChild(0).GetComponent<RectTransform>();
            if (label != null)
            {
                label.anchorMin = new Vector2(0f, 0.5f);
                label.anchorMax = new Vector2(0f, 0.5f);
                label.pivot = new Vector2(0f, 0.5f);
                label.sizeDelta = new Vector2(420f, label.sizeDelta.y);
                label.anchoredPosition = new Vector2(14f, 0f);
            }

            // Child 1 must be a Button; it becomes an "Edit" button that opens
            // DiscordPresenceEditor and holds no value of its own.
            var editButton = row.transform.GetChild(1).GetComponent<Button>();
            if (editButton == null)
            {
                return;
            }

            var buttonRect = editButton.GetComponent<RectTransform>();
            if (buttonRect != null)
            {
                buttonRect.anchorMin = new Vector2(1f, 0.5f);
                buttonRect.anchorMax = new Vector2(1f, 0.5f);
                buttonRect.pivot = new Vector2(1f, 0.5f);
                buttonRect.sizeDelta = new Vector2(120f, buttonRect.sizeDelta.y);
                buttonRect.anchoredPosition = new Vector2(-20f, 0f);
            }

            TextMeshProUGUI buttonText = editButton.GetComponentInChildren<TextMeshProUGUI>();
            if (buttonText != null)
            {
                buttonText.text = "Edit";
            }

            editButton.onClick.RemoveAllListeners();
            editButton.onClick.AddListener(DiscordPresenceEditor.Open);
        }

        private static void BindLocaleRow(GameObject row)
        {
            // Reuses the float template; its slider at child 1 is required but is hidden rather
            // than used.
            var originalSlider = row.transform.GetChild(1).GetComponent<Slider>();
            if (originalSlider == null)
            {
                return;
            }

            // Lays the row out like the density rows before hiding the slider, so the value text
            // at child 2 sits where it will serve as the status line.
            PrepareInlineSelectorRow(row);
            originalSlider.gameObject.SetActive(false);

            TextMeshProUGUI statusText = row.transform.GetChild(2).GetComponent<TextMeshProUGUI>();
            if (statusText != null)
            {
                statusText.alignment = TextAlignmentOptions.MidlineRight;
                statusText.text = "Waiting...";
            }

            // The dropdown starts disabled with a placeholder entry until the fetch callback runs.
            var dropdown = CreateInlineDropdown(row.transform);
            dropdown.ClearOptions();
            dropdown.AddOptions(new List<string> { "Fetching List..." });
            dropdown.interactable = false;

            // A local copy of the status text is taken for the nested callbacks to close over.
            TextMeshProUGUI status = statusText;
            // FetchLocaleList runs as a coroutine and reports success through the callback. The
            // Unity null check on dropdown covers the row being destroyed before the fetch
            // finished.
            SharedCoroutineStarter.StartCoroutine(LocaleDownloader.FetchLocaleList(success =>
            {
                if (dropdown == null)
                {
                    return;
                }

                // Options are cleared on both paths, so the placeholder never stays alongside the
                // result.
                dropdown.ClearOptions();
                if (!success)
                {
                    dropdown.AddOptions(new List<string> { "Connection Error" });
                    if (status != null)
                    {
                        status.text = "Failed to reach GitHub";
                    }

                    return;
                }

                // Index 0 is a prompt, so AvailableLocales[i] sits at dropdown index i + 1. An
                // entry gets " (Installed)" when its FileName already exists under the data path's
                // Lang folder.
                List<string> options = new List<string> { "Select Language..." };
                foreach (var remote in LocaleDownloader.AvailableLocales)
                {
                    string suffix = System.IO.File.Exists(System.IO.Path.Combine(Application.dataPath, "Lang", remote.FileName))
                        ? " (Installed)"
                        : string.Empty;
                    options.Add(remote.Name + suffix);
                }

                dropdown.AddOptions(options);
                dropdown.interactable = true;
                if (status != null)
                {
                    status.text = " ";
                }

                // This listener is added only after a successful fetch, so the dropdown ignores
                // picks until the list is real.
                dropdown.onValueChanged.RemoveAllListeners();
                dropdown.onValueChanged.AddListener(index =>
                {
                    // The prompt or any index past the list does nothing. With three locales,
                    // index 3 picks AvailableLocales[2].
                    if (index <= 0 || index - 1 >= LocaleDownloader.AvailableLocales.Count)
                    {
                        return;
                    }

                    var chosen = LocaleDownloader.AvailableLocales[index - 1];
                    // Disabled during the download so no second choice can start another install
                    // until the completion callback re-enables it.
                    dropdown.interactable = false;
                    if (status != null)
                    {
                        status.text = "Downloading " + chosen.Name + "...";
                    }

                    // Runs when DownloadAndInstall invokes its callback with the language code;
                    // then the status is updated, the dropdown re-enabled and the game switched to
                    // that language.
                    SharedCoroutineStarter.StartCoroutine(LocaleDownloader.DownloadAndInstall(chosen, langCode =>
                    {
                        if (status != null)
                        {
                            status.text = "Installed " + langCode;
                        }

                        dropdown.interactable = true;
                        // Returns the dropdown to the prompt without re-entering this listener,
                        // which would otherwise start another download.
                        dropdown.SetValueWithoutNotify(0);
                        Locale.ChangeLanguage(langCode);
                    }));
                });
            }));
        }

        private static void BindEntityDensityRow(GameObject row)
        {
            // Entities use their raw names as labels and a 0–5 range, so the slider top reads
            // 500%.
            BindDensityRow(
                row,
                EntitySpawnManager.GetAllEntities(),
                SelectedEntityDensityPrefKey,
                entity => entity,
                entity => EntitySpawnManager.GetMultiplier(entity),
                (entity, value) => EntitySpawnManager.SetMultiplier(entity, value),
                0f,
                5f,
                FormatPercentExtended);
        }

        private static void BindStructureDensityRow(GameObject row)
        {
            // Labels keep only the text after the last '/', so "a/b/crate" shows as "crate". With
            // no slash, LastIndexOf gives -1 and the whole name is kept. The range is 0–3, so 3
            // reads 300%.
            BindDensityRow(
                row,
                StructureSpawnManager.GetAllStructures(),
                SelectedStructureDensityPrefKey,
                structure => structure.Substring(structure.LastIndexOf('/') + 1),
                structure => StructureSpawnManager.GetMultiplier(structure),
                (structure, value) => StructureSpawnManager.SetMultiplier(structure, value),
                0f,
                3f,
                value => FormatPercentExtended(value, 3f));
        }

        private static void BindLayerModifierFrequencyRow(GameObject row)
        {
            // Layer modifiers use their raw names as labels and the same 0–5 range as entities.
            BindDensityRow(
                row,
                LayerModifierPatcher.ModifierNames,
                SelectedLayerModifierFrequencyPrefKey,
                modifier => modifier,
                modifier => LayerModifierPatcher.GetMultiplier(modifier),
                (modifier, value) => LayerModifierPatcher.SetMultiplier(modifier, value),
                0f,
                5f,
                FormatPercentExtended);
        }

        /// <summary>
        /// Turns a float template row into an item picker plus slider. The dropdown chooses an
        /// item, the slider edits that item's value through getValue and setValue, and the chosen
        /// item's name is remembered under selectedItemPrefKey.
        /// </summary>
        private static void BindDensityRow(
            GameObject row,
            IList<string> items,
            string selectedItemPrefKey,
            Func<string, string> labelSelector,
            Func<string, float> getValue,
            Action<string, float> setValue,
            float minValue,
            float maxValue,
            Func<float, string> formatter)
        {
            // Child 1 must be a Slider; it is kept and reused as the value editor.
            var originalSlider = row.transform.GetChild(1).GetComponent<Slider>();
            if (originalSlider == null)
            {
                return;
            }

            PrepareInlineSelectorRow(row);

            // Drops blank names, removes exact duplicates and sorts case-insensitively by label.
            // This one list backs both the options and the index lookup, so dropdown index i maps
            // to orderedItems[i - 1].
            var orderedItems = items
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Distinct(StringComparer.Ordinal)
                .OrderBy(labelSelector, StringComparer.OrdinalIgnoreCase)
                .ToList();

            // The range is set before any value is shown, and the slider stays disabled until an
            // item is chosen.
            originalSlider.minValue = minValue;
            originalSlider.maxValue = maxValue;
            originalSlider.interactable = false;

            TextMeshProUGUI sliderValueText = row.transform.GetChild(2).GetComponent<TextMeshProUGUI>();
            if (sliderValueText != null)
            {
                sliderValueText.text = "-";
            }

            var dropdown = CreateInlineDropdown(row.transform);
            dropdown.ClearOptions();
            dropdown.AddOptions(new List<string> { "Select..." });
            dropdown.AddOptions(orderedItems.Select(labelSelector).ToList());

            // selectedItem is shared by clearSelection, the dropdown listener and the slider
            // listener that the dropdown listener installs.
            string selectedItem = null;
            // Returns the row to its unselected look: no slider listener, disabled slider at
            // minValue, "-" as text.
            Action clearSelection = () =>
            {
                selectedItem = null;
                originalSlider.onValueChanged.RemoveAllListeners();
                originalSlider.interactable = false;
                originalSlider.SetValueWithoutNotify(minValue);

                if (sliderValueText != null)
                {
                    sliderValueText.text = "-";
                }
            };

            dropdown.onValueChanged.RemoveAllListeners();
            dropdown.onValueChanged.AddListener(index =>
            {
                // The previous item's slider listener is removed before either branch, so at most
                // one item's setter is ever wired.
                originalSlider.onValueChanged.RemoveAllListeners();

                // Choosing the prompt, or an out-of-range index, forgets the stored selection.
                if (index <= 0 || index - 1 >= orderedItems.Count)
                {
                    PlayerPrefs.DeleteKey(selectedItemPrefKey);
                    PlayerPrefs.Save();
                    clearSelection();
                    return;
                }

                // The item's name, not its label, is stored, so the lookup below matches it again
                // after reopening.
                selectedItem = orderedItems[index - 1];
                PlayerPrefs.SetString(selectedItemPrefKey, selectedItem);
                PlayerPrefs.Save();

                // The stored value is clamped for display only. A structure multiplier of 4 shows
                // as 3 and 300%, and nothing is written back unless the user moves the slider.
                float value = Mathf.Clamp(getValue(selectedItem), minValue, maxValue);
                originalSlider.interactable = true;
                // Set without notify so showing the value does not call setValue.
                originalSlider.SetValueWithoutNotify(value);
                if (sliderValueText != null)
                {
                    sliderValueText.text = formatter(value);
                }

                // Each move clamps the value, passes it to setValue for the item chosen above, and
                // saves PlayerPrefs.
                originalSlider.onValueChanged.AddListener(newValue =>
                {
                    float clampedValue = Mathf.Clamp(newValue, minValue, maxValue);
                    setValue(selectedItem, clampedValue);
                    PlayerPrefs.Save();

                    if (sliderValueText != null)
                    {
                        sliderValueText.text = formatter(clampedValue);
                    }
                });
            });

            // On bind, the stored name is looked up by exact match. If found at orderedItems[4],
            // the dropdown is set to index 5 silently and the listener is invoked by hand, so the
            // slider is wired exactly as for a user pick.
            string storedSelection = PlayerPrefs.GetString(selectedItemPrefKey, string.Empty);
            int selectedIndex = orderedItems.FindIndex(item => string.Equals(item, storedSelection, StringComparison.Ordinal));
            if (selectedIndex >= 0)
            {
                dropdown.SetValueWithoutNotify(selectedIndex + 1);
                dropdown.onValueChanged.Invoke(selectedIndex + 1);
            }
            else
            {
                // An empty or no-longer-listed stored name leaves the row unselected; the pref
                // itself is not deleted here.
                clearSelection();
            }
        }

        private static void BindSoundOverrideRow(GameObject row)
        {
            var originalSlider = row.transform.GetChild(1).GetComponent<Slider>();
            if (originalSlider == null)
            {
                return;
            }

            PrepareInlineSelectorRow(row);
            // SoundLibrary.Load runs before AllClipNames is read, so the name list comes from the
            // loaded library.
            SoundLibrary.Load();
            // Clip names keep the library's order, unsorted and not deduplicated, so dropdown
            // index i maps to clipNames[i - 1].
            var clipNames = SoundLibrary.AllClipNames.ToList();

            var dropdown = CreateInlineDropdown(row.transform);
            dropdown.ClearOptions();
            var options = new List<string> { "Select..." };
            options.AddRange(clipNames);
            dropdown.AddOptions(options);

            // Range 0–1.2 shown through FormatPercent with that max, so 1.2 reads as 120%.
            originalSlider.minValue = 0f;
            originalSlider.maxValue = SoundOverrideMax;
            originalSlider.interactable = false;

            TextMeshProUGUI valueText = row.transform.GetChild(2).GetComponent<TextMeshProUGUI>();
            if (valueText != null)
            {
                valueText.text = "-";
            }

            // The play button stays disabled until a clip is chosen.
            var playButton = CreatePlayButton(row.transform);
            playButton.interactable = false;
            var playButtonRect = playButton.GetComponent<RectTransform>();
            playButtonRect.sizeDelta = new Vector2(76f, 26f);
            playButtonRect.anchoredPosition = new Vector2(-20f, 0f);

            // The dropdown shrinks to 180px and moves to -106, which is the play button's 20px
            // offset plus its 76px width plus a 10px gap.
            var dropdownRect = dropdown.GetComponent<RectTransform>();
            if (dropdownRect != null)
            {
                dropdownRect.sizeDelta = new Vector2(180f, dropdownRect.sizeDelta.y);
                dropdownRect.anchoredPosition = new Vector2(-106f, 0f);
            }

            // currentSoundOriginal keeps the name as listed and is used to fetch the preview clip;
            // currentSound is its lower-case form and is the override key.
            string currentSound = null;
            string currentSoundOriginal = null;

            playButton.onClick.RemoveAllListeners();
            playButton.onClick.AddListener(() =>
            {
                // Clicking does nothing until a clip is selected.
                if (string.IsNullOrEmpty(currentSoundOriginal))
                {
                    return;
                }

                // Plays only when GetPreviewClip finds a clip for the name.
                AudioClip clip = SoundLibrary.GetPreviewClip(currentSoundOriginal);
                if (clip != null)
                {
                    Sound.Play(clip, Vector2.zero, true, false, null, 1f, 1f, true, false);
                }
            });

            dropdown.onValueChanged.RemoveAllListeners();
            dropdown.onValueChanged.AddListener(index =>
            {
                // Removed first, so the slider never drives the override of a previously chosen
                // sound.
                originalSlider.onValueChanged.RemoveAllListeners();

                // The prompt or an out-of-range index clears both names and disables the slider
                // and play button.
                if (index <= 0 || index - 1 >= clipNames.Count)
                {
                    currentSound = null;
                    currentSoundOriginal = null;
                    originalSlider.SetValueWithoutNotify(0f);
                    originalSlider.interactable = false;
                    playButton.interactable = false;
                    if (valueText != null)
                    {
                        valueText.text = "-";
                    }

                    return;
                }

                currentSoundOriginal = clipNames[index - 1];
                // Overrides are keyed by the lower-case name, so "Door_Open" and "door_open" share
                // one override.
                currentSound = currentSoundOriginal.ToLowerInvariant();
                // The override is set silently on the slider, which keeps it within its own 0–1.2
                // range; the text clamps it separately through FormatPercent.
                float value = AudioSafetyPatcher.GetOverride(currentSound);
                originalSlider.interactable = true;
                originalSlider.SetValueWithoutNotify(value);
                playButton.interactable = true;

                if (valueText != null)
                {
                    valueText.text = FormatPercent(value, SoundOverrideMax);
                }

                originalSlider.onValueChanged.AddListener(newValue =>
                {
                    // The slider's range already bounds newValue, so it is passed straight to
                    // SetOverride for the lower-case key.
                    AudioSafetyPatcher.SetOverride(currentSound, newValue);

                    if (valueText != null)
                    {
                        valueText.text = FormatPercent(newValue, SoundOverrideMax);
                    }
                });
            });
        }

        /// <summary>
        /// Expects the float template's children in order: label at 0, slider at 1, value text at
        /// 2. Row height is set to 48px.
        /// </summary>
        private static void PrepareInlineSelectorRow(GameObject row)
        {
            var rowRect = row.GetComponent<RectTransform>();
            rowRect.sizeDelta = new Vector2(rowRect.sizeDelta.x, 48f);

            // The label is anchored mid-left, 14px in and 320px wide, ending at 334px.
            var label = row.transform.GetChild(0).GetComponent<RectTransform>();
            if (label != null)
            {
                label.anchorMin = new Vector2(0f, 0.5f);
                label.anchorMax = new Vector2(0f, 0.5f);
                label.pivot = new Vector2(0f, 0.5f);
                label.sizeDelta = new Vector2(320f, 44f);
                label.anchoredPosition = new Vector2(14f, 0f);
            }

            // The slider stretches horizontally, from 330px in on the left to 410px in from the
            // right, 20px tall.
            var slider = row.transform.GetChild(1).GetComponent<RectTransform>();
            if (slider != null)
            {
                slider.anchorMin = new Vector2(0f, 0.5f);
                slider.anchorMax = new Vector2(1f, 0.5f);
                slider.pivot = new Vector2(0.5f, 0.5f);
                // 410px on the right leaves room for the value text, which spans 318–394px from
                // the right edge, and the default 220px dropdown, which spans 20–240px.
                slider.offsetMin = new Vector2(330f, -10f);
                slider.offsetMax = new Vector2(-410f, 10f);
            }

            // The value or status text is moved to the right side, just left of where the slider
            // ends.
            var statusLabel = row.transform.GetChild(2).GetComponent<RectTransform>();
            if (statusLabel != null)
            {
                statusLabel.anchorMin = new Vector2(1f, 0.5f);
                statusLabel.anchorMax = new Vector2(1f, 0.5f);
                statusLabel.pivot = new Vector2(1f, 0.5f);
                statusLabel.sizeDelta = new Vector2(76f, statusLabel.sizeDelta.y);
                statusLabel.anchoredPosition = new Vector2(-318f, 0f);
            }
        }

        private static TMP_Dropdown CreateInlineDropdown(Transform parent)
        {
            // Builds a bare TMP_Dropdown from the dropdown row template; returns null if the
            // template cannot be created.
            GameObject template = Utils.Create("Special/GameSettingDropdown", parent);
            if (template == null)
            {
                return null;
            }

            // The template label at child 0 is emptied and hidden before the dropdown at child 1
            // is lifted out.
            Component label = template.transform.GetChild(0);
            TextMeshProUGUI templateLabel = label.GetComponent<TextMeshProUGUI>();
            if (templateLabel != null)
            {
                templateLabel.text = string.Empty;
            }

            label.gameObject.SetActive(false);

            Transform dropdown = template.transform.GetChild(1);
            // Reparented before Destroy, so removing the template leaves the dropdown alive under
            // parent.
            dropdown.SetParent(parent, false);
            UnityEngine.Object.Destroy(template);

            // Right-aligned, 220px wide and 20px in; callers can resize it afterwards, as the
            // sound row does.
            var dropdownRect = dropdown.GetComponent<RectTransform>();
            dropdownRect.anchorMin = new Vector2(1f, 0.5f);
            dropdownRect.anchorMax = new Vector2(1f, 0.5f);
            dropdownRect.pivot = new Vector2(1f, 0.5f);
            dropdownRect.sizeDelta = new Vector2(220f, dropdownRect.sizeDelta.y);
            dropdownRect.anchoredPosition = new Vector2(-20f, 0f);

            var tmpDropdown = dropdown.GetComponent<TMP_Dropdown>();
            // Every dropdown built here gets the scrollable list with the default 220px cap.
            MakeDropdownScrollable(tmpDropdown);
            return tmpDropdown;
        }

        // makes the dropdown's list scroll vertically with a capped height and
        // a scrollbar; no-op if the dropdown has no template ScrollRect
        internal static void MakeDropdownScrollable(TMP_Dropdown dropdown, float maxListHeight = 220f)
        {
            // The ScrollRect is taken from the dropdown's list template; a null dropdown, missing
            // template or missing ScrollRect makes this a no-op.
            var scrollRect = dropdown != null && dropdown.template != null
                ? dropdown.template.GetComponent<ScrollRect>()
                : null;
            if (scrollRect == null)
            {
                return;
            }

            // Vertical scrolling on, with a faster wheel step of 20.
            scrollRect.vertical = true;
            scrollRect.scrollSensitivity = 20f;

            // stretch the content across the full viewport width
            if (scrollRect.content != null)
            {
                // Content is anchored to the top, so items grow downward from the top of the
                // viewport.
                scrollRect.content.anchorMin = new Vector2(0f, 1f);
                scrollRect.content.anchorMax = new Vector2(1f, 1f);
                scrollRect.content.pivot = new Vector2(0.5f, 1f);
            }

            // cap how long the list itself can get; anything past this scrolls
            dropdown.template.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, maxListHeight);

            // The scrollbar is added after the content anchors and the height cap are set.
            EnsureDropdownScrollbar(dropdown, scrollRect);
        }

        /// <summary>
        /// Creates a text object under parent, anchored mid-right, 260x26, by default 20px in from
        /// the right edge. It uses font size 16 and has raycasts off so it never blocks clicks.
        /// </summary>
        private static TextMeshProUGUI CreateAttachedText(
            Transform parent,
            string name,
            string initialText,
            Vector2? anchoredPosition = null,
            TextAlignmentOptions alignment = TextAlignmentOptions.MidlineLeft)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);

            var rect = textObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(260f, 26f);
            rect.anchoredPosition = anchoredPosition ?? new Vector2(-20f, 0f);

            var text = textObject.GetComponent<TextMeshProUGUI>();
            text.text = initialText;
            text.fontSize = 16f;
            text.alignment = alignment;
            text.raycastTarget = false;

            // The font is looked up by a name fragment; if none is found, TextMeshPro's default
            // font stays.
            var font = ResourceLookupCache.FindFontContains("Retro GamingPix");
            if (font != null)
            {
                text.font = font;
            }

            return text;
        }

        private static Button CreatePlayButton(Transform parent)
        {
            // Builds a clickable button from scratch: an Image as background and a child
            // TextMeshPro label reading "Play".
            GameObject buttonObject = new GameObject("QoLSoundOverridePlay", typeof(RectTransform), typeof(Image), typeof(Button));
            buttonObject.transform.SetParent(parent, false);

            var rect = buttonObject.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(1f, 0.5f);
            rect.anchorMax = new Vector2(1f, 0.5f);
            rect.pivot = new Vector2(1f, 0.5f);
            rect.sizeDelta = new Vector2(90f, 26f);
            rect.anchoredPosition = new Vector2(-20f, 0f);

            var image = buttonObject.GetComponent<Image>();
            // The background sprite is found by a name fragment and drawn sliced, so it stretches
            // without distorting its edges.
            image.sprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            image.type = Image.Type.Sliced;
            image.color = Color.white;

            GameObject labelObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObject.transform.SetParent(buttonObject.transform, false);

            var labelRect = labelObject.GetComponent<RectTransform>();
            // Zero offsets with full anchors make the label fill the button.
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            labelRect.offsetMin = Vector2.zero;
            labelRect.offsetMax = Vector2.zero;

            var label = labelObject.GetComponent<TextMeshProUGUI>();
            label.text = "Play";
            label.fontSize = 16f;
            label.alignment = TextAlignmentOptions.Center;
            label.raycastTarget = false;

            var font = ResourceLookupCache.FindFontContains("Retro GamingPix");
            if (font != null)
            {
                label.font = font;
            }

            return buttonObject.GetComponent<Button>();
        }

        private static string FormatPercent(float value)
        {
            // Clamps to 0–1 before scaling, so 1.3 reads as 100% and 0.456 as 46%.
            return $"{Mathf.RoundToInt(Mathf.Clamp01(value) * 100f)}%";
        }

        private static string FormatPercent(float value, float maxValue)
        {
            // Clamps to 0–maxValue; with max 1.2, an input of 1.25 reads as 120%.
            return $"{Mathf.RoundToInt(Mathf.Clamp(value, 0f, maxValue) * 100f)}%";
        }

        // builds a vertical scrollbar for the dropdown's list template and
        // wires it into the ScrollRect
        private static void EnsureDropdownScrollbar(TMP_Dropdown dropdown, ScrollRect scrollRect)
        {
            // Requires the dropdown, its template and the ScrollRect; a missing one leaves the
            // list without a scrollbar.
            if (dropdown == null || scrollRect == null || dropdown.template == null)
            {
                return;
            }

            // An existing scrollbar is only reactivated, so calling this again on the same
            // template never adds a second one.
            if (scrollRect.verticalScrollbar != null)
            {
                scrollRect.verticalScrollbar.gameObject.SetActive(true);
                return;
            }

            // Needs a child named "Viewport" under the template; without it, nothing is built.
            Transform viewport = dropdown.template.Find("Viewport");
            if (viewport == null)
            {
                return;
            }

            Image templateImage = dropdown.template.GetComponent<Image>();
            Sprite frameSprite = templateImage != null ? templateImage.sprite : null;
            Image dropdownImage = dropdown.GetComponent<Image>();
            // The handle uses the dropdown's own sprite and falls back to the template's frame
            // sprite when the dropdown has no Image.
            Sprite handleSprite = dropdownImage != null ? dropdownImage.sprite : frameSprite;

            // leave an 18px column on the right for the scrollbar
            var viewportRect = viewport as RectTransform;
            if (viewportRect != null)
            {
                viewportRect.offsetMax = new Vector2(-18f, viewportRect.offsetMax.y);
            }

            // The scrollbar is parented to the template, so every list the dropdown opens from
            // that template includes it.
            var scrollbarObject = new GameObject("Scrollbar", typeof(RectTransform), typeof(Image), typeof(Scrollbar));
            scrollbarObject.transform.SetParent(dropdown.template, false);

            var scrollbarRect = scrollbarObject.GetComponent<RectTransform>();
            // Anchored to the right edge at full height and 18px wide, filling the column freed in
            // the viewport.
            scrollbarRect.anchorMin = new Vector2(1f, 0f);
            scrollbarRect.anchorMax = new Vector2(1f, 1f);
            scrollbarRect.pivot = new Vector2(1f, 1f);
            scrollbarRect.sizeDelta = new Vector2(18f, 0f);
            scrollbarRect.anchoredPosition = Vector2.zero;

            var scrollbarImage = scrollbarObject.GetComponent<Image>();
            scrollbarImage.sprite = frameSprite;
            scrollbarImage.type = frameSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            scrollbarImage.color = new Color(1f, 1f, 1f, 0.9f);

            var slidingArea = new GameObject("Sliding Area", typeof(RectTransform));
            slidingArea.transform.SetParent(scrollbarObject.transform, false);

            var slidingAreaRect = slidingArea.GetComponent<RectTransform>();
            slidingAreaRect.anchorMin = Vector2.zero;
            slidingAreaRect.anchorMax = Vector2.one;
            // The sliding area is inset 2px on every side, so the handle stays inside the track's
            // frame.
            slidingAreaRect.offsetMin = new Vector2(2f, 2f);
            slidingAreaRect.offsetMax = new Vector2(-2f, -2f);

            var handle = new GameObject("Handle", typeof(RectTransform), typeof(Image));
            handle.transform.SetParent(slidingArea.transform, false);

            var handleRect = handle.GetComponent<RectTransform>();
            // The handle is anchored along the top edge; the Scrollbar resets its anchors from
            // size and value once handleRect is assigned.
            handleRect.anchorMin = new Vector2(0f, 1f);
            handleRect.anchorMax = new Vector2(1f, 1f);
            handleRect.sizeDelta = Vector2.zero;

            var handleImage = handle.GetComponent<Image>();
            handleImage.sprite = handleSprite;
            handleImage.type = handleSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            handleImage.color = new Color(0.85f, 0.85f, 0.85f, 1f);

            // BottomToTop matches the ScrollRect's vertical normalized position, where 1 is the
            // top.
            var scrollbar = scrollbarObject.GetComponent<Scrollbar>();
            scrollbar.direction = Scrollbar.Direction.BottomToTop;
            scrollbar.handleRect = handleRect;
            scrollbar.targetGraphic = handleImage;
            // 0.2 is only a starting size; once the scrollbar is linked, the ScrollRect sets size
            // and position from the content.
            scrollbar.size = 0.2f;
            // Zero steps means continuous scrolling rather than snapping.
            scrollbar.numberOfSteps = 0;
            scrollRect.verticalScrollbar = scrollbar;
            // AutoHideAndExpandViewport hides the scrollbar when the list fits and widens the
            // viewport over its column.
            scrollRect.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            // Clamped stops the list from being dragged past its ends.
            scrollRect.movementType = ScrollRect.MovementType.Clamped;
        }

        private static string FormatPercentExtended(float value)
        {
            // Defaults to a 500% ceiling, matching the 0–5 ranges of the entity and layer modifier
            // rows.
            return FormatPercentExtended(value, 5f);
        }

        private static string FormatPercentExtended(float value, float maxValue)
        {
            // Same arithmetic as the two-argument FormatPercent; with max 3, an input of 3.2 reads
            // as 300%.
            return $"{Mathf.RoundToInt(Mathf.Clamp(value, 0f, maxValue) * 100f)}%";
        }

    }
}
