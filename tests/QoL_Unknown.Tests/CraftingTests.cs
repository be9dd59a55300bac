// Crafting jobs on the stand-in's small recipe book: rope = fiber + fiber (INT 1);
// spear = stick + rope + a cutting tool of 0.25 that is kept and worn (INT 2).
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using QoL_Unknown;
using Xunit;

public class CraftingTests : PluginTest
{
    public CraftingTests(PluginFixture fixture) : base(fixture) { }

    private static PlayerCamera Player => PlayerCamera.main;
    private static Transform Panel => Player.craftingPanel.transform;
    private static TextMeshProUGUI IngredientText => Panel.GetChild(8).GetComponent<TextMeshProUGUI>();

    private static Recipe RecipeOf(string simpleName) => Recipes.recipes.First(r => r.simpleName == simpleName);

    /// <summary>Starts a run and lays the items on the ground at the player's feet.</summary>
    private static List<Item> StartRunWith(params string[] ids)
    {
        GameHost.StartRun();
        return ids.Select(Spawn).ToList();
    }

    private static Item Spawn(string id) => CraftingAreaObjects.SpawnItem(id, Player.body.transform.position);

    private static void Hold(Item item, int slot)
    {
        Player.body.PickUpItem(item, slot);
    }

    /// <summary>Opens the crafting screen on a recipe, as the game does when the player selects it.</summary>
    private static void OpenOn(string simpleName)
    {
        Player.craftingPanel.SetActive(true);
        Player.SelectRecipe(RecipeOf(simpleName).index);
        Player.RefreshRecipeList();
        HostLoop.Step();
    }

    /// <summary>The recipe names in the list, top row first.</summary>
    private static List<string> Listed()
    {
        return Player.recipeListContent.Cast<Transform>()
            .Select(t => (RectTransform)t)
            .OrderByDescending(t => t.anchoredPosition.y)
            .Select(t => t.GetChild(0).GetComponent<TextMeshProUGUI>().text).ToList();
    }

    private static int Count(string id) => Object.FindObjectsOfType<Item>().Count(i => i.id == id);

    /// <summary>A mouse click on a UI object: the pointer is over it, the button goes down and up.</summary>
    private static void Click(GameObject target, KeyCode button = KeyCode.Mouse0)
    {
        EventSystem.HostPointerHits.Clear();
        EventSystem.HostPointerHits.Add(target);
        try
        {
            HostInput.Press(button);
            HostLoop.Step();
            HostInput.Release(button);
            HostLoop.Step();
        }
        finally
        {
            EventSystem.HostPointerHits.Clear();
        }
    }

    private static void ClickButton(string name) => Click(Panel.Find(name).gameObject);

    /// <summary>Clicks the nth ingredient marker of the ingredient text.</summary>
    private static void ClickIngredient(int n)
    {
        TextMeshProUGUI text = IngredientText;
        text.ForceMeshUpdate();
        TMP_CharacterInfo marker = text.textInfo.characterInfo.Take(text.textInfo.characterCount)
            .Where(c => c.elementType == TMP_TextElementType.Sprite).ElementAt(n);
        HostInput.MousePosition = text.rectTransform.TransformPoint((marker.bottomLeft + marker.topRight) / 2f);
        Click(text.gameObject);
    }

    /// <summary>Fill of the condition bars under the ingredient previews, in ingredient order.</summary>
    private static List<float> PreviewConditions()
    {
        return IngredientText.transform.Cast<Transform>()
            .Select(p => p.Find("ConditionBar/Fill"))
            .Where(f => f != null)
            .Select(f => ((RectTransform)f).anchorMax.x).ToList();
    }

