/*
 * Adds mod-defined options to the game's settings system and settings menu by patching it with
 * Harmony. Callers register standard option definitions or custom definitions. Standard
 * definitions become Setting objects merged into the live Settings list. Custom definitions are
 * drawn as rows from templates when a menu tab is shown. Options registered after settings have
 * loaded are merged at once, with saved values read back from settings.json; earlier ones are
 * added by the DefaultSettings and LoadSettings postfixes. Labels and descriptions are served from
 * a literal table that intercepts Locale lookups, and custom categories get enum values from 100
 * up; none of the patches exist until Initialize runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Newtonsoft.Json;
using System.IO;

namespace QoL_Unknown
{
    public static class ModOptionsMenu
    {
        /// <summary>
        /// Identifies the Harmony instance that owns every patch applied in PatchExplicit.
        /// </summary>
        private const string HarmonyId = "org.bepinex.plugins.qol_unknown.modoptionsmenu";
        /// <summary>
        /// Custom category names are cast to Setting.SettingCategory starting at this value: the
        /// first distinct name becomes 100, the next 101, and so on.
        /// </summary>
        private const int CustomCategoryBaseIndex = 100;

        /// <summary>
        /// Registered standard options in registration order; both the sync and the DefaultSettings
        /// postfix walk this list, so it decides the order in which new settings are appended.
        /// </summary>
        private static readonly List<ModOptionDefinition> Definitions = new List<ModOptionDefinition>();
        /// <summary>
        /// Lookup used when relabelling spawned rows by setting name.
        /// </summary>
        private static readonly Dictionary<string, ModOptionDefinition> DefinitionsById = new Dictionary<string, ModOptionDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Display strings keyed the way the game's locale is queried: "gameset" plus id for a
        /// label, plus "dsc" for a description, plus a choice key for a dropdown entry.
        /// </summary>
        private static readonly Dictionary<string, string> LiteralLocale = new Dictionary<string, string>(StringComparer.Ordinal);
        private static readonly List<ModCustomSettingDefinition> CustomDefinitions = new List<ModCustomSettingDefinition>();
        /// <summary>
        /// Shared by both registration paths, so an id can be used only once across standard and
        /// custom definitions; row cleanup also uses it to recognise rows this class spawned.
        /// </summary>
        private static readonly HashSet<string> RegisteredIds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly List<ModOptionCategoryEntry> CustomCategories = new List<ModOptionCategoryEntry>();
        /// <summary>
        /// Keyed by the trimmed, lower-cased name, so "Audio" and " audio " share one category.
        /// </summary>
        private static readonly Dictionary<string, ModOptionCategoryEntry> CustomCategoriesByKey = new Dictionary<string, ModOptionCategoryEntry>(StringComparer.Ordinal);
        private static ManualLogSource Logger;
        private static bool initialized;
        /// <summary>
        /// Raised after each LoadSettings call, once registered definitions are merged; a handler
        /// that throws stops later handlers, and the error is logged.
        /// </summary>
        internal static event Action SettingsLoaded;

        /// <summary>
        /// The logger is replaced on every call, but patches are applied only once; if patching
        /// throws, the flag is already set, so later calls do not retry.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (initialized)
                return;

            initialized = true;
            try
            {
                var harmony = new Harmony(HarmonyId);
                PatchExplicit(harmony);
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to initialize mod options menu patches: {ex}");
            }
        }

        /// <summary>
        /// Rejects a null option, a blank id or label, and ids already taken. On success the option
        /// is stored and its strings enter the locale table. If settings are already loaded, it is
        /// merged straight in with its saved value restored and applied; otherwise the
        /// DefaultSettings and LoadSettings postfixes add it later.
        /// </summary>
        public static bool Register(ModOptionDefinition option)
        {
            if (option == null || string.IsNullOrWhiteSpace(option.Id) || string.IsNullOrWhiteSpace(option.Label))
            {
                Logger?.LogError("Skipping invalid mod option registration.");
                return false;
            }

            if (!RegisteredIds.Add(option.Id))
            {
                Logger?.LogError($"Skipping duplicate mod option '{option.Id}'.");
                return false;
            }

            // The custom category is resolved before the definition is stored, so the option
            // carries its enum value from then on.
            if (option.UsesCustomCategory)
                option.SetResolvedCategory(ResolveCustomCategory(option.CustomCategory));

            Definitions.Add(option);
            DefinitionsById[option.Id] = option;
            RegisterLiteralLocale(option.Id, option.Label, option.Description);

            // Each dropdown choice gets its own key; a null choice is skipped, and a later choice
            // with the same key overwrites the earlier label.
            if (option.Kind == ModOptionKind.Dropdown && option.Choices != null)
            {
                for (int i = 0; i < option.Choices.Length; i++)
                {
                    var choice = option.Choices[i];
                    if (choice != null)
                        LiteralLocale["gameset" + option.Id + choice.Key] = choice.Label;
                }
            }

            SyncRegisteredDefinitionsIntoLoadedSettings(restoreSavedValues: true, applyAddedSettings: true);
            return true;
        }

        /// <summary>
        /// Custom definitions never enter Settings.settings; they are only drawn as rows by
        /// AppendCustomSettings, so registration just stores them and asks the live menu to redraw.
        /// </summary>
        public static bool RegisterCustom(ModCustomSettingDefinition definition)
        {
            if (definition == null || string.IsNullOrWhiteSpace(definition.Id) || string.IsNullOrWhiteSpace(definition.Label))
            {
                Logger?.LogError("Skipping invalid custom mod option registration.");
                return false;
            }

            if (!RegisteredIds.Add(definition.Id))
            {
                Logger?.LogError($"Skipping duplicate custom mod option '{definition.Id}'.");
                return false;
            }

            // Without a custom category name, the definition keeps whatever Category it was given.
            if (!string.IsNullOrWhiteSpace(definition.CustomCategory))
                definition.Category = ResolveCustomCategory(definition.CustomCategory);

            CustomDefinitions.Add(definition);
            RegisterLiteralLocale(definition.Id, definition.Label, definition.Description);
            SettingsMenuCategoryExtender.RefreshLiveMenu();
            return true;
        }

        /// <summary>
        /// Returns a copy, so callers cannot change the registry.
        /// </summary>
        internal static List<ModOptionCategoryEntry> GetCustomCategories()
        {
            return CustomCategories.ToList();
        }

        /// <summary>
        /// A null category returns every visible definition; IsVisible is evaluated now, so the
        /// result reflects visibility at call time.
        /// </summary>
        internal static List<ModCustomSettingDefinition> GetVisibleCustomDefinitions(Setting.SettingCategory? category = null)
        {
            return CustomDefinitions
                .Where(definition => definition != null &&
                                     (!category.HasValue || definition.Category == category.Value) &&
                                     (definition.IsVisible == null || definition.IsVisible()))
                .ToList();
        }

        /// <summary>
        /// Matches by numeric index, so only values produced by ResolveCustomCategory (100 and up)
        /// can succeed.
        /// </summary>
        internal static bool TryGetCustomCategoryDisplayName(Setting.SettingCategory category, out string displayName)
        {
            var match = CustomCategories.FirstOrDefault(candidate => candidate != null && candidate.CategoryIndex == (int)category);
            if (match != null)
            {
                displayName = match.DisplayName;
                return true;
            }

            displayName = null;
            return false;
        }

        internal static bool TryGetLiteralLocale(string key, out string value)
        {
            return LiteralLocale.TryGetValue(key, out value);
        }

        internal static bool IsRegistered(string id)
        {
            return !string.IsNullOrEmpty(id) && RegisteredIds.Contains(id);
        }

        /// <summary>
        /// Example: id "fov" with a description adds "gamesetfov" and "gamesetfovdsc"; a blank
        /// description adds only the label key.
        /// </summary>
        private static void RegisterLiteralLocale(string id, string label, string description)
        {
            LiteralLocale["gameset" + id] = label;
            if (!string.IsNullOrWhiteSpace(description))
                LiteralLocale["gameset" + id + "dsc"] = description;
        }

        internal static void EnsureRegisteredDefinitionsInLiveSettings(bool restoreSavedValues, bool applyAddedSettings)
        {
            SyncRegisteredDefinitionsIntoLoadedSettings(restoreSavedValues, applyAddedSettings);
        }

        /// <summary>
        /// Appends a Setting for each registered definition whose id is not yet a setting name, so
        /// repeated calls add nothing new. Does nothing while Settings.settings is null.
        /// </summary>
        private static void SyncRegisteredDefinitionsIntoLoadedSettings(bool restoreSavedValues, bool applyAddedSettings)
        {
            if (Settings.settings == null)
                return;

            bool addedAny = false;
            for (int i = 0; i < Definitions.Count; i++)
            {
                var definition = Definitions[i];
                if (definition == null)
                    continue;

                if (Settings.settings.Any(existing => existing != null && existing.name == definition.Id))
                    continue;

                Setting setting = definition.CreateSetting();
                // Values come from settings.json only when the caller asks and the definition opts
                // in; otherwise the value from CreateSetting stays.
                if (restoreSavedValues && definition.RestoreSavedValue)
                    RestoreSavedSettingValue(setting);

                Settings.settings.Add(setting);
                // Apply failures are logged per setting, so one bad option does not stop the rest
                // from being merged.
                if (applyAddedSettings)
                {
                    try
                    {
                        setting.Apply();
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogError($"Failed to apply mod setting '{setting.name}' during registration: {ex}");
                    }
                }

                addedAny = true;
            }

            if (addedAny)
                Logger?.LogDebug($"Merged {Definitions.Count} registered mod settings into the live Settings list.");
        }

        /// <summary>
        /// Binds the input on the row's second child so that a negative value shows as an empty
        /// field. On end edit, blank text maps to min when min is negative, unparsable text keeps
        /// the current value, and the result is clamped. Example with min -1 and max 10: "" gives
        /// -1 and shows blank, "25" gives 10, and "abc" keeps the old value.
        /// </summary>
        internal static void BindBlankAwareIntInput(GameObject row, SettingInt setting)
        {
            var input = row != null ? row.transform.GetChild(1).GetComponent<TMP_InputField>() : null;
            if (input == null || setting == null)
                return;

            input.SetTextWithoutNotify(setting.value < 0 ? string.Empty : setting.value.ToString());
            // Clears earlier listeners so rebinding the same row does not stack handlers.
            input.onEndEdit.RemoveAllListeners();
            input.onEndEdit.AddListener(delegate(string text)
            {
                int parsed;
                if (string.IsNullOrWhiteSpace(text) && setting.min < 0)
                    parsed = setting.min;
                else if (!int.TryParse(text, out parsed))
                    parsed = setting.value;

                parsed = Mathf.Clamp(parsed, setting.min, setting.max);
                input.SetTextWithoutNotify(parsed < 0 ? string.Empty : parsed.ToString());
                setting.SetValue(parsed);
                setting.Apply();
            });
        }

        /// <summary>
        /// Reads the whole of settings.json on each call and copies the first entry with a matching
        /// name, converting it to the setting's type; other setting types are left unchanged. A
        /// missing file returns silently, while parse or conversion errors are logged as warnings
        /// and leave the value as created.
        /// </summary>
        private static void RestoreSavedSettingValue(Setting setting)
        {
            if (setting == null || string.IsNullOrEmpty(setting.name))
                return;

            try
            {
                string path = Path.Combine(Application.persistentDataPath, "settings.json");
                if (!File.Exists(path))
                    return;

                var saveData = JsonConvert.DeserializeObject<List<SettingSaveData>>(File.ReadAllText(path));
                if (saveData == null)
                    return;

                for (int i = 0; i < saveData.Count; i++)
                {
                    var entry = saveData[i];
                    if (entry == null || entry.name != setting.name)
                        continue;

                    if (setting is SettingFloat)
                        setting.SetValue(Convert.ToSingle(entry.value));
                    else if (setting is SettingInt || setting is SettingDropdown)
                        setting.SetValue(Convert.ToInt32(entry.value));
                    else if (setting is SettingBool)
                        setting.SetValue(Convert.ToBoolean(entry.value));
                    else if (setting is SettingKeybind)
                        setting.SetValue((KeyCode)Convert.ToInt32(entry.value));

                    return;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to restore saved mod setting '" + setting.name + "': " + ex.Message);
            }
        }

        /// <summary>
        /// Order matters: the postfix has already appended registered options to DefaultSettings,
        /// custom settings are then reset, the sync fills in any still missing, and only then is
        /// everything applied and saved.
        /// </summary>
        internal static void RebuildLiveSettingsAfterReset()
        {
            Settings.settings = Settings.DefaultSettings();
            QoLModSettings.ResetCustomSettingsToDefaults();
            SyncRegisteredDefinitionsIntoLoadedSettings(restoreSavedValues: false, applyAddedSettings: false);
            Settings.ApplyAll();
            Settings.SaveSettings();
        }

        /// <summary>
        /// Rebuilds the custom rows for one tab. Rows spawned earlier for registered ids are
        /// destroyed and the heights of the remaining rows are summed; each matching visible
        /// definition is then instantiated from its template and stacked below. Example: rows
        /// totalling 300 and a 40-high template put the row centre at y -320 and grow the total to
        /// 340, which becomes the content height.
        /// </summary>
        private static void AppendCustomSettings(SettingsMenu menu, Setting.SettingCategory category)
        {
            if (menu == null || menu.content == null || CustomDefinitions.Count == 0)
                return;

            // spawnedSettings is read by reflection; if it is absent, rows are still created but
            // are not tracked for later removal.
            var spawnedSettings = AccessTools.Field(typeof(SettingsMenu), "spawnedSettings")?.GetValue(menu) as List<GameObject>;
            RemoveExistingCustomRows(spawnedSettings);

            float totalHeight = GetSpawnedSettingsHeight(spawnedSettings);
            for (int i = 0; i < CustomDefinitions.Count; i++)
            {
                var definition = CustomDefinitions[i];
                if (definition == null || definition.Category != category)
                    continue;
                if (definition.IsVisible != null && !definition.IsVisible())
                    continue;

                GameObject clone = Utils.Create(definition.TemplateResourcePath, menu.content);
                if (clone == null)
                {
                    Logger?.LogWarning($"Failed to instantiate custom row for '{definition.Id}'.");
                    continue;
                }

                clone.name = definition.Id;

                var label = clone.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
                if (label != null)
                    label.text = definition.Label;

                var tooltip = clone.transform.GetChild(0).GetComponent<UITooltip>();
                if (tooltip == null)
                    tooltip = clone.transform.GetChild(0).gameObject.AddComponent<UITooltip>();
                tooltip.skipLocale = true;
                tooltip.tipName = definition.Label;
                tooltip.tipDesc = definition.Description ?? string.Empty;

                // The binder runs after the label and tooltip are set and before positioning, so
                // any size it gives the row is used for layout.
                definition.Binder?.Invoke(clone);

                var rt = clone.GetComponent<RectTransform>();
                rt.anchoredPosition = new Vector2(0f, -totalHeight - rt.sizeDelta.y * 0.5f);
                totalHeight += rt.sizeDelta.y;

                spawnedSettings?.Add(clone);
            }

            menu.content.sizeDelta = new Vector2(menu.content.sizeDelta.x, totalHeight);
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not shift entries not yet visited; only rows named
        /// with a registered id are removed.
        /// </summary>
        private static void RemoveExistingCustomRows(List<GameObject> spawnedSettings)
        {
            if (spawnedSettings == null || spawnedSettings.Count == 0)
                return;

            for (int i = spawnedSettings.Count - 1; i >= 0; i--)
            {
                var clone = spawnedSettings[i];
                if (clone == null || !RegisteredIds.Contains(clone.name))
                    continue;

                spawnedSettings.RemoveAt(i);
                UnityEngine.Object.Destroy(clone);
            }
        }

        /// <summary>
        /// Pairs the i-th spawned row with the i-th setting of the category, stopping at the
        /// shorter list, and overrides label and tooltip only where that setting belongs to a
        /// registered option. The tooltip skips locale lookup and shows the literal text.
        /// </summary>
        private static void RelabelStandardRows(SettingsMenu menu, Setting.SettingCategory category)
        {
            if (menu == null)
                return;

            var spawnedSettings = AccessTools.Field(typeof(SettingsMenu), "spawnedSettings")?.GetValue(menu) as List<GameObject>;
            if (spawnedSettings == null || spawnedSettings.Count == 0)
                return;

            var settingsInCategory = Settings.GetAllSettings()
                .Where(setting => setting != null && setting.category == category)
                .ToList();

            int count = Math.Min(spawnedSettings.Count, settingsInCategory.Count);
            for (int i = 0; i < count; i++)
            {
                var clone = spawnedSettings[i];
                var setting = settingsInCategory[i];
                if (clone == null || setting == null)
                    continue;

                ModOptionDefinition definition;
                if (!DefinitionsById.TryGetValue(setting.name, out definition))
                    continue;

                var label = clone.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
                if (label != null)
                    label.text = definition.Label;

                var tooltip = clone.transform.GetChild(0).GetComponent<UITooltip>();
                if (tooltip == null)
                    tooltip = clone.transform.GetChild(0).gameObject.AddComponent<UITooltip>();
                tooltip.skipLocale = true;
                tooltip.tipName = definition.Label;
                tooltip.tipDesc = definition.Description ?? string.Empty;

                var intSetting = setting as SettingInt;
                if (intSetting != null && definition.IntRowBinder != null)
                    definition.IntRowBinder(clone, intSetting);

                // Runs for every paired row of a registered option, after any int binder.
                ModManagementSettings.PrepareSpawnedRow(clone, setting);
            }
        }

        /// <summary>
        /// Relabelling runs on the rows the tab already has; appending then clears earlier custom
        /// rows and adds the current ones after them.
        /// </summary>
        private static void RefreshSettingsMenu(SettingsMenu menu, Setting.SettingCategory category)
        {
            RelabelStandardRows(menu, category);
            AppendCustomSettings(menu, category);
        }

        /// <summary>
        /// Start, SelectTab(category) and GetString(string, int) are patched only when the lookup
        /// finds them; the other methods are patched unconditionally.
        /// </summary>
        private static void PatchExplicit(Harmony harmony)
        {
            harmony.Patch(
                AccessTools.Method(typeof(Settings), "DefaultSettings"),
                postfix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(DefaultSettingsPostfix))
            );

            harmony.Patch(
                AccessTools.Method(typeof(Settings), "LoadSettings"),
                postfix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(LoadSettingsPostfix))
            );

            harmony.Patch(
                AccessTools.Method(typeof(Locale), "GetOther"),
                prefix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(LocaleGetOtherPrefix))
            );

            var getStringStringInt = AccessTools.Method(typeof(Locale), "GetString", new Type[] { typeof(string), typeof(int) });
            if (getStringStringInt != null)
            {
                harmony.Patch(
                    getStringStringInt,
                    prefix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(LocaleGetStringPrefix))
                );
            }

            var selectTabCategory = AccessTools.Method(typeof(SettingsMenu), "SelectTab", new Type[] { typeof(Setting.SettingCategory) });
            if (selectTabCategory != null)
            {
                harmony.Patch(
                    selectTabCategory,
                    postfix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(SettingsMenuSelectTabCategoryPostfix))
                );
            }

            var settingsMenuStart = AccessTools.Method(typeof(SettingsMenu), "Start");
            if (settingsMenuStart != null)
            {
                harmony.Patch(
                    settingsMenuStart,
                    postfix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(SettingsMenuStartPostfix))
                );
            }

            harmony.Patch(
                AccessTools.Method(typeof(SettingsMenu), "ResetToDefault"),
                prefix: new HarmonyMethod(typeof(ModOptionsMenu), nameof(SettingsMenuResetToDefaultPrefix))
            );
        }

        /// <summary>
        /// Rows named with a registered id are left out, so the sum covers only rows not tracked as
        /// custom.
        /// </summary>
        private static float GetSpawnedSettingsHeight(List<GameObject> spawnedSettings)
        {
            if (spawnedSettings == null || spawnedSettings.Count == 0)
                return 0f;

            float height = 0f;
            for (int i = 0; i < spawnedSettings.Count; i++)
            {
                var clone = spawnedSettings[i];
                if (clone == null || RegisteredIds.Contains(clone.name))
                    continue;

                var rt = clone.GetComponent<RectTransform>();
                if (rt != null)
                    height += rt.sizeDelta.y;
            }
            return height;
        }

        /// <summary>
        /// The first use of a name creates an entry with the trimmed display name and the next
        /// index; later uses, in any case or spacing, return the same value.
        /// </summary>
        private static Setting.SettingCategory ResolveCustomCategory(string customCategory)
        {
            string key = NormalizeCategoryKey(customCategory);
            ModOptionCategoryEntry entry;
            if (!CustomCategoriesByKey.TryGetValue(key, out entry))
            {
                entry = new ModOptionCategoryEntry(customCategory.Trim(), CustomCategoryBaseIndex + CustomCategories.Count);
                CustomCategories.Add(entry);
                CustomCategoriesByKey.Add(key, entry);
            }

            return (Setting.SettingCategory)entry.CategoryIndex;
        }

        private static string NormalizeCategoryKey(string category)
        {
            return (category ?? string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Harmony postfix: appends a fresh default Setting for each registered definition missing
        /// from the list the game just built.
        /// </summary>
        public static void DefaultSettingsPostfix(List<Setting> __result)
        {
            if (__result == null)
                return;

            for (int i = 0; i < Definitions.Count; i++)
            {
                var definition = Definitions[i];
                if (definition == null)
                    continue;

                if (__result.Any(setting => setting != null && setting.name == definition.Id))
                    continue;

                __result.Add(definition.CreateSetting());
            }
        }

        /// <summary>
        /// After the game loads settings, registered options missing from the loaded list are added
        /// with their defaults and are not applied; then SettingsLoaded handlers run.
        /// </summary>
        public static void LoadSettingsPostfix()
        {
            SyncRegisteredDefinitionsIntoLoadedSettings(false, false);
            try
            {
                SettingsLoaded?.Invoke();
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to run settings-loaded callbacks: {ex}");
            }
        }

        /// <summary>
        /// Harmony prefix: returning false skips the original and uses the literal text, while
        /// unknown keys fall through to the game's lookup.
        /// </summary>
        public static bool LocaleGetOtherPrefix(string str, ref string __result)
        {
            string literal;
            if (!string.IsNullOrEmpty(str) && TryGetLiteralLocale(str, out literal))
            {
                __result = literal;
                return false;
            }

            return true;
        }

        public static bool LocaleGetStringPrefix(string str, int type, ref string __result)
        {
            string literal;
            // Only lookups with type 3 are answered from the literal table.
            if (type == 3 && !string.IsNullOrEmpty(str) && TryGetLiteralLocale(str, out literal))
            {
                __result = literal;
                return false;
            }

            return true;
        }

        /// <summary>
        /// On every menu start, management settings are registered and missing definitions are
        /// merged before the extender is attached and the General tab's affordances are refreshed.
        /// </summary>
        public static void SettingsMenuStartPostfix(SettingsMenu __instance)
        {
            TryRegisterModSettings();
            EnsureRegisteredDefinitionsInLiveSettings(false, false);
            SettingsMenuCategoryExtender.EnsureAttached(__instance);
            ModManagementSettings.RefreshMenuAffordances(__instance, Setting.SettingCategory.General);
        }

        /// <summary>
        /// The extender is told about the tab before rows are refreshed, and affordances are
        /// refreshed last, once the custom rows exist.
        /// </summary>
        public static void SettingsMenuSelectTabCategoryPostfix(SettingsMenu __instance, Setting.SettingCategory category)
        {
            TryRegisterModSettings();
            EnsureRegisteredDefinitionsInLiveSettings(false, false);
            SettingsMenuCategoryExtender.EnsureAttached(__instance);
            var extender = __instance != null ? __instance.GetComponent<SettingsMenuCategoryExtender>() : null;
            if (extender != null)
                extender.OnTabSelected(category);

            RefreshSettingsMenu(__instance, category);
            ModManagementSettings.RefreshMenuAffordances(__instance, category);
        }

        /// <summary>
        /// Failures are logged, so a registration error does not break the menu patch that called
        /// it.
        /// </summary>
        private static void TryRegisterModSettings()
        {
            try
            {
                ModManagementSettings.RegisterSettings();
            }
            catch (Exception ex)
            {
                Logger?.LogError("Failed to register mod management settings: " + ex);
            }
        }

        /// <summary>
        /// Harmony prefix that replaces the game's reset, since returning false skips the original.
        /// Selecting General afterwards redraws the rows from the rebuilt list.
        /// </summary>
        public static bool SettingsMenuResetToDefaultPrefix(SettingsMenu __instance)
        {
            RebuildLiveSettingsAfterReset();
            if (__instance != null)
                __instance.SelectTab(Setting.SettingCategory.General);
            return false;
        }
    }
}
