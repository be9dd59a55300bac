/*
 * Decides whether a recipe can be crafted from a CraftInventory snapshot and how many times,
 * counting ingredients that other recipes can produce. Build clones the snapshot and calls
 * TryPlanOne once per attempt; each ingredient is taken from stock, from a repair, or by recursing
 * through TryAutoCraft and TryPlanSource into a recipe that produces it, with the intermediate
 * steps and combines recorded along the way. IsCraftable and MaxCraftable memoize results per
 * recipe index in static dictionaries, which EnsureCacheGeneration clears when the inventory
 * revision or the pin version changes. Producer lookups go through static result-id and quality
 * indexes, which are rebuilt lazily when the recipe list instance or its count changes.
 * InspectIngredient reports a status for a single ingredient, and SelfCheck cross-checks these
 * answers against each other and against live matching.
 */
using System;
using System.Collections.Generic;

namespace QoL_Unknown
{
    // Crafting planner. All craftability decisions are made against an
    // explicit CraftInventory snapshot.
    //
    // Chain semantics:
    //   * consumed ingredients are removed from the snapshot, so a full chain
    //     can be staged first and executed as one batch;
    //   * intermediate steps and combines are only collected for the
    //     requested amount; further attempts only count the maximum.
    internal static class CraftPlanner
    {
        /// <summary>
        /// Upper bound for every amount: Clamp limits requests to 1..99, and a scanMax build makes
        /// at most 99 attempts, so MaxCraftable never exceeds 99.
        /// </summary>
        public const int MaxBulkAmount = 99;

        /// <summary>
        /// TryPlanOne fails once depth exceeds this value, and each auto-craft adds one level, so a
        /// chain can be the top recipe plus at most eight nested producer levels.
        /// </summary>
        private const int MaxChainDepth = 8;

        public static CraftPlan Build(Recipe recipe, int requestedAmount, CraftInventory inventory)
        {
            // With scanMax on, MaxCraftable counts up to 99 even when fewer crafts are requested.
            return Build(recipe, requestedAmount, inventory, true);
        }

        // scanMax=false stops after the requested amount instead of counting
        // up to MaxBulkAmount.
        public static CraftPlan Build(Recipe recipe, int requestedAmount, CraftInventory inventory, bool scanMax)
        {
            // RequestedAmount is kept at least 1 even when the plan fails. CanCraft is only set on
            // the success path below.
            CraftPlan plan = new CraftPlan
            {
                FinalRecipe = recipe,
                RequestedAmount = Math.Max(1, requestedAmount)
            };
            if (recipe == null || inventory == null)
            {
                return plan;
            }

            // Example: a request of 0 becomes 1, and 150 becomes 99.
            int requested = Clamp(requestedAmount);
            int searchUntil = scanMax ? MaxBulkAmount : requested;
            // Planning mutates this clone, so each attempt plans against the stock that earlier
            // attempts left behind.
            CraftInventory working = inventory.Clone();
            int satisfied = 0;
            List<CraftStep> attemptSteps = new List<CraftStep>();
            List<CraftCombine> attemptCombines = new List<CraftCombine>();
            // Example: requested 3, scanMax on, enough stock for 5. Attempts 0 to 4 succeed and
            // attempt 5 fails, so MaxCraftable is 5, steps are captured for attempts 0 to 2 only,
            // and RequestedAmount becomes min(3, 5) = 3.
            for (int attempt = 0; attempt < searchUntil; attempt++)
            {
                // Lists are reused across attempts. A successful attempt's entries have already
                // been copied into the plan, so clearing them here loses nothing.
                attemptSteps.Clear();
                attemptCombines.Clear();
                // Attempts past the requested count pass null lists, so those attempts are only
                // counted and nothing is recorded.
                bool capture = attempt < requested;
                // Each attempt starts with an empty chain set. The chain holds the auto-craft keys
                // currently being expanded, which stops cycles.
                if (!TryPlanOne(recipe, working,
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0,
                        capture ? attemptSteps : null,
                        capture ? attemptCombines : null))
                {
                    // The first failed attempt ends the search. Its partial consumption stays in
                    // the clone, which is not used again.
                    break;
                }
                if (capture)
                {
                    plan.Intermediates.AddRange(attemptSteps);
                    plan.Combines.AddRange(attemptCombines);
                }
                satisfied++;
            }

            plan.MaxCraftable = satisfied;
            if (satisfied <= 0)
            {
                return plan;
            }

            // With scanMax off, satisfied cannot exceed requested. Otherwise, for example, a
            // request of 10 with 4 satisfied yields 4.
            plan.RequestedAmount = Math.Min(requested, satisfied);
            plan.CanCraft = true;
            return plan;
        }

