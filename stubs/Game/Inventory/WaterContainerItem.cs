// Stand-in for the game's WaterContainerItem (Assembly-CSharp): the liquids held, as a stack per liquid, and the
// totals, filling and draining the plug-in uses.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class WaterContainerItem : MonoBehaviour
{
    public List<LiquidStack> stack = new List<LiquidStack>();

    public float CurrentTotal => stack.Sum(s => s.amount);

    public float SpaceLeft
    {
        get
        {
            Item item = GetComponent<Item>();
            float capacity = item != null && item.Stats is LiquidItemInfo info ? info.capacity : 0f;
            return Mathf.Max(0f, capacity - CurrentTotal);
        }
    }

    public float AmountOf(string liquidId)
    {
        return stack.Where(s => s.liquidId == liquidId).Sum(s => s.amount);
    }

    public void AddLiquid(string liquidId, float amount)
    {
        var existing = stack.FirstOrDefault(s => s.liquidId == liquidId);
        if (existing != null) existing.amount += amount;
        else stack.Add(new LiquidStack { liquidId = liquidId, amount = amount });
    }

    public void DrainAll()
    {
        stack.Clear();
    }

    /// <summary>How much of each liquid draining amount takes, in proportion to what is held.</summary>
    public List<KeyValuePair<string, float>> CalculateDrain(float amount)
    {
        var drain = new List<KeyValuePair<string, float>>();
        float total = CurrentTotal;
        if (total <= 0f || amount <= 0f) return drain;
        float part = Mathf.Min(1f, amount / total);
        foreach (var liquid in stack)
            drain.Add(new KeyValuePair<string, float>(liquid.liquidId, liquid.amount * part));
        return drain;
    }

    public void Drain(List<KeyValuePair<string, float>> drain)
    {
        foreach (var liquid in drain)
        {
            var held = stack.FirstOrDefault(s => s.liquidId == liquid.Key);
            if (held == null) continue;
            held.amount -= liquid.Value;
            if (held.amount <= 0.0001f) stack.Remove(held);
        }
    }
}
