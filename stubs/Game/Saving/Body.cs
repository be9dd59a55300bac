// Stand-in for the game's Body (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public bool alive = true;
    public bool standing = true;
    public bool hasCargo;
    public GameObject cargo;
    public Rigidbody2D rb;
}
