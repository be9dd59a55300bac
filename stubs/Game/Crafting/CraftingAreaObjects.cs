// Stand-in for the crafting area's scene objects and data as the game carries them (the crafting panel with its
// ingredient text and pin button, the craft button beside it, the recipe list, the trade menu, the recipe prefabs, a small recipe book):
// builders GameHost calls.
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public static class CraftingAreaObjects
{
    /// <summary>Makes the crafting UI the camera's crafting members point at; the panel starts hidden.</summary>
    public static void AddToGameScene(PlayerCamera player)
    {
        RegisterPrefabs();
        LoadRecipes();
        if (player.mainCanvas == null)
            player.mainCanvas = new GameObject("MainCanvas", typeof(RectTransform), typeof(Canvas), typeof(GraphicRaycaster)).GetComponent<Canvas>();
        Transform canvas = player.mainCanvas.transform;

        // Children 0-7 are the recipe's name, art and details; child 8 is the ingredient text.
        GameObject panel = Part("CraftingPanel", canvas, Vector2.zero, new Vector2(700f, 500f));
        panel.AddComponent<Image>();
        string[] details = { "RecipeName", "RecipeDescription", "ResultImage", "ResultAmount", "RecipeINT", "Divider", "CategoryLabel", "SearchBar" };
        foreach (string detail in details)
            Part(detail, panel.transform, Vector2.zero, new Vector2(200f, 30f));
        TextMeshProUGUI ingredients = Part("Ingredients", panel.transform, new Vector2(150f, 0f), new Vector2(300f, 200f)).AddComponent<TextMeshProUGUI>();
        ingredients.fontSize = 20f;
        GameObject pin = Part("PinButton", panel.transform, new Vector2(300f, 200f), new Vector2(30f, 30f));
        pin.AddComponent<Image>();
        pin.AddComponent<Button>();
        pin.AddComponent<UITooltip>().tipName = "Pin";
        // The craft button stays on screen with the panel closed (an item dropped on it opens the panel).
        player.craftButton = Part("CraftButton", canvas, new Vector2(150f, -200f), new Vector2(120f, 40f));
        player.craftButton.AddComponent<Image>();
        player.craftButton.AddComponent<Button>().onClick.AddPersistentListener(player.TryCraft);
        GameObject list = Part("RecipeList", panel.transform, new Vector2(-200f, 0f), new Vector2(280f, 480f));
        player.recipeListContent = Part("Content", list.transform, Vector2.zero, new Vector2(1f, 0f)).GetComponent<RectTransform>();
        player.craftingPanel = panel;
        panel.SetActive(false);

        if (player.tradeMenu == null)
        {
            player.tradeMenu = Part("TradeMenu", canvas, Vector2.zero, new Vector2(400f, 400f));
            player.tradeMenu.SetActive(false);
        }
        if (player.traderInventory == null)
            player.traderInventory = Part("TraderInventory", player.tradeMenu.transform, Vector2.zero, new Vector2(380f, 300f)).transform;
    }

    /// <summary>"Special/RecipeBox": Image and Button, name and INT texts, result image. "Special/RecipeItemPreview": a frame and the item image.</summary>
    public static void RegisterPrefabs()
    {
        GameObject box = new GameObject("RecipeBox", typeof(RectTransform), typeof(Image), typeof(Button));
        Part("Name", box.transform, new Vector2(20f, 0f), new Vector2(200f, 30f)).AddComponent<TextMeshProUGUI>();
        Part("INT", box.transform, new Vector2(110f, 0f), new Vector2(30f, 30f)).AddComponent<TextMeshProUGUI>();
        Part("Result", box.transform, new Vector2(-110f, 0f), new Vector2(42f, 42f)).AddComponent<Image>();
        Resources.Register("Special/RecipeBox", box);

        GameObject preview = new GameObject("RecipeItemPreview", typeof(RectTransform), typeof(Image));
        preview.GetComponent<RectTransform>().sizeDelta = new Vector2(24f, 24f);
        Part("Image", preview.transform, Vector2.zero, new Vector2(20f, 20f)).AddComponent<Image>();
        Resources.Register("Special/RecipeItemPreview", preview);
    }

    /// <summary>
    /// A small recipe book, added once: fiber twists into rope, and a spear takes a stick, rope and a blade
    /// (kept, worn by its cutting quality). A pouch carries items.
    /// </summary>
    public static void LoadRecipes()
    {
        if (Recipes.recipes.Count > 0)
            return;
        AddItem("stick", "Stick");
        AddItem("fiber", "Plant fiber");
        AddItem("rope", "Rope");
        AddItem("spear", "Spear");
        AddItem("knife", "Knife", null, new CraftingQuality("cutting", 1f));
        AddItem("pouch", "Pouch", "container");
        AddItem("emergencylight", "Emergency light");
        AddRecipe("rope", "Rope", 1, Specific("fiber"), Specific("fiber"));
        AddRecipe("spear", "Spear", 2, Specific("stick"), Specific("rope"),
            new RecipeItem { quality = new CraftingQuality("cutting", 0.25f), destroyItem = false });
    }

    /// <summary>Trading with a trader: the trade menu opens listing one row per stock item, its tooltip named after the item.</summary>
    public static void OpenTrade(PlayerCamera player, TraderScript trader)
    {
        player.currentTrader = trader;
        foreach (Transform row in player.traderInventory)
            Object.Destroy(row.gameObject);
        for (int i = 0; i < trader.items.Count; i++)
        {
            GameObject row = Part("TradeItem", player.traderInventory, new Vector2(0f, -i * 40f), new Vector2(360f, 36f));
            row.AddComponent<Image>();
            UITooltip tooltip = row.AddComponent<UITooltip>();
            tooltip.tipName = trader.items[i].info.fullName;
            tooltip.tipDesc = trader.items[i].info.description;
        }
        player.tradeMenu.SetActive(true);
    }

    /// <summary>An item of the item database, as the world spawns it: with a sprite and a collider on the "Item" layer.</summary>
    public static Item SpawnItem(string id, Vector3 position)
    {
        GameObject made = Utils.Create(id, position);
        made.layer = LayerMask.NameToLayer("Item");
        if (made.GetComponent<Collider2D>() == null)
            made.AddComponent<BoxCollider2D>();
        if (made.GetComponent<SpriteRenderer>() == null)
            made.AddComponent<SpriteRenderer>().sprite = NewSprite(id);
        return made.GetComponent<Item>();
    }

    /// <summary>Serves an item of the item database as the Resources prefab at its id, made as the world makes it.</summary>
    public static void RegisterItemPrefab(string id)
    {
        Resources.Register(id, SpawnItem(id, Vector3.zero).gameObject);
    }

    private static void AddItem(string id, string name, string category = null, params CraftingQuality[] qualities)
    {
        if (Item.GlobalItems.ContainsKey(id))
            return;
        Item.GlobalItems[id] = new ItemInfo { fullName = name, description = name + ".", category = category, weight = 1f, qualities = new List<CraftingQuality>(qualities) };
        RegisterItemPrefab(id);
    }

    private static RecipeItem Specific(string id)
    {
        return new RecipeItem { specific = true, specificId = id };
    }

    private static void AddRecipe(string result, string name, int INT, params RecipeItem[] items)
    {
        Recipes.recipes.Add(new Recipe
        {
            index = Recipes.recipes.Count, simpleName = result, fullName = name, description = name + ".", INT = INT,
            items = new List<RecipeItem>(items), result = new RecipeResult { id = result },
            resultSprite = (NewSprite(result), Color.white),
        });
    }

    private static Sprite NewSprite(string name)
    {
        var sprite = Sprite.Create(new Texture2D(16, 16), new Rect(0f, 0f, 16f, 16f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        return sprite;
    }

    private static GameObject Part(string name, Transform parent, Vector2 position, Vector2 size)
    {
        var part = new GameObject(name, typeof(RectTransform));
        part.transform.SetParent(parent, false);
        var rect = (RectTransform)part.transform;
        rect.anchoredPosition = position;
        rect.sizeDelta = size;
        return part;
    }
}
