/*
 * Replaces Body's pickup check when the item sits inside the container the player currently has
 * open and that container is an item lying in the world rather than held or worn. Line of sight
 * and reach are then measured to the container instead of the item, the game's alerts are shown,
 * and the original check is skipped; in every other case the prefix returns true and the original
 * runs. Initialize patches through RuntimePatchRegistry and records success so later calls do
 * nothing.
 */
using System;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown
{
    /// For items inside an opened container that lies on the ground, the pickup check tests reach
    /// and line of sight against the container itself.
    internal class GroundContainerPickupPatcher
    {
        private static ManualLogSource logger;
        /// <summary>
        /// Set only when PatchAllOnce reports success, so a failed attempt is tried again on the
        /// next Initialize call.
        /// </summary>
        private static bool initialized;

        public static void Initialize(ManualLogSource pluginLogger)
        {
            // The logger is replaced even when patching already happened.
            logger = pluginLogger;
            if (initialized)
                return;

            if (RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.groundcontainerpickup", typeof(GroundContainerPickupPatcher), logger))
                initialized = true;
        }

        [HarmonyPatch(typeof(Body), "DoPickupCheck")]
        [HarmonyPrefix]
        private static bool DoPickupCheck_Prefix(Body __instance, Item item, bool noAlerts, ref bool __result)
        {
            if (!TryGetOpenedGroundContainerItem(__instance, item, out var containerItem))
                return true;

            // A parented container aims at its transform position; a loose one aims at its
            // collider's bounds centre, or its position when it has no collider.
            Vector2 pickupTarget = containerItem.transform.parent
                ? (Vector2)containerItem.transform.position
                : GetPickupTarget(containerItem);
            bool obstructed = Physics2D.Linecast(__instance.transform.position, pickupTarget, LayerMask.GetMask("Ground"));
            // Reach is measured from the container's position, not the pickup target, and must be
            // strictly under 10 units.
            bool reachable = Vector2.Distance(containerItem.transform.position, __instance.transform.position) < 10f;
            // When the target point itself lies inside ground, the linecast hit is ignored, so a
            // container resting partly in terrain is not reported as blocked.
            if (obstructed && Physics2D.OverlapPoint(pickupTarget, LayerMask.GetMask("Ground")))
                obstructed = false;

            if (!noAlerts)
            {
                if (obstructed)
                {
                    // Draws a temporary line from body to target to show the blocked path,
                    // destroyed after half a second.
                    GameObject pickupLine = UnityEngine.Object.Instantiate(Resources.Load<GameObject>("Special/PickupLine"), Vector2.zero, Quaternion.identity);
                    LineRenderer lineRenderer = pickupLine != null ? pickupLine.GetComponent<LineRenderer>() : null;
                    if (lineRenderer != null)
                    {
                        lineRenderer.SetPosition(0, __instance.transform.position);
                        lineRenderer.SetPosition(1, pickupTarget);
                    }

                    // The blocked alert takes precedence, so at most one alert is shown per check.
                    PlayerCamera.main?.DoAlert(Locale.GetOther("alertitemblocked"));
                    if (pickupLine != null)
                        UnityEngine.Object.Destroy(pickupLine, 0.5f);
                }
                else if (!reachable)
                {
                    PlayerCamera.main?.DoAlert(Locale.GetOther("alertitemfar"));
                }
            }

            // Returning false skips the original method, so this is the final answer: unobstructed
            // at 9.5 units gives true, at exactly 10 gives false.
            __result = !obstructed && reachable;
            return false;
        }

        private static bool TryGetOpenedGroundContainerItem(Body body, Item item, out Item containerItem)
        {
            containerItem = null;
            if (body == null || item == null || PlayerCamera.main == null)
                return false;

            Container targetContainer = item.ParentContainer();
            // Only the container currently open on the player camera qualifies.
            if (targetContainer == null || PlayerCamera.main.currentContainer != targetContainer)
                return false;

            // The container must itself carry an Item component to be checked by distance and
            // sight.
            containerItem = targetContainer.GetComponent<Item>();
            if (containerItem == null)
                return false;

            // Held or worn containers keep the vanilla pickup check.
            if (body.HoldingItem(containerItem) || body.HasWearable(containerItem))
                return false;

            return true;
        }

        private static Vector2 GetPickupTarget(Item item)
        {
            Collider2D collider = item != null ? item.GetComponent<Collider2D>() : null;
            return collider != null ? (Vector2)collider.bounds.center : (Vector2)item.transform.position;
        }
    }
}
