/*
 * Keeps an ordered registry of mod-defined run settings, stores their current values apart from
 * their defaults, and shows them as rows on the run setup screen. Register and Section append to
 * one shared list, and a plain setting joins whichever own section was registered last unless it
 * is given a game section. Get returns the stored value or calls Default, and Set stores or clears
 * a value and then calls OnChanged. Harmony postfixes on PreRunScript build the rows when the
 * screen starts and carry the persisted values inside preset codes on copy and paste. Refresher
 * closures made while building push reloaded values back into the controls. Initialize must run
 * first, because it applies those patches.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown;

/// <summary>
/// Adds settings to the run setup screen, either in own sections or inside the game's own sections.
///
///   WorldSettingsRegistry.Section("chaos", "Chaos");
///   WorldSettingsRegistry.Register(new WorldSettingsRegistry.WorldSetting {
///       Id = "chaos.enabled", Kind = WorldSettingsRegistry.Kind.Toggle, Label = "Enable Chaos",
///       Default = () => false });
///   var enabled = WorldSettingsRegistry.Get&lt;bool&gt;("chaos.enabled");
/// </summary>
public static class WorldSettingsRegistry
{
    /// <summary>
    /// Kind picks the prefab and control in CreateRow and the target type in ConvertToken; a
    /// Section row is only a header, and other settings point at it through Group.
    /// </summary>
    public enum Kind { Section, Toggle, Slider, Dropdown, InputField, Button }
    /// <summary>
    /// Chooses the parser in ParseInput, the saved-token type in ConvertToken and the content type
    /// of the input field.
    /// </summary>
    public enum InputType { Integer, Decimal, Text }

    public class WorldSetting
    {
        /// <summary>
        /// Must be non-empty and unique among registered settings; it keys the values dictionary
        /// and the saved JSON, and it forms part of the row's GameObject name.
        /// </summary>
        public string Id;
        public Kind Kind;
        public string Label;
        public string Tooltip;
        /// <summary>
        /// False for settings whose value is not written to run saves or preset codes.
        /// </summary>
        public bool Persist = true;

        /// <summary>Default used when the setting was never changed (and after Reset).</summary>
        public Func<object> Default;
        /// <summary>Called with the new value after the player changes it.</summary>
        public Action<object> OnChanged;

        // Slider
        public float Min;
        /// <summary>
        /// Min and Max are copied onto the Unity Slider, so a slider registered without a range
        /// runs from 0 to 1.
        /// </summary>
        public float Max = 1f;
        public bool WholeNumbers;
        /// <summary>
        /// Appended to the formatted value text, so a value of 2.5 with the postfix "x" shows as
        /// "2.5x".
        /// </summary>
        public string Postfix = "";

        // Dropdown
        public string[] Choices;

        // InputField
        public InputType InputType = InputType.Text;
        /// <summary>
        /// Greyed hint in an empty input field; for a Button it becomes the caption instead of
        /// Label when set.
        /// </summary>
        public string Placeholder;
        /// <summary>
        /// Parses the current text; returning null clears the value.
        /// </summary>
        public Func<string, object> Validate;

        // Button
        public Action OnClick;

        /// <summary>
        /// Set during registration to the Id of the own section registered last, to "game:" plus a
        /// game section name, or to null when no section came before; BuildRows matches rows to
        /// their place through it.
        /// </summary>
        internal string Group;
        /// <summary>
        /// Set only on sections; it names a game divider to sit next to, and null means the section
        /// goes at the top.
        /// </summary>
        internal string Anchor;
        /// <summary>
        /// With an Anchor, true places the section after the game group and its added rows, and
        /// false places it before the group's divider.
        /// </summary>
        internal bool PlaceBelow;
    }

    /// <summary>
    /// Anchors for Section(): the game's section dividers.
    /// </summary>
    public static class GameSection
    {
        /// <summary>
        /// These strings must equal the divider names in RunSettings.settingTypes, because game
        /// groups take their names from that list and are matched by plain string equality.
        /// </summary>
        public const string RunWide = "runwide";
        public const string Layer = "layer";
        public const string Player = "player";
        public const string Trader = "trader";
        public const string Other = "other";
        public const string Challenges = "challenges";
    }

    /// <summary>
    /// Registration order matters: it decides each setting's Group in Register and the order of
    /// rows within every group in BuildRows.
    /// </summary>
    private static readonly List<WorldSetting> settings = [];
    /// <summary>
    /// Holds only explicitly set values; a missing key means the Default applies, and null is never
    /// stored because Set removes the key instead.
    /// </summary>
    private static readonly Dictionary<string, object> values = [];
    /// <summary>
    /// Rebuilt on every BuildRows; each closure rereads one setting's value into its control
    /// without firing change listeners.
    /// </summary>
    private static readonly List<Action> refreshers = [];
    /// <summary>
    /// Prefix that tells a game-section Group apart from the Id of an own section.
    /// </summary>
    private const string GamePrefix = "game:";
    /// <summary>
    /// Property name under which WriteToSave nests the persisted values in the run save.
    /// </summary>
    public const string SaveKey = "qolWorldSettings";
    private static ManualLogSource Logger;
    /// <summary>
    /// Guards Initialize so the Harmony patches are applied at most once.
    /// </summary>
    private static bool initialized;

    public static IReadOnlyList<WorldSetting> Settings => settings;

    public static void Initialize(ManualLogSource logger)
    {
        if (initialized) return;
        initialized = true;
        Logger = logger;
        // PatchAll with this type applies the HarmonyPatch methods declared in this class.
        new Harmony("org.bepinex.plugins.qol.worldsettings").PatchAll(typeof(WorldSettingsRegistry));
    }

    public static WorldSetting Register(WorldSetting setting)
    {
        // Throws on a null setting, an empty Id or a duplicate Id before any state changes.
        Validate(setting);
        // The group is the last section registered so far, so call order matters: Section("a"),
        // Register(x), Section("b"), Register(y) puts x under a and y under b.
        if (setting.Kind != Kind.Section)
            setting.Group = settings.LastOrDefault(s => s.Kind == Kind.Section)?.Id;
        settings.Add(setting);
        return setting;
    }

    /// <summary>
    /// Places the setting in a game section; a section places itself after a game column.
    /// </summary>
    public static WorldSetting Register(WorldSetting setting, string gameSection)
    {
        // A null or empty game section falls back to the plain overload, which uses the last own
        // section.
        if (string.IsNullOrEmpty(gameSection)) return Register(setting);
        // The null check comes first so a null setting reaches Validate and gets its message
        // there.
        if (setting != null && setting.Kind == Kind.Section)
            throw new ArgumentException("Use Section(id, label, gameSection, below) to place a section.");
        Validate(setting);
        // The name is not checked here; if BuildRows finds no game group of that name, the row
        // goes at the very end.
        setting.Group = GamePrefix + gameSection;
        settings.Add(setting);
        return setting;
    }

    /// <summary>
    /// A section holds no value, so it is never persisted.
    /// </summary>
    public static WorldSetting Section(string id, string label)
        => Register(new WorldSetting { Id = id, Kind = Kind.Section, Label = label, Persist = false });

    /// <summary>
    /// The anchor is checked only when rows are built; an unknown name logs a warning and the
    /// section is placed at the top.
    /// </summary>
    public static WorldSetting Section(string id, string label, string gameSection, bool below = false)
    {
        var section = Section(id, label);
        section.Anchor = gameSection;
        section.PlaceBelow = below;
        return section;
    }

    private static void Validate(WorldSetting setting)
    {
        if (setting == null || string.IsNullOrEmpty(setting.Id))
            throw new ArgumentException("World setting needs an Id.");
        // Linear scan over every registered setting.
        if (settings.Any(s => s.Id == setting.Id))
            throw new ArgumentException($"World setting '{setting.Id}' is already registered.");
    }

    // ---- Values ----

    public static object Get(string id)
    {
        // A stored value wins; otherwise Default is invoked on every call, and an unknown id or a
        // missing Default gives null.
        if (values.TryGetValue(id, out var value)) return value;
        return Find(id)?.Default?.Invoke();
    }

    public static T Get<T>(string id, T fallback = default)
    {
        var value = Get(id);
        if (value == null) return fallback;
        // A value already of type T is returned as is.
        if (value is T typed) return typed;
        // Otherwise it is converted with the invariant culture; a stored float 3.7 read as int
        // gives 4, and a failed conversion returns the fallback.
        try { return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        catch { return fallback; }
    }

    /// <summary>
    /// True only for an explicitly stored value, even one equal to the default.
    /// </summary>
    public static bool IsSet(string id) => values.ContainsKey(id);

    public static void Set(string id, object value)
    {
        // Null clears the key, so later reads fall back to Default.
        if (value == null) values.Remove(id);
        else values[id] = value;
        // OnChanged fires on every call, with null too and when the value is unchanged; an id that
        // is not registered is still stored.
        Find(id)?.OnChanged?.Invoke(value);
    }

    /// <summary>
    /// Clears stored values only; no OnChanged callbacks fire and the controls are not refreshed.
    /// </summary>
    public static void ResetToDefaults() => values.Clear();

    private static WorldSetting Find(string id) => settings.FirstOrDefault(s => s.Id == id);

    // ---- Persistence ----

    public static void WriteToSave(JObject save)
    {
        // The local values here is the JObject of persisted values and hides the static field.
        if (save == null) return;
        var values = WriteValues();
        // An empty result removes the key, so the save keeps no stale entry.
        if (values.Count > 0) save[SaveKey] = values;
        else save.Remove(SaveKey);
    }

    /// <summary>
    /// A missing or non-object entry passes null, which still resets every value to its default.
    /// </summary>
    public static void ReadFromSave(JObject save)
        => ReadValues(save?[SaveKey] as JObject);

    /// <summary>
    /// Writes only persisted settings that have a stored value; settings left at their default
    /// produce no entry.
    /// </summary>
    private static JObject WriteValues()
    {
        var written = new JObject();
        foreach (var setting in settings)
            if (setting.Persist && values.TryGetValue(setting.Id, out var value) && value != null)
                written[setting.Id] = JToken.FromObject(value);
        return written;
    }

    private static void ReadValues(JObject saved)
    {
        // Clears first, so settings absent from the data, and every non-persisted value, go back
        // to their defaults.
        ResetToDefaults();
        if (saved == null) return;
        foreach (var setting in settings)
            if (setting.Persist && saved[setting.Id] is JToken token && token.Type != JTokenType.Null)
            {
                // A token that cannot be converted logs a warning and leaves that setting at its
                // default while the others still load; OnChanged is not called.
                try { values[setting.Id] = ConvertToken(setting, token); }
                catch (Exception e) { Logger?.LogWarning($"[WorldSettings] Ignoring saved '{setting.Id}': {e.Message}"); }
            }
    }

    public static bool HasPersistedValues
        => settings.Any(s => s.Persist && values.ContainsKey(s.Id));

    /// <summary>
    /// Matches the tag only at the end of the decoded preset text, allowing trailing whitespace,
    /// and captures its base64 body.
    /// </summary>
    private static readonly Regex PresetTag = new(@"/\*qolWorld:([A-Za-z0-9+/=]*)\*/\s*$");
    /// <summary>
    /// These two strings must build text the PresetTag pattern matches, or a pasted code would not
    /// be recognised.
    /// </summary>
    private const string PresetTagOpen = "/*qolWorld:";
    private const string PresetTagClose = "*/";

    /// <summary>
    /// Runs as the first postfix, after the game has put its compressed code on the clipboard.
    /// </summary>
    [HarmonyPatch(typeof(PreRunScript), "CopyToClipboard")]
    [HarmonyPostfix, HarmonyPriority(Priority.First)]
    private static void CopyToClipboard_Postfix()
    {
        // With no persisted settings the clipboard is left untouched.
        if (!settings.Any(s => s.Persist)) return;
        try
        {
            var decoded = PreRunScript.DecompressString(GUIUtility.systemCopyBuffer);
            // Removes any earlier tag, so copying repeatedly does not stack tags.
            decoded = PresetTag.Replace(decoded, string.Empty).TrimEnd();
            // The JSON of the persisted values is base64-encoded between the open and close
            // markers; with nothing stored it still writes an empty object.
            var tag = PresetTagOpen + Convert.ToBase64String(Encoding.UTF8.GetBytes(WriteValues().ToString(Formatting.None))) + PresetTagClose;
            GUIUtility.systemCopyBuffer = PreRunScript.CompressString(decoded + tag);
        }
        catch (Exception e) { Logger?.LogWarning($"[WorldSettings] Could not add world settings to preset code: {e.Message}"); }
    }

    /// <summary>
    /// A code without a tag returns before ReadValues, so the current values stay; any failure only
    /// logs a warning.
    /// </summary>
    [HarmonyPatch(typeof(PreRunScript), "PasteFromClipboard")]
    [HarmonyPostfix]
    private static void PasteFromClipboard_Postfix()
    {
        try
        {
            var match = PresetTag.Match(PreRunScript.DecompressString(GUIUtility.systemCopyBuffer));
            if (!match.Success) return;
            var saved = JObject.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(match.Groups[1].Value)));
            // ReadValues resets first, so settings absent from the tag revert to their defaults.
            ReadValues(saved);
            RefreshDisplays();
        }
        catch (Exception e) { Logger?.LogWarning($"[WorldSettings] Could not read world settings from preset code: {e.Message}"); }
    }

    public static void RefreshDisplays()
    {
        // Each refresher runs in its own try block, so one failure does not stop the rest.
        foreach (var refresh in refreshers)
            try { refresh(); } catch (Exception e) { Logger?.LogWarning($"[WorldSettings] Display refresh failed: {e.Message}"); }
    }

    private static object ConvertToken(WorldSetting setting, JToken token)
    {
        switch (setting.Kind)
        {
            case Kind.Toggle: return token.Value<bool>();
            case Kind.Slider: return token.Value<float>();
            // A dropdown stores the index of the chosen option.
            case Kind.Dropdown: return token.Value<int>();
            case Kind.InputField:
                return setting.InputType switch
                {
                    InputType.Integer => token.Value<int>(),
                    InputType.Decimal => token.Value<float>(),
                    _ => token.Value<string>()
                };
            // Sections, buttons and any other kind keep the untyped token value.
            default: return token.ToObject<object>();
        }
    }

    // ---- UI ----

    private class GameGroup
    {
        /// <summary>
        /// Taken from the divider queue; null when there are more divider rows than names.
        /// </summary>
        public string Name;
        /// <summary>
        /// The divider row comes first, followed by the game's setting rows.
        /// </summary>
        public readonly List<RectTransform> Rows = [];
    }

    /// <summary>
    /// Runs as the last postfix, and only when some setting is registered and the content container
    /// exists.
    /// </summary>
    [HarmonyPatch(typeof(PreRunScript), "Start")]
    [HarmonyPostfix, HarmonyPriority(Priority.Last)]
    private static void PreRunScript_Start_Postfix(PreRunScript __instance)
    {
        if (settings.Count == 0 || __instance == null || __instance.customSettingContent == null) return;
        // Values are reset each time the screen starts, so nothing carries over from an earlier
        // visit until a paste or ReadFromSave loads it.
        ResetToDefaults();
        try { BuildRows(__instance.customSettingContent); }
        catch (Exception e) { Logger?.LogError($"[WorldSettings] Failed to build rows: {e}"); }
    }

    /// <summary>
    /// Creates one row per setting, then places the mod's rows among the game's existing children
    /// and stacks all of them by hand.
    /// </summary>
    private static void BuildRows(RectTransform content)
    {
        var known = CollectGameGroups(content);
        var knownGroups = new HashSet<string>(known.Where(g => g.Name != null).Select(g => g.Name));
        // Cleared because CreateRow adds fresh closures bound to the new controls.
        refreshers.Clear();
        var built = new Dictionary<WorldSetting, RectTransform>();
        foreach (var setting in settings)
        {
            var row = CreateRow(setting, content);
            if (row != null) built[setting] = row.GetComponent<RectTransform>();
        }

        // Sections without a known game anchor come first, in registration order.
        var topSections = settings.Where(s => s.Kind == Kind.Section).ToList();
        // Non-section rows whose setting matches, in registration order.
        IEnumerable<RectTransform> RowOf(Func<WorldSetting, bool> match) => settings.Where(s => s.Kind != Kind.Section && match(s) && built.ContainsKey(s)).Select(s => built[s]);
        // A section's header followed by its rows; a null section collects settings registered
        // before any section.
        IEnumerable<RectTransform> SectionWith(WorldSetting section)
        {
            var list = new List<RectTransform>();
            if (section != null && built.TryGetValue(section, out var header)) list.Add(header);
            var group = section?.Id;
            list.AddRange(RowOf(s => s.Group == group));
            return list;
        }

        bool unknown(WorldSetting s) => s.Anchor != null && !knownGroups.Contains(s.Anchor);
        // Sections without an anchor, or with an unknown one, both go at the top.
        bool atTop(WorldSetting s) => s.Anchor == null || !knownGroups.Contains(s.Anchor);
        foreach (var s in topSections.Where(unknown))
            Logger?.LogWarning($"Unknown game section '{s.Anchor}' for '{s.Id}'.");

        var ordered = new List<RectTransform>();

        ordered.AddRange(SectionWith(null));
        foreach (var s in topSections.Where(atTop)) ordered.AddRange(SectionWith(s));

        // Example: Section("s", "S", GameSection.Trader) puts S just before the trader divider;
        // with below set it follows the trader rows and any Register(x, "trader") rows.
        foreach (var group in known)
        {
            // A section can be pinned above or below a game group.
            foreach (var from in topSections.Where(s => !atTop(s) && s.Anchor == group.Name && !s.PlaceBelow))
                ordered.AddRange(SectionWith(from));
            ordered.AddRange(group.Rows);
            ordered.AddRange(RowOf(s => s.Group == GamePrefix + group.Name));
            foreach (var from in topSections.Where(s => !atTop(s) && s.Anchor == group.Name && s.PlaceBelow))
                ordered.AddRange(SectionWith(from));
        }

        // Rows registered to game sections that matched no group come last.
        ordered.AddRange(RowOf(s => s.Group != null && s.Group.StartsWith(GamePrefix) && !knownGroups.Contains(s.Group.Substring(GamePrefix.Length))));

        // Each row is centred below the previous one, with 3 units of overlap; heights 40 and 50
        // give centres at -20 and -62 and a total of 84.
        var y = 0f;
        foreach (var row in ordered)
        {
            row.anchoredPosition = new Vector2(0f, -(y + row.sizeDelta.y * 0.5f));
            y += row.sizeDelta.y - 3f;
        }

        // The content height is set to the stacked total so it matches the rows.
        content.sizeDelta = new Vector2(content.sizeDelta.x, y);
    }

    /// <summary>
    /// Group names are taken, in order, from the game's own divider list.
    /// </summary>
    private static List<GameGroup> CollectGameGroups(RectTransform content)
    {
        // Relies on divider children in the content appearing in the same order as the non-empty
        // dividers in settingTypes.
        var dividers = new Queue<string>(RunSettings.settingTypes.Where(t => !string.IsNullOrEmpty(t.divider)).Select(t => t.divider));
        var groups = new List<GameGroup>();

        var current = new GameGroup();
        foreach (Transform child in content)
        {
            // The mod's own rows from an earlier build carry this name prefix and are skipped.
            if (child.name.StartsWith("QoLWorldSetting_")) continue;
            // Any child without a RunSettingDisplay counts as a divider and starts a new group.
            if (child.GetComponent<RunSettingDisplay>() == null)
            {
                if (current.Rows.Count > 0) groups.Add(current);
                current = new GameGroup { Name = dividers.Count > 0 ? dividers.Dequeue() : null };
            }

            // The divider becomes the first row of its group; children before the first divider
            // form an unnamed group.
            current.Rows.Add((RectTransform)child);
        }

        if (current.Rows.Count > 0) groups.Add(current);
        return groups;
    }

    /// <summary>
    /// Builds one row from a game prefab, with controls found by child index in each prefab.
    /// </summary>
    private static GameObject CreateRow(WorldSetting setting, RectTransform content)
    {
        switch (setting.Kind)
        {
            case Kind.Section:
            {
                // Child 0 of RunSettingDivider is its label.
                var divider = Utils.Create("Special/RunSettingDivider", content);
                divider.name = "QoLWorldSetting_" + setting.Id;
                divider.transform.GetChild(0).GetComponent<TextMeshProUGUI>().text = setting.Label;
                return divider;
            }
            case Kind.Toggle:
            {
                var row = CreateLabeledRow("Special/RunSettingBool", setting, content);
                var toggle = row.transform.GetChild(1).GetComponent<Toggle>();
                // Setting the state without notify keeps building the row from calling Set or
                // OnChanged.
                toggle.SetIsOnWithoutNotify(Get(setting.Id, false));
                refreshers.Add(() => toggle.SetIsOnWithoutNotify(Get(setting.Id, false)));
                toggle.onValueChanged.AddListener(v => Set(setting.Id, v));
                return row;
            }
            case Kind.Slider:
            {
                var row = CreateLabeledRow("Special/RunSettingFloat", setting, content);
                var slider = row.transform.GetChild(1).GetComponent<Slider>();
                var valueText = row.transform.GetChild(2).GetComponent<TextMeshProUGUI>();
                slider.minValue = setting.Min;
                slider.maxValue = setting.Max;
                slider.wholeNumbers = setting.WholeNumbers;
                void Refresh()
                {
                    // Min is the fallback when the value is missing or cannot be converted.
                    var v = Get(setting.Id, setting.Min);
                    slider.SetValueWithoutNotify(v);
                    valueText.text = FormatSlider(v) + setting.Postfix;
                }
                Refresh();
                refreshers.Add(Refresh);
                // User changes store the value and update the text directly, without going through
                // Refresh.
                slider.onValueChanged.AddListener(v =>
                {
                    Set(setting.Id, v);
                    valueText.text = FormatSlider(v) + setting.Postfix;
                });
                return row;
            }
            case Kind.Dropdown:
            {
                var row = CreateLabeledRow("Special/RunSettingDropdown", setting, content);
                var dropdown = row.transform.GetChild(1).GetComponent<TMP_Dropdown>();
                dropdown.ClearOptions();
                // Null choices give an empty list; the stored value is the selected index, 0 by
                // default.
                dropdown.AddOptions((setting.Choices ?? []).ToList());
                QoLModSettings.MakeDropdownScrollable(dropdown, 220f);
                dropdown.SetValueWithoutNotify(Get(setting.Id, 0));
                refreshers.Add(() => dropdown.SetValueWithoutNotify(Get(setting.Id, 0)));
                dropdown.onValueChanged.AddListener(v => Set(setting.Id, v));
                return row;
            }
            case Kind.InputField:
            {
                // The float prefab is reused only for its layout; its slider and value text are
                // swapped out by ReplaceControlSlot.
                var row = CreateLabeledRow("Special/RunSettingFloat", setting, content);
                var label = row.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
                var input = CreateInputField(row, label?.font, setting);
                refreshers.Add(() => input.SetTextWithoutNotify(InputText(setting)));
                // Every keystroke parses and stores; blank or unparsable text becomes null, which
                // clears the value back to its default.
                input.onValueChanged.AddListener(text => Set(setting.Id, ParseInput(setting, text)));
                // When editing ends the text is rewritten from the stored value, so "1.50" in a
                // Decimal field shows as "1.5" and invalid text is emptied.
                input.onEndEdit.AddListener(text =>
                {
                    var value = ParseInput(setting, text);
                    Set(setting.Id, value);
                    input.SetTextWithoutNotify(value == null ? string.Empty : Convert.ToString(value, CultureInfo.InvariantCulture));
                });
                return row;
            }
            case Kind.Button:
            {
                // A button holds no value, so it gets no refresher.
                var row = CreateLabeledRow("Special/RunSettingFloat", setting, content);
                var label = row.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
                CreateButton(
                    ReplaceControlSlot(row, typeof(Image), typeof(Button)),
                    label?.font,
                    setting);
                return row;
            }
            default: return null;
        }
    }

    /// <summary>
    /// The name prefix set here is what CollectGameGroups uses to skip the mod's rows.
    /// </summary>
    private static GameObject CreateLabeledRow(string prefab, WorldSetting setting, RectTransform content)
    {
        // Every RunSetting* prefab has child 0 as the game-styled label.
        var row = Utils.Create(prefab, content);
        row.name = "QoLWorldSetting_" + setting.Id;
        var label = row.transform.GetChild(0).gameObject;
        label.GetComponent<TextMeshProUGUI>().text = setting.Label;
        if (!string.IsNullOrEmpty(setting.Tooltip))
        {
            var tip = label.AddComponent<UITooltip>();
            tip.skipLocale = true;
            tip.tipName = setting.Label;
            tip.tipDesc = setting.Tooltip;
        }
        return row;
    }

    // Keeps the prefab's row metrics and replaces the game-styled control it adds.
    private static RectTransform ReplaceControlSlot(GameObject row, params Type[] components)
    {
        // The control spans the hidden children's area in row-local space, at least 190 by 36, and
        // is right-aligned to it.
        const float MinControlWidth = 190f;
        const float MinControlHeight = 36f;
        var rowRect = row.GetComponent<RectTransform>();
        var controlArea = LocalBounds(rowRect, row.transform.GetChild(1) as RectTransform);
        // Some prefabs use child 2 for their value text, others leave it as an unused sibling.
        if (row.transform.childCount > 2)
        {
            controlArea.Encapsulate(LocalBounds(rowRect, row.transform.GetChild(2) as RectTransform));
            row.transform.GetChild(2).gameObject.SetActive(false);
        }

        row.transform.GetChild(1).gameObject.SetActive(false);

        // The control is built hidden; the caller reveals it once complete.
        var control = new GameObject("Control", typeof(RectTransform));
        control.SetActive(false);
        control.transform.SetParent(row.transform, false);
        foreach (var component in components) control.AddComponent(component);

        var controlRect = control.GetComponent<RectTransform>();
        controlRect.pivot = controlRect.anchorMin = controlRect.anchorMax = new Vector2(0.5f, 0.5f);
        var width = Mathf.Max(controlArea.size.x, MinControlWidth);
        var height = Mathf.Max(controlArea.size.y + 8f, MinControlHeight);
        // Subtracting the rect centre turns pivot-relative bounds into a centre-anchored offset;
        // an area 150 wide ending at x 200 gives width 190 and x 105.
        controlRect.anchoredPosition = new Vector2(controlArea.max.x - width * 0.5f, controlArea.center.y) - rowRect.rect.center;
        controlRect.sizeDelta = new Vector2(width, height);
        return controlRect;
    }

    /// <summary>
    /// Converts the target's world corners into the local space of the given rect and returns their
    /// axis-aligned bounds.
    /// </summary>
    private static Bounds LocalBounds(RectTransform space, RectTransform target)
    {
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);
        // Starting from the first corner with zero size keeps the local origin out of the bounds.
        var bounds = new Bounds(space.InverseTransformPoint(corners[0]), Vector3.zero);
        for (var i = 1; i < 4; i++) bounds.Encapsulate(space.InverseTransformPoint(corners[i]));
        return bounds;
    }

    private static Sprite ControlSprite()
    {
        // Reuses the Start button's sprite, falling back to a sprite found by part of its name.
        var start = PreRunScript.instance?.mainCanvas?.transform.Find("RunSettings/CharSelect/Bottom/Start");
        return start?.GetComponent<Image>()?.sprite ?? ResourceLookupCache.FindSpriteContains("uiBlockNano");
    }

    private static TMP_FontAsset ControlFont(TMP_FontAsset fallback)
        => FontPatcher.GetRetroGamingFont() ?? fallback;

    private static TMP_InputField CreateInputField(GameObject row, TMP_FontAsset font, WorldSetting setting)
    {
        var slot = ReplaceControlSlot(row, typeof(Image), typeof(TMP_InputField));
        font = ControlFont(font);
        var background = slot.GetComponent<Image>();
        background.sprite = ControlSprite();
        background.type = Image.Type.Sliced;
        background.color = Color.white;

        // The RectMask2D viewport clips the text, inset 12 units on each side and 5 at top and
        // bottom.
        var viewport = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
        viewport.SetParent(slot, false);
        viewport.anchorMin = Vector2.zero;
        viewport.anchorMax = Vector2.one;
        viewport.offsetMin = new Vector2(12f, 5f);
        viewport.offsetMax = new Vector2(-12f, -5f);

        var text = CreateText(viewport, "Text", string.Empty, font, new Color(0.33f, 0.70f, 1f));
        var placeholder = CreateText(viewport, "Placeholder", setting.Placeholder ?? string.Empty, font, new Color(1f, 1f, 1f, 0.45f));
        var input = slot.GetComponent<TMP_InputField>();
        input.textViewport = viewport;
        input.textComponent = text;
        input.placeholder = placeholder;
        input.lineType = TMP_InputField.LineType.SingleLine;
        // Limits entry to 64 characters on a single line.
        input.characterLimit = 64;
        input.targetGraphic = background;
        input.selectionColor = new Color(0.35f, 0.62f, 1f, 0.45f);
        input.customCaretColor = true;
        input.caretColor = Color.white;
        input.caretWidth = 3;
        input.caretBlinkRate = 0.65f;
        input.contentType = setting.InputType switch
        {
            InputType.Integer => TMP_InputField.ContentType.IntegerNumber,
            InputType.Decimal => TMP_InputField.ContentType.DecimalNumber,
            _ => TMP_InputField.ContentType.Standard
        };
        // Shows only a stored value, so an unset field shows the placeholder rather than the
        // default.
        input.SetTextWithoutNotify(InputText(setting));
        slot.gameObject.SetActive(true);
        return input;
    }

    private static void CreateButton(RectTransform slot, TMP_FontAsset font, WorldSetting setting)
    {
        var image = slot.GetComponent<Image>();
        image.sprite = ControlSprite();
        image.type = Image.Type.Sliced;
        var button = slot.GetComponent<Button>();
        button.targetGraphic = image;
        // The caption is Placeholder when set, otherwise Label.
        CreateText(slot, "Text", setting.Placeholder ?? setting.Label, ControlFont(font), Color.white);
        slot.gameObject.SetActive(true);
        button.onClick.AddListener(() =>
        {
            // Exceptions from OnClick are logged and do not propagate.
            try { setting.OnClick?.Invoke(); }
            catch (Exception e) { Logger?.LogError($"[WorldSettings] Button '{setting.Id}' failed: {e}"); }
        });
    }

    /// <summary>
    /// The text stretches to fill its parent and is cut with an ellipsis instead of wrapping.
    /// </summary>
    private static TextMeshProUGUI CreateText(RectTransform parent, string name, string value, TMP_FontAsset font, Color color)
    {
        var gameObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        gameObject.transform.SetParent(parent, false);
        var rect = gameObject.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = rect.offsetMax = Vector2.zero;
        var text = gameObject.GetComponent<TextMeshProUGUI>();
        text.text = value;
        // A null font keeps the component's own font.
        if (font != null) text.font = font;
        text.fontSize = 20f;
        text.alignment = TextAlignmentOptions.MidlineLeft;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        text.color = color;
        text.raycastTarget = false;
        return text;
    }

    /// <summary>
    /// Empty when nothing is stored, even if a Default exists.
    /// </summary>
    private static string InputText(WorldSetting setting)
        => values.TryGetValue(setting.Id, out var value) && value != null
            ? Convert.ToString(value, CultureInfo.InvariantCulture)
            : string.Empty;

    /// <summary>
    /// A Validate callback takes precedence and also receives blank text; otherwise blank text
    /// gives null.
    /// </summary>
    private static object ParseInput(WorldSetting setting, string text)
    {
        if (setting.Validate != null) return setting.Validate(text);
        if (string.IsNullOrWhiteSpace(text)) return null;
        // A failed parse gives null; "1,5" fails as Decimal because the invariant Float style
        // allows no thousands separator.
        return setting.InputType switch
        {
            InputType.Integer => int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : null,
            InputType.Decimal => float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : null,
            _ => text
        };
    }

    /// <summary>
    /// Uses the current culture; values of 10 or more and negatives keep one decimal, so 12.34
    /// shows "12.3" and 3.456 shows "3.46".
    /// </summary>
    private static string FormatSlider(float v) => v >= 10f || v < 0f
        ? v.ToString("0.#")
        : v.ToString("0.##");
}
