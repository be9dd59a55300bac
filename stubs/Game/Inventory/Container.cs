// Stand-in for the game's Container (Assembly-CSharp): an item that holds items as its children.
using System.Linq;
using UnityEngine;

public partial class Container : MonoBehaviour
{
    public float encumberanceMult = 1f;
    public float maxWeightPerItem = 10f;
    public float maxWeight = 20f;
    public string[] tagRestriction = new string[0];

    public int itemCount
    {
        get
        {
            int count = 0;
            foreach (Transform child in transform)
                if (child.GetComponent<Item>() != null) count++;
            return count;
        }
    }

    public float GetHoldingWeight()
    {
        float weight = 0f;
        foreach (Transform child in transform)
        {
            Item item = child.GetComponent<Item>();
            if (item != null) weight += item.totalWeight;
        }
        return weight;
    }

    public bool CanHoldItem(Item item)
    {
        if (item == null || item.gameObject == gameObject || transform.IsChildOf(item.transform)) return false;
        if (item.totalWeight > maxWeightPerItem || GetHoldingWeight() + item.totalWeight > maxWeight) return false;
        return tagRestriction == null || tagRestriction.Length == 0
            || (item.Stats != null && tagRestriction.Intersect(item.Stats.GetTags()).Any());
    }

    public void LoadItem(Item item)
    {
        item.transform.SetParent(transform);
        item.transform.localPosition = Vector3.zero;
        if (item.rb != null) item.rb.simulated = false;
    }

    public void UnloadItem(Item item, Transform newParent = null)
    {
        if (item.transform.parent != transform) return;
        item.transform.SetParent(newParent);
        if (newParent == null && item.rb != null) item.rb.simulated = true;
    }
}
