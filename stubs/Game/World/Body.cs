// Stand-in for the game's Body (Assembly-CSharp): the vital, vomit, liquid and hearing members the world/audio patches use.
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public bool conscious = true;
    public float consciousness = 100f;
    public float temporarySlowdown;
    public float happiness = 100f;
    public float hunger = 100f;
    public float thirst = 100f;
    public float sicknessAmount;
    public float bloodVolume = 100f;
    public float internalBleeding;
    public bool sleeping;
    public bool allowUseItem = true;
    public float hearingLoss;
    public Talker talker;
    public BoxCollider2D col;
    public bool hasScubaGear;
    public float liquidSlipTime;
    public float liquidRagdollBar = 1f;
    public float shock;
    public bool ragdolled;

    /// <summary>Drops whatever is held in the given slot.</summary>
    public void DropItem(int slot)
    {
        Item item = GetItem(slot);
        if (item == null) return;
        slots[slot].item = null;
        item.transform.SetParent(null);
    }

    public void WakeUp()
    {
        sleeping = false;
    }

    public void Ragdoll()
    {
        ragdolled = true;
        conscious = false;
    }
}
