/*
 * Sorts the local player's inventory by moving whole items between body slots and top-level
 * containers. RunSort builds an InventoryModel snapshot of items, containers and movable
 * placements. It asks the model to plan a target for each placement, either packing loose items
 * into containers while the inventory is small and light, or moving items toward containers with
 * lower encumbrance multipliers. It then executes the plan inside a multiplayer mutation scope.
 * Execution detaches every moving item before placing any, retries placement until no progress is
 * made, and sends leftovers back to their source or to any legal home. After at least one move,
 * container children are reordered by cutting quality, then hammering quality, then weight, with
 * favourited items kept in place, and the UI is refreshed.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Native slot-based inventory sort. This path never merges, splits, or replaces items.
    /// </summary>
    internal class InventorySortPatcher
    {
        /// <summary>
        /// Snapshot, planner and executor for one sort. Callers construct it, call BuildPlan, then
        /// Execute. Every placement starts with its target equal to its source, so Execute moves
        /// nothing unless BuildPlan has changed some targets.
        /// </summary>
        private sealed class InventoryModel
        {
            private readonly Body body;
            private readonly bool includeHandsAndMouth;
            /// <summary>
            /// Maps each body slot index to the placement planned to occupy it, or null. It is
            /// sized to body.slots.Length so any valid slot index can be used directly.
            /// </summary>
            private readonly Placement[] slotOwner;
            /// <summary>
            /// Holds only items the sort may move. Containers, worn items, favourited items, items
            /// inside nested containers and items in slots that cannot be picked up from are left
            /// out.
            /// </summary>
            private readonly List<Placement> placements = new List<Placement>();

            public List<Item> AllItems { get; } = new List<Item>();
            /// <summary>
            /// Top-level containers in discovery order. The Index of each ContainerInfo is its
            /// position here and serves as the final tie-breaker when ranking targets.
            /// </summary>
            private List<ContainerInfo> Containers { get; } = new List<ContainerInfo>();

            public InventoryModel(Body body, bool includeHandsAndMouth)
            {
                this.body = body;
                this.includeHandsAndMouth = includeHandsAndMouth;
                slotOwner = new Placement[body.slots.Length];

                // The set drops duplicates that GetAllItemsThorough may return, while AllItems
                // keeps first-seen order.
                HashSet<Item> itemSet = new HashSet<Item>();
                foreach (Item item in body.GetAllItemsThorough())
                {
                    if (item != null && itemSet.Add(item))
                        AllItems.Add(item);
                }

                // Only containers that are not inside another container are tracked. For example,
                // a container item nested in another container is skipped, so the items inside it
                // later fail InfoFor and stay where they are.
                foreach (Item item in AllItems)
                {
                    Container container = item.GetComponent<Container>();
                    if (container == null || item.TryGetParentContainer(out Container _))
                        continue;

                    Containers.Add(new ContainerInfo(container, Containers.Count));
                }

                HashSet<Item> wornItems = new HashSet<Item>(body.GetAllWearables().Where(item => item != null));
                foreach (Item item in AllItems)
                {
                    // source stays null for items not in a container, and slot is -1 for items not
                    // held in a body slot.
                    item.TryGetParentContainer(out Container source);
                    int slot = GetSlotIndex(body, item);
                    if (item.GetComponent<Container>() != null || wornItems.Contains(item) || item.favourited)
                        continue;
                    // The item sits in a nested, untracked container, so the plan cannot account
                    // for that container's weight.
                    if (source != null && InfoFor(source) == null)
                        continue;
                    if (slot >= 0 && !body.slots[slot].canPickUp)
                        continue;

                    // Target starts equal to source, so a placement the plan never touches counts
                    // as unchanged and is filtered out by Execute.
                    Placement placement = new Placement
                    {
                        Item = item,
                        SourceContainer = source,
                        SourceSlot = slot,
                        TargetContainer = source,
                        TargetSlot = slot
                    };
                    placements.Add(placement);
                    if (slot >= 0)
                        slotOwner[slot] = placement;
                }
            }

            public List<Container> TrackedContainers()
            {
                return Containers.Select(info => info.Container).ToList();
            }

            /// <summary>
            /// Chooses one strategy per sort based on item count and encumbrance. Both strategies
            /// only rewrite targets on placements and do not move anything yet.
            /// </summary>
            public void BuildPlan()
            {
                if (PrefersItemCapacity())
                    PlanForItemCapacity();
                else
                    PlanForWeightReduction();
            }

            /// <summary>
            /// Returns how many items reached their planned target, and 0 when the plan changes
            /// nothing.
            /// </summary>
            public int Execute()
            {
                List<Placement> pending = placements
                    .Where(placement => placement.TargetContainer != placement.SourceContainer || placement.TargetSlot != placement.SourceSlot)
                    .ToList();
                if (pending.Count == 0)
                    return 0;

                // Every pending item is detached before any is placed, so a slot or container
                // weight freed by one moving item is already free when another item is placed
                // there. Only fully detached items are tracked for placement or return.
                List<Placement> detached = new List<Placement>();
                int moved = 0;
                try
                {
                    foreach (Placement placement in pending)
                    {
                        if (Detach(placement))
                            detached.Add(placement);
                    }

                    // Failed placements are retried in further passes for as long as the previous
                    // pass placed at least one item, and the loop stops once a whole pass makes no
                    // progress.
                    bool changed = true;
                    while (detached.Count > 0 && changed)
                    {
                        changed = false;
                        for (int index = 0; index < detached.Count;)
                        {
                            if (PlaceAtTarget(detached[index]))
                            {
                                moved++;
                                detached.RemoveAt(index);
                                changed = true;
                            }
                            else
                            {
                                index++;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Logger stays null until Initialize is called, so it is null-checked.
                    Logger?.LogWarning("Inventory sort stopped early: " + ex.Message);
                }
                finally
                {
                    // Anything still detached, whether its placement failed or an exception cut
                    // the loop short, is put back somewhere so no item is left unparented.
                    foreach (Placement placement in detached)
                        ReturnToSource(placement);
                }

                return moved;
            }

            private bool PrefersItemCapacity()
            {
                // Worked example: with 2 tracked containers the budget is 6 + 2*3 = 12. Holding 10
                // items at encumbrance 8 selects the capacity plan, while 12 items or encumbrance
                // 10 selects weight reduction.
                int targetCapacity = EarlyGameItemBudget + Containers.Count * ItemBudgetPerContainer;
                return AllItems.Count < targetCapacity && body.GetTotalEncumberance() < EarlyGameEncumberanceCeiling;
            }

            private void PlanForItemCapacity()
            {
                // Lightest items are handled first, so small items claim container room before
                // heavy ones. Items in blocked hand or head slots are skipped unless they are
                // already in a container.
                foreach (Placement placement in placements.Where(candidate => candidate.SourceContainer != null || !IsSlotBlocked(candidate.SourceSlot)).OrderBy(candidate => candidate.Weight))
                {
                    // For an item already in a tracked container this returns that same container,
                    // and Assign leaves the item in place. In practice only loose slot items move.
                    ContainerInfo target = FindContainerHome(placement);
                    if (target != null)
                        Assign(placement, target, -1);
                }
            }

            private void PlanForWeightReduction()
            {
                // The same blocked-slot filter applies as in PlanForItemCapacity.
                List<Placement> candidates = placements.Where(
                    placement => placement.SourceContainer != null || !IsSlotBlocked(placement.SourceSlot)).ToList();
                // Items already in a specialized container are pinned, so they are never moved out
                // of it.
                foreach (Placement placement in candidates)
                {
                    ContainerInfo sourceInfo = InfoFor(placement.SourceContainer);
                    if (sourceInfo != null && sourceInfo.IsSpecialized)
                        placement.Assigned = true;
                }
                // Pass 0 considers only specialized containers and pass 1 only general ones. Items
                // placed in pass 0 are marked Assigned and are skipped in pass 1.
                for (int priority = 0; priority < 2; priority++)
                {
                    bool wantSpecialized = priority == 0;
                    List<ContainerOption> options = new List<ContainerOption>();
                    foreach (Placement placement in candidates.Where(candidate => !candidate.Assigned))
                    {
                        ContainerInfo sourceInfo = InfoFor(placement.SourceContainer);
                        foreach (ContainerInfo target in Containers.Where(candidate => candidate.IsSpecialized == wantSpecialized && candidate.CanFit(placement.Item)))
                        {
                            // Worked example: a 2-weight item in a slot (factor 1) moving to a
                            // container with Mult 0.5 gains 1. The same item moving from a 0.8
                            // container to it gains 2*0.3 = 0.6.
                            float gain = placement.Weight * (CurrentFactor(placement) - target.Mult);
                            // An item in a general tracked container may move into a matching
                            // specialized container even when the gain is zero or negative. Loose
                            // items have no sourceInfo and are never promoted.
                            bool promote = wantSpecialized && sourceInfo != null && !sourceInfo.IsSpecialized;
                            if (gain > WeightEpsilon || promote)
                                options.Add(new ContainerOption(placement, target, gain));
                        }
                    }

                    // Options are assigned greedily, best gain first, then heavier items, lower
                    // multiplier and earlier container. CanFit is checked again because earlier
                    // assignments in this loop have already reserved weight.
                    foreach (ContainerOption option in options
                        .OrderByDescending(candidate => candidate.Gain)
                        .ThenByDescending(candidate => candidate.Placement.Weight)
                        .ThenBy(candidate => candidate.Info.Mult)
                        .ThenBy(candidate => candidate.Info.Index))
                    {
                        if (!option.Placement.Assigned && option.Info.CanFit(option.Placement.Item))
                            Assign(option.Placement, option.Info, -1);
                    }
                }
            }

            /// <summary>
            /// Loose items count as carried at factor 1, with no reduction.
            /// </summary>
            private float CurrentFactor(Placement placement)
            {
                ContainerInfo info = InfoFor(placement.SourceContainer);
                return info == null ? 1f : info.Mult;
            }

            /// <summary>
            /// Prefers the item's current tracked container. Otherwise it picks the fitting
            /// container with the most weight left, since subtracting the same item weight from
            /// every entry does not change the order, and breaks ties by Index. It returns null
            /// when nothing fits.
            /// </summary>
            private ContainerInfo FindContainerHome(Placement placement)
            {
                if (placement.SourceContainer != null)
                {
                    ContainerInfo source = InfoFor(placement.SourceContainer);
                    if (source != null)
                        return source;
                }

                return Containers.Where(info => info.CanFit(placement.Item))
                    .OrderByDescending(info => info.RemainingWeight - placement.Item.totalWeight)
                    .ThenBy(info => info.Index)
                    .FirstOrDefault();
            }

            /// <summary>
            /// Keeping the source is a no-op apart from marking the placement Assigned. A real move
            /// releases the item's weight from its source container's projection, frees its source
            /// slot in slotOwner and reserves the weight on the target. A targetSlot of -1 means
            /// the target is a container.
            /// </summary>
            private void Assign(Placement placement, ContainerInfo target, int targetSlot)
            {
                if ((target == null && targetSlot == placement.SourceSlot) ||
                    (target != null && target.Container == placement.SourceContainer))
                {
                    placement.TargetContainer = placement.SourceContainer;
                    placement.TargetSlot = placement.SourceSlot;
                    placement.Assigned = true;
                    return;
                }

                ContainerInfo currentInfo = InfoFor(placement.SourceContainer);
                currentInfo?.Release(placement.Item);
                if (placement.SourceSlot >= 0 && slotOwner[placement.SourceSlot] == placement)
                    slotOwner[placement.SourceSlot] = null;

                target?.Reserve(placement.Item);
                placement.TargetContainer = target == null ? null : target.Container;
                placement.TargetSlot = targetSlot;
                placement.Assigned = true;
                if (targetSlot >= 0)
                    slotOwner[targetSlot] = placement;
            }

            /// <summary>
            /// Hand and head slots are off-limits as sources unless includeHandsAndMouth is set.
            /// </summary>
            private bool IsSlotBlocked(int slotIndex)
            {
                return !includeHandsAndMouth && IsHandOrHeadSlot(slotIndex);
            }

            private bool IsHandOrHeadSlot(int slotIndex)
            {
                // Out-of-range indexes, including -1 for items not in a slot, are never treated as
                // hand or head slots.
                if (slotIndex < 0 || slotIndex >= body.slots.Length)
                    return false;
                InventorySlot slot = body.slots[slotIndex];
                return slot != null && (slot.isHand || IsHeadSlot(slotIndex));
            }

            private bool IsHeadSlot(int slotIndex)
            {
                if (slotIndex < 0 || slotIndex >= body.slots.Length)
                    return false;
                InventorySlot slot = body.slots[slotIndex];
                return slot != null && slot.limb != null && slot.limb.isHead;
            }

            /// <summary>
            /// Linear search that returns null both for a null container and for an untracked
            /// (nested) one.
            /// </summary>
            private ContainerInfo InfoFor(Container container)
            {
                if (container == null)
                    return null;
                return Containers.FirstOrDefault(info => info.Container == container);
            }

            /// <summary>
            /// Frees the item from its container, from the body's hands or slots, or from any other
            /// transform parent. It reports success only if the item ends up with no parent, and
            /// then disables its physics and moves it to the body.
            /// </summary>
            private bool Detach(Placement placement)
            {
                Item item = placement.Item;
                if (item == null)
                    return false;

                if (item.TryGetParentContainer(out Container parent))
                    parent.UnloadItem(item);
                else if (body.HoldingItem(item))
                    body.DropItem(item);
                else if (item.transform.parent != null)
                    item.transform.SetParent(null);

                if (item.transform.parent != null)
                    return false;

                PrepareDetachedItem(item);
                return true;
            }

            /// <summary>
            /// A slot target must be usable and empty. A container target must accept the item and
            /// is moved to before LoadItem. Both paths confirm success by reading back where the
            /// item actually ended up rather than trusting the call.
            /// </summary>
            private bool PlaceAtTarget(Placement placement)
            {
                Item item = placement.Item;
                if (placement.TargetSlot >= 0)
                {
                    if (!CanUseSlot(body, placement.TargetSlot, item) || body.HoldingItem(placement.TargetSlot))
                        return false;
                    body.PickUpItem(item, placement.TargetSlot, true);
                    return body.GetItem(placement.TargetSlot) == item;
                }

                Container target = placement.TargetContainer;
                if (target == null || !target.CanHoldItem(item))
                    return false;

                item.transform.position = target.transform.position;
                target.LoadItem(item);
                return item.TryGetParentContainer(out Container parent) && parent == target;
            }

            /// <summary>
            /// Skips items that already have a parent, which means they were placed. Fallbacks run
            /// in order: source container, source slot, each tracked container by Index, each slot
            /// by index, and finally the floor at the body's position with physics turned back on.
            /// </summary>
            private void ReturnToSource(Placement placement)
            {
                Item item = placement.Item;
                if (item == null || item.transform.parent != null)
                    return;

                if (TryPlaceInContainer(item, placement.SourceContainer) ||
                    TryPlaceInSlot(item, placement.SourceSlot))
                    return;

                foreach (ContainerInfo info in Containers)
                {
                    if (TryPlaceInContainer(item, info.Container))
                        return;
                }
                for (int slot = 0; slot < body.slots.Length; slot++)
                {
                    if (TryPlaceInSlot(item, slot))
                        return;
                }

                Logger?.LogWarning("Inventory sort found no legal home for " + item.id + ", it was left at the player's feet.");
                item.transform.position = body.transform.position;
                if (item.rb != null)
                    item.rb.simulated = true;
            }

            /// <summary>
            /// Success is confirmed by checking the item's parent container after LoadItem.
            /// </summary>
            private bool TryPlaceInContainer(Item item, Container container)
            {
                if (container == null || !container.CanHoldItem(item))
                    return false;
                PrepareDetachedItem(item);
                item.transform.position = container.transform.position;
                container.LoadItem(item);
                return item.TryGetParentContainer(out Container parent) && parent == container;
            }

            /// <summary>
            /// The slot must be usable for this item and currently empty before PickUpItem is
            /// attempted, and the result is verified by reading the slot back.
            /// </summary>
            private bool TryPlaceInSlot(Item item, int slotIndex)
            {
                if (!CanUseSlot(body, slotIndex, item) || body.HoldingItem(slotIndex))
                    return false;
                PrepareDetachedItem(item);
                body.PickUpItem(item, slotIndex, true);
                return body.GetItem(slotIndex) == item;
            }

            /// <summary>
            /// Physics is disabled so an unparented item does not fall or drift while it waits to
            /// be placed.
            /// </summary>
            private void PrepareDetachedItem(Item item)
            {
                if (item.rb != null)
                    item.rb.simulated = false;
                item.transform.position = body.transform.position;
            }

            /// <summary>
            /// Returns the first slot holding the item, or -1 when no slot holds it.
            /// </summary>
            private static int GetSlotIndex(Body body, Item item)
            {
                for (int index = 0; index < body.slots.Length; index++)
                {
                    if (body.GetItem(index) == item)
                        return index;
                }
                return -1;
            }

            /// <summary>
            /// Items flagged onlyHoldInHands can only go into hand slots, and slots with canPickUp
            /// false are always rejected.
            /// </summary>
            private static bool CanUseSlot(Body body, int slotIndex, Item item)
            {
                if (body == null || item == null || slotIndex < 0 || slotIndex >= body.slots.Length)
                    return false;
                InventorySlot slot = body.slots[slotIndex];
                return slot != null && slot.canPickUp && (!item.Stats.onlyHoldInHands || slot.isHand);
            }

            /// <summary>
            /// One movable item with where it was (source) and where the plan puts it (target). A
            /// slot value of -1 means the item is not in a slot. Assigned marks the item as planned
            /// so later planning passes skip it.
            /// </summary>
            private sealed class Placement
            {
                public Item Item;
                public Container SourceContainer;
                public Container TargetContainer;
                public int SourceSlot = -1;
                public int TargetSlot = -1;
                public bool Assigned;
                public float Weight => Item == null ? 0f : Item.totalWeight;
            }

            /// <summary>
            /// plannedDelta is the net weight reserved minus released by the plan. CanFit therefore
            /// judges a container by its projected load before any item actually moves.
            /// </summary>
            private sealed class ContainerInfo
            {
                private float plannedDelta;

                public ContainerInfo(Container container, int index)
                {
                    Container = container;
                    Index = index;
                }

                public Container Container { get; }
                public int Index { get; }
                public float Mult => Container.encumberanceMult;
                public bool IsSpecialized => Container.tagRestriction != null && Container.tagRestriction.Length > 0;
                public float RemainingWeight => Container.maxWeight - ProjectedWeight;

                /// <summary>
                /// Worked example: with maxWeightPerItem 3, maxWeight 10, holding weight 6 and
                /// plannedDelta 2, an item of weight 2.5 passes the per-item check, but 8 + 2.5
                /// &gt; 10, so it is rejected.
                /// </summary>
                public bool CanFit(Item item)
                {
                    if (item == null)
                        return false;
                    float weight = item.totalWeight;
                    return weight <= Container.maxWeightPerItem &&
                        ProjectedWeight + weight <= Container.maxWeight && IsAllowedByTags(item);
                }

                public void Reserve(Item item)
                {
                    plannedDelta += item.totalWeight;
                }

                public void Release(Item item)
                {
                    plannedDelta -= item.totalWeight;
                }

                private float ProjectedWeight => Container.GetHoldingWeight() + plannedDelta;

                /// <summary>
                /// General containers accept any item. A specialized container requires the item to
                /// share at least one tag with its restriction list, and an item with null tags is
                /// rejected.
                /// </summary>
                private bool IsAllowedByTags(Item item)
                {
                    if (!IsSpecialized)
                        return true;
                    IEnumerable<string> tags = item.Stats.GetTags();
                    return tags != null && Container.tagRestriction.Intersect(tags).Any();
                }
            }

            /// <summary>
            /// A candidate move of one placement into one container, with the weight gain used to
            /// rank candidates.
            /// </summary>
            private sealed class ContainerOption
            {
                public ContainerOption(Placement placement, ContainerInfo info, float gain)
                {
                    Placement = placement;
                    Info = info;
                    Gain = gain;
                }

                public Placement Placement { get; }
                public ContainerInfo Info { get; }
                public float Gain { get; }
            }
        }

        /// <summary>
        /// These three constants set the thresholds PrefersItemCapacity uses to choose between the
        /// two planning strategies.
        /// </summary>
        private const int EarlyGameItemBudget = 6;
        private const int ItemBudgetPerContainer = 3;
        private const float EarlyGameEncumberanceCeiling = 10f;
        /// <summary>
        /// Gains at or below this tolerance are treated as no improvement, so float rounding alone
        /// never triggers a move.
        /// </summary>
        private const float WeightEpsilon = 0.0001f;
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
        }

        /// <summary>
        /// Returns quietly if there is no camera, body or slot array. In multiplayer the whole sort
        /// is refused if any item cannot be moved right now. The Drop sound signals both that
        /// refusal and a sort that moved nothing.
        /// </summary>
        public static void RunSort(bool includeHandsAndMouth = false)
        {
            PlayerCamera camera = PlayerCamera.main;
            Body playerBody = camera != null ? camera.body : null;
            if (playerBody == null || playerBody.slots == null)
                return;

            InventoryModel model = new InventoryModel(playerBody, includeHandsAndMouth);
            if (MultiplayerCompat.IsActive && model.AllItems.Any(item => item != null && !MultiplayerCompat.CanMoveItemNow(item)))
            {
                camera.PlayUISound(PlayerCamera.UISoundType.Drop);
                return;
            }
            model.BuildPlan();

            int moved;
            // The multiplayer mutation scope wraps only the physical moves, and Execute handles
            // its own exceptions internally.
            using (MultiplayerCompat.BeginInventoryMutation(playerBody))
            {
                moved = model.Execute();
            }

            if (moved == 0)
            {
                camera.PlayUISound(PlayerCamera.UISoundType.Drop);
                return;
            }

            // Every snapshot item is marked as moved, not only those that changed place.
            foreach (Item item in model.AllItems)
                MultiplayerCompat.MarkItemMoved(item, true);

            // Only top-level tracked containers are reordered, and this runs only after at least
            // one item moved.
            ReorderContainerContentsByCraftingPriority(model.TrackedContainers());
            RefreshInventoryUi(camera);
        }

        private static void RefreshInventoryUi(PlayerCamera camera)
        {
            if (camera == null)
                return;

            camera.UpdateWearables();
            // The container view is repopulated only while the radial menu is open.
            if (camera.radialOpen)
                camera.RepopulateContainer();
        }

        /// <summary>
        /// Favourited items keep their positions, and the other items fill the remaining positions
        /// in priority order. For example, current [A, F(fav), B, C] with priority [C, A, B]
        /// becomes [C, F, A, B]. Containers with fewer than two children, or fewer than two
        /// unfavourited items, are skipped.
        /// </summary>
        private static void ReorderContainerContentsByCraftingPriority(List<Container> containers)
        {
            foreach (Container container in containers)
            {
                if (container == null || container.transform.childCount < 2)
                    continue;

                List<Item> currentOrder = new List<Item>();
                foreach (Transform child in container.transform)
                {
                    Item item = child.GetComponent<Item>();
                    if (item != null)
                        currentOrder.Add(item);
                }

                List<Item> prioritized = currentOrder
                    .Where(item => !item.favourited)
                    .OrderByDescending(item => GetCraftingQualityScore(item, "cutting"))
                    .ThenByDescending(item => GetCraftingQualityScore(item, "hammering"))
                    .ThenByDescending(item => item.totalWeight)
                    .ThenBy(item => currentOrder.IndexOf(item))
                    .ToList();
                if (prioritized.Count < 2)
                    continue;

                List<Item> desiredOrder = new List<Item>(currentOrder);
                int prioritizedIndex = 0;
                for (int index = 0; index < desiredOrder.Count; index++)
                {
                    if (!desiredOrder[index].favourited)
                        desiredOrder[index] = prioritized[prioritizedIndex++];
                }
                ApplySiblingOrder(container, desiredOrder);
            }
        }

        /// <summary>
        /// Sets sibling indexes from first to last, so each item lands at its list position. Items
        /// that are no longer children of the container are skipped.
        /// </summary>
        private static void ApplySiblingOrder(Container container, IList<Item> desiredOrder)
        {
            if (container == null || desiredOrder == null)
                return;
            for (int index = 0; index < desiredOrder.Count; index++)
            {
                Item item = desiredOrder[index];
                if (item != null && item.transform.parent == container.transform)
                    item.transform.SetSiblingIndex(index);
            }
        }

        /// <summary>
        /// Uses the first quality whose id matches case-insensitively. It tries the members amount,
        /// value, num and quality in that order, and the first one holding a supported numeric
        /// value wins. It returns 0 when there is no match or no readable value.
        /// </summary>
        private static float GetCraftingQualityScore(Item item, string qualityId)
        {
            if (item == null || item.Stats == null || item.Stats.qualities == null || string.IsNullOrEmpty(qualityId))
                return 0f;

            foreach (object quality in item.Stats.qualities)
            {
                if (quality == null)
                    continue;
                if (!string.Equals(TryReadStringMember(quality, "id"), qualityId, StringComparison.OrdinalIgnoreCase))
                    continue;
                return TryReadFloatMember(quality, "amount") ??
                    TryReadFloatMember(quality, "value") ??
                    TryReadFloatMember(quality, "num") ??
                    TryReadFloatMember(quality, "quality") ??
                    0f;
            }

            return 0f;
        }

        /// <summary>
        /// A field takes precedence over a property of the same name, and members that are not of
        /// type string yield null.
        /// </summary>
        private static string TryReadStringMember(object instance, string memberName)
        {
            Type type = instance.GetType();
            FieldInfo field = AccessTools.Field(type, memberName);
            if (field != null && field.FieldType == typeof(string))
                return field.GetValue(instance) as string;

            PropertyInfo property = AccessTools.Property(type, memberName);
            if (property != null && property.PropertyType == typeof(string))
                return property.GetValue(instance) as string;

            return null;
        }

        /// <summary>
        /// Returns null both when the member is missing and when its value is not float, int or
        /// double, which lets the caller's ?? chain move on to the next name.
        /// </summary>
        private static float? TryReadFloatMember(object instance, string memberName)
        {
            Type type = instance.GetType();
            FieldInfo field = AccessTools.Field(type, memberName);
            if (field != null)
                return ConvertToFloat(field.GetValue(instance));

            PropertyInfo property = AccessTools.Property(type, memberName);
            if (property != null)
                return ConvertToFloat(property.GetValue(instance));

            return null;
        }

        /// <summary>
        /// Only boxed float, int and double are converted. Other numeric types such as long or
        /// decimal return null.
        /// </summary>
        private static float? ConvertToFloat(object value)
        {
            if (value == null)
                return null;
            if (value is float)
                return (float)value;
            if (value is int)
                return (int)value;
            if (value is double)
                return (float)(double)value;
            return null;
        }
    }
}
