/*
 * Handles the quick-stash keybind: it finds the item under the mouse and moves it onto the player
 * in one step. The target is found first among UI raycast hits (item labels, inventory buttons),
 * then through a physics point test on the "Item" layer, and items behind ground are rejected.
 * Shift on a non-wearable sends the item to the first free slot from 0 to 5. Otherwise
 * TryQuickStash tries, in order, equipping a wearable, loading the item into the best carried
 * container, and taking the first free slot. Three frame-number fields coordinate with the
 * multiplayer layer: they stop the same keypress being handled twice in a frame and keep the ping
 * radial closed for that frame and the next.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal class QuickStashPatcher
    {
        /// <summary>
        /// Set by GetItemUnderMouse to record why a lookup returned what it did. The value is not
        /// read after the lookup returns.
        /// </summary>
        private enum MiddleClickTargetState
        {
            Clear,
            Item,
            LineOfSightBlocked,
        }

        /// <summary>
        /// An item with this ID is never placed into slot 0; see ShouldSkipSlotForQuickStash.
        /// </summary>
        private const string LightbulbItemId = "lightbulb";
        /// <summary>
        /// Harmony ID that the late postfixes order themselves after.
        /// </summary>
        private const string MultiplayerHarmonyId = "CasualtiesMP";

        private static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// Container item IDs in stash preference order. The position in this array is the primary
        /// sort key in TryMoveToBestContainer.
        /// </summary>
        private static readonly string[] StashPriorityIds = { "bandolier", "belt", "traumarig", "medkit", "materialpouch" };

        /// <summary>
        /// Last frame in which the ping radial is forced closed. It is -1 until the first
        /// suppression.
        /// </summary>
        private static int suppressRadialThroughFrame = -1;
        /// <summary>
        /// Last frame in which ShouldSuppressMultiplayerPointPingNow reports true.
        /// </summary>
        private static int suppressMultiplayerPointPingThroughFrame = -1;
        /// <summary>
        /// Frame number of the last successful quick stash. It lets the Update postfix and the
        /// multiplayer pre-ping hook skip a keypress the other one already handled that frame.
        /// </summary>
        private static int handledQuickStashInputFrame = -1;

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;

            var harmony = new HarmonyLib.Harmony("org.bepinex.plugins.qol.quickstash");
            harmony.PatchAll(typeof(QuickStashPatcher));
        }

        /// <summary>
        /// Runs first among PlayerCamera.Update postfixes. It is skipped while dead, while paused
        /// (timeScale 0) or while dragging an item.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        private static void Update_Postfix(PlayerCamera __instance)
        {
            if (__instance.body == null || !__instance.body.alive || Time.timeScale == 0f || __instance.dragItem != null)
                return;

            if (ModKeybinds.GetActionDown("quickstash") && handledQuickStashInputFrame != Time.frameCount)
                TryHandleQuickStashInput(__instance, true);
        }

        /// <summary>
        /// Ordered after the multiplayer patches and at last priority, so a radial they open during
        /// this frame is closed after them.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        [HarmonyAfter(MultiplayerHarmonyId)]
        [HarmonyPriority(Priority.Last)]
        private static void Update_Postfix_AfterMp(PlayerCamera __instance)
        {
            if (IsRadialSuppressionActive())
                ForceCloseRadialPing(__instance);
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleWhileDragging")]
        [HarmonyPostfix]
        [HarmonyAfter(MultiplayerHarmonyId)]
        [HarmonyPriority(Priority.Last)]
        private static void HandleWhileDragging_Postfix(PlayerCamera __instance)
        {
            if (IsRadialSuppressionActive())
                ForceCloseRadialPing(__instance);
        }

        [HarmonyPatch(typeof(PlayerCamera), "LateUpdate")]
        [HarmonyPostfix]
        [HarmonyAfter(MultiplayerHarmonyId)]
        [HarmonyPriority(Priority.Last)]
        private static void LateUpdate_Postfix(PlayerCamera __instance)
        {
            if (IsRadialSuppressionActive())
                ForceCloseRadialPing(__instance);
        }

        /// <summary>
        /// Returns true when the keypress is consumed by quick stash, either earlier in this frame
        /// or now. Returns false without acting when multiplayer is inactive or the key is not
        /// down.
        /// </summary>
        internal static bool TryHandleQuickStashBeforeMultiplayerPing()
        {
            // Makes sure the multiplayer compatibility state is set up before IsActive is read.
            MultiplayerCompat.EnsureInitializedForRuntime();
            if (!MultiplayerCompat.IsActive || PlayerCamera.main == null || !ModKeybinds.GetActionDown("quickstash"))
                return false;

            if (handledQuickStashInputFrame == Time.frameCount)
                return true;

            return TryHandleQuickStashInput(PlayerCamera.main, true);
        }

        /// <summary>
        /// Shared handler for both entry points. It returns whether an item was moved.
        /// </summary>
        private static bool TryHandleQuickStashInput(PlayerCamera cam, bool suppressPingOnSuccess)
        {
            if (cam == null || cam.body == null || !cam.body.alive || Time.timeScale == 0f || cam.dragItem != null)
                return false;

            Item hoveredItem = GetItemUnderMouse(cam, out MiddleClickTargetState targetState);
            if (hoveredItem == null)
                return false;

            // If the multiplayer layer refuses the move, the error sound plays and nothing
            // changes.
            if (!MultiplayerCompat.CanMoveItemNow(hoveredItem))
            {
                cam.PlayUISound(PlayerCamera.UISoundType.error, 1f);
                return false;
            }

            bool success;
            bool quickStashShiftHeld = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // The move runs inside the scope returned by BeginInventoryMutation, which is disposed
            // when the block ends, including on exceptions.
            using (MultiplayerCompat.BeginInventoryMutation(cam.body))
            {
                // Shift sends non-wearables to a fixed slot. Wearables always take the
                // TryQuickStash route, even with shift held.
                success = quickStashShiftHeld && !hoveredItem.Stats.wearable
                    ? TryQuickStashToSlot(cam, hoveredItem)
                    : TryQuickStash(cam, hoveredItem);
            }

            if (success)
            {
                handledQuickStashInputFrame = Time.frameCount;
                if (suppressPingOnSuccess)
                {
                    // The radial is only force-closed when it was not already open and no
                    // container menu is showing.
                    if (!cam.radialOpen && !cam.containerMenu.activeSelf)
                        SuppressMpRadialPing(cam);

                    // Max keeps any later deadline already set. A success on frame 100 suppresses
                    // point pings through frame 101.
                    suppressMultiplayerPointPingThroughFrame = Mathf.Max(
                        suppressMultiplayerPointPingThroughFrame,
                        Time.frameCount + 1);
                }
            }

            return success;
        }

        private static bool TryQuickStashToSlot(PlayerCamera cam, Item item)
        {
            if (item == null)
                return false;

            var body = cam.body;
            // Fixed slots 0 to 5. Indexes past body.slots.Length are skipped, and a lightbulb
            // never goes to slot 0. Slots that cannot pick up, and non-hand slots for hands-only items, are skipped.
            foreach (int slot in new[] { 0, 1, 2, 3, 4, 5 })
            {
                // For example, a lightbulb with slot 0 empty, slot 1 occupied and slot 2 free,
                // able to pick up and a hand slot, goes to slot 2.
                if (slot >= body.slots.Length || ShouldSkipSlotForQuickStash(item, slot) || body.GetItem(slot) != null
                    || !body.slots[slot].canPickUp || (item.Stats.onlyHoldInHands && !body.slots[slot].isHand))
                    continue;

                // The item is detached from its current container, hand or wear slot before
                // PickUpItem places it.
                ReleaseFromHolder(body, item);

                body.PickUpItem(item, slot);
                MultiplayerCompat.MarkItemMoved(item, true);

                // An open container view is rebuilt so it no longer lists the moved item.
                if (cam.containerMenu.activeSelf && cam.currentContainer != null)
                    cam.RepopulateContainer();
                cam.UpdateWearables();
                cam.PlayUISound(PlayerCamera.UISoundType.pickup1, 1f);
                return true;
            }

            cam.PlayUISound(PlayerCamera.UISoundType.error, 1f);
            return false;
        }

        private static Item GetItemUnderMouse(PlayerCamera cam, out MiddleClickTargetState targetState)
        {
            targetState = MiddleClickTargetState.Clear;

            // UI raycast at the current mouse position. Hits are checked in the order RaycastAll
            // returns them.
            var pointerData = new PointerEventData(EventSystem.current)
            {
                position = Input.mousePosition
            };

            List<RaycastResult> results = new();
            EventSystem.current.RaycastAll(pointerData, results);

            foreach (var result in results)
            {
                // The first item-label hit ends the search whatever the outcome. A label with no
                // item, an item behind ground or a failed pickup check all return null, without
                // falling back to the world test.
                if (result.gameObject.TryGetComponent(out ItemLabel label))
                {
                    var item = label.refItem;
                    if (item == null)
                        return null;

                    targetState = MiddleClickTargetState.Item;

                    bool canSelect = cam.body.DoPickupCheck(item, false);

                    if (IsLineOfSightBlocked(cam.body, item))
                    {
                        targetState = MiddleClickTargetState.LineOfSightBlocked;
                        return null;
                    }
                    if (!canSelect)
                        return null;
                    return item;
                }

                // An inventory button with no item does not end the search; the next hit is tried.
                if (result.gameObject.TryGetComponent(out InvButton invButton))
                {
                    var item = invButton.GetItem();
                    if (item != null)
                    {
                        targetState = MiddleClickTargetState.Item;
                        return item;
                    }
                }
            }

            // With no usable UI hit, the code looks for an item collider at the mouse's world
            // position. The Item component may sit on the collider or on one of its parents.
            var mouseWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            var hit = Physics2D.OverlapPoint(new Vector2(mouseWorldPos.x, mouseWorldPos.y), LayerMask.GetMask("Item"));
            if (hit != null)
            {
                var item = hit.GetComponent<Item>() ?? hit.GetComponentInParent<Item>();
                if (item != null)
                {
                    targetState = MiddleClickTargetState.Item;

                    bool canSelect = cam.body.DoPickupCheck(item, false);

                    if (IsLineOfSightBlocked(cam.body, item))
                    {
                        targetState = MiddleClickTargetState.LineOfSightBlocked;
                        return null;
                    }
                    if (canSelect)
                        return item;
                }
            }

            return null;
        }

        /// <summary>
        /// True only while multiplayer is active, during the frame of a successful stash and the
        /// frame after it.
        /// </summary>
        internal static bool ShouldSuppressMultiplayerPointPingNow()
        {
            return MultiplayerCompat.IsActive &&
                   Time.frameCount <= suppressMultiplayerPointPingThroughFrame;
        }

        /// <summary>
        /// World-only variant of the lookup that ignores UI. It passes true to DoPickupCheck, where
        /// the stash path passes false. It returns false when there is no camera or body.
        /// </summary>
        internal static bool TryGetPickupableWorldItemUnderMouse(PlayerCamera cam, out Item item)
        {
            item = null;
            if (cam == null || cam.body == null || Camera.main == null)
                return false;

            var mouseWorldPos = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            var hit = Physics2D.OverlapPoint(new Vector2(mouseWorldPos.x, mouseWorldPos.y), LayerMask.GetMask("Item"));
            item = hit == null ? null : hit.GetComponent<Item>() ?? hit.GetComponentInParent<Item>();

            return item != null &&
                   !IsLineOfSightBlocked(cam.body, item) &&
                   cam.body.DoPickupCheck(item, true);
        }

        private static bool IsLineOfSightBlocked(Body body, Item item)
        {
            if (body == null || item == null)
                return false;

            // An item held by the body, or inside a container the body is holding, is never
            // treated as blocked.
            if (body.HoldingItem(item) || item.ParentContainer() && body.HoldingItem(item.ParentContainer().GetComponent<Item>()))
                return false;

            // A parented item uses its transform position. A loose item uses the centre of its
            // collider bounds.
            Vector2 itemPos = item.transform.parent ? item.transform.position : item.GetComponent<Collider2D>().bounds.center;
            bool blocked = Physics2D.Linecast(body.transform.position, itemPos, LayerMask.GetMask("Ground"));

            // If the item's own point lies inside ground, it counts as visible. Otherwise the
            // linecast would always hit the ground that contains the item.
            if (blocked && Physics2D.OverlapPoint(itemPos, LayerMask.GetMask("Ground")))
                blocked = false;
            return blocked;
        }

        private static bool TryQuickStash(PlayerCamera cam, Item item)
        {
            if (item == null)
                return false;

            var body = cam.body;

            // Stashing the container whose menu is currently open is refused, silently and without
            // a sound.
            if (item.GetComponent<Container>() != null && cam.currentContainer == item.GetComponent<Container>())
                return false;

            Container itemContainer = item.GetComponent<Container>();
            if (item.Stats.wearable)
            {
                if (TryEquipWearable(cam, item))
                {
                    cam.PlayUISound(PlayerCamera.UISoundType.pickup1, 1f);
                    return true;
                }

                // A wearable that could not be worn can go into a carried container only if it is
                // not a container holding items.
                if (itemContainer == null || itemContainer.itemCount == 0)
                {
                    if (TryMoveToBestContainer(cam, item))
                        return true;
                }

                cam.PlayUISound(PlayerCamera.UISoundType.error, 1f);
                return false;
            }

            // A non-wearable container that holds items only ever goes to a free slot, never into
            // another container.
            if (itemContainer != null && itemContainer.itemCount > 0)
            {
                if (TryMoveToSlot(cam, item))
                {
                    cam.PlayUISound(PlayerCamera.UISoundType.pickup1, 1f);
                    return true;
                }
                else
                {
                    cam.PlayUISound(PlayerCamera.UISoundType.error, 1f);
                    return false;
                }
            }

            // TryMoveToBestContainer plays its own sound, so no extra sound plays here.
            if (TryMoveToBestContainer(cam, item))
                return true;

            int? firstEmptySlot = FirstEmptyQuickStashSlot(body, item);
            if (firstEmptySlot != null)
            {
                ReleaseFromHolder(body, item);

                body.PickUpItem(item, firstEmptySlot.Value);
                MultiplayerCompat.MarkItemMoved(item, true);
                cam.PlayUISound(PlayerCamera.UISoundType.pickup1, 1f);
                return true;
            }

            cam.PlayUISound(PlayerCamera.UISoundType.error, 1f);
            return false;
        }

        private static bool TryEquipWearable(PlayerCamera cam, Item item)
        {
            var body = cam.body;

            // Fails when the item's wear slot is already taken.
            if (!item.Stats.wearable || body.GetWearableBySlotID(item.Stats.wearSlotId) != null)
                return false;

            body.WearWearable(item);
            // Checks that the item actually ended up in its wear slot after WearWearable before
            // reporting success.
            if (body.GetWearableBySlotID(item.Stats.wearSlotId) != item)
                return false;

            MultiplayerCompat.MarkItemMoved(item, true);
            cam.UpdateWearables();
            if (cam.containerMenu.activeSelf && cam.currentContainer != null)
                cam.RepopulateContainer();

            return true;
        }

        private static bool TryMoveToBestContainer(PlayerCamera cam, Item item)
        {
            var body = cam.body;

            // Collects containers from items in body slots and from worn items, skipping the moved
            // item itself. Each must accept the item and be movable under multiplayer rules.
            List<Container> possibleContainers = new();
            for (int i = 0; i < body.slots.Length; i++)
            {
                var slotItem = body.GetItem(i);
                if (slotItem != null && slotItem != item)
                {
                    var slotContainer = slotItem.GetComponent<Container>();
                    if (slotContainer && slotContainer.CanHoldItem(item) && CanUseContainerForMp(slotContainer))
                        possibleContainers.Add(slotContainer);
                }
            }

            foreach (var wearable in body.GetAllWearables())
            {
                if (wearable != item)
                {
                    var wearableContainer = wearable.GetComponent<Container>();
                    if (wearableContainer && wearableContainer.CanHoldItem(item) && CanUseContainerForMp(wearableContainer))
                        possibleContainers.Add(wearableContainer);
                }
            }

            if (possibleContainers.Count == 0)
                return false;

            // The lowest StashPriority wins, then the lower encumberanceMult, then the lower
            // maxWeightPerItem. For example, a belt (index 1) beats an unlisted backpack (index
            // 5). Between two unlisted containers, the one with the smaller encumberanceMult wins.
            var targetContainer = possibleContainers
                .OrderBy(StashPriority)
                .ThenBy(c => c.encumberanceMult)
                .ThenBy(c => c.maxWeightPerItem)
                .First();
            ReleaseFromHolder(body, item);

            // The item is moved to the container's position before LoadItem is called.
            item.transform.position = targetContainer.transform.position;
            targetContainer.LoadItem(item);
            MultiplayerCompat.MarkItemMoved(item, true);

            cam.PlayBackpackSound();

            if (cam.containerMenu.activeSelf && cam.currentContainer != null)
                cam.RepopulateContainer();
            cam.UpdateWearables();

            return true;
        }

        /// <summary>
        /// Releases the item from its current container, hand or worn slot before it is placed
        /// elsewhere.
        /// </summary>
        private static void ReleaseFromHolder(Body body, Item item)
        {
            // A root-level item is left as it is. Otherwise the first matching holder is released:
            // the parent container, then the body's hand, then the wear slot.
            if (item.transform.parent != null)
            {
                var oldContainer = item.transform.parent.GetComponent<Container>();
                if (oldContainer)
                    oldContainer.UnloadItem(item);
                else if (body.HoldingItem(item))
                    body.DropItem(item);
                else if (item.Stats.wearable && body.GetWearableBySlotID(item.Stats.wearSlotId) == item)
                    body.DropWearable(item);
            }
        }

        private static int StashPriority(Container container)
        {
            var item = container.GetComponent<Item>();
            int index = item != null ? Array.IndexOf(StashPriorityIds, item.id) : -1;
            // Unlisted containers, and containers with no Item component, get
            // StashPriorityIds.Length (5), which places them after every listed ID. For example,
            // "medkit" returns 3.
            return index < 0 ? StashPriorityIds.Length : index;
        }

        /// <summary>
        /// Plays no sound itself; TryQuickStash plays pickup or error based on the result.
        /// </summary>
        private static bool TryMoveToSlot(PlayerCamera cam, Item item)
        {
            var body = cam.body;

            int? firstEmptySlot = FirstEmptyQuickStashSlot(body, item);
            if (firstEmptySlot != null)
            {
                ReleaseFromHolder(body, item);

                body.PickUpItem(item, firstEmptySlot.Value);
                MultiplayerCompat.MarkItemMoved(item, true);

                if (cam.containerMenu.activeSelf && cam.currentContainer != null)
                    cam.RepopulateContainer();
                cam.UpdateWearables();

                return true;
            }

            return false;
        }

        private static int? FirstEmptyQuickStashSlot(Body body, Item item)
        {
            // Unlike the shift path, this scans every slot the body has, not only slots 0 to 5.
            for (int i = 0; i < body.slots.Length; i++)
            {
                if (ShouldSkipSlotForQuickStash(item, i) || body.HoldingItem(i) || !body.slots[i].canPickUp)
                    continue;

                // Hands-only items accept only hand slots. Any other item takes the first eligible
                // slot.
                if (!item.Stats.onlyHoldInHands || body.slots[i].isHand)
                    return i;
            }

            // Null means no slot qualifies.
            return null;
        }

        private static bool ShouldSkipSlotForQuickStash(Item item, int slot)
        {
            return slot == 0 && item != null && item.id == LightbulbItemId;
        }

        private static bool CanUseContainerForMp(Container container)
        {
            if (container == null)
                return false;

            var containerItem = container.GetComponent<Item>();
            // A container that is not attached to an Item is allowed without a multiplayer check.
            return containerItem == null || MultiplayerCompat.CanMoveItemNow(containerItem);
        }

        private static void SuppressMpRadialPing(PlayerCamera cam)
        {
            if (cam == null || !MultiplayerCompat.IsActive)
                return;

            // Extends the suppression through the next frame, so the late postfixes keep closing
            // the radial if it reopens then.
            suppressRadialThroughFrame = Mathf.Max(suppressRadialThroughFrame, Time.frameCount + 1);
            ForceCloseRadialPing(cam);
        }

        private static bool IsRadialSuppressionActive()
        {
            return Time.frameCount <= suppressRadialThroughFrame && MultiplayerCompat.IsActive;
        }

        private static void ForceCloseRadialPing(PlayerCamera cam)
        {
            if (cam == null)
                return;

            cam.radialOpen = false;
            if (cam.radialCircle != null)
                cam.radialCircle.enabled = false;
            if (cam.radialMenu != null)
            {
                // The menu is scaled down to 0.01 and deactivated in addition to clearing
                // radialOpen and the circle.
                cam.radialMenu.localScale = Vector3.one * 0.01f;
                cam.radialMenu.gameObject.SetActive(false);
            }
        }
    }
}
