// Stand-in for small game classes (Assembly-CSharp) that the input, presence and menu files reach: only the members they use.
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public partial class Item : MonoBehaviour
{
}

public partial class UsableObject : MonoBehaviour
{
    public float rangeMultiplier = 1f;
    public string toggleString = string.Empty;
}

public partial class BuildingEntity : MonoBehaviour
{
    public string fullNameDisplay = string.Empty;
    public string description = string.Empty;
}

public partial class GlobalDark : MonoBehaviour
{
    public static GlobalDark main;
    /// <summary>Stand-in only: the tooltip last set.</summary>
    public (string, string) tooltip;

    private void Awake()
    {
        main = this;
    }

    public void SetTooltip((string, string) tip)
    {
        tooltip = tip;
    }
}

public partial class Utils
{
    /// <summary>Spawns the object with the given id: here a bare item named after the id.</summary>
    public static GameObject Create(string id, Vector2 position, float rotation)
    {
        var go = new GameObject(id);
        go.transform.position = position;
        go.transform.rotation = Quaternion.Euler(0f, 0f, rotation);
        go.AddComponent<Item>();
        return go;
    }
}

public partial class SaveSystem
{
    public static bool loadedRun;
}

public partial class TutorialHandler : MonoBehaviour
{
    public static TutorialHandler main;
    public TutorialCourse activeCourse;

    private void Awake()
    {
        main = this;
    }
}

public partial class TutorialCourse : ScriptableObject
{
    /// <summary>Stand-in only: the course id LocaleName gives.</summary>
    public string courseName = string.Empty;

    public string LocaleName() => courseName;
}

public partial class Talker : MonoBehaviour
{
    private string currentString = string.Empty;

    /// <summary>Says the lines one after another; the first is on screen at once.</summary>
    public void Talk(List<string> lines, Limb limb, bool force, bool important)
    {
        if (lines != null && lines.Count > 0)
            currentString = lines[0];
    }
}

public partial class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;
    public static bool paused;

    public bool isPaused;
    private bool quitPressed;

    private void Awake()
    {
        main = this;
    }

    private void Update()
    {
        paused = isPaused;
    }

    /// <summary>The first press asks for confirmation; a second one goes to the main menu.</summary>
    public void TryQuit()
    {
        if (!quitPressed)
        {
            quitPressed = true;
            return;
        }
        ResetQuitPressed();
        PlayerCamera.main?.ToMainMenu();
    }

    public void ResetQuitPressed()
    {
        quitPressed = false;
    }
}

public partial class InputDisplayHelper
{
    /// <summary>A display label for a key: "Left Alt", "Mouse 3", "G", "1".</summary>
    public static string GetFriendlyName(KeyCode key)
    {
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            return "Mouse " + (key - KeyCode.Mouse0);
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            return ((int)(key - KeyCode.Alpha0)).ToString();
        string name = key.ToString();
        var label = new System.Text.StringBuilder();
        for (int i = 0; i < name.Length; i++)
        {
            if (i > 0 && char.IsUpper(name[i]) && !char.IsUpper(name[i - 1]))
                label.Append(' ');
            label.Append(name[i]);
        }
        return label.ToString();
    }
}
