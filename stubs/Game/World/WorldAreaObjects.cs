// Stand-in for the world area's scene objects as the game's scenes carry them (camera screen passes, drag image, death
// screen, scanner arrow, minigame screen, radiation line, music, line of sight, tutorial warning): builders GameHost calls.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class WorldAreaObjects
{
    /// <summary>The death screen lists this many stat lines.</summary>
    public const int DeathStatLines = 14;

    /// <summary>The run screen's tutorial warning (hidden) and the music player's track list.</summary>
    public static void AddToMainMenu(PreRunScript runScreen)
    {
        var warning = new GameObject("TutorialWarning", typeof(RectTransform));
        warning.transform.SetParent(runScreen.transform, false);
        warning.SetActive(false);
        runScreen.tutorialWarning = warning;

        var player = new GameObject("MP3Menu", typeof(RectTransform));
        player.SetActive(false);
        var menu = player.AddComponent<MP3Menu>();
        var dropdown = new GameObject("Dropdown", typeof(RectTransform));
        dropdown.transform.SetParent(player.transform, false);
        menu.dropdown = dropdown.AddComponent<TMP_Dropdown>();
        player.SetActive(true);
    }

    /// <summary>
    /// The game scene's camera passes, brain flash, drag image, death screen and scanner arrow, the body's talker and
    /// vomiter, the minigame screen, the radiation line, the music manager, the line-of-sight overlay and the global light.
    /// </summary>
    public static void AddToGameScene(PlayerCamera player)
    {
        player.mainScreenPass = new Material(Shader.Find("MainScreenPass"));
        player.blurPass = new Material(Shader.Find("BlurPass"));
        player.damagePass = new Material(Shader.Find("DamagePass"));
        new GameObject("SightLimiter").transform.SetParent(player.transform, false);
        new GameObject("Global Light 2D", typeof(UnityEngine.Rendering.Universal.Light2D));

        var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
        canvas.transform.SetParent(player.transform, false);
        player.brainFlash = new GameObject("BrainFlash", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        player.brainFlash.transform.SetParent(canvas.transform, false);
        player.brainFlash.color = new Color(1f, 1f, 1f, 0f);

        player.dragImage = new GameObject("DragImage", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
        player.dragImage.transform.SetParent(canvas.transform, false);
        player.dragImage.enabled = false;

        var deathStats = new GameObject("DeathStats", typeof(RectTransform));
        deathStats.transform.SetParent(canvas.transform, false);
        for (int i = 0; i < DeathStatLines; i++)
        {
            var line = new GameObject("Stat" + i, typeof(RectTransform), typeof(TextMeshProUGUI));
            line.transform.SetParent(deathStats.transform, false);
            line.GetComponent<TextMeshProUGUI>().text = "Stat " + (i + 1);
        }
        deathStats.SetActive(false);
        player.deathStats = deathStats.GetComponent<RectTransform>();

        var arrow = new GameObject("ChipIndicator", typeof(RectTransform), typeof(Image));
        arrow.transform.SetParent(canvas.transform, false);
        arrow.SetActive(false);
        player.chipIndicator = arrow.transform;

        var minigames = new GameObject("MinigameBase", typeof(RectTransform));
        minigames.transform.SetParent(canvas.transform, false);
        var screen = new GameObject("MinigameScreen", typeof(RectTransform));
        screen.transform.SetParent(canvas.transform, false);
        screen.SetActive(false);
        var minigameBase = minigames.AddComponent<MinigameBase>();
        minigameBase.minigameScreen = screen.GetComponent<RectTransform>();
        minigameBase.body = player.body;

        if (player.body != null)
        {
            player.body.talker = player.body.gameObject.AddComponent<Talker>();
            player.body.gameObject.AddComponent<Vomiter>();
        }

        new GameObject("RadiationLine").AddComponent<RadiationLine>();
        new GameObject("MusicManager").AddComponent<MusicManager>();

        var lineOfSight = new GameObject("LineOfSight");
        var overlay = lineOfSight.AddComponent<SpriteRenderer>();
        overlay.material = new Material(Shader.Find("LineOfSight"));
        overlay.material.SetFloat("_OutlineBlocks", 1f);
    }
}
