/*
 * Harmony patches on PlayerCamera's container menu. The ClearContainer prefix hides the unload
 * buttons. When the stacking module is on, the RepopulateContainer postfix re-lays those buttons
 * and rebuilds a ContainerStackingView on the populate object. ContainerScrollPatcher also calls
 * Unsquish, and reads TryGetMaxScroll so it can prefer the view's scroll limit over its own row
 * math.
 */
using HarmonyLib;
using BepInEx.Logging;
using UnityEngine;
using System.Linq;

namespace QoL_Unknown
{
    internal static class ContainerStackingPatcher
    {
        internal const string ModuleId = "qol_inv_stacking";
        // Cached once from the ContainerItem prefab.
        private static Vector2? containerItemSize;

        public static void Initialize(ManualLogSource logger)
        {
            RuntimePatchRegistry.PatchAllOnce(
                "org.bepinex.plugins.qol.containerstacking", typeof(ContainerStackingPatcher), logger);
        }
        [HarmonyPatch(typeof(PlayerCamera), "ClearContainer")]
        [HarmonyPrefix]
        static void ClearContainer_Prefix(PlayerCamera __instance)
        {
            foreach (GameObject button in __instance.containerUnloadButtons)
            {
                if (button != null)
                {
                    button.SetActive(false);
                }
            }
        }

        // Priority 800: runs after ContainerScrollPatcher's
        // RepopulateContainer_Unsquish (priority 799).
        [HarmonyPatch(typeof(PlayerCamera), "RepopulateContainer")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.First)]
        static void RepopulateContainer_Postfix(PlayerCamera __instance)
        {
            // Returning here leaves any existing ContainerStackingView as it was; this method
            // neither rebuilds nor removes it.
            if (!QoLModuleManager.IsEnabled(ModuleId)
                || __instance.currentContainer == null
                || __instance.contPopulate == null)
            {
                return;
            }

            Unsquish(__instance);
            // The view is added once and then reused, so later repopulates only call Rebuild on
            // it.
            var view = __instance.contPopulate.GetComponent<ContainerStackingView>();
            if (view == null)
            {
                view = __instance.contPopulate.AddComponent<ContainerStackingView>();
            }
            view.Rebuild(__instance);
        }

        // The live window's scroll limit as computed by the stacking view;
        // false when the view isn't showing the current container.
        internal static bool TryGetMaxScroll(PlayerCamera camera, out float maxScroll)
        {
            var view = camera.contPopulate != null
                ? camera.contPopulate.GetComponent<ContainerStackingView>()
                : null;
            maxScroll = 0f;
            // Returning false here sends the scroll patcher back to its own row-based limit.
            if (view == null
                || !view.enabled
                || !view.IsShowing(camera.currentContainer))
            {
                return false;
            }

            maxScroll = view.MaxScroll;
            return true;
        }

        // Containers with more than 36 children: lay the unload buttons out on a
        // 3-wide grid with a 66px stride at the ContainerItem prefab size.
        internal static void Unsquish(PlayerCamera camera)
        {
            Container container = camera.currentContainer;
            // The check counts the container's child transforms, not its buttons. At 36 or fewer,
            // the game's own layout is left untouched.
            if (container == null || container.transform.childCount <= 36)
            {
                return;
            }

            if (containerItemSize == null)
            {
                var itemPrefab = Resources.Load<GameObject>("ContainerItem");
                // If the prefab is missing, nothing is cached, so the next call tries loading it
                // again.
                if (itemPrefab == null)
                {
                    return;
                }

                containerItemSize = itemPrefab.GetComponent<RectTransform>().sizeDelta;
            }

            // Only buttons that have a RectTransform advance this counter, so skipped buttons
            // leave no gaps. Because positions come only from this counter, a second Unsquish pass
            // gives the same layout.
            int stacked = 0;
            foreach (GameObject button in camera.containerUnloadButtons)
            {
                if (button == null)
                {
                    continue;
                }

                RectTransform rect = button.GetComponent<RectTransform>();
                if (rect == null)
                {
                    continue;
                }

                rect.sizeDelta = containerItemSize.Value;
                // For example, counter 4 gives column 1 and row 1, which places the button at
                // (100.5, -100.5).
                rect.anchoredPosition = new Vector2(34.5f + (stacked % 3) * 66f, -34.5f - (stacked / 3) * 66f);
                stacked++;
            }
        }
    }
}
