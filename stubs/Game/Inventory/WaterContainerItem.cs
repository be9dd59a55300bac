// Stand-in for the game's WaterContainerItem and LiquidStack (Assembly-CSharp): an item holding liquids.
using System.Collections.Generic;
using UnityEngine;

public partial class WaterContainerItem : MonoBehaviour
{
    public List<LiquidStack> stack = new List<LiquidStack>();

    public float CurrentTotal
    {
        get
        {
            float total = 0f;
            foreach (LiquidStack liquid in stack) total += liquid.amount;
            return total;
        }
    }

    public float SpaceLeft
    {
        get
        {
            Item item = GetComponent<Item>();
            float capacity = item != null && item.Stats is LiquidItemInfo info ? info.capacity : 0f;
            return Mathf.Max(0f, capacity - CurrentTotal);
        }
    }

    /// <summary>The share of each liquid that draining amount takes, in proportion to what is held.</summary>
    public List<LiquidStack> CalculateDrain(float amount)
    {
        var drain = new List<LiquidStack>();
        float total = CurrentTotal;
        if (total <= 0f || amount <= 0f) return drain;
        float part = Mathf.Min(1f, amount / total);
        foreach (LiquidStack liquid in stack)
            drain.Add(new LiquidStack { liquidId = liquid.liquidId, amount = liquid.amount * part });
        return drain;
    }

    public void Drain(List<LiquidStack> drain)
    {
        foreach (LiquidStack liquid in drain)
        {
            LiquidStack held = stack.Find(s => s.liquidId == liquid.liquidId);
            if (held != null) held.amount -= liquid.amount;
        }
        stack.RemoveAll(s => s.amount <= 0.0001f);
    }
}

public partial class LiquidStack
{
    public string liquidId;
    public float amount;
}
