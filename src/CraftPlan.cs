/*
 * Plans crafting against a private copy of what the player can reach, so recipes can be tried
 * without touching the game's items. ReachableItems collects the body's own items and pickable
 * ground items, each held once; CraftInventory.Capture turns each into a CraftItem snapshot,
 * indexed by item id and by quality id. TryConsume, TryRepairInto and Produce then change only
 * those snapshots. Clone shares the index lists until one side appends, and AdoptFrom takes over a
 * trial copy's state. CraftIngredientPins keeps the chosen item for each ingredient of one recipe,
 * and while it is active both CraftInventory.Find and TryResolve prefer those choices.
 */
using System.Collections.Generic;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Holds the item the player chose for each ingredient of one recipe and steers matching toward it.
    /// </summary>
    internal static class CraftIngredientPins
    {
        /// <summary>
        /// Keeps the item reference and its id apart, so matching can fall back to another item
        /// with the same id when the exact item is missing from the pool.
        /// </summary>
        private sealed class Pin
        {
            public Item Item;
            public string ItemId;
        }

        /// <summary>
        /// Keyed by the ingredient object itself; every entry belongs to owner, because Set clears
        /// the map whenever a different recipe is pinned.
        /// </summary>
        private static readonly Dictionary<RecipeItem, Pin> Pins = new Dictionary<RecipeItem, Pin>();
        /// <summary>
        /// Scratch lists reused across calls to avoid allocations; the resolving flag keeps a
        /// nested TryResolve from overwriting them mid-use.
        /// </summary>
        private static readonly List<Item> Single = new List<Item>(1);
        private static readonly List<Item> SameId = new List<Item>();
        private static readonly List<Item> Reserved = new List<Item>();
        /// <summary>
        /// The recipe whose ingredients the pins belong to; it is non-null whenever Pins has
        /// entries, since only Set adds them.
        /// </summary>
        private static Recipe owner;
        /// <summary>
        /// Blocks re-entry: a nested TryResolve call during GetMatchingItem returns false at once,
        /// so plain matching applies there.
        /// </summary>
        private static bool resolving;

        /// <summary>
        /// Changes whenever the set of pins changes, so callers can compare it with a stored value
        /// to detect the need to recompute.
        /// </summary>
        public static int Version { get; private set; }
        public static bool Active => Pins.Count > 0 && !Suspended;
        /// <summary>
        /// Turns pin steering off without discarding pins; Active is false while it is set, so Find
        /// and TryResolve behave as if nothing were pinned.
        /// </summary>
        internal static bool Suspended;

        /// <summary>
        /// Ignores out-of-range indexes and null items; pinning for a new recipe first drops every
        /// pin held for the previous one.
        /// </summary>
        public static void Set(Recipe recipe, int index, Item item)
        {
            if (recipe?.items == null || index < 0 || index >= recipe.items.Count || (Object)item == null)
                return;

            if (owner != recipe)
            {
                Pins.Clear();
                owner = recipe;
            }

            // Replaces any earlier pin for that ingredient; the id is copied now, so the id
            // fallback still works after the item itself is gone.
            Pins[recipe.items[index]] = new Pin { Item = item, ItemId = item.id };
            Version++;
        }

        /// <summary>
        /// Version only moves when a pin was actually removed, so clearing an unpinned ingredient
        /// causes no recompute.
        /// </summary>
        public static void Clear(Recipe recipe, int index)
        {
            if (recipe?.items == null || index < 0 || index >= recipe.items.Count) return;
            if (Pins.Remove(recipe.items[index])) Version++;
        }

        /// <summary>
        /// Drops every pin unless they already belong to the given recipe; passing null while pins
        /// exist clears them, since owner is then non-null.
        /// </summary>
        public static void KeepOnlyFor(Recipe recipe)
        {
            if (Pins.Count == 0 || owner == recipe) return;
            Pins.Clear();
            owner = null;
            Version++;
        }

        public static bool IsPinned(RecipeItem ingredient)
        {
            return ingredient != null && Pins.ContainsKey(ingredient);
        }

        /// <summary>
        /// Both outputs are null when the ingredient has no pin; item may refer to a destroyed
        /// object while itemId stays usable.
        /// </summary>
        public static bool TryGet(RecipeItem ingredient, out Item item, out string itemId)
        {
            if (ingredient != null && Pins.TryGetValue(ingredient, out Pin pin))
            {
                item = pin.Item;
                itemId = pin.ItemId;
                return true;
            }

            item = null;
            itemId = null;
            return false;
        }

        /// <summary>
        /// Reports whether the item is pinned to any ingredient; Find only asks this for
        /// ingredients that have no pin of their own.
        /// </summary>
        public static bool IsReserved(Item item)
        {
            if ((Object)item == null) return false;
            foreach (Pin pin in Pins.Values)
                if ((Object)pin.Item == (Object)item) return true;
            return false;
        }

        /// <summary>
        /// Returns false to mean "use normal matching". A pinned ingredient tries the exact item
        /// and then items sharing its id. An unpinned one is matched with every other pin added to
        /// the exclusions.
        /// </summary>
        public static bool TryResolve(RecipeItem ingredient,
            List<Item> items, List<Item> exclusions, out Item result)
        {
            result = null;
            if (resolving || !Active || ingredient == null || items == null || exclusions == null)
                return false;

            resolving = true;
            try
            {
                if (Pins.TryGetValue(ingredient, out Pin pin))
                {
                    // The exact item is tried only when it is still in the offered pool.
                    if (pin.Item != null && items.Contains(pin.Item))
                    {
                        Single.Clear();
                        Single.Add(pin.Item);
                        // The favourite flag is cleared for the call so it does not rule out the
                        // pinned item, and the finally block restores it even if matching throws.
                        bool storedFavourite = pin.Item.favourited;
                        pin.Item.favourited = false;
                        try { result = ingredient.GetMatchingItem(Single, exclusions); }
                        finally { pin.Item.favourited = storedFavourite; }
                        // If the exact item does not satisfy the ingredient, matching falls
                        // through to items with the same id.
                        if (result != null) return true;
                    }

                    SameId.Clear();
                    for (int index = 0; index < items.Count; index++)
                    {
                        if (items[index] != null && string.Equals(items[index].id,
                            pin.ItemId, System.StringComparison.OrdinalIgnoreCase))
                            SameId.Add(items[index]);
                    }
                    // Filtering only helps when it removes something; if all items share the id
                    // (say three of three), or none do, the result stays null and the caller
                    // matches normally.
                    if (SameId.Count > 0 && SameId.Count < items.Count)
                        result = ingredient.GetMatchingItem(SameId, exclusions);
                    // A pinned ingredient never reaches the reserved-exclusion path below, even
                    // when nothing matched.
                    return result != null;
                }

                // Copies the caller's exclusions, so their list is left unchanged while the items
                // pinned to other ingredients are added.
                Reserved.Clear();
                Reserved.AddRange(exclusions);
                int baseline = Reserved.Count;
                foreach (Pin other in Pins.Values)
                    if (other.Item != null && !Reserved.Contains(other.Item)) Reserved.Add(other.Item);
                // If no pin added a new exclusion, the match would equal the default one, so false
                // lets the caller do it.
                if (Reserved.Count == baseline) return false;
                result = ingredient.GetMatchingItem(items, Reserved);
                return result != null;
            }
            finally
            {
                // Reset in finally so an exception inside GetMatchingItem cannot leave TryResolve
                // disabled.
                resolving = false;
            }
        }
    }

    /// <summary>
    /// A sandbox copy of the reachable items that mirrors the ingredient rules: favourites,
    /// container contents, drained containers, qualities, liquids and consumed items.
    /// It never changes the game's items.
    /// </summary>
    internal sealed class CraftInventory
    {
        /// <summary>
        /// Snapshot of every reachable item. Entries are only ever appended, so an index stays
        /// valid for the life of the inventory; use is marked through Consumed rather than by
        /// removal.
        /// </summary>
        private List<CraftItem> items = new List<CraftItem>();
        /// <summary>
        /// Every index, in insertion order; liquid ingredients scan this, since any container may
        /// hold a matching liquid.
        /// </summary>
        private List<int> all = new List<int>();
        /// <summary>
        /// Ids compare ignoring case; an id containing '$' after its first character is also filed
        /// under the part before the '$'.
        /// </summary>
        private Dictionary<string, List<int>> byItemId =
            new Dictionary<string, List<int>>(System.StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Compared ordinally, the same way MatchedQuality compares quality ids with ==.
        /// </summary>
        private Dictionary<string, List<int>> byQualityId =
            new Dictionary<string, List<int>>(System.StringComparer.Ordinal);
        // Indexes are shared between branch copies; the first mutation makes private buckets.
        private bool indexShared;
        /// <summary>
        /// Shared empty result for ingredients with no bucket; Add only writes through Bucket into
        /// the dictionaries, so this list stays empty.
        /// </summary>
        private static readonly List<int> NoCandidates = new List<int>();
        /// <summary>
        /// Indexes taken by earlier ingredients during MatchesDirectly; cleared on every exit, so
        /// other lookups see it empty.
        /// </summary>
        private readonly HashSet<int> claimed = new HashSet<int>();

        /// <summary>
        /// Hash of the captured state, set by Capture and copied by Clone; later consumption or
        /// production does not change it.
        /// </summary>
        public int Revision { get; private set; }

        public static CraftInventory Capture(Body body)
        {
            var actual = ReachableItems.Gather(body);
            var model = new CraftInventory();
            for (int index = 0; index < actual.Count; index++)
            {
                var item = actual[index];
                if ((Object)item != null) model.Add(CraftItem.FromItem(item));
            }
            // ComputeRevision maps zero to 1, so a captured inventory never reports the 0 that a
            // new, uncaptured instance has.
            model.Revision = ComputeRevision(model.items);
            return model;
        }

        /// <summary>
        /// Item snapshots are copied, so changes to conditions or liquids stay in the copy, while
        /// the index lists are shared until either side next appends an item.
        /// </summary>
        public CraftInventory Clone()
        {
            var copy = new CraftInventory { Revision = Revision };
            copy.items = new List<CraftItem>(items.Count);
            for (int index = 0; index < items.Count; index++)
                copy.items.Add(items[index].Clone());
            copy.all = all;
            copy.byItemId = byItemId;
            copy.byQualityId = byQualityId;
            copy.indexShared = true;
            // The source must also copy before writing; otherwise its next Add would push an index
            // into lists the clone reads but whose items it lacks.
            indexShared = true;
            return copy;
        }

        /// <summary>
        /// Afterwards both objects hold the same item and index lists, so later changes through
        /// either one show in both; Revision and claimed are not taken over.
        /// </summary>
        public void AdoptFrom(CraftInventory trial)
        {
            items = trial.items;
            all = trial.all;
            byItemId = trial.byItemId;
            byQualityId = trial.byQualityId;
            indexShared = trial.indexShared;
        }

        /// <summary>
        /// Copy-on-write step: runs before any append, and only copies when the lists may be shared
        /// with another inventory.
        /// </summary>
        private void OwnIndex()
        {
            if (!indexShared) return;
            all = new List<int>(all);
            byItemId = CopyBuckets(byItemId);
            byQualityId = CopyBuckets(byQualityId);
            indexShared = false;
        }

        /// <summary>
        /// Keeps the source comparer, so the copied id buckets still ignore case.
        /// </summary>
        private static Dictionary<string, List<int>> CopyBuckets(Dictionary<string, List<int>> source)
        {
            var copy = new Dictionary<string, List<int>>(source.Count, source.Comparer);
            foreach (var pair in source) copy.Add(pair.Key, new List<int>(pair.Value));
            return copy;
        }

        /// <summary>
        /// Tests the recipe without consuming anything. Each ingredient is matched in order, and
        /// each matched item that will be destroyed (liquids aside) is claimed, so no later
        /// ingredient can reuse it. Tools that are not destroyed may serve several ingredients.
        /// </summary>
        public bool MatchesDirectly(Recipe recipe)
        {
            if (recipe?.items == null) return false;
            claimed.Clear();
            for (int index = 0; index < recipe.items.Count; index++)
            {
                RecipeItem ingredient = recipe.items[index];
                int match = Find(ingredient);
                if (match < 0) { claimed.Clear(); return false; }
                if (ingredient.destroyItem && !ingredient.isLiquid) claimed.Add(match);
            }
            claimed.Clear();
            return true;
        }

        /// <summary>
        /// Also true when a non-liquid item sits below the required condition, without checking
        /// whether combining could bring it high enough.
        /// </summary>
        public bool HasStockFor(RecipeItem ingredient)
        {
            return ingredient != null && (Find(ingredient) >= 0 ||
                (!ingredient.isLiquid && FindRepairTarget(ingredient) >= 0));
        }

        public bool TryConsume(RecipeItem ingredient) { return TryConsume(ingredient, out _); }

        /// <summary>
        /// used is the real game item, or null when the match is a result added by Produce.
        /// </summary>
        public bool TryConsume(RecipeItem ingredient, out Item used)
        {
            int index = Find(ingredient);
            if (index < 0) { used = null; return false; }
            used = items[index].Actual;
            Use(ingredient, index);
            return true;
        }

        /// <summary>
        /// Picks the repair target, then pours condition into it from combineable items with the
        /// same id, recording each transfer in combines. The snapshot changes even when the target
        /// still falls short.
        /// </summary>
        public bool TryRepairInto(RecipeItem ingredient, List<CraftCombine> combines)
        {
            if (ingredient == null || ingredient.isLiquid) return false;
            int target = FindRepairTarget(ingredient);
            if (target < 0) return false;
            var item = items[target];

            // Top up the target's condition by combining other stock of the same item.
            for (int source = 0; source < items.Count && 1f - item.Condition > 0f; source++)
            {
                if (source == target || !CanCombine(item, items[source])) continue;
                // Example: target at 0.6 and a source at 0.3 gives min(0.4, 0.3) = 0.3, so the
                // target reaches 0.9 and the source drops to 0; a next source at 0.5 then gives
                // only 0.1.
                float used = Mathf.Min(1f - item.Condition, items[source].Condition);
                if (used <= 0f) continue;
                item.Condition += used;
                items[source].Condition -= used;
                // Transfers are still applied in the snapshot when combines is null or an item is
                // only hypothetical; only the record is skipped.
                if (combines != null && item.Actual != null && items[source].Actual != null)
                    combines.Add(new CraftCombine(item.Actual, items[source].Actual));
            }
            // Rechecked through Satisfies, because the sources may not have held enough condition.
            return Satisfies(ingredient, target);
        }

        /// <summary>
        /// Adds hypothetical items with no real counterpart. A liquid result becomes one full
        /// container; otherwise at least one item is added, so an amount of 0 yields 1 and an
        /// amount of 3 yields 3.
        /// </summary>
        public void Produce(Recipe recipe)
        {
            RecipeResult result = recipe?.result;
            if (result == null) return;
            if (result.isLiquid)
            {
                Add(CraftItem.FromLiquidResult(result.id, result.resultCondition));
                return;
            }
            int amount = Mathf.Max(1, result.amount);
            for (int count = 0; count < amount; count++)
                Add(CraftItem.FromResult(result.id, result.resultCondition));
        }

        private void Add(CraftItem item)
        {
            // Must come first, so that appending never alters lists still shared with a clone.
            OwnIndex();
            items.Add(item);
            int index = items.Count - 1;
            all.Add(index);
            if (!string.IsNullOrEmpty(item.Id))
            {
                Bucket(byItemId, item.Id).Add(index);
                // An id "a$b" is filed under both "a$b" and "a"; an id starting with '$' gets no
                // prefix entry, because marker must be greater than 0.
                int marker = item.Id.IndexOf('$');
                if (marker > 0)
                    Bucket(byItemId, item.Id.Substring(0, marker)).Add(index);
            }
            for (int qualityIndex = 0; qualityIndex < item.Qualities.Count; qualityIndex++)
            {
                string id = item.Qualities[qualityIndex].id;
                if (!string.IsNullOrEmpty(id))
                    Bucket(byQualityId, id).Add(index);
            }
        }

        private static List<int> Bucket(Dictionary<string, List<int>> buckets, string key)
        {
            if (!buckets.TryGetValue(key, out List<int> bucket))
            {
                bucket = new List<int>();
                buckets[key] = bucket;
            }
            return bucket;
        }

        /// <summary>
        /// Pinned ingredients try their exact item, then their pinned id. Unpinned ingredients
        /// first skip items pinned elsewhere. When that pinned search finds nothing, the
        /// unrestricted search still runs, so pins steer matching but never block it.
        /// </summary>
        private int Find(RecipeItem ingredient)
        {
            if (ingredient == null) return -1;
            if (CraftIngredientPins.Active)
            {
                int pinned = -1;
                bool anyPin = CraftIngredientPins.TryGet(ingredient, out Item item, out string itemId);
                if (anyPin)
                {
                    if (item != null) pinned = Find(ingredient, item, null, false);
                    if (pinned < 0) pinned = Find(ingredient, null, itemId, false);
                }
                else pinned = Find(ingredient, null, null, true);
                if (pinned >= 0) return pinned;
            }
            return Find(ingredient, null, null, false);
        }

        /// <summary>
        /// only and onlyId narrow the search to one real item or one id, and skipReserved skips
        /// items pinned to any ingredient.
        /// </summary>
        private int Find(RecipeItem ingredient, Item only, string onlyId, bool skipReserved)
        {
            var candidates = Candidates(ingredient);
            // When the best tool quality is preferred, pick the highest-ranked satisfier
            // instead of the first match.
            bool bestQuality = !ingredient.isLiquid && !ingredient.specific &&
                RecipeFixPatcher.ShouldPrioritizeBestToolQuality(ingredient);
            int betterCandidate = -1;
            int betterRank = int.MinValue;
            float betterAmount = float.MinValue;
            float betterCondition = float.MinValue;
            for (int slot = 0; slot < candidates.Count; slot++)
            {
                int index = candidates[slot];
                var candidate = items[index];
                // Lets the pinned item through even when it is favourited; consumed or claimed
                // items stay excluded.
                bool pinned = only != null && candidate.Actual == only && candidate.Favourited &&
                    !candidate.Consumed && !claimed.Contains(index);
                if (IsUnavailable(index) && !pinned) continue;
                if (only != null && candidate.Actual != only) continue;
                if (onlyId != null && !string.Equals(candidate.Id, onlyId,
                    System.StringComparison.OrdinalIgnoreCase)) continue;
                if (skipReserved && CraftIngredientPins.IsReserved(candidate.Actual)) continue;
                if (ingredient.isLiquid)
                {
                    if (MatchesLiquid(ingredient, candidate)) return index;
                    continue;
                }
                // Items that hold contents are never used as non-liquid ingredients.
                if (candidate.ContainerItemCount > 0) continue;
                if (!SatisfiesAtLeast(ingredient, candidate)) continue;
                // Without quality ranking, the first satisfying candidate in bucket order wins.
                if (ingredient.specific || !bestQuality) return index;

                // Prefer the higher rank; ties go to the larger quality amount, then condition.
                int rank = RecipeFixPatcher.PreferredToolRank(ingredient, candidate.Id);
                float amount = MatchedQualityAmount(ingredient, candidate);
                if (rank > betterRank || (rank == betterRank && (amount > betterAmount ||
                    Mathf.Approximately(amount, betterAmount) && candidate.Condition > betterCondition)))
                {
                    betterCandidate = index;
                    betterRank = rank;
                    betterAmount = amount;
                    betterCondition = candidate.Condition;
                }
            }
            // -1 when nothing qualified.
            return betterCandidate;
        }

        /// <summary>
        /// Liquid ingredients scan all items; specific ones use the id bucket, which also holds '$'
        /// variants filed under the prefix. Quality ingredients use the quality bucket, and an
        /// ingredient with no quality id gets none.
        /// </summary>
        private List<int> Candidates(RecipeItem ingredient)
        {
            if (ingredient.isLiquid) return all;
            if (ingredient.specific)
                return byItemId.TryGetValue(ingredient.specificId, out var exact) ? exact : NoCandidates;
            if (ingredient.quality == null || string.IsNullOrEmpty(ingredient.quality.id))
                return NoCandidates;
            return byQualityId.TryGetValue(ingredient.quality.id, out var byQuality) ? byQuality : NoCandidates;
        }

        private int FindRepairTarget(RecipeItem ingredient)
        {
            var candidates = Candidates(ingredient);
            // Among compatible items below the required condition, use the one closest to it.
            int target = -1;
            // Skips hypothetical results, empty or filled containers, liquid containers, items
            // already at the minimum and worn-out items. Example: with a minimum of 0.8, items at
            // 0.5 and 0.7 give the 0.7 one; ties keep the first found.
            for (int slot = 0; slot < candidates.Count; slot++)
            {
                int index = candidates[slot];
                var candidate = items[index];
                if (IsUnavailable(index) || candidate.Actual == null ||
                    candidate.ContainerItemCount > 0 || candidate.Id == ingredient.ignoredId ||
                    candidate.IsLiquidContainer || candidate.Condition <= 0f ||
                    candidate.Condition >= ingredient.minimumCondition) continue;
                bool compatible = ingredient.specific
                    ? ingredient.DoesUseItemType(candidate.Actual)
                    : MatchedQuality(ingredient, candidate) != null;
                if (!compatible) continue;
                if (target < 0 || candidate.Condition > items[target].Condition) target = index;
            }
            return target;
        }

        /// <summary>
        /// Favourited items are unavailable here; Find makes an exception only for a pinned
        /// favourite.
        /// </summary>
        private bool IsUnavailable(int index)
        {
            CraftItem item = items[index];
            return item.Consumed || item.Favourited || claimed.Contains(index);
        }

        /// <summary>
        /// Unlike Find, this does not look at claimed indexes.
        /// </summary>
        private bool Satisfies(RecipeItem ingredient, int index)
        {
            CraftItem item = items[index];
            if (item.Consumed || item.Favourited) return false;
            if (!ingredient.isLiquid) return item.ContainerItemCount == 0 && SatisfiesAtLeast(ingredient, item);
            return MatchesLiquid(ingredient, item);
        }

        /// <summary>
        /// Checks condition limits before identity. With noMaxCondition, an item at 1.0 fails while
        /// one at 0.99 passes. Real items defer to DoesUseItemType, while hypothetical ones need an
        /// exact, case-sensitive id.
        /// </summary>
        private static bool SatisfiesAtLeast(RecipeItem ingredient, CraftItem item)
        {
            if (item.Condition < ingredient.minimumCondition) return false;
            if (ingredient.noMaxCondition && item.Condition >= 0.991f) return false;
            if (item.DestroyAtZeroCondition && item.Condition <= 0f) return false;
            if (item.Id == ingredient.ignoredId) return false;
            if (ingredient.specific)
            {
                if (item.Actual != null) return ingredient.DoesUseItemType(item.Actual);
                return item.Id == ingredient.specificId;
            }
            return MatchedQuality(ingredient, item) != null;
        }

        /// <summary>
        /// For a specific liquid, the amount held must reach minimumCondition. For a quality, each
        /// known liquid's qualities are scaled by its amount and tested; unknown liquid ids are
        /// skipped.
        /// </summary>
        private static bool MatchesLiquid(RecipeItem ingredient, CraftItem item)
        {
            if (!item.IsLiquidContainer) return false;
            if (ingredient.specific)
                return item.AmountOfLiquid(ingredient.specificId) >= ingredient.minimumCondition;
            if (ingredient.quality == null) return false;
            for (int index = 0; index < item.Liquids.Count; index++)
            {
                var liquid = item.Liquids[index];
                if (Liquids.Registry.TryGetValue(liquid.Id, out var definition) &&
                    MatchedQuality(ingredient.quality, definition.GetScaledQualities(liquid.Amount)) != null)
                    return true;
            }
            return false;
        }

        private static CraftingQuality MatchedQuality(RecipeItem ingredient, CraftItem item)
        {
            return ingredient?.quality != null ? MatchedQuality(ingredient.quality, item.Qualities) : null;
        }

        /// <summary>
        /// Returns the first quality with the same id and at least the required amount; ids compare
        /// case-sensitively.
        /// </summary>
        private static CraftingQuality MatchedQuality(CraftingQuality target, List<CraftingQuality> qualities)
        {
            for (int index = 0; index < qualities.Count; index++)
                if (qualities[index].id == target.id && qualities[index].amount >= target.amount)
                    return qualities[index];
            return null;
        }

        /// <summary>
        /// float.MinValue when nothing matches, so such a candidate ranks below any real amount.
        /// </summary>
        private static float MatchedQualityAmount(RecipeItem ingredient, CraftItem item)
        {
            return MatchedQuality(ingredient, item)?.amount ?? float.MinValue;
        }

        /// <summary>
        /// Specific ingredients cost minimumCondition. Quality ingredients cost the required amount
        /// divided by the item's amount, so needing 1 from an item offering 4 removes 0.25
        /// condition. Destroyed ingredients are marked consumed whatever condition remains.
        /// </summary>
        private void Use(RecipeItem ingredient, int index)
        {
            CraftItem item = items[index];
            if (ingredient.isLiquid)
            {
                UseLiquid(ingredient, item);
                return;
            }
            if (ingredient.specific)
                item.Condition -= ingredient.minimumCondition;
            else
            {
                var quality = MatchedQuality(ingredient, item);
                if (quality != null && quality.amount > 0f)
                    item.Condition -= ingredient.quality.amount / quality.amount;
            }
            if (ingredient.destroyItem) item.Consumed = true;
        }

        /// <summary>
        /// Only the first qualifying liquid is drained. Example: 10 units whose scaled quality is
        /// 4, with 1 required, drains 10 × (1/4) = 2.5 units; a specific liquid drains
        /// minimumCondition units.
        /// </summary>
        private static void UseLiquid(RecipeItem ingredient, CraftItem item)
        {
            if (ingredient.specific)
            {
                item.DrainLiquid(ingredient.specificId, ingredient.minimumCondition);
                return;
            }
            for (int index = 0; index < item.Liquids.Count; index++)
            {
                var liquid = item.Liquids[index];
                if (!Liquids.Registry.TryGetValue(liquid.Id, out var definition)) continue;
                var quality = MatchedQuality(ingredient.quality, definition.GetScaledQualities(liquid.Amount));
                if (quality == null || quality.amount <= 0f) continue;
                item.DrainLiquid(liquid.Id, liquid.Amount * (ingredient.quality.amount / quality.amount));
                return;
            }
        }

        /// <summary>
        /// Only two distinct real, non-container items with the same id (ignoring case) qualify,
        /// and both must be combineable. The source must also be usable and have condition left.
        /// </summary>
        private static bool CanCombine(CraftItem target, CraftItem source)
        {
            if (target.Actual == null || source.Actual == null || ReferenceEquals(target, source))
                return false;
            if (source.Consumed || source.Favourited || source.ContainerItemCount > 0 || source.Condition <= 0f)
                return false;
            if (target.IsLiquidContainer || source.IsLiquidContainer)
                return false;
            if (!string.Equals(target.Id, source.Id, System.StringComparison.OrdinalIgnoreCase))
                return false;
            return target.Actual.Stats.combineable && source.Actual.Stats.combineable;
        }

        /// <summary>
        /// Order-sensitive hash over ids, conditions, flags, content counts, quality amounts and
        /// liquid amounts. For example, an item both consumed and favourited adds 20 at its flag
        /// step.
        /// </summary>
        private static int ComputeRevision(List<CraftItem> items)
        {
            int hash = items.Count;
            for (int index = 0; index < items.Count; index++)
            {
                var item = items[index];
                unchecked
                {
                    hash = hash * 31 + StableHash(item.Id);
                    hash = hash * 31 + item.Condition.GetHashCode();
                    hash = hash * 31 + (item.Consumed ? 7 : 0) + (item.Favourited ? 13 : 0) +
                        item.ContainerItemCount;
                    for (int quality = 0; quality < item.Qualities.Count; quality++)
                        hash = hash * 31 + item.Qualities[quality].amount.GetHashCode();
                    for (int liquid = 0; liquid < item.Liquids.Count; liquid++)
                        hash = hash * 31 + item.Liquids[liquid].Amount.GetHashCode();
                }
            }
            return hash == 0 ? 1 : hash;
        }

        /// <summary>
        /// Lowercases each character, so ids differing only in case hash alike, matching the
        /// byItemId comparer.
        /// </summary>
        private static int StableHash(string value)
        {
            if (string.IsNullOrEmpty(value)) return 0;
            unchecked
            {
                int hash = 23;
                for (int index = 0; index < value.Length; index++)
                    hash = hash * 31 + char.ToLowerInvariant(value[index]);
                return hash;
            }
        }
    }

    /// <summary>
    /// Mutable snapshot of one item's crafting-relevant state; changing it never touches the game
    /// object.
    /// </summary>
    internal sealed class CraftItem
    {
        public Item Actual;           // null for a hypothetical result being crafted later
        public string Id;
        public float Condition;
        public bool Consumed;
        public bool Favourited;
        public bool DestroyAtZeroCondition;
        /// <summary>
        /// A value above zero keeps the item out of non-liquid matching, repair and combining.
        /// </summary>
        public int ContainerItemCount;
        public bool IsLiquidContainer;
        public readonly List<CraftingQuality> Qualities;
        public readonly List<CraftLiquid> Liquids;

        /// <summary>
        /// Used by the factories, which fill the empty lists.
        /// </summary>
        private CraftItem() { Qualities = new List<CraftingQuality>(); Liquids = new List<CraftLiquid>(); }

        /// <summary>
        /// Used by Clone to share or pass in the lists it chooses.
        /// </summary>
        private CraftItem(List<CraftingQuality> qualities, List<CraftLiquid> liquids)
        {
            Qualities = qualities; Liquids = liquids;
        }

        /// <summary>
        /// Copies quality id and amount into new objects, so the snapshot does not hold the game's
        /// quality entries.
        /// </summary>
        public static CraftItem FromItem(Item item)
        {
            var result = new CraftItem
            {
                Actual = item,
                Id = item.id,
                Condition = item.condition,
                Favourited = item.favourited,
                DestroyAtZeroCondition = item.Stats != null && item.Stats.destroyAtZeroCondition
            };
            var qualities = item.Stats?.qualities;
            if (qualities != null)
                for (int index = 0; index < qualities.Count; index++)
                    result.Qualities.Add(new CraftingQuality(qualities[index].id, qualities[index].amount));
            if (item.TryGetComponent<Container>(out var container))
                result.ContainerItemCount = container.itemCount;
            if (item.TryGetComponent<WaterContainerItem>(out var liquidContainer))
            {
                result.IsLiquidContainer = true;
                var liquidStack = liquidContainer.stack;
                for (int index = 0; index < liquidStack.Count; index++)
                    result.Liquids.Add(new CraftLiquid(liquidStack[index].liquidId, liquidStack[index].amount));
            }
            return result;
        }

        /// <summary>
        /// Builds a hypothetical result with no Actual; an id missing from Item.GlobalItems leaves
        /// it with no qualities and DestroyAtZeroCondition false.
        /// </summary>
        public static CraftItem FromResult(string id, float condition)
        {
            var result = new CraftItem { Id = id, Condition = condition };
            if (Item.GlobalItems.TryGetValue(id, out var info))
            {
                result.DestroyAtZeroCondition = info.destroyAtZeroCondition;
                if (info.qualities != null)
                    for (int index = 0; index < info.qualities.Count; index++)
                        result.Qualities.Add(new CraftingQuality(info.qualities[index].id, info.qualities[index].amount));
            }
            return result;
        }

        /// <summary>
        /// The container's Id is the liquid id itself; an amount of zero or less produces an empty
        /// container that is still counted as full.
        /// </summary>
        public static CraftItem FromLiquidResult(string id, float amount)
        {
            var result = new CraftItem { Id = id, Condition = 1f, IsLiquidContainer = true };
            if (amount > 0f) result.Liquids.Add(new CraftLiquid(id, amount));
            return result;
        }

        /// <summary>
        /// Qualities is shared, since this code never edits it after creation. Non-empty Liquids is
        /// copied because DrainLiquid changes it, while an empty list is shared, as draining it
        /// does nothing.
        /// </summary>
        public CraftItem Clone()
        {
            return new CraftItem(Qualities, Liquids.Count == 0 ? Liquids : new List<CraftLiquid>(Liquids)) {
                Actual = Actual, Id = Id, Condition = Condition, Consumed = Consumed, Favourited = Favourited,
                DestroyAtZeroCondition = DestroyAtZeroCondition,
                ContainerItemCount = ContainerItemCount, IsLiquidContainer = IsLiquidContainer
            };
        }

        /// <summary>
        /// Exact, case-sensitive id match; returns the first entry's amount, or 0 when none
        /// matches.
        /// </summary>
        public float AmountOfLiquid(string id)
        {
            for (int index = 0; index < Liquids.Count; index++)
                if (Liquids[index].Id == id) return Liquids[index].Amount;
            return 0f;
        }

        /// <summary>
        /// Walks backwards so entries can be removed mid-loop, and reduces every entry with the id
        /// by up to amount. Example: 3 units drained by 2.7 leaves 0.3, below 0.5, so the entry is
        /// dropped.
        /// </summary>
        public void DrainLiquid(string id, float amount)
        {
            if (amount <= 0f) return;
            for (int index = Liquids.Count - 1; index >= 0; index--)
            {
                if (!string.Equals(Liquids[index].Id, id, System.StringComparison.OrdinalIgnoreCase)) continue;
                float amountAfter = Liquids[index].Amount - Mathf.Min(Liquids[index].Amount, amount);
                if (amountAfter < 0.5f)
                    Liquids.RemoveAt(index);
                else
                    Liquids[index] = new CraftLiquid(id, amountAfter);
            }
            // For real liquid containers, condition becomes the fill fraction: 4 units left out of
            // a capacity of 10 gives 0.4. Hypothetical containers keep their condition.
            if (!IsLiquidContainer || Actual == null ||
                !(Actual.Stats is LiquidItemInfo stats) || stats.capacity <= 0f) return;
            float total = 0f;
            for (int index = 0; index < Liquids.Count; index++) total += Liquids[index].Amount;
            Condition = total / stats.capacity;
        }
    }

    /// <summary>
    /// A struct, so DrainLiquid writes a new value back into the list instead of editing the entry
    /// in place.
    /// </summary>
    internal struct CraftLiquid
    {
        public readonly string Id;
        public float Amount;
        public CraftLiquid(string id, float amount) { Id = id; Amount = amount; }
    }

    /// <summary>
    /// Records one transfer of condition from Source into Target made during TryRepairInto.
    /// </summary>
    internal sealed class CraftCombine
    {
        public Item Target { get; }
        public Item Source { get; }
        public CraftCombine(Item target, Item source) { Target = target; Source = source; }
    }

    /// <summary>
    /// The union of the player's own items and ground items within reach, each held once.
    /// </summary>
    internal static class ReachableItems
    {
        /// <summary>
        /// Radius, in world units, of the circle scanned around the body for ground items.
        /// </summary>
        private const float Reach = 10f;
        private static readonly List<Item> Ground = new List<Item>();
        /// <summary>
        /// Shared de-duplication set. RefreshGround clears it, so Gather must refresh the ground
        /// before adding anything.
        /// </summary>
        private static readonly HashSet<Item> Seen = new HashSet<Item>();
        /// <summary>
        /// Ground is reused while the frame number, the body and its position all stay the same.
        /// </summary>
        private static int groundFrame = -1;
        private static Body groundBody;
        private static Vector2 groundOrigin;
        /// <summary>
        /// Looked up once on first use; -1 marks "not yet fetched".
        /// </summary>
        private static int itemLayerMask = -1;

        public static bool Refreshing => refreshing;
        /// <summary>
        /// Between BeginRefresh and EndRefresh, MatchIngredients reuses one gathered pool per body,
        /// so items moved within that window are not seen.
        /// </summary>
        public static void BeginRefresh() { refreshing = true; refreshPool = null; }
        public static void EndRefresh() { refreshing = false; refreshPool = null; refreshBody = null; }
        static bool refreshing;
        static List<Item> refreshPool;
        static Body refreshBody;

        /// <summary>
        /// The body's own items come first, then ground items not already added; a null body yields
        /// an empty list.
        /// </summary>
        public static List<Item> Gather(Body body)
        {
            var result = new List<Item>();
            Seen.Clear();
            if (body == null) return result;

            RefreshGround(body);
            AddRange(result, body.GetAllItemsThorough());
            for (int index = 0; index < Ground.Count; index++)
                Add(result, Ground[index]);
            return result;
        }

        /// <summary>
        /// Matches ingredients in recipe order and excludes each destroyed, non-liquid match from
        /// later ingredients. The result lines up with recipe.items, with null for each gap when
        /// tolerateMissing is set; otherwise a gap returns null.
        /// </summary>
        public static List<Item> MatchIngredients(Recipe recipe, Body body, bool tolerateMissing)
        {
            var pool = refreshing ? RefreshPool(body) : Gather(body);
            var matched = new List<Item>();
            var exclusions = new List<Item>();
            for (int index = 0; index < recipe.items.Count; index++)
            {
                RecipeItem ingredient = recipe.items[index];
                Item match = ingredient.GetMatchingItem(pool, exclusions);
                if (match != null)
                {
                    matched.Add(match);
                    if (ingredient.destroyItem && !ingredient.isLiquid) exclusions.Add(match);
                }
                else if (tolerateMissing) matched.Add(null);
                else return null;
            }
            return matched;
        }

        /// <summary>
        /// Forces the next Gather to rescan the ground, even within the same frame.
        /// </summary>
        public static void InvalidateGround()
        {
            groundFrame = -1;
        }

        /// <summary>
        /// Gathers again only when no pool is cached yet or a different body asks.
        /// </summary>
        private static List<Item> RefreshPool(Body body)
        {
            if (refreshPool == null || refreshBody != body)
            {
                refreshPool = Gather(body);
                refreshBody = body;
            }
            return refreshPool;
        }

        private static void RefreshGround(Body body)
        {
            var origin = (Vector2)body.transform.position;
            // A cache hit needs the same frame, the same body and an unchanged position.
            if (groundFrame == Time.frameCount && groundBody == body && groundOrigin == origin)
                return;

            if (itemLayerMask < 0) itemLayerMask = LayerMask.GetMask("Item");
            Ground.Clear();
            Seen.Clear();
            var hits = Physics2D.OverlapCircleAll(origin, Reach, itemLayerMask);
            for (int hitIndex = 0; hitIndex < hits.Length; hitIndex++)
            {
                // Skips destroyed colliders and objects without an Item; Seen drops an item
                // reached through more than one collider.
                if (!hits[hitIndex] || !hits[hitIndex].TryGetComponent<Item>(out var item) ||
                    !item || !Seen.Add(item)) continue;
                // Only items that the body's DoPickupCheck accepts are kept.
                if (body.DoPickupCheck(item, true)) Ground.Add(item);
            }
            // Emptied again so Gather's own de-duplication starts fresh.
            Seen.Clear();
            groundFrame = Time.frameCount;
            groundBody = body;
            groundOrigin = origin;
        }

        private static void AddRange(List<Item> pool, List<Item> source)
        {
            for (int index = 0; index < source.Count; index++)
                Add(pool, source[index]);
        }

        private static void Add(List<Item> pool, Item item)
        {
            if (item != null && Seen.Add(item)) pool.Add(item);
        }
    }

    /// <summary>
    /// One intermediate recipe and how many times it must be crafted.
    /// </summary>
    internal sealed class CraftStep
    {
        public Recipe Recipe;
        public int Count;
    }

    /// <summary>
    /// Result of planning: whether the final recipe can be made, how many were requested and at
    /// most possible, and the combines and intermediate crafts needed first.
    /// </summary>
    internal sealed class CraftPlan
    {
        public Recipe FinalRecipe;
        public bool CanCraft;
        public int RequestedAmount;
        public int MaxCraftable;
        public readonly List<CraftCombine> Combines = new List<CraftCombine>();
        public readonly List<CraftStep> Intermediates = new List<CraftStep>();

        public bool HasPreparations => Combines.Count > 0 || Intermediates.Count > 0;
        /// <summary>
        /// Counts crafts only: 2 requested plus intermediates of 3 and 1 gives 6; combines are not
        /// counted.
        /// </summary>
        public int TotalSteps
        {
            get
            {
                int total = RequestedAmount;
                for (int index = 0; index < Intermediates.Count; index++)
                    total += Intermediates[index].Count;
                return total;
            }
        }
    }
}
