// Stand-in scene builder (not a game class): the run objects the presence, pause and hover code find, named and nested
// where the game has them. GameHost calls Build once the camera and body exist.
using UnityEngine;

public static class InputScene
{
    /// <summary>Limb object names, thorax first: the presence code reads limbs[0] as the thorax.</summary>
    private static readonly string[] LimbNames =
    {
        "UpTorso", "Head", "DownTorso", "UpArmF", "DownArmF", "HandF", "UpArmB", "DownArmB", "HandB",
        "ThighF", "CrusF", "FootF", "ThighB", "CrusB", "FootB"
    };

    public static void Build(PlayerCamera camera, Body body)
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
        if (body.talker == null) body.talker = body.gameObject.AddComponent<Talker>();

        if (camera.mainCanvas == null)
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvas.transform.SetParent(camera.transform, false);
            camera.mainCanvas = canvas.GetComponent<Canvas>();
        }
        if (camera.hoverSquare == null)
        {
            var hover = new GameObject("HoverSquare");
            hover.transform.SetParent(camera.transform, false);
            camera.hoverSquare = hover.AddComponent<SpriteRenderer>();
            camera.hoverSquare.enabled = false;
        }
        if (PauseHandler.main == null) new GameObject("PauseHandler").AddComponent<PauseHandler>();
        if (GlobalDark.main == null) new GameObject("GlobalDark").AddComponent<GlobalDark>();
    }
}
