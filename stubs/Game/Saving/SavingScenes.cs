// Stand-in-only scene parts for the saving area (not a game class): the objects of the game's menu and run
// scenes that the save code finds by name, path or static instance. GameHost's scene builders call these.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class SavingScenes
{
    // The run screen's canvas: "Canvas" with RunSettings/CharSelect/Bottom/Start and RunSettings/Presets/Load.
    // The game's Start button starts a fresh run; its Load button resumes save.sv.
    public static void AddToRunScreen(PreRunScript runScreen)
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        Transform runSettings = Child(canvas.transform, "RunSettings");
        Transform bottom = Child(Child(runSettings, "CharSelect"), "Bottom");
        LabeledButton(bottom, "Start", "START", new Vector2(500f, 60f)).onClick.AddPersistentListener(runScreen.StartRun);
        Button load = LabeledButton(Child(runSettings, "Presets"), "Load", "LOAD", new Vector2(240f, 60f));

        runScreen.mainCanvas = canvas.GetComponent<Canvas>();
        runScreen.loadButton = load;
        runScreen.loadButtonImage = load.GetComponent<Image>();
        load.onClick.AddPersistentListener(runScreen.LoadRun);
    }

    // Before the world is built (a resumed run is read as the world starts), after the other areas' parts:
    // the camera's Canvas/PauseMenu (PauseHandler and its centre), the radiation line if there is none yet,
    // and the body's Rigidbody2D.
    public static void AddToGameScene(PlayerCamera camera)
    {
        if (RadiationLine.line == null)
            new GameObject("RadiationLine").AddComponent<RadiationLine>();
        Transform canvas = camera.transform.Find("Canvas") ?? Child(camera.transform, "Canvas", typeof(Canvas));
        Transform pauseMenu = Child(canvas, "PauseMenu");
        var pause = pauseMenu.gameObject.AddComponent<PauseHandler>();
        pause.center = (RectTransform)Child(pauseMenu, "Center");
        pause.center.sizeDelta = new Vector2(400f, 400f);
        if (camera.body != null && camera.body.rb == null)
            camera.body.rb = camera.body.gameObject.AddComponent<Rigidbody2D>();
    }

    static Transform Child(Transform parent, string name, params System.Type[] components)
    {
        var types = new System.Type[components.Length + 1];
        types[0] = typeof(RectTransform);
        components.CopyTo(types, 1);
        var go = new GameObject(name, types);
        go.transform.SetParent(parent, false);
        return go.transform;
    }

    static Button LabeledButton(Transform parent, string name, string text, Vector2 size)
    {
        Transform button = Child(parent, name, typeof(Image), typeof(Button));
        ((RectTransform)button).sizeDelta = size;
        Transform label = Child(button, "Text", typeof(TextMeshProUGUI));
        label.GetComponent<TextMeshProUGUI>().text = text;
        return button.GetComponent<Button>();
    }
}
