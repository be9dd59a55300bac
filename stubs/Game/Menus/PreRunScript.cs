// Stand-in for the game's PreRunScript (Assembly-CSharp): the title screen's main-menu members the plug-in uses.
using System.Collections;
using UnityEngine;

public partial class PreRunScript : MonoBehaviour
{
    public static PreRunScript instance;

    public Canvas mainCanvas;
    public GameObject runSettingsScreen;
    public GameObject contentWarning;
    public GameObject tutorialWarning;
    public GameObject creditsScreen;

    private void Awake()
    {
        instance = this;
    }

    public IEnumerator QuitCoroutine()
    {
        yield return null;
        Application.Quit();
    }
}
