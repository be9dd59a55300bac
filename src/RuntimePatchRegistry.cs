/*
 * Applies a patch class at most once per Harmony id. The id is reserved under a lock before
 * patching, so a second or concurrent call with the same id returns false without patching. If
 * patching throws, the reservation is released so a later call can retry; the error is logged and
 * the exception rethrown. A return of true means this call performed the patching.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;

namespace QoL_Unknown
{
    internal static class RuntimePatchRegistry
    {
        private static readonly object SyncRoot = new object();
        private static readonly HashSet<string> AppliedPatchIds = new HashSet<string>(StringComparer.Ordinal);

        public static bool PatchAllOnce(string harmonyId, Type patchType, BepInEx.Logging.ManualLogSource logger)
        {
            if (string.IsNullOrEmpty(harmonyId))
                throw new ArgumentException("A Harmony ID is required.", "harmonyId");
            if (patchType == null)
                throw new ArgumentNullException("patchType");

            lock (SyncRoot)
            {
                // HashSet.Add returns false for an id already present, which is how a duplicate
                // call is detected.
                if (!AppliedPatchIds.Add(harmonyId))
                    return false;
            }

            try
            {
                new Harmony(harmonyId).PatchAll(patchType);
                return true;
            }
            catch (Exception e)
            {
                lock (SyncRoot)
                {
                    AppliedPatchIds.Remove(harmonyId);
                }
                logger?.LogError(string.Format("Failed to apply Harmony patches for {0} ({1}).\n{2}", patchType.Name, harmonyId, e));
                throw;
            }
        }
    }
}
