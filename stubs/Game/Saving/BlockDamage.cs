// Stand-in for the game's BlockDamage, the damage kept on a mined block (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class BlockDamage
{
    public Vector2Int pos;
    public float damage;

    // The crack sprite is not drawn here.
    public void UpdateSprite()
    {
    }

    public void DestroySprite()
    {
    }
}
