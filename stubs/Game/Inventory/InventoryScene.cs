// Stand-in scene builder (not a game class): the inventory objects the game's scene gives the player camera and
// body, named and nested where the plug-in looks for them. GameHost calls Build once the camera and its body exist.
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class InventoryScene
{
    public static void Build(PlayerCamera camera)
    {
        BuildBody(camera.body);
        if (camera.mainCanvas == null)
            camera.mainCanvas = new GameObject("MainCanvas", typeof(RectTransform), typeof(Canvas)).GetComponent<Canvas>();
        Transform canvas = camera.mainCanvas.transform;

        camera.containerMenu = Panel("ContainerMenu", canvas, new Vector2(600f, 0f), new Vector2(230f, 330f));
        Panel("Image", camera.containerMenu.transform, Vector2.zero, new Vector2(230f, 330f)).AddComponent<Image>();
        camera.containerText = Panel("ContainerText", camera.containerMenu.transform, new Vector2(0f, 150f), new Vector2(200f, 24f))
            .AddComponent<TextMeshProUGUI>();
        camera.contPopulate = Panel("ContPopulate", camera.containerMenu.transform, new Vector2(-100f, 130f), new Vector2(200f, 264f));
        camera.containerMenu.SetActive(false);

        camera.radialMenu = Panel("RadialMenu", canvas, Vector2.zero, new Vector2(300f, 300f)).transform;
        GameObject weight = Panel("WeightImage", camera.radialMenu, new Vector2(0f, -120f), new Vector2(100f, 30f));
        weight.AddComponent<UITooltip>();
        Panel("Icon", weight.transform, new Vector2(-35f, 0f), new Vector2(24f, 24f)).AddComponent<Image>();
        Panel("Text", weight.transform, new Vector2(15f, 0f), new Vector2(60f, 24f)).AddComponent<TextMeshProUGUI>();
        camera.radialCircle = Panel("RadialCircle", camera.radialMenu, Vector2.zero, new Vector2(200f, 200f)).AddComponent<Image>();
        camera.radialMenu.gameObject.SetActive(false);

        camera.unwearPanel = Panel("Wearables", canvas, new Vector2(0f, -300f), new Vector2(1100f, 220f)).transform;
        camera.woundView = Panel("WoundView", canvas, Vector2.zero, new Vector2(400f, 400f));
        camera.woundView.AddComponent<WoundView>();
        for (int i = 0; i < 6; i++)
            Panel(i == 0 ? "WoundItem" : "WoundItem (" + i + ")", camera.woundView.transform, new Vector2(-150f + i * 60f, -170f), new Vector2(48f, 48f));
        camera.woundView.SetActive(false);
        camera.selectedItemOverlay = Panel("SelectedItemOverlay", canvas, Vector2.zero, new Vector2(64f, 64f)).AddComponent<Image>();
        if (camera.tradeMenu == null)
        {
            camera.tradeMenu = Panel("TradeMenu", canvas, Vector2.zero, new Vector2(400f, 400f));
            camera.tradeMenu.SetActive(false);
        }
        camera.liquidDrainObject = Panel("LiquidDrain", canvas, new Vector2(-600f, 0f), new Vector2(64f, 64f));
        camera.liquidDrainObject.AddComponent<Image>();

        BuildItemCustomizer(camera, canvas);
        // Unity's Resources class has no Register method and loads only assets from Resources
        // folders; here the ContainerItem button and the pickup line are built in code and
        // registered under those paths, so that Resources.Load("ContainerItem"), as
        // RepopulateContainer calls it, finds them.
        Resources.Register("ContainerItem", InvButton.Create("ContainerItem", null, null, false).gameObject);
        var pickupLine = new GameObject("PickupLine", typeof(LineRenderer));
        Resources.Register("Special/PickupLine", pickupLine);
        Panel("AltHover", canvas, Vector2.zero, Vector2.zero).AddComponent<AltHoverScript>();
    }

    /// <summary>A head and a torso limb (unless the body has limbs); slot 0 is the mouth, 1 and 2 the hands, 3 to 5 the belt.</summary>
    private static void BuildBody(Body body)
    {
        if (body.limbs.Length == 0)
        {
            Limb head = new GameObject("Head").AddComponent<Limb>();
            head.isHead = true;
            head.transform.SetParent(body.transform, false);
            Limb torso = new GameObject("Torso").AddComponent<Limb>();
            torso.transform.SetParent(body.transform, false);
            body.limbs = new[] { head, torso };
        }
        Limb headLimb = System.Array.Find(body.limbs, limb => limb.isHead) ?? body.limbs[0];
        Limb torsoLimb = System.Array.Find(body.limbs, limb => !limb.isHead) ?? headLimb;
        body.slots = new Body.BodySlot[6];
        for (int i = 0; i < body.slots.Length; i++)
            body.slots[i] = new Body.BodySlot { limb = i == 0 ? headLimb : torsoLimb, isHand = i == 1 || i == 2 };
    }

    /// <summary>Frame, favourite star, name field and a row of six colour swatches 40 px apart.</summary>
    private static void BuildItemCustomizer(PlayerCamera camera, Transform canvas)
    {
        camera.itemCustomizer = Panel("ItemCustomizer", canvas, Vector2.zero, new Vector2(320f, 120f));
        GameObject frame = Panel("Frame", camera.itemCustomizer.transform, Vector2.zero, new Vector2(320f, 120f));
        frame.AddComponent<Image>();
        GameObject label = Panel("Label", frame.transform, new Vector2(-30f, 30f), new Vector2(220f, 30f));
        camera.customItemLabel = label.AddComponent<TMP_InputField>();
        camera.customItemLabel.textComponent = Panel("Text", label.transform, Vector2.zero, new Vector2(220f, 30f))
            .AddComponent<TextMeshProUGUI>();
        GameObject star = Panel("Favourite", frame.transform, new Vector2(110f, 30f), new Vector2(32f, 32f));
        star.AddComponent<Image>();
        camera.favouriteButton = star.AddComponent<Button>();
        GameObject row = Panel("Swatches", frame.transform, new Vector2(0f, -25f), new Vector2(240f, 32f));
        camera.colorSwatches.Clear();
        for (int i = 0; i < 6; i++)
        {
            GameObject cell = Panel("Swatch" + i, row.transform, new Vector2(-100f + i * 40f, 0f), new Vector2(32f, 32f));
            cell.AddComponent<Image>();
            Button swatch = cell.AddComponent<Button>();
            int index = i;
            swatch.onClick.AddPersistentListener(() => camera.SetCustomizedSwatch(index));
            camera.colorSwatches.Add(swatch);
        }
        camera.itemCustomizer.SetActive(false);
    }

    private static GameObject Panel(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var obj = new GameObject(name, typeof(RectTransform));
        obj.transform.SetParent(parent, false);
        RectTransform rect = obj.GetComponent<RectTransform>();
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return obj;
    }
}
