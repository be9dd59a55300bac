// Stand-in for the game's Wearable (Assembly-CSharp): the extra sprite objects a worn item shows.
using System.Collections.Generic;
using UnityEngine;

public partial class Wearable : MonoBehaviour
{
    public List<GameObject> secondaryObjects = new List<GameObject>();
}
