/*
 * Fades a screen-space button in and out by how near the cursor is to it, and runs the QoL
 * settings toggle when it is clicked. Each frame, Update first asks QoLSettingsMenu to close its
 * geofruit menu if run settings are showing. It then measures the distance from the cursor to the
 * button's RectTransform, and uses that distance to set the overlay alpha, the label alpha and
 * whether a left click counts. While any covering screen is open, the distance is forced to a far
 * sentinel, so the button fades out and ignores clicks.
 */
using System;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace QoL_Unknown
{
    public class QoLMenuButton : MonoBehaviour
    {
        public Image overlay;

        public TextMeshProUGUI label;

        private RectTransform rect;

        private Vector3 lastMousePosition;

        /// <summary>
        /// Far-away sentinel, used until the mouse first moves; the same value marks "no rect" and
        /// "covered by another screen".
        /// </summary>
        private float lastDistanceToCursor = 99999f;

        private void Start()
        {
            rect = GetComponent<RectTransform>();
        }

        /// <summary>
        /// Also true when no PreRunScript instance exists, so the button then stays faded and
        /// cannot be clicked.
        /// </summary>
        private bool overlayActive
        {
            get
            {
                if (!(PreRunScript.instance != null)) return true;
                return PreRunScript.instance.runSettingsScreen.activeSelf || PreRunScript.instance.contentWarning.activeSelf || PreRunScript.instance.tutorialWarning.activeSelf || ScrollableText.textExists || SettingsMenu.instance || PreRunScript.instance.creditsScreen.activeSelf;
            }
        }

        private void Update()
        {
            QoLSettingsMenu.CloseGeofruitMenuIfRunSettingsActive();

            Vector3 mousePosition = Input.mousePosition;
            // The cached distance is reused while the pointer stays still, so the rect-space
            // conversion runs only on movement.
            if (mousePosition != lastMousePosition)
            {
                lastMousePosition = mousePosition;
                lastDistanceToCursor = GetDistanceToCursor(mousePosition);
            }
            float distanceToCursor = lastDistanceToCursor;

            if (overlayActive)
            {
                distanceToCursor = 99999f;
            }

            // Overlay alpha falls 0.005 per unit of distance: 0 gives 1, 100 gives 0.5, and 195 or
            // more gives the 0.025 floor.
            float alpha = Mathf.Max(1f - distanceToCursor * 0.005f, 0.025f);
            if (overlay != null)
            {
                // Unscaled time keeps the fade running while the game is paused; each frame closes
                // about 3×dt of the remaining gap.
                overlay.color = Color.Lerp(overlay.color, new Color(1f, 1f, 1f, alpha), Time.unscaledDeltaTime * 3f);
            }
            // The label shows only while the cursor is inside the rect.
            alpha = ((distanceToCursor <= 0f) ? 1f : 0f);
            if (label != null)
            {
                label.color = Color.Lerp(label.color, new Color(1f, 1f, 1f, alpha), Time.unscaledDeltaTime * 3f);
            }
            // A click needs the cursor inside the rect, which the covering-screen sentinel rules
            // out, and the multiplayer menu closed.
            if (Input.GetMouseButtonDown(0) && distanceToCursor <= 0f && !MultiplayerCompat.IsMultiplayerMenuOpen)
            {
                QoLSettingsMenu.QoLToggleAction?.Invoke();
            }
        }

        public float GetDistanceToCursor()
        {
            return GetDistanceToCursor(Input.mousePosition);
        }

        /// <summary>
        /// Distance in the rect's local units to the nearest point of the rect, 0 inside; the null
        /// camera fits a screen-space overlay canvas.
        /// </summary>
        private float GetDistanceToCursor(Vector3 mousePosition)
        {
            if (rect == null)
            {
                return 99999f;
            }

            Vector2 localPoint;
            RectTransformUtility.ScreenPointToLocalPointInRectangle(rect, mousePosition, null, out localPoint);
            Rect r = rect.rect;
            if (r.Contains(localPoint))
            {
                return 0f;
            }

            // Clamping gives the nearest point on the rect: for x in -50..50, y in -20..20 and
            // point (80,0), the nearest point is (50,0), giving 30.
            float x = Mathf.Clamp(localPoint.x, r.xMin, r.xMax);
            float y = Mathf.Clamp(localPoint.y, r.yMin, r.yMax);
            return Vector2.Distance(localPoint, new Vector2(x, y));
        }
    }
}
