/*
 * Turns the camera's fixed set of unwear buttons into a scrolling two-row carousel whenever the
 * body wears more than 20 items. The UpdateWearables postfix records the wearable count and resets
 * scrolling when everything fits. The Update postfix reads the mouse wheel over the buttons and
 * moves a target offset by one row of 10. It then eases a visual offset toward that target and
 * re-lays out the buttons, mapping each one to a wrapped wearable index. State is kept per
 * PlayerCamera, and the Awake prefix drops a camera's entry so that it starts over.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    internal static class WearableCarouselPatcher
    {
        /// <summary>
        /// Offset is the logical scroll position in items and always moves in steps of 10.
        /// TargetOffset is a float copy of it that the animation aims for, and VisualOffset is the
        /// eased value used for layout.
        /// </summary>
        private sealed class WearableCarouselState
        {
            public int Offset;
            public int LastWearableCount;
            public float TargetOffset;
            public float VisualOffset;
        }

        private const int ItemsPerRow = 10;
        private const int MaxVisibleRows = 2;
        /// <summary>
        /// Equals ItemsPerRow * MaxVisibleRows, which is 2 rows of 10.
        /// </summary>
        private const int MaxVisibleWearables = 20;
        private const float WearableSpacing = 110f;
        private const float ScrollAnimationSpeed = 14f;
        private static ManualLogSource Logger;
        /// <summary>
        /// Entries are created on demand and removed only by the Awake prefix.
        /// </summary>
        private static readonly Dictionary<PlayerCamera, WearableCarouselState> States = new Dictionary<PlayerCamera, WearableCarouselState>();

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.wearablecarousel");
            harmony.PatchAll(typeof(WearableCarouselPatcher));
        }

        private static WearableCarouselState GetState(PlayerCamera camera)
        {
            if (camera == null) return null;

            // A missing entry and a stored null are both replaced with fresh state.
            if (!States.TryGetValue(camera, out var state) || state == null)
            {
                state = new WearableCarouselState();
                States[camera] = state;
            }

            return state;
        }

        private static void RefreshWearables(PlayerCamera camera)
        {
            if (camera == null) return;

            var state = GetState(camera);
            if (state == null) return;

            var wearables = camera.body != null ? camera.body.GetAllWearables() : null;
            int count = wearables?.Count ?? 0;
            state.LastWearableCount = count;

            // When everything fits, all offsets return to zero, so scrolling restarts from the
            // first wearable once the count later grows past 20.
            if (count <= MaxVisibleWearables)
            {
                state.Offset = 0;
                state.VisualOffset = 0f;
                state.TargetOffset = 0f;
                return;
            }

            ApplyAnimatedWearableLayout(camera, state, wearables);
        }

        private static void ApplyAnimatedWearableLayout(PlayerCamera camera, WearableCarouselState state, List<Item> wearables)
        {
            int count = wearables?.Count ?? 0;
            if (count <= MaxVisibleWearables) return;

            int visibleItems = Mathf.Min(MaxVisibleWearables, camera.unwearButtons.Count);
            // Snaps the visual offset down to a whole row and keeps the remainder for the sliding
            // animation. Example: 13.4 gives base 10 and fraction 3.4. A negative value such as
            // -3.4 floors to -10, giving a fraction of 6.6.
            int baseOffset = Mathf.FloorToInt(state.VisualOffset / ItemsPerRow) * ItemsPerRow;
            float fractionalRow = state.VisualOffset - baseOffset;

            // Buttons beyond visibleItems are hidden, so at most 20 buttons are shown.
            for (int visibleIndex = 0; visibleIndex < camera.unwearButtons.Count; visibleIndex++)
            {
                var button = camera.unwearButtons[visibleIndex];
                if (button == null) continue;

                bool shouldShow = visibleIndex < visibleItems;
                if (button.activeSelf != shouldShow)
                    button.SetActive(shouldShow);

                if (!shouldShow) continue;

                // Wrapping makes the carousel cycle. Example: with 25 wearables, base 20 and
                // button 7 give 27, which wraps to wearable 2.
                int wearableIndex = WrapIndex(baseOffset + visibleIndex, count);
                var inv = button.GetComponent<InvButton>();
                // The item is reassigned and redrawn only when it changed, which avoids a refresh
                // of every button on every frame.
                if (inv != null && inv.refItem != wearables[wearableIndex])
                {
                    inv.refItem = wearables[wearableIndex];
                    inv.UpdateRefs();
                    inv.UpdateGraphic();
                }

                var rt = button.GetComponent<RectTransform>();
                if (rt == null) continue;

                int row = visibleIndex / ItemsPerRow;
                int visibleInRow = Mathf.Min(ItemsPerRow, visibleItems - row * ItemsPerRow);
                // Centres each row on x = 0. With a full row of 10, button 0 sits at (0 - 4.5) *
                // 110 = -495 and button 9 sits at +495.
                float x = ((visibleIndex % ItemsPerRow) - (visibleInRow - 1f) * 0.5f) * WearableSpacing;
                // Row 1 sits 110 below row 0. A fraction of up to almost 10 raises the rows by up
                // to about 110, one full row, so they glide upward as the visual offset advances.
                float y = (-row * WearableSpacing) + (fractionalRow * 11f);
                rt.anchoredPosition = new Vector2(x, y);
            }
        }

        private static bool IsPointerOverWearableRow(PlayerCamera camera)
        {
            if (camera == null || camera.unwearButtons == null || camera.unwearButtons.Count == 0) return false;

            for (int i = 0; i < camera.unwearButtons.Count; i++)
            {
                var button = camera.unwearButtons[i];
                if (button == null) continue;

                var rt = button.GetComponent<RectTransform>();
                if (rt == null || !rt.gameObject.activeInHierarchy) continue;

                // The null camera argument tests the pointer in screen space, which matches an
                // overlay canvas.
                if (RectTransformUtility.RectangleContainsScreenPoint(rt, Input.mousePosition, null))
                    return true;
            }

            return false;
        }

        private static int WrapIndex(int index, int count)
        {
            // An empty list maps every index to 0.
            if (count <= 0) return 0;
            int wrapped = index % count;
            // C#'s % keeps the sign, so -3 % 25 is -3, and adding the count gives 22.
            if (wrapped < 0) wrapped += count;
            return wrapped;
        }

        [HarmonyPatch(typeof(PlayerCamera), "UpdateWearables")]
        [HarmonyPostfix]
        static void UpdateWearables_Postfix(PlayerCamera __instance)
        {
            RefreshWearables(__instance);
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPriority(800)]
        [HarmonyPostfix]
        static void Update_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || __instance.body == null || __instance.woundView == null) return;

            var state = GetState(__instance);
            // The carousel works only after a count above 20 has been recorded; otherwise the
            // game's own layout is left alone.
            if (state == null || state.LastWearableCount <= MaxVisibleWearables)
                return;

            if (PauseHandler.paused || __instance.woundView.activeSelf || __instance.tradeMenu.activeSelf)
                return;

            // The router is reset before TryConsume so that this handler can claim the wheel once
            // in the current frame.
            UIScrollInputRouter.ResetFrame();

            float scroll = Input.mouseScrollDelta.y;
            if (IsPointerOverWearableRow(__instance) && Mathf.Abs(scroll) > 0.01f && UIScrollInputRouter.TryConsume())
            {
                // Scrolling up moves back a row and scrolling down moves forward a row. Offset has
                // no bounds, and WrapIndex handles any value.
                state.Offset += scroll > 0f ? -ItemsPerRow : ItemsPerRow;
                state.TargetOffset = state.Offset;
            }

            // Frame-rate based easing: at about 60 fps, unscaled dt * 14 is about 0.23, so roughly
            // a quarter of the remaining gap closes each frame. Gaps under 0.001 snap exactly to
            // the target.
            state.VisualOffset = Mathf.Lerp(state.VisualOffset, state.TargetOffset, Time.unscaledDeltaTime * ScrollAnimationSpeed);
            if (Mathf.Abs(state.TargetOffset - state.VisualOffset) < 0.001f)
                state.VisualOffset = state.TargetOffset;

            var wearables = __instance.body.GetAllWearables();
            // The count is taken again every frame. If it drops to 20 or fewer, the layout call
            // returns early and later frames stop at the check above.
            state.LastWearableCount = wearables?.Count ?? 0;
            ApplyAnimatedWearableLayout(__instance, state, wearables);
        }

        [HarmonyPatch(typeof(PlayerCamera), "Awake")]
        [HarmonyPrefix]
        static void Awake_Prefix(PlayerCamera __instance)
        {
            // A camera that wakes again loses its old scroll state, and GetState then makes new
            // state.
            if (__instance != null) States.Remove(__instance);
        }
    }
}
