/*
 * A Harmony postfix on Recipe.TryMake records the simpleName of each successful craft in a lazily
 * loaded set. The set is saved back to PlayerPrefs as one comma-joined string. A button added in
 * PlayerCamera.Start flips a static flag and asks the camera to rebuild its recipe list. The
 * GetVisibleRecipes postfix then drops every recorded recipe. The flag itself is never saved, so
 * the filter starts off in each session. Initialize must run for any of the patches to apply.
 */
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    // Module "qol_craft_uncrafted": next to the bookmark star (CraftFavourites), a button that
    // limits the recipe list to recipes the player has never crafted. Crafted recipes are stored
    // in PlayerPrefs keyed by simpleName, like the bookmarks.
    internal static class UncraftedCraftFilter
    {
        private const string PrefsKey = "qol_crafted_recipes";
        private const string ButtonName = "QoL_UncraftedButton";

        /// <summary>
        /// Null until first read through Crafted, which fills it once from PlayerPrefs. After that,
        /// only TryMake_Postfix adds to it.
        /// </summary>
        private static HashSet<string> crafted;
        /// <summary>
        /// Static, so every PlayerCamera shares the one setting.
        /// </summary>
        private static bool filterOn;

        public static void Initialize(ManualLogSource logger)
        {
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.uncraftedfilter", typeof(UncraftedCraftFilter), logger);
        }

        private static HashSet<string> Crafted
        {
            get
            {
                if (crafted == null)
                {
                    crafted = new HashSet<string>();
                    // Each name is trimmed and blanks are skipped. For example, "a, b,,c" gives
                    // the set {a, b, c}.
                    foreach (string name in PlayerPrefs.GetString(PrefsKey, "").Split(','))
                    {
                        if (!string.IsNullOrEmpty(name.Trim())) crafted.Add(name.Trim());
                    }
                }
                return crafted;
            }
        }

        // Placed one slot left of the bookmark star.
        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        private static void PlayerCamera_Start_Postfix(PlayerCamera __instance)
        {
            if (!QoLModuleManager.IsEnabled("qol_craft_uncrafted")) return;

            Button button = CraftFavourites.CreatePinStyleButton(
                __instance,
                ButtonName,
                "uncrafted_craft",
                slot: 2,
                tipName: "Uncrafted",
                tipDesc: ""); // set by UpdateButton
            // Without a button there is nothing to toggle and no listener is attached.
            if (button == null) return;

            button.onClick.AddListener(() =>
            {
                // The flag flips before the list refresh, so the GetVisibleRecipes postfix sees
                // the new state during the rebuild.
                filterOn = !filterOn;
                UpdateButton(__instance);
                __instance.PlayUISound(PlayerCamera.UISoundType.LargeButton, 1f);
                __instance.RefreshRecipeList();
            });
            UpdateButton(__instance);
        }

        private static void UpdateButton(PlayerCamera camera)
        {
            // The button is found by name under this camera's crafting panel. If it is not there,
            // the call does nothing.
            Transform existing = camera.craftingPanel.transform.Find(ButtonName);
            if (existing == null) return;
            existing.GetComponent<Image>().color = filterOn ? CraftFavourites.BookmarkColor : Color.white;
            existing.GetComponent<UITooltip>().tipDesc = filterOn
                ? "Click to show every recipe again."
                : "Click to show only recipes you have never crafted.";
        }

        [HarmonyPatch(typeof(Recipe), "TryMake")]
        [HarmonyPostfix]
        private static void TryMake_Postfix(Recipe __instance, bool __result)
        {
            // Only successful crafts of named recipes count. HashSet.Add returns false for a name
            // already recorded, so PlayerPrefs is written only the first time each recipe is
            // crafted.
            if (!__result || string.IsNullOrEmpty(__instance.simpleName) || !Crafted.Add(__instance.simpleName)) return;
            PlayerPrefs.SetString(PrefsKey, string.Join(",", Crafted));
            PlayerPrefs.Save();
        }

        // Every recipe list rebuild (the game's, RecipeFilterPatch's, CraftingModule's) starts
        // from this list.
        [HarmonyPatch(typeof(Recipes), "GetVisibleRecipes")]
        [HarmonyPostfix]
        private static void GetVisibleRecipes_Postfix(ref List<Recipe> __result)
        {
            // Checking the module here as well means that disabling it shows the full list, even
            // while filterOn is still true.
            if (!filterOn || __result == null || !QoLModuleManager.IsEnabled("qol_craft_uncrafted")) return;
            // FindAll returns a new list. Null entries are kept, and a recipe with an empty
            // simpleName can never be in the set, so it always stays visible.
            __result = __result.FindAll(recipe => recipe == null || !Crafted.Contains(recipe.simpleName));
        }
    }
}
