/*
 * Harmony patches that change several minigames while the QoL setting is on: lockpicking gets a
 * doubled angle precision value and faster turning, and keypad codes become 5 to 9 random digits.
 * Using an openable object and a limb's wound action are replaced outright. Both replacements go
 * through StartMinigame, whose prefix supplies missing tweezers or a wrench found anywhere on the
 * body. Tool lookup walks body slots, then wearables, depth-first through containers. The keypad
 * screen is lifted above the save panel on Start and put back on EndMinigame, and these two steps
 * share two static fields.
 */
using System;
using System.Text;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown {
    internal class MinigameQoLPatcher {
        private const string MinigameQoLPrefKey = "Setting_Minigame_QoL";
        private const float LockpickDegreeMultiplier = 2f;
        private const float LockpickSpeedMultiplier = 1.2f;
        private const int KeypadMinDigits = 5;
        private const int KeypadMaxDigitsInclusive = 9;
        /// <summary>
        /// Screen lifted by the keypad Start postfix; null means there is nothing to restore.
        /// </summary>
        private static RectTransform raisedKeypadScreen;
        /// <summary>
        /// Sibling index the keypad screen had before it was lifted, which EndMinigame puts back.
        /// </summary>
        private static int keypadScreenBaseSiblingIndex;
        /// <summary>
        /// Filled on first keypad use so the reflection lookup runs only once.
        /// </summary>
        private static FieldInfo openableCodeField;

        /// <summary>
        /// Applies every patch method in this class under one Harmony id.
        /// </summary>
        public static void Initialize(ManualLogSource logger) {
            var harmony = new Harmony("org.bepinex.plugins.qol.minigame");
            harmony.PatchAll(typeof(MinigameQoLPatcher));
        }

        /// <summary>
        /// Prefers the live settings entry. Only when the settings system has no such entry does it
        /// read the stored player pref, where 1 means on and a missing pref counts as off.
        /// </summary>
        private static bool MinigameQoLEnabled() {
            var setting = Settings.Get<SettingBool>("qol.game.minigameqol");
            if (setting == null) {
                return PlayerPrefs.GetInt(MinigameQoLPrefKey, 0) == 1;
            }
            return setting.value;
        }

        [HarmonyPatch(typeof(LockpingMinigame), MethodType.Constructor, new Type[] { typeof(BuildingEntity), typeof(float) })]
        [HarmonyPrefix]
        private static void LockpingMinigame_Ctor_Prefix(ref float anglePrecision) {
            if (!MinigameQoLEnabled()) return;
            anglePrecision = anglePrecision * LockpickDegreeMultiplier;
        }

        [HarmonyPatch(typeof(LockpingMinigame), "Update")]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("CasualtiesMP")]
        [HarmonyPrefix]
        private static void LockpingMinigame_Update_Prefix(LockpingMinigame __instance) {
            if (!MinigameQoLEnabled()) return;
            if (!__instance.clickingInside) return;
            if (__instance.toDestroy == null) return;

            float maxTurn = __instance.MaxTurnProgress();
            if (__instance.lockProgress >= maxTurn) return;

            // Example: pickLevel 0 and deltaTime 0.02 give speedLevel 1 and baseStep 0.02 × 0.725
            // = 0.0145. Away from the cap the boost is 0.0145 × 0.2 = 0.0029.
            float speedLevel = __instance.pickLevel + 1;
            float baseStep = Time.deltaTime * (0.66f + speedLevel * 0.065f);
            // The step is first capped at the remaining distance to maxTurn, so the extra 20%
            // shrinks near the end instead of overshooting. The clamp then keeps progress in
            // 0..maxTurn.
            float boostedDelta = (Mathf.Min(__instance.lockProgress + baseStep, maxTurn) - __instance.lockProgress) * (LockpickSpeedMultiplier - 1f);
            __instance.lockProgress = Mathf.Clamp(__instance.lockProgress + boostedDelta, 0f, maxTurn);
        }

        [HarmonyPatch(typeof(KeypadMinigame), "GenerateCode")]
        [HarmonyPrefix]
        private static bool KeypadMinigame_GenerateCode_Prefix(ref string __result) {
            if (!MinigameQoLEnabled()) return true;

            int digits = UnityEngine.Random.Range(KeypadMinDigits, KeypadMaxDigitsInclusive + 1);
            StringBuilder builder = new StringBuilder(digits);
            for (int i = 0; i < digits; i++) {
                builder.Append(UnityEngine.Random.Range(0, 10));
            }

            __result = builder.ToString();
            return false;
        }

        [HarmonyPatch(typeof(KeypadMinigame), "Start")]
        [HarmonyPostfix]
        private static void KeypadMinigame_Start_RaiseAboveSavePanel_Postfix() {
            MinigameBase minigameBase = MinigameBase.main;
            if (minigameBase == null || minigameBase.minigameScreen == null) return;

            WorldGeneration world = WorldGeneration.world;
            if (world == null || world.savePanel == null) return;

            RectTransform keypadScreen = minigameBase.minigameScreen;
            Transform keypadTransform = keypadScreen.transform;
            Transform saveTransform = world.savePanel.transform;
            if (keypadTransform.parent == null || keypadTransform.parent != saveTransform.parent) return;
            if (keypadTransform.GetSiblingIndex() > saveTransform.GetSiblingIndex()) return;

            raisedKeypadScreen = keypadScreen;
            keypadScreenBaseSiblingIndex = keypadTransform.GetSiblingIndex();
            // Moving the keypad to last first shifts the save panel's index down by one, so the +1
            // lands the keypad right after it. Example: keypad at 2 and save panel at 5; after
            // SetAsLastSibling the save panel is at 4 and the keypad goes to 5.
            keypadTransform.SetAsLastSibling();
            keypadTransform.SetSiblingIndex(saveTransform.GetSiblingIndex() + 1);
        }

        [HarmonyPatch(typeof(MinigameBase), "EndMinigame")]
        [HarmonyPostfix]
        private static void MinigameBase_EndMinigame_RestoreScreenOrder_Postfix() {
            RectTransform keypadScreen = raisedKeypadScreen;
            raisedKeypadScreen = null;
            if (keypadScreen != null) {
                keypadScreen.transform.SetSiblingIndex(keypadScreenBaseSiblingIndex);
            }
        }

        [HarmonyPatch(typeof(Openable), "OnUse")]
        [HarmonyPrefix]
        private static bool Openable_OnUse_Prefix(Openable __instance) {
            if (__instance.instantOpen) {
                __instance.GetComponent<BuildingEntity>().health = 0f;
                return false;
            }
            if (__instance.isKeypad) {
                if (openableCodeField == null) {
                    openableCodeField = AccessTools.Field(typeof(Openable), "code");
                }
                string code = (string)openableCodeField.GetValue(__instance);
                if (string.IsNullOrEmpty(code)) {
                    // Goes through the patched GenerateCode, so with the QoL setting on the code
                    // has 5 to 9 digits.
                    code = KeypadMinigame.GenerateCode();
                    openableCodeField.SetValue(__instance, code);
                }
                MinigameBase.main.StartMinigame(new KeypadMinigame(__instance.GetComponent<BuildingEntity>(), code), null);
                return false;
            }

            Item lockpick = FindByIdEverywhere(PlayerCamera.main.body, "lockpickingkit");
            // The lockpicking kit counts only when INT is at least 10; below that, lockpicking
            // starts without an item.
            if (PlayerCamera.main.body.skills.INT < 10) lockpick = null;
            // Precision is the object's own value scaled by the run's lockpickprecision setting;
            // the constructor prefix may then double it.
            MinigameBase.main.StartMinigame(new LockpingMinigame(__instance.GetComponent<BuildingEntity>(), __instance.lockpickAnglePrecision * WorldGeneration.GetRunSettingFloat("lockpickprecision")), lockpick);
            return false;
        }

        [HarmonyPatch(typeof(PlayerCamera), "WoundSpecialAction")]
        [HarmonyPrefix]
        private static bool PlayerCamera_WoundSpecialAction_Prefix(PlayerCamera __instance) {
            if (!__instance.body.allowUseItem) {
                __instance.UseFailUnhappiness();
                return false;
            }
            if (!__instance.body.conscious) return false;

            Limb selectedLimb = __instance.selectedLimb;
            TourniquetScript tourniquet;
            if (selectedLimb.TryGetComponent(out tourniquet)) {
                tourniquet.TakeOff();
            } else if (selectedLimb.hasShrapnel) {
                Item tweezers = FindByIdEverywhere(__instance.body, "tweezers");
                bool hasTweezers = tweezers != null;
                MinigameBase.main.StartMinigame(new ShrapnelMinigame(selectedLimb, hasTweezers), tweezers);
                if (hasTweezers) {
                    // Each use costs the tweezers 0.01 condition.
                    tweezers.condition -= 0.01f;
                    Sound.Play("tweezeruse", __instance.body.transform.position, false, true, null, 1f, 1f, false, false);
                }
            }

            SplintLimb splint;
            if (selectedLimb.TryGetComponent(out splint)) {
                splint.TakeOff();
            } else if (selectedLimb.dislocated) {
                Item wrench = FindByIdEverywhere(__instance.body, "wrench");
                bool hasWrench = wrench != null;
                MinigameBase.main.StartMinigame(new DislocationMinigame(selectedLimb, hasWrench), wrench);
                if (hasWrench) {
                    Sound.Play("wrenchhit", wrench.transform.position, false, true, null, 1f, 1f, false, false);
                }
            }
            return false;
        }

        [HarmonyPatch(typeof(MinigameBase), "StartMinigame")]
        [HarmonyPriority(Priority.First)]
        [HarmonyBefore("CasualtiesMP")]
        [HarmonyPrefix]
        private static void MinigameBase_StartMinigame_Prefix(MinigameBase __instance, Minigame minigame, ref Item item) {
            if (item != null || __instance == null || __instance.body == null) return;

            ShrapnelMinigame shrapnelMinigame = minigame as ShrapnelMinigame;
            if (shrapnelMinigame != null && !shrapnelMinigame.hasTweezers) {
                Item tweezers = FindByIdEverywhere(__instance.body, "tweezers");
                if (tweezers != null) {
                    shrapnelMinigame.hasTweezers = true;
                    item = tweezers;
                }
                return;
            }

            DislocationMinigame dislocationMinigame = minigame as DislocationMinigame;
            if (dislocationMinigame != null && !dislocationMinigame.hasWrench) {
                Item wrench = FindByIdEverywhere(__instance.body, "wrench");
                if (wrench != null) {
                    dislocationMinigame.hasWrench = true;
                    item = wrench;
                }
            }
        }

        /// <summary>
        /// Searches body slots in index order, then wearables, and returns the first match, so an
        /// item in a slot wins over one inside worn gear.
        /// </summary>
        private static Item FindByIdEverywhere(Body body, string id) {
            for (int i = 0; i < body.slots.Length; i++) {
                Item found = FindInItemTree(body.GetItem(i), id);
                if (found != null) return found;
            }

            Item[] wearables = body.GetAllWearables();
            for (int i = 0; i < wearables.Length; i++) {
                Item found = FindInItemTree(wearables[i], id);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Depth-first match on item id. Only items with a Container component are searched inside,
        /// and a child transform without an Item is rejected by the null check on entry.
        /// </summary>
        private static Item FindInItemTree(Item item, string id) {
            if (item == null) return null;
            if (item.id == id) return item;

            Container container = item.GetComponent<Container>();
            if (container == null) return null;

            foreach (Transform childTransform in item.transform) {
                Item found = FindInItemTree(childTransform.GetComponent<Item>(), id);
                if (found != null) return found;
            }
            return null;
        }
    }
}
