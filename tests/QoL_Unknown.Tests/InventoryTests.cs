using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using QoL_Unknown;
using Xunit;

// Inventory and containers. Each test starts its own run and works the inventory as a player does:
// hovering buttons, pressing the mod's keys, dropping items on item buttons, clicking the plug-in's buttons.
public class InventoryTests : PluginTest, IDisposable
{
    private readonly List<string> addedItemIds = new List<string>();

    // The custom swatch row keeps its next colour id and scroll position in these PlayerPrefs keys.
    private readonly (string key, bool had, float value)[] swatchPrefs =
        new[] { "QoL_CustomSwatchNextId", "QoL_SwatchScroll" }.Select(k => (k, PlayerPrefs.HasKey(k),
            k.EndsWith("Id") ? PlayerPrefs.GetInt(k, 1) : PlayerPrefs.GetFloat(k, 0f))).ToArray();

    public InventoryTests(PluginFixture fixture) : base(fixture) { }

    public void Dispose()
    {
        foreach (var (key, had, value) in swatchPrefs)
        {
            if (!had) PlayerPrefs.DeleteKey(key);
            else if (key.EndsWith("Id")) PlayerPrefs.SetInt(key, (int)value);
            else PlayerPrefs.SetFloat(key, value);
        }
        foreach (string id in addedItemIds)
            Item.GlobalItems.Remove(id);
        EventSystem.HostPointerHits.Clear();
        HostInput.ReleaseAll();
        HostInput.MousePosition = Vector3.zero;
        HostInput.ScrollDelta = Vector2.zero;
    }

    private static PlayerCamera Cam => PlayerCamera.main;
    private static Body Body => PlayerCamera.main.body;

    /// <summary>An item of the game's item database, made where the world would put it (beside the body by default).</summary>
    private Item Spawn(string id, string category = null, float weight = 1f, Vector3? at = null, ItemInfo info = null)
    {
        if (!Item.GlobalItems.ContainsKey(id))
        {
            Item.GlobalItems[id] = info ?? new ItemInfo { fullName = id, category = category };
            addedItemIds.Add(id);
        }
        Item item = Utils.Create(id, at ?? Body.transform.position).GetComponent<Item>();
        item.totalWeight = weight;
        return item;
    }

    private Item Bag(string id, params Item[] contents)
    {
        Item bag = Spawn(id, "container");
        bag.GetComponent<Container>().capacity = 20;
        foreach (Item item in contents)
            bag.GetComponent<Container>().LoadItem(item);
        return bag;
    }

    private Item Wearable(string id, string slot)
        => Spawn(id, info: new ItemInfo { fullName = id, wearable = true, wearSlotId = slot });

    private static InvButton ButtonOf(Item item)
        => Cam.containerUnloadButtons.Where(b => b != null).Select(b => b.GetComponent<InvButton>()).First(b => b.refItem == item);

    /// <summary>Drops the dragged item on an item button of the open container, as releasing the mouse over it does.</summary>
    private static bool DropOn(Item dragged, Item target)
    {
        Cam.dragItem = dragged;
        var hit = new RaycastResult { gameObject = ButtonOf(target).gameObject };
        try { return Cam.TryPerformInventoryAction(hit, new List<RaycastResult> { hit }); }
        finally { Cam.dragItem = null; }
    }

    private static void Tap(KeyCode key)
    {
        HostInput.Press(key);
        HostLoop.Step();
        HostInput.Release(key);
        HostLoop.Step();
    }

    private static void Click(Button button) => button.onClick.Invoke();

    private static Transform FindDeep(Transform root, string name)
        => root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

    // The Quick Stash key moves the hovered item into the best carried container ("belt" ranks before others).
    [Fact]
    public void QuickStashMovesHoveredItemIntoBestCarriedContainer()
    {
        GameHost.StartRun();
        Item bag = Bag("inv_bag");
        Item belt = Bag("belt");
        Body.PickUpItem(bag, 3);
        Body.PickUpItem(belt, 4);
        Item rock = Spawn("inv_rock");
        Item crate = Bag("inv_crate", rock);
        Cam.OpenContainer(crate.GetComponent<Container>());
        EventSystem.HostPointerHits.Add(ButtonOf(rock).gameObject);

        Tap(KeyCode.Mouse2);

        Assert.Equal(belt.transform, rock.transform.parent);
        Assert.DoesNotContain(Cam.containerUnloadButtons, b => b != null && b.activeSelf && b.GetComponent<InvButton>().refItem == rock);
    }

