// Stand-in for the game's PlayerCamera (Assembly-CSharp): the screen-effect, death-screen, time-scale and wound members the world/audio/visual patches use.
using UnityEngine;
using UnityEngine.UI;

public partial class PlayerCamera : MonoBehaviour
{
    public Material mainScreenPass;
    public Material blurPass;
    public Material damagePass;
    public Image brainFlash;
    public float bonusAbber;
    public RectTransform deathStats;
    public Limb selectedLimb;

    /// <summary>Writes the status shader values from the body's state (pain, blood).</summary>
    private void HandleScreenShaders()
    {
        if (body == null) return;
        if (mainScreenPass != null)
        {
            mainScreenPass.SetFloat(Shader.PropertyToID("_Pain"), Mathf.Clamp01(body.shock / 100f));
            mainScreenPass.SetFloat(Shader.PropertyToID("_BloodAmount"), Mathf.Clamp01(body.bloodVolume / 100f));
        }
    }

    /// <summary>Follows the body.</summary>
    private void HandleCameraPosition()
    {
        if (body == null) return;
        Vector3 p = body.transform.position;
        transform.position = new Vector3(p.x, p.y, transform.position.z);
    }

    /// <summary>Takes off a tourniquet or splint on the selected limb.</summary>
    public void WoundSpecialAction()
    {
        if (body == null || selectedLimb == null || !body.allowUseItem) return;
        if (selectedLimb.TryGetComponent(out TourniquetScript tourniquet)) tourniquet.TakeOff();
        if (selectedLimb.TryGetComponent(out SplintLimb splint)) splint.TakeOff();
    }

    public void UseFailUnhappiness()
    {
        if (body != null) body.happiness -= 1f;
    }
}