        public static bool IsCraftable(Recipe recipe, CraftInventory inventory)
        {
            if (recipe == null || inventory == null)
            {
                return false;
            }
            // Both caches are cleared whenever the revision or CraftIngredientPins.Version differs
            // from the last call.
            EnsureCacheGeneration(inventory.Revision);
            bool cached;
            // Entries are keyed only by recipe.index, so two inventories that share a Revision
            // value also share cached results.
            if (CraftableByRecipe.TryGetValue(recipe.index, out cached))
            {
                return cached;
            }
            bool value = EvaluateCraftable(recipe, inventory);
            CraftableByRecipe[recipe.index] = value;
            return value;
        }

        public static int MaxCraftable(Recipe recipe, CraftInventory inventory)
        {
            if (recipe == null || inventory == null)
            {
                return 0;
            }
            EnsureCacheGeneration(inventory.Revision);
            int cached;
            if (MaxByRecipe.TryGetValue(recipe.index, out cached))
            {
                return cached;
            }
            // Runs a full scan of up to 99 attempts. Only the count from the plan is kept.
            CraftPlan plan = Build(recipe, MaxBulkAmount, inventory);
            MaxByRecipe[recipe.index] = plan.MaxCraftable;
            return plan.MaxCraftable;
        }

        /// <summary>
        /// Consumes from working as a side effect. The order tried is stock, then repair followed
        /// by consume, then a producing recipe. usedItem is only set when a real item was consumed.
        /// </summary>
        public static CraftIngredientStatus InspectIngredient(RecipeItem ingredient, CraftInventory working, HashSet<string> coveredAutoCrafts, out Item usedItem)
        {
            usedItem = null;
            if (ingredient == null || working == null)
            {
                return CraftIngredientStatus.Missing;
            }
            Item item;
            if (working.TryConsume(ingredient, out item))
            {
                return ClassifyConsumed(ingredient, item, coveredAutoCrafts, out usedItem);
            }
            // Repairs pass null combines here, so nothing from this path is recorded for
            // execution.
            if (working.TryRepairInto(ingredient, null) && working.TryConsume(ingredient, out item))
            {
                return ClassifyConsumed(ingredient, item, coveredAutoCrafts, out usedItem);
            }
            string key = AutoCraftKey(ingredient);
            if (string.IsNullOrEmpty(key))
            {
                return CraftIngredientStatus.Missing;
            }
            // The chain is seeded with the key so the producer cannot recursively auto-craft that
            // same key. The check starts at depth 1 and records neither steps nor combines.
            if (!TryPlanSource(ingredient, key, working,
                    new HashSet<string>(StringComparer.OrdinalIgnoreCase) { key },
                    1, null, null))
            {
                // A key exists, but no visible producer could be planned from the remaining stock.
                return CraftIngredientStatus.AutoCraftableButBlocked;
            }
            if (coveredAutoCrafts != null)
            {
                coveredAutoCrafts.Add(key);
            }
            return CraftIngredientStatus.AutoCraftable;
        }

        // A consumed real item is reported as available together with that
        // item. Consuming without an item means a planned result covered the
        // ingredient, so it is reported as auto-craftable when it has a key.
        private static CraftIngredientStatus ClassifyConsumed(RecipeItem ingredient, Item consumed, HashSet<string> coveredAutoCrafts, out Item usedItem)
        {
            if (consumed != null)
            {
                usedItem = consumed;
                return CraftIngredientStatus.Available;
            }
            usedItem = null;
            string key = AutoCraftKey(ingredient);
            if (string.IsNullOrEmpty(key))
            {
                return CraftIngredientStatus.Available;
            }
            if (coveredAutoCrafts != null)
            {
                coveredAutoCrafts.Add(key);
            }
            return CraftIngredientStatus.AutoCraftable;
        }

        // A specific ingredient is keyed by its specific id, a generic one by
        // its quality id. Results that are excluded from auto-crafting have
        // no key.
        public static string AutoCraftKey(RecipeItem ingredient)
        {
            if (ingredient == null)
            {
                return null;
            }
            // Example: a generic ingredient with no quality yields a null key, so it is reported
            // as Missing or Available rather than auto-craftable.
            string key = ingredient.specific ? ingredient.specificId : ingredient.quality?.id;
            if (string.IsNullOrEmpty(key) || NonAutoCraftableResults.Contains(key))
            {
                return null;
            }
            // Even a non-empty key becomes null when the live item info carries the no-auto-craft
            // tag.
            return IsExcludedFromAutoCraft(key) ? null : key;
        }