    // A wearable is worn, a container holding items goes to a body slot, Shift sends an item to a body slot.
    [Fact]
    public void QuickStashWearsWearablesAndSendsFullContainersAndShiftToSlots()
    {
        GameHost.StartRun();
        Item bag = Bag("inv_bag");
        Body.PickUpItem(bag, 3);
        Item hat = Wearable("inv_hat", "head");
        Item pouch = Bag("inv_pouch");
        Item stone = Spawn("inv_stone");
        Item crate = Bag("inv_crate", hat, pouch, stone);
        pouch.GetComponent<Container>().LoadItem(Spawn("inv_rock"));
        Cam.OpenContainer(crate.GetComponent<Container>());

        EventSystem.HostPointerHits.Add(ButtonOf(hat).gameObject);
        Tap(KeyCode.Mouse2);
        Assert.Same(hat, Body.GetWearableBySlotID("head"));

        EventSystem.HostPointerHits.Clear();
        EventSystem.HostPointerHits.Add(ButtonOf(pouch).gameObject);
        Tap(KeyCode.Mouse2);
        Assert.True(Body.HoldingItem(pouch));
        Assert.NotEqual(bag.transform, pouch.transform.parent);

        EventSystem.HostPointerHits.Clear();
        EventSystem.HostPointerHits.Add(ButtonOf(stone).gameObject);
        HostInput.Press(KeyCode.LeftShift);
        Tap(KeyCode.Mouse2);
        Assert.True(Body.HoldingItem(stone));
        Assert.Equal(0, bag.GetComponent<Container>().itemCount);

        // Shift honours the slot rules too: a hands-only item skips the free mouth slot for a hand.
        Item spear = Spawn("inv_spear", info: new ItemInfo { fullName = "spear", onlyHoldInHands = true });
        crate.GetComponent<Container>().LoadItem(spear);
        Cam.RepopulateContainer();
        Body.DropItem(Body.GetItem(0));
        EventSystem.HostPointerHits.Clear();
        EventSystem.HostPointerHits.Add(ButtonOf(spear).gameObject);
        Tap(KeyCode.Mouse2);
        Assert.Contains(Body.slots, s => s.item == spear && s.isHand);
    }

    // The Sort button beside the weight display packs loose belt items into a carried container.
    [Fact]
    public void SortButtonPacksLooseItemsIntoContainers()
    {
        GameHost.StartRun();
        Item bag = Bag("inv_bag");
        Item rock = Spawn("inv_rock");
        Item stone = Spawn("inv_stone");
        Body.PickUpItem(bag, 3);
        Body.PickUpItem(rock, 4);
        Body.PickUpItem(stone, 5);

        Click(Cam.radialMenu.Find("sort").GetComponent<Button>());

        Assert.Equal(bag.transform, rock.transform.parent);
        Assert.Equal(bag.transform, stone.transform.parent);
        Assert.False(Body.HoldingItem(4) || Body.HoldingItem(5));
    }

    // Hands stay unless Shift is held at click time; favourited items never move.
    [Fact]
    public void SortLeavesHandsWithoutShiftAndFavouritesAlways()
    {
        GameHost.StartRun();
        Item bag = Bag("inv_bag");
        Item inHand = Spawn("inv_rock");
        Item favourite = Spawn("inv_stone");
        favourite.favourited = true;
        Body.PickUpItem(bag, 3);
        Body.PickUpItem(inHand, 1);
        Body.PickUpItem(favourite, 5);
        Button sort = Cam.radialMenu.Find("sort").GetComponent<Button>();

        Click(sort);
        Assert.Same(inHand, Body.GetItem(1));

        HostInput.Press(KeyCode.LeftShift);
        HostLoop.Step();
        Click(sort);
        Assert.Equal(bag.transform, inHand.transform.parent);
        Assert.Same(favourite, Body.GetItem(5));
    }

