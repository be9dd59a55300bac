// Stand-in for what the game's scenes set up at start and at a run's start: the host program's and the
// tests' way into the game stand-in. The main menu and the game scene ("SampleScene") carry the objects
// that the plug-in finds; each area's builder adds its own.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static partial class GameHost
{
    public const string MainMenuScene = "PreGen";
    public const string GameScene = "SampleScene";

    /// <summary>Registers the scenes, makes the kept objects (console, event system) and loads the main menu.</summary>
    public static void OpenMainMenu()
    {
        HostScenes.Register(MainMenuScene, BuildMainMenu);
        HostScenes.Register(GameScene, BuildGameScene);
        MenusAreaObjects.RegisterPrefabs();
        if (ConsoleScript.instance == null)
        {
            ConsoleAreaObjects.BuildConsole();
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<StandaloneInputModule>();
            Object.DontDestroyOnLoad(events);
        }
        SceneManager.LoadScene(MainMenuScene);
        HostLoop.Steps(2);
    }

    /// <summary>Starts a fresh run from the main menu's Start button and runs frames until the world has generated.</summary>
    public static void StartRun(int maxFrames = 2000)
    {
        if (PreRunScript.instance == null)
            OpenMainMenu();
        PreRunScript.instance.mainCanvas.transform.Find("RunSettings/CharSelect/Bottom/Start").GetComponent<Button>().onClick.Invoke();
        for (int i = 0; i < maxFrames && !(WorldGeneration.world != null && WorldGeneration.world.worldExists); i++)
            HostLoop.Step();
        HostLoop.Steps(2);
    }

    /// <summary>Types a line into the game's console and submits it, as a player would.</summary>
    public static void TypeInConsole(string line)
    {
        ConsoleScript.instance.input.SubmitText(line);
    }

    private static void BuildMainMenu(Scene scene)
    {
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        // The title's camera is a player camera too (with no body); it starts as the title opens.
        cameraObject.AddComponent<PlayerCamera>();
        var runScreen = new GameObject("PreRunScript").AddComponent<PreRunScript>();
        ConsoleAreaObjects.AddLoreScreen(runScreen);
        ConsoleAreaObjects.AddRunSettings(runScreen);
        WorldAreaObjects.AddToMainMenu(runScreen);
        SavingScenes.AddToRunScreen(runScreen);
        MenusAreaObjects.AddToMainMenu(runScreen);
        ScaleWithScreen(scene);
    }

    private static void BuildGameScene(Scene scene)
    {
        var cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
        cameraObject.AddComponent<Camera>();
        var player = cameraObject.AddComponent<PlayerCamera>();
        player.body = new GameObject("Body").AddComponent<Body>();
        WorldAreaObjects.AddToGameScene(player);
        InventoryScene.Build(player);
        CraftingAreaObjects.AddToGameScene(player);
        SavingScenes.AddToGameScene(player);
        InputAreaObjects.AddToGameScene(player);
        ConsoleAreaObjects.BuildWorld();
        ScaleWithScreen(scene);
    }

    // The scene's screen canvases scale with the screen, as the game's do: 1920x1080 as reference, matching height.
    private static void ScaleWithScreen(Scene scene)
    {
        foreach (var root in scene.GetRootGameObjects())
            foreach (var canvas in root.GetComponentsInChildren<Canvas>(true))
                if (canvas.isRootCanvas && canvas.GetComponent<CanvasScaler>() == null)
                {
                    var scaler = canvas.gameObject.AddComponent<CanvasScaler>();
                    scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                    scaler.referenceResolution = new Vector2(1920f, 1080f);
                    scaler.matchWidthOrHeight = 1f;
                }
    }
}
