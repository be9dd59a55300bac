// Stand-in for the game's Body (Assembly-CSharp): the held-item, wearable and pickup members the plug-in uses.
using System.Collections.Generic;
using UnityEngine;

public partial class Body : MonoBehaviour
{
    /// <summary>A hand, mouth or other holding slot; the held item is the slot object's child.</summary>
    public class BodySlot : InventorySlot
    {
    }

    public bool alive = true;
    public BodySlot[] slots = new BodySlot[0];

    public Item GetItem(int slot)
    {
        if (slot < 0 || slot >= slots.Length || slots[slot] == null) return null;
        foreach (Transform child in slots[slot].transform)
        {
            Item item = child.GetComponent<Item>();
            if (item != null) return item;
        }
        return null;
    }

    public bool HoldingItem(int slot) => GetItem(slot) != null;

    public bool HoldingItem(Item item)
    {
        if (item == null) return false;
        for (int i = 0; i < slots.Length; i++)
            if (GetItem(i) == item) return true;
        return false;
    }

    public void PickUpItem(Item item, int slot, bool force = false)
    {
        if (item == null || slot < 0 || slot >= slots.Length || HoldingItem(slot)) return;
        if (!force && !slots[slot].canPickUp) return;
        item.transform.SetParent(slots[slot].transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    public void DropItem(Item item)
    {
        if (!HoldingItem(item)) return;
        Release(item);
    }

    public void SwapSlots(int a, int b)
    {
        Item first = GetItem(a);
        Item second = GetItem(b);
        if (first != null) first.transform.SetParent(slots[b].transform, false);
        if (second != null) second.transform.SetParent(slots[a].transform, false);
    }

    /// <summary>Worn items are the wearable items parented straight to one of the body's limbs.</summary>
    public List<Item> GetAllWearables()
    {
        var worn = new List<Item>();
        foreach (Limb limb in GetComponentsInChildren<Limb>())
            foreach (Transform child in limb.transform)
            {
                Item item = child.GetComponent<Item>();
                if (item != null && item.Stats != null && item.Stats.wearable) worn.Add(item);
            }
        return worn;
    }

    public Item GetWearableBySlotID(string slotId)
        => GetAllWearables().Find(item => item.Stats.wearSlotId == slotId);

    public bool HasWearable(Item item) => item != null && GetAllWearables().Contains(item);

    public void WearWearable(Item item)
    {
        if (item == null || item.Stats == null || !item.Stats.wearable || GetWearableBySlotID(item.Stats.wearSlotId) != null) return;
        Limb limb = GetComponentInChildren<Limb>();
        if (limb == null) return;
        item.transform.SetParent(limb.transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    public void DropWearable(Item item)
    {
        if (!HasWearable(item)) return;
        Release(item);
    }

    /// <summary>Held and worn items, each followed by everything inside it, at any depth.</summary>
    public List<Item> GetAllItemsThorough()
    {
        var items = new List<Item>();
        for (int i = 0; i < slots.Length; i++)
            AddWithContents(GetItem(i), items);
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
        var top = new List<Item>();
        for (int i = 0; i < slots.Length; i++)
            if (GetItem(i) != null) top.Add(GetItem(i));
        top.AddRange(GetAllWearables());
        foreach (Item item in top)
        {
            total += item.totalWeight;
            Container container = item.GetComponent<Container>();
            if (container != null) total += container.GetHoldingWeight() * container.encumberanceMult;
        }
        return total;
    }

    /// <summary>Pours amount from source into target.</summary>
    public void CombineLiquids(WaterContainerItem target, WaterContainerItem source, float amount)
    {
        List<LiquidStack> poured = source.CalculateDrain(Mathf.Min(amount, target.SpaceLeft));
        source.Drain(poured);
        foreach (LiquidStack liquid in poured)
        {
            LiquidStack existing = target.stack.Find(s => s.liquidId == liquid.liquidId);
            if (existing != null) existing.amount += liquid.amount;
            else target.stack.Add(new LiquidStack { liquidId = liquid.liquidId, amount = liquid.amount });
        }
    }

    /// <summary>Items within 10 units of the body can be picked up.</summary>
    public bool DoPickupCheck(Item item, bool noAlerts = false)
        => item != null && Vector2.Distance(item.transform.position, transform.position) < 10f;

    private void Release(Item item)
    {
        item.transform.SetParent(null);
        item.transform.position = transform.position;
        if (item.rb != null) item.rb.simulated = true;
    }
}
