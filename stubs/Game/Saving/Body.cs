// Stand-in for the game's Body (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public bool standing = true;
    public bool hasCargo;
    public GameObject cargo;
}
