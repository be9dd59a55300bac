// Stand-in for the game's trap, door, turret and drill-pod scripts (Assembly-CSharp): the state fields the in-depth save reads by name.
using UnityEngine;

public partial class MineScript : MonoBehaviour
{
    private bool pressed;
    private bool exploded;
}

public partial class BearTrap : MonoBehaviour
{
    public bool activated;
}

public partial class SpikeStabberScript : MonoBehaviour
{
    public bool activated;
}

public partial class StalactiteDropper : MonoBehaviour
{
    private bool dropped;
}

public partial class CosmeticDoor : MonoBehaviour
{
    public bool open;
    private float progress;
}

public partial class TurretScript : MonoBehaviour
{
    private float heat;
    public bool open;
}

public partial class DrillPod : MonoBehaviour
{
    public bool working;
}

public partial class ElderThornbackBehaviour : MonoBehaviour
{
    public int stage;
}
