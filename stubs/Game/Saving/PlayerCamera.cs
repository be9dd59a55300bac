// Stand-in for the game's PlayerCamera (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerCamera : MonoBehaviour
{
    public bool didDeathScreen;
    private Vector2? chipIndicatorPos;

    private void Start()
    {
    }

    // Runs every frame while the body is dead; the first frame shows the death screen.
    public void HandleDeathScreen()
    {
        didDeathScreen = true;
    }

    public void ToMainMenu()
    {
        SceneManager.LoadScene("MainMenu");
    }

    // The game shows the text as an on-screen alert; here it goes to the Unity log.
    public void DoAlert(string text, bool sound = true)
    {
        Debug.Log("[Alert] " + text);
    }

    public void SetChipIndicatorPos(Vector2? position)
    {
        chipIndicatorPos = position;
    }
}
