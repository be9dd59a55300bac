using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections;
using System.IO;
using Newtonsoft.Json;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Patches in the 'Emetophobia' toggle.
    /// While it is on, vomiting runs through particle-free coroutines, the mouth vomit effects are skipped,
    /// and vomit BleedParticles are set up with a blank decal prefab and their emission turned off.
    /// </summary>
    internal static class EmetophobiaPatcher
    {
        /// <summary>
        /// Only the stored value 1 counts as on; any other value is off.
        /// </summary>
        private const string PrefKey = "Emetophobia";
        private static ManualLogSource Logger;
        private static bool initialized = false;

        /// <summary>Lazily created inactive GameObject with an empty SpriteRenderer, used as the decal prefab on both BleedParticle sides.</summary>
        private static UnityEngine.GameObject blankSplatPrefab = null;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // The logger is refreshed on every call, but patches are applied once, so repeat calls
            // never patch twice.
            if (initialized) return;
            initialized = true;
            var harmony = new Harmony("org.bepinex.plugins.qol.emetophobia");
            // Single patch per method: Prefix returns true for vanilla, false to take over.
            harmony.PatchAll(typeof(EmetophobiaPatcher));
        }

        internal static bool Enabled
        {
            get { return PlayerPrefs.GetInt(PrefKey, 0) == 1; }
        }

        /// <summary>Stores the toggle in PlayerPrefs.</summary>
        internal static void SetEnabled(bool enabled)
        {
            PlayerPrefs.SetInt(PrefKey, enabled ? 1 : 0);
            PlayerPrefs.Save();
        }

        private static UnityEngine.GameObject BlankSplatPrefab
        {
            get
            {
                // Unity's null check also recreates the object after it was destroyed. It is kept
                // across scene loads and inactive, so the template itself never shows.
                if (blankSplatPrefab == null)
                {
                    blankSplatPrefab = new UnityEngine.GameObject("QoLBlankSplat");
                    blankSplatPrefab.AddComponent<SpriteRenderer>();
                    UnityEngine.Object.DontDestroyOnLoad(blankSplatPrefab);
                    blankSplatPrefab.SetActive(false);
                }
                return blankSplatPrefab;
            }
        }

        // ===== Vomiter.Vomit =====

        /// <summary>
        /// Repeated vomits while one is running add to the vomit power; otherwise the particle-free coroutine is started.
        /// Private state is read and written via Traverse.
        /// </summary>
        [HarmonyPatch(typeof(Vomiter), "Vomit")]
        [HarmonyPrefix]
        private static bool Vomit_Prefix(Vomiter __instance)
        {
            if (!Enabled) return true;
            var t = Traverse.Create(__instance);
            // Vomiting again while one is running adds power with shrinking steps: 0 → 1 → 1.5 →
            // 1.9.
            if (t.Field("vomiting").GetValue<bool>())
            {
                float vomitPower = t.Field("vomitPower").GetValue<float>();
                t.Field("vomitPower").SetValue(vomitPower + 1f / (vomitPower + 1f));
            }
            else
            {
                // The flag is set before the coroutine starts, so a second call in the same frame
                // takes the power branch.
                t.Field("vomiting").SetValue(true);
                __instance.StartCoroutine(SimpleDoVomit(__instance));
            }
            return false;
        }

        /// <summary>
        /// Simplified vomit coroutine - a one-second timing loop without particles.
        /// The 'alive' block applies the end-of-vomit body consequences.
        /// </summary>
        private static IEnumerator SimpleDoVomit(Vomiter vomiter)
        {
            var body = vomiter.GetComponent<Body>();
            var t = Traverse.Create(vomiter);
            float timer = 0f;

            // Runs about one second of scaled time. Consciousness is capped, falling toward 86.5
            // by the end.
            while (timer < 1f)
            {
                if (body.conscious)
                    PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.passOut, false, false);

                body.temporarySlowdown = timer * 0.15f;
                timer += Time.deltaTime;
                vomiter.badLookAmount = timer * 0.4f;
                body.consciousness = Mathf.Min(body.consciousness, 100f - timer * 13.5f);

                yield return null;
            }

            if (body.alive)
            {
                body.DropItem(2);
                // Power is read after the loop, so vomits added meanwhile count. At 1.5: hunger
                // -24.5, thirst -17.5, sickness -15.5, internal bleeding +15.
                float vomitPower = t.Field("vomitPower").GetValue<float>();
                body.happiness -= 2.5f;
                body.hunger -= 17f + vomitPower * 5f;
                body.thirst -= 10f + vomitPower * 5f;
                body.sicknessAmount -= 8f + vomitPower * 5f;
                body.bloodVolume -= 1;
                if (vomitPower > 0f)
                    body.internalBleeding += vomitPower * 10f;
                body.temporarySlowdown = 0.95f;

                if (body.sleeping && !body.GetComponent<SleepingPills>())
                    body.WakeUp();
            }

            // The reset also runs when the body has died, so the next vomit starts from zero.
            t.Field("vomiting").SetValue(false);
            t.Field("vomitPower").SetValue(0f);
        }

        // ===== Vomiter.VomitBlood =====

        [HarmonyPatch(typeof(Vomiter), "VomitBlood")]
        [HarmonyPrefix]
        private static bool VomitBlood_Prefix(Vomiter __instance)
        {
            if (!Enabled) return true;
            // No vomiting flag here, so overlapping blood vomits each run their own coroutine.
            __instance.StartCoroutine(SimpleDoBloodVomit(__instance));
            return false;
        }

        /// <summary>
        /// Counterpart of SimpleDoVomit for blood vomit; kept as a sibling coroutine instead of one parameterised one.
        /// </summary>
        private static IEnumerator SimpleDoBloodVomit(Vomiter vomiter)
        {
            var body = vomiter.GetComponent<Body>();
            float timer = 0f;

            // The cap here falls toward 90 instead of 86.5.
            while (timer < 1f)
            {
                if (body.conscious)
                    PlayerCamera.main.SetTimeScale(PlayerCamera.SpeedType.passOut, false, false);

                body.temporarySlowdown = timer * 0.15f;
                timer += Time.deltaTime;
                vomiter.badLookAmount = timer * 0.4f;
                body.consciousness = Mathf.Min(body.consciousness, 100f - timer * 10f);

                yield return null;
            }

            if (body.alive)
            {
                body.DropItem(2);
                body.happiness -= 0.8f;
                body.temporarySlowdown = 0.6f;
                body.thirst -= 1;
                body.bloodVolume -= 1;

                if (body.sleeping && !body.GetComponent<SleepingPills>())
                    body.WakeUp();
            }
        }

        // ===== Talker.Vomit / Talker.VomitBlood =====

        /// <summary>
        /// Skips the original Talker.Vomit while the toggle is on.
        /// </summary>
        [HarmonyPatch(typeof(Talker), "Vomit")]
        [HarmonyPrefix]
        private static bool Talker_Vomit_Prefix()
        {
            // Takes no instance, so every Talker is affected alike.
            return !Enabled;
        }

        /// <summary>
        /// Skips the original Talker.VomitBlood while the toggle is on.
        /// </summary>
        [HarmonyPatch(typeof(Talker), "VomitBlood")]
        [HarmonyPrefix]
        private static bool Talker_VomitBlood_Prefix()
        {
            return !Enabled;
        }

        // ===== BleedParticle.Start =====

        /// <summary>
        /// For vomit particles, replaces the vanilla Start: the private fields are set up with the blank prefab
        /// as both decal prefabs, and the particle emission is turned off.
        /// </summary>
        [HarmonyPatch(typeof(BleedParticle), "Start")]
        [HarmonyPrefix]
        private static bool BleedParticle_Start_Prefix(BleedParticle __instance)
        {
            // Non-vomit particles, or the toggle off, run the vanilla Start.
            if (!__instance.vomit || !Enabled) return true;
            var t = Traverse.Create(__instance);
            // Vanilla Start is skipped, so these private fields are set up here instead.
            t.Field("every").SetValue(1);
            var part = __instance.GetComponent<ParticleSystem>();
            t.Field("part").SetValue(part);
            // Both decal sides get the same inactive blank prefab, so spawned splats show nothing.
            t.Field("wallBleed").SetValue(BlankSplatPrefab);
            t.Field("groundBleed").SetValue(BlankSplatPrefab);
            // The particle buffer is sized to the system's maxParticles.
            t.Field("particles").SetValue(new ParticleSystem.Particle[part != null ? part.main.maxParticles : 0]);
            if (part != null)
            {
                var emission = part.emission;
                emission.enabled = false;
            }
            return false;
        }
    }
}
