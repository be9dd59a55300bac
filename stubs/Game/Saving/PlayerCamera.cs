// Stand-in for the game's PlayerCamera (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerCamera : MonoBehaviour
{
    private void Start()
    {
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
}