    // Once the load is heavy, tagged items fill the container restricted to their tag and the rest go
    // where they weigh least; an untagged item never enters a restricted container.
    [Fact]
    public void HeavySortFillsTaggedContainersThenLightestOnes()
    {
        GameHost.StartRun();
        Item medkit = Bag("inv_medkit");
        Item light = Bag("inv_lightpack");
        Item heavy = Bag("inv_heavypack");
        medkit.GetComponent<Container>().tagRestriction = new[] { "medical" };
        medkit.GetComponent<Container>().encumberanceMult = 0.5f;
        light.GetComponent<Container>().encumberanceMult = 0.3f;
        heavy.GetComponent<Container>().encumberanceMult = 0.8f;
        foreach (Item pack in new[] { medkit, light, heavy })
            pack.totalWeight = 4f;
        Item bandage = Spawn("inv_bandage", info: new ItemInfo { fullName = "bandage", tags = "medical" });
        Item brick = Spawn("inv_brick", weight: 2f);
        Body.PickUpItem(medkit, 1);
        Body.PickUpItem(heavy, 2);
        Body.PickUpItem(light, 3);
        Body.PickUpItem(bandage, 4);
        Body.PickUpItem(brick, 5);

        Click(Cam.radialMenu.Find("sort").GetComponent<Button>());

        Assert.Equal(medkit.transform, bandage.transform.parent);
        Assert.Equal(light.transform, brick.transform.parent);
        Assert.Equal(0, heavy.GetComponent<Container>().itemCount);
    }

    // Shift-drag pours one liquid container into another; Alt-drag inserts an item into a container.
    [Fact]
    public void DragKeybindsPourAndInsert()
    {
        GameHost.StartRun();
        var bottleInfo = new LiquidItemInfo { fullName = "bottle", category = "water", capacity = 2f };
        Item full = Spawn("inv_bottle", info: bottleInfo);
        Item emptyish = Spawn("inv_bottle");
        full.GetComponent<WaterContainerItem>().AddLiquid("water", 1.5f);
        emptyish.GetComponent<WaterContainerItem>().AddLiquid("water", 1f);
        Item bag = Bag("inv_bag");
        Item rock = Spawn("inv_rock");
        Body.PickUpItem(rock, 4);
        Cam.OpenContainer(Bag("inv_crate", full, emptyish, bag).GetComponent<Container>());

        HostInput.Press(KeyCode.LeftShift);
        HostLoop.Step();
        Assert.True(DropOn(full, emptyish));
        Assert.Equal(2f, emptyish.GetComponent<WaterContainerItem>().CurrentTotal, 3);
        Assert.Equal(0.5f, full.GetComponent<WaterContainerItem>().CurrentTotal, 3);
        HostInput.Release(KeyCode.LeftShift);

        HostInput.Press(KeyCode.LeftAlt);
        HostLoop.Step();
        Assert.True(DropOn(rock, bag));
        Assert.Equal(bag.transform, rock.transform.parent);
        Assert.False(Body.HoldingItem(4));
    }

    // Alt-drag swaps two containers between their places; a drop on the drain empties a bottle.
    [Fact]
    public void DragKeybindsSwapContainersAndDrain()
    {
        GameHost.StartRun();
        Item held = Bag("inv_bag");
        Item other = Bag("inv_pouch");
        Body.PickUpItem(held, 3);
        Item crate = Bag("inv_crate", other);
        Cam.OpenContainer(crate.GetComponent<Container>());

        HostInput.Press(KeyCode.LeftAlt);
        HostLoop.Step();
        Assert.True(DropOn(held, other));
        Assert.Same(other, Body.GetItem(3));
        Assert.Equal(crate.transform, held.transform.parent);
        HostInput.Release(KeyCode.LeftAlt);
        HostLoop.Step();

        Item bottle = Spawn("inv_bottle", info: new LiquidItemInfo { fullName = "bottle", category = "water", capacity = 2f });
        bottle.GetComponent<WaterContainerItem>().AddLiquid("water", 1f);
        Body.PickUpItem(bottle, 4);
        Cam.dragItem = bottle;
        Assert.True(Cam.TryPerformSpecialUIAction(new RaycastResult { gameObject = Cam.liquidDrainObject }));
        Cam.dragItem = null;
        Assert.Equal(0f, bottle.GetComponent<WaterContainerItem>().CurrentTotal);
    }

