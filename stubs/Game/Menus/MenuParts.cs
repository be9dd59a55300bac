// Stand-in for the small game classes (Assembly-CSharp) behind the title screen and settings menu: only the members the plug-in uses.
using System.Collections.Generic;
using TMPro;
using UnityEngine;

public static partial class Locale
{
    public static string GetString(string str, int type)
    {
        return str;
    }

    /// <summary>Keeps the choice in the "locale" preference, where the game's language is stored.</summary>
    public static void ChangeLanguage(string lang)
    {
        PlayerPrefs.SetString("locale", lang);
        PlayerPrefs.Save();
    }
}

/// <summary>Sets its text object's text from Locale at start.</summary>
public partial class UILocalizer : MonoBehaviour
{
    public string key;

    private void Start()
    {
        var text = GetComponent<TMP_Text>();
        if (text != null && !string.IsNullOrEmpty(key))
            text.text = Locale.GetOther(key);
    }
}

public partial class AdaptiveButton : MonoBehaviour
{
    public enum MenuAction
    {
        none,
        close
    }

    public MenuAction action;

    /// <summary>True while another screen covers the main menu.</summary>
    private bool overlayActive => SettingsMenu.instance != null || ScrollableText.textExists;

    public void Clicked()
    {
        if (overlayActive)
            return;
        if (action == MenuAction.close)
            gameObject.SetActive(false);
    }
}

public partial class MenuParallax : MonoBehaviour
{
    public class ParallaxLayerInfo
    {
        public RectTransform reference;
        public float mouseMoveScale;
        public Vector3 originalPos;
    }

    public class ParallaxLayers
    {
        public List<ParallaxLayerInfo> layers = new List<ParallaxLayerInfo>();
    }

    public ParallaxLayers parallax = new ParallaxLayers();
}

public partial class ScrollableText : MonoBehaviour
{
    public static bool textExists;
}

public partial class WorldGeneration
{
    public void DisableAllChunks()
    {
    }
}

public partial class PauseHandler
{
    /// <summary>Stand-in only: the menu's quote line (InputAreaObjects sets it).</summary>
    internal TextMeshProUGUI quote;

    /// <summary>Opens or closes the pause menu; it shows a new quote each time it opens.</summary>
    public void TogglePause()
    {
        paused = !paused;
        if (paused)
            quote.text = Locale.GetPauseQuote("pause");
    }
}

/// <summary>Readable key names for binds.</summary>
public static partial class InputDisplayHelper
{
    public static string GetFriendlyName(KeyCode key)
    {
        if (key >= KeyCode.Alpha0 && key <= KeyCode.Alpha9)
            return ((int)(key - KeyCode.Alpha0)).ToString();
        if (key >= KeyCode.Mouse0 && key <= KeyCode.Mouse6)
            return "Mouse " + (key - KeyCode.Mouse0 + 1);
        return key.ToString();
    }
}
