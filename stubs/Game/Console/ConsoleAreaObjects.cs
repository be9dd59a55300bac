// Stand-in for the console area's scene objects as the game's scenes carry them (the console, the world generator,
// the fluid manager, the run screen's lore): builders GameHost calls.
using TMPro;
using UnityEngine;

public static class ConsoleAreaObjects
{
    /// <summary>The console with its window, input line, description box and output, kept across scenes.</summary>
    public static ConsoleScript BuildConsole()
    {
        var root = new GameObject("Console");
        root.SetActive(false);
        Object.DontDestroyOnLoad(root);
        var console = root.AddComponent<ConsoleScript>();

        var window = new GameObject("ConsoleWindow");
        window.transform.SetParent(root.transform);
        console.consoleWindow = window;

        var inputObject = new GameObject("Input");
        inputObject.transform.SetParent(window.transform);
        var inputText = new GameObject("Text");
        inputText.transform.SetParent(inputObject.transform);
        console.input = inputObject.AddComponent<TMP_InputField>();
        console.input.textComponent = inputText.AddComponent<TextMeshProUGUI>();
        console.input.onSubmit.AddPersistentListener(console.EnterCommand);

        console.descriptionBack = new GameObject("DescriptionBack");
        console.descriptionBack.transform.SetParent(window.transform);
        var description = new GameObject("DescriptionText");
        description.transform.SetParent(console.descriptionBack.transform);
        console.descriptionText = description.AddComponent<TextMeshProUGUI>();
        console.descriptionBack.SetActive(false);

        var output = new GameObject("Output");
        output.transform.SetParent(window.transform);
        console.consoleText = output.AddComponent<TextMeshProUGUI>();

        window.SetActive(false);
        root.SetActive(true);
        return console;
    }

    /// <summary>
    /// The game scene's world generator and fluid manager. Generation starts on the next frame (Start);
    /// a PlayerCamera with its body should exist by then so the player is placed.
    /// </summary>
    public static WorldGeneration BuildWorld()
    {
        new GameObject("FluidManager").AddComponent<FluidManager>();
        return new GameObject("World").AddComponent<WorldGeneration>();
    }

    /// <summary>Gives the run screen its fullscreen intro lore, hidden until a run starts.</summary>
    public static void AddLoreScreen(PreRunScript runScreen)
    {
        var lore = new GameObject("Lore");
        lore.transform.SetParent(runScreen.transform);
        lore.SetActive(false);
        runScreen.loreScreen = lore;
    }
}
