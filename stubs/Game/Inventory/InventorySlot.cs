// Stand-in for the game's InventorySlot (Assembly-CSharp): the slot flags the inventory code reads (Body.BodySlot is one).
public partial class InventorySlot
{
    public bool canPickUp = true;
    public bool isHand;
    public Limb limb;
}
