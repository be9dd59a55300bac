// Stand-in for the game's PreRunScript, the run-setup screen of the main menu (Assembly-CSharp): only the members the saving code uses.
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public partial class PreRunScript : MonoBehaviour
{
    public Button loadButton;
    public Image loadButtonImage;

    // Resumes the run kept in save.sv.
    public void LoadRun()
    {
        SaveSystem.loadedRun = true;
        SceneManager.LoadScene("SampleScene");
    }
}
