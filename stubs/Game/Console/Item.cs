// Stand-in for the game's Item, ItemInfo and Container (Assembly-CSharp): only the members the console, run and quickstart patches use.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public static Dictionary<string, ItemInfo> GlobalItems = new Dictionary<string, ItemInfo>();

    public string id;
    public int colorSwatch;
    public ItemInfo Stats;
    public Container container;

    public static Limb.ProstheticInfo PegLimbInfo()
    {
        return new Limb.ProstheticInfo
        {
            hasProsthetic = true, itemId = "peglimb", forceChange = 0f, armorChange = 0f,
            destroyItem = "stick", appearancePath = "Sprites/peglimboverlay", maxHoles = 10,
            r = 0.6f, g = 0.45f, b = 0.3f,
        };
    }

    public Container ParentContainer()
    {
        return transform.parent != null ? transform.parent.GetComponent<Container>() : null;
    }
}

public partial class ItemInfo
{
    public string category;
    public bool wearable;
    public string wearSlotId;
    public string desiredWearLimb;
    // Comma-separated.
    public string tags;

    public bool HasTag(string tag)
    {
        return tags != null && tags.Split(',').Contains(tag);
    }
}

public partial class Container : MonoBehaviour
{
    public int capacity = 8;

    public bool CanHoldItem(Item item)
    {
        // A container takes another container only while that one is empty.
        return item.gameObject != gameObject && (item.container == null || item.container.itemCount == 0)
            && transform.Cast<Transform>().Count(t => t.GetComponent<Item>() != null) < capacity;
    }

    public void LoadItem(Item item)
    {
        if (CanHoldItem(item))
            item.transform.SetParent(transform);
    }
}
