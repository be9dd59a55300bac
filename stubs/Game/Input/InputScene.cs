// Stand-in scene builder (not a game class): the run objects the presence, pause and hover code find, named and nested
// where the game has them. GameHost calls AddToGameScene once the camera and body exist (after the other areas' parts).
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class InputAreaObjects
{
    /// <summary>Limb object names, thorax first: the presence code reads limbs[0] as the thorax.</summary>
    private static readonly string[] LimbNames =
    {
        "UpTorso", "Head", "DownTorso", "UpArmF", "DownArmF", "HandF", "UpArmB", "DownArmB", "HandB",
        "ThighF", "CrusF", "FootF", "ThighB", "CrusB", "FootB"
    };

    public static void AddToGameScene(PlayerCamera player)
    {
        Body body = player.body;
        if (body != null)
        {
            AddLimbs(body);
            if (body.talker == null) body.talker = body.gameObject.AddComponent<Talker>();
        }

        // "Main Camera/Canvas", where the settings menu opens, is the camera's main canvas.
        Transform canvas = player.transform.Find("Canvas");
        if (canvas == null)
        {
            canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas)).transform;
            canvas.SetParent(player.transform, false);
        }
        if (player.mainCanvas == null) player.mainCanvas = canvas.GetComponent<Canvas>();

        if (player.hoverSquare == null)
        {
            var hover = new GameObject("HoverSquare");
            hover.transform.SetParent(player.transform, false);
            player.hoverSquare = hover.AddComponent<SpriteRenderer>();
            player.hoverSquare.enabled = false;
        }
        if (GlobalDark.main == null) new GameObject("GlobalDark").AddComponent<GlobalDark>();

        // The pause menu's quit button and the quote line it shows when it opens.
        PauseHandler pause = PauseHandler.main;
        var quit = new GameObject("Quit", typeof(RectTransform), typeof(Image), typeof(Button));
        quit.transform.SetParent(pause.center, false);
        quit.GetComponent<Button>().onClick.AddPersistentListener(pause.TryQuit);
        var quote = new GameObject("Quote", typeof(RectTransform), typeof(TextMeshProUGUI));
        quote.transform.SetParent(pause.center, false);
        pause.quote = quote.GetComponent<TextMeshProUGUI>();
    }

    /// <summary>A player body's limbs, as child objects; limbs the body already has are kept.</summary>
    public static void AddLimbs(Body body)
    {
        var limbs = new Limb[LimbNames.Length];
        for (int i = 0; i < LimbNames.Length; i++)
        {
            Transform child = body.transform.Find(LimbNames[i]);
            Limb limb = child != null ? child.GetComponent<Limb>() : null;
            if (limb == null)
            {
                limb = new GameObject(LimbNames[i]).AddComponent<Limb>();
                limb.transform.SetParent(body.transform, false);
            }
            limb.body = body;
            limbs[i] = limb;
        }
        body.limbs = limbs;
    }
}
