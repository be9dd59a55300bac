// Stand-in for the game's PlayerCamera (Assembly-CSharp): only the members the console, run and UI patches use.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public partial class PlayerCamera : MonoBehaviour
{
    public enum SpeedType { NORMAL, SPRINT, SUPERSPRINT, passOut }
    public enum UISoundType
    {
        INV_NO, error, Error, pickup1, Drop, RadialMenuClick, Deny, Success1, OptionClick, UISubmit,
        Button, LargeButton, Mechanical_Reject, UI_ACCEPT_INCARTRIDGE, Warning
    }

    public static PlayerCamera main;
    public static float uiScale = 1f;

    public Body body;
    public GameObject tradeMenu;
    public Item dragItem;
    public Image dragImage;
    public Canvas mainCanvas;
    public Image selectedItemOverlay;
    public GameObject craftButton;
    public GameObject craftingPanel;
    public Container currentContainer;

    private void Awake()
    {
        main = this;
    }

    public void SetTimeScale(SpeedType speed, bool force, bool playSound)
    {
        Time.timeScale = speed == SpeedType.SUPERSPRINT ? 4f : speed == SpeedType.SPRINT ? 2f : 1f;
    }

    public void ToggleTradeMenu()
    {
        tradeMenu.SetActive(!tradeMenu.activeSelf);
    }

    private void OpenCraftScreen()
    {
        craftingPanel.SetActive(true);
    }

    private void SeeRecipesWithItem(Item item)
    {
    }

    public bool TryPerformSpecialUIAction(RaycastResult hit)
    {
        return false;
    }

    public void HandleReleaseDragging(List<RaycastResult> uiCasts)
    {
        dragItem = null;
    }

    private void HandleWhileDragging()
    {
    }

    public void PlayUISound(UISoundType sound, float volume = 1f)
    {
    }

    private void Update()
    {
        HandleCameraPosition();
        HandleScreenShaders();
        if (body != null && !body.alive)
            HandleDeathScreen();
        if (dragItem != null)
            HandleWhileDragging();
        UsableObject usable = null;
        HandleWorldHover(ref usable);
    }

    // The HUD's scale is its canvas's.
    private void LateUpdate()
    {
        if (mainCanvas != null)
            uiScale = mainCanvas.scaleFactor;
    }
}
