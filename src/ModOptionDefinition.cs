using System;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// A plain option for the game's settings menu, registered with ModOptionsMenu.Register. It is
    /// turned into one of the game's Setting objects by CreateSetting, so the game spawns, saves and
    /// loads it like its own settings.
    /// </summary>
    public class ModOptionDefinition
    {
        public string Id { get; private set; }
        public string Label { get; private set; }
        public string Description { get; private set; }
        internal ModOptionKind Kind { get; private set; }
        public Setting.SettingCategory Category { get; private set; }
        /// <summary>
        /// True when the option sits on a tab of its own; ModOptionsMenu resolves CustomCategory to
        /// a category index of 100 or more at registration.
        /// </summary>
        public bool UsesCustomCategory { get; private set; }
        public string CustomCategory { get; private set; }
        public ModDropdownChoice[] Choices { get; private set; }
        /// <summary>
        /// When true (the default), a late registration takes its value from settings.json.
        /// </summary>
        public bool RestoreSavedValue { get; private set; } = true;
        /// <summary>
        /// Replaces the default binding of an int row's input field. Only used for Int options.
        /// </summary>
        public Action<GameObject, SettingInt> IntRowBinder { get; set; }

        private bool boolDefault;
        private float floatDefault;
        private float floatMin;
        private float floatMax;
        private int intDefault;
        private int intMin;
        private int intMax;
        private KeyCode keyDefault;
        private Action<bool> boolApply;
        private Action<float> floatApply;
        private Action<int> intApply;
        private Action<KeyCode> keyApply;
        private Func<float, string> floatFormatter;

        private ModOptionDefinition(string id, string label, string description, ModOptionKind kind, Setting.SettingCategory category)
        {
            Id = id;
            Label = label;
            Description = description;
            Kind = kind;
            Category = category;
        }

        public static ModOptionDefinition Bool(string id, string label, string description, Setting.SettingCategory category, bool defaultValue, Action<bool> apply)
        {
            return new ModOptionDefinition(id, label, description, ModOptionKind.Bool, category)
            {
                boolDefault = defaultValue,
                boolApply = apply
            };
        }

        /// <summary>
        /// A toggle on a custom tab (for example "Mods"), with no apply callback.
        /// </summary>
        public static ModOptionDefinition Bool(string id, string label, string description, string customCategory, bool defaultValue)
        {
            return new ModOptionDefinition(id, label, description, ModOptionKind.Bool, Setting.SettingCategory.General)
            {
                boolDefault = defaultValue,
                UsesCustomCategory = true,
                CustomCategory = customCategory
            };
        }

        /// <summary>
        /// The formatter gives the value text shown next to the slider, e.g. 0.5 as "50%".
        /// </summary>
        public static ModOptionDefinition Float(string id, string label, string description, Setting.SettingCategory category, float defaultValue, float min, float max, Action<float> apply, Func<float, string> formatter)
        {
            return new ModOptionDefinition(id, label, description, ModOptionKind.Float, category)
            {
                floatDefault = defaultValue,
                floatMin = min,
                floatMax = max,
                floatApply = apply,
                floatFormatter = formatter
            };
        }

        public static ModOptionDefinition Int(string id, string label, string description, Setting.SettingCategory category, int defaultValue, int min, int max, Action<int> apply)
        {
            return new ModOptionDefinition(id, label, description, ModOptionKind.Int, category)
            {
                intDefault = defaultValue,
                intMin = min,
                intMax = max,
                intApply = apply
            };
        }

        /// <summary>
        /// The value is the index of the chosen entry in choices.
        /// </summary>
        public static ModOptionDefinition Dropdown(string id, string label, string description, Setting.SettingCategory category, int defaultValue, ModDropdownChoice[] choices, Action<int> apply)
        {
            return new ModOptionDefinition(id, label, description, ModOptionKind.Dropdown, category)
            {
                intDefault = defaultValue,
                Choices = choices ?? new ModDropdownChoice[0],
                intApply = apply
            };
        }

        public static ModOptionDefinition Keybind(string id, string label, string description, Setting.SettingCategory category, KeyCode defaultValue, Action<KeyCode> apply)
        {
            return new ModOptionDefinition(id, label, description, ModOptionKind.Keybind, category)
            {
                keyDefault = defaultValue,
                keyApply = apply
            };
        }

        /// <summary>
        /// Keeps a late registration at its default instead of the value in settings.json.
        /// </summary>
        public ModOptionDefinition WithoutSavedValueRestore()
        {
            RestoreSavedValue = false;
            return this;
        }

        internal void SetResolvedCategory(Setting.SettingCategory category)
        {
            Category = category;
        }

        /// <summary>
        /// Builds a fresh game setting named Id at its default value. Its apply hands the current
        /// value to the option's callback.
        /// </summary>
        public Setting CreateSetting()
        {
            switch (Kind)
            {
                case ModOptionKind.Float:
                {
                    var setting = new FormattedSettingFloat { name = Id, category = Category, min = floatMin, max = floatMax, value = floatDefault, formatter = floatFormatter };
                    setting.apply = () => floatApply?.Invoke(setting.value);
                    return setting;
                }
                case ModOptionKind.Int:
                {
                    var setting = new SettingInt { name = Id, category = Category, min = intMin, max = intMax, value = intDefault };
                    setting.apply = () => intApply?.Invoke(setting.value);
                    return setting;
                }
                case ModOptionKind.Dropdown:
                {
                    var keys = new string[Choices.Length];
                    for (int i = 0; i < Choices.Length; i++)
                        keys[i] = Choices[i]?.Key;
                    var setting = new SettingDropdown { name = Id, category = Category, options = keys, value = intDefault };
                    setting.apply = () => intApply?.Invoke(setting.value);
                    return setting;
                }
                case ModOptionKind.Keybind:
                {
                    var setting = new SettingKeybind { name = Id, category = Category, value = keyDefault };
                    setting.apply = () => keyApply?.Invoke(setting.value);
                    return setting;
                }
                default:
                {
                    var setting = new SettingBool { name = Id, category = Category, value = boolDefault };
                    setting.apply = () => boolApply?.Invoke(setting.value);
                    return setting;
                }
            }
        }

        /// <summary>
        /// A float setting whose slider text comes from the option's formatter.
        /// </summary>
        private sealed class FormattedSettingFloat : SettingFloat
        {
            public Func<float, string> formatter;

            public override string GetDisplayString()
            {
                return formatter != null ? formatter(value) : base.GetDisplayString();
            }
        }
    }

    /// <summary>
    /// One dropdown entry. Key is stored in the locale key "gameset" + option id + Key; Label is
    /// the text shown.
    /// </summary>
    public class ModDropdownChoice
    {
        public string Key { get; private set; }
        public string Label { get; private set; }

        public ModDropdownChoice(string key, string label)
        {
            Key = key;
            Label = label;
        }
    }

    /// <summary>
    /// A row built by the mod itself: the prefab at TemplateResourcePath is spawned on the tab and
    /// handed to Binder. Nothing is stored in the game's settings.
    /// </summary>
    public class ModCustomSettingDefinition
    {
        public string Id { get; set; }
        public string Label { get; set; }
        public string Description { get; set; }
        public Setting.SettingCategory Category { get; set; }
        /// <summary>
        /// When set, replaces Category with the custom tab of that name at registration.
        /// </summary>
        public string CustomCategory { get; set; }
        public string TemplateResourcePath { get; set; }
        public Action<GameObject> Binder { get; set; }
        /// <summary>
        /// Null means always visible. Asked each time the tab is built.
        /// </summary>
        public Func<bool> IsVisible { get; set; }
    }

    /// <summary>
    /// A custom settings tab: its display name and the category index (100 and up) it is cast to.
    /// </summary>
    public class ModOptionCategoryEntry
    {
        public string DisplayName { get; private set; }
        public int CategoryIndex { get; private set; }

        public ModOptionCategoryEntry(string displayName, int categoryIndex)
        {
            DisplayName = displayName;
            CategoryIndex = categoryIndex;
        }
    }
}