        // Debug self-check. Read-only.
        public static string SelfCheck()
        {
            // Returns a summary string. An inconsistent recipe can add up to two to the count, one
            // for the direct/live mismatch and one for any planner mismatch.
            Body body = PlayerCamera.main?.body;
            if (body == null || Recipes.recipes == null)
            {
                return "Craft self-check: no player body loaded.";
            }
            CraftInventory captured = CraftInventory.Capture(body);
            // A second capture of the same body checks that a separate snapshot gives the same
            // answer through the shared cache.
            CraftInventory secondCapture = CraftInventory.Capture(body);
            int total = 0;
            int craftable = 0;
            int inconsistent = 0;
            for (int i = 0; i < Recipes.recipes.Count; i++)
            {
                Recipe recipe = Recipes.recipes[i];
                if (recipe == null || !recipe.visible)
                {
                    continue;
                }
                total++;
                bool ok = IsCraftable(recipe, captured);
                int max = MaxCraftable(recipe, captured);
                bool okAgain = IsCraftable(recipe, captured);
                bool okSecondCapture = IsCraftable(recipe, secondCapture);
                // Asking for five more than the maximum must come back clamped to exactly max, and
                // must be craftable exactly when ok is true.
                CraftPlan clamped = Build(recipe, max + 5, captured);
                bool direct = captured.MatchesDirectly(recipe);
                // Compares the snapshot's direct match with the live reachable-items match for the
                // same body.
                bool live = ReachableItems.MatchIngredients(recipe, body, false) != null;
                if (direct != live)
                {
                    inconsistent++;
                }
                if (ok != (max >= 1) || okAgain != ok || okSecondCapture != ok ||
                    clamped.CanCraft != ok || (ok && clamped.RequestedAmount != max))
                {
                    inconsistent++;
                }
                if (ok)
                {
                    craftable++;
                }
            }
            return "Craft self-check: " + total + " recipes, " + craftable + " craftable, " + inconsistent + " inconsistent.";
        }

        private static bool EvaluateCraftable(Recipe recipe, CraftInventory inventory)
        {
            // Cheap exact check first (single stock pass, no snapshot copies).
            if (inventory.MatchesDirectly(recipe))
            {
                return true;
            }
            // Every ingredient must have at least one stock candidate or be
            // coverable by an auto-craftable result before any plan is tried.
            for (int i = 0; i < recipe.items.Count; i++)
            {
                // Rejects early when an ingredient has neither stock nor any producer, which
                // avoids cloning and recursive planning.
                if (!inventory.HasStockFor(recipe.items[i]) && !HasAutoCraftSource(recipe.items[i]))
                {
                    return false;
                }
            }
            // The trial runs on a clone, so the caller's snapshot is not mutated by this check.
            CraftInventory working = inventory.Clone();
            return TryPlanOne(recipe, working,
                new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0, null, null);
        }

        // Cheap pre-check used before trying the expensive planner: a missing
        // ingredient with a recipe producing its key is *possibly* coverable.
        // Whether the chain actually succeeds is still decided by the planner.
        private static bool HasAutoCraftSource(RecipeItem ingredient)
        {
            string key = AutoCraftKey(ingredient);
            if (string.IsNullOrEmpty(key) || Recipes.recipes == null)
            {
                return false;
            }
            RebuildRecipeIndexIfNeeded();
            // A generic ingredient can be matched by a producer's result quality or its result id;
            // a specific one only by id.
            return (!ingredient.specific && RecipesByResultQuality.ContainsKey(key)) ||
                   RecipesByResultId.ContainsKey(key);
        }

        // Plans how to make one instance of recipe from working stock,
        // mutating working. Each ingredient is taken from stock, from a repair,
        // or from an auto-crafted dependency result.
        private static bool TryPlanOne(Recipe recipe, CraftInventory working, HashSet<string> chain, int depth, List<CraftStep> steps, List<CraftCombine> combines)
        {
            if (recipe == null || depth > MaxChainDepth)
            {
                return false;
            }
            for (int i = 0; i < recipe.items.Count; i++)
            {
                RecipeItem request = recipe.items[i];
                // If an ingredient cannot be covered at all, the method returns false and leaves
                // working partly consumed. Callers therefore plan on clones, or fail along with
                // it.
                if (working.TryConsume(request))
                {
                    continue;
                }
                // Combines from a repair are recorded only when a list is passed in.
                if (!working.TryRepairInto(request, combines) || !working.TryConsume(request))
                {
                    if (!TryAutoCraft(request, working, chain, depth, steps, combines))
                    {
                        return false;
                    }
                }
            }
            // Adds this recipe's result to working, so that TryPlanSource's following TryConsume
            // can take it as the missing ingredient.
            working.Produce(recipe);
            return true;
        }

