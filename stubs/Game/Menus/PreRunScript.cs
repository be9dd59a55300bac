// Stand-in for the game's PreRunScript (Assembly-CSharp): the title screen's main-menu members the plug-in uses.
using System.Collections;
using UnityEngine;

public partial class PreRunScript : MonoBehaviour
{
    public GameObject runSettingsScreen;
    public GameObject contentWarning;
    public GameObject creditsScreen;

    public IEnumerator QuitCoroutine()
    {
        yield return null;
        Application.Quit();
    }
}
