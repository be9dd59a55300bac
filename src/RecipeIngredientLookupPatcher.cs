/*
 * Makes the ingredient line of the crafting panel clickable. After each refresh of the selected
 * recipe, a handler is attached to the panel's ninth child. A left click maps the clicked
 * character to an ingredient by counting certain sprite glyphs up to that point. For a specific
 * ingredient, the click selects the first visible, non-repair recipe that produces it. With Shift
 * held, the click filters the recipe list by that item instead, and an error sound plays when
 * neither works. While the "qol_ui_preview" module is on, the label darkens under the pointer.
 */
using HarmonyLib;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace QoL_Unknown
{
    internal static class RecipeIngredientLookupPatcher
    {
        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            // Goes through PatchAllOnce, so repeated Initialize calls do not patch again.
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.ingredientlookup", typeof(RecipeIngredientLookupPatcher), logger);
        }

        [HarmonyPatch(typeof(PlayerCamera), "RefreshCurrentlySelectedRecipe")]
        [HarmonyPostfix]
        private static void RefreshCurrentlySelectedRecipe_Postfix(PlayerCamera __instance)
        {
            // A child count of 8 or less means index 8 does not exist.
            if (__instance == null || __instance.craftingPanel == null || __instance.craftingPanel.transform.childCount <= 8)
                return;

            GameObject ingredientLabel = __instance.craftingPanel.transform.GetChild(8).gameObject;
            // The refresh runs repeatedly, so the handler is added only if the label does not
            // already have one.
            if (ingredientLabel.GetComponent<IngredientClickHandler>() == null)
                ingredientLabel.AddComponent<IngredientClickHandler>();
        }

        /// <summary>
        /// Counts sprites with index 17, 23 or 24 from the first character through charIndex, and
        /// each one starts a new ingredient. The result is -1 when the click comes before the first
        /// such sprite. A click anywhere after the second counted sprite but before the third gives
        /// 1.
        /// </summary>
        private static int IngredientIndexAt(TextMeshProUGUI text, int charIndex)
        {
            TMP_TextInfo textInfo = text.textInfo;
            int ingredientIndex = -1;
            for (int i = 0; i <= charIndex && i < textInfo.characterCount; i++)
            {
                TMP_CharacterInfo character = textInfo.characterInfo[i];
                if (character.elementType != TMP_TextElementType.Sprite)
                    continue;

                if (character.spriteIndex == 17 || character.spriteIndex == 23 || character.spriteIndex == 24)
                    ingredientIndex++;
            }
            return ingredientIndex;
        }

        private static Item ResolveFilterItem(Recipe recipe, int ingredientIndex, RecipeItem ingredient)
        {
            if (ingredient.isLiquid)
            {
                // For liquids, the filter item is whatever the Thorough matcher returns at the
                // same position as the ingredient in recipe.items.
                List<Item> recipeItems = recipe.GetItemsForRecipeThorough();
                if (recipeItems == null || ingredientIndex >= recipeItems.Count)
                    return null;
                return recipeItems[ingredientIndex];
            }

            // For solids, the prefab is loaded from Resources under specificId and its Item
            // component is used.
            GameObject prefab = Resources.Load<GameObject>(ingredient.specificId);
            return prefab != null ? prefab.GetComponent<Item>() : null;
        }

        /// <summary>
        /// Scans in list order and returns the first recipe whose result matches the ingredient's
        /// id and liquid flag. Repair and hidden recipes are skipped.
        /// </summary>
        private static Recipe FindProducingRecipe(RecipeItem ingredient)
        {
            for (int i = 0; i < Recipes.recipes.Count; i++)
            {
                Recipe recipe = Recipes.recipes[i];
                if (recipe != null && !recipe.isRepair && recipe.result != null &&
                    recipe.result.isLiquid == ingredient.isLiquid &&
                    recipe.result.id == ingredient.specificId &&
                    recipe.visible)
                    return recipe;
            }
            return null;
        }

        private sealed class IngredientClickHandler : MonoBehaviour, IPointerClickHandler
        {
            /// <summary>
            /// Multiplier applied to the red, green and blue channels on hover; alpha is kept.
            /// </summary>
            private const float HoverGrey = 0.8f;
            private TextMeshProUGUI label;
            private bool hovered;
            /// <summary>
            /// The colour captured when hovering starts, written back when it ends.
            /// </summary>
            private Color baseColor = Color.white;

            private void Awake()
            {
                label = GetComponent<TextMeshProUGUI>();
            }

            private void Update()
            {
                if (label == null)
                    return;

                // Hover is polled every frame. A disabled module counts as not hovered, so turning
                // it off mid-hover restores the colour.
                bool nowHovered = QoLModuleManager.IsEnabled("qol_ui_preview") && IsPointerOver(label);
                if (nowHovered == hovered)
                    return;

                if (nowHovered)
                {
                    // Any colour change made to the label while it is hovered is overwritten by
                    // baseColor when the hover ends.
                    baseColor = label.color;
                    label.color = new Color(baseColor.r * HoverGrey, baseColor.g * HoverGrey, baseColor.b * HoverGrey, baseColor.a);
                }
                else
                {
                    label.color = baseColor;
                }
                hovered = nowHovered;
            }

            private static bool IsPointerOver(TextMeshProUGUI target)
            {
                Canvas canvas = target.canvas;
                // RectTransformUtility expects a null camera for overlay canvases and the canvas
                // camera otherwise.
                Camera eventCamera = canvas != null && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                return RectTransformUtility.RectangleContainsScreenPoint(target.rectTransform, Input.mousePosition, eventCamera);
            }

            public void OnPointerClick(PointerEventData eventData)
            {
                if (eventData.button != PointerEventData.InputButton.Left || !QoLModuleManager.IsEnabled("qol_ui_preview"))
                    return;

                PlayerCamera playerCamera = PlayerCamera.main;
                // Clicks are ignored while an item is being dragged or when selectedRecipe is not
                // a valid index into Recipes.recipes.
                if (playerCamera == null || playerCamera.dragItem != null || Recipes.recipes == null ||
                    playerCamera.selectedRecipe < 0 || playerCamera.selectedRecipe >= Recipes.recipes.Count)
                    return;

                TextMeshProUGUI text = GetComponent<TextMeshProUGUI>();
                if (text == null)
                    return;

                // Passing true limits the hit test to visible characters; -1 means no character
                // was hit.
                int charIndex = TMP_TextUtilities.FindIntersectingCharacter(text, eventData.position, eventData.pressEventCamera, true);
                if (charIndex < 0)
                    return;

                int ingredientIndex = IngredientIndexAt(text, charIndex);
                Recipe recipe = Recipes.recipes[playerCamera.selectedRecipe];
                if (ingredientIndex < 0 || recipe.items == null || ingredientIndex >= recipe.items.Count)
                    return;

                RecipeItem ingredient = recipe.items[ingredientIndex];
                // A non-specific ingredient has no single item or recipe to look up.
                if (!ingredient.specific)
                    return;

                if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift))
                {
                    Item filterItem = ResolveFilterItem(recipe, ingredientIndex, ingredient);
                    // The error sound covers both a missing filter item and a refresh that returns
                    // false.
                    if (filterItem == null || !RecipeFilterPatch.RefreshRecipeListForItem(playerCamera, filterItem))
                        playerCamera.PlayUISound(PlayerCamera.UISoundType.Error, 1f);
                    return;
                }

                Recipe producing = FindProducingRecipe(ingredient);
                if (producing != null)
                {
                    playerCamera.SelectRecipe(producing.index);
                    return;
                }

                playerCamera.PlayUISound(PlayerCamera.UISoundType.Error, 1f);
            }
        }
    }
}
