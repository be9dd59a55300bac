// Stand-in for the game's RadiationLine (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class RadiationLine : MonoBehaviour
{
    public static RadiationLine line;

    public bool active;

    void Awake()
    {
        line = this;
    }

    void OnDestroy()
    {
        if (line == this) line = null;
    }

    public void Activate()
    {
        active = true;
    }

    public void Deactivate()
    {
        active = false;
    }
}
