// Stand-in for the game's player Body (Assembly-CSharp): only the members the console, run and quickstart patches use.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public class BodySlot : InventorySlot
    {
        public Item item;
    }

    public int charType;
    public bool alive = true;
    public bool forceWalk;
    public bool eyeGone;
    public bool bothEyesGone;
    public float heightMultiplier = 1f;
    public float bloodScale = 1f;
    public Limb[] limbs = new Limb[0];
    public BodySlot[] slots = { new BodySlot(), new BodySlot() };
    public Skills skills = new Skills();
    public MindwipeScript mindWipe;
    public Rigidbody2D rb;
    public Animator bodyAnimator;
    public Animator armsAnimator;
    public List<Item> wearables = new List<Item>();

    public Limb LimbByName(string name)
    {
        return limbs.FirstOrDefault(l => l != null && l.name == name);
    }

    public bool HoldingItem(Item item)
    {
        return slots.Any(s => s.item == item);
    }

    public bool HoldingItem(int slot)
    {
        return slots[slot].item != null;
    }

    public void PickUpItem(Item item, int slot, bool playSound = false)
    {
        slots[slot].item = item;
        item.transform.SetParent(transform);
    }

    public bool DoPickupCheck(Item item, bool noAlerts = false)
    {
        return item != null;
    }

    /// <summary>Wears a wearable whose slot is free, else takes it into a free hand.</summary>
    public void AutoPickUpItem(Item item)
    {
        if (item.Stats.wearable && GetWearableBySlotID(item.Stats.wearSlotId) == null)
        {
            wearables.Add(item);
            item.transform.SetParent(transform);
            return;
        }
        for (int i = 0; i < slots.Length; i++)
        {
            if (!HoldingItem(i) && slots[i].canPickUp)
            {
                PickUpItem(item, i, true);
                return;
            }
        }
    }

    public Item GetWearableBySlotID(string slotId)
    {
        return wearables.FirstOrDefault(w => w != null && w.Stats.wearSlotId == slotId);
    }

    public bool HasWearable(Item item)
    {
        return wearables.Contains(item);
    }

    public WearableList GetAllWearables()
    {
        return new WearableList(wearables);
    }

    /// <summary>Held items and worn wearables, the ones whose containers can be packed into.</summary>
    public List<Item> GetSurfaceInventoryItems()
    {
        return slots.Where(s => s.item != null).Select(s => s.item).Concat(wearables).ToList();
    }

    public void UseItem(Item item)
    {
        var behaviour = item.GetComponent<CustomItemBehaviour>();
        if (behaviour != null)
            behaviour.state = (behaviour.state + 1) % 4;
    }

    public void PlaceBody()
    {
    }
}

// The worn items as the plug-in reads them: a list (Count) that also reads as an array.
public class WearableList : List<Item>
{
    public WearableList(IEnumerable<Item> items) : base(items) { }
    public static implicit operator Item[](WearableList list) => list.ToArray();
}
