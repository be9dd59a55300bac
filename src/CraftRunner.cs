using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QoL_Unknown
{
    // Applies a CraftPlan. In single player the whole plan runs
    // synchronously. In multiplayer it runs as a coroutine that asks the
    // host for one recipe at a time and waits for each answer.
    internal static class CraftRunner
    {
        internal static ManualLogSource Logger;

        internal static void CancelMultiplayerCraft()
        {
            mpCancelRequested = true;
        }

        /// <summary>
        /// A run stops counting as running as soon as the camera is disabled, the body changes or
        /// becomes unconscious, or multiplayer ends. A new Run may then replace it.
        /// </summary>
        internal static bool IsMultiplayerCraftRunning =>
            mpPlan != null && mpCamera != null && mpCamera.isActiveAndEnabled &&
            mpBody != null && mpCamera.body == mpBody && mpBody.conscious &&
            MultiplayerCompat.IsActive;

        public static bool Run(PlayerCamera camera, CraftPlan plan)
        {
            if (camera == null || camera.body == null || plan == null || !plan.CanCraft)
            {
                return false;
            }
            // Only one multiplayer run at a time.
            if (IsMultiplayerCraftRunning)
            {
                return false;
            }
            if (MultiplayerCompat.IsActive)
            {
                if (!camera.isActiveAndEnabled || !camera.body.conscious || !MultiplayerCompat.NativeCraftAvailable)
                {
                    return false;
                }
                // State is recorded before the coroutine starts, because its first StillRunning
                // check compares mpPlan with plan.
                mpCamera = camera;
                mpBody = camera.body;
                mpPlan = plan;
                // A cancel requested for an earlier run must not stop this one.
                mpCancelRequested = false;
                camera.StartCoroutine(ExecuteMultiplayer(camera, camera.body, plan));
                // True means the run was started, not that any craft succeeded.
                return true;
            }
            bool ok = Execute(camera.body, plan);
            // Direct crafts change the inventory, so the crafting view is
            // refreshed here.
            CraftingModule.InvalidateInventoryCache();
            CraftingModule.ScheduleRefresh(camera);
            return ok;
        }

        // Runs a plan synchronously: combines first, then the chain steps in
        // order, then the final recipe the requested number of times.
        internal static bool Execute(Body body, CraftPlan plan)
        {
            if (body == null || plan == null || !plan.CanCraft)
            {
                return false;
            }
            // Combines run first so the merged items exist before any craft.
            if (!ApplyCombines(body, plan.Combines))
            {
                return false;
            }
            for (int i = 0; i < plan.Intermediates.Count; i++)
            {
                CraftStep step = plan.Intermediates[i];
                for (int n = 0; n < step.Count; n++)
                {
                    // Each TryMake consumes real ground items; drop the ground
                    // cache so the next craft sees the post-craft state.
                    ReachableItems.InvalidateGround();
                    // Intermediates run in plan order, with dependencies before the recipes that
                    // use them.
                    step.Recipe.TryMake();
                }
            }
            // RequestedAmount was already lowered by Build to what the stock allowed.
            for (int n = 0; n < plan.RequestedAmount; n++)
            {
                ReachableItems.InvalidateGround();
                plan.FinalRecipe.TryMake();
            }
            return true;
        }

        // Multiplayer run: first waits for any outstanding native craft to be
        // answered, applies the combines, then walks the steps in order and
        // asks the host for one craft at a time, waiting for the ingredients
        // and for each answer. Any failure or timeout stops the run.
        private static IEnumerator ExecuteMultiplayer(PlayerCamera camera, Body body, CraftPlan plan)
        {
            try
            {
                // The deadline is set once, so the whole wait for the previous craft is bounded by
                // CraftWaitSeconds.
                float deadline = Time.realtimeSinceStartup + MultiplayerCompat.CraftWaitSeconds;
                while (MultiplayerCompat.NativeCraftOutstanding)
                {
                    if (!StillRunning(camera, plan))
                    {
                        yield break;
                    }
                    if (Time.realtimeSinceStartup >= deadline)
                    {
                        camera.DoAlert("Autocraft stopped waiting for the previous craft's answer.", false);
                        camera.PlayUISound(PlayerCamera.UISoundType.Mechanical_Reject, 1f);
                        yield break;
                    }
                    MultiplayerCompat.RequestNativeCraft(camera, plan.FinalRecipe);
                    yield return null;
                }

                if (!ApplyCombines(body, plan.Combines))
                {
                    camera.PlayUISound(PlayerCamera.UISoundType.Mechanical_Reject, 1f);
                    yield break;
                }

                // The copy keeps the plan's Intermediates unchanged when the final recipe is
                // appended as the last step.
                List<CraftStep> steps = new List<CraftStep>(plan.Intermediates);
                steps.Add(new CraftStep { Recipe = plan.FinalRecipe, Count = plan.RequestedAmount });
                int stepIdx = 0;
                while (stepIdx < steps.Count)
                {
                    CraftStep step = steps[stepIdx];
                    for (int n = 0; n < step.Count; n++)
                    {
                        // A fresh deadline per craft covers both the ingredient wait and the wait
                        // for the host's answer.
                        deadline = Time.realtimeSinceStartup + MultiplayerCompat.CraftWaitSeconds;
                        // Each craft waits for its ingredients to be ready
                        // before asking the host.
                        while (true)
                        {
                            if (!StillRunning(camera, plan))
                            {
                                yield break;
                            }
                            if (step.Recipe.GetItemsForRecipe() != null)
                            {
                                break;
                            }
                            if (Time.realtimeSinceStartup >= deadline)
                            {
                                camera.DoAlert("Autocraft stopped: ingredients never became ready.", false);
                                camera.PlayUISound(PlayerCamera.UISoundType.Mechanical_Reject, 1f);
                                yield break;
                            }
                            yield return null;
                        }
                        MultiplayerCompat.NativeCraftState attempt =
                            MultiplayerCompat.RequestNativeCraft(camera, step.Recipe);
                        // A pending answer is re-queried once per frame, with the run checked
                        // after each yield.
                        while (attempt == MultiplayerCompat.NativeCraftState.Pending)
                        {
                            yield return null;
                            if (!StillRunning(camera, plan))
                            {
                                yield break;
                            }
                            if (Time.realtimeSinceStartup >= deadline)
                            {
                                camera.DoAlert("Autocraft stopped waiting for the host's answer.", false);
                                camera.PlayUISound(PlayerCamera.UISoundType.Mechanical_Reject, 1f);
                                yield break;
                            }
                            attempt = MultiplayerCompat.RequestNativeCraft(camera, step.Recipe);
                        }
                        // Anything but an accepted craft stops the run.
                        if (attempt != MultiplayerCompat.NativeCraftState.Accepted)
                        {
                            camera.PlayUISound(PlayerCamera.UISoundType.Mechanical_Reject, 1f);
                            yield break;
                        }
                        // Caches are dropped after each accepted craft so the next ingredient
                        // check sees the new stock.
                        ReachableItems.InvalidateGround();
                        CraftingModule.InvalidateInventoryCache();
                    }
                    stepIdx++;
                }
            }
            finally
            {
                // Cleanup only happens while this run still owns the shared state, so an ending
                // older run never clears a newer one.
                if (mpPlan == plan)
                {
                    mpPlan = null;
                    mpCamera = null;
                    mpBody = null;
                    ReachableItems.InvalidateGround();
                    CraftingModule.InvalidateInventoryCache();
                    CraftingModule.ForceRefresh(camera);
                }
            }
        }

        private static bool StillRunning(PlayerCamera camera, CraftPlan plan)
        {
            // The run also ends if the main camera changes.
            return mpPlan == plan && IsMultiplayerCraftRunning && !mpCancelRequested && camera == PlayerCamera.main;
        }

        // Applies the planned combines in order; stops at the first one that
        // is missing an item or can no longer be performed.
        private static bool ApplyCombines(Body body, List<CraftCombine> combines)
        {
            if (body == null)
            {
                return false;
            }
            for (int i = 0; i < combines.Count; i++)
            {
                CraftCombine combine = combines[i];
                if (combine.Target == null || combine.Source == null)
                {
                    return false;
                }
                // Checked against the live body, because a planned combine may no longer apply.
                // Combines already done are not undone when a later one fails.
                if (!body.CanCombine(combine.Target, combine.Source))
                {
                    return false;
                }
                body.CombineItems(combine.Target, combine.Source);
            }
            return true;
        }

        private static PlayerCamera mpCamera;
        private static Body mpBody;
        private static CraftPlan mpPlan;
        private static bool mpCancelRequested;
    }
}