    // With Shift held, dropping a container on another moves what fits into it and swaps nothing.
    [Fact]
    public void ContainerOnContainerMovesContents()
    {
        GameHost.StartRun();
        Item rock = Spawn("inv_rock");
        Item stone = Spawn("inv_stone");
        Item source = Bag("inv_bag", rock, stone);
        Item target = Bag("inv_pouch");
        Body.PickUpItem(source, 3);
        Item crate = Bag("inv_crate", target);
        Cam.OpenContainer(crate.GetComponent<Container>());

        HostInput.Press(KeyCode.LeftShift);
        HostLoop.Step();
        Assert.True(DropOn(source, target));

        Assert.Equal(target.transform, rock.transform.parent);
        Assert.Equal(target.transform, stone.transform.parent);
        Assert.Same(source, Body.GetItem(3));
    }

    // Holding the alt-view key labels every nearby item, more than the game's 16.
    [Fact]
    public void CtrlLabelsShowUpToSixtyFourItems()
    {
        GameHost.StartRun();
        var items = new List<Item>();
        for (int i = 0; i < 20; i++)
            items.Add(CraftingAreaObjects.SpawnItem(SpawnId("inv_label"), Body.transform.position + new Vector3(i * 0.5f - 5f, 1f)));
        var hover = UnityEngine.Object.FindObjectOfType<AltHoverScript>();

        HostInput.Press(KeyCode.LeftControl);
        HostLoop.Steps(2);
        var shown = hover.GetComponentsInChildren<ItemLabel>().Where(l => l.gameObject.activeSelf).ToList();
        Assert.Equal(64, hover.GetComponentsInChildren<ItemLabel>(true).Length);
        Assert.All(items, item => Assert.Contains(shown, l => l.refItem == item));

        HostInput.Release(KeyCode.LeftControl);
        HostLoop.Steps(2);
        Assert.DoesNotContain(hover.GetComponentsInChildren<ItemLabel>(true), l => l.gameObject.activeSelf);
    }

    // In the game's toggle mode one press keeps the labels up and the next press takes them down.
    [Fact]
    public void CtrlLabelsFollowToggleMode()
    {
        bool was = AltHoverScript.toggleActivated;
        try
        {
            AltHoverScript.toggleActivated = true;
            GameHost.StartRun();
            Item item = CraftingAreaObjects.SpawnItem(SpawnId("inv_label"), Body.transform.position + Vector3.up);
            var hover = UnityEngine.Object.FindObjectOfType<AltHoverScript>();
            bool Shown() => hover.GetComponentsInChildren<ItemLabel>().Any(l => l.refItem == item);

            Tap(KeyCode.LeftControl);
            HostLoop.Steps(3);
            Assert.True(Shown());
            Tap(KeyCode.LeftControl);
            Assert.False(Shown());
        }
        finally { AltHoverScript.toggleActivated = was; }
    }

    private string SpawnId(string id)
    {
        if (!Item.GlobalItems.ContainsKey(id))
        {
            Item.GlobalItems[id] = new ItemInfo { fullName = id };
            addedItemIds.Add(id);
        }
        return id;
    }