        private static bool TryAutoCraft(RecipeItem missingIngredient, CraftInventory working, HashSet<string> chain, int depth, List<CraftStep> steps, List<CraftCombine> combines)
        {
            string key = AutoCraftKey(missingIngredient);
            // Example: if A needs B and B needs A, expanding A again while it is still in the
            // chain fails instead of recursing forever.
            if (string.IsNullOrEmpty(key) || chain.Contains(key))
            {
                return false;
            }
            chain.Add(key);
            bool success = TryPlanSource(missingIngredient, key, working, chain, depth + 1, steps, combines);
            // The key is removed on return so the chain holds only the current path. A sibling
            // ingredient may then auto-craft the same key again.
            chain.Remove(key);
            return success;
        }

        // Tries each visible recipe that can produce resultId until one
        // succeeds with the remaining ingredients. Earlier candidates are tried
        // on clones and adopted on success; the last visible candidate works
        // on the snapshot directly.
        private static bool TryPlanSource(RecipeItem ingredient, string resultId, CraftInventory working, HashSet<string> chain, int depth, List<CraftStep> steps, List<CraftCombine> combines)
        {
            if (Recipes.recipes == null)
            {
                return false;
            }
            RebuildRecipeIndexIfNeeded();
            List<Recipe> candidates = null;
            // For a generic ingredient the quality index is used when it has an entry. Only when
            // it has none does the lookup fall back to the exact-id index.
            if (!ingredient.specific)
            {
                RecipesByResultQuality.TryGetValue(resultId, out candidates);
            }
            // Exact-id producers are always valid (generic and specific
            // ingredients). A specific ingredient never uses quality matches.
            if (candidates == null && !RecipesByResultId.TryGetValue(resultId, out candidates))
            {
                return false;
            }
            // Example: with candidates [visible A, hidden B, visible C, hidden D], finalIndex is
            // 2. A is tried on a clone, and C runs on working directly.
            int finalIndex = candidates.Count - 1;
            while (finalIndex >= 0 && !candidates[finalIndex].visible)
            {
                finalIndex--;
            }
            for (int i = 0; i <= finalIndex; i++)
            {
                Recipe candidate = candidates[i];
                if (!candidate.visible)
                {
                    continue;
                }
                bool isFinal = i == finalIndex;
                // The last candidate has nothing left to fall back on, so it skips the clone. If
                // it fails, working may be left partly consumed.
                CraftInventory attempt = isFinal ? working : working.Clone();
                // A cloned attempt collects its steps and combines separately,
                // so a failed candidate leaves the caller's lists untouched.
                List<CraftStep> attemptSteps = isFinal || steps == null ? steps : new List<CraftStep>();
                List<CraftCombine> attemptCombines = isFinal || combines == null ? combines : new List<CraftCombine>();
                // Success needs both steps: the candidate must plan, and its produced result must
                // satisfy the ingredient. Otherwise the next candidate is tried.
                if (!TryPlanOne(candidate, attempt, chain, depth, attemptSteps, attemptCombines) || !attempt.TryConsume(ingredient))
                {
                    continue;
                }
                if (!isFinal)
                {
                    // On success the clone's state replaces working's, and its collected steps and
                    // combines are merged into the caller's lists.
                    working.AdoptFrom(attempt);
                    for (int step = 0; attemptSteps != null && step < attemptSteps.Count; step++)
                    {
                        AddStep(steps, attemptSteps[step].Recipe, attemptSteps[step].Count);
                    }
                    if (combines != null)
                    {
                        combines.AddRange(attemptCombines);
                    }
                }
                if (steps != null)
                {
                    // The candidate is appended after its own dependency steps, so dependencies
                    // come earlier in the list. For the final candidate, those dependencies were
                    // written straight into steps.
                    AddStep(steps, candidate, 1);
                }
                return true;
            }
            return false;
        }

        // Steps execute in order, so repeating a recipe collapses into one
        // entry.
        private static void AddStep(List<CraftStep> steps, Recipe recipe, int count)
        {
            // The search runs backwards and merges into the latest entry for the same recipe
            // anywhere in the list. Example: [X×1, Y×1] plus X×1 becomes [X×2, Y×1].
            for (int i = steps.Count - 1; i >= 0; i--)
            {
                if (steps[i].Recipe == recipe)
                {
                    steps[i].Count += count;
                    return;
                }
            }
            steps.Add(new CraftStep { Recipe = recipe, Count = count });
        }