    [Fact]
    public void BulkCraftMakesTheMissingIntermediatesFirst()
    {
        StartRunWith();
        OpenOn("spear");
        TMP_Text status = Player.craftButton.transform.parent.Find("QoL_CraftStatus").GetComponent<TMP_Text>();
        Assert.Equal("Missing ingredients", status.text);

        // Two spears' worth from the console's spawn, with the rope still to be twisted; the player asks for more than that.
        Type("spawn stick player 1 2");
        Type("spawn fiber player 1 4");
        Type("spawn knife player");
        Player.RefreshRecipeList();
        Assert.Equal("Can craft 2, intermediaries first", status.text);
        Player.craftButton.transform.parent.Find("QoL_CraftAmount").GetComponent<TMP_InputField>().text = "5";
        Click(Player.craftButton);
        HostLoop.Step();

        Assert.Equal(2, Count("spear"));
        Assert.Equal(0, Count("rope"));
        Assert.Equal(0, Count("fiber"));
        Assert.Equal(0, Count("stick"));
        Assert.Equal(0.5f, Object.FindObjectsOfType<Item>().Single(i => i.id == "knife").condition, 3);
        Assert.Equal("Missing ingredients", status.text);
    }

    [Fact]
    public void ResultsTaggedNoAutoCraftAreNotMadeAsIntermediates()
    {
        string tags = Item.GlobalItems["rope"].tags;
        Item.GlobalItems["rope"].tags = "noautocraft";
        try
        {
            StartRunWith("stick", "fiber", "fiber", "knife");
            OpenOn("spear");
            Assert.Equal("Missing ingredients", Player.craftButton.transform.parent.Find("QoL_CraftStatus").GetComponent<TMP_Text>().text);
            Click(Player.craftButton);
            HostLoop.Step();
            Assert.Equal(0, Count("rope"));
            Assert.Equal(0, Count("spear"));
            Assert.Equal(2, Count("fiber"));
        }
        finally
        {
            Item.GlobalItems["rope"].tags = tags;
        }
    }

    [Fact]
    public void PreviewsShowTheItemsThatWillBeUsedWithConditionAndContainer()
    {
        var items = StartRunWith("stick", "fiber", "fiber", "knife", "pouch");
        Item knife = items[3], pouch = items[4];
        knife.condition = 0.5f;
        pouch.GetComponent<Container>().LoadItem(knife);
        Hold(pouch, 0);
        OpenOn("spear");

        // The rope is still to be made, so only the stick and the knife get a preview.
        Assert.Equal(new[] { 1f, 0.5f }, PreviewConditions());
        Transform knifePreview = IngredientText.transform.Cast<Transform>().Last();
        Assert.Equal(knife.GetComponent<SpriteRenderer>().sprite, knifePreview.GetChild(0).GetComponent<Image>().sprite);
        Assert.NotNull(knifePreview.Find("ContainerPreview"));
        Assert.Null(IngredientText.transform.Cast<Transform>().First().Find("ContainerPreview"));
    }

    [Fact]
    public void PinnedIngredientIsTheOneUsedUntilCleared()
    {
        var items = StartRunWith("stick", "rope", "knife", "knife");
        Item worn = items[2], sharp = items[3];
        worn.condition = 0.4f;
        sharp.condition = 0.9f;
        try { PinAndCraft(worn, sharp); }
        // Pins are dropped when another recipe is selected.
        finally { Player.SelectRecipe(RecipeOf("rope").index); }
    }