    // A wheel notch over the right half scrolls a long container one row, clamped to the content's end.
    [Fact]
    public void ContainerScrollsByWheelAndStopsAtTheEnd()
    {
        GameHost.StartRun();
        Item crate = Bag("inv_crate", Enumerable.Range(0, 16).Select(i => Spawn("inv_thing" + i)).ToArray());
        Cam.OpenContainer(crate.GetComponent<Container>());
        var populate = Cam.contPopulate.GetComponent<RectTransform>();
        float top = populate.anchoredPosition.y;
        HostInput.MousePosition = new Vector3(Screen.width * 0.75f, Screen.height * 0.5f);

        HostInput.ScrollDelta = new Vector2(0f, -1f);
        HostLoop.Steps(60);
        Assert.Equal(top + 64f, populate.anchoredPosition.y, 0);

        HostInput.ScrollDelta = new Vector2(0f, -1f);
        HostLoop.Steps(60);
        Assert.Equal(top + 66f, populate.anchoredPosition.y, 0);

        HostInput.ScrollDelta = new Vector2(0f, 5f);
        HostLoop.Steps(60);
        Assert.Equal(top, populate.anchoredPosition.y, 0);

        // Switched off in the settings, the wheel does nothing and a scrolled view eases back to the top.
        var setting = Settings.Get<SettingBool>("qol.game.containerscroll");
        bool was = setting.value;
        HostInput.ScrollDelta = new Vector2(0f, -1f);
        HostLoop.Steps(60);
        try
        {
            setting.SetValue(false);
            setting.Apply();
            HostLoop.Steps(60);
            Assert.Equal(top, populate.anchoredPosition.y, 0);
            HostInput.ScrollDelta = new Vector2(0f, -1f);
            HostLoop.Steps(60);
            Assert.Equal(top, populate.anchoredPosition.y, 0);
        }
        finally
        {
            setting.SetValue(was);
            setting.Apply();
        }
    }

    // With stacking off, a container of more than 36 items (laid out three to a row) scrolls only
    // until its last row, never past it into empty space.
    [Fact]
    public void LongContainerScrollStopsAtItsLastRow()
    {
        bool was = QoLModuleManager.IsEnabled("qol_inv_stacking");
        QoLModuleManager.SetEnabled("qol_inv_stacking", false);
        try
        {
            GameHost.StartRun();
            Item[] things = Enumerable.Range(0, 40).Select(_ => Spawn("inv_thing")).ToArray();
            Item crate = Bag("inv_crate");
            crate.GetComponent<Container>().capacity = 50;
            foreach (Item thing in things)
                crate.GetComponent<Container>().LoadItem(thing);
            Cam.OpenContainer(crate.GetComponent<Container>());
            var populate = Cam.contPopulate.GetComponent<RectTransform>();
            float top = populate.anchoredPosition.y;
            HostInput.MousePosition = new Vector3(Screen.width * 0.75f, Screen.height * 0.5f);

            HostInput.ScrollDelta = new Vector2(0f, -30f);
            HostLoop.Steps(120);
            float scrolled = populate.anchoredPosition.y - top;
            float lastRow = ButtonOf(things[39]).GetComponent<RectTransform>().anchoredPosition.y + scrolled;
            Assert.True(scrolled > 0f);
            Assert.InRange(lastRow, -330f, 0f);
        }
        finally { QoLModuleManager.SetEnabled("qol_inv_stacking", was); }
    }

    // Duplicates collapse to one "(xN)" head and expand while it is hovered, then collapse again.
    [Fact]
    public void DuplicateItemsStackAndExpandOnHover()
    {
        GameHost.StartRun();
        Item[] rocks = { Spawn("inv_rock"), Spawn("inv_rock"), Spawn("inv_rock") };
        Item stone = Spawn("inv_stone");
        Cam.OpenContainer(Bag("inv_crate", rocks.Append(stone).ToArray()).GetComponent<Container>());
        HostLoop.Step();
        int ShownRocks() => rocks.Count(r => ButtonOf(r).gameObject.activeSelf);
        Assert.Equal(1, ShownRocks());
        Assert.Equal("(x3)", Cam.contPopulate.GetComponentsInChildren<TextMeshProUGUI>().Single(t => t.name == "StackCount").text);

        EventSystem.HostPointerHits.Add(ButtonOf(rocks[0]).gameObject);
        HostLoop.Steps(30);
        Assert.Equal(3, ShownRocks());

        EventSystem.HostPointerHits.Clear();
        HostInput.MousePosition = new Vector3(-5000f, -5000f);
        HostLoop.Steps(90);
        Assert.Equal(1, ShownRocks());
        Assert.True(ButtonOf(stone).gameObject.activeSelf);
    }

