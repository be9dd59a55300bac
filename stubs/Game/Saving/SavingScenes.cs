// Stand-in-only scene parts for the saving area (not a game class): the objects of the game's menu and run
// scenes that the save code finds by name, path or static instance. The host's scene builders call these.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class SavingScenes
{
    // The run-setup screen: "Canvas" with RunSettings/CharSelect/Bottom/Start and RunSettings/Presets/Load.
    // The game's Load button resumes save.sv.
    public static PreRunScript BuildRunScreen()
    {
        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        Transform runSettings = Child(canvas.transform, "RunSettings");
        Transform bottom = Child(Child(runSettings, "CharSelect"), "Bottom");
        LabeledButton(bottom, "Start", "START", new Vector2(500f, 60f));
        Button load = LabeledButton(Child(runSettings, "Presets"), "Load", "LOAD", new Vector2(240f, 60f));

        var script = new GameObject("PreRunScript").AddComponent<PreRunScript>();
        script.mainCanvas = canvas;
        script.loadButton = load;
        script.loadButtonImage = load.GetComponent<Image>();
        load.onClick.AddPersistentListener(script.LoadRun);
        return script;
    }

    // A run: the camera with Canvas/PauseMenu (PauseHandler, its centre) and the layer's intro panel, the body,
    // fluids, the radiation line and the world, which generates its layer on Start.
    public static WorldGeneration BuildRun()
    {
        new GameObject("FluidManager").AddComponent<FluidManager>();
        new GameObject("RadiationLine").AddComponent<RadiationLine>();

        var camera = new GameObject("Main Camera", typeof(Camera)).AddComponent<PlayerCamera>();
        Transform canvas = Child(camera.transform, "Canvas", typeof(Canvas));
        Transform pauseMenu = Child(canvas, "PauseMenu");
        var pause = pauseMenu.gameObject.AddComponent<PauseHandler>();
        pause.center = (RectTransform)Child(pauseMenu, "Center");
        pause.center.sizeDelta = new Vector2(400f, 400f);
        Transform savePanel = Child(canvas, "SavePanel");
        savePanel.gameObject.SetActive(false);

        var body = new GameObject("Body", typeof(Rigidbody2D)).AddComponent<Body>();
        body.rb = body.GetComponent<Rigidbody2D>();
        body.transform.position = new Vector3(10f, 33f, 0f);
        camera.body = body;

        var world = new GameObject("WorldGeneration").AddComponent<WorldGeneration>();
        world.savePanel = savePanel.gameObject;
        return world;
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
