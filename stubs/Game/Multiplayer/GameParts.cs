// Stand-in for the game's classes (Assembly-CSharp) that the multiplayer compatibility code reaches: only the members it uses.
using UnityEngine;

public partial class Item : MonoBehaviour
{
    public void SetCondition(float value)
    {
        condition = Mathf.Clamp01(value);
    }
}

public partial class AmmoScript : MonoBehaviour
{
    public enum AmmoItemType { Magazine, Round }

    public AmmoItemType itemType;
    public int rounds;
    public int maxRounds = 30;
}
