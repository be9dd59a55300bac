// Stand-in for the game's PlayerCamera (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PlayerCamera : MonoBehaviour
{
    public static PlayerCamera main;

    public Body body;
    public bool didDeathScreen;
    private Vector2? chipIndicatorPos;

    void Awake()
    {
        main = this;
    }

    void Start()
    {
    }

    void Update()
    {
        if (body != null && !body.alive)
            HandleDeathScreen();
    }

    void OnDestroy()
    {
        if (main == this) main = null;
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
    public void DoAlert(string text, bool important = false)
    {
        Debug.Log("[Alert] " + text);
    }

    public void SetChipIndicatorPos(Vector2? position)
    {
        chipIndicatorPos = position;
    }
}
