// Stand-in for the game's LifepodController and its shower (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class LifepodController : MonoBehaviour
{
    // Three heat states, stepped in turn.
    public int heatState;
    public LifepodShower shower;
    public SpriteRenderer disinfectSprite;
    public Color offColor;

    public void ToggleHeatState()
    {
        heatState = (heatState + 1) % 3;
    }
}

public partial class LifepodShower : MonoBehaviour
{
    public bool activated;
}
