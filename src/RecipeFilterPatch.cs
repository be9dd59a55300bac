/*
 * Rebuilds the crafting recipe list in place of the game's own refresh, putting favourites first.
 * The prefix steps aside when the bulk-crafting module is on or any reflected PlayerCamera field
 * is missing. RebuildRecipeList reads the camera's private row list, selected category and item
 * filter. It filters and groups the recipes, creates one row per visible recipe and then clears
 * the item filter. RefreshRecipeListForItem stores a filter on the camera and calls
 * RefreshRecipeList, which comes back through the prefix.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown {
    [HarmonyPatch]
    internal class RecipeFilterPatch {
        /// <summary>
        /// Private PlayerCamera fields, null if absent; both entry points check them before use.
        /// </summary>
        private static readonly FieldInfo RecipeObjectsField = AccessTools.Field(typeof(PlayerCamera), "recipeObjects");
        private static readonly FieldInfo SelectedRecipeCategoryField = AccessTools.Field(typeof(PlayerCamera), "selectedRecipeCategory");
        private static readonly FieldInfo RecipeItemFilterField = AccessTools.Field(typeof(PlayerCamera), "recipeItemFilter");
        /// <summary>
        /// Row colours used when PlayerCamera.clearerRecipes is on, plus the favourite border in
        /// its dim and bright shades.
        /// </summary>
        private static readonly Color ClearerRecipeAvailableColor = new Color(0.5f, 1f, 0.5f);
        private static readonly Color ClearerRecipeUnavailableColor = new Color(0.5f, 0f, 0f);
        private static readonly Color FavouriteBorderDim = new Color(0.45f, 0.42f, 0.20f);
        private static readonly Color FavouriteBorderBright = CraftFavourites.BookmarkColor;

        [HarmonyPatch(typeof(PlayerCamera), nameof(PlayerCamera.RefreshRecipeList))]
        [HarmonyPrefix]
        [HarmonyBefore("org.bepinex.plugins.qol.bulkcrafting")]
        private static bool RefreshRecipeList_Prefix(PlayerCamera __instance) {
            // Returning true lets the original refresh, or the bulk-crafting patch, run instead.
            if (QoLModuleManager.IsEnabled("qol_craft_bulk")) return true;
            if (RecipeObjectsField == null || SelectedRecipeCategoryField == null || RecipeItemFilterField == null) return true;

            PlayerCamera camera = __instance;
            Item recipeItemFilter = RecipeItemFilterField.GetValue(camera) as Item;

            RebuildRecipeList(camera, recipeItemFilter);
            return false;
        }

        /// <summary>
        /// Returns false without changing anything when a field is missing or an argument is null.
        /// </summary>
        internal static bool RefreshRecipeListForItem(PlayerCamera camera, Item itemFilter) {
            if (RecipeObjectsField == null || SelectedRecipeCategoryField == null || RecipeItemFilterField == null || camera == null || itemFilter == null) return false;

            RecipeItemFilterField.SetValue(camera, itemFilter);
            camera.RefreshRecipeList();
            return true;
        }

        /// <summary>
        /// When canCraft is given, it replaces the default ingredient check, which is
        /// GetItemsForRecipe returning non-null.
        /// </summary>
        internal static void RebuildRecipeList(PlayerCamera camera, Item recipeItemFilter, Func<Recipe, bool> canCraft = null) {
            List<GameObject> recipeObjects = RecipeObjectsField.GetValue(camera) as List<GameObject>;
            if (recipeObjects == null) {
                recipeObjects = new List<GameObject>();
                RecipeObjectsField.SetValue(camera, recipeObjects);
            }

            // Old rows are destroyed before new ones are built, so repeated refreshes do not stack
            // rows.
            for (int i = 0; i < recipeObjects.Count; i++) {
                UnityEngine.Object.Destroy(recipeObjects[i]);
            }
            recipeObjects.Clear();

            Recipes.RecipeCategory? selectedCategory = (Recipes.RecipeCategory?)SelectedRecipeCategoryField.GetValue(camera);
            string textFilter = camera.recipeFilter;
            bool itemFilterActive = recipeItemFilter != null;
            // An item filter turns off both the text and the category filter, and a text filter
            // turns off the category filter. Example: a selected category plus text "band" and no
            // item filter applies only the text filter.
            bool filterClauseActive = !itemFilterActive && !string.IsNullOrEmpty(textFilter);
            bool categoryFilterActive = selectedCategory.HasValue && !filterClauseActive;
            categoryFilterActive = categoryFilterActive && !itemFilterActive;
            Color consumerAvailableColor = PlayerCamera.clearerRecipes ? ClearerRecipeAvailableColor : Color.white;
            Color consumerUnavailableColor = PlayerCamera.clearerRecipes ? ClearerRecipeUnavailableColor : Color.gray;

            // Sorted by INT ascending, so each bucket below keeps that order.
            List<Recipe> consumers = new List<Recipe>(Recipes.GetVisibleRecipes(recipeItemFilter));
            consumers.Sort((Recipe a, Recipe b) => a.INT.CompareTo(b.INT));

            List<ValueTuple<Recipe, bool>> craftableFavourites = new List<ValueTuple<Recipe, bool>>();
            List<ValueTuple<Recipe, bool>> unavailableFavourites = new List<ValueTuple<Recipe, bool>>();
            List<ValueTuple<Recipe, bool>> craftableOthers = new List<ValueTuple<Recipe, bool>>(consumers.Count);
            List<ValueTuple<Recipe, bool>> unavailableOthers = new List<ValueTuple<Recipe, bool>>();
            // Four buckets, joined in this order: craftable favourites, other favourites,
            // craftable others, the rest.
            for (int c = 0; c < consumers.Count; c++) {
                Recipe unsortedRecipe = consumers[c];
                if (unsortedRecipe == null) continue;
                if (categoryFilterActive && unsortedRecipe.category != selectedCategory.Value) continue;
                if (filterClauseActive && !MiscPatches.RecipeMatchesFilter(unsortedRecipe, textFilter)) continue;

                bool hasItemsForRecipe = canCraft != null ? canCraft(unsortedRecipe) : unsortedRecipe.GetItemsForRecipe() != null;
                bool isFavourited = CraftFavourites.IsFavourited(unsortedRecipe);
                if (isFavourited && hasItemsForRecipe) {
                    craftableFavourites.Add(new ValueTuple<Recipe, bool>(unsortedRecipe, hasItemsForRecipe));
                } else if (isFavourited) {
                    unavailableFavourites.Add(new ValueTuple<Recipe, bool>(unsortedRecipe, hasItemsForRecipe));
                } else if (hasItemsForRecipe) {
                    craftableOthers.Add(new ValueTuple<Recipe, bool>(unsortedRecipe, hasItemsForRecipe));
                } else {
                    unavailableOthers.Add(new ValueTuple<Recipe, bool>(unsortedRecipe, hasItemsForRecipe));
                }
            }

            List<ValueTuple<Recipe, bool>> orderedConsumers = new List<ValueTuple<Recipe, bool>>();
            orderedConsumers.AddRange(craftableFavourites);
            orderedConsumers.AddRange(unavailableFavourites);
            orderedConsumers.AddRange(craftableOthers);
            orderedConsumers.AddRange(unavailableOthers);

            int verticalIndex = 0;
            for (int j = 0; j < orderedConsumers.Count; j++) {
                Recipe recipe = orderedConsumers[j].Item1;
                bool hasItemsForRecipe = orderedConsumers[j].Item2;
                // Hidden recipes are dropped after bucketing, so they take no row and do not
                // advance verticalIndex.
                if (!recipe.visible) {
                    continue;
                }

                bool isFavourited = CraftFavourites.IsFavourited(recipe);
                GameObject recipeObject = Utils.Create("Special/RecipeBox", camera.recipeListContent);
                // Rows are 64 units apart from the top, so the third row sits at y = -128.
                recipeObject.GetComponent<RectTransform>().anchoredPosition = new Vector2(-9f, -verticalIndex * 64);
                recipeObject.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().text = recipe.fullName;
                recipeObject.transform.GetChild(0).GetComponent<TMPro.TextMeshProUGUI>().color = hasItemsForRecipe ? consumerAvailableColor : consumerUnavailableColor;
                recipeObject.transform.GetChild(1).GetComponent<TMPro.TextMeshProUGUI>().text = recipe.INT.ToString();
                recipeObject.transform.GetChild(1).GetComponent<TMPro.TextMeshProUGUI>().color = camera.RecipeINTToColor(recipe.INT);
                (Sprite, Color) resultSprite = recipe.resultSprite;
                recipeObject.transform.GetChild(2).GetComponent<Image>().sprite = resultSprite.Item1;
                recipeObject.transform.GetChild(2).GetComponent<Image>().color = resultSprite.Item2;
                recipeObject.transform.GetChild(2).GetComponent<RectTransform>().sizeDelta = PlayerCamera.ImageSizeDelta(resultSprite.Item1.texture, 3f, 42f);
                // Favourites get the bookmark colour when craftable and its dim shade otherwise;
                // other rows use the availability colours.
                recipeObject.GetComponent<Image>().color = isFavourited ? (hasItemsForRecipe ? FavouriteBorderBright : FavouriteBorderDim) : (hasItemsForRecipe ? consumerAvailableColor : consumerUnavailableColor);
                // Copied to a local so each button's closure keeps its own index.
                int recipeIndex = recipe.index;
                recipeObject.GetComponent<Button>().onClick.AddListener(() => camera.SelectRecipe(recipeIndex));

                UITooltip tooltip = recipeObject.AddComponent<UITooltip>();
                tooltip.skipLocale = true;
                tooltip.tipName = recipe.simpleName;
                tooltip.tipDesc = recipe.description;

                recipeObjects.Add(recipeObject);
                verticalIndex++;
            }

            // Content height follows the row count, e.g. 10 rows give 640.
            camera.recipeListContent.sizeDelta = new Vector2(1f, verticalIndex * 64f);
            // The item filter applies to one rebuild only; clearing it makes the next refresh show
            // the normal list.
            RecipeItemFilterField.SetValue(camera, null);
            camera.RefreshCurrentlySelectedRecipe();
        }
    }
}
