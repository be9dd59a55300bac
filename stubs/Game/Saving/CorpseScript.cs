// Stand-in for the game's CorpseScript (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class CorpseScript : MonoBehaviour
{
    public Sprite[] startSprites = new Sprite[0];
    public bool didComment;
}
