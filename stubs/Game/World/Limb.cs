// Stand-in for the game's Limb and its wound attachments (Assembly-CSharp): the shrapnel/dislocation flags and the removable tourniquet and splint.
using UnityEngine;

public partial class Limb : MonoBehaviour
{
    public bool hasShrapnel;
    public bool dislocated;
}

public partial class TourniquetScript : MonoBehaviour
{
    public void TakeOff()
    {
        Destroy(this);
    }
}

public partial class SplintLimb : MonoBehaviour
{
    public void TakeOff()
    {
        Destroy(this);
    }
}

public partial class SleepingPills : MonoBehaviour
{
}
