// Stand-in for the game's Recipe, RecipeResult, RecipeItem, Recipes and CraftingQuality (Assembly-CSharp): the crafting members the plug-in uses.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static partial class Recipes
{
    public enum RecipeCategory { General, Tools, Medical }

    /// <summary>Visible recipes, or only those with an ingredient the item can serve.</summary>
    public static List<Recipe> GetVisibleRecipes(Item item)
    {
        return recipes.Where(r => r != null && r.visible && (item == null || r.items.Any(i => i.DoesUseItemType(item)))).ToList();
    }
}

public partial class Recipe
{
    public int index;
    public bool visible = true;
    public string fullName;
    public string description;
    public Recipes.RecipeCategory category;
    public (Sprite, Color) resultSprite;

    /// <summary>What the player carries, then the items on the ground within reach, for matching.</summary>
    private static List<Item> Reachable()
    {
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        if (body == null)
            return new List<Item>();
        var items = body.GetAllItemsThorough();
        foreach (var hit in Physics2D.OverlapCircleAll(body.transform.position, 10f, LayerMask.GetMask("Item")))
        {
            var item = hit.GetComponent<Item>();
            if (item != null && !items.Contains(item) && body.DoPickupCheck(item, true))
                items.Add(item);
        }
        return items;
    }

    /// <summary>One matched item per ingredient, or null when one is missing.</summary>
    public List<Item> GetItemsForRecipe()
    {
        var items = GetItemsForRecipeThorough();
        return items.Contains(null) ? null : items;
    }

    /// <summary>One slot per ingredient; a missing ingredient leaves its slot null.</summary>
    public List<Item> GetItemsForRecipeThorough()
    {
        var pool = Reachable();
        var matched = new List<Item>();
        var exclusions = new List<Item>();
        foreach (var ingredient in items)
        {
            var match = ingredient.GetMatchingItem(pool, exclusions);
            matched.Add(match);
            if (match != null && ingredient.destroyItem && !ingredient.isLiquid)
                exclusions.Add(match);
        }
        return matched;
    }

    /// <summary>Uses the matched ingredients and puts each result in a free hand or at the player's feet.</summary>
    public bool TryMake()
    {
        var body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
        var used = GetItemsForRecipe();
        if (body == null || used == null)
            return false;
        for (int i = 0; i < items.Count; i++)
            items[i].UseItem(used[i]);
        if (result.isLiquid)
            return true;
        for (int n = 0; n < Mathf.Max(1, result.amount); n++)
        {
            var made = CraftingAreaObjects.SpawnItem(result.id, body.transform.position);
            made.condition = result.resultCondition;
            body.AutoPickUpItem(made);
        }
        return true;
    }
}

public partial class RecipeResult
{
    public int amount = 1;
    public float resultCondition = 1f;
}

public partial class RecipeItem
{
    public bool destroyItem = true;
    public float minimumCondition;
    public bool noMaxCondition;
    public string ignoredId;

    public bool DoesUseItemType(Item item)
    {
        if (item == null)
            return false;
        if (isLiquid)
        {
            var water = item.GetComponent<WaterContainerItem>();
            return water != null && water.stack.Any(s => specific ? s.liquidId == specificId
                : Liquids.Registry.TryGetValue(s.liquidId, out var type) && Item.GetQualityThatMeetsCriteria(quality, type.GetScaledQualities(s.amount)) != null);
        }
        if (specific)
            return item.id == specificId || item.id.StartsWith(specificId + "$");
        return item.Stats != null && Item.GetQualityThatMeetsCriteria(quality, item.Stats.qualities) != null;
    }

    /// <summary>The first item that serves this ingredient, skipping favourites and exclusions.</summary>
    public Item GetMatchingItem(List<Item> items, List<Item> exclusions)
    {
        foreach (var item in items)
        {
            if (item == null || item.favourited || exclusions.Contains(item) || (!isLiquid && item.id == ignoredId))
                continue;
            if (!DoesUseItemType(item))
                continue;
            if (isLiquid)
            {
                if (!specific || item.GetComponent<WaterContainerItem>().AmountOf(specificId) >= minimumCondition)
                    return item;
                continue;
            }
            var container = item.GetComponent<Container>();
            if (container != null && container.itemCount > 0)
                continue;
            if (item.condition < minimumCondition || (noMaxCondition && item.condition >= 0.991f)
                || (item.Stats.destroyAtZeroCondition && item.condition <= 0f))
                continue;
            return item;
        }
        return null;
    }

    /// <summary>Wears, drains or destroys the item (destruction happens at the end of the frame).</summary>
    public void UseItem(Item item)
    {
        if (isLiquid)
        {
            var water = item.GetComponent<WaterContainerItem>();
            foreach (var s in water.stack)
            {
                if (specific)
                {
                    if (s.liquidId != specificId) continue;
                    s.amount -= minimumCondition;
                }
                else
                {
                    if (!Liquids.Registry.TryGetValue(s.liquidId, out var type)) continue;
                    var q = Item.GetQualityThatMeetsCriteria(quality, type.GetScaledQualities(s.amount));
                    if (q == null) continue;
                    s.amount -= s.amount * (quality.amount / q.amount);
                }
                break;
            }
            water.stack.RemoveAll(s => s.amount < 0.5f);
            return;
        }
        if (specific)
            item.condition -= minimumCondition;
        else
        {
            var q = Item.GetQualityThatMeetsCriteria(quality, item.Stats.qualities);
            if (q != null && q.amount > 0f)
                item.condition -= quality.amount / q.amount;
        }
        if (destroyItem)
            Object.Destroy(item.gameObject);
    }
}

public partial class CraftingQuality
{
    public float amount;

    public CraftingQuality(string id, float amount)
    {
        this.id = id;
        this.amount = amount;
    }
}
