// Stand-in for game members (Assembly-CSharp) that the world patches use and that other areas' stand-ins also declare
// (inventory, input and saving areas: PlayerCamera death screen and chip indicator, Body slots, Item condition, unchipped,
// RadiationLine, SteamManager, PauseHandler, UITooltip, PreRunScript, RunSettings, Utils, TutorialHandler). Drop whichever copy is redundant at merge.
using System.Linq;
using UnityEngine;

public partial class PlayerCamera : MonoBehaviour
{
    public bool didDeathScreen;
    /// <summary>The nano-tech scanner arrow; it points from the body toward the chip.</summary>
    public Transform chipIndicator;

    /// <summary>Runs every frame while the body is dead; the first frame shows the death screen.</summary>
    public void HandleDeathScreen()
    {
        if (!didDeathScreen && deathStats != null) deathStats.gameObject.SetActive(true);
        didDeathScreen = true;
    }

    /// <summary>Points the arrow from where the body is now toward the position; null hides it.</summary>
    public void SetChipIndicatorPos(Vector2? position)
    {
        if (chipIndicator == null) return;
        chipIndicator.gameObject.SetActive(position != null);
        if (position == null || body == null) return;
        Vector2 toChip = position.Value - (Vector2)body.transform.position;
        chipIndicator.rotation = Quaternion.Euler(0f, 0f, Vector2.SignedAngle(Vector2.up, toChip));
    }
}

public partial class Body : MonoBehaviour
{
    public Item GetItem(int slot)
        => slot >= 0 && slot < slots.Length && slots[slot] != null ? slots[slot].item : null;
}

public partial class Item : MonoBehaviour
{
    public float condition = 1f;
}

public partial class WorldGeneration : MonoBehaviour
{
    public static bool unchipped;
}

public partial class RadiationLine : MonoBehaviour
{
    public static RadiationLine line;
    public bool active;

    private void Awake()
    {
        line = this;
    }

    public void Activate()
    {
        active = true;
    }

    public void Deactivate()
    {
        active = false;
    }
}

public partial class SteamManager : MonoBehaviour
{
    public static bool disableAchievements;
}

public partial class PauseHandler : MonoBehaviour
{
    public static bool paused;
}

public partial class UITooltip : MonoBehaviour
{
    public string tipName;
    public string tipDesc;
    public bool skipLocale;
}

public partial class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;
    public Canvas mainCanvas;
    public RectTransform customSettingContent;
    public GameObject tutorialWarning;

    private void Awake()
    {
        instance = this;
    }

    // The preset code of the chosen run settings.
    public void CopyToClipboard()
    {
        GUIUtility.systemCopyBuffer = CompressString(string.Join(";", WorldGeneration.runSettings.Select(s => s.Key + "=" + s.Value)));
    }

    public void PasteFromClipboard()
    {
    }

    public static string CompressString(string text) => text;

    public static string DecompressString(string text) => text;
}

public partial class RunSettings
{
    public static RunSetting[] settingTypes = new RunSetting[0];
}

public partial class RunSetting
{
    public string divider;
}

public partial class RunSettingDisplay : MonoBehaviour
{
}

public static partial class Utils
{
    public static GameObject Create(string path, Transform parent)
        => Object.Instantiate(Resources.Load<GameObject>(path), parent);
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
    public string courseName = string.Empty;

    public string LocaleName() => courseName;
}
