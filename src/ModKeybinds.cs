/*
 * Defines the mod's two rebindable actions with their default keys and exposes them to the game's
 * settings as keybind settings. Every key read goes through GetKey. It finds the live
 * SettingKeybind by id, registering it through ModOptionsMenu when absent, and caches it per
 * action until the global settings list is replaced or changes size. The input helpers turn the
 * resolved KeyCode into press or hold checks, sending mouse codes to the mouse-button API.
 * Initialize registers both settings up front, and GetKey re-registers them lazily if they are
 * gone.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QoL_Unknown {
    /// <summary>
    /// Immutable description of one action. DisplayName and Description are fetched from ModLocale
    /// on each access rather than stored, and the name passes the action id as the second argument.
    /// </summary>
    internal sealed class ModKeybindDefinition {
        public ModKeybindDefinition(string action, string displayNameKey, string descriptionKey, KeyCode defaultKey) {
            Action = action;
            DisplayNameKey = displayNameKey;
            DescriptionKey = descriptionKey;
            DefaultKey = defaultKey;
        }

        public string Action { get; }
        public string DisplayNameKey { get; }
        public string DescriptionKey { get; }
        public KeyCode DefaultKey { get; }
        public string DisplayName { get { return ModLocale.Get(DisplayNameKey, Action); } }
        public string Description { get { return ModLocale.Get(DescriptionKey, string.Empty); } }
    }

    internal static class ModKeybinds {
        public const string QuickStashAction = "quickstash";
        public const string InventoryInteractionAction = "inventoryinteraction";

        private const string QuickStashSettingId = "qol.input.quickstash";
        private const string InventoryInteractionSettingId = "qol.input.inventoryinteraction";

        /// <summary>
        /// Defaults are the middle mouse button for quick stash and left Alt for inventory
        /// interaction. This order is the order used for registration and for reset.
        /// </summary>
        private static readonly List<ModKeybindDefinition> definitions = new List<ModKeybindDefinition> {
            new ModKeybindDefinition(
                QuickStashAction,
                "qol.keybind.quick_stash.name",
                "qol.keybind.quick_stash.description",
                KeyCode.Mouse2),
            new ModKeybindDefinition(
                InventoryInteractionAction,
                "qol.keybind.inventory_interaction.name",
                "qol.keybind.inventory_interaction.description",
                KeyCode.LeftAlt)
        };

        /// <summary>
        /// Resolved settings by action, case-insensitive like the action match in GetKey.
        /// </summary>
        private static readonly Dictionary<string, SettingKeybind> resolvedSettings =
            new Dictionary<string, SettingKeybind>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// -1 means no snapshot yet; it is also the count recorded when Settings.settings is null.
        /// </summary>
        private static int resolvedSettingsCount = -1;

        private static ManualLogSource Logger;
        /// <summary>
        /// The list instance the cache was built against, compared by reference to detect a
        /// replaced list.
        /// </summary>
        private static List<Setting> resolvedSettingsList;

        public static void Initialize(ManualLogSource logger) {
            Logger = logger;

            EnsureDefaultsPresent();
        }

        /// <summary>
        /// Returns KeyCode.None for an unknown action. Otherwise it returns the bound key, or the
        /// default while no setting can be found. A miss is not cached, so the next call tries
        /// again.
        /// </summary>
        public static KeyCode GetKey(string action) {
            ModKeybindDefinition definition = null;
            for (int i = 0; i < definitions.Count; i++) {
                if (string.Equals(definitions[i].Action, action, StringComparison.OrdinalIgnoreCase)) {
                    definition = definitions[i];
                    break;
                }
            }
            if (definition == null) {
                return KeyCode.None;
            }

            List<Setting> currentSettings = Settings.settings;
            int currentSettingsCount = currentSettings != null ? currentSettings.Count : -1;
            // Drops the whole cache if the settings list was swapped or changed size, because
            // cached objects may no longer be the live ones.
            if (!ReferenceEquals(resolvedSettingsList, currentSettings) || resolvedSettingsCount != currentSettingsCount) {
                resolvedSettings.Clear();
                resolvedSettingsList = currentSettings;
                resolvedSettingsCount = currentSettingsCount;
            }

            SettingKeybind setting;
            if (!resolvedSettings.TryGetValue(definition.Action, out setting)) {
                setting = EnsureSettingAvailable(definition);
                if (setting != null) {
                    resolvedSettings[definition.Action] = setting;
                    // Takes a new snapshot because EnsureSettingAvailable may have registered a
                    // setting and changed the count. Without it, the next call would clear the
                    // entry just cached.
                    resolvedSettingsList = Settings.settings;
                    resolvedSettingsCount = Settings.settings != null ? Settings.settings.Count : -1;
                }
            }

            return setting != null ? setting.value : definition.DefaultKey;
        }

        /// <summary>
        /// Gives the game's not-set text for None, otherwise a display name from
        /// InputDisplayHelper.
        /// </summary>
        public static string GetKeyName(string action) {
            KeyCode key = GetKey(action);
            if (key == KeyCode.None) {
                return Locale.GetOther("keybindnotset");
            }

            return InputDisplayHelper.GetFriendlyName(key);
        }

        /// <summary>
        /// True only on the frame the key goes down. Mouse codes map to button indices 0 to 6;
        /// unlike Held, the other side of a modifier is not accepted here.
        /// </summary>
        public static bool GetActionDown(string action) {
            KeyCode key = GetKey(action);
            switch (key) {
                case KeyCode.None:
                    return false;
                case KeyCode.Mouse0:
                    return UnityEngine.Input.GetMouseButtonDown(0);
                case KeyCode.Mouse1:
                    return UnityEngine.Input.GetMouseButtonDown(1);
                case KeyCode.Mouse2:
                    return UnityEngine.Input.GetMouseButtonDown(2);
                case KeyCode.Mouse3:
                    return UnityEngine.Input.GetMouseButtonDown(3);
                case KeyCode.Mouse4:
                    return UnityEngine.Input.GetMouseButtonDown(4);
                case KeyCode.Mouse5:
                    return UnityEngine.Input.GetMouseButtonDown(5);
                case KeyCode.Mouse6:
                    return UnityEngine.Input.GetMouseButtonDown(6);
                default:
                    return UnityEngine.Input.GetKeyDown(key);
            }
        }

        // Reports whether the configured key for the given action is currently
        // held down.
        public static bool GetAction(string action) {
            return Held(GetKey(action));
        }

        // Reports whether the base game's configured bind for the given action
        // is currently held down.
        public static bool VanillaBindHeld(string action) {
            return Held(KeyBinds.GetBind(action));
        }

        // Reports whether the given key is currently held, including mouse
        // buttons. Treats modifier keys as held when either their L or R
        // variant is pressed.
        public static bool Held(KeyCode key) {
            switch (key) {
                case KeyCode.None:
                    return false;
                case KeyCode.Mouse0:
                    return UnityEngine.Input.GetMouseButton(0);
                case KeyCode.Mouse1:
                    return UnityEngine.Input.GetMouseButton(1);
                case KeyCode.Mouse2:
                    return UnityEngine.Input.GetMouseButton(2);
                case KeyCode.Mouse3:
                    return UnityEngine.Input.GetMouseButton(3);
                case KeyCode.Mouse4:
                    return UnityEngine.Input.GetMouseButton(4);
                case KeyCode.Mouse5:
                    return UnityEngine.Input.GetMouseButton(5);
                case KeyCode.Mouse6:
                    return UnityEngine.Input.GetMouseButton(6);
                default:
                    KeyCode opposite = OppositeModifierSide(key);
                    return UnityEngine.Input.GetKey(key)
                        || (opposite != KeyCode.None && UnityEngine.Input.GetKey(opposite));
            }
        }

        /// <summary>
        /// Pairs each Control, Shift and Alt key with its other side; any other key has no pair.
        /// </summary>
        private static KeyCode OppositeModifierSide(KeyCode key) {
            switch (key) {
                case KeyCode.LeftControl: return KeyCode.RightControl;
                case KeyCode.RightControl: return KeyCode.LeftControl;
                case KeyCode.LeftShift: return KeyCode.RightShift;
                case KeyCode.RightShift: return KeyCode.LeftShift;
                case KeyCode.LeftAlt: return KeyCode.RightAlt;
                case KeyCode.RightAlt: return KeyCode.LeftAlt;
                default: return KeyCode.None;
            }
        }

        public static void EnsureDefaultsPresent() {
            foreach (ModKeybindDefinition definition in definitions) {
                EnsureSettingRegistered(definition);
            }
        }

        /// <summary>
        /// Puts every action back to its default and saves once at the end. If the live setting is
        /// missing, it first copies the registered definitions into the live list, then registers
        /// this one and searches again. A setting that is still missing is skipped.
        /// </summary>
        public static void ResetModDefaults() {
            foreach (ModKeybindDefinition definition in definitions) {
                SettingKeybind setting = Settings.Get<SettingKeybind>(GetSettingId(definition.Action));
                if (setting == null) {
                    ModOptionsMenu.EnsureRegisteredDefinitionsInLiveSettings(false, false);
                    EnsureSettingRegistered(definition);
                    setting = FindSetting(GetSettingId(definition.Action));
                }

                if (setting != null) {
                    setting.SetValue(definition.DefaultKey);
                    setting.Apply();
                }
            }

            Settings.SaveSettings();
        }

        public static IEnumerable<ModKeybindDefinition> Definitions {
            get { return definitions; }
        }

        /// <summary>
        /// Does nothing if a setting with this id already exists, so repeated calls are harmless.
        /// The registered callback logs and saves the settings each time the key is applied.
        /// </summary>
        private static void EnsureSettingRegistered(ModKeybindDefinition definition) {
            string settingId = GetSettingId(definition.Action);
            if (FindSetting(settingId) != null) {
                return;
            }

            ModOptionsMenu.Register(ModOptionDefinition.Keybind(
                settingId,
                definition.DisplayName,
                definition.Description,
                Setting.SettingCategory.Keybinds,
                definition.DefaultKey,
                key => {
                    Logger?.LogDebug($"Applied mod keybind '{definition.Action}' = {key}");
                    Settings.SaveSettings();
                }));
        }

        /// <summary>
        /// Escalates in three steps: look up the id; push all registered definitions into the live
        /// list; register this definition and look again. A setting found only by the last step is
        /// applied once. While the settings list is null it returns null, so GetKey falls back to
        /// the default key.
        /// </summary>
        private static SettingKeybind EnsureSettingAvailable(ModKeybindDefinition definition) {
            if (definition == null) {
                return null;
            }

            string settingId = GetSettingId(definition.Action);
            SettingKeybind setting = FindSetting(settingId);
            if (setting != null || Settings.settings == null) {
                return setting;
            }

            ModOptionsMenu.EnsureRegisteredDefinitionsInLiveSettings(true, true);
            setting = FindSetting(settingId);
            if (setting != null) {
                return setting;
            }

            EnsureSettingRegistered(definition);
            setting = FindSetting(settingId);
            if (setting != null) {
                setting.Apply();
            }

            return setting;
        }

        /// <summary>
        /// Fixed ids for the two known actions; any other action gets the prefix form, e.g. "foo"
        /// becomes "qol.input.foo". The match is ordinal, so "QuickStash" maps to
        /// "qol.input.QuickStash".
        /// </summary>
        private static string GetSettingId(string action) {
            if (string.Equals(action, QuickStashAction, StringComparison.Ordinal))
                return QuickStashSettingId;
            if (string.Equals(action, InventoryInteractionAction, StringComparison.Ordinal))
                return InventoryInteractionSettingId;
            return "qol.input." + action;
        }

        /// <summary>
        /// Linear scan by name. It stops at the first name match even if that setting is not a
        /// keybind, returning null in that case.
        /// </summary>
        private static SettingKeybind FindSetting(string settingId) {
            if (Settings.settings == null) {
                return null;
            }

            for (int i = 0; i < Settings.settings.Count; i++) {
                Setting setting = Settings.settings[i];
                if (setting != null && setting.name == settingId) {
                    return setting as SettingKeybind;
                }
            }

            return null;
        }
    }

}
