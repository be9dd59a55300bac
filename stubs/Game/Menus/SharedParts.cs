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
