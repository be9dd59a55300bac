// Stand-in for the game's Item, ItemInfo, Container, Body and liquid classes (Assembly-CSharp): the members the crafting and trader code uses.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Item : MonoBehaviour
{
    /// <summary>The first quality with the target's id and at least its amount.</summary>
    public static CraftingQuality GetQualityThatMeetsCriteria(CraftingQuality target, List<CraftingQuality> qualities)
    {
        if (target == null || qualities == null)
            return null;
        return qualities.FirstOrDefault(q => q.id == target.id && q.amount >= target.amount);
    }
}

public partial class ItemInfo
{
    [Flags]
    public enum DecayType { None = 0, HasItems = 1, Moves = 2, Wears = 4 }

    public string fullName;
    public string description;
    public bool destroyAtZeroCondition;
    public bool combineable;
    public float weight;
    public float rotSpeed;
    public float decayMinutes;
    public DecayType decayInfo;
    public float wearableArmor;
    public float wearableIsolation;
    public bool usable;
    public bool usableWithLMB;
    public bool usableOnLimb;
    public int value;

    public int DefaultValue()
    {
        return value;
    }
}

public partial class LiquidItemInfo : ItemInfo
{
    public List<LiquidStack> defaultContents = new List<LiquidStack>();
}

public partial class LiquidStack
{
    public string liquidId;
    public float amount;
}

public partial class LiquidType
{
    public string localeName;
    public bool localeFromItem;
    public Color color = Color.white;
    public bool healthUsable;
    // Qualities per 100 units of the liquid.
    public List<CraftingQuality> qualities = new List<CraftingQuality>();

    public List<CraftingQuality> GetScaledQualities(float amount)
    {
        return qualities.Select(q => new CraftingQuality(q.id, q.amount * amount / 100f)).ToList();
    }
}

public static partial class Liquids
{
    public static Dictionary<string, LiquidType> Registry = new Dictionary<string, LiquidType>();
}

public partial class Body : MonoBehaviour
{
    public bool CanCombine(Item target, Item source)
    {
        return target != null && source != null && target != source && target.id == source.id
            && target.Stats.combineable && target.condition < 1f && source.condition > 0f;
    }

    /// <summary>Moves condition from source into target; an emptied source is destroyed.</summary>
    public void CombineItems(Item target, Item source)
    {
        float moved = Mathf.Min(1f - target.condition, source.condition);
        target.condition += moved;
        source.condition -= moved;
        if (source.condition <= 0f)
            Destroy(source.gameObject);
    }
}
