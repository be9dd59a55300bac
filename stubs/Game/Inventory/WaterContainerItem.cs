// Stand-in for the game's WaterContainerItem (Assembly-CSharp): the liquid totals and draining the inventory code uses.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public partial class WaterContainerItem : MonoBehaviour
{
    public float CurrentTotal => liquids.Values.Sum();

    public float SpaceLeft
    {
        get
        {
            Item item = GetComponent<Item>();
            float capacity = item != null && item.Stats is LiquidItemInfo info ? info.capacity : 0f;
            return Mathf.Max(0f, capacity - CurrentTotal);
        }
    }

    /// <summary>How much of each liquid draining amount takes, in proportion to what is held.</summary>
    public List<KeyValuePair<string, float>> CalculateDrain(float amount)
    {
        var drain = new List<KeyValuePair<string, float>>();
        float total = CurrentTotal;
        if (total <= 0f || amount <= 0f) return drain;
        float part = Mathf.Min(1f, amount / total);
        foreach (var liquid in liquids)
            drain.Add(new KeyValuePair<string, float>(liquid.Key, liquid.Value * part));
        return drain;
    }

    public void Drain(List<KeyValuePair<string, float>> drain)
    {
        foreach (var liquid in drain)
        {
            if (!liquids.TryGetValue(liquid.Key, out float held)) continue;
            if (held - liquid.Value <= 0.0001f) liquids.Remove(liquid.Key);
            else liquids[liquid.Key] = held - liquid.Value;
        }
    }
}
