// Stand-in for the game's Body (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;

public partial class Body : MonoBehaviour
{
    public bool standing = true;
    public bool hasCargo;
    public GameObject cargo;

    // While the player's body is dead, the camera runs its death screen every frame.
    void Update()
    {
        if (!alive && PlayerCamera.main != null && PlayerCamera.main.body == this)
            PlayerCamera.main.HandleDeathScreen();
    }
}
