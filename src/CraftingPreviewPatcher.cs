/*
 * Rebuilds and decorates the crafting panel's ingredient previews each time the game refreshes the
 * selected recipe. The postfix on RefreshCurrentlySelectedRecipe reads the game's private preview
 * list by reflection and resolves the recipe's items, preferring CraftingModule's resolved list
 * over the game's thorough lookup. It recreates the previews from sprite markers in the ingredient
 * text when needed, then gives each preview a condition bar, a container side display and an
 * ingredient picker. SelectRecipe's prefix closes the picker and trims pins before the selection
 * changes, and TryCraft's postfix re-runs the refresh. The transpiler swaps one float constant
 * inside that same game method.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using HarmonyLib;
using QoL_Unknown.Images;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    // Module "qol_ui_preview": after the game has swapped in its recipe ingredient
    // sprites (PlayerCamera.RefreshCurrentlySelectedRecipe), resolving the recipe
    // thoroughly and rebuilding the ingredient previews with the real in-stock items, plus:
    //   - a condition bar under each preview,
    //   - a "container preview" to its left showing the parent container's
    //     icon and condition.
    internal class CraftingPreviewPatcher
    {
        internal const string ModuleId = "qol_ui_preview";
        private static BepInEx.Logging.ManualLogSource Logger;

        /// <summary>
        /// Resolves to null if the game has no such field, and the refresh postfix then returns at
        /// once.
        /// </summary>
        private static readonly FieldInfo RecipeItemPreviewObjectsField =
            AccessTools.Field(typeof(PlayerCamera), "recipeItemPreviewObjects");

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.craftingpreview", typeof(CraftingPreviewPatcher), logger);
            // The ingredient lookup patcher is initialised here too, with the same logger.
            RecipeIngredientLookupPatcher.Initialize(logger);
        }

        [HarmonyPatch(typeof(PlayerCamera), "RefreshCurrentlySelectedRecipe")]
        [HarmonyPostfix]
        private static void RefreshCurrentlySelectedRecipe_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || RecipeItemPreviewObjectsField == null || __instance.craftingPanel == null)
                return;

            // -------------------- PREVIEW SETUP --------------------
            var previewObjects = RecipeItemPreviewObjectsField.GetValue(__instance) as List<GameObject>;
            // GetChild(8) below needs at least nine children, so a panel with eight or fewer is
            // left untouched.
            if (previewObjects == null || __instance.craftingPanel.transform.childCount <= 8)
                return;

            // Guards the Recipes.recipes index, since selectedRecipe may be out of range.
            if (__instance.selectedRecipe < 0 || __instance.selectedRecipe >= Recipes.recipes.Count)
                return;

            var recipe = Recipes.recipes[__instance.selectedRecipe];
            // When TryGetResolvedItems succeeds, its list is used and the rebuild is forced even
            // if counts match. Otherwise the game's thorough lookup is used and the rebuild runs
            // only on a count mismatch.
            var forceThorough = CraftingModule.TryGetResolvedItems(recipe, out var recipeItems);
            if (!forceThorough)
                recipeItems = recipe.GetItemsForRecipeThorough();

            var ingredientText = __instance.craftingPanel.transform.GetChild(8).GetComponent<TextMeshProUGUI>();
            RebuildMissingPreviewObjects(__instance, ingredientText, recipeItems, previewObjects, forceThorough);

            // The rebuild clears and refills the list it was given, so this re-read sees the list
            // the game now holds.
            previewObjects = RecipeItemPreviewObjectsField.GetValue(__instance) as List<GameObject>;
            if (previewObjects == null || previewObjects.Count == 0)
                return;

            // -------------------- STACKED PREVIEW RULE --------------------
            bool anyStacked = false;
            for (int j = 0; j < previewObjects.Count; j++)
            {
                GameObject preview = previewObjects[j];
                if (preview == null) continue;
                var previewRect = preview.GetComponent<RectTransform>();
                if (previewRect == null) continue;
                // Previews start at x = -20 and shifted ones at -48, so anything left of -21 is
                // shifted. One such preview alters container placement for every preview.
                if (previewRect.anchoredPosition.x < -21.0f)
                {
                    anyStacked = true;
                    break;
                }
            }

            // -------------------- MAIN PREVIEW ENHANCEMENT LOOP --------------------
            int itemIndex = 0;

            for (int i = 0; i < previewObjects.Count; i++)
            {
                var previewObj = previewObjects[i];
                if (previewObj == null) continue;

                // Null items have no preview, so they are skipped to pair previews with items in
                // order. Items [A, null, B] with two previews pair preview 0 with A and preview 1
                // with B.
                while (itemIndex < recipeItems.Count && recipeItems[itemIndex] == null)
                    itemIndex++;
                if (itemIndex >= recipeItems.Count) break;

                var item = recipeItems[itemIndex];
                // After the increment, itemIndex - 1 is this item's position in recipeItems, nulls
                // included, which is what the picker receives.
                itemIndex++;

                var rect = previewObj.GetComponent<RectTransform>();
                if (rect == null)
                    continue;

                // Same threshold as the scan above, applied to this preview alone.
                bool isStacked = rect.anchoredPosition.x < -21.0f;

                // Condition bar + container-to-the-left side preview
                EnhancePreviewObject(previewObj, item, isStacked, anyStacked);

                // Alternative ingredient picker for this preview slot.
                CraftIngredientPicker.Attach(previewObj, recipe, itemIndex - 1, item);
            }
        }

        // Selecting a recipe rebuilds the preview sprites: an open picker for the old
        // recipe is dismissed and only pins for the new recipe are kept.
        [HarmonyPatch(typeof(PlayerCamera), "SelectRecipe")]
        [HarmonyPrefix]
        private static void SelectRecipe_Prefix(int i)
        {
            // A picker opened for the previous recipe is dismissed before the selection changes.
            CraftIngredientPicker.Close();
            // An out-of-range index, or a null recipe list, passes null to KeepOnlyFor.
            CraftIngredientPins.KeepOnlyFor(Recipes.recipes != null && i >= 0 && i < Recipes.recipes.Count
                ? Recipes.recipes[i] : null);
        }

        private static void RebuildMissingPreviewObjects(PlayerCamera camera, TextMeshProUGUI ingredientText,
            List<Item> recipeItems, List<GameObject> previewObjects, bool force)
        {
            if (camera == null || ingredientText == null || recipeItems == null || previewObjects == null)
                return;

            int expectedPreviews = 0;
            for (int j = 0; j < recipeItems.Count; j++)
            {
                if (recipeItems[j] != null)
                    expectedPreviews++;
            }
            // One preview per non-null item is the expected state; only a mismatch, or a forced
            // rebuild, recreates them.
            if (!force && previewObjects.Count == expectedPreviews)
                return;

            for (int i = 0; i < previewObjects.Count; i++)
            {
                var previewObj = previewObjects[i];
                if (previewObj != null)
                    UnityEngine.Object.Destroy(previewObj);
            }
            // Emptying the same list instance keeps the game's field pointing at the rebuilt
            // previews.
            previewObjects.Clear();

            // Forces layout so textInfo holds current character positions before they are read.
            ingredientText.ForceMeshUpdate();
            var textInfo = ingredientText.textInfo;
            int itemIndex = 0;
            float startY = 9999f;
            bool startLeft = false;
            for (int i = 0; i < textInfo.characterCount; i++)
            {
                TMP_CharacterInfo charInfo = textInfo.characterInfo[i];
                // Each visible sprite glyph that is an ingredient marker takes the next recipe
                // item in order; other characters are ignored.
                if (!charInfo.isVisible || charInfo.elementType != TMP_TextElementType.Sprite || !IsIngredientMarker(charInfo.spriteIndex))
                    continue;
                if (itemIndex >= recipeItems.Count)
                    break;

                Item item = recipeItems[itemIndex];
                // A null item uses up its marker without creating a preview.
                if (item == null)
                {
                    itemIndex++;
                    continue;
                }

                var previewObj = Utils.Create("Special/RecipeItemPreview", ingredientText.transform);
                var anchoredPosition = new Vector2(-20f, charInfo.topLeft.y - 20f);
                // Markers less than 32 units below the previous one alternate x. Tracing y = -40,
                // -60, -80 from startY 9999: the first gets x = -20, the second -48 (startLeft
                // becomes true), the third -20 again. A larger gap resets to -20.
                if (startY - anchoredPosition.y < 32f)
                {
                    anchoredPosition.x += 28f * (startLeft ? 0f : -1f);
                    startLeft = !startLeft;
                }
                else
                {
                    startLeft = false;
                }
                // startY follows the last marker, not the first, so each comparison is with the
                // immediate predecessor.
                startY = anchoredPosition.y;

                var rect = previewObj != null ? previewObj.GetComponent<RectTransform>() : null;
                var image = previewObj != null && previewObj.transform.childCount > 0
                    ? previewObj.transform.GetChild(0).GetComponent<Image>()
                    : null;
                var spriteRenderer = item.GetComponent<SpriteRenderer>();
                // A preview lacking its rect, child image or item sprite is destroyed, and its
                // item is still consumed.
                if (rect == null || image == null || spriteRenderer == null || spriteRenderer.sprite == null)
                {
                    if (previewObj != null)
                        UnityEngine.Object.Destroy(previewObj);
                    itemIndex++;
                    continue;
                }

                rect.anchoredPosition = anchoredPosition;
                image.sprite = spriteRenderer.sprite;
                image.rectTransform.sizeDelta = PlayerCamera.ImageSizeDelta(image.sprite.texture, 4f, 20f);
                previewObjects.Add(previewObj);
                itemIndex++;
            }
        }

        /// <summary>
        /// Sprite indices in the ingredient text that are treated as item slots.
        /// </summary>
        private static bool IsIngredientMarker(int spriteIndex)
        {
            return spriteIndex == 17 || spriteIndex == 23 || spriteIndex == 24;
        }

        private static void EnhancePreviewObject(GameObject previewObj, Item item, bool isStacked, bool anyStacked)
        {
            if (previewObj == null || item == null) return;

            // Condition bar below the item
            if (previewObj.transform.Find("ConditionBar") == null)
            {
                // The Find check above prevents a second bar when the same preview object is
                // refreshed again.
                CreateConditionBar(
                    previewObj.transform,
                    item.condition,
                    new Vector2(0f, -18f),
                    new Vector2(24f, 4f)
                );
            }

            // Small container on the side ONLY if item has a parent container
            // e.g. syringe is in a syringe case → show the case + its condition
            if (item.transform.parent == null) return;

            // Only a direct parent carrying a Container gets a side display; body containers are
            // skipped next.
            var parentContainer = item.transform.parent.GetComponent<Container>();
            if (parentContainer == null) return;

            // Skip containers that are bodies
            if (parentContainer.GetComponent<Body>() != null) return;
            // A preview that already has a side display keeps it rather than gaining a duplicate.
            if (previewObj.transform.Find("ContainerPreview") != null) return;

            CreateContainerSideDisplay(
                previewObj,
                parentContainer,
                isStacked,
                anyStacked
            );
        }

        private static void CreateContainerSideDisplay(
            GameObject mainPreviewObj,
            Container container,
            bool isStacked,
            bool anyStacked)
        {
            // The preview root must carry an Image; its sprite is reused as the darkened backing
            // tile.
            var mainImage = mainPreviewObj != null ? mainPreviewObj.GetComponent<Image>() : null;
            if (mainImage == null || container == null) return;

            // Create container preview beside the main preview
            var containerPreview = new GameObject("ContainerPreview",
                typeof(RectTransform), typeof(Image));
            containerPreview.transform.SetParent(mainPreviewObj.transform, false);

            // Copy main icon
            var mainSprite = mainImage.sprite;
            var containerImage = containerPreview.GetComponent<Image>();
            containerImage.sprite = mainSprite;
            containerImage.color = new Color(0.7f, 0.7f, 0.7f, 1f); // slightly darkened
            containerImage.raycastTarget = false;

            // Position logic:
            // - If item is stacked: -20 else -30
            // - If no other items are stacked: add +28
            float baseX = isStacked ? -20f : -30f;
            // Unstacked with none stacked gives -30 + 28 = -2, stacked gives -20, and unstacked
            // among stacked ones gives -30. The right-edge pivot makes the box extend leftwards
            // from that x.
            if (!anyStacked)
                baseX += 28f;

            var containerRect = containerPreview.GetComponent<RectTransform>();
            containerRect.anchorMin = new Vector2(0f, 0.5f);
            containerRect.anchorMax = new Vector2(0f, 0.5f);
            containerRect.pivot = new Vector2(1f, 0.5f);
            containerRect.anchoredPosition = new Vector2(baseX, 0f);
            containerRect.sizeDelta = new Vector2(24f, 24f);

            // Container icon
            var iconObject = new GameObject("Icon",
                typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(containerPreview.transform, false);

            var iconRect = iconObject.GetComponent<RectTransform>();
            iconRect.anchorMin = Vector2.zero;
            iconRect.anchorMax = Vector2.one;
            // With full-stretch anchors, -8 insets the icon by 4 units on each side of the 24×24
            // tile.
            iconRect.sizeDelta = new Vector2(-8f, -8f);

            var iconImage = iconObject.GetComponent<Image>();
            if (container.TryGetComponent(out SpriteRenderer sr))
                iconImage.sprite = sr.sprite;
            iconImage.preserveAspect = true;
            iconImage.raycastTarget = false;

            // Condition of the container item itself
            float containerCondition = 0f;
            // A container without an Item keeps condition 0, so its bar shows no fill.
            if (container.TryGetComponent(out Item containerItem))
                containerCondition = containerItem.condition;

            CreateConditionBar(
                containerPreview.transform,
                containerCondition,
                new Vector2(0f, -14f),
                new Vector2(20f, 3f)
            );
        }

        private static void CreateConditionBar(
            Transform parent,
            float condition,
            Vector2 anchoredPos,
            Vector2 size)
        {
            if (parent == null) return;
            // Clamping keeps the fill's anchorMax.x within the bar, since it is used directly as a
            // fraction.
            condition = Mathf.Clamp01(condition);

            // Background
            var bar = new GameObject("ConditionBar",
                typeof(RectTransform), typeof(Image));
            bar.transform.SetParent(parent, false);

            var barRect = bar.GetComponent<RectTransform>();
            barRect.anchorMin = new Vector2(0.5f, 0.5f);
            barRect.anchorMax = new Vector2(0.5f, 0.5f);
            barRect.pivot = new Vector2(0.5f, 0.5f);
            barRect.sizeDelta = size;
            barRect.anchoredPosition = anchoredPos;

            var barBg = bar.GetComponent<Image>();
            barBg.color = new Color(0.1f, 0.1f, 0.1f, 0.8f);
            barBg.raycastTarget = false;

            // Fill
            var fill = new GameObject("Fill",
                typeof(RectTransform), typeof(Image));
            fill.transform.SetParent(bar.transform, false);

            var fillRect = fill.GetComponent<RectTransform>();
            fillRect.anchorMin = Vector2.zero;
            // Fill width follows anchorMax.x: condition 0.25 fills the left quarter of the bar,
            // and zero offsets make the fill sit exactly on those anchors.
            fillRect.anchorMax = new Vector2(condition, 1f);
            fillRect.offsetMin = Vector2.zero;
            fillRect.offsetMax = Vector2.zero;

            var fillImg = fill.GetComponent<Image>();
            fillImg.color = PlayerCamera.ConditionToColor(condition);
            fillImg.raycastTarget = false;
        }

        // -------------------------------------------------------------------
        // POST-CRAFT REFRESH
        // -------------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerCamera), "TryCraft")]
        [HarmonyPostfix]
        private static void TryCraft_Postfix(PlayerCamera __instance)
        {
            // Re-running the refresh after a craft attempt rebuilds the previews and bars for the
            // updated stock, passing through the postfixes above again.
            if (__instance != null)
                __instance.RefreshCurrentlySelectedRecipe();
        }

        // -------------------------------------------------------------------
        // SPACING FIX (Transpiler): make the up-lists aligned with stacked ones
        // -------------------------------------------------------------------
        [HarmonyPatch(typeof(PlayerCamera), "RefreshCurrentlySelectedRecipe")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> RefreshCurrentlySelectedRecipe_Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var codes = new List<CodeInstruction>(instructions);

            // Looks for the first ldc.r4 20 that has an ldc.r4 -1 among the next nine instructions
            // and changes it to 28; only that first match is altered. With no match, the
            // instructions are returned unchanged.
            for (int i = 0; i < codes.Count - 1; i++)
            {
                if (codes[i].opcode == OpCodes.Ldc_R4)
                {
                    if (codes[i].operand is float f)
                    {
                        if (Math.Abs(f - 20.0f) < 0.001f)
                        {
                            bool nextIsMinusOne = false;

                            // The window is capped at the end of the list, so a constant near the
                            // method's end still has a shortened search.
                            for (int j = i + 1; j < Math.Min(i + 10, codes.Count); j++)
                            {
                                if (codes[j].opcode == OpCodes.Ldc_R4)
                                {
                                    if (codes[j].operand is float vf && Math.Abs(vf - (-1.0f)) < 0.001f)
                                    {
                                        nextIsMinusOne = true;
                                        break;
                                    }
                                }
                            }

                            if (nextIsMinusOne)
                            {
                                codes[i].operand = 28.0f;
                                break;
                            }
                        }
                    }
                }
            }

            return codes;
        }
    }
}
