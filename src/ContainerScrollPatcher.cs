using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Scroll state is static, so it follows one container window at a time.
    /// </summary>
    internal class ContainerScrollPatcher
    {
        private static ManualLogSource Logger;

        // The container grid scrolls in steps of 64px per wheel notch, smoothed
        // with Lerp(t * 20). Without the stacking widget, the scroll limit is
        // the row count beyond a 5-row viewport. Wheel input is taken through
        // UIScrollInputRouter.
        private static float currentScrollY = 0f;
        private static float targetScrollY = 0f;

        // Original anchored positions, captured on the first open and again
        // whenever the camera instance changes or the populate rect is gone.
        private static Vector2 textOrigPos;
        private static Vector2 populateOrigPos;
        private static Vector2 imageOrigPos;
        private static bool positionsCaptured;
        private static PlayerCamera capturedCamera;
        private static RectTransform populateRect;

        // ShouldUnsquish() from the last Update_Postfix pass; a change triggers
        // a RepopulateContainer.
        private static bool? lastUnsquish;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce(
                "org.bepinex.plugins.qol.containerscroll", typeof(ContainerScrollPatcher), logger);
        }

        [HarmonyPatch(typeof(PlayerCamera), "OpenContainer")]
        [HarmonyPostfix]
        private static void OpenContainer_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || __instance.containerMenu == null
                || __instance.containerText == null || __instance.contPopulate == null)
            {
                return;
            }

            // Re-capture whenever the camera instance changes or the captured
            // rect is gone.
            if (!positionsCaptured || capturedCamera != __instance || populateRect == null)
            {
                RectTransform textRect = __instance.containerText.GetComponent<RectTransform>();
                populateRect = __instance.contPopulate.GetComponent<RectTransform>();
                if (textRect == null || populateRect == null)
                {
                    // Both captures must be valid before marking the window captured.
                    positionsCaptured = false;
                    return;
                }
                textOrigPos = textRect.anchoredPosition;
                populateOrigPos = populateRect.anchoredPosition;

                Transform imageTransform = __instance.containerMenu.transform.Find("Image");
                RectTransform imageRect = imageTransform != null ? imageTransform.GetComponent<RectTransform>() : null;
                if (imageRect != null)
                {
                    imageOrigPos = imageRect.anchoredPosition;
                }

                positionsCaptured = true;
                capturedCamera = __instance;
            }

            // Every open starts at the top, even when reopening the same container.
            currentScrollY = 0f;
            targetScrollY = 0f;
            ApplyScroll(__instance);
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPriority(Priority.Last)]
        [HarmonyPostfix]
        private static void Update_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || __instance.containerMenu == null || !__instance.containerMenu.activeSelf || __instance.currentContainer == null)
            {
                return;
            }

            // The mode is re-read every frame; when it flips, the container is
            // repopulated so the grid layout follows.
            bool unsquish = ShouldUnsquish();
            // The first frame only records the mode; a repopulate happens only on an actual
            // change.
            if (lastUnsquish.HasValue && lastUnsquish.Value != unsquish)
            {
                lastUnsquish = unsquish;
                __instance.RepopulateContainer();
            }
            lastUnsquish = unsquish;

            if (!QoLModuleManager.IsEnabled("qol_ui_scroll"))
            {
                // With scrolling disabled the target drops to 0, so an offset eases back to the
                // top.
                targetScrollY = 0f;
            }
            else if (Input.mousePosition.x > Screen.width * 0.5f)
            {
                // Only wheel input over the right half of the screen scrolls the
                // container panel.
                float wheel = Input.mouseScrollDelta.y * -1f;
                if (Mathf.Abs(wheel) > 0.01f && UIScrollInputRouter.TryConsume())
                {
                    targetScrollY += wheel * 64f;
                }
            }

            // Clamped every frame so a shrinking container or a changing limit never leaves the
            // target out of range.
            float maxScroll = GetMaxScroll(__instance);
            targetScrollY = Mathf.Clamp(targetScrollY, 0f, maxScroll);

            if (Mathf.Abs(currentScrollY - targetScrollY) > 0.01f)
            {
                // Unscaled time keeps the easing running while the game is paused. At 60 fps each
                // frame covers about a third of the remaining distance; it stops once within
                // 0.01px.
                currentScrollY = Mathf.Lerp(currentScrollY, targetScrollY, Time.unscaledDeltaTime * 20f);
                ApplyScroll(__instance);
            }
        }

        private static void ApplyScroll(PlayerCamera cam)
        {
            if (!positionsCaptured)
            {
                return;
            }

            // Stale-instance guard: applying to a rect captured from another
            // camera would scroll the wrong container.
            if (cam != capturedCamera || populateRect == null)
            {
                positionsCaptured = false;
                return;
            }

            // Rounded to whole pixels so the grid is not drawn at sub-pixel offsets.
            float yOffset = Mathf.Round(currentScrollY);
            populateRect.anchoredPosition = populateOrigPos + new Vector2(0f, yOffset);
        }

        // RepopulateContainer rebuilds the grid: clamp a target that outlasted
        // a shrink and reapply the scroll offset.
        [HarmonyPatch(typeof(PlayerCamera), "RepopulateContainer")]
        [HarmonyPostfix]
        private static void RepopulateContainer_Postfix(PlayerCamera __instance)
        {
            if (__instance.currentContainer == null)
            {
                return;
            }

            float maxScroll = GetMaxScroll(__instance);
            // Only the target is clamped; the current offset eases down to it in Update_Postfix.
            if (targetScrollY > maxScroll)
            {
                targetScrollY = maxScroll;
            }

            ApplyScroll(__instance);
        }

        // Priority 799: runs just before Stacking's priority-800 postfix.
        [HarmonyPatch(typeof(PlayerCamera), "RepopulateContainer")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First - 1)]
        private static void RepopulateContainer_Unsquish(PlayerCamera __instance)
        {
            if (!ShouldUnsquish())
            {
                return;
            }

            ContainerStackingPatcher.Unsquish(__instance);
        }

        // The grid is unsqueezed while either the scroll or the stacking module
        // is enabled.
        private static bool ShouldUnsquish()
        {
            return QoLModuleManager.IsEnabled("qol_ui_scroll") || QoLModuleManager.IsEnabled(ContainerStackingPatcher.ModuleId);
        }

        // Scroll limit of the live window: the stacking widget's when it is the
        // live layout, otherwise the rows beyond a 5-row viewport.
        private static float GetMaxScroll(PlayerCamera camera)
        {
            if (ContainerStackingPatcher.TryGetMaxScroll(camera, out var stackingMax))
            {
                return stackingMax;
            }

            // An unsquished grid (more than 36 children) has three items per 66 px row: its limit
            // matches the stacking view's, the last row's centre 264 px below the first's.
            int count = camera.currentContainer.transform.childCount;
            if (ShouldUnsquish() && count > 36)
                return Mathf.Max(0f, (Mathf.CeilToInt(count / 3f) - 1) * 66f - 264f);

            // Two items per row: 13 items give 7 rows, so the limit is (7 - 5) * 64 = 128px; 10 or
            // fewer items give 0.
            int rows = Mathf.CeilToInt(camera.currentContainer.itemCount / 2f);
            return Mathf.Max(0f, (rows - 5) * 64f);
        }
    }
}
