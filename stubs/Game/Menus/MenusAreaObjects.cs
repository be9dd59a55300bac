// Stand-in for what the game's title scene and resources hold for the menus (Assembly-CSharp): the settings-row
// prefabs, the title screen's canvas with its menu art, footer and build tag, and the settings loaded at start.
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class MenusAreaObjects
{
    /// <summary>
    /// Registers the settings-row prefabs and a few sound clips that Utils.Create(path, parent) instantiates. Each row: child 0
    /// the label (with a tooltip), child 1 the control, and the float row's child 2 its value text.
    /// </summary>
    public static void RegisterPrefabs()
    {
        GameObject row = NewRow("GameSettingBool");
        var toggle = Part("Toggle", row.transform, new Vector2(450f, 0f), new Vector2(40f, 40f)).AddComponent<Toggle>();
        var box = Part("Background", toggle.transform, Vector2.zero, new Vector2(32f, 32f)).AddComponent<Image>();
        toggle.targetGraphic = box;
        toggle.graphic = Part("Checkmark", box.transform, Vector2.zero, new Vector2(20f, 20f)).AddComponent<Image>();
        Part("Label", toggle.transform, new Vector2(-60f, 0f), new Vector2(80f, 40f)).AddComponent<TextMeshProUGUI>();
        Resources.Register("Special/GameSettingBool", row);

        row = NewRow("GameSettingFloat");
        Part("Slider", row.transform, new Vector2(250f, 0f), new Vector2(300f, 20f)).AddComponent<Slider>();
        Part("Value", row.transform, new Vector2(470f, 0f), new Vector2(100f, 40f)).AddComponent<TextMeshProUGUI>();
        Resources.Register("Special/GameSettingFloat", row);

        row = NewRow("GameSettingInput");
        var key = Part("Button", row.transform, new Vector2(430f, 0f), new Vector2(160f, 40f));
        key.AddComponent<Image>();
        key.AddComponent<Button>();
        Part("Text", key.transform, Vector2.zero, new Vector2(160f, 40f)).AddComponent<TextMeshProUGUI>();
        Resources.Register("Special/GameSettingInput", row);

        row = NewRow("GameSettingInt");
        var field = Part("InputField", row.transform, new Vector2(430f, 0f), new Vector2(160f, 40f));
        var input = field.AddComponent<TMP_InputField>();
        input.textComponent = Part("Text", field.transform, Vector2.zero, new Vector2(160f, 40f)).AddComponent<TextMeshProUGUI>();
        Resources.Register("Special/GameSettingInt", row);

        row = NewRow("GameSettingDropdown");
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
        Resources.Register("Special/GameSettingDropdown", row);

        // Two of the game's sound clips under Resources "Sounds/", which the sound lists read.
        foreach (string sound in new[] { "button", "door" })
            Resources.Register("Sounds/" + sound, AudioClip.Create(sound, 4410, 1, 44100, false));
    }

    /// <summary>
    /// Loads the settings (once) and gives the title screen "Main Camera/Canvas" and, on the run screen's
    /// canvas (that one unless another builder made it), a button, the menu art ("MenuBackground" with "MP3"
    /// and "Experiment" and their parallax), the credits footer, the hidden screens PreRunScript opens, and
    /// the build tag. Call it after the builders that make the run screen's canvas.
    /// </summary>
    public static void AddToMainMenu(PreRunScript preRun)
    {
        if (Settings.settings == null)
            Settings.LoadSettings();

        // The settings menu opens on "Main Camera/Canvas"; the title's parts go on the run screen's canvas,
        // which another area's builder may have made already.
        var mainCamera = GameObject.Find("Main Camera") ?? new GameObject("Main Camera");
        Transform cameraCanvas = mainCamera.transform.Find("Canvas");
        if (cameraCanvas == null)
        {
            cameraCanvas = Part("Canvas", mainCamera.transform, Vector2.zero, new Vector2(1920f, 1080f)).transform;
            cameraCanvas.gameObject.AddComponent<Canvas>();
        }
        if (preRun.mainCanvas == null)
            preRun.mainCanvas = cameraCanvas.GetComponent<Canvas>();
        var canvasObject = preRun.mainCanvas.gameObject;

        if (canvasObject.GetComponentInChildren<Button>(true) == null)
        {
            var play = Part("Play", canvasObject.transform, new Vector2(0f, -200f), new Vector2(200f, 60f));
            play.AddComponent<Image>();
            play.AddComponent<Button>();
            var playText = Part("Text", play.transform, Vector2.zero, new Vector2(200f, 60f));
            playText.AddComponent<TextMeshProUGUI>().text = "Play";
            playText.AddComponent<UILocalizer>().key = "play";
        }

        var background = Part("MenuBackground", canvasObject.transform, Vector2.zero, new Vector2(1920f, 1080f));
        var parallax = background.AddComponent<MenuParallax>();
        var experiment = Part("Experiment", background.transform, new Vector2(300f, 0f), new Vector2(400f, 400f));
        experiment.AddComponent<Image>();
        var mp3 = Part("MP3", background.transform, new Vector2(-300f, 0f), new Vector2(400f, 400f));
        mp3.AddComponent<Image>();
        var clickable = Part("Clickable", mp3.transform, Vector2.zero, new Vector2(200f, 200f));
        clickable.AddComponent<Image>();
        clickable.AddComponent<AdaptiveButton>();
        clickable.AddComponent<EventTrigger>();
        clickable.AddComponent<UITooltip>();
        var mp3Text = Part("Text", mp3.transform, new Vector2(0f, -110f), new Vector2(200f, 60f));
        mp3Text.AddComponent<TextMeshProUGUI>().text = "MP3";
        mp3Text.AddComponent<UILocalizer>().key = "mp3";
        Part("Overlay", mp3.transform, Vector2.zero, new Vector2(400f, 400f)).AddComponent<Image>();
        foreach (var layer in new[] { mp3, experiment })
        {
            var rect = (RectTransform)layer.transform;
            parallax.parallax.layers.Add(new MenuParallax.ParallaxLayerInfo { reference = rect, mouseMoveScale = 0.02f, originalPos = rect.localPosition });
        }

        Part("Text (TMP) (18)", canvasObject.transform, new Vector2(0f, -500f), new Vector2(600f, 80f)).AddComponent<TextMeshProUGUI>().text = "Credits";
        if (preRun.runSettingsScreen == null)
            preRun.runSettingsScreen = Hidden("RunSettingsScreen", canvasObject.transform);
        if (preRun.contentWarning == null)
            preRun.contentWarning = Hidden("ContentWarning", canvasObject.transform);
        if (preRun.tutorialWarning == null)
            preRun.tutorialWarning = Hidden("TutorialWarning", canvasObject.transform);
        if (preRun.creditsScreen == null)
            preRun.creditsScreen = Hidden("Credits", canvasObject.transform);

        if (Object.FindObjectOfType<GlobalDark>() == null)
        {
            var globalDark = Part("GlobalDark", canvasObject.transform, Vector2.zero, new Vector2(1920f, 1080f));
            globalDark.AddComponent<GlobalDark>();
            Part("BuildTag", globalDark.transform, new Vector2(0f, 520f), new Vector2(800f, 30f)).AddComponent<TextMeshProUGUI>().text = "This is a beta build (stand-in)";
        }
    }

    private static GameObject NewRow(string name)
    {
        var row = new GameObject(name, typeof(RectTransform));
        ((RectTransform)row.transform).sizeDelta = new Vector2(1000f, 40f);
        var label = Part("Label", row.transform, new Vector2(-300f, 0f), new Vector2(400f, 40f));
        label.AddComponent<TextMeshProUGUI>();
        label.AddComponent<UITooltip>();
        return row;
    }

    private static GameObject Hidden(string name, Transform parent)
    {
        var screen = Part(name, parent, Vector2.zero, new Vector2(1920f, 1080f));
        screen.SetActive(false);
        return screen;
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
