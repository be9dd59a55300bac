// Stand-in for the game's Utils.Create(path, parent) (Assembly-CSharp): an instance of the prefab at a resource path.
using UnityEngine;

public static partial class Utils
{
    /// <summary>An instance of the prefab at that resource path under parent, or null when there is none.</summary>
    public static GameObject Create(string path, Transform parent)
    {
        var prefab = Resources.Load<GameObject>(path);
        return prefab != null ? Object.Instantiate(prefab, parent) : null;
    }
}
