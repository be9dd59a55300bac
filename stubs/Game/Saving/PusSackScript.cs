// Stand-in for the game's PusSackScript (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class PusSackScript : MonoBehaviour
{
    public Sprite breakSprite;
    private bool broke;
}
