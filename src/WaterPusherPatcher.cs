/*
 * Replaces the game's water pusher trigger handling with a Harmony prefix that always returns
 * false, so the game's own OnTriggerStay2D body never runs. For each touching collider with a
 * rigidbody, the velocity is eased toward the pusher's direction times a speed that is read once
 * by reflection and then cached. When the collider is the main camera's body, the prefix first
 * measures how deep the pusher sits relative to the body. It skips the push if the pusher is too
 * shallow, and for a body without scuba gear it builds slip time and drains the ragdoll bar.
 * Initialize must run first to store the logger and register the patch.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Patches WaterPusher.OnTriggerStay2D to prevent oscillation when a player is
    /// close to a structure inside a water pusher stream.
    /// </summary>
    internal class WaterPusherPatcher
    {
        private static ManualLogSource Logger;
        private const float FallbackDesiredSpeed = 15f;
        /// <summary>
        /// Looked up once when the type initializes; it is null when no field of that name exists,
        /// which ReadDesiredSpeed handles by using the fallback.
        /// </summary>
        private static readonly FieldInfo DesiredSpeedField = AccessTools.Field(typeof(WaterPusher), "desiredSpeed");
        private static bool warnedAboutDesiredSpeed;
        /// <summary>
        /// Stays null until the first push, then holds the speed for the rest of the process, so
        /// reflection runs only once.
        /// </summary>
        private static float? cachedDesiredSpeed;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.waterpusher", typeof(WaterPusherPatcher), logger);
        }

        [HarmonyPatch(typeof(WaterPusher), "OnTriggerStay2D")]
        [HarmonyPrefix]
        static bool OnTriggerStay2D_Prefix(WaterPusher __instance, Collider2D collision)
        {
            // Returning false here still skips the game's method, so a collider without a
            // rigidbody gets no push at all.
            if (collision == null || collision.attachedRigidbody == null || __instance == null)
                return false;

            float desiredSpeed = GetDesiredSpeed();

            // Check if the colliding object is the player
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (body != null && collision.gameObject == body.gameObject)
            {
                // Bottom edge of the body's collider: its centre y minus half the collider height.
                float columnBottomY = body.transform.position.y - body.col.size.y * 0.5f;
                // Example: a pusher 2 units above the body's bottom gives 2 * 0.16 + 0.2 = 0.52,
                // while one level with the bottom gives 0.2. Any height under 1.25 units falls
                // below 0.4, and the body is then not pushed.
                float liquidExposure = Mathf.Clamp01((__instance.transform.position.y - columnBottomY) * 0.16f + 0.2f);
                if (liquidExposure < 0.4f)
                    return false;

                if (!body.hasScubaGear)
                {
                    float maxSlipTime = 0.9f;
                    // Slip builds at half the rate when the pusher is at or below the body's
                    // centre.
                    float accel = Time.fixedDeltaTime * 0.5f
                        * (__instance.transform.position.y > body.transform.position.y ? 1f : 0.5f);
                    body.liquidSlipTime = Mathf.MoveTowards(body.liquidSlipTime, maxSlipTime, accel);
                    // The drain grows with exposure: at exposure 1 the bar loses 0.25 per second
                    // of physics time.
                    body.liquidRagdollBar -= Time.fixedDeltaTime * liquidExposure * 0.25f;

                    // Once the bar is at or below zero, every later physics step in the stream
                    // calls Ragdoll again and resets shock to 30.
                    if (body.liquidRagdollBar <= 0f)
                    {
                        body.Ragdoll();
                        body.shock = 30f;
                    }
                }
            }

            // Blend current velocity toward the pusher direction instead of hard-overwriting it
            collision.attachedRigidbody.velocity = Vector2.Lerp(
                collision.attachedRigidbody.velocity,
                __instance.direction * desiredSpeed,
                0.05f);

            return false;
        }

        private static float GetDesiredSpeed()
        {
            // The assignment inside the expression stores the result, so ReadDesiredSpeed runs
            // only on the first call.
            return cachedDesiredSpeed ?? (cachedDesiredSpeed = ReadDesiredSpeed()).Value;
        }

        private static float ReadDesiredSpeed()
        {
            if (DesiredSpeedField == null)
            {
                if (!warnedAboutDesiredSpeed)
                {
                    warnedAboutDesiredSpeed = true;
                }
                return FallbackDesiredSpeed;
            }

            try
            {
                // The field is read with a null target; any exception falls to the catch and
                // yields the fallback speed.
                object value = DesiredSpeedField.GetValue(null);
                // A value that is not a float, or one that is NaN or infinite, is replaced with
                // 15.
                var speed = value is float ? (float)value : FallbackDesiredSpeed;
                return float.IsNaN(speed) || float.IsInfinity(speed) ? FallbackDesiredSpeed : speed;
            }
            catch (Exception ex)
            {
                // The flag is shared with the missing-field branch, so at most one warning is ever
                // logged.
                if (!warnedAboutDesiredSpeed)
                {
                    warnedAboutDesiredSpeed = true;
                    Logger?.LogWarning($"Could not read WaterPusher.desiredSpeed... {ex.Message}");
                }
                return FallbackDesiredSpeed;
            }
        }
    }
}
