/*
 * Regroups the item buttons of the open container so that items sharing an id share one slot, with
 * an "(xN)" count and a condition bar built from the whole group, and animates each stack out into
 * a grid and back. Rebuild reads the buttons in vanilla order, builds the groups, and keeps
 * expansion and animation state when the same container is shown again. Each LateUpdate checks
 * that the module is enabled and that the contents are unchanged, finds the hovered stack by the
 * top UI raycast and then by geometry, updates the expand, pin and collapse state, and lets Layout
 * ease positions and alpha and compute MaxScroll. Restore puts every button back where vanilla
 * placed it and disables the view. A Harmony prefix on TryPerformInventoryAction moves everything
 * a dragged container holds into the container it is dropped on, but only while the expanddesc
 * bind is held.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using System.Collections.Generic;
using UnityEngine.UI;
using TMPro;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using DiscordRPC;
using DiscordRPC.Logging;
using System.IO.Compression;

namespace QoL_Unknown
{
    /// <summary>
    /// Groups items with the same id in a container view.
    ///
    /// Stacked items move into place behind the first item in the
    /// collapsed state, then slide out into a three-column grid when the first
    /// item is hovered or pinned.
    /// </summary>
    internal sealed class ContainerStackingView : MonoBehaviour
    {
        /// <summary>
        /// One stack of items. Groups are created only when their first slot is added, so Slots is
        /// never empty.
        /// </summary>
        private sealed class StackGroup
        {
            internal string Id;
            /// <summary>
            /// The item id without any instance suffix. ContentsChanged compares it with each
            /// item's current id to notice an item whose id has changed.
            /// </summary>
            internal string BaseId;
            internal bool Expanded;
            /// <summary>
            /// Set while another group later in the order is hovered, so this group stays open. It
            /// is cleared only when the pointer has been outside every stack and the menu for
            /// CollapseDelay.
            /// </summary>
            internal bool PinnedOpen;
            /// <summary>
            /// Time.unscaledTime of the last frame this group was hovered. An unpinned group
            /// collapses CollapseDelay seconds after this.
            /// </summary>
            internal float LastHovered;
            internal readonly List<Slot> Slots = new List<Slot>();
            /// <summary>
            /// Count label, created only for groups with more than one slot and null for single
            /// items.
            /// </summary>
            internal TextMeshProUGUI Count;
        }

        private sealed class Slot
        {
            internal Item Item;
            internal InvButton Button;
            internal RectTransform Rect;
            internal CanvasGroup Canvas;
            /// <summary>
            /// OriginalPosition is the vanilla anchored position that Restore puts back. Position
            /// is the eased position applied each frame, and Target is where Layout is moving it.
            /// </summary>
            internal Vector2 OriginalPosition, Position, Target;
            /// <summary>
            /// Eased opacity, copied into Canvas.alpha; 0 means fully hidden.
            /// </summary>
            internal float Alpha;
        }

        private const int Columns = 3;
        private const float SlotSpacing = 66f;
        /// <summary>
        /// Centre of cell 0. Every cell is offset from here in steps of SlotSpacing.
        /// </summary>
        private static readonly Vector2 Origin = new Vector2(34.5f, -34.5f);
        private const float CollapseDelay = 0.5f;
        /// <summary>
        /// Rate of the exponential ease in Layout. At 60 fps, t = 1 - exp(-25 × 0.0167) ≈ 0.34 of
        /// the remaining distance per frame.
        /// </summary>
        private const float AnimationSpeed = 25f;
        private PlayerCamera camera;
        private Container container;
        /// <summary>
        /// Groups in vanilla reading order. This order decides the grid cells and which groups get
        /// pinned.
        /// </summary>
        private readonly List<StackGroup> groups = new List<StackGroup>();
        private readonly Dictionary<string, StackGroup> groupsById = new Dictionary<string, StackGroup>(StringComparer.Ordinal);
        private readonly Dictionary<Item, Slot> slotsByItem = new Dictionary<Item, Slot>();
        /// <summary>
        /// Lets HoveredGroup map a raycast hit on any grouped button back to its group.
        /// </summary>
        private readonly Dictionary<InvButton, StackGroup> groupsByButton = new Dictionary<InvButton, StackGroup>();
        /// <summary>
        /// Snapshot of the container's children, taken in Rebuild, that ContainsChanged compares
        /// against each frame.
        /// </summary>
        private Transform[] children = Array.Empty<Transform>();
        /// <summary>
        /// Filled by HoveredGroup each frame and then read by ContainsPointer and
        /// PointerInsideMenu, so HoveredGroup has to run first.
        /// </summary>
        private readonly List<RaycastResult> raycasts = new List<RaycastResult>();
        private PointerEventData pointer;
        /// <summary>
        /// The EventSystem the cached pointer was made for. When EventSystem.current changes, a new
        /// pointer is created.
        /// </summary>
        private EventSystem pointerEventSystem;
        /// <summary>
        /// -1 while the pointer is over a stack or the menu. Otherwise it holds the unscaled time
        /// at which the pointer left.
        /// </summary>
        private float outsideSince = -1f;
        /// <summary>
        /// How far the lowest slot, current or target, reaches past 264 units below the origin. It
        /// is clamped at 0.
        /// </summary>
        internal float MaxScroll { get; private set; }

        internal bool IsShowing(Container value)
            => container != null && container == value;

        /// <summary>
        /// Rebuild may run again for the container already shown. In that case group state, slot
        /// positions and the pending collapse timer carry over, so a repopulate does not restart
        /// the animations.
        /// </summary>
        internal void Rebuild(PlayerCamera owner)
        {
            bool samePresentation = container != null && container == owner.currentContainer;
            // The old maps are copied because ClearState empties the live ones.
            var previousGroups = new Dictionary<string, StackGroup>(groupsById, StringComparer.Ordinal);
            var previousSlots = new Dictionary<Item, Slot>(slotsByItem);
            float previousOutsideSince = outsideSince;
            ClearState();
            if (samePresentation)
                outsideSince = previousOutsideSince;
            camera = owner;
            container = owner.currentContainer;
            // This turns the view back on after Restore disabled it.
            enabled = true;

            children = new Transform[container.transform.childCount];
            for (int i = 0; i < children.Length; i++)
                children[i] = container.transform.GetChild(i);

            // Capture the vanilla reading order before changing its positions.
            foreach (GameObject buttonObject in owner.containerUnloadButtons)
            {
                // Skips destroyed entries, body buttons, empty buttons and items that are not
                // direct children of this container.
                if (buttonObject == null) continue;
                InvButton button = buttonObject.GetComponent<InvButton>();
                if (button == null || button.isBody || button.refItem == null) continue;
                Item item = button.refItem;
                if (item.transform.parent != container.transform) continue;

                // A null id becomes the empty string, so every item without an id falls into one
                // group.
                string baseId = item.id ?? string.Empty;
                string id = baseId;
                // With liquid stacking off, each liquid container gets its own id (the base id,
                // "#", then the instance id), so it never stacks with others.
                if (!QoLModSettings.StackLiquidContainersEnabled()
                    && item.GetComponent<WaterContainerItem>() != null)
                    id += "#" + item.GetInstanceID();
                // The first item seen with an id creates the group, so groups follow the vanilla
                // reading order.
                if (!groupsById.TryGetValue(id, out StackGroup group))
                {
                    group = new StackGroup { Id = id, BaseId = baseId };
                    // The group's open, pinned and hover state carries over only when the same
                    // container is shown again.
                    if (samePresentation && previousGroups.TryGetValue(id, out StackGroup retained))
                    {
                        group.Expanded = retained.Expanded;
                        group.PinnedOpen = retained.PinnedOpen;
                        group.LastHovered = retained.LastHovered;
                    }
                    groups.Add(group);
                    groupsById.Add(id, group);
                }

                RectTransform rect = button.GetComponent<RectTransform>();
                var slot = new Slot
                {
                    Item = item,
                    Button = button,
                    Rect = rect,
                    Canvas = buttonObject.AddComponent<CanvasGroup>(),
                    OriginalPosition = rect.anchoredPosition,
                    Position = rect.anchoredPosition,
                    Alpha = 1f
                };
                // An item seen before continues its animation from where it was.
                if (samePresentation && previousSlots.TryGetValue(item, out Slot previous))
                {
                    slot.Position = previous.Position;
                    slot.Alpha = previous.Alpha;
                }
                else if (samePresentation && previousGroups.TryGetValue(id, out StackGroup previousGroup))
                {
                    slot.Position = previousGroup.Slots[0].Position;
                    slot.Alpha = group.Slots.Count == 0 ? 1f : 0f;
                }
                group.Slots.Add(slot);
                slotsByItem.Add(item, slot);
                groupsByButton.Add(button, group);
            }

            foreach (StackGroup group in groups)
                if (group.Slots.Count > 1)
                    group.Count = CreateCount(group);
            // A newly shown container snaps straight into place; a rebuild of the same one keeps
            // animating.
            Layout(!samePresentation);
        }

        /// <summary>
        /// The label is parented to the head slot, so it moves and fades with the head button. It
        /// is anchored and pivoted at the head's top-right corner, inset 2 units, in a 60×20 box.
        /// </summary>
        private TextMeshProUGUI CreateCount(StackGroup group)
        {
            var countObject = new GameObject("StackCount", typeof(RectTransform), typeof(TextMeshProUGUI));
            countObject.transform.SetParent(group.Slots[0].Rect, false);
            var label = countObject.GetComponent<TextMeshProUGUI>();
            if (camera.containerText != null)
                label.font = camera.containerText.font;
            label.text = "(x" + group.Slots.Count + ")";
            label.color = Color.white;
            label.outlineColor = Color.black;
            label.outlineWidth = 0.15f;
            label.fontSize = 14f;
            // Auto-sizing between 9 and 14 lets longer counts shrink to fit the box.
            label.enableAutoSizing = true;
            label.fontSizeMin = 9f;
            label.fontSizeMax = 14f;
            label.enableWordWrapping = false;
            label.alignment = TextAlignmentOptions.BottomRight;
            // The label must not take raycasts, or it would become the top hit and hide the head
            // button from HoveredGroup.
            label.raycastTarget = false;
            // The count is hidden while the stack is spread out.
            label.alpha = group.Expanded ? 0f : 1f;
            RectTransform rect = label.rectTransform;
            rect.anchorMin = rect.anchorMax = rect.pivot = Vector2.one;
            rect.anchoredPosition = new Vector2(-2, -2);
            rect.sizeDelta = new Vector2(60, 20);
            return label;
        }

        private void LateUpdate()
        {
            // Nothing happens unless the camera still shows this view's container and the
            // container menu is open.
            if (camera == null || container == null || camera.currentContainer != container
                || !camera.containerMenu.activeSelf) return;
            // When the module is switched off, the vanilla layout comes back and the view disables
            // itself.
            if (!QoLModuleManager.IsEnabled("qol_inv_stacking"))
            {
                Restore();
                return;
            }
            // After a change, the camera repopulates and this frame's layout is skipped. Animating
            // stale slots could touch destroyed buttons.
            if (ContentsChanged())
            {
                camera.RepopulateContainer();
                return;
            }

            StackGroup hovered = HoveredGroup();
            // A group about to be covered by an expanding stack obscures the
            // pointer, so vanilla UI queries can miss it even though the user
            // has not left its footprint. Pointer containment is therefore
            // geometric, not a raycast against the moving buttons.
            if (hovered == null)
                foreach (StackGroup group in groups)
                    if (group.Slots.Count > 1 && ContainsPointer(group))
                    {
                        hovered = group;
                        break;
                    }
            // When expansion is not allowed, nothing counts as hovered, so every stack collapses
            // once its delay has run out.
            if (!QoLModSettings.StackExpandAllowed())
                hovered = null;
            float now = Time.unscaledTime;
            // Once the cursor is over a stack or the container menu, cancel
            // the pending collapse delay.
            if (hovered != null || PointerInsideMenu())
                outsideSince = -1f;
            else if (outsideSince < 0f)
                outsideSince = now;
            // Example: the pointer leaves at 10.0 s, so from 10.5 s every group is closed, pinned
            // groups included.
            bool closed = outsideSince >= 0f && now - outsideSince >= CollapseDelay;
            // This is -1 when nothing is hovered, so no group can be pinned that frame.
            int hoverOrder = groups.IndexOf(hovered);
            for (int i = 0; i < groups.Count; i++)
            {
                StackGroup group = groups[i];
                if (closed)
                {
                    group.Expanded = false;
                    group.PinnedOpen = false;
                    continue;
                }
                // Single items have nothing to expand.
                if (group.Slots.Count < 2) continue;
                if (group == hovered)
                {
                    // While collapsed, Layout wrote the group's condition values onto the head's
                    // bar, so the head graphic is redrawn on opening.
                    if (!group.Expanded) group.Slots[0].Button.UpdateGraphic();
                    group.Expanded = true;
                    group.LastHovered = now;
                }
                else if (group.Expanded && i < hoverOrder)
                    group.PinnedOpen = true;
                else if (!group.PinnedOpen && now - group.LastHovered >= CollapseDelay)
                    group.Expanded = false;
            }
            Layout(false);
        }

        private bool PointerInsideMenu()
        {
            // A top raycast hit inside the container menu counts first. Failing that, the mouse is
            // tested against the menu's rect geometrically.
            if (raycasts.Count > 0 && raycasts[0].gameObject.transform.IsChildOf(camera.containerMenu.transform))
                return true;
            RectTransform root = camera.containerMenu.GetComponent<RectTransform>();
            Canvas canvas = GetComponentInParent<Canvas>();
            // For an overlay canvas, RectTransformUtility needs a null camera; other render modes
            // use the canvas's world camera.
            UnityEngine.Camera worldCamera = canvas != null
                && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            return root != null && RectTransformUtility.ScreenPointToLocalPointInRectangle(
                root, Input.mousePosition, worldCamera, out Vector2 point) && root.rect.Contains(point);
        }

        private bool ContentsChanged()
        {
            // A change in child count or order means items were added, removed or moved.
            if (container.transform.childCount != children.Length) return true;
            for (int i = 0; i < children.Length; i++)
                if (children[i] == null || container.transform.GetChild(i) != children[i]) return true;
            foreach (StackGroup group in groups)
                foreach (Slot slot in group.Slots)
                    if (slot.Item == null || slot.Button == null
                        || (slot.Item.id ?? string.Empty) != group.BaseId) return true;
            return false;
        }

        private StackGroup HoveredGroup()
        {
            EventSystem system = EventSystem.current;
            if (system == null) return null;
            // The PointerEventData is reused between frames and rebuilt only when the active
            // EventSystem changes.
            if (pointer == null || pointerEventSystem != system)
            {
                pointerEventSystem = system;
                pointer = new PointerEventData(system);
            }
            pointer.position = Input.mousePosition;
            raycasts.Clear();
            system.RaycastAll(pointer, raycasts);
            // Only the top UI result counts; a slot covered by another
            // element is not hovered.
            if (raycasts.Count == 0) return null;
            // GetComponentInParent lets a hit on a button's child graphic count for the button.
            InvButton button = raycasts[0].gameObject.GetComponentInParent<InvButton>();
            return button != null && groupsByButton.TryGetValue(button, out StackGroup group)
                ? group : null;
        }

        private bool ContainsPointer(StackGroup group)
        {
            // A top hit outside this view and outside the menu backdrop means another UI element
            // covers the pointer.
            if (raycasts.Count > 0)
            {
                Transform hit = raycasts[0].gameObject.transform;
                Transform menu = camera.containerMenu.transform;
                // A UI result outside this view and the container menu
                // backdrop means the pointer has left the stack.
                if (!hit.IsChildOf(transform) && hit != menu && hit != menu.Find("Image"))
                    return false;
            }

            Canvas canvas = GetComponentInParent<Canvas>();
            UnityEngine.Camera worldCamera = canvas != null
                && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
            // An expanded group tests all its slots. A collapsed one skips the head, which
            // HoveredGroup already raycasts, and tests only extra slots that are still fading
            // back.
            for (int i = group.Expanded ? 0 : 1; i < group.Slots.Count; i++)
            {
                Slot slot = group.Slots[i];
                // Fully faded or inactive slots are not part of the stack's footprint.
                if (slot.Alpha <= 0f || !slot.Button.gameObject.activeSelf) continue;
                if (RectTransformUtility.ScreenPointToLocalPointInRectangle(
                    slot.Rect, Input.mousePosition, worldCamera, out Vector2 point))
                {
                    // Item buttons do not cover the full 66px slot spacing;
                    // pad the bounds to bridge the gap.
                    Rect bounds = slot.Rect.rect;
                    // Padding each side by 3 widens the hit area by 6 units in each direction.
                    bounds.xMin -= 3f;
                    bounds.xMax += 3f;
                    bounds.yMin -= 3f;
                    bounds.yMax += 3f;
                    if (bounds.Contains(point)) return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Cells are handed out in order: each group's head takes one cell, an expanded group takes
        /// one more per extra slot, and a collapsed group's extra slots target the head's cell.
        /// Example: an open group of 3 uses cells 0 to 2, so the next head lands in cell 3 at
        /// (34.5, -100.5).
        /// </summary>
        private void Layout(bool immediate)
        {
            // When immediate is true, t = 1, so every value snaps to its target in one call.
            float t = immediate ? 1f : 1f - Mathf.Exp(-AnimationSpeed * Time.unscaledDeltaTime);
            int cell = 0;
            float bottom = 0f;
            foreach (StackGroup group in groups)
            {
                Vector2 headPosition = PositionAt(cell);
                float total = 0f, worst = float.PositiveInfinity;
                for (int i = 0; i < group.Slots.Count; i++)
                {
                    Slot slot = group.Slots[i];
                    total += slot.Item.condition;
                    worst = Mathf.Min(worst, slot.Item.condition);
                    bool visible = i == 0 || group.Expanded;
                    slot.Target = visible ? PositionAt(cell++) : headPosition;
                    slot.Position = Vector2.Lerp(slot.Position, slot.Target, t);
                    // Positions within 0.1 units (squared distance 0.01) snap to the target so the
                    // ease finishes exactly.
                    if ((slot.Position - slot.Target).sqrMagnitude < .01f) slot.Position = slot.Target;
                    slot.Alpha = Mathf.Lerp(slot.Alpha, visible ? 1f : 0f, t);
                    if (Mathf.Abs(slot.Alpha - (visible ? 1f : 0f)) < .01f) slot.Alpha = visible ? 1f : 0f;
                    slot.Rect.anchoredPosition = slot.Position;
                    slot.Canvas.alpha = slot.Alpha;
                    // A visible extra slot takes clicks only once it is at least 0.9 opaque; the
                    // head always does.
                    slot.Canvas.blocksRaycasts = visible ? i == 0 || slot.Alpha >= .9f : slot.Alpha > 0f;
                    slot.Canvas.interactable = slot.Canvas.blocksRaycasts;
                    // A button becoming visible again is redrawn before it is reactivated.
                    if (visible && !slot.Button.gameObject.activeSelf) slot.Button.UpdateGraphic();
                    slot.Button.gameObject.SetActive(visible || slot.Alpha > 0f);
                    // The bottom extent counts both where visible slots are and where they are
                    // going, so MaxScroll already covers a stack that is still opening.
                    if (visible || slot.Alpha > 0f) bottom = Mathf.Max(bottom, Origin.y - slot.Position.y);
                    if (visible) bottom = Mathf.Max(bottom, Origin.y - slot.Target.y);
                }
                if (group.Count != null)
                {
                    if (!group.Expanded)
                    {
                        InvButton button = group.Slots[0].Button;
                        // The collapsed head shows the group's mean condition and colours the bar
                        // by the worst one. Example: conditions 1.0, 0.5 and 0.0 give a fill of
                        // 0.5 and the colour for 0.0.
                        button.itemCond.fillAmount = total / group.Slots.Count;
                        button.itemCond.color = PlayerCamera.ConditionToColor(worst);
                    }
                    group.Count.alpha = Mathf.Lerp(group.Count.alpha, group.Expanded ? 0f : 1f, t);
                }
            }
            MaxScroll = Mathf.Max(0f, bottom - 264f);
        }

        /// <summary>
        /// Index to cell, row by row. Example: index 4 is column 1, row 1, giving (100.5, -100.5).
        /// </summary>
        private static Vector2 PositionAt(int index)
            => Origin + new Vector2(index % Columns * SlotSpacing, -(index / Columns) * SlotSpacing);

        private void Restore()
        {
            // Hand controlled positions and item-button occupancy back to the
            // untouched inventory layout.
            foreach (StackGroup group in groups)
            {
                if (group.Count != null)
                    UnityEngine.Object.Destroy(group.Count.gameObject);
                foreach (Slot slot in group.Slots)
                {
                    if (slot.Button == null) continue;
                    slot.Rect.anchoredPosition = slot.OriginalPosition;
                    slot.Canvas.alpha = 1f;
                    slot.Canvas.blocksRaycasts = true;
                    slot.Canvas.interactable = true;
                    slot.Button.gameObject.SetActive(true);
                    slot.Button.UpdateGraphic();
                    // The CanvasGroup was added in Rebuild and is removed here so the button no
                    // longer carries it.
                    UnityEngine.Object.Destroy(slot.Canvas);
                }
            }
            enabled = false;
        }

        /// <summary>
        /// State is kept only when the component is still enabled and the same container menu is
        /// open. Any other disable drops the groups.
        /// </summary>
        private void OnDisable()
        {
            if (enabled && camera != null && camera.currentContainer == container
                && camera.containerMenu != null && camera.containerMenu.activeSelf) return;
            ClearState();
        }

        /// <summary>
        /// This clears only the bookkeeping. It does not move buttons or remove labels and
        /// CanvasGroups; that is Restore's job.
        /// </summary>
        private void ClearState()
        {
            groups.Clear();
            groupsById.Clear();
            slotsByItem.Clear();
            groupsByButton.Clear();
            children = Array.Empty<Transform>();
            raycasts.Clear();
            container = null;
            outsideSince = -1f;
            MaxScroll = 0f;
        }
    }
    /// <summary>
    /// Adds drag-and-drop transfer between vanilla Container items. Vanilla
    /// swaps an item with the containing container when dropped on it.
    /// </summary>
    internal class ContainerTransferPatcher
    {
        private static BepInEx.Logging.ManualLogSource Logger;

        /// <summary>
        /// PatchAll on this type applies the attributed prefix below under its own Harmony id.
        /// </summary>
        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new HarmonyLib.Harmony("org.bepinex.plugins.qol.containertransfer");
            harmony.PatchAll(typeof(ContainerTransferPatcher));
        }

        /// <summary>
        /// Returning true lets vanilla run. Returning false skips it, with __result reporting the
        /// action as handled.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(PlayerCamera), "TryPerformInventoryAction")]
        [HarmonyLib.HarmonyPrefix]
        private static bool TryPerformInventoryAction_Prefix(
            PlayerCamera __instance, RaycastResult hit,
            List<RaycastResult> uiCasts, ref bool __result)
        {
            // Without the expanddesc bind held, drops behave as in vanilla.
            if (!ModKeybinds.VanillaBindHeld("expanddesc"))
                return true;

            InvButton hitButton = hit.gameObject.GetComponent<InvButton>();
            // The drop must land on an inventory button that overlaps the current UI hits.
            if (hitButton == null || !hitButton.Overlaps(uiCasts))
                return true;

            Item dragged = __instance.dragItem;
            Item target = hitButton.GetItem();
            // Dropping an item on itself is left to vanilla.
            if (dragged == target) return true;

            Container moveSource = dragged.GetComponent<Container>();
            Container targetContainer = target.GetComponent<Container>();
            // The transfer happens only when both the dragged item and the target are containers.
            if (moveSource == null || targetContainer == null) return true;

            // The action counts as handled even if nothing fits, so vanilla's behaviour never runs
            // for this drop.
            __result = true;
            var moved = new List<Item>();
            // The items are copied into a list first, because moving them changes the source's
            // children while they are being enumerated.
            foreach (Transform child in moveSource.transform)
            {
                Item item = child.GetComponent<Item>();
                if (item != null) moved.Add(item);
            }

            bool anyMoved = false;
            foreach (Item child in moved)
                if (targetContainer.CanHoldItem(child))
                {
                    moveSource.UnloadItem(child, null);
                    targetContainer.LoadItem(child);
                    anyMoved = true;
                }

            if (anyMoved)
            {
                __instance.PlayBackpackSound();
                // The open container view is refreshed only if it shows one of the two containers.
                if (__instance.currentContainer == moveSource || __instance.currentContainer == targetContainer)
                    __instance.RepopulateContainer();
                hitButton.UpdateGraphic();
            }
            else
                __instance.PlayUISound(PlayerCamera.UISoundType.INV_NO, 1f);
            return false;
        }
    }
}
