using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using QoL_Unknown.Images;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    // Crafting favourites: a star button next to the recipe list's PIN button marks
    // the current recipe as a FAVOURITE (bookmark). Bookmarked recipes appear at the
    // top of the recipe list with a gold highlight.
    //
    // Favourites are stored in PlayerPrefs keyed by the recipe's simpleName, so they
    // last independently of any one save.
    internal static class CraftFavourites
    {
        /// <summary>
        /// The value is a comma-joined list of simpleNames. Load splits it on ',' and trims each
        /// part, dropping empty ones.
        /// </summary>
        private const string PrefsKey = "qol_craft_favourites";
        private const string ButtonName = "QoL_FavouriteButton";

        // Gold highlight for a bookmarked recipe, so it's recognisable at a glance.
        internal static readonly Color BookmarkColor = new Color(1f, 0.92f, 0.30f);

        private static HashSet<string> favourites;
        private static ManualLogSource Logger;

        public static void Initialize(BepInEx.Logging.ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.craftfavourites", typeof(CraftFavourites), logger);
        }

        // The favourited recipe names, lazily loaded from PlayerPrefs. Keyed by
        // simpleName so a favourite is tied to the recipe itself, not its position.
        public static HashSet<string> Favourites
        {
            get
            {
                if (favourites == null)
                    Load();
                // Loading happens on first access, so Toggle and Save always work on the stored
                // set.
                return favourites;
            }
        }

        public static bool IsFavourited(string simpleName)
        {
            return !string.IsNullOrEmpty(simpleName) && Favourites.Contains(simpleName);
        }

        public static bool IsFavourited(Recipe recipe)
        {
            return recipe != null && IsFavourited(recipe.simpleName);
        }

        public static void Toggle(string simpleName)
        {
            if (string.IsNullOrEmpty(simpleName)) return;
            // Remove returns false when the name is absent, so one call either unbookmarks or
            // bookmarks. Every toggle is written to PlayerPrefs at once.
            if (!Favourites.Remove(simpleName))
                Favourites.Add(simpleName);
            Save();
        }

        public static void Toggle(Recipe recipe)
        {
            if (recipe != null) Toggle(recipe.simpleName);
        }

        internal static Button CreatePinStyleButton(
            PlayerCamera camera,
            string name,
            string spriteName,
            int slot,
            string tipName,
            string tipDesc)
        {
            if (camera == null || camera.craftingPanel == null) return null;

            var panel = camera.craftingPanel.transform;
            // When a button with this name already exists, null is returned, so a second Start
            // does not add another one.
            if (panel.Find(name) != null) return null;

            // Clone the game's own PinButton so ours always matches its exact size,
            // position, and highlight behaviour.
            var pinSource = panel.Find("PinButton") as RectTransform;
            if (pinSource == null
                || pinSource.GetComponent<Button>() == null
                || pinSource.GetComponent<Image>() == null)
            {
                Logger?.LogWarning($"{tipName} button could not be placed because the crafting pin button changed.");
                return null;
            }

            var go = UnityEngine.Object.Instantiate(pinSource.gameObject, panel);
            go.name = name;

            var rt = go.GetComponent<RectTransform>();
            // Each slot moves one button width plus PinButtonGap to the left. For example, a
            // 30-wide pin at slot 1 moves 42 left.
            rt.anchoredPosition = pinSource.anchoredPosition - new Vector2(
                slot * (pinSource.sizeDelta.x + PinButtonGap), 0f);

            var image = go.GetComponent<Image>();
            image.sprite = Helper.LoadEmbeddedSprite(spriteName);
            image.color = Color.white;

            // The cloned pin may already carry a tooltip, which is reused and overwritten.
            var tooltip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
            tooltip.skipLocale = true; // our own fixed English strings
            tooltip.tipName = tipName;
            tooltip.tipDesc = tipDesc;

            var button = go.GetComponent<Button>();
            // A fresh onClick drops the listeners cloned from the pin button, so this button does
            // not also pin.
            button.onClick = new Button.ButtonClickedEvent();
            return button;
        }

        private const float PinButtonGap = 12f;

        // A bookmark button, cloned from the pin button and placed one slot to its left.
        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        private static void PlayerCamera_Start_Postfix(PlayerCamera __instance)
        {
            // The bookmark button is only created when the "qol_craft_uncrafted" module is
            // enabled.
            if (!QoLModuleManager.IsEnabled("qol_craft_uncrafted"))
            {
                return;
            }

            Button button = CreatePinStyleButton(
                __instance,
                ButtonName,
                "favourite_craft",
                slot: 1,
                tipName: "Bookmark",
                tipDesc: ""); // set by UpdateButton
            if (button == null) return;

            button.onClick.AddListener(() =>
            {
                Recipe recipe = Recipes.recipes[__instance.selectedRecipe];
                Toggle(recipe);
                UpdateButton(__instance);
                // Re-filter so the list reflects the change immediately rather
                // than only on the next reselect.
                __instance.PlayUISound(PlayerCamera.UISoundType.LargeButton, 1f);
                __instance.RefreshRecipeList();
            });
            UpdateButton(__instance);
        }

        // RefreshCurrentlySelectedRecipe fires whenever a new recipe is selected, so
        // keep the button's colour/tooltip in step with the current selection.
        [HarmonyPatch(typeof(PlayerCamera), "RefreshCurrentlySelectedRecipe")]
        [HarmonyPostfix]
        private static void RefreshCurrentlySelectedRecipe_Postfix(PlayerCamera __instance)
        {
            UpdateButton(__instance);
        }

        private static void UpdateButton(PlayerCamera camera)
        {
            Transform existing = camera.craftingPanel.transform.Find(ButtonName);
            // Without the bookmark button there is nothing to recolour.
            if (existing == null) return;

            bool favourited = IsFavourited(Recipes.recipes[camera.selectedRecipe]);
            var graphic = existing.GetComponent<Image>();
            graphic.color = favourited ? BookmarkColor : Color.white;
            existing.GetComponent<UITooltip>().tipDesc = favourited
                ? "Click to unbookmark this recipe. Bookmarked recipes appear at the top of the list."
                : "Click to bookmark this recipe. Bookmarked recipes appear at the top of the list.";
        }

        private static void Load()
        {
            favourites = new HashSet<string>();
            string saved = PlayerPrefs.GetString(PrefsKey, "");
            if (string.IsNullOrEmpty(saved)) return;
            foreach (var name in saved.Split(','))
            {
                string trimmed = name.Trim();
                if (!string.IsNullOrEmpty(trimmed)) favourites.Add(trimmed);
            }
        }

        private static void Save()
        {
            string joined = string.Join(",", Favourites);
            PlayerPrefs.SetString(PrefsKey, joined);
            PlayerPrefs.Save();
        }
    }
}
