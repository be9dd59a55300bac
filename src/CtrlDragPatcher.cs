/*
 * Harmony prefixes on PlayerCamera's inventory, world and special-UI actions take over certain
 * drag gestures while a modifier is held, and otherwise return true so the game's own code runs.
 * With the expand-description bind held, dropping one liquid container on another pours liquid
 * between them. With the inventoryinteraction action held, container items swap places, or the
 * dragged item is loaded into a target container or the open container. Each swap records both
 * items' locations with GetItemLocation, checks them both ways with CanPlaceAtLocation, and
 * detaches both items before placing either one. A separate prefix empties a held liquid container
 * when it is dropped on the camera's drain object.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QoL_Unknown
{
    /// <summary>
    /// The class-level attribute lets PatchAll(typeof(CtrlDragPatcher)) find each method-level
    /// HarmonyPatch below.
    /// </summary>
    [HarmonyPatch]
    class CtrlDragPatcher
    {
        private static ManualLogSource Logger;
        /// <summary>
        /// Makes Initialize patch only once, however many times it is called.
        /// </summary>
        private static bool initialized = false;

        // Snapshot item location state for swap/placement logic
        private enum LocationKind { BodySlot, Wearable, Container, Unknown }
        /// <summary>
        /// Records where an item was before a move. Only the field that matches kind is set, and
        /// the others keep their default values.
        /// </summary>
        private struct ItemLocation
        {
            public LocationKind kind;
            public int slotIndex; // For BodySlot
            public Container container; // For Container
            public string wearSlotId; // For Wearable
        }

        /// <summary>
        /// The first call stores the logger and patches every Harmony-annotated method in this
        /// class under one Harmony id. Later calls return at once.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            if (initialized)
                return;
            initialized = true;
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.liquidquicktransfer");
            harmony.PatchAll(typeof(CtrlDragPatcher));
        }

        // ----------------------------------------------------------------
        // Liquid transfer ONLY when EXPAND DESC key held
        // ----------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerCamera), "TryPerformInventoryAction")]
        [HarmonyPrefix]
        static bool ShiftDrag_Prefix(PlayerCamera __instance,
            RaycastResult hit,
            System.Collections.Generic.List<RaycastResult> uiCasts,
            ref bool __result)
        {
            // When a Harmony prefix returns true, the game's original method still runs. So every
            // early exit here leaves the game's behaviour unchanged.
            if (!ModKeybinds.VanillaBindHeld("expanddesc")) return true;

            InvButton invButton = hit.gameObject.GetComponent<InvButton>();
            // Acts only when the ray hit an inventory button that overlaps the current UI
            // raycasts.
            if (invButton == null || !invButton.Overlaps(uiCasts)) return true;

            Item dragItem = __instance.dragItem;
            Item targetItem = invButton.GetItem();

            // Dropping an item on itself or on an empty button falls through to the game.
            if (dragItem == null || targetItem == null || dragItem == targetItem) return true;

            WaterContainerItem dragWater = dragItem.GetComponent<WaterContainerItem>();
            WaterContainerItem targetWater = targetItem.GetComponent<WaterContainerItem>();
            Container dragContainer = dragItem.GetComponent<Container>();
            Container targetContainer = targetItem.GetComponent<Container>();

            // Liquid transfer: drag source pours into target
            if (dragWater != null && targetWater != null && dragWater.CurrentTotal > 0f && targetWater.SpaceLeft > 0f)
            {
                // Moves no more than the source holds and the target can take. For example, 3
                // units in the source and 1.5 free in the target moves 1.5.
                float amount = Mathf.Min(dragWater.CurrentTotal, targetWater.SpaceLeft);
                // Both items must sync before any liquid moves. If either fails, the action is
                // denied and reported as not performed, and no liquid is touched.
                if (!MultiplayerCompat.TryEnsureItemSync(targetItem) || !MultiplayerCompat.TryEnsureItemSync(dragItem))
                {
                    __instance.PlayUISound(PlayerCamera.UISoundType.Deny);
                    __result = false;
                    return false;
                }
                // The target is passed first and the source second.
                __instance.body.CombineLiquids(targetWater, dragWater, amount);
                // A failed announce only plays the deny sound. The local transfer has already
                // happened and is still reported as a success.
                if (!MultiplayerCompat.TryAnnounceLiquidTransfer(__instance.body, targetItem, dragItem, amount))
                {
                    __instance.PlayUISound(PlayerCamera.UISoundType.Deny);
                }
                // Redraws the target button so it shows the new contents.
                invButton.UpdateGraphic();
                __result = true;
                return false;
            }

            // Container onto container: let the game handle it if any contained item fits, otherwise swallow the action
            if (dragContainer != null && targetContainer != null)
            {
                // Only the direct children of the dragged container are checked.
                foreach (Transform child in dragContainer.transform)
                {
                    if (child.TryGetComponent<Item>(out Item item) && targetContainer.CanHoldItem(item))
                    {
                        // At least one contained item fits, so the game's own
                        // container-on-container action runs.
                        return true;
                    }
                }
                // Nothing fits, so this reports success but skips the original, and the drop does
                // nothing.
                __result = true;
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------
        // Ctrl+drag work
        // ----------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerCamera), "TryPerformInventoryAction")]
        [HarmonyPrefix]
        static bool CtrlDrag_Prefix(PlayerCamera __instance,
            RaycastResult hit,
            System.Collections.Generic.List<RaycastResult> uiCasts,
            ref bool __result)
        {
            // Everything in this prefix needs the inventoryinteraction action. Without it, the
            // game runs as normal.
            if (!ModKeybinds.GetAction("inventoryinteraction")) return true;

            InvButton invButton = hit.gameObject.GetComponent<InvButton>();
            if (invButton == null || !invButton.Overlaps(uiCasts)) return true;

            Item dragItem = __instance.dragItem;
            Item targetItem = invButton.GetItem();

            if (dragItem == null || targetItem == null || dragItem == targetItem) return true;

            Body body = __instance.body;
            // Liquid holders count as containers here, so a water container can swap places with a
            // Container item.
            bool dragIsContainer = (dragItem.GetComponent<Container>() != null) || (dragItem.GetComponent<WaterContainerItem>() != null);
            bool targetIsContainer = (targetItem.GetComponent<Container>() != null) || (targetItem.GetComponent<WaterContainerItem>() != null);

            // Swap only for container items
            if (dragIsContainer && targetIsContainer)
            {
                var dragLoc = GetItemLocation(body, dragItem);
                var targetLoc = GetItemLocation(body, targetItem);

                // An item found in none of the known places cannot be put back, so the swap is
                // denied.
                if (dragLoc.kind == LocationKind.Unknown || targetLoc.kind == LocationKind.Unknown)
                {
                    __instance.PlayUISound(PlayerCamera.UISoundType.Deny);
                    __result = false;
                    return false;
                }

                // Both directions are checked before anything moves, so this path never leaves a
                // swap half done.
                if (!CanPlaceAtLocation(dragItem, targetLoc) || !CanPlaceAtLocation(targetItem, dragLoc))
                {
                    __instance.PlayUISound(PlayerCamera.UISoundType.Deny);
                    __result = false;
                    return false;
                }

                // Same body-slot: preserve in-place/order behavior from original swap.
                if (dragLoc.kind == LocationKind.BodySlot && targetLoc.kind == LocationKind.BodySlot)
                {
                    // Two body slots swap through the body directly, not by dropping and picking
                    // up.
                    body.SwapSlots(dragLoc.slotIndex, targetLoc.slotIndex);
                }
                else
                {
                    // Both items are detached first, so each original spot is empty before the
                    // other item is placed into it.
                    DetachItem(body, dragItem);
                    DetachItem(body, targetItem);
                    PlaceAtLocation(body, dragItem, targetLoc);
                    PlaceAtLocation(body, targetItem, dragLoc);
                }
                __instance.PlayBackpackSound();
                RefreshUI(__instance);
                __result = true;
                return false;
            }

            // Otherwise: insert drag item into target container
            Container targetContainer = targetItem.GetComponent<Container>();
            // In the non-swap case, only a real Container can take the item, and it must accept
            // it.
            if (targetContainer != null && targetContainer.CanHoldItem(dragItem))
            {
                var dragLoc = GetItemLocation(body, dragItem);
                // The location only confirms that the item is somewhere DetachItem can take it
                // from.
                if (dragLoc.kind == LocationKind.Unknown)
                {
                    __instance.PlayUISound(PlayerCamera.UISoundType.Deny);
                    __result = false;
                    return false;
                }
                DetachItem(body, dragItem);
                targetContainer.LoadItem(dragItem);
                __instance.PlayBackpackSound();
                RefreshUI(__instance);
                __result = true;
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------
        // PLACE task + RMB target container
        // ----------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerCamera), "TryPerformWorldActions")]
        [HarmonyPrefix]
        static bool WorldActions_Prefix(PlayerCamera __instance)
        {
            // This is the world-side version of CtrlDrag_Prefix and uses the same gate. It has no
            // __result, so returning false just skips the game's world action.
            if (!ModKeybinds.GetAction("inventoryinteraction")) return true;

            Item dragItem = __instance.dragItem;
            if (dragItem == null) return true;

            Body body = __instance.body;
            // Camera.main is needed to turn the mouse position into a world position.
            Camera cam = Camera.main;
            if (body == null || cam == null) return true;

            bool dragIsContainer = (dragItem.GetComponent<Container>() != null) || (dragItem.GetComponent<WaterContainerItem>() != null);

            // Swap if hovering over an existing world item
            Collider2D hit = Physics2D.OverlapPoint(cam.ScreenToWorldPoint(Input.mousePosition), LayerMask.GetMask("Item"));
            // The item under the cursor comes from a point overlap on the Item layer.
            Item targetItem = hit != null ? hit.GetComponent<Item>() : null;
            if (targetItem != null && targetItem != dragItem)
            {
                bool targetIsContainer = (targetItem.GetComponent<Container>() != null) || (targetItem.GetComponent<WaterContainerItem>() != null);
                Container targetContainer = targetItem.GetComponent<Container>();

                if (dragIsContainer && targetIsContainer)
                {
                    var dragLoc = GetItemLocation(body, dragItem);
                    var targetLoc = GetItemLocation(body, targetItem);

                    // Unlike the inventory version, a failed check here does not deny. It falls
                    // through to the insert and open-container attempts.
                    if (dragLoc.kind != LocationKind.Unknown && targetLoc.kind != LocationKind.Unknown
                        && CanPlaceAtLocation(dragItem, targetLoc) && CanPlaceAtLocation(targetItem, dragLoc))
                    {
                        if (dragLoc.kind == LocationKind.BodySlot && targetLoc.kind == LocationKind.BodySlot)
                        {
                            body.SwapSlots(dragLoc.slotIndex, targetLoc.slotIndex);
                        }
                        else
                        {
                            DetachItem(body, dragItem);
                            DetachItem(body, targetItem);
                            PlaceAtLocation(body, dragItem, targetLoc);
                            PlaceAtLocation(body, targetItem, dragLoc);
                        }
                        __instance.PlayBackpackSound();
                        RefreshUI(__instance);
                        return false;
                    }
                }

                // This is also reached when a container swap was not possible, so the dragged item
                // can go into the hovered container instead.
                if (targetContainer != null && targetContainer.CanHoldItem(dragItem))
                {
                    DetachItem(body, dragItem);
                    targetContainer.LoadItem(dragItem);
                    __instance.PlayBackpackSound();
                    RefreshUI(__instance);
                    return false;
                }
            }

            // Fallback: drop into currently open container
            Container currentContainer = __instance.currentContainer;
            // Skips the case where the dragged item is the open container itself, or already sits
            // directly inside it. Otherwise it would be unloaded and loaded back into the same
            // place.
            if (currentContainer != null && currentContainer.gameObject != dragItem.gameObject &&
                currentContainer.CanHoldItem(dragItem) &&
                dragItem.transform.parent != currentContainer.transform)
            {
                DetachItem(body, dragItem);
                currentContainer.LoadItem(dragItem);
                __instance.PlayBackpackSound();
                RefreshUI(__instance);
                return false;
            }

            return true;
        }

        // ----------------------------------------------------------------
        // Draining a held container onto the liquid drain target
        // ----------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerCamera), "TryPerformSpecialUIAction")]
        [HarmonyPrefix]
        static bool TryPerformSpecialUIAction_Prefix(PlayerCamera __instance, RaycastResult hit, ref bool __result)
        {
            // Only drops onto the drain object, or onto any of its children, are handled.
            if (!IsLiquidDrainTarget(__instance, hit.gameObject))
                return true;

            Item dragItem = __instance.dragItem;
            if (dragItem == null)
                return true;

            if (WorldGeneration.world == null || FluidManager.main == null)
                return true;

            // Checks the block at the dragged item's world position.
            if (FluidManager.main.HasLiquid(WorldGeneration.world.WorldToBlockPos(dragItem.transform.position)))
                return true; // Empty-drain should behave like fluid->container fill instead.

            // The body must pass its pickup check for the item before it can be emptied.
            if (!__instance.body.DoPickupCheck(dragItem, true))
                return true;

            WaterContainerItem water = dragItem.GetComponent<WaterContainerItem>();
            if (water == null || water.CurrentTotal <= 0f)
                return true;

            // Plans a drain of the full contents. If there is no plan, there is nothing to do
            // here.
            var drainList = water.CalculateDrain(water.CurrentTotal);
            if (drainList == null || drainList.Count == 0)
                return true;

            if (!MultiplayerCompat.TryEnsureItemSync(dragItem))
            {
                __instance.PlayUISound(PlayerCamera.UISoundType.Deny);
                __result = false;
                return false;
            }

            // The drain, its announcement and the moved mark all run inside one inventory-mutation
            // scope. The using block closes that scope even if a step throws.
            using (MultiplayerCompat.BeginInventoryMutation(__instance.body))
            {
                water.Drain(drainList);
                // CurrentTotal is read after Drain, so this sends the amount left.
                MultiplayerCompat.TryAnnounceLiquidDrain(dragItem, water.CurrentTotal);
                MultiplayerCompat.MarkItemMoved(dragItem, false);
            }
            RefreshUI(__instance);
            __result = true;
            return false;
        }

        // ----------------------------------------------------------------
        // Helper methods
        // ----------------------------------------------------------------
        static void RefreshUI(PlayerCamera cam)
        {
            // The container view is repopulated only while its menu is active and a container is
            // set. Wearables are refreshed in every case.
            if (cam.containerMenu.activeSelf && cam.currentContainer != null)
                cam.RepopulateContainer();
            cam.UpdateWearables();
        }

        static bool IsLiquidDrainTarget(PlayerCamera cam, GameObject hitObject)
        {
            // With no camera or no drain object, there is no drain target.
            GameObject drainObject = cam != null ? cam.liquidDrainObject : null;
            if (drainObject == null || hitObject == null)
                return false;

            Transform hitTransform = hitObject.transform;
            Transform drainTransform = drainObject.transform;
            // Matches the drain object itself or any transform under it.
            return hitObject == drainObject || hitTransform == drainTransform || hitTransform.IsChildOf(drainTransform);
        }

        static ItemLocation GetItemLocation(Body body, Item item)
        {
            // Lookup order is body slots first, then the worn slot for the item's wearSlotId, then
            // a Container parent. The first match wins.
            for (int i = 0; i < body.slots.Length; i++)
            {
                if (body.GetItem(i) == item)
                    return new ItemLocation { kind = LocationKind.BodySlot, slotIndex = i };
            }
            // Only the wear slot that the item declares is checked.
            if (item.Stats.wearable && body.GetWearableBySlotID(item.Stats.wearSlotId) == item)
                return new ItemLocation { kind = LocationKind.Wearable, wearSlotId = item.Stats.wearSlotId };
            if (item.transform.parent != null)
            {
                // Only the direct parent is checked, so an item under a non-container parent is
                // Unknown.
                Container c = item.transform.parent.GetComponent<Container>();
                if (c != null)
                    return new ItemLocation { kind = LocationKind.Container, container = c };
            }
            return new ItemLocation { kind = LocationKind.Unknown };
        }

        static bool CanPlaceAtLocation(Item item, ItemLocation loc)
        {
            switch (loc.kind)
            {
                case LocationKind.BodySlot:
                    return true; // Any item can go in body slots
                case LocationKind.Wearable:
                    // A wearable spot accepts only a wearable that declares the same slot id.
                    return item.Stats.wearable && item.Stats.wearSlotId == loc.wearSlotId;
                case LocationKind.Container:
                    // A container spot uses that container's own CanHoldItem check.
                    return loc.container.CanHoldItem(item);
                default:
                    return false;
            }
        }

        // Remove item from wherever it currently is
        static void DetachItem(Body body, Item item)
        {
            // A Container parent is tried first, then held slots through HoldingItem, then the
            // worn slot. If none match, nothing is detached.
            if (item.transform.parent != null)
            {
                Container c = item.transform.parent.GetComponent<Container>();
                if (c != null)
                {
                    c.UnloadItem(item);
                    return;
                }
            }
            if (body.HoldingItem(item))
            {
                body.DropItem(item);
                return;
            }
            if (item.Stats.wearable && body.GetWearableBySlotID(item.Stats.wearSlotId) == item)
                body.DropWearable(item);
        }

        static void PlaceAtLocation(Body body, Item item, ItemLocation loc)
        {
            // Unknown has no case, so nothing happens for it. Both swap paths reject Unknown
            // locations before they reach this call.
            switch (loc.kind)
            {
                case LocationKind.BodySlot:
                    // Puts the item into the exact slot index recorded earlier.
                    body.PickUpItem(item, loc.slotIndex);
                    break;
                case LocationKind.Wearable:
                    body.WearWearable(item);
                    break;
                case LocationKind.Container:
                    loc.container.LoadItem(item);
                    break;
            }
        }

    }
}