    // Liquid containers of one kind stack only when the liquid-stacking row is on.
    [Fact]
    public void LiquidContainersStackOnlyWhenAllowed()
    {
        const string key = "qol.game.stackliquidcontainers";
        bool had = PlayerPrefs.HasKey(key);
        int was = PlayerPrefs.GetInt(key, 0);
        try
        {
            GameHost.StartRun();
            var info = new LiquidItemInfo { fullName = "bottle", category = "water", capacity = 2f };
            Item[] bottles = { Spawn("inv_bottle", info: info), Spawn("inv_bottle", info: info) };
            Cam.OpenContainer(Bag("inv_crate", bottles).GetComponent<Container>());
            HostLoop.Step();
            Assert.All(bottles, b => Assert.True(ButtonOf(b).gameObject.activeSelf));

            PlayerPrefs.SetInt(key, 1);
            Cam.RepopulateContainer();
            HostLoop.Steps(30);
            Assert.Single(bottles, b => ButtonOf(b).gameObject.activeSelf);
        }
        finally
        {
            if (had) PlayerPrefs.SetInt(key, was);
            else PlayerPrefs.DeleteKey(key);
        }
    }

    // Items in an opened ground container are in reach and in sight only while the container itself is;
    // a held container keeps the game's own check.
    [Fact]
    public void GroundContainerReachIsMeasuredFromTheContainer()
    {
        GameHost.StartRun();
        Item rock = Spawn("inv_rock");
        Item crate = Bag("inv_crate", rock);
        crate.transform.position = Body.transform.position + new Vector3(20f, 0f);
        Cam.OpenContainer(crate.GetComponent<Container>());
        Assert.False(Body.DoPickupCheck(rock, true));

        crate.transform.position = Body.transform.position + new Vector3(3f, 0f);
        Assert.True(Body.DoPickupCheck(rock, true));

        var wall = new GameObject("Wall") { layer = LayerMask.NameToLayer("Ground") };
        wall.AddComponent<BoxCollider2D>();
        wall.transform.position = Body.transform.position + new Vector3(1.5f, 0f);
        Assert.False(Body.DoPickupCheck(rock, true));

        Body.PickUpItem(crate, 3);
        crate.transform.position = Body.transform.position + new Vector3(20f, 0f);
        Assert.True(Body.DoPickupCheck(rock, true));
    }

    // An item ticking before any world exists neither runs its world lookup nor throws.
    [Fact]
    public void ItemUpdateWithoutWorldIsSkipped()
    {
        GameHost.OpenMainMenu();
        WorldGeneration world = WorldGeneration.world;
        var errors = new List<string>();
        Application.LogCallback listen = (text, trace, type) => { if (type == LogType.Exception) errors.Add(text); };
        Application.logMessageReceived += listen;
        try
        {
            WorldGeneration.world = null;
            Item.GlobalItems.TryAdd("inv_rock", new ItemInfo { fullName = "rock" });
            addedItemIds.Add("inv_rock");
            Utils.Create("inv_rock", Vector3.zero);
            HostLoop.Steps(3);
            Assert.Empty(errors);
        }
        finally
        {
            Application.logMessageReceived -= listen;
            WorldGeneration.world = world;
        }
    }

    // More than 20 worn items show as two rows of ten; a wheel notch over them moves one row on.
    [Fact]
    public void WearableCarouselScrollsByRow()
    {
        GameHost.StartRun();
        var worn = new List<Item>();
        for (int i = 0; i < 25; i++)
        {
            Item item = Wearable("inv_charm" + i, "charm" + i);
            Body.WearWearable(item);
            worn.Add(item);
        }
        Cam.UpdateWearables();
        HostLoop.Step();
        Assert.Equal(20, Cam.unwearButtons.Count(b => b.activeSelf));
        Assert.Same(worn[0], Cam.unwearButtons[0].GetComponent<InvButton>().refItem);

        HostInput.MousePosition = Cam.unwearButtons[0].transform.position;
        HostInput.ScrollDelta = new Vector2(0f, -1f);
        HostLoop.Steps(90);
        Assert.Same(worn[10], Cam.unwearButtons[0].GetComponent<InvButton>().refItem);
        Assert.Same(worn[0], Cam.unwearButtons[15].GetComponent<InvButton>().refItem);
    }

