// Stand-in for the game's SettingsMenu (Assembly-CSharp): the settings window with its tabs, rows and footer; only the members the plug-in uses.
using System;
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class SettingsMenu : MonoBehaviour
{
    public static SettingsMenu instance;

    public RectTransform content;

    private List<GameObject> spawnedSettings = new List<GameObject>();

    private Setting.SettingCategory currentCategory;

    public static void OpenMenu(Transform parent)
    {
        if (instance != null)
            return;

        var menu = new GameObject("SettingsMenu", typeof(RectTransform));
        menu.transform.SetParent(parent, false);
        ((RectTransform)menu.transform).sizeDelta = new Vector2(1200f, 800f);
        menu.AddComponent<SettingsMenu>();
    }

    private void Awake()
    {
        instance = this;
        var rect = (RectTransform)transform;

        var tabs = NewChild("Tabs", rect, new Vector2(0f, 370f), new Vector2(1200f, 50f));
        foreach (Setting.SettingCategory category in Enum.GetValues(typeof(Setting.SettingCategory)))
        {
            Setting.SettingCategory tabCategory = category;
            Button tab = NewButton(category.ToString(), tabs, new Vector2(-500f + (int)category * 170f, 0f), new Vector2(160f, 50f), category.ToString());
            tab.onClick.AddPersistentListener(() => SelectTab(tabCategory));
        }

        content = NewChild("Content", rect, new Vector2(0f, 340f), new Vector2(1100f, 0f));
        content.anchorMin = content.anchorMax = new Vector2(0.5f, 1f);
        content.pivot = new Vector2(0.5f, 1f);
        content.anchoredPosition = Vector2.zero;

        var footer = NewChild("Footer", rect, new Vector2(0f, -370f), new Vector2(1200f, 60f));
        Button back = NewButton("Back", footer, new Vector2(-500f, 0f), new Vector2(160f, 50f), "Back");
        back.GetComponentInChildren<TextMeshProUGUI>().gameObject.AddComponent<UILocalizer>().key = "back";
        back.onClick.AddPersistentListener(Close);
        Button reset = NewButton("Reset", footer, new Vector2(500f, 0f), new Vector2(160f, 50f), "Reset");
        reset.onClick.AddPersistentListener(ResetToDefault);
        var title = NewChild("Title", footer, Vector2.zero, new Vector2(300f, 50f)).gameObject.AddComponent<TextMeshProUGUI>();
        title.text = "Settings";
    }

    private void Start()
    {
        SelectTab(Setting.SettingCategory.General);
    }

    /// <summary>Replaces the rows with one row per setting of the category, in GetAllSettings order.</summary>
    public void SelectTab(Setting.SettingCategory category)
    {
        currentCategory = category;
        foreach (GameObject row in spawnedSettings)
        {
            if (row != null)
                Destroy(row);
        }
        spawnedSettings.Clear();

        float height = 0f;
        foreach (Setting setting in Settings.GetAllSettings())
        {
            if (setting == null || setting.category != category)
                continue;
            GameObject row = SpawnRow(setting);
            if (row == null)
                continue;
            var rowRect = row.GetComponent<RectTransform>();
            rowRect.anchoredPosition = new Vector2(0f, -height - rowRect.sizeDelta.y * 0.5f);
            height += rowRect.sizeDelta.y;
            spawnedSettings.Add(row);
        }
        content.sizeDelta = new Vector2(content.sizeDelta.x, height);
    }

    public void ResetToDefault()
    {
        Settings.settings = Settings.DefaultSettings();
        Settings.ApplyAll();
        Settings.SaveSettings();
        SelectTab(currentCategory);
    }

    public void Close()
    {
        Settings.SaveSettings();
        if (instance == this)
            instance = null;
        Destroy(gameObject);
    }

    /// <summary>Waits for the next key press and binds it.</summary>
    public IEnumerator WaitForKeyPress(SettingKeybind keybind, TextMeshProUGUI txt)
    {
        if (txt != null)
            txt.text = "...";
        while (true)
        {
            yield return null;
            foreach (KeyCode key in Enum.GetValues(typeof(KeyCode)))
            {
                if (key == KeyCode.None || !Input.GetKeyDown(key))
                    continue;
                keybind.SetValue(key == KeyCode.Escape ? KeyCode.None : key);
                keybind.Apply();
                if (txt != null)
                    txt.text = keybind.GetDisplayString();
                yield break;
            }
        }
    }

    private GameObject SpawnRow(Setting setting)
    {
        string prefab = setting is SettingBool ? "Special/GameSettingBool"
            : setting is SettingFloat ? "Special/GameSettingFloat"
            : setting is SettingDropdown ? "Special/GameSettingDropdown"
            : setting is SettingKeybind ? "Special/GameSettingInput"
            : "Special/GameSettingInt";
        GameObject row = Utils.Create(prefab, content);
        if (row == null)
            return null;

        Transform labelObject = row.transform.GetChild(0);
        labelObject.GetComponent<TextMeshProUGUI>().text = Locale.GetOther("gameset" + setting.name);
        var tooltip = labelObject.GetComponent<UITooltip>();
        tooltip.tipName = "gameset" + setting.name;
        tooltip.tipDesc = "gameset" + setting.name + "dsc";

        Transform control = row.transform.GetChild(1);
        switch (setting)
        {
            case SettingBool flag:
                var toggle = control.GetComponent<Toggle>();
                toggle.SetIsOnWithoutNotify(flag.value);
                toggle.onValueChanged.AddListener(isOn => { flag.SetValue(isOn); flag.Apply(); });
                break;
            case SettingFloat number:
                var slider = control.GetComponent<Slider>();
                var valueText = row.transform.GetChild(2).GetComponent<TextMeshProUGUI>();
                slider.minValue = number.min;
                slider.maxValue = number.max;
                slider.SetValueWithoutNotify(number.value);
                valueText.text = number.GetDisplayString();
                slider.onValueChanged.AddListener(value => { number.SetValue(value); number.Apply(); valueText.text = number.GetDisplayString(); });
                break;
            case SettingDropdown choice:
                var dropdown = control.GetComponent<TMP_Dropdown>();
                dropdown.ClearOptions();
                var options = new List<string>();
                foreach (string option in choice.options)
                    options.Add(Locale.GetOther("gameset" + setting.name + option));
                dropdown.AddOptions(options);
                dropdown.SetValueWithoutNotify(choice.value);
                dropdown.onValueChanged.AddListener(value => { choice.SetValue(value); choice.Apply(); });
                break;
            case SettingKeybind keybind:
                var keyText = control.GetComponentInChildren<TextMeshProUGUI>();
                keyText.text = keybind.GetDisplayString();
                control.GetComponent<Button>().onClick.AddListener(() => StartCoroutine(WaitForKeyPress(keybind, keyText)));
                break;
            case SettingInt whole:
                var input = control.GetComponent<TMP_InputField>();
                input.SetTextWithoutNotify(whole.value.ToString());
                input.onEndEdit.AddListener(text =>
                {
                    if (int.TryParse(text, out int parsed))
                    {
                        whole.SetValue(parsed);
                        whole.Apply();
                    }
                    input.SetTextWithoutNotify(whole.value.ToString());
                });
                break;
        }
        return row;
    }

    private static RectTransform NewChild(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var child = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
        child.SetParent(parent, false);
        child.anchoredPosition = position;
        child.sizeDelta = size;
        return child;
    }

    private static Button NewButton(string name, Transform parent, Vector2 position, Vector2 size, string label)
    {
        RectTransform rect = NewChild(name, parent, position, size);
        rect.gameObject.AddComponent<Image>();
        var button = rect.gameObject.AddComponent<Button>();
        var text = NewChild("Text", rect, Vector2.zero, size).gameObject.AddComponent<TextMeshProUGUI>();
        text.text = label;
        return button;
    }
}