    private static void PinAndCraft(Item worn, Item sharp)
    {
        OpenOn("spear");
        Assert.Equal(0.9f, PreviewConditions().Last(), 3);

        // Left click the knife's preview and choose the worn knife in the picker.
        Click(IngredientText.transform.Cast<Transform>().Last().gameObject);
        GameObject picker = GameObject.Find("QoL_IngredientPicker");
        Assert.NotNull(picker);
        var rows = picker.GetComponentsInChildren<Button>().Where(b => b.name == "Row").ToList();
        Assert.Equal(new[] { "Automatic", "knife", "knife" }, rows.Select(r => r.transform.Find("Name").GetComponent<TMP_Text>().text));
        rows[2].onClick.Invoke();
        HostLoop.Step();
        Assert.Null(GameObject.Find("QoL_IngredientPicker"));
        Assert.Equal(0.4f, PreviewConditions().Last(), 3);

        Click(Player.craftButton);
        HostLoop.Step();
        Assert.Equal(1, Count("spear"));
        Assert.Equal(0.15f, worn.condition, 3);
        Assert.Equal(0.9f, sharp.condition, 3);

        // Right click clears the pin: the best knife is chosen again.
        Spawn("stick");
        Spawn("rope");
        Player.RefreshRecipeList();
        HostLoop.Step();
        Click(IngredientText.transform.Cast<Transform>().Last().gameObject, KeyCode.Mouse1);
        Assert.Equal(0.9f, PreviewConditions().Last(), 3);

        // A click beside the picker closes it; a pin is dropped when another recipe is selected.
        Click(IngredientText.transform.Cast<Transform>().Last().gameObject);
        Click(GameObject.Find("QoL_IngredientPicker").transform.Find("Scrim").gameObject);
        Assert.Null(GameObject.Find("QoL_IngredientPicker"));
        Click(IngredientText.transform.Cast<Transform>().Last().gameObject);
        GameObject.Find("QoL_IngredientPicker").GetComponentsInChildren<Button>().Where(b => b.name == "Row").Last().onClick.Invoke();
        HostLoop.Step();
        Assert.Equal(0.15f, PreviewConditions().Last(), 3);
        OpenOn("rope");
        OpenOn("spear");
        Assert.Equal(0.9f, PreviewConditions().Last(), 3);
    }

    [Fact]
    public void IngredientClickSelectsItsRecipeAndShiftClickFiltersByIt()
    {
        StartRunWith("fiber", "fiber");
        OpenOn("spear");

        ClickIngredient(1);
        Assert.Equal(RecipeOf("rope").index, Player.selectedRecipe);

        // A stick is made by no recipe: the selection stays, and with Shift the list shows its users once.
        OpenOn("spear");
        ClickIngredient(0);
        Assert.Equal(RecipeOf("spear").index, Player.selectedRecipe);
        Assert.Equal(new[] { "Rope", "Spear" }, Listed());
        HostInput.Press(KeyCode.LeftShift);
        try { ClickIngredient(0); }
        finally { HostInput.Release(KeyCode.LeftShift); }
        HostLoop.Step();
        Assert.Equal(new[] { "Spear" }, Listed());
        Player.RefreshRecipeList();
        HostLoop.Step();
        Assert.Equal(new[] { "Rope", "Spear" }, Listed());
    }

    [Fact]
    public void BookmarkedRecipeSortsFirstAndIsKept()
    {
        string saved = PlayerPrefs.GetString("qol_craft_favourites", "");
        StartRunWith("fiber", "fiber");
        try
        {
            OpenOn("spear");
            Assert.Equal(new[] { "Rope", "Spear" }, Listed());
            Assert.EndsWith("favourite_craft.png", Panel.Find("QoL_FavouriteButton").GetComponent<Image>().sprite.name);
            ClickButton("QoL_FavouriteButton");
            HostLoop.Step();
            Assert.Equal(new[] { "Spear", "Rope" }, Listed());
            Assert.Contains("spear", PlayerPrefs.GetString("qol_craft_favourites", "").Split(','));
            Assert.NotEqual(Color.white, Panel.Find("QoL_FavouriteButton").GetComponent<Image>().color);

            OpenOn("rope");
            Assert.Equal(Color.white, Panel.Find("QoL_FavouriteButton").GetComponent<Image>().color);
        }
        finally
        {
            if (PlayerPrefs.GetString("qol_craft_favourites", "").Split(',').Contains("spear"))
            {
                OpenOn("spear");
                ClickButton("QoL_FavouriteButton");
            }
            PlayerPrefs.SetString("qol_craft_favourites", saved);
        }
    }