    // The eye button hides a worn item, marks its tooltip, and the hidden state survives save and load.
    [Fact]
    public void HiddenWearableStaysHiddenAfterSaveAndLoad()
    {
        GameHost.StartRun();
        Item hat = CraftingAreaObjects.SpawnItem("makeshifthelmet", Body.transform.position);
        var sprite = hat.GetComponent<SpriteRenderer>();
        Body.WearWearable(hat);
        Cam.OpenItemCustomizer(hat);
        Transform eye = FindDeep(Cam.itemCustomizer.transform, "QoLVisibilityButton");
        Assert.True(eye.gameObject.activeSelf);

        Click(eye.GetComponent<Button>());
        Cam.CloseItemCustomizer();
        HostLoop.Step();
        Assert.False(sprite.enabled);
        Assert.Contains("(hidden)", PlayerCamera.ItemHoverDescription(hat).tipDesc);

        SaveSystem.SaveGame();
        GameHost.OpenMainMenu();
        UnityEngine.Object.FindObjectOfType<PreRunScript>().LoadRun();
        for (int i = 0; i < 2000 && !(WorldGeneration.world != null && WorldGeneration.world.worldExists); i++)
            HostLoop.Step();
        HostLoop.Steps(2);
        try
        {
            Item loaded = Body.GetWearableBySlotID("head");
            Assert.NotNull(loaded);
            Assert.NotSame(hat, loaded);
            Assert.Contains("(hidden)", PlayerCamera.ItemHoverDescription(loaded).tipDesc);
            Assert.False(loaded.GetComponent<SpriteRenderer>().enabled);
        }
        finally { SaveSystem.loadedRun = false; }
    }

    // A non-wearable gets no eye button; the frame widens for the eye only while it shows, in every run.
    [Fact]
    public void EyeButtonOnlyForWearablesAndFrameFitsItInEachRun()
    {
        for (int run = 0; run < 2; run++)
        {
            GameHost.StartRun();
            Item rock = Spawn("inv_rock");
            Item hat = Wearable("inv_hat", "head");
            var frame = (RectTransform)Cam.itemCustomizer.transform.Find("Frame");
            Cam.OpenItemCustomizer(rock);
            Transform eye = FindDeep(Cam.itemCustomizer.transform, "QoLVisibilityButton");
            Assert.False(eye.gameObject.activeSelf);
            float narrow = frame.sizeDelta.x;
            Cam.CloseItemCustomizer();

            Cam.OpenItemCustomizer(hat);
            Assert.True(eye.gameObject.activeSelf);
            Assert.Equal(narrow + ((RectTransform)eye).rect.width + 4f, frame.sizeDelta.x, 1);
            Cam.CloseItemCustomizer();
        }
    }

    /// <summary>Opens the customizer on the item, adds a colour with no red through the plus button and the RGB editor, and returns its swatch.</summary>
    private static Button AddCustomColour(Item item)
    {
        Cam.OpenItemCustomizer(item);
        Click(FindDeep(Cam.itemCustomizer.transform, "QoL_AddSwatch").GetComponent<Button>());
        GameObject redBar = FindDeep(Cam.mainCanvas.transform, "Bar0").gameObject;
        var rect = (RectTransform)redBar.transform;
        var press = new PointerEventData(EventSystem.current) { position = rect.TransformPoint(new Vector3(rect.rect.xMin, 0f)) };
        ExecuteEvents.Execute(redBar, press, ExecuteEvents.pointerDownHandler);
        Click(FindDeep(Cam.mainCanvas.transform, "Btn_saveconfirm").GetComponent<Button>());
        HostLoop.Step();
        return CustomSwatchCells().Last();
    }

    private static List<Button> CustomSwatchCells()
        => Cam.itemCustomizer.GetComponentsInChildren<Transform>(true).Where(t => t.name == "QoL_CustomSwatch").Select(t => t.GetComponent<Button>()).ToList();

