// Stand-in for the game's PauseHandler, the pause menu (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class PauseHandler : MonoBehaviour
{
    public static PauseHandler main;

    // 0 when closed, 1 when fully open.
    public float pauseProgress;
    public RectTransform center;

    void Awake()
    {
        main = this;
    }

    void OnDestroy()
    {
        if (main == this) main = null;
    }
}
