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

    // The pause key opens and closes the menu; the opening animation is not played.
    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape))
            TogglePause();
        pauseProgress = paused ? 1f : 0f;
    }

    // The pause ends with its scene.
    void OnDestroy()
    {
        if (main != this) return;
        main = null;
        paused = false;
    }
}