    /// <summary>The player's way to remove a colour: right-click its swatch and delete it in the editor.</summary>
    private static void DeleteCustomColour(Item item)
    {
        Cam.OpenItemCustomizer(item);
        Button swatch = CustomSwatchCells().Last();
        ExecuteEvents.Execute(swatch.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
        Click(FindDeep(Cam.mainCanvas.transform, "Btn_delete").GetComponent<Button>());
        Cam.CloseItemCustomizer();
        HostLoop.Step();
    }

    // The plus button opens the RGB editor; a saved colour becomes a swatch that tags and tints the item.
    [Fact]
    public void CustomSwatchColourIsKeptAndTintsTheItem()
    {
        GameHost.StartRun();
        Item rock = Spawn("inv_rock");
        Cam.OpenContainer(Bag("inv_crate", rock).GetComponent<Container>());
        Cam.OpenItemCustomizer(rock);
        int before = CustomSwatchCells().Count;
        Button swatch = AddCustomColour(rock);
        try
        {
            Assert.Equal(before + 1, CustomSwatchCells().Count);
            Assert.Equal(0f, swatch.GetComponent<Image>().color.r);
            Click(swatch);
            ButtonOf(rock).UpdateGraphic();
            Color tint = ButtonOf(rock).GetComponent<Image>().color;
            Assert.Equal(0f, tint.r);
            Assert.Equal(1f, tint.g);
            // Right-clicking a swatch while the editor is open puts that swatch's editor in its place, and it still closes.
            Click(FindDeep(Cam.itemCustomizer.transform, "QoL_AddSwatch").GetComponent<Button>());
            ExecuteEvents.Execute(swatch.gameObject, new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Right }, ExecuteEvents.pointerClickHandler);
            HostLoop.Step();
            Click(FindDeep(Cam.mainCanvas.transform, "Btn_saveconfirm").GetComponent<Button>());
            HostLoop.Step();
            Assert.Null(GameObject.Find("QoL_ColorEditor"));
        }
        finally { DeleteCustomColour(rock); }
        Cam.OpenItemCustomizer(rock);
        Assert.Equal(before, CustomSwatchCells().Count);
    }

    // The custom colour of a carried item is saved with the run and comes back on load.
    [Fact]
    public void CustomSwatchTagSurvivesSaveAndLoad()
    {
        GameHost.StartRun();
        Item rock = Spawn("inv_rock");
        Body.PickUpItem(rock, 3);
        Button swatch = AddCustomColour(rock);
        try
        {
            Click(swatch);
            Cam.CloseItemCustomizer();
            SaveSystem.SaveGame();
            GameHost.OpenMainMenu();
            UnityEngine.Object.FindObjectOfType<PreRunScript>().LoadRun();
            for (int i = 0; i < 2000 && !(WorldGeneration.world != null && WorldGeneration.world.worldExists); i++)
                HostLoop.Step();
            HostLoop.Steps(2);
            Item loaded = Body.GetItem(3);
            Assert.NotSame(rock, loaded);
            Item crate = Bag("inv_crate");
            crate.GetComponent<Container>().LoadItem(loaded);
            Cam.OpenContainer(crate.GetComponent<Container>());
            Assert.Equal(0f, ButtonOf(loaded).GetComponent<Image>().color.r);
            rock = loaded;
        }
        finally
        {
            SaveSystem.loadedRun = false;
            DeleteCustomColour(rock);
        }
    }

    // With the setting on, untagged items are tinted by category; a coloured item keeps its colour.
    [Fact]
    public void CategoryTintColoursUntaggedItems()
    {
        var setting = Settings.Get<SettingBool>("qol.game.categorytint");
        bool was = setting.value;
        try
        {
            setting.SetValue(true);
            setting.Apply();
            GameHost.StartRun();
            Item tool = Spawn("inv_wrench", "tool");
            Item painted = Spawn("inv_hammer", "tool");
            painted.colorSwatch = 2;
            Cam.OpenContainer(Bag("inv_crate", tool, painted).GetComponent<Container>());
            Color tinted = ButtonOf(tool).GetComponent<Image>().color;
            Assert.Equal(new Color(1f, 0.88f, 0.73f), tinted);
            Assert.Equal(Color.white, ButtonOf(painted).GetComponent<Image>().color);
        }
        finally
        {
            setting.SetValue(was);
            setting.Apply();
        }
    }
}
