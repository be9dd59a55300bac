/*
 * Adds Harmony patches that change assorted game behaviour: caching UI raycasts, placing and
 * clamping the hover tooltip, moving dragged items, the selected-item overlay and wound items,
 * dropping items on the craft button, clearing the console, steadying the flashlight and filtering
 * recipes. Initialize stores the logger and applies the patches in this class and in
 * RecipeFilterPatch, so it has to run before any of them take effect. Most UI changes only apply
 * while EnhancedMenuController reports that screen-space compatibility or a custom UI scale is
 * needed. The static dictionaries keep the first value seen for each pivot, raycast flag and
 * position, so the game's own state can be put back when those modes are off. The craft-drop
 * prefixes share a pending item and frame with a LateUpdate postfix, which applies the recipe
 * filter again one frame later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal class MiscPatches
    {
        /// <summary>
        /// Both methods are looked up by name through reflection and can be null. The two
        /// craft-drop prefixes check both and leave the game's own code in charge when either is
        /// missing.
        /// </summary>
        private static readonly MethodInfo OpenCraftScreenMethod = AccessTools.Method(typeof(PlayerCamera), "OpenCraftScreen");
        private static readonly MethodInfo SeeRecipesWithItemMethod = AccessTools.Method(typeof(PlayerCamera), "SeeRecipesWithItem");
        // Drop fallback logging
        public static ManualLogSource Logger;
        /// <summary>
        /// Shared by both craft-drop prefixes, so the warning about missing methods is logged once
        /// per session, not once per drop.
        /// </summary>
        private static bool hasLoggedCraftMethodMissing = false;
        /// <summary>
        /// Set when a drop opens the craft screen. ApplyPendingCraftDropFilter_Postfix reads it on
        /// a later frame and clears it, so the filter is applied again at most once.
        /// </summary>
        private static Item pendingCraftDropFilterItem;
        /// <summary>
        /// Frame the pending item was recorded on. -1 means nothing is pending yet, and the
        /// LateUpdate postfix waits until Time.frameCount is past this value.
        /// </summary>
        private static int pendingCraftDropFilterFrame = -1;

        /// <summary>
        /// Pivot given to the tooltip root in compatibility mode, so its position is taken from a
        /// point near its centre, placed on the cursor. The original pivot is kept in
        /// baseTooltipPivots.
        /// </summary>
        private static readonly Vector2 TooltipCursorPivot = new Vector2(0.51f, 0.54f);
        /// <summary>
        /// Share of the viewport height used to shift wound items. Example: scale 0.8 on a
        /// 1000-unit viewport gives (1 - 0.8) * 1000 * 0.5 = 100.
        /// </summary>
        private const float WoundItemYOffsetHeightFactor = 0.5f;
        /// <summary>
        /// Base screen margin in pixels. It is multiplied by the HUD scale, so at scale 1.5 the
        /// tooltip stays 18 px from each edge.
        /// </summary>
        private const float TooltipScreenMargin = 12f;
        /// <summary>
        /// Added to the header's measured preferred width so the last glyph is not clipped at the
        /// edge.
        /// </summary>
        private const float TooltipHeaderWidthPadding = 1f;
        /// <summary>
        /// The pointer data, event system, position and frame below make one cache. Any number of
        /// raycast requests for the same position in one frame share a single RaycastAll.
        /// </summary>
        private static PointerEventData cachedPointerEventData;
        private static EventSystem cachedPointerEventSystem;
        private static Vector2 cachedUiRaycastPosition;
        private static readonly List<RaycastResult> cachedUiRaycastResults = new List<RaycastResult>(64);
        private static int cachedUiRaycastFrame = -1;
        /// <summary>
        /// Reused buffers for GetWorldCorners, so clamping the tooltip allocates nothing each
        /// frame.
        /// </summary>
        private static readonly Vector3[] tooltipWorldCorners = new Vector3[4];
        private static readonly Vector3[] tooltipNameCorners = new Vector3[4];
        private static readonly Vector3[] tooltipDescCorners = new Vector3[4];
        /// <summary>
        /// First pivot seen per tooltip rect. Later caching never overwrites it, so a restore
        /// always returns the game's own value.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> baseTooltipPivots = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Instance IDs of tooltip roots whose graphics already have raycasts turned off. Removed
        /// on restore, so the work is done again the next time compatibility mode becomes active.
        /// </summary>
        private static readonly HashSet<int> clickThroughTooltipRoots = new HashSet<int>();
        /// <summary>
        /// Raycast-target flag each tooltip graphic had before it was turned off, keyed by graphic.
        /// Only the first value recorded is kept.
        /// </summary>
        private static readonly Dictionary<Graphic, bool> baseTooltipRaycastTargets = new Dictionary<Graphic, bool>();
        /// <summary>
        /// Position each wound item had when first seen, so the offset is always added to that base
        /// and does not add up over frames.
        /// </summary>
        private static readonly Dictionary<RectTransform, Vector2> baseWoundItemAnchoredPositions = new Dictionary<RectTransform, Vector2>();
        /// <summary>
        /// Last text each header was sized for. Resizing is skipped while it stays the same.
        /// </summary>
        private static readonly Dictionary<TextMeshProUGUI, string> lastHeaderTexts = new Dictionary<TextMeshProUGUI, string>();
        /// <summary>
        /// Last tooltip name, description and scale written to the text objects. The scale starts
        /// at -1 so the first shown tooltip always counts as changed.
        /// </summary>
        private static string lastTooltipName = string.Empty;
        private static string lastTooltipDesc = string.Empty;
        private static float lastTooltipUiScale = -1f;
        /// <summary>
        /// Accessor for InvButton's non-public "image" field, which the category tint changes.
        /// </summary>
        private static readonly AccessTools.FieldRef<InvButton, Image> InvButtonImageRef =
            AccessTools.FieldRefAccess<InvButton, Image>("image");

        /// <summary>
        /// Reentrancy guard: while true, the UseItem postfix ignores the nested UseItem call it
        /// makes itself.
        /// </summary>
        private static bool skippingFlashlightStrobe;
        /// <summary>
        /// Fixed code string searched for in the keypad input and the match string.
        /// </summary>
        private const string MegalovaniaCode = "2296";

        // ===== Category Tint Mode (cosmetic, opt-in) =====
        internal const string CategoryTintPrefKey = "qol.game.categorytint";
        /// <summary>
        /// Cached preference. Null until the property below first reads PlayerPrefs.
        /// </summary>
        private static bool? categoryTintEnabled;
        /// <summary>
        /// The first read loads the preference (missing means 0, so off) and caches it. Later reads
        /// never touch PlayerPrefs.
        /// </summary>
        private static bool CategoryTintEnabled =>
            categoryTintEnabled ?? (bool)(categoryTintEnabled = PlayerPrefs.GetInt(CategoryTintPrefKey, 0) == 1);
        // Category -> tint multiplier. 
        // Colors are multiplied
        private static readonly Dictionary<string, Color> CategoryTints = new Dictionary<string, Color>
        {
            { "medical",   new Color(0.78f, 1.00f, 0.78f) }, // sage
            { "drug",      new Color(1.00f, 0.80f, 1.00f) }, // magenta
            { "tool",      new Color(1.00f, 0.88f, 0.73f) }, // tan
            { "food",      new Color(1.00f, 1.00f, 0.78f) }, // pale amber
            { "water",     new Color(0.78f, 0.90f, 1.00f) }, // sky
            { "container", new Color(0.88f, 0.80f, 1.00f) }, // orchid
            { "utility",   new Color(0.78f, 1.00f, 1.00f) }, // cyan
            { "trash",     new Color(0.85f, 0.85f, 0.85f) }, // grey
        };
        /// <summary>
        /// Writes and saves the preference, then updates the cache so the next CategoryTintEnabled
        /// read matches. Buttons already drawn only change once their UpdateGraphic runs again.
        /// </summary>
        internal static void SetCategoryTintEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(CategoryTintPrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
            categoryTintEnabled = enabled;
        }
        // ==================================

        // Console frame tracking
        private static bool wasConsoleActive = false;
        /// <summary>
        /// Countdown set when the console opens. The input is cleared on the call that brings it to
        /// zero.
        /// </summary>
        private static int framesToClearConsole = 0;

        /// <summary>
        /// Keeps the logger for the craft-drop warnings, then registers this class and
        /// RecipeFilterPatch under separate Harmony IDs.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;

            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.misc", typeof(MiscPatches), logger);
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.misc.recipefilter", typeof(RecipeFilterPatch), logger);

        }

        /// <summary>
        /// Replaces the game's raycast helper and always skips the original. Results are reused
        /// within a frame while the position stays the same; a new frame or a different position
        /// runs a fresh RaycastAll.
        /// </summary>
        [HarmonyPatch(typeof(UIUtil), nameof(UIUtil.GetEventSystemRaycastResults))]
        [HarmonyPrefix]
        private static bool UIUtil_GetEventSystemRaycastResults_Prefix(Vector2? pos, ref List<RaycastResult> __result)
        {
            EventSystem eventSystem = EventSystem.current;
            // With no event system there is nothing to raycast. Callers get an empty list instead
            // of null.
            if (eventSystem == null)
            {
                __result = new List<RaycastResult>();
                return false;
            }

            // A null position means the current mouse position.
            Vector2 requestedPosition = pos ?? (Vector2)Input.mousePosition;
            // PointerEventData is bound to one event system, so a new one is made when the current
            // system changes. Setting the frame to -1 forces a fresh raycast.
            if (cachedPointerEventSystem != eventSystem || cachedPointerEventData == null)
            {
                cachedPointerEventSystem = eventSystem;
                cachedPointerEventData = new PointerEventData(eventSystem);
                cachedUiRaycastFrame = -1;
            }

            // Example: three calls on frame 300 at (640, 360) run RaycastAll once. A fourth call
            // at (641, 360) on the same frame runs it again and replaces the cache.
            if (cachedUiRaycastFrame != Time.frameCount || cachedUiRaycastPosition != requestedPosition)
            {
                cachedUiRaycastFrame = Time.frameCount;
                cachedUiRaycastPosition = requestedPosition;
                cachedUiRaycastResults.Clear();
                cachedPointerEventData.Reset();
                cachedPointerEventData.position = requestedPosition;
                eventSystem.RaycastAll(cachedPointerEventData, cachedUiRaycastResults);
            }

            // Preserve Unity's return contract: callers may iterate or mutate their copy.
            __result = new List<RaycastResult>(cachedUiRaycastResults);
            return false;
        }

        /// <summary>
        /// Invisible patch to close the intro screen as soon as the player stands up. 
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Update))]
        [HarmonyPostfix]
        private static void Update_Postfix(WorldGeneration __instance)
        {
            // Only acts once the world exists and the player body is present.
            if (!__instance.worldExists || PlayerCamera.main == null || PlayerCamera.main.body == null) return;
            // Skipped in multiplayer, so the intro panel follows the game's own rules there.
            if (MultiplayerCompat.IsActive) return;
            // When the drill-pod panel handler reports that it handled this frame, the intro logic
            // is skipped.
            if (LayerTransitionPatcher.TickDrillPodPanel(__instance)) return;

            // While the intro save panel is visible, forced walking is turned off. The panel hides
            // once the body climbs half a unit above a base height.
            if (__instance.savePanel.activeSelf)
            {
                PlayerCamera.main.body.forceWalk = false;
                // Example: halfHeight 100 gives a base of -96.9, so the panel closes once the
                // body's y goes above -96.4.
                float baseHeight = -(long)__instance.halfHeight + 3.1f;
                if (PlayerCamera.main.body.transform.position.y > baseHeight + 0.5f)
                {
                    __instance.savePanel.SetActive(value: false);
                }
            }
        }

        /// <summary>
        /// Turns off Super Sprint mode for multiplayer
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.SetTimeScale),
            new Type[] { typeof(PlayerCamera.SpeedType), typeof(bool), typeof(bool) })]
        [HarmonyPrefix]
        private static bool PlayerCamera_SetTimeScale_Prefix(PlayerCamera.SpeedType speed)
        {
            // In multiplayer, a request for super sprint sets normal time scale and skips the
            // original. Every other speed, and single player, goes through unchanged.
            if (MultiplayerCompat.IsActive && speed == PlayerCamera.SpeedType.SUPERSPRINT)
            {
                Time.timeScale = 1f;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Continuous shortcut monitoring that closes trade menu on Tab
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        private static void PlayerCamera_Update_Postfix(PlayerCamera __instance)
        {
            // Only acts when the trade menu is open, so here Tab always closes it and never opens
            // it.
            if (__instance.tradeMenu != null && __instance.tradeMenu.activeSelf && Input.GetKeyDown(KeyCode.Tab))
            {
                __instance.ToggleTradeMenu();
            }
        }

        /// <summary>
        /// UI Scale fix for items offsetted when dragged
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "HandleWhileDragging")]
        [HarmonyPostfix]
        private static void PlayerCamera_HandleWhileDragging_Postfix(PlayerCamera __instance)
        {
            // Only acts while an item is being dragged with a visible drag image and screen-space
            // compatibility is needed.
            if (__instance == null || __instance.dragItem == null || __instance.dragImage == null || !__instance.dragImage.enabled) return;
            if (!EnhancedMenuController.NeedsScreenSpaceUiCompatibility()) return;

            Image dragImage = __instance.dragImage;
            // The image sits under the cursor, so it is kept out of UI raycasts; otherwise it
            // could hide the slot being dropped on.
            dragImage.raycastTarget = false;

            RectTransform dragRect = dragImage.rectTransform;
            if (dragRect == null) return;

            RectTransform dragParentRect = dragRect.parent as RectTransform;
            Camera eventCamera = null;
            Canvas mainCanvas = __instance.mainCanvas;
            // Overlay canvases need a null camera for RectTransformUtility. Other render modes use
            // the canvas's world camera.
            if (mainCanvas != null && mainCanvas.renderMode != RenderMode.ScreenSpaceOverlay) eventCamera = mainCanvas.worldCamera;

            // Puts the image at the cursor on the parent's plane. If the parent is missing or the
            // conversion fails, the raw mouse position is used instead.
            if (dragParentRect != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(dragParentRect, Input.mousePosition, eventCamera, out Vector3 worldPosition))
            {
                dragRect.position = worldPosition;
            }
            else
            {
                dragRect.position = Input.mousePosition;
            }

            // Resets scale to 1 each frame so any scaling applied elsewhere while dragging does
            // not remain.
            dragRect.localScale = Vector3.one;
        }

        /// <summary>
        /// Category Tint Mode (cosmetic, opt-in). Gently tints untagged ITEMS by category so
        /// medical/food/tools/etc read faster when scanning an inventory grid. 
        /// </summary>
        [HarmonyPatch(typeof(InvButton), nameof(InvButton.UpdateGraphic))]
        [HarmonyPostfix]
        private static void InvButton_UpdateGraphic_CategoryTint_Postfix(InvButton __instance)
        {
            // Off by default. Read through the cached property so this per-button postfix does not
            // read PlayerPrefs each time.
            if (!CategoryTintEnabled) return;

            Item item = __instance.GetItem();
            // Only items with the default swatch and no custom tag get tinted.
            if (item == null || item.colorSwatch != ItemColor.Default || CustomSwatches.GetTagId(item) != 0)
            {
                return;
            }

            // A missing stats object, a null category or a category not in the table leaves the
            // colour as the original method set it.
            string category = item.Stats?.category;
            if (category == null || !CategoryTints.TryGetValue(category, out Color tint))
            {
                return;
            }

            // Multiplies the button colour channel by channel and leaves alpha alone. Example:
            // white (1, 1, 1) with the medical tint becomes (0.78, 1, 0.78).
            Image image = InvButtonImageRef(__instance);
            Color color = image.color;
            color.r *= tint.r;
            color.g *= tint.g;
            color.b *= tint.b;
            image.color = color;
        }

        [HarmonyPatch(typeof(PlayerCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void PlayerCamera_LateUpdate_Postfix(PlayerCamera __instance)
        {
            // One of two LateUpdate postfixes on PlayerCamera; this one moves the selected-item
            // overlay.
            StabilizeSelectedItemOverlay(__instance);
        }

        /// <summary>
        /// In compatibility mode the game's UI scale is replaced with PlayerCamera.uiScale, kept at
        /// 0.01 or more so it is never zero or negative.
        /// </summary>
        [HarmonyPatch(typeof(GlobalDark), "get_uiScale")]
        [HarmonyPostfix]
        private static void GlobalDark_get_uiScale_Postfix(ref float __result)
        {
            if (PlayerCamera.main != null && EnhancedMenuController.NeedsScreenSpaceUiCompatibility())
            {
                __result = Mathf.Max(0.01f, PlayerCamera.uiScale);
            }
        }

        /// <summary>
        /// In compatibility mode this replaces the tooltip handler: it places, sizes and clamps the
        /// tooltip, then returns false. Otherwise it restores the saved pivot and raycast flags and
        /// lets the original run.
        /// </summary>
        [HarmonyPatch(typeof(GlobalDark), nameof(GlobalDark.HandleTooltip))]
        [HarmonyPrefix]
        private static bool GlobalDark_HandleTooltip_Prefix(GlobalDark __instance)
        {
            if (__instance == null || __instance.tooltipRect == null)
            {
                return true;
            }

            if (!EnhancedMenuController.NeedsScreenSpaceUiCompatibility())
            {
                RestoreTooltipVanillaState(__instance);
                return true;
            }

            // Without a PlayerCamera the scale comes from screen height against 1080, e.g. 1440 px
            // gives about 1.33.
            float hudScale = PlayerCamera.main != null ? Mathf.Max(0.01f, PlayerCamera.uiScale) : Screen.height / 1080f;
            RectTransform tooltipParent = __instance.tooltipRect.parent as RectTransform;
            Camera eventCamera = null;
            if (__instance.canvas != null && __instance.canvas.renderMode != RenderMode.ScreenSpaceOverlay)
            {
                eventCamera = __instance.canvas.worldCamera;
            }

            // Order matters: the original pivot is cached before it is overwritten, and raycasts
            // are turned off before the cursor raycast below, so the tooltip does not block that
            // raycast.
            EnsureTooltipDisplayIgnoresRaycasts(__instance);
            CacheTooltipPivot(__instance.tooltipRect);
            __instance.tooltipRect.pivot = TooltipCursorPivot;

            // Places the tooltip at the cursor, converting through the parent rect when possible
            // and using raw screen coordinates otherwise.
            if (tooltipParent != null && RectTransformUtility.ScreenPointToWorldPointInRectangle(tooltipParent, Input.mousePosition, eventCamera, out Vector3 worldPosition))
            {
                __instance.tooltipRect.position = worldPosition;
            }
            else
            {
                __instance.tooltipRect.position = Input.mousePosition;
            }

            (string name, string desc) = UIUtil.GetUITooltip(UIUtil.GetEventSystemRaycastResults());
            if (!string.IsNullOrEmpty(name))
            {
                __instance.tooltipText = (name, desc);
            }

            // The active state follows showTooltip every frame.
            __instance.tooltipRect.gameObject.SetActive(__instance.showTooltip);
            if (__instance.showTooltip)
            {
                // Eases the scale toward the HUD scale, frame-rate independent. At 60 fps the step
                // is 24/60 = 0.4 of the remaining gap per frame.
                __instance.tooltipRect.localScale = Vector3.Lerp(__instance.tooltipRect.localScale, Vector3.one * hudScale, Time.unscaledDeltaTime * 24f);
                // Text and layout are rebuilt only when the name, the description or the scale (by
                // more than 0.001) changed since the last rebuild.
                bool tooltipTextChanged =
                    !string.Equals(lastTooltipName, __instance.tooltipText.name, StringComparison.Ordinal) ||
                    !string.Equals(lastTooltipDesc, __instance.tooltipText.desc, StringComparison.Ordinal) ||
                    Mathf.Abs(lastTooltipUiScale - hudScale) > 0.001f;
                // Distorted text is rewritten every frame, so a rebuild is forced whenever
                // distortion is active.
                if (__instance.distortionAmount > 0f)
                {
                    __instance.tooltipText.name = __instance.DistortStr(__instance.tooltipText.name);
                    __instance.tooltipText.desc = __instance.DistortStr(__instance.tooltipText.desc);
                    tooltipTextChanged = true;
                }

                // Rebuilds the text and backgrounds only on change. The description mesh is
                // refreshed before its preferred size is read, and its background is no wider than
                // the text rect.
                if (tooltipTextChanged)
                {
                    __instance.tooltipNameObj.text = __instance.tooltipText.name;
                    __instance.tooltipDescObj.text = __instance.tooltipText.desc;
                    FixTooltipHeaderWidth(__instance.tooltipNameObj, __instance.hoverNameBackground);
                    __instance.tooltipDescObj.ForceMeshUpdate(false, true);
                    __instance.hoverDescriptionBackground.sizeDelta = new Vector2(
                        Mathf.Min(__instance.tooltipDescObj.preferredWidth, __instance.tooltipDescObj.rectTransform.sizeDelta.x),
                        __instance.tooltipDescObj.preferredHeight);
                    lastTooltipName = __instance.tooltipText.name ?? string.Empty;
                    lastTooltipDesc = __instance.tooltipText.desc ?? string.Empty;
                    lastTooltipUiScale = hudScale;
                }

                // The overflow values below are zero when the preferred text size fits the
                // laid-out rect, leaving only the fixed 4-unit extra on the right and bottom.
                float screenMargin = TooltipScreenMargin * hudScale;
                float rawTooltipWidth = __instance.tooltipDescObj != null ? __instance.tooltipDescObj.preferredWidth : 0f;
                float rawTooltipHeight = __instance.tooltipDescObj != null ? __instance.tooltipDescObj.preferredHeight : 0f;
                float finalTooltipWidth = __instance.tooltipDescObj != null && __instance.tooltipDescObj.rectTransform != null ? __instance.tooltipDescObj.rectTransform.rect.width : 0f;
                float finalTooltipHeight = __instance.tooltipDescObj != null && __instance.tooltipDescObj.rectTransform != null ? __instance.tooltipDescObj.rectTransform.rect.height : 0f;
                float widthOverflow = Mathf.Max(0f, rawTooltipWidth - finalTooltipWidth);
                float heightOverflow = Mathf.Max(0f, rawTooltipHeight - finalTooltipHeight);
                // Grows the right and bottom margins with how far the preferred size exceeds the
                // laid-out size. Example: a 100 px width overflow at scale 1 gives 4 + 12 = 16, so
                // the right padding becomes 28.
                float extraRightPadding = (4f + widthOverflow * 0.12f) * hudScale;
                // Example: a 50 px height overflow at scale 1 gives 4 + 9 = 13, so the bottom
                // padding becomes 25.
                float extraBottomPadding = (4f + heightOverflow * 0.18f) * hudScale;
                float leftPadding = screenMargin;
                float rightPadding = screenMargin + extraRightPadding;
                float topPadding = screenMargin;
                float bottomPadding = screenMargin + extraBottomPadding;
                // Rough bottom-right corner of the tooltip: the right edge is the further of the
                // two background right edges, and the bottom comes from the description
                // background.
                Vector2 tooltipScreenSpacePosition = new Vector2(
                    Mathf.Max(
                        __instance.hoverNameBackground.position.x + __instance.hoverNameBackground.sizeDelta.x * hudScale,
                        __instance.hoverDescriptionBackground.position.x + __instance.hoverDescriptionBackground.sizeDelta.x * hudScale),
                    Mathf.Min(__instance.hoverDescriptionBackground.position.y, __instance.hoverNameBackground.position.y - __instance.hoverDescriptionBackground.sizeDelta.y * hudScale));
                // Clamps that corner into the padded screen and moves the whole tooltip by the
                // difference. Example: corner x 1950 on a 1920 px screen with right padding 28
                // moves the tooltip left by 58.
                Vector2 clampedTooltipPos = new Vector2(
                    Mathf.Clamp(tooltipScreenSpacePosition.x, leftPadding, Screen.width - rightPadding),
                    Mathf.Clamp(tooltipScreenSpacePosition.y, bottomPadding, Screen.height - topPadding));
                if (tooltipScreenSpacePosition != clampedTooltipPos)
                {
                    Vector2 offset = clampedTooltipPos - tooltipScreenSpacePosition;
                    __instance.tooltipRect.position += (Vector3)offset;
                }

                // A second, corner-based clamp then corrects any overrun the rough estimate
                // missed.
                ClampTooltipContentToScreen(__instance.tooltipRect, __instance.hoverNameBackground, __instance.hoverDescriptionBackground, leftPadding, rightPadding, topPadding, bottomPadding);
            }
            else
            {
                // Hidden tooltips are shrunk, so the next one grows from small through the lerp
                // above.
                __instance.tooltipRect.localScale = new Vector3(0.1f, 0.1f, 1f);
            }

            return false;
        }

        /// <summary>
        /// Runs in both modes after the handler, so the header is also widened when the original
        /// handler ran.
        /// </summary>
        [HarmonyPatch(typeof(GlobalDark), nameof(GlobalDark.HandleTooltip))]
        [HarmonyPostfix]
        private static void GlobalDark_HandleTooltip_Postfix(GlobalDark __instance)
        {
            ApplyTooltipFitting(__instance);
        }

        /// <summary>
        /// Stop the header name from auto-shrinking and rewrapping into 
        /// multiple lines. Widen the box to the full text instead. 
        /// Only recalculates when the tooltip text actually changes.
        /// </summary>
        private static void ApplyTooltipFitting(GlobalDark globalDark)
        {
            // Only acts for a visible, active tooltip.
            if (globalDark == null || !globalDark.showTooltip || globalDark.tooltipRect == null || !globalDark.tooltipRect.gameObject.activeInHierarchy) return;

            FixTooltipHeaderWidth(globalDark.tooltipNameObj, globalDark.hoverNameBackground);
        }

        /// <summary>
        /// Sizes the header background and text rect to the full single-line width of the current
        /// text. Both the prefix and the postfix call it, but only the first call with new text
        /// does any work.
        /// </summary>
        private static void FixTooltipHeaderWidth(TextMeshProUGUI headerText, RectTransform headerBackground)
        {
            if (headerText == null || headerBackground == null) return;

            string currentText = headerText.text ?? string.Empty;
            // Cached per text component, so several headers each keep their own last value.
            if (lastHeaderTexts.TryGetValue(headerText, out string lastText) && string.Equals(lastText, currentText, StringComparison.Ordinal)) return;

            lastHeaderTexts[headerText] = currentText;

            // Auto-sizing, wrapping and visibility limits are turned off first, so the preferred
            // width measured below is that of one unwrapped line.
            headerText.enableAutoSizing = false;
            headerText.enableWordWrapping = false;
            headerText.overflowMode = TextOverflowModes.Overflow;
            headerText.maxVisibleCharacters = int.MaxValue;
            headerText.maxVisibleWords = int.MaxValue;
            headerText.maxVisibleLines = int.MaxValue;

            // With zero width and height given, GetPreferredValues measures without constraint.
            // The padding is added to that width.
            float headerWidth = Mathf.Max(0f, headerText.GetPreferredValues(currentText, 0f, 0f).x) + TooltipHeaderWidthPadding;
            headerBackground.sizeDelta = new Vector2(headerWidth, headerBackground.sizeDelta.y);

            RectTransform headerRect = headerText.rectTransform;
            if (headerRect != null)
            {
                // Gives the text rect the same width as its background, so the text is not cut off
                // or wrapped by a narrower rect.
                headerRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, headerWidth);
            }

            // Rebuilds the mesh now so the new settings show this frame.
            headerText.ForceMeshUpdate(false, true);
        }

        /// <summary>
        /// Keeps the selected-item hover overlay tracking the pointer, offset from the cursor,
        /// and keeps it from catching raycasts. Runs as a LateUpdate postfix.
        /// </summary>
        private static void StabilizeSelectedItemOverlay(PlayerCamera playerCamera)
        {
            // Does nothing outside compatibility mode.
            if (playerCamera == null || playerCamera.selectedItemOverlay == null || !EnhancedMenuController.NeedsScreenSpaceUiCompatibility())
            {
                return;
            }

            Image overlay = playerCamera.selectedItemOverlay;
            // Raycasts are turned off even while the overlay is invisible.
            overlay.raycastTarget = false;
            // A fully transparent overlay is not moved.
            if (overlay.color.a <= 0.001f)
            {
                return;
            }

            RectTransform overlayRect = overlay.rectTransform;
            RectTransform parentRect = overlayRect != null ? overlayRect.parent as RectTransform : null;
            if (overlayRect == null || parentRect == null)
            {
                return;
            }

            Camera eventCamera = null;
            Canvas mainCanvas = playerCamera.mainCanvas;
            // Uses the same camera choice as the drag code: null for overlay canvases.
            if (mainCanvas != null && mainCanvas.renderMode != RenderMode.ScreenSpaceOverlay) eventCamera = mainCanvas.worldCamera;

            // anchoredPosition is measured from the anchor point, so the anchor is subtracted from
            // the local mouse point. Example: parent rect min (-960, -540), size (1920, 1080),
            // anchorMin (0.5, 0.5) puts the anchor at (0, 0); mouse (100, 50) gives (132, 18).
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(parentRect, Input.mousePosition, eventCamera, out Vector2 localMousePos))
            {
                Rect parentRectArea = parentRect.rect;
                Vector2 pivotPosInRect = parentRectArea.min + Vector2.Scale(parentRectArea.size, overlayRect.anchorMin);
                overlayRect.anchoredPosition = localMousePos - pivotPosInRect + new Vector2(32f, -32f);
            }
        }

        /// <summary>
        /// Turns off raycasts on the tooltip root, both backgrounds with everything under them, and
        /// the two text objects, recording each graphic's original flag first. Runs once per root
        /// until a restore clears its ID.
        /// </summary>
        private static void EnsureTooltipDisplayIgnoresRaycasts(GlobalDark globalDark)
        {
            RectTransform tooltipRoot = globalDark != null ? globalDark.tooltipRect : null;
            if (tooltipRoot == null)
            {
                return;
            }

            int rootId = tooltipRoot.GetInstanceID();
            // HashSet.Add returns false when the ID is already present, which is what skips the
            // repeat work.
            if (!clickThroughTooltipRoots.Add(rootId))
            {
                return;
            }

            CacheAndSetTooltipRaycastTargets(tooltipRoot, false);
            CacheAndSetTooltipRaycastTargets(globalDark.hoverNameBackground, false);
            CacheAndSetTooltipRaycastTargets(globalDark.hoverDescriptionBackground, false);

            if (globalDark.tooltipNameObj != null)
            {
                CacheTooltipRaycastTarget(globalDark.tooltipNameObj);
                globalDark.tooltipNameObj.raycastTarget = false;
            }

            if (globalDark.tooltipDescObj != null)
            {
                CacheTooltipRaycastTarget(globalDark.tooltipDescObj);
                globalDark.tooltipDescObj.raycastTarget = false;
            }
        }

        // Puts the tooltip's original pivot and raycast targets back when the
        // screen-space compatibility mode is not needed.
        private static void RestoreTooltipVanillaState(GlobalDark globalDark)
        {
            RectTransform tooltipRoot = globalDark != null ? globalDark.tooltipRect : null;
            // Puts back the pivot and every cached raycast flag. The caches keep their values, so
            // a later switch back still has the originals.
            RestoreTooltipPivot(tooltipRoot);
            RestoreTooltipRaycastTargets();

            if (tooltipRoot != null)
            {
                // Removing the ID makes EnsureTooltipDisplayIgnoresRaycasts turn raycasts off
                // again the next time compatibility mode is active.
                clickThroughTooltipRoots.Remove(tooltipRoot.GetInstanceID());
            }
        }

        private static void CacheAndSetTooltipRaycastTargets(RectTransform root, bool raycastTarget)
        {
            if (root == null)
            {
                return;
            }

            // Passing true includes inactive children, so parts shown later are covered too.
            Graphic[] graphics = root.GetComponentsInChildren<Graphic>(true);
            for (int i = 0; i < graphics.Length; i++)
            {
                if (graphics[i] != null)
                {
                    CacheTooltipRaycastTarget(graphics[i]);
                    graphics[i].raycastTarget = raycastTarget;
                }
            }
        }

        private static void CacheTooltipRaycastTarget(Graphic graphic)
        {
            // Only the first value is stored. Calls after the flag is turned off do not overwrite
            // the original.
            if (graphic != null && !baseTooltipRaycastTargets.ContainsKey(graphic))
            {
                baseTooltipRaycastTargets[graphic] = graphic.raycastTarget;
            }
        }

        private static void RestoreTooltipRaycastTargets()
        {
            if (baseTooltipRaycastTargets.Count == 0)
            {
                return;
            }

            // Entries whose graphic has been destroyed compare equal to null. They are collected
            // and removed after the loop, because a dictionary cannot change while it is being
            // enumerated.
            List<Graphic> deadKeys = null;
            foreach (KeyValuePair<Graphic, bool> entry in baseTooltipRaycastTargets)
            {
                Graphic graphic = entry.Key;
                if (graphic == null)
                {
                    if (deadKeys == null)
                    {
                        deadKeys = new List<Graphic>();
                    }

                    deadKeys.Add(graphic);
                    continue;
                }

                graphic.raycastTarget = entry.Value;
            }

            if (deadKeys != null)
            {
                for (int i = 0; i < deadKeys.Count; i++)
                {
                    baseTooltipRaycastTargets.Remove(deadKeys[i]);
                }
            }
        }

        /// <summary>
        /// Records only the first pivot seen for each rect, so the cursor pivot set afterwards is
        /// never stored as the original.
        /// </summary>
        private static void CacheTooltipPivot(RectTransform tooltipRect)
        {
            if (tooltipRect != null && !baseTooltipPivots.ContainsKey(tooltipRect))
            {
                baseTooltipPivots[tooltipRect] = tooltipRect.pivot;
            }
        }

        /// <summary>
        /// Rects with no recorded pivot are left unchanged.
        /// </summary>
        private static void RestoreTooltipPivot(RectTransform tooltipRect)
        {
            if (tooltipRect != null && baseTooltipPivots.TryGetValue(tooltipRect, out Vector2 originalPivot))
            {
                tooltipRect.pivot = originalPivot;
            }
        }

        /// <summary>
        /// Moves the tooltip root so the combined box of the root, header and description fits
        /// inside the padded screen. Boxes wider or taller than the space are centred on that axis
        /// instead. Up to four passes; it stops early once a pass would move less than 0.01.
        /// </summary>
        private static void ClampTooltipContentToScreen(RectTransform tooltipRect, RectTransform nameRect, RectTransform descRect, float leftPadding, float rightPadding, float topPadding, float bottomPadding)
        {
            if (tooltipRect == null)
            {
                return;
            }

            // Bounds are in screen pixels, which match world corners on an overlay canvas. Each
            // upper bound is kept at or above its lower bound even on tiny screens.
            float leftBound = Mathf.Max(0f, leftPadding);
            float rightBound = Mathf.Max(leftBound, Screen.width - Mathf.Max(0f, rightPadding));
            float bottomBound = Mathf.Max(0f, bottomPadding);
            float topBound = Mathf.Max(bottomBound, Screen.height - Mathf.Max(0f, topPadding));

            for (int pass = 0; pass < 4; pass++)
            {
                // Corner 0 is bottom-left and corner 2 is top-right. The box is the union of the
                // three rects, since the backgrounds can stick out past the root.
                tooltipRect.GetWorldCorners(tooltipWorldCorners);
                float minX = tooltipWorldCorners[0].x;
                float maxX = tooltipWorldCorners[2].x;
                float minY = tooltipWorldCorners[0].y;
                float maxY = tooltipWorldCorners[2].y;

                if (nameRect != null)
                {
                    nameRect.GetWorldCorners(tooltipNameCorners);
                    minX = Mathf.Min(minX, tooltipNameCorners[0].x);
                    maxX = Mathf.Max(maxX, tooltipNameCorners[2].x);
                    minY = Mathf.Min(minY, tooltipNameCorners[0].y);
                    maxY = Mathf.Max(maxY, tooltipNameCorners[2].y);
                }

                if (descRect != null)
                {
                    descRect.GetWorldCorners(tooltipDescCorners);
                    minX = Mathf.Min(minX, tooltipDescCorners[0].x);
                    maxX = Mathf.Max(maxX, tooltipDescCorners[2].x);
                    minY = Mathf.Min(minY, tooltipDescCorners[0].y);
                    maxY = Mathf.Max(maxY, tooltipDescCorners[2].y);
                }

                float width = maxX - minX;
                float height = maxY - minY;
                float deltaX = 0f;
                float deltaY = 0f;

                // Example: width 1920 with bounds 12..1892 leaves 1880. A box from 100 to 2000
                // (1900 wide) is centred: deltaX = 952 - 1050 = -98.
                float availableWidth = Mathf.Max(0.01f, rightBound - leftBound);
                if (width >= availableWidth)
                {
                    deltaX = (leftBound + rightBound) * 0.5f - (minX + maxX) * 0.5f;
                }
                else if (maxX > rightBound)
                {
                    deltaX = rightBound - maxX;
                }
                else if (minX < leftBound)
                {
                    deltaX = leftBound - minX;
                }

                // The same rules on the vertical axis, with the 0.01 floor again keeping the
                // available space positive.
                float availableHeight = Mathf.Max(0.01f, topBound - bottomBound);
                if (height >= availableHeight)
                {
                    deltaY = (bottomBound + topBound) * 0.5f - (minY + maxY) * 0.5f;
                }
                else if (maxY > topBound)
                {
                    deltaY = topBound - maxY;
                }
                else if (minY < bottomBound)
                {
                    deltaY = bottomBound - minY;
                }

                if (Mathf.Abs(deltaX) <= 0.01f && Mathf.Abs(deltaY) <= 0.01f)
                {
                    break;
                }

                tooltipRect.position += new Vector3(deltaX, deltaY, 0f);
            }
        }

        /// <summary>
        /// With a custom UI scale, shifts each wound item vertically from its recorded base
        /// position. Otherwise it puts every recorded item back where it started.
        /// </summary>
        [HarmonyPatch(typeof(WoundView), nameof(WoundView.Update))]
        [HarmonyPostfix]
        private static void WoundView_Update_Postfix(WoundView __instance)
        {
            if (__instance == null || __instance.transform == null)
            {
                return;
            }

            if (!EnhancedMenuController.IsCustomUiScaleActive())
            {
                RestoreWoundItemPositions();
                return;
            }

            float savedUiScale = EnhancedMenuController.GetSavedUiScale();
            // Uses the view's own rect height when it is usable, and screen height otherwise.
            float viewportHeight = Screen.height;
            RectTransform viewportRect = __instance.transform as RectTransform;
            if (viewportRect != null)
            {
                if (viewportRect.rect.height > 0.01f)
                {
                    viewportHeight = viewportRect.rect.height;
                }
            }

            // Example: scale 0.75 on an 800-unit viewport moves items up by 0.25 * 800 * 0.5 =
            // 100. Scales above 1 give a negative offset and move them down.
            float yOffset = (1f - savedUiScale) * viewportHeight * WoundItemYOffsetHeightFactor;

            for (int i = 0; i < __instance.transform.childCount; i++)
            {
                Transform child = __instance.transform.GetChild(i);
                if (child == null || !IsWoundItemTransform(child))
                {
                    continue;
                }

                RectTransform childRect = child as RectTransform;
                if (childRect == null)
                {
                    continue;
                }

                // The base is recorded once, the first time an item is seen, so the offset is
                // applied to that base every frame and never added up.
                if (!baseWoundItemAnchoredPositions.TryGetValue(childRect, out Vector2 basePosition))
                {
                    basePosition = childRect.anchoredPosition;
                    baseWoundItemAnchoredPositions[childRect] = basePosition;
                }

                childRect.anchoredPosition = basePosition + new Vector2(0f, yOffset);
            }

            // Above 64 entries, destroyed items are pruned. They are collected first and removed
            // after the enumeration.
            if (baseWoundItemAnchoredPositions.Count > 64)
            {
                List<RectTransform> removable = null;
                foreach (KeyValuePair<RectTransform, Vector2> entry in baseWoundItemAnchoredPositions)
                {
                    if (entry.Key == null)
                    {
                        if (removable == null)
                        {
                            removable = new List<RectTransform>();
                        }

                        removable.Add(entry.Key);
                    }
                }

                if (removable != null)
                {
                    for (int i = 0; i < removable.Count; i++)
                    {
                        baseWoundItemAnchoredPositions.Remove(removable[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Matches only these six exact names with ordinal comparison, so any other child of the
        /// wound view is left unchanged.
        /// </summary>
        private static bool IsWoundItemTransform(Transform child)
        {
            if (child == null)
            {
                return false;
            }

            string childName = child.name;
            return string.Equals(childName, "WoundItem", StringComparison.Ordinal) ||
                   string.Equals(childName, "WoundItem (1)", StringComparison.Ordinal) ||
                   string.Equals(childName, "WoundItem (2)", StringComparison.Ordinal) ||
                   string.Equals(childName, "WoundItem (3)", StringComparison.Ordinal) ||
                   string.Equals(childName, "WoundItem (4)", StringComparison.Ordinal) ||
                   string.Equals(childName, "WoundItem (5)", StringComparison.Ordinal);
        }

        /// <summary>
        /// Restores every live item but keeps the entries, so turning the scale back on reuses the
        /// same base positions.
        /// </summary>
        private static void RestoreWoundItemPositions()
        {
            if (baseWoundItemAnchoredPositions.Count == 0)
            {
                return;
            }

            List<RectTransform> deadKeys = null;
            foreach (KeyValuePair<RectTransform, Vector2> entry in baseWoundItemAnchoredPositions)
            {
                RectTransform rect = entry.Key;
                if (rect == null)
                {
                    if (deadKeys == null)
                    {
                        deadKeys = new List<RectTransform>();
                    }

                    deadKeys.Add(rect);
                    continue;
                }

                rect.anchoredPosition = entry.Value;
            }

            if (deadKeys != null)
            {
                for (int i = 0; i < deadKeys.Count; i++)
                {
                    baseWoundItemAnchoredPositions.Remove(deadKeys[i]);
                }
            }
        }

        /// <summary>
        /// When a dragged item is dropped on a child of the craft button (not the button itself),
        /// it opens the craft screen if needed, filters recipes by that item, reports the action
        /// handled and skips the original.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.TryPerformSpecialUIAction))]
        [HarmonyPrefix]
        private static bool TryPerformSpecialUIAction_Prefix(PlayerCamera __instance, RaycastResult hit, ref bool __result)
        {
            if (__instance == null || hit.gameObject == null || __instance.dragItem == null || __instance.craftButton == null)
            {
                return true;
            }

            if (hit.gameObject == __instance.craftButton)
            {
                return true;
            }

            Transform craftRoot = __instance.craftButton.transform;
            if (craftRoot == null || !hit.gameObject.transform.IsChildOf(craftRoot))
            {
                return true;
            }

            // If either reflected method is missing, the original handles the action, with the
            // warning logged once.
            if (OpenCraftScreenMethod == null || SeeRecipesWithItemMethod == null)
            {
                if (!hasLoggedCraftMethodMissing)
                {
                    Logger?.LogWarning("Craft drop fallback disabled: OpenCraftScreen/SeeRecipesWithItem method not found.");
                    hasLoggedCraftMethodMissing = true;
                }

                return true;
            }

            Item draggedItem = __instance.dragItem;
            if (draggedItem == null)
            {
                return true;
            }

            // When this opens the panel, the item and frame are recorded, so the LateUpdate
            // postfix applies the filter again on a later frame.
            if (!__instance.craftingPanel.activeSelf)
            {
                OpenCraftScreenMethod.Invoke(__instance, null);
                pendingCraftDropFilterItem = draggedItem;
                pendingCraftDropFilterFrame = Time.frameCount;
            }

            SeeRecipesWithItemMethod.Invoke(__instance, new object[] { draggedItem });
            // Tells the caller the special action was handled.
            __result = true;
            return false;
        }

        /// <summary>
        /// Also runs when this class invokes the method through reflection, because Harmony patches
        /// the method itself. RecipeFilterPatch then refreshes the list for the item.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "SeeRecipesWithItem")]
        [HarmonyPostfix]
        private static void SeeRecipesWithItem_Postfix(PlayerCamera __instance, Item item)
        {
            if (__instance == null || item == null)
            {
                return;
            }

            RecipeFilterPatch.RefreshRecipeListForItem(__instance, item);
        }

        /// <summary>
        /// Handles a release over the craft button or anything under it: it opens the craft screen,
        /// filters by the dragged item, refreshes the container and wearables, clears the drag and
        /// skips the original.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.HandleReleaseDragging))]
        [HarmonyPrefix]
        // Runs first so the release over the craft button is handled here.
        [HarmonyPriority(Priority.First)]
        private static bool HandleReleaseDragging_CraftDrop_Prefix(PlayerCamera __instance, List<RaycastResult> uiCasts)
        {
            if (__instance == null || __instance.dragItem == null || __instance.craftButton == null || uiCasts == null)
            {
                return true;
            }

            // Any cast on the button or its children counts as a hit, whatever is on top.
            if (!IsCraftButtonHit(__instance, uiCasts))
            {
                return true;
            }

            // The drag image is hidden before anything else, so it stays hidden on every path
            // below.
            if (__instance.dragImage != null)
            {
                __instance.dragImage.enabled = false;
            }

            Item draggedItem = __instance.dragItem;
            // If the body's pickup check fails, the drag is dropped and the original is skipped.
            if (__instance.body != null && !__instance.body.DoPickupCheck(draggedItem))
            {
                __instance.dragItem = null;
                return false;
            }

            // With reflection targets missing, the original release logic runs instead.
            if (OpenCraftScreenMethod == null || SeeRecipesWithItemMethod == null)
            {
                if (!hasLoggedCraftMethodMissing)
                {
                    Logger?.LogWarning("Craft drop fallback disabled: OpenCraftScreen/SeeRecipesWithItem method not found.");
                    hasLoggedCraftMethodMissing = true;
                }

                return true;
            }

            // Recorded before opening, so the accept sound plays only when the item was dropped
            // onto an already open craft screen.
            bool craftingWasOpen = __instance.craftingPanel != null && __instance.craftingPanel.activeSelf;
            if (!craftingWasOpen)
            {
                OpenCraftScreenMethod.Invoke(__instance, null);
            }

            SeeRecipesWithItemMethod.Invoke(__instance, new object[] { draggedItem });

            // Refreshes the open container and the wearables after the item is taken up for
            // crafting.
            if (__instance.currentContainer != null)
            {
                __instance.RepopulateContainer();
            }

            __instance.UpdateWearables();
            if (craftingWasOpen)
            {
                __instance.PlayUISound(PlayerCamera.UISoundType.UI_ACCEPT_INCARTRIDGE, 1f);
            }

            __instance.dragItem = null;
            return false;
        }

        /// <summary>
        /// Scans the raycast hits in order and returns on the first one that is the craft button or
        /// under it. Null game objects are skipped.
        /// </summary>
        private static bool IsCraftButtonHit(PlayerCamera camera, List<RaycastResult> uiCasts)
        {
            Transform craftRoot = camera.craftButton.transform;
            if (craftRoot == null)
            {
                return false;
            }

            foreach (RaycastResult cast in uiCasts)
            {
                if (cast.gameObject == null)
                {
                    continue;
                }

                if (cast.gameObject == camera.craftButton || cast.gameObject.transform.IsChildOf(craftRoot))
                {
                    return true;
                }
            }

            return false;
        }

        [HarmonyPatch(typeof(PlayerCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void ApplyPendingCraftDropFilter_Postfix(PlayerCamera __instance)
        {
            // Nothing pending, no instance or no reflected method means no work.
            if (pendingCraftDropFilterItem == null || __instance == null || SeeRecipesWithItemMethod == null)
            {
                return;
            }

            // Example: an item recorded on frame 500 is applied on frame 501 or later, never on
            // the same frame it was opened.
            if (Time.frameCount <= pendingCraftDropFilterFrame)
            {
                return;
            }

            Item pendingItem = pendingCraftDropFilterItem;
            // Cleared before the invoke, so the filter is applied again at most once. If the panel
            // has closed by then, the item is simply dropped.
            pendingCraftDropFilterItem = null;

            if (__instance.craftingPanel != null && __instance.craftingPanel.activeSelf)
            {
                SeeRecipesWithItemMethod.Invoke(__instance, new object[] { pendingItem });
            }
        }

        /// <summary>
        /// Clears console input a couple of frames after the console opens.
        /// </summary>
        [HarmonyPatch(typeof(ConsoleScript), nameof(ConsoleScript.HandleConsoleActiveState))]
        [HarmonyPostfix]
        private static void HandleConsoleActiveState_Postfix(ConsoleScript __instance)
        {
            // Only the change from inactive to active starts the countdown.
            if (__instance.active && !wasConsoleActive)
            {
                framesToClearConsole = 2; // Wait 2 frames for the input to fully release focus
            }

            // Trace: the opening call sets 2 and counts down to 1. The next active call counts
            // down to 0 and clears the field, resets the caret and focuses the input. If the
            // console closes first, the count waits until the next opening resets it.
            if (framesToClearConsole > 0 && __instance.active)
            {
                framesToClearConsole--;
                if (framesToClearConsole == 0)
                {
                    __instance.input.text = "";
                    __instance.input.caretPosition = 0;
                    __instance.input.Select();
                    __instance.input.ActivateInputField();
                }
            }

            // Track state changes
            if (__instance.active != wasConsoleActive)
            {
                wasConsoleActive = __instance.active;
            }
        }

        /// <summary>
        /// Anti-Strobe Flashlight: holds the strobing flashlight at a steady, dimmer intensity.
        /// </summary>
        [HarmonyPatch(typeof(CustomItemBehaviour), nameof(CustomItemBehaviour.Update))]
        [HarmonyPostfix]
        private static void CustomItemBehaviour_Update_Postfix(CustomItemBehaviour __instance)
        {
            // Only acts for a flashlight whose behaviour is in state 3 while the anti-epilepsy
            // option is on.
            if (__instance == null || __instance.state != 3 || !AntiGlarePatcher.GetAntiEpilepsyEnabled()) return;

            Item item = __instance.GetComponent<Item>();
            if (item == null || item.id != "flashlight") return;

            // The light is taken as the first child's Light2D. Setting it after the original
            // Update keeps it fixed at 0.5 every frame.
            Transform innerLight = __instance.transform.childCount > 0 ? __instance.transform.GetChild(0) : null;
            if (innerLight == null) return;

            Light2D light2D = innerLight.GetComponent<Light2D>();
            if (light2D != null)
            {
                light2D.intensity = 0.5f;
            }
        }

        [HarmonyPatch(typeof(Body), nameof(Body.UseItem))]
        [HarmonyPostfix]
        private static void Body_UseItem_Postfix(Body __instance, Item item)
        {
            // Uses a flashlight again when this use left it in state 3. The guard flag stops the
            // nested call's postfix from doing the same again.
            if (skippingFlashlightStrobe || !AntiGlarePatcher.GetAntiEpilepsyEnabled() || __instance == null || item == null || item.id != "flashlight") return;

            CustomItemBehaviour customItemBehaviour = item.GetComponent<CustomItemBehaviour>();
            if (customItemBehaviour == null || customItemBehaviour.state != 3) return;

            // The finally block clears the flag even if the nested call throws, so later uses are
            // not ignored.
            try
            {
                skippingFlashlightStrobe = true;
                __instance.UseItem(item);
            }
            finally
            {
                skippingFlashlightStrobe = false;
            }
        }

        /// <summary>
        /// Terminal input is usually short, so the targeted contains check avoids building
        /// substrings while preserving stock's ordinal "found and not present" fallthrough.
        /// </summary>
        [HarmonyPatch(typeof(KeypadMinigame), "CheckForMegalovania")]
        [HarmonyPrefix]
        private static bool KeypadMinigame_CheckForMegalovania_Prefix(KeypadMinigame __instance)
        {
            // Empty input or an empty match string goes straight to the original.
            if (__instance == null || string.IsNullOrEmpty(__instance.current) || string.IsNullOrEmpty(__instance.match))
            {
                return true;
            }

            string current = __instance.current;
            int searchStart = 0;
            bool foundAnyCode = false;
            // Checks every occurrence of the code in the input, overlapping ones included, because
            // the search restarts one character after each hit. The loop condition keeps the start
            // index where a full match can still fit.
            while (searchStart <= current.Length - MegalovaniaCode.Length)
            {
                int index = current.IndexOf(MegalovaniaCode, searchStart, StringComparison.Ordinal);
                if (index < 0)
                {
                    break;
                }

                foundAnyCode = true;
                // One occurrence not found at the same index in the match string is enough to hand
                // over to the original.
                if (!CodeContainsMegalovaniaAt(__instance.match, index))
                {
                    return true;
                }

                searchStart = index + 1;
            }

            // Example: input "12296" with match "12296" finds the code at 1 in both, so the
            // original is skipped. With no occurrence at all, the original runs.
            return !foundAnyCode;
        }

        /// <summary>
        /// Bounds are checked before comparing, so a match string too short to hold the code at
        /// that index returns false instead of throwing.
        /// </summary>
        private static bool CodeContainsMegalovaniaAt(string code, int index)
        {
            return !string.IsNullOrEmpty(code) &&
                   index >= 0 &&
                   index <= code.Length - MegalovaniaCode.Length &&
                   string.Compare(code, index, MegalovaniaCode, 0, MegalovaniaCode.Length, StringComparison.Ordinal) == 0;
        }

        /// <summary>
        /// Unlike IndexOf, which finds an empty value at 0, an empty or null value or source
        /// returns false here.
        /// </summary>
        public static bool ContainsIgnoreCase(string source, string value)
        {
            if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(value))
            {
                return false;
            }

            return source.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// An empty filter matches every recipe. Otherwise it returns true on the first
        /// case-insensitive hit in the recipe name, a specific ingredient's localized name or raw
        /// ID, or an ingredient quality's ID or localized name.
        /// </summary>
        public static bool RecipeMatchesFilter(Recipe recipe, string filter)
        {
            if (string.IsNullOrEmpty(filter))
            {
                return true;
            }

            if (ContainsIgnoreCase(recipe.simpleName, filter))
            {
                return true;
            }

            foreach (RecipeItem ingredient in recipe.items)
            {
                if (ingredient.specific && !string.IsNullOrEmpty(ingredient.specificId))
                {
                    // Liquid ingredients take their name from the other-strings locale table, and
                    // items from the item table.
                    if (ContainsIgnoreCase(ingredient.isLiquid ? Locale.GetOther(ingredient.specificId) : Locale.GetItem(ingredient.specificId), filter))
                    {
                        return true;
                    }

                    if (ContainsIgnoreCase(ingredient.specificId, filter))
                    {
                        return true;
                    }
                }

                if (ingredient.quality != null)
                {
                    if (!string.IsNullOrEmpty(ingredient.quality.id) && ContainsIgnoreCase(ingredient.quality.id, filter))
                    {
                        return true;
                    }

                    if (!string.IsNullOrEmpty(ingredient.quality.LocaleName) && ContainsIgnoreCase(ingredient.quality.LocaleName, filter))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
