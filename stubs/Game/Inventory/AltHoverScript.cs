// Stand-in for the game's AltHoverScript (Assembly-CSharp): the pool of item labels shown while the alt-view key is held.
using System.Collections.Generic;
using UnityEngine;

public partial class AltHoverScript : MonoBehaviour
{
    public static int allocSize = 16;
    public static bool toggleActivated;
    private List<ItemLabel> spawnedLabels = new List<ItemLabel>();
    private bool active;

    private void Start()
    {
        for (int i = 0; i < allocSize; i++)
            spawnedLabels.Add(ItemLabel.Create(transform));
    }

    /// <summary>Labels show only while the alt-view key is held; placing them is not modelled.</summary>
    private void Update()
    {
        active = Input.GetKey(KeyBinds.GetBind("altview"));
        if (!active)
            foreach (ItemLabel label in spawnedLabels)
                label.gameObject.SetActive(false);
    }
}
