using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    // Module "qol_craft_bulk": bulk crafting and automatic crafting of intermediaries.
    // An amount field beside the craft button asks for 1..CraftPlanner.MaxBulkAmount crafts; the
    // craft button then plans the chain (CraftPlanner) and runs it (CraftRunner). While the module
    // is on, RecipeFilterPatch stands aside and this class rebuilds the recipe list with its builder:
    // bookmarks first, then recipes the planner can make, directly or through intermediaries.
    internal static class CraftingModule
    {
        private const string ModuleId = "qol_craft_bulk";
        private const string AmountFieldName = "QoL_CraftAmount";
        private const string StatusTextName = "QoL_CraftStatus";

        private static readonly FieldInfo RecipeObjectsField = AccessTools.Field(typeof(PlayerCamera), "recipeObjects");
        private static readonly FieldInfo SelectedRecipeCategoryField = AccessTools.Field(typeof(PlayerCamera), "selectedRecipeCategory");
        private static readonly FieldInfo RecipeItemFilterField = AccessTools.Field(typeof(PlayerCamera), "recipeItemFilter");

        private static ManualLogSource Logger;
        /// <summary>
        /// One capture per frame and body. It is only read or cloned, never changed, because the
        /// planner's caches are keyed on its Revision.
        /// </summary>
        private static CraftInventory inventory;
        private static Body inventoryBody;
        private static int inventoryFrame = -1;
        private static int refreshScheduledFrame = -1;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            CraftRunner.Logger = logger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.bulkcrafting", typeof(CraftingModule), logger);
        }

        internal static void InvalidateInventoryCache()
        {
            inventory = null;
        }

        private static CraftInventory Inventory(Body body)
        {
            if (inventory == null || inventoryBody != body || inventoryFrame != Time.frameCount)
            {
                inventory = CraftInventory.Capture(body);
                inventoryBody = body;
                inventoryFrame = Time.frameCount;
            }
            return inventory;
        }

        // Crafted ingredients are destroyed at the end of the frame, so the list is rebuilt on the
        // next one. Several requests in one frame give one refresh.
        internal static void ScheduleRefresh(PlayerCamera camera)
        {
            if (camera == null || !camera.isActiveAndEnabled || refreshScheduledFrame == Time.frameCount)
                return;
            refreshScheduledFrame = Time.frameCount;
            camera.StartCoroutine(RefreshNextFrame(camera));
        }

        private static IEnumerator RefreshNextFrame(PlayerCamera camera)
        {
            yield return null;
            ForceRefresh(camera);
        }

        internal static void ForceRefresh(PlayerCamera camera)
        {
            if (camera == null)
                return;
            InvalidateInventoryCache();
            // The list rebuild ends with RefreshCurrentlySelectedRecipe.
            camera.RefreshRecipeList();
        }

        /// <summary>
        /// The items the planner would use, one slot per recipe.items entry; a slot covered by an
        /// auto-craft or missing is null.
        /// </summary>
        internal static bool TryGetResolvedItems(Recipe recipe, out List<Item> items)
        {
            items = null;
            Body body = PlayerCamera.main?.body;
            if (!QoLModuleManager.IsEnabled(ModuleId) || recipe?.items == null || body == null)
                return false;
            items = Resolve(recipe, Inventory(body), null);
            return true;
        }

        // Each ingredient is inspected on a clone of the working stock. Only a covered ingredient's
        // use is kept, so a blocked one does not understate the ingredients after it.
        private static List<Item> Resolve(Recipe recipe, CraftInventory stock, List<CraftIngredientStatus> statuses)
        {
            CraftInventory working = stock.Clone();
            HashSet<string> covered = new HashSet<string>();
            List<Item> items = new List<Item>(recipe.items.Count);
            for (int i = 0; i < recipe.items.Count; i++)
            {
                CraftInventory trial = working.Clone();
                CraftIngredientStatus status = CraftPlanner.InspectIngredient(recipe.items[i], trial, covered, out Item used);
                if (status == CraftIngredientStatus.Available || status == CraftIngredientStatus.AutoCraftable)
                    working.AdoptFrom(trial);
                items.Add(used);
                statuses?.Add(status);
            }
            return items;
        }

        private static int RequestedAmount(PlayerCamera camera)
        {
            Transform field = camera.craftButton != null ? camera.craftButton.transform.parent.Find(AmountFieldName) : null;
            TMP_InputField input = field != null ? field.GetComponent<TMP_InputField>() : null;
            return input != null && int.TryParse(input.text, out int amount)
                ? Mathf.Clamp(amount, 1, CraftPlanner.MaxBulkAmount) : 1;
        }

        // The amount field sits right of the craft button, the status line under it, both beside
        // the button in its parent.
        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        private static void PlayerCamera_Start_Postfix(PlayerCamera __instance)
        {
            if (!QoLModuleManager.IsEnabled(ModuleId) || __instance.craftingPanel == null || __instance.craftButton == null)
                return;
            RectTransform craft = __instance.craftButton.GetComponent<RectTransform>();
            Transform area = craft.parent;
            if (area.Find(AmountFieldName) != null)
                return;
            Transform panel = __instance.craftingPanel.transform;
            TextMeshProUGUI template = panel.childCount > 8 ? panel.GetChild(8).GetComponent<TextMeshProUGUI>() : null;
            Vector2 position = craft.anchoredPosition + new Vector2(craft.sizeDelta.x / 2f + 30f, 0f);

            GameObject fieldObject = new GameObject(AmountFieldName, typeof(RectTransform), typeof(Image), typeof(TMP_InputField));
            fieldObject.transform.SetParent(area, false);
            RectTransform fieldRect = (RectTransform)fieldObject.transform;
            fieldRect.anchorMin = craft.anchorMin;
            fieldRect.anchorMax = craft.anchorMax;
            fieldRect.anchoredPosition = position;
            fieldRect.sizeDelta = new Vector2(48f, 28f);
            fieldObject.GetComponent<Image>().color = new Color(0.1f, 0.1f, 0.1f, 0.9f);
            TextMeshProUGUI text = CreateText(fieldObject.transform, "Text", template, 16f);
            text.alignment = TextAlignmentOptions.Center;
            TMP_InputField input = fieldObject.GetComponent<TMP_InputField>();
            input.textComponent = text;
            input.contentType = TMP_InputField.ContentType.IntegerNumber;
            input.characterLimit = 2;
            input.text = "1";
            // An empty or zero entry goes back to 1.
            input.onEndEdit.AddListener(value => input.text = RequestedAmount(__instance).ToString());
            UITooltip tooltip = fieldObject.AddComponent<UITooltip>();
            tooltip.skipLocale = true;
            tooltip.tipName = "Amount";
            tooltip.tipDesc = "How many to craft. Missing intermediaries are crafted first.";

            TextMeshProUGUI status = CreateText(area, StatusTextName, template, 12f);
            status.rectTransform.anchorMin = craft.anchorMin;
            status.rectTransform.anchorMax = craft.anchorMax;
            status.rectTransform.anchoredPosition = position - new Vector2(0f, 24f);
            status.rectTransform.sizeDelta = new Vector2(220f, 20f);
        }

        private static TextMeshProUGUI CreateText(Transform parent, string name, TextMeshProUGUI template, float size)
        {
            GameObject textObject = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            textObject.transform.SetParent(parent, false);
            TextMeshProUGUI text = textObject.GetComponent<TextMeshProUGUI>();
            if (template != null)
                text.font = template.font;
            text.fontSize = size;
            text.raycastTarget = false;
            return text;
        }

        // Shows how many of the selected recipe can be made and whether intermediaries are needed.
        [HarmonyPatch(typeof(PlayerCamera), "RefreshCurrentlySelectedRecipe")]
        [HarmonyPostfix]
        private static void RefreshCurrentlySelectedRecipe_Postfix(PlayerCamera __instance)
        {
            Transform statusObject = __instance.craftButton != null ? __instance.craftButton.transform.parent.Find(StatusTextName) : null;
            TextMeshProUGUI status = statusObject != null ? statusObject.GetComponent<TextMeshProUGUI>() : null;
            if (status == null)
                return;
            status.text = string.Empty;
            if (!QoLModuleManager.IsEnabled(ModuleId) || __instance.body == null || Recipes.recipes == null
                || __instance.selectedRecipe < 0 || __instance.selectedRecipe >= Recipes.recipes.Count)
                return;

            Recipe recipe = Recipes.recipes[__instance.selectedRecipe];
            CraftInventory stock = Inventory(__instance.body);
            List<CraftIngredientStatus> statuses = new List<CraftIngredientStatus>();
            Resolve(recipe, stock, statuses);
            int max = CraftPlanner.MaxCraftable(recipe, stock);
            status.text = max > 0 ? "Can craft " + max : "Missing ingredients";
            if (max > 0 && statuses.Contains(CraftIngredientStatus.AutoCraftable))
                status.text += ", intermediaries first";
            status.color = max > 0 ? Color.white : Color.gray;
        }

        // Crafts the requested amount through the planner. A single craft that needs nothing
        // prepared, or a plan that cannot craft, is left to the game. Pressing craft while a
        // multiplayer run is going cancels that run.
        [HarmonyPatch(typeof(PlayerCamera), "TryCraft")]
        [HarmonyPrefix]
        private static bool TryCraft_Prefix(PlayerCamera __instance)
        {
            if (!QoLModuleManager.IsEnabled(ModuleId) || __instance.body == null)
                return true;
            if (CraftRunner.IsMultiplayerCraftRunning)
            {
                CraftRunner.CancelMultiplayerCraft();
                MultiplayerCompat.MarkCraftHandled();
                __instance.DoAlert("Autocraft cancelled.", false);
                return false;
            }
            if (Recipes.recipes == null || __instance.selectedRecipe < 0 || __instance.selectedRecipe >= Recipes.recipes.Count)
                return true;

            Recipe recipe = Recipes.recipes[__instance.selectedRecipe];
            CraftPlan plan = CraftPlanner.Build(recipe, RequestedAmount(__instance), Inventory(__instance.body), false);
            if (!plan.CanCraft || (plan.RequestedAmount == 1 && !plan.HasPreparations))
                return true;

            MultiplayerCompat.MarkCraftHandled();
            __instance.PlayUISound(CraftRunner.Run(__instance, plan)
                ? PlayerCamera.UISoundType.LargeButton : PlayerCamera.UISoundType.Mechanical_Reject, 1f);
            return false;
        }

        // A craft by the game changes the inventory too.
        [HarmonyPatch(typeof(PlayerCamera), "TryCraft")]
        [HarmonyPostfix]
        private static void TryCraft_Postfix(PlayerCamera __instance)
        {
            InvalidateInventoryCache();
            ScheduleRefresh(__instance);
        }

        // RecipeFilterPatch runs before this prefix and lets the original through while the
        // module is on, so the list is rebuilt here.
        [HarmonyPatch(typeof(PlayerCamera), "RefreshRecipeList")]
        [HarmonyPrefix]
        private static bool RefreshRecipeList_Prefix(PlayerCamera __instance, bool __runOriginal)
        {
            if (!__runOriginal || !QoLModuleManager.IsEnabled(ModuleId)
                || RecipeObjectsField == null || SelectedRecipeCategoryField == null || RecipeItemFilterField == null)
                return __runOriginal;
            // The same list as RecipeFilterPatch builds, with "craftable" meaning what the planner can make.
            CraftInventory stock = __instance.body != null ? Inventory(__instance.body) : null;
            RecipeFilterPatch.RebuildRecipeList(__instance, RecipeItemFilterField.GetValue(__instance) as Item,
                recipe => CraftPlanner.IsCraftable(recipe, stock));
            return false;
        }
    }
}
