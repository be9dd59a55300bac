/*
 * Shows a pulsing arrow above the player that points at each sound cannon while it charges, and
 * tries the warning line when a charge begins. A Harmony postfix on SoundCannon.Update keeps one
 * CannonTracker per charging cannon, keyed by instance ID in ActiveCannons. The tracker is created
 * on the first charging update and removed on the first non-charging one. A DontDestroyOnLoad host
 * runs RuntimeCleaner each frame to drop trackers whose cannon was destroyed or deactivated, and
 * to clear everything while the module is disabled. Initialize must run once before any of this,
 * since it loads the shared sprite and applies the patches.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using QoL_Unknown.Images;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Shows a pulsing yellow arrow near the player while a soundcannon is
    /// charging to fire. The icon sits above the player, offset toward the
    /// charging cannon, and points at it. When a charge starts the player speaks
    /// the warning line, at most once per cooldown.
    /// </summary>
    internal class SoundCannonIndicator
    {
        private const string ModuleId = "qol_game_soundcannon_indicator";
        private const string WarningText = "..what's that noise?";
        /// <summary>
        /// Measured in unscaled seconds against lastSpokenAt, and shared by all cannons, so two
        /// cannons starting together produce one line.
        /// </summary>
        private const float SpeechCooldown = 1.0f;

        // Geometry of the indicator.
        private const float BodyOffsetY = 2.2f; // above the player body

        private const float ForwardOffset = 1.6f; // toward the cannon
        private const float LateralOffset = 1.25f; // sideways spread per cannon
        private const float ArrowScale = 0.5f; // overall icon scale
        private const float ArrowPulseSpeed = 2.6f;
        private const float ArrowPulseAmount = 0.25f;
        private const float ArrowPixelsPerUnit = 8f;

        // Yellow tint so the indicator reads as "watch this".
        private static readonly Color ArrowColor = new Color(1.0f, 0.93f, 0.20f, 0.98f);

        private static ManualLogSource Logger;
        private static bool initialized;
        private static Sprite indicatorSprite;

        /// <summary>
        /// An entry exists only while its cannon is charging. It is removed on the cannon's next
        /// non-charging update or by PruneDestroyedCannons.
        /// </summary>
        private static readonly Dictionary<int, CannonTracker> ActiveCannons = new Dictionary<int, CannonTracker>();
        /// <summary>
        /// Keys are gathered here first because a Dictionary cannot be modified while it is being
        /// enumerated.
        /// </summary>
        private static readonly List<int> RemovalBuffer = new List<int>();
        private static readonly FieldInfo ChargingField = AccessTools.Field(typeof(SoundCannon), "charging");
        /// <summary>
        /// Starts far in the past so the first warning is never blocked by the cooldown.
        /// </summary>
        private static float lastSpokenAt = -999f;

        public static void Initialize(ManualLogSource logger)
        {
            // Without this guard a second call would create another host object and apply the
            // patches a second time.
            if (initialized)
            {
                return;
            }

            initialized = true;
            Logger = logger;

            indicatorSprite = Helper.LoadEmbeddedSprite("statusarrow", ArrowPixelsPerUnit);
            // With no sprite, EnsureArrow creates nothing. Tracking and the spoken warning still
            // work.
            if (indicatorSprite == null)
            {
                Logger?.LogWarning("SoundCannonIndicator: statusarrow sprite failed to load.");
            }

            var host = new GameObject("SoundCannonIndicatorRuntime");
            // The host outlives scene loads so pruning keeps running in every scene.
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<RuntimeCleaner>();

            var harmony = new Harmony("org.bepinex.plugins.qol.soundcannonindicator");
            harmony.PatchAll(typeof(SoundCannonIndicator));
        }

        [HarmonyPatch(typeof(SoundCannon), "Update")]
        [HarmonyPostfix]
        private static void SoundCannon_Update_Postfix(SoundCannon __instance)
        {
            // While the module is disabled, every cannon update clears all trackers. This discards
            // WasCharging, so re-enabling mid-charge counts as a new charge.
            if (!QoLModuleManager.IsEnabled(ModuleId))
            {
                CleanupAllIndicators();
                return;
            }

            if (__instance == null)
            {
                return;
            }

            bool isCharging = GetChargingState(__instance);
            int cannonID = __instance.GetInstanceID();
            bool hadTracker = ActiveCannons.TryGetValue(cannonID, out CannonTracker tracker);

            // Dropping the tracker here means the next charge of this cannon creates a fresh
            // tracker and may speak again.
            if (!isCharging)
            {
                // Remove this cannon as soon as it enters cooldown.
                if (hadTracker)
                {
                    tracker.WasCharging = false;
                    DestroyArrow(tracker);
                    ActiveCannons.Remove(cannonID);
                }

                return;
            }

            if (!hadTracker)
            {
                tracker = new CannonTracker
                {
                    Cannon = __instance,
                    WasCharging = false
                };
                ActiveCannons[cannonID] = tracker;
            }
            else
            {
                tracker.Cannon = __instance;
            }

            // First charge of this cycle: speak the warning once.
            if (isCharging && !tracker.WasCharging)
            {
                // WasCharging is false only on a tracker created just above, so the warning is
                // tried once per charge cycle.
                TrySpeakWarning();
            }

            tracker.WasCharging = true;
            RefreshArrow(tracker);
        }

        private static bool GetChargingState(SoundCannon cannon)
        {
            // A value from the multiplayer layer takes precedence over the cannon's local field.
            if (MultiplayerCompat.TryGetSoundCannonCharging(cannon, out bool remoteCharging))
            {
                return remoteCharging;
            }

            if (ChargingField == null || cannon == null)
            {
                return false;
            }

            try
            {
                object value = ChargingField.GetValue(cannon);
                // A null or non-bool value counts as not charging, and so does a reflection
                // failure below.
                return value is bool providedValue && providedValue;
            }
            catch
            {
                return false;
            }
        }

        private static void TrySpeakWarning()
        {
            var body = PlayerCamera.main?.body;
            if (body == null || body.talker == null)
            {
                return;
            }

            // Unscaled time keeps the cooldown running at the same pace when the game's time scale
            // changes.
            if (Time.unscaledTime - lastSpokenAt < SpeechCooldown)
            {
                return;
            }

            body.talker.Talk(WarningText);
            lastSpokenAt = Time.unscaledTime;
        }

        private static PlayerSoundState GetPlayerState(Body body)
        {
            // Unchipped is checked before hearing loss. A hearingLoss of exactly 50 still counts
            // as Normal.
            if (WorldGeneration.world != null && WorldGeneration.unchipped)
            {
                return PlayerSoundState.Unchipped;
            }

            if (body.hearingLoss > 50f)
            {
                return PlayerSoundState.HearingDamaged;
            }

            return PlayerSoundState.Normal;
        }

        private static void RefreshArrow(CannonTracker tracker)
        {
            if (tracker == null || tracker.Cannon == null)
            {
                return;
            }

            var body = PlayerCamera.main?.body;
            if (body == null)
            {
                // The arrow is removed but the tracker kept, so the arrow reappears once a body
                // exists again.
                DestroyArrow(tracker);
                return;
            }

            var playerState = GetPlayerState(body);
            if (playerState != PlayerSoundState.Normal)
            {
                // The arrow is shown only in the Normal state.
                DestroyArrow(tracker);
                return;
            }

            EnsureArrow(tracker);
            if (tracker.ArrowObject == null)
            {
                return;
            }

            Vector2 bodyPos = body.transform.position;
            Vector2 delta = (Vector2)tracker.Cannon.transform.position - bodyPos;
            // A cannon on top of the player would give a zero vector that cannot be normalized, so
            // left is used instead.
            if (delta.sqrMagnitude < 0.0001f)
            {
                delta = Vector2.left;
            }

            Vector2 towardCannon = delta.normalized;
            // towardCannon turned 90 degrees counterclockwise, for example (1,0) becomes (0,1).
            Vector2 sideDir = new Vector2(-towardCannon.y, towardCannon.x);
            float spread = DeterministicSpread(tracker.Cannon.GetInstanceID());

            // Example: player at (0,0), cannon at (10,0), spread 0.5 gives
            // (0,2.2)+(1.6,0)+(0,0.625) = (1.6, 2.825).
            Vector2 basePos = bodyPos
                + Vector2.up * BodyOffsetY
                + towardCannon * ForwardOffset
                + sideDir * (spread * LateralOffset);

            tracker.ArrowObject.transform.position = new Vector3(basePos.x, basePos.y, 0f);

            // Source art points left (angle 0), so SignedAngle(left → direction)
            // gives the rotation that maps it onto the cannon's direction.
            float angle = Vector2.SignedAngle(Vector2.left, towardCannon);
            // Example: a cannon straight above gives SignedAngle(left, up) = -90, a clockwise turn
            // that carries the left-pointing art onto up.
            tracker.ArrowObject.transform.rotation = Quaternion.Euler(0f, 0f, angle);

            // Scale swings between 0.5*0.75 = 0.375 and 0.5*1.25 = 0.625, a full cycle every
            // 2π/2.6 ≈ 2.4 seconds.
            float scale = ArrowScale * (1f + Mathf.Sin(Time.unscaledTime * ArrowPulseSpeed) * ArrowPulseAmount);
            tracker.ArrowObject.transform.localScale = Vector3.one * scale;

            // Sort on the player's layer, just above the player's sprites.
            var layerRenderer = body.GetComponentInChildren<SpriteRenderer>();
            if (layerRenderer != null && tracker.ArrowRenderer != null)
            {
                tracker.ArrowRenderer.sortingLayerID = layerRenderer.sortingLayerID;
                // This overrides the fixed order 6000 set in EnsureArrow with 12 above the first
                // child renderer found on the body.
                tracker.ArrowRenderer.sortingOrder = layerRenderer.sortingOrder + 12;
            }
        }

        private static void EnsureArrow(CannonTracker tracker)
        {
            if (tracker.ArrowObject != null)
            {
                return;
            }

            if (indicatorSprite == null)
            {
                return;
            }

            var arrowObject = new GameObject(string.Format(
                "SoundCannonIndicator_{0}",
                tracker.Cannon.GetInstanceID()));

            var arrowRenderer = arrowObject.AddComponent<SpriteRenderer>();
            arrowRenderer.sprite = indicatorSprite;
            // Used only until RefreshArrow finds a renderer on the body to copy its layer from.
            arrowRenderer.sortingOrder = 6000;
            arrowRenderer.color = ArrowColor;

            arrowObject.transform.localScale = Vector3.one * ArrowScale;

            tracker.ArrowObject = arrowObject;
            tracker.ArrowRenderer = arrowRenderer;
        }

        /// <summary>
        /// Deterministic per-cannon value in [-1, 1], with a forced minimum
        /// magnitude so the icon is always pushed off to one side even when the
        /// instance-id hash happens to land near zero.
        /// </summary>
        private static float DeterministicSpread(int seed)
        {
            // Because & binds looser than +, this is (seed*1103515245 + 69420) & 1023, with
            // unchecked wraparound. That gives 0..1023, mapped to -1..1. Example: seed 0 gives
            // 69420 & 1023 = 812, and 812/1023*2-1 ≈ 0.59.
            float spread = ((seed * 1103515245 + 69420 & 1023) / 1023f) * 2f - 1f;
            if (Mathf.Abs(spread) < 0.2f)
            {
                spread = spread >= 0f ? 0.2f : -0.2f;
            }
            return spread;
        }

        private static void DestroyArrow(CannonTracker tracker)
        {
            if (tracker == null || tracker.ArrowObject == null)
            {
                return;
            }

            UnityEngine.Object.Destroy(tracker.ArrowObject);
            // The references are cleared at once because Destroy takes effect only later in the
            // frame. EnsureArrow can then build a new arrow next time.
            tracker.ArrowObject = null;
            tracker.ArrowRenderer = null;
        }

        private static void CleanupAllIndicators()
        {
            // Also runs on every update while the module is disabled. With no trackers it does
            // nothing.
            foreach (var kvp in ActiveCannons)
            {
                DestroyArrow(kvp.Value);
            }

            ActiveCannons.Clear();
        }

        private static bool IsCannonAlive(CannonTracker tracker)
        {
            if (tracker == null || tracker.Cannon == null)
            {
                return false;
            }

            GameObject cannonObject = tracker.Cannon.gameObject;
            // Deactivated cannons are pruned as well as destroyed ones. Unity's overloaded null
            // check catches destroyed objects.
            return cannonObject != null && cannonObject.activeInHierarchy;
        }

        private static void PruneDestroyedCannons()
        {
            // Runs once per frame from the runtime cleaner. Reuse a scratch list
            // so the steady state (nothing to remove) allocates nothing.
            if (ActiveCannons.Count == 0)
            {
                return;
            }

            RemovalBuffer.Clear();

            foreach (var kvp in ActiveCannons)
            {
                CannonTracker tracker = kvp.Value;
                if (!IsCannonAlive(tracker))
                {
                    DestroyArrow(tracker);
                    RemovalBuffer.Add(kvp.Key);
                }
            }

            for (int i = 0; i < RemovalBuffer.Count; i++)
            {
                ActiveCannons.Remove(RemovalBuffer[i]);
            }
        }

        /// <summary>
        /// Only Normal shows the arrow; the other two states hide it.
        /// </summary>
        private enum PlayerSoundState
        {
            Unchipped,
            HearingDamaged,
            Normal
        }

        /// <summary>
        /// One instance per charging cannon. ArrowObject and ArrowRenderer are null whenever no
        /// arrow is shown.
        /// </summary>
        private sealed class CannonTracker
        {
            public SoundCannon Cannon;
            public bool WasCharging;
            public GameObject ArrowObject;
            public SpriteRenderer ArrowRenderer;
        }

        private sealed class RuntimeCleaner : MonoBehaviour
        {
            private void Update()
            {
                // Checked here too, so arrows are cleared even in frames where no cannon updates.
                if (!QoLModuleManager.IsEnabled(SoundCannonIndicator.ModuleId))
                {
                    SoundCannonIndicator.CleanupAllIndicators();
                    return;
                }

                SoundCannonIndicator.PruneDestroyedCannons();
            }
        }
    }
}
