// Stand-in for the game's Body inventory slots and InventorySlot (Assembly-CSharp): only the members the saving code uses.
using System;
using UnityEngine;

public partial class Body
{
    public InventorySlot[] slots = { new InventorySlot(), new InventorySlot(), new InventorySlot(), new InventorySlot() };

    public Item GetItem(int slot)
    {
        return slot >= 0 && slot < slots.Length ? slots[slot].item : null;
    }

    // The item is carried as a child of the body, out of the physics.
    public void PickUpItem(Item item, int slot, bool silent = false)
    {
        if (item == null || slot < 0 || slot >= slots.Length) return;
        if (slots[slot].item != null) DropItem(slots[slot].item);
        slots[slot].item = item;
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    public void DropItem(Item item)
    {
        int slot = Array.FindIndex(slots, s => s.item == item);
        if (slot >= 0) DropItem(slot);
    }

    public void DropItem(int slot)
    {
        Item item = GetItem(slot);
        if (item == null) return;
        slots[slot].item = null;
        item.transform.SetParent(null, true);
        if (item.rb != null) item.rb.simulated = true;
    }
}

public partial class InventorySlot
{
    public Item item;
}