    [Fact]
    public void UncraftedFilterHidesRecipesCraftedBefore()
    {
        string saved = PlayerPrefs.GetString("qol_crafted_recipes", "");
        StartRunWith("fiber", "fiber");
        try
        {
            OpenOn("rope");
            Click(Player.craftButton);
            HostLoop.Step();
            Assert.Equal(1, Count("rope"));
            Assert.Contains("rope", PlayerPrefs.GetString("qol_crafted_recipes", "").Split(','));

            // Other crafts of this process count too, so the spear shows only if nothing made one yet.
            var crafted = PlayerPrefs.GetString("qol_crafted_recipes", "").Split(',');
            ClickButton("QoL_UncraftedButton");
            HostLoop.Step();
            Assert.Equal(crafted.Contains("spear") ? new string[0] : new[] { "Spear" }, Listed());
            ClickButton("QoL_UncraftedButton");
            HostLoop.Step();
            Assert.Equal(2, Listed().Count);
        }
        finally
        {
            // The filter button is tinted while the filter is on.
            if (Panel.Find("QoL_UncraftedButton").GetComponent<Image>().color != Color.white)
                ClickButton("QoL_UncraftedButton");
            PlayerPrefs.SetString("qol_crafted_recipes", saved);
        }
    }

    [Fact]
    public void WithoutBulkCraftingTheListPutsCraftableFirstAndItemFilterIsOneShot()
    {
        StartRunWith("stick", "rope", "knife");
        QoLModuleManager.SetEnabled("qol_craft_bulk", false);
        try
        {
            OpenOn("spear");
            Assert.Equal(new[] { "Spear", "Rope" }, Listed());

            HostInput.Press(KeyCode.LeftShift);
            try { ClickIngredient(1); }
            finally { HostInput.Release(KeyCode.LeftShift); }
            HostLoop.Step();
            Assert.Equal(new[] { "Spear" }, Listed());
            Player.RefreshRecipeList();
            HostLoop.Step();
            Assert.Equal(new[] { "Spear", "Rope" }, Listed());

            // The search text also finds a recipe by its ingredients.
            Player.recipeFilter = "fiber";
            Player.RefreshRecipeList();
            HostLoop.Step();
            Assert.Equal(new[] { "Rope" }, Listed());
        }
        finally
        {
            QoLModuleManager.SetEnabled("qol_craft_bulk", true);
        }
    }

    [Fact]
    public void AnItemIsNotUsedTwiceAndLeavesItsContainerWhenUsed()
    {
        var items = StartRunWith("fiber", "fiber", "pouch");
        Container pouch = items[2].GetComponent<Container>();
        pouch.LoadItem(items[0]);
        Hold(items[2], 0);
        OpenOn("rope");

        // Two presses within one frame: the fibers used by the first are not yet gone.
        Button craft = Player.craftButton.GetComponent<Button>();
        craft.onClick.Invoke();
        Assert.Equal(0, pouch.itemCount);
        craft.onClick.Invoke();
        HostLoop.Step();
        Assert.Equal(1, Count("rope"));
        Assert.Equal(0, Count("fiber"));
    }

    [Fact]
    public void CuttingUsesTheBestKnifeUnlessTheSettingIsOff()
    {
        int saved = PlayerPrefs.GetInt("Setting_BestToolByEfficiency", 1);
        var items = StartRunWith("stick", "rope", "knife", "knife", "stick", "rope");
        Item held = items[2], ground = items[3];
        held.condition = 0.5f;
        Hold(held, 0);
        try
        {
            OpenOn("spear");
            Click(Player.craftButton);
            HostLoop.Step();
            Assert.Equal(0.5f, held.condition, 3);
            Assert.Equal(0.75f, ground.condition, 3);

            // Off: the first knife found, the one in hand.
            PlayerPrefs.SetInt("Setting_BestToolByEfficiency", 0);
            Click(Player.craftButton);
            HostLoop.Step();
            Assert.Equal(0.25f, held.condition, 3);
            Assert.Equal(0.75f, ground.condition, 3);
        }
        finally
        {
            PlayerPrefs.SetInt("Setting_BestToolByEfficiency", saved);
        }
    }

