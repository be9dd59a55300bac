// Stand-in for the game's PlayerCamera (Assembly-CSharp): the crafting, recipe list and trader members the plug-in uses.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerCamera : MonoBehaviour
{
    public static bool alwaysExpandDescriptions;
    public static bool clearerRecipes;

    public int selectedRecipe;
    public string recipeFilter = "";
    public RectTransform recipeListContent;
    public TraderScript currentTrader;
    public Transform traderInventory;

    private List<GameObject> recipeItemPreviewObjects = new List<GameObject>();
    private List<GameObject> recipeObjects = new List<GameObject>();
    private Recipes.RecipeCategory? selectedRecipeCategory;
    private Item recipeItemFilter;

    /// <summary>The texture's size times scale, shrunk to fit within max on its longer side.</summary>
    public static Vector2 ImageSizeDelta(Texture2D texture, float scale, float max)
    {
        var size = new Vector2(texture.width, texture.height) * scale;
        float longest = Mathf.Max(size.x, size.y);
        return longest > max ? size * (max / longest) : size;
    }

    public static string TimeToString(TimeSpan time)
    {
        return time.TotalHours >= 1 ? (int)time.TotalHours + "h " + time.Minutes + "m" : time.Minutes + "m";
    }

    public Color RecipeINTToColor(int INT)
    {
        return Color.Lerp(Color.white, Color.red, INT / 10f);
    }

    public void SelectRecipe(int i)
    {
        selectedRecipe = i;
        RefreshCurrentlySelectedRecipe();
    }

    public void TryCraft()
    {
        if (selectedRecipe < 0 || selectedRecipe >= Recipes.recipes.Count)
            return;
        PlayUISound(Recipes.recipes[selectedRecipe].TryMake() ? UISoundType.LargeButton : UISoundType.Error, 1f);
        RefreshRecipeList();
    }

    /// <summary>One box per visible recipe that passes the item, text or category filter, in list order.</summary>
    public void RefreshRecipeList()
    {
        foreach (var box in recipeObjects)
            Destroy(box);
        recipeObjects.Clear();
        int row = 0;
        foreach (var recipe in Recipes.GetVisibleRecipes(recipeItemFilter))
        {
            if (recipeItemFilter == null && (!string.IsNullOrEmpty(recipeFilter)
                    ? recipe.fullName.IndexOf(recipeFilter, StringComparison.OrdinalIgnoreCase) < 0
                    : selectedRecipeCategory.HasValue && recipe.category != selectedRecipeCategory.Value))
                continue;
            bool craftable = recipe.GetItemsForRecipe() != null;
            var box = Utils.Create("Special/RecipeBox", recipeListContent);
            box.GetComponent<RectTransform>().anchoredPosition = new Vector2(-9f, -row * 64);
            var name = box.transform.GetChild(0).GetComponent<TextMeshProUGUI>();
            name.text = recipe.fullName;
            name.color = craftable ? Color.white : Color.gray;
            var level = box.transform.GetChild(1).GetComponent<TextMeshProUGUI>();
            level.text = recipe.INT.ToString();
            level.color = RecipeINTToColor(recipe.INT);
            box.transform.GetChild(2).GetComponent<Image>().sprite = recipe.resultSprite.Item1;
            box.GetComponent<Image>().color = craftable ? Color.white : Color.gray;
            int index = recipe.index;
            box.GetComponent<Button>().onClick.AddListener(() => SelectRecipe(index));
            recipeObjects.Add(box);
            row++;
        }
        recipeListContent.sizeDelta = new Vector2(1f, row * 64f);
        RefreshCurrentlySelectedRecipe();
    }

    /// <summary>
    /// Writes the selected recipe's ingredients into the panel's ingredient text (child 8), one line
    /// each led by a marker sprite, and puts a preview of the matched item beside each marker.
    /// </summary>
    public void RefreshCurrentlySelectedRecipe()
    {
        foreach (var preview in recipeItemPreviewObjects)
            Destroy(preview);
        recipeItemPreviewObjects.Clear();
        if (craftingPanel == null || selectedRecipe < 0 || selectedRecipe >= Recipes.recipes.Count)
            return;
        var recipe = Recipes.recipes[selectedRecipe];
        var text = craftingPanel.transform.GetChild(8).GetComponent<TextMeshProUGUI>();
        text.text = string.Join("\n", recipe.items.Select(i =>
            "<sprite index=" + (i.isLiquid ? 23 : i.specific ? 17 : 24) + "> "
            + (i.specific ? Locale.GetItem(i.specificId) : i.quality.LocaleName + " " + i.quality.amount)));
        text.ForceMeshUpdate();
        var items = recipe.GetItemsForRecipeThorough();
        int n = 0;
        float startY = 9999f;
        bool startLeft = false;
        foreach (var c in text.textInfo.characterInfo.Take(text.textInfo.characterCount))
        {
            if (c.elementType != TMP_TextElementType.Sprite || n >= items.Count)
                continue;
            var item = items[n++];
            var sprite = item != null ? item.GetComponent<SpriteRenderer>() : null;
            if (sprite == null || sprite.sprite == null)
                continue;
            var position = new Vector2(-20f, c.topLeft.y - 18f);
            if (startY - position.y < 32f)
            {
                position.x += 20f * (startLeft ? 0f : -1f);
                startLeft = !startLeft;
            }
            else
                startLeft = false;
            startY = position.y;
            var previewObject = Utils.Create("Special/RecipeItemPreview", text.transform);
            previewObject.GetComponent<RectTransform>().anchoredPosition = position;
            previewObject.transform.GetChild(0).GetComponent<Image>().sprite = sprite.sprite;
            recipeItemPreviewObjects.Add(previewObject);
        }
    }
}
