// Stand-in for the game's Body (Assembly-CSharp): the held-item, wearable and liquid members the inventory code uses.
using System.Collections.Generic;
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public void DropItem(Item item)
    {
        if (item == null) return;
        foreach (BodySlot slot in slots)
            if (slot.item == item)
            {
                slot.item = null;
                Release(item);
            }
    }

    public void SwapSlots(int a, int b)
    {
        Item first = slots[a].item;
        slots[a].item = slots[b].item;
        slots[b].item = first;
    }

    /// <summary>Worn items hang straight from a limb, the head when the body has one.</summary>
    public void WearWearable(Item item)
    {
        if (item == null || !item.Stats.wearable || GetWearableBySlotID(item.Stats.wearSlotId) != null) return;
        Limb limb = GetComponentInChildren<Limb>();
        if (limb == null) return;
        wearables.Add(item);
        item.transform.SetParent(limb.transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    public void DropWearable(Item item)
    {
        if (wearables.Remove(item)) Release(item);
    }

    /// <summary>Held and worn items, each followed by everything inside it, at any depth.</summary>
    public List<Item> GetAllItemsThorough()
    {
        var items = new List<Item>();
        foreach (BodySlot slot in slots)
            AddWithContents(slot.item, items);
        foreach (Item worn in GetAllWearables())
            AddWithContents(worn, items);
        return items;
    }

    private static void AddWithContents(Item item, List<Item> items)
    {
        if (item == null) return;
        items.Add(item);
        if (item.GetComponent<Container>() == null) return;
        foreach (Transform child in item.transform)
            AddWithContents(child.GetComponent<Item>(), items);
    }

    /// <summary>Held and worn items at full weight, container contents at their container's multiplier.</summary>
    public float GetTotalEncumberance()
    {
        float total = 0f;
        foreach (Item item in GetSurfaceInventoryItems())
        {
            if (item == null) continue;
            total += item.totalWeight;
            Container container = item.GetComponent<Container>();
            if (container != null) total += container.GetHoldingWeight() * container.encumberanceMult;
        }
        return total;
    }

    /// <summary>Pours amount (at most what fits) from source into target, each liquid in its share.</summary>
    public void CombineLiquids(WaterContainerItem target, WaterContainerItem source, float amount)
    {
        var poured = source.CalculateDrain(Mathf.Min(amount, target.SpaceLeft));
        source.Drain(poured);
        foreach (var liquid in poured)
            target.AddLiquid(liquid.Key, liquid.Value);
    }

    private void Release(Item item)
    {
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        if (item.rb != null) item.rb.simulated = true;
    }
}