    [Fact]
    public void TraderStockTooltipShowsItemDetails()
    {
        StartRunWith();
        var trader = new GameObject("Trader").AddComponent<TraderScript>();
        trader.items.Add(new TraderScript.TradeItem { info = Item.GlobalItems["knife"] });
        var canteen = new LiquidItemInfo { fullName = "Canteen", description = "Holds water.", weight = 0.5f, capacity = 500f };
        canteen.defaultContents.Add(new LiquidStack { liquidId = "water", amount = 250f });
        trader.items.Add(new TraderScript.TradeItem { info = canteen });
        CraftingAreaObjects.OpenTrade(Player, trader);
        EventSystem.HostPointerHits.Add(Player.traderInventory.GetChild(0).gameObject);
        // The tooltip box on screen after a frame with the pointer over a row.
        var tooltip = GlobalDark.main;
        (string, string) Shown()
        {
            HostLoop.Step();
            Assert.True(tooltip.tooltipRect.gameObject.activeInHierarchy);
            return (tooltip.tooltipNameObj.text, tooltip.tooltipDescObj.text);
        }
        try
        {
            (string name, string desc) = Shown();
            Assert.Equal("Knife", name);
            Assert.StartsWith("Knife.\n\n", desc);
            Assert.Contains("weight: 1u", desc);
            Assert.Contains("shifttoexpand", desc);
            Assert.DoesNotContain("itemqualities", desc);

            HostInput.Press(KeyCode.LeftShift);
            desc = Shown().Item2;
            Assert.Contains("itemqualities", desc);
            Assert.DoesNotContain("shifttoexpand", desc);

            // A liquid container shows what it comes filled with.
            HostInput.Release(KeyCode.LeftShift);
            EventSystem.HostPointerHits[0] = Player.traderInventory.GetChild(1).gameObject;
            (name, desc) = Shown();
            Assert.Equal("Canteen", name);
            Assert.StartsWith("Holds water.\n\n250/500mL\nwater 250mL\n", desc);
            // Expanded, a liquid the registry lacks still ends its line.
            HostInput.Press(KeyCode.LeftShift);
            Assert.Contains("water 250mL\n", UIUtil.GetUITooltip(UIUtil.GetEventSystemRaycastResults()).desc);
            HostInput.Release(KeyCode.LeftShift);

            // Outside the trade menu the game's tooltip stays: the row has none.
            Player.tradeMenu.SetActive(false);
            HostLoop.Step();
            Assert.False(tooltip.tooltipRect.gameObject.activeInHierarchy);
        }
        finally
        {
            HostInput.Release(KeyCode.LeftShift);
            EventSystem.HostPointerHits.Clear();
            Player.tradeMenu.SetActive(false);
        }
    }

    [Fact]
    public void DroppingAnItemOnTheCraftButtonListsTheRecipesUsingIt()
    {
        var items = StartRunWith("stick", "fiber", "fiber");
        Hold(items[0], 0);
        Assert.False(Player.craftingPanel.activeSelf);
        // The item filter wins over the search text, which finds recipes by their ingredients too.
        Player.recipeFilter = "fiber";

        Player.dragItem = items[0];
        EventSystem.HostPointerHits.Add(Player.craftButton);
        try
        {
            // The pointer reaches the button a frame before the release.
            HostLoop.Step();
            Player.HandleReleaseDragging(UIUtil.GetEventSystemRaycastResults());
        }
        finally { EventSystem.HostPointerHits.Clear(); }
        HostLoop.Steps(3);

        Assert.True(Player.craftingPanel.activeSelf);
        Assert.Null(Player.dragItem);
        Assert.Equal(new[] { "Spear" }, Listed());
        Player.RefreshRecipeList();
        HostLoop.Step();
        Assert.Equal(new[] { "Rope" }, Listed());
    }
}
