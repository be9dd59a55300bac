// Stand-in for game members (Assembly-CSharp) that the menu files reach and other areas define too: drop any
// member here that another area's stand-in already has.
using UnityEngine;

public partial class PlayerCamera : MonoBehaviour
{
    public GameObject containerMenu;

    private void Start()
    {
    }

    public void DoAlert(string text, bool sound = true)
    {
    }
}

public partial class UITooltip : MonoBehaviour
{
    public string tipName;
    public string tipDesc;
    public bool skipLocale;
}

public partial class PauseHandler : MonoBehaviour
{
    public static bool paused;
}

public partial class Sound
{
    public static void Play(AudioClip clip, Vector2 position, bool ui, bool randomPitch, Transform parent, float volume, float pitch, bool ignorePause, bool loop)
    {
    }
}
