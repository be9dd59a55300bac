// Stand-in for the game's Item, ItemInfo and Container (Assembly-CSharp): the inventory members the plug-in uses.
using System.Collections.Generic;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public bool favourited;
    public float totalWeight;
    public Rigidbody2D rb;
    private Vector2Int blockPos;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
        // A copy of a database item's prefab takes its stats from the database by id.
        if (Stats == null) Stats = id != null && GlobalItems.TryGetValue(id, out ItemInfo info) ? info : new ItemInfo();
    }

    /// <summary>Items keep track of the world block they are in; without a world this throws.</summary>
    private void Update()
    {
        blockPos = WorldGeneration.world.WorldToBlockPos(transform.position);
    }

    public bool TryGetParentContainer(out Container container)
    {
        container = ParentContainer();
        return container != null;
    }
}

public partial class ItemInfo
{
    public bool onlyHoldInHands;
    public List<CraftingQuality> qualities = new List<CraftingQuality>();

    public string[] GetTags()
        => tags == null ? new string[0] : tags.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
}

public partial class LiquidItemInfo : ItemInfo
{
    public float capacity;
}

public partial class Container : MonoBehaviour
{
    public float encumberanceMult = 1f;
    public float maxWeightPerItem = 10f;
    public float maxWeight = 20f;
    public string[] tagRestriction = new string[0];

    public int itemCount
    {
        get
        {
            int count = 0;
            foreach (Transform child in transform)
                if (child.GetComponent<Item>() != null) count++;
            return count;
        }
    }

    public float GetHoldingWeight()
    {
        float weight = 0f;
        foreach (Transform child in transform)
        {
            Item item = child.GetComponent<Item>();
            if (item != null) weight += item.totalWeight;
        }
        return weight;
    }

    public void UnloadItem(Item item, Transform newParent = null)
    {
        if (item.transform.parent != transform) return;
        item.transform.SetParent(newParent);
        if (newParent == null && item.rb != null) item.rb.simulated = true;
    }
}
