// Stand-in for the game's Item and ItemInfo (Assembly-CSharp): the inventory members the plug-in uses.
using System.Collections.Generic;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public string id;
    public float condition = 1f;
    public bool favourited;
    public float totalWeight;
    public Rigidbody2D rb;
    public ItemInfo Stats = new ItemInfo();
    private Vector2Int blockPos;

    private void Awake()
    {
        rb = GetComponent<Rigidbody2D>();
    }

    /// <summary>Items keep track of the world block they are in; without a world this throws.</summary>
    private void Update()
    {
        blockPos = WorldGeneration.world.WorldToBlockPos(transform.position);
    }

    public Container ParentContainer()
        => transform.parent != null ? transform.parent.GetComponent<Container>() : null;

    public bool TryGetParentContainer(out Container container)
    {
        container = ParentContainer();
        return container != null;
    }
}

public partial class ItemInfo
{
    public bool wearable;
    public string wearSlotId;
    public bool onlyHoldInHands;
    public List<CraftingQuality> qualities = new List<CraftingQuality>();
    public string tags = string.Empty;

    public string[] GetTags() => tags.Split(new[] { ',' }, System.StringSplitOptions.RemoveEmptyEntries);
}

public partial class LiquidItemInfo : ItemInfo
{
    public float capacity;
}

public partial class CraftingQuality
{
    public string id;
    public float amount;
}