        // The live ItemInfo tags decide whether a result is excluded.
        private static bool IsExcludedFromAutoCraft(string resultId)
        {
            ItemInfo info;
            // An unknown id, or a missing global item table, counts as not excluded.
            if (Item.GlobalItems == null || !Item.GlobalItems.TryGetValue(resultId, out info) || info == null)
            {
                return false;
            }
            return info.HasTag(NoAutoCraftTag);
        }

        // Results carrying this tag are never auto-crafted.
        private const string NoAutoCraftTag = "noautocraft";

        /// <summary>
        /// Result ids are matched case-insensitively. Quality ids use exact ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, List<Recipe>> RecipesByResultId = new Dictionary<string, List<Recipe>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, List<Recipe>> RecipesByResultQuality = new Dictionary<string, List<Recipe>>(StringComparer.Ordinal);
        /// <summary>
        /// Any key in this set makes AutoCraftKey return null.
        /// </summary>
        private static readonly HashSet<string> NonAutoCraftableResults = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Per-recipe memo for IsCraftable. It is cleared together with MaxByRecipe.
        /// </summary>
        private static readonly Dictionary<int, bool> CraftableByRecipe = new Dictionary<int, bool>();
        private static readonly Dictionary<int, int> MaxByRecipe = new Dictionary<int, int>();
        /// <summary>
        /// Starting at -1 means the first EnsureCacheGeneration call clears the caches.
        /// </summary>
        private static int cachedRevision = -1;
        private static int cachedPinVersion = -1;
        /// <summary>
        /// The recipe list instance and count from the last index build; RebuildRecipeIndexIfNeeded
        /// compares against them.
        /// </summary>
        private static List<Recipe> recipeIndexCacheSource;
        private static int recipeIndexCacheCount = -1;

        private static void RebuildRecipeIndexIfNeeded()
        {
            List<Recipe> source = Recipes.recipes;
            int count = source?.Count ?? 0;
            // The index is rebuilt only when the list instance or its count changes.
            if (ReferenceEquals(recipeIndexCacheSource, source) && recipeIndexCacheCount == count)
            {
                return;
            }
            RecipesByResultId.Clear();
            RecipesByResultQuality.Clear();
            recipeIndexCacheSource = source;
            recipeIndexCacheCount = count;
            if (source == null)
            {
                return;
            }
            for (int i = 0; i < source.Count; i++)
            {
                Recipe recipe = source[i];
                if (recipe?.result == null || string.IsNullOrEmpty(recipe.result.id))
                {
                    continue;
                }
                // Every result is indexed by its id; item results are also
                // indexed by each quality of the item.
                IndexRecipe(RecipesByResultId, recipe.result.id, recipe);

                ItemInfo resultInfo;
                // Liquid results, and items without quality info, are indexed by id only.
                if (!recipe.result.isLiquid && Item.GlobalItems != null && Item.GlobalItems.TryGetValue(recipe.result.id, out resultInfo) && resultInfo?.qualities != null)
                {
                    for (int qualityIndex = 0; qualityIndex < resultInfo.qualities.Count; qualityIndex++)
                    {
                        IndexRecipe(RecipesByResultQuality, resultInfo.qualities[qualityIndex].id, recipe);
                    }
                }
            }
        }

        private static void IndexRecipe(Dictionary<string, List<Recipe>> index, string key, Recipe recipe)
        {
            if (string.IsNullOrEmpty(key))
            {
                return;
            }
            List<Recipe> recipes;
            if (!index.TryGetValue(key, out recipes))
            {
                recipes = new List<Recipe>();
                index.Add(key, recipes);
            }
            // Producers are appended in recipe-list order, which is the order TryPlanSource tries
            // them.
            recipes.Add(recipe);
        }

        private static void EnsureCacheGeneration(int revision)
        {
            // The pin version is part of the generation, so changing a pin invalidates cached
            // answers even at the same inventory revision.
            if (cachedRevision == revision && cachedPinVersion == CraftIngredientPins.Version)
            {
                return;
            }
            cachedRevision = revision;
            cachedPinVersion = CraftIngredientPins.Version;
            CraftableByRecipe.Clear();
            MaxByRecipe.Clear();
        }

        private static int Clamp(int amount)
        {
            return Math.Max(1, Math.Min(amount, MaxBulkAmount));
        }
    }
}
