/*
 * Bridges body save data to an optional CUCoreLib SaveCoordinator that is found by name through
 * reflection. If the type or method is absent, both calls do nothing. Capture merges the
 * coordinator's returned object into the save's "CUCoreLib" node, and restore hands that node back
 * to the coordinator.
 */
using System;
using HarmonyLib;
using Newtonsoft.Json.Linq;

namespace QoL_Unknown;

internal static class CuCoreLibTransitionCompat
{
    internal static void CaptureBodyState(Body body, JObject save)
    {
        Type coordinator = AccessTools.TypeByName("CUCoreLib.Saving.SaveCoordinator");
        if (coordinator == null)
        {
            return;
        }

        JObject part = AccessTools.Method(coordinator, "CaptureBodyState")?.Invoke(null, new object[] { body }) as JObject;
        if (part == null)
        {
            return;
        }

        // Each returned property is deep-cloned into the existing node, overwriting that key. Keys
        // already in the node but not returned are kept.
        JObject existing = save["CUCoreLib"] as JObject ?? new JObject();
        foreach (JProperty property in part.Properties())
        {
            existing[property.Name] = property.Value.DeepClone();
        }

        save["CUCoreLib"] = existing;
    }

    internal static void RestoreBodyState(Body body, JObject save)
    {
        if (!(save["CUCoreLib"] is JObject part))
        {
            return;
        }

        Type coordinator = AccessTools.TypeByName("CUCoreLib.Saving.SaveCoordinator");
        if (coordinator == null)
        {
            return;
        }

        AccessTools.Method(coordinator, "RestoreBodyState")?.Invoke(null, new object[] { body, part });
    }
}
