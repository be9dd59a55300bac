// Stand-in for the game's classes (Assembly-CSharp) that the multiplayer compatibility code reaches: only the members it uses.
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class Body : MonoBehaviour
{
    public bool conscious = true;
}

public partial class Item : MonoBehaviour
{
    public float condition = 1f;

    public void SetCondition(float value)
    {
        condition = Mathf.Clamp01(value);
    }
}

public partial class PlayerCamera : MonoBehaviour
{
    public int selectedRecipe;
    /// <summary>Stand-in only: the alerts shown, oldest first.</summary>
    public System.Collections.Generic.List<string> alerts = new System.Collections.Generic.List<string>();

    public void DoAlert(string text, bool sound = true)
    {
        alerts.Add(text);
        Debug.Log("[Alert] " + text);
    }

    public void ToMainMenu()
    {
        SceneManager.LoadScene(GameHost.MainMenuScene);
    }
}

public partial class Recipe
{
    public int index;
}

public partial class SoundCannon : MonoBehaviour
{
    private bool charging;
}

public partial class AmmoScript : MonoBehaviour
{
    public enum AmmoItemType { Magazine, Round }

    public AmmoItemType itemType;
    public int rounds;
    public int maxRounds = 30;
}
