// Stand-in for the game's Utils.Create(path, parent) (Assembly-CSharp): builds the settings-row prefabs the plug-in and SettingsMenu create by resource path.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class Utils
{
    /// <summary>
    /// Row prefabs: child 0 is the label (with a tooltip), child 1 the control, and the float row's
    /// child 2 its value text. Unknown paths give null, as a missing resource would.
    /// </summary>
    public static GameObject Create(string path, Transform parent)
    {
        GameObject row;
        switch (path)
        {
            case "Special/GameSettingBool":
                row = NewRow("GameSettingBool(Clone)", parent);
                var toggle = Part("Toggle", row.transform, new Vector2(450f, 0f), new Vector2(40f, 40f)).AddComponent<Toggle>();
                var box = Part("Background", toggle.transform, Vector2.zero, new Vector2(32f, 32f)).AddComponent<Image>();
                toggle.targetGraphic = box;
                toggle.graphic = Part("Checkmark", box.transform, Vector2.zero, new Vector2(20f, 20f)).AddComponent<Image>();
                Part("Label", toggle.transform, new Vector2(-60f, 0f), new Vector2(80f, 40f)).AddComponent<TextMeshProUGUI>();
                break;
            case "Special/GameSettingFloat":
                row = NewRow("GameSettingFloat(Clone)", parent);
                Part("Slider", row.transform, new Vector2(250f, 0f), new Vector2(300f, 20f)).AddComponent<Slider>();
                Part("Value", row.transform, new Vector2(470f, 0f), new Vector2(100f, 40f)).AddComponent<TextMeshProUGUI>();
                break;
            case "Special/GameSettingInput":
                row = NewRow("GameSettingInput(Clone)", parent);
                var key = Part("Button", row.transform, new Vector2(430f, 0f), new Vector2(160f, 40f));
                key.AddComponent<Image>();
                key.AddComponent<Button>();
                Part("Text", key.transform, Vector2.zero, new Vector2(160f, 40f)).AddComponent<TextMeshProUGUI>();
                break;
            case "Special/GameSettingInt":
                row = NewRow("GameSettingInt(Clone)", parent);
                var field = Part("InputField", row.transform, new Vector2(430f, 0f), new Vector2(160f, 40f));
                var input = field.AddComponent<TMP_InputField>();
                input.textComponent = Part("Text", field.transform, Vector2.zero, new Vector2(160f, 40f)).AddComponent<TextMeshProUGUI>();
                break;
            case "Special/GameSettingDropdown":
                row = NewRow("GameSettingDropdown(Clone)", parent);
                var dropdownObject = Part("Dropdown", row.transform, new Vector2(400f, 0f), new Vector2(220f, 40f));
                dropdownObject.AddComponent<Image>();
                var dropdown = dropdownObject.AddComponent<TMP_Dropdown>();
                dropdown.captionText = Part("Label", dropdownObject.transform, Vector2.zero, new Vector2(200f, 40f)).AddComponent<TextMeshProUGUI>();
                var template = Part("Template", dropdownObject.transform, new Vector2(0f, -20f), new Vector2(220f, 150f));
                template.AddComponent<Image>();
                var scroll = template.AddComponent<ScrollRect>();
                var viewport = Part("Viewport", template.transform, Vector2.zero, new Vector2(220f, 150f));
                scroll.viewport = (RectTransform)viewport.transform;
                scroll.content = (RectTransform)Part("Content", viewport.transform, Vector2.zero, new Vector2(0f, 28f)).transform;
                template.SetActive(false);
                dropdown.template = (RectTransform)template.transform;
                break;
            default:
                return null;
        }
        return row;
    }

    private static GameObject NewRow(string name, Transform parent)
    {
        var row = new GameObject(name, typeof(RectTransform));
        row.transform.SetParent(parent, false);
        ((RectTransform)row.transform).sizeDelta = new Vector2(1000f, 40f);
        var label = Part("Label", row.transform, new Vector2(-300f, 0f), new Vector2(400f, 40f));
        label.AddComponent<TextMeshProUGUI>();
        label.AddComponent<UITooltip>();
        return row;
    }

    private static GameObject Part(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent, false);
        var rect = (RectTransform)part.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return part;
    }
}
