/*
 * Adds a sort button to the player's radial menu by cloning its weight display when the camera
 * starts. Initialize stores the logger and registers this class's Harmony patches once. The
 * PlayerCamera.Start postfix then builds the button. Its click handler calls
 * InventorySortPatcher.RunSort, passing whether Shift is held, and plays a menu click sound.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal class InventorySortButtonPatcher
    {
        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.sortbutton", typeof(InventorySortButtonPatcher), logger);
        }

        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        private static void PlayerCamera_Start_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || __instance.radialMenu == null)
                return;

            Transform parent = __instance.radialMenu;
            Transform template = parent.Find("WeightImage");
            // A child already named "sort" means the button exists, because the clone is renamed
            // to that below; skipping here keeps repeated Start calls from adding a second one.
            if (template == null || parent.Find("sort") != null)
                return;

            GameObject buttonObject = UnityEngine.Object.Instantiate(template.gameObject, parent);
            if (buttonObject == null)
                return;

            buttonObject.name = "sort";

            RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();
            UITooltip tooltip = buttonObject.GetComponent<UITooltip>();
            RectTransform weightRect = template.GetComponent<RectTransform>();
            // If the clone lacks any component the layout needs, it is destroyed rather than left
            // half-built.
            if (buttonRect == null || tooltip == null || weightRect == null)
            {
                UnityEngine.Object.Destroy(buttonObject);
                Logger?.LogWarning("Inventory sort button could not be created because the radial-menu template changed.");
                return;
            }

            tooltip.tipName = "Sort";
            tooltip.tipDesc = "Packs loose items into the lightest containers. Hold Shift to also sort hands and mouth.";
            tooltip.skipLocale = true;

            // Makes the button square from the template's height, so a 120x40 template gives a
            // 40x40 button.
            buttonRect.sizeDelta = new Vector2(weightRect.sizeDelta.y, weightRect.sizeDelta.y);

            // The clone starts at the template's position, so this shifts it left until its right
            // edge sits 4 units before the template's left edge; with template xMin -60 and button
            // xMax 20, gap is -84.
            float gap = weightRect.rect.xMin - buttonRect.rect.xMax - 4f;
            buttonRect.anchoredPosition = weightRect.anchoredPosition + new Vector2(gap, 0f);

            Sprite backpackSprite = Images.Helper.LoadEmbeddedSprite("backpack");
            // Text children are removed so no weight readout is copied, and image children get the
            // backpack sprite when it loaded.
            foreach (Transform child in buttonObject.transform)
            {
                if (child.GetComponent<TextMeshProUGUI>() != null)
                {
                    UnityEngine.Object.Destroy(child.gameObject);
                    continue;
                }

                Image childImage = child.GetComponent<Image>();
                if (childImage != null && backpackSprite != null)
                    childImage.sprite = backpackSprite;
            }

            Button button = buttonObject.GetComponent<Button>() ?? buttonObject.AddComponent<Button>();
            // Drops any listeners carried over from the template so only the sort action runs.
            button.onClick.RemoveAllListeners();

            ColorBlock colors = button.colors;
            colors.highlightedColor = new Color(0.8f, 0.8f, 0.8f, 1f);
            colors.pressedColor = new Color(0.5f, 0.5f, 0.5f, 1f);
            button.colors = colors;

            Navigation navigation = button.navigation;
            navigation.mode = Navigation.Mode.None;
            button.navigation = navigation;

            button.onClick.AddListener(() =>
            {
                // Either Shift key held at click time also sorts hands and mouth.
                bool includeHands = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
                InventorySortPatcher.RunSort(includeHands);

                __instance.PlayUISound(PlayerCamera.UISoundType.RadialMenuClick, 1f);
            });
        }
    }
}
