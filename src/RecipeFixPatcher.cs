/*
 * Harmony patches that change how crafting ingredients are found, matched and consumed. When the
 * game uses up a solid ingredient, the UseItem postfix records that item for the current frame and
 * unloads it from its container. GetMatchingItem then adds those items to the caller's exclusions
 * during the same frame, so they are not matched twice. A RefreshRecipeList prefix and finalizer
 * bracket each refresh with ReachableItems.BeginRefresh and EndRefresh. While that window is open,
 * both GetItemsForRecipe variants take their result from ReachableItems.MatchIngredients instead
 * of the original code. GetMatchingItem also honours CraftIngredientPins first, then can rank
 * hammering and cutting tools or match "biochem" liquids itself.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace QoL_Unknown
{
    internal class RecipeFixPatcher
    {
        private static BepInEx.Logging.ManualLogSource Logger;
        /// <summary>
        /// Items consumed during the frame stored in consumedFrame. The set is not cleared at the
        /// end of a frame; the first consumption or check in a later frame clears it.
        /// </summary>
        private static readonly HashSet<Item> consumedThisFrame = new HashSet<Item>();
        /// <summary>
        /// Starts at -1 so it cannot equal Time.frameCount before the first consumption, which
        /// keeps the exclusion step in GetMatchingItem inactive until then.
        /// </summary>
        private static int consumedFrame = -1;

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            Harmony harmony = new Harmony("org.bepinex.plugins.qol.recipefix");
            harmony.PatchAll(typeof(RecipeFixPatcher));
        }

        /// <summary>
        /// Runs after the game's UseItem. Liquid ingredients and ingredients the recipe keeps are
        /// ignored, so only destroyed solid items are tracked.
        /// </summary>
        [HarmonyPatch(typeof(RecipeItem), "UseItem")]
        [HarmonyPostfix]
        private static void UseItem_Postfix(RecipeItem __instance, Item item)
        {
            if (item == null || !__instance.destroyItem || __instance.isLiquid)
                return;

            // This is the lazy per-frame reset: the first consumption in a new frame drops every
            // item recorded in an earlier frame.
            if (consumedFrame != Time.frameCount)
            {
                consumedThisFrame.Clear();
                consumedFrame = Time.frameCount;
            }
            consumedThisFrame.Add(item);

            Container container;
            // The container lookup runs only for an item that still has a parent transform, and
            // the item is then unloaded so it no longer sits in that container.
            if (item.transform.parent != null && item.TryGetParentContainer(out container))
                container.UnloadItem(item, null);
        }

        /// <summary>
        /// First priority makes BeginRefresh run before any other prefix on RefreshRecipeList, so
        /// the other patches already see the refresh window as open.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "RefreshRecipeList")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static void RefreshRecipeList_Prefix()
        {
            ReachableItems.BeginRefresh();
        }

        /// <summary>
        /// A Harmony finalizer runs even when RefreshRecipeList throws, so EndRefresh still closes
        /// the window opened by the prefix.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "RefreshRecipeList")]
        [HarmonyFinalizer]
        private static void RefreshRecipeList_Finalizer()
        {
            ReachableItems.EndRefresh();
        }

        /// <summary>
        /// Last priority lets __runOriginal reflect every earlier prefix. If one of them already
        /// skipped the original, MatchFromRefreshPool leaves its result untouched.
        /// </summary>
        [HarmonyPatch(typeof(Recipe), "GetItemsForRecipe")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool GetItemsForRecipe_Prefix(Recipe __instance, ref List<Item> __result, bool __runOriginal)
        {
            return MatchFromRefreshPool(__instance, ref __result, __runOriginal, false);
        }

        [HarmonyPatch(typeof(Recipe), "GetItemsForRecipeThorough")]
        [HarmonyPrefix]
        [HarmonyPriority(Priority.Last)]
        private static bool GetItemsForRecipeThorough_Prefix(Recipe __instance, ref List<Item> __result, bool __runOriginal)
        {
            return MatchFromRefreshPool(__instance, ref __result, __runOriginal, true);
        }

        /// <summary>
        /// Returns runOriginal unchanged when it does not apply: outside a refresh, with no player
        /// body, or for a recipe without items. Otherwise it fills result from the reachable pool
        /// and returns false to skip the original. tolerateMissing is true only for the Thorough
        /// variant.
        /// </summary>
        private static bool MatchFromRefreshPool(Recipe recipe, ref List<Item> result, bool runOriginal, bool tolerateMissing)
        {
            Body body = PlayerCamera.main?.body;
            if (!runOriginal || !ReachableItems.Refreshing || body == null || recipe?.items == null)
                return runOriginal;

            result = ReachableItems.MatchIngredients(recipe, body, tolerateMissing);
            return false;
        }

        /// <summary>
        /// Picks one item for an ingredient. It returns false, with __result set, whenever it
        /// decides the match itself, and true to let the game's own matcher run.
        /// </summary>
        [HarmonyPatch(typeof(RecipeItem), "GetMatchingItem")]
        [HarmonyPrefix]
        private static bool GetMatchingItem_Prefix(RecipeItem __instance, List<Item> items, List<Item> exclusions, ref Item __result)
        {
            // The caller's exclusions list is changed in place, so it keeps the items consumed
            // this frame after the call returns.
            if (consumedFrame == Time.frameCount && exclusions != null)
            {
                foreach (Item consumed in consumedThisFrame)
                {
                    if (!exclusions.Contains(consumed))
                        exclusions.Add(consumed);
                }
            }

            Item pinned;
            // A pinned ingredient beats every other rule below.
            if (CraftIngredientPins.TryResolve(__instance, items, exclusions, out pinned))
            {
                __result = pinned;
                return false;
            }

            // Ranking applies only to non-liquid, non-specific ingredients whose quality is
            // hammering or cutting, and only while the setting allows it.
            bool prioritizeBestTool = !__instance.isLiquid && !__instance.specific && ShouldPrioritizeBestToolQuality(__instance);
            // The original matcher runs unless ranking applies or the ingredient is a "biochem"
            // liquid. A multiplayer client always keeps the original for biochem.
            if (!prioritizeBestTool &&
                (!__instance.isLiquid || __instance.specificId != "biochem" ||
                 (MultiplayerCompat.IsActive && MultiplayerCompat.IsClient)))
                return true;

            // The trackers start at their minimums, so the first candidate that passes every
            // filter always becomes the first best.
            Item best = null;
            int bestRank = int.MinValue;
            float bestAmount = float.MinValue;
            float bestCondition = float.MinValue;

            foreach (Item candidate in items)
            {
                if (candidate.favourited)
                    continue;
                // ignoredId is honoured only for solid ingredients.
                if (candidate.id == __instance.ignoredId && !__instance.isLiquid)
                    continue;
                if (exclusions.Contains(candidate))
                    continue;

                // The liquid branch returns the first candidate that qualifies. A specific liquid
                // needs at least minimumCondition of that liquid; a general liquid needs any
                // registered stack whose scaled qualities meet the quality.
                if (__instance.isLiquid)
                {
                    WaterContainerItem water;
                    if (!candidate.TryGetComponent<WaterContainerItem>(out water))
                        continue;

                    if (__instance.specific)
                    {
                        if (water.AmountOf(__instance.specificId) >= __instance.minimumCondition)
                        {
                            __result = candidate;
                            return false;
                        }
                        continue;
                    }

                    foreach (LiquidStack liquid in water.stack)
                    {
                        LiquidType liquidType;
                        if (Liquids.Registry.TryGetValue(liquid.liquidId, out liquidType) &&
                            Item.GetQualityThatMeetsCriteria(__instance.quality, liquidType.GetScaledQualities(liquid.amount)) != null)
                        {
                            __result = candidate;
                            return false;
                        }
                    }
                    continue;
                }

                Container container;
                // A container that still holds items is never taken as an ingredient.
                if (candidate.TryGetComponent<Container>(out container) && container.itemCount > 0)
                    continue;

                if (__instance.specific && candidate.id != __instance.specificId)
                    continue;
                // The negated comparison also rejects a NaN condition.
                if (!(candidate.condition >= __instance.minimumCondition))
                    continue;
                // With noMaxCondition, a condition of 0.991 or more counts as full and is
                // rejected.
                if (__instance.noMaxCondition && !(candidate.condition < 0.991f))
                    continue;
                if (candidate.Stats.destroyAtZeroCondition && !(candidate.condition > 0f))
                    continue;

                // A specific solid is returned as soon as it passes the condition filters; its
                // qualities are not checked.
                if (__instance.specific)
                {
                    __result = candidate;
                    return false;
                }

                if (Item.GetQualityThatMeetsCriteria(__instance.quality, candidate.Stats.qualities) == null)
                    continue;

                if (!prioritizeBestTool)
                {
                    __result = candidate;
                    return false;
                }

                // Comparison order is rank, then matched quality amount, then condition when the
                // amounts are approximately equal. For hammering, a sledgehammer at rank 2 beats a
                // titanium multitool at rank 1 whatever its amount. Two rank-0 tools with equal
                // amounts and conditions 0.5 and 0.8 resolve to the 0.8 one.
                int rank = PreferredToolRank(__instance, candidate.id);
                float amount = GetMatchedQualityAmount(__instance, candidate);
                if (rank > bestRank ||
                    (rank == bestRank &&
                     (amount > bestAmount || (Mathf.Approximately(amount, bestAmount) && candidate.condition > bestCondition))))
                {
                    best = candidate;
                    bestRank = rank;
                    bestAmount = amount;
                    bestCondition = candidate.condition;
                }
            }

            // The result stays null when nothing passed. Because the method returns false, the
            // original does not get a second try.
            __result = best;
            return false;
        }

        /// <summary>
        /// Ids are compared case-insensitively. The sledgehammer ranks 2 only for hammering; the
        /// titanium multitool ranks 1 for any quality; every other id ranks 0.
        /// </summary>
        internal static int PreferredToolRank(RecipeItem ingredient, string itemId)
        {
            if (string.Equals(itemId, "sledgehammer", StringComparison.OrdinalIgnoreCase) &&
                ingredient?.quality?.id == "hammering")
                return 2;

            return string.Equals(itemId, "titaniummultitool", StringComparison.OrdinalIgnoreCase) ? 1 : 0;
        }

        internal static bool ShouldPrioritizeBestToolQuality(RecipeItem ingredient)
        {
            // The default of 1 means ranking is on until the preference holds another value.
            if (PlayerPrefs.GetInt("Setting_BestToolByEfficiency", 1) != 1)
                return false;

            string qualityId = ingredient?.quality?.id;
            return qualityId == "hammering" || qualityId == "cutting";
        }

        /// <summary>
        /// float.MinValue for an item with no matching quality puts it below any real amount in the
        /// ranking.
        /// </summary>
        internal static float GetMatchedQualityAmount(RecipeItem ingredient, Item item)
        {
            CraftingQuality matched = item?.Stats?.qualities == null
                ? null
                : Item.GetQualityThatMeetsCriteria(ingredient.quality, item.Stats.qualities);
            if (matched == null)
                return float.MinValue;

            return matched.amount;
        }
    }
}
