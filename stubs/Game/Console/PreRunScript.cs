// Stand-in for the game's PreRunScript run screen (Assembly-CSharp): the intro lore and the chosen character; only what the plug-in uses.
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;

public partial class PreRunScript : MonoBehaviour
{
    public static int characterSelected;
    // Set by the console's fucklore: the next run start skips the lore once.
    public static bool skipLore;
    public const float LoreSeconds = 1f;

    public GameObject loreScreen;

    private void Start()
    {
    }

    /// <summary>The run screen's Start button: a fresh run shows the intro lore, then loads the game scene.</summary>
    public void StartRun()
    {
        StartCoroutine(LoreThenRun());
    }

    private IEnumerator LoreThenRun()
    {
        yield return ShowLore();
        SceneManager.LoadScene(GameHost.GameScene);
    }

    /// <summary>The fullscreen intro lore shown when a new run starts.</summary>
    public IEnumerator ShowLore()
    {
        if (skipLore)
        {
            skipLore = false;
            yield break;
        }
        if (loreScreen != null)
            loreScreen.SetActive(true);
        yield return new WaitForSeconds(LoreSeconds);
        if (loreScreen != null)
            loreScreen.SetActive(false);
    }
}
