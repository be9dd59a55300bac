using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace QoL_Unknown
{
    // `switchcharacter <experiment|milky|dune> [changeSkillRatio]` swaps the
    // player between the three playable races on the fly:
    //
    //   - Each race ships its own Animator controllers on its Body prefab
    //     (Body.bodyAnimator / Body.armsAnimator). We copy the matching
    //     prefab's controllers over to the player's Body.
    //   - Rendering lives on child SpriteRenderers, so we map each child
    //     renderer to its counterpart in the matching Body prefab by relative
    //     path and copy the sprite/material across.
    //   - FacialExpression holds per-race head/eyes/disfigured sprites and an
    //     eye light that the renderer copy doesn't reach, so
    //     TransplantFacialExpression lifts those fields across from the
    //     prefab's own component.
    //   - Skill conversion: exp past the old race's base level is divided by
    //     the old gain mult, multiplied by the new one and added on top of the
    //     new race's base level; the gain mults are then set to the
    //     destination's.
    internal static class CharacterSwapManager
    {
        private const string CommandName = "switchcharacter";

        // Race keys in charType order and the matching Body prefab names under
        // Resources/Special/Characters/.
        private static readonly string[] RaceKeys = { "experiment", "milky", "dune" };
        private static readonly string[] PrefabNames = { "Experiment", "Milky", "Dune" };

        // Autofill provider for the race argument.
        internal static List<string> RaceAutofill()
        {
            return new List<string>(RaceKeys);
        }

        /// <summary>
        /// args[1] is the race and args[2] the optional flag; any words past those are ignored.
        /// </summary>
        internal static void SwapCommand(string[] args)
        {
            if (args == null || args.Length < 2)
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance,
                    "<color=orange>Usage: switchcharacter &lt;experiment|milky|dune&gt; [changeSkillRatio=true]</color>");
                return;
            }

            int newType;
            if (!TryParseRace(args[1], out newType))
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance,
                    "<color=orange>Unknown character \"" + args[1] + "\".</color>");
                return;
            }

            // The flag defaults to true when omitted, so a bare race name converts skill progress.
            bool changeSkillRatio = true;
            if (args.Length > 2 && !bool.TryParse(args[2], out changeSkillRatio))
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance,
                    "<color=orange>changeSkillRatio must be true or false.</color>");
                return;
            }

            string message;
            if (TrySwap(newType, changeSkillRatio, out message))
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=green>" + message + "</color>");
            }
            else
            {
                ConsoleHelper.LogToConsole(ConsoleScript.instance, "<color=orange>" + message + "</color>");
            }
        }

        /// <summary>
        /// The matched index doubles as the charType, so RaceKeys must stay in charType order.
        /// Input is trimmed and matched case-insensitively, so " Milky " selects 1.
        /// </summary>
        private static bool TryParseRace(string value, out int type)
        {
            type = -1;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }
            for (int i = 0; i < RaceKeys.Length; i++)
            {
                if (RaceKeys[i].Equals(value.Trim(), StringComparison.OrdinalIgnoreCase))
                {
                    type = i;
                    return true;
                }
            }
            return false;
        }

        private static bool TrySwap(int newType, bool changeSkillRatio, out string message)
        {
            Body body = PlayerCamera.main?.body;
            if (body == null || WorldGeneration.world == null)
            {
                message = "No active character to swap.";
                return false;
            }

            int oldType = body.charType;
            if (oldType == newType)
            {
                message = "You're already playing as a " + RaceKeys[newType] + ", silly.";
                return false;
            }

            Skills skills = body.skills;
            // Levels are taken before conversion so the message can report old -> new values.
            int oldStr = skills.STR, oldRes = skills.RES, oldInt = skills.INT;

            if (changeSkillRatio)
            {
                ConvertSkills(skills, oldType, newType);
            }
            else
            {
                // Keep the levels, just adopt the destination's training rate.
                float[] newMults = Skills.BaseMultipliers(newType);
                // Levels and exp stay as they are; only the rate of future training changes, and
                // the exp boundaries are recomputed for it.
                skills.STRGainMult = newMults[0];
                skills.RESGainMult = newMults[1];
                skills.INTGainMult = newMults[2];
                skills.UpdateExpBoundaries();
            }

            // Copy the race visuals before changing charType.
            TransplantVisuals(body, newType);
            // RespriteWearables and RefreshWoundView index by the new race, so both must run after
            // charType and the run's selected character are updated.
            body.charType = newType;
            PreRunScript.characterSelected = newType;

            // Re-apply equipped wearable sprites and scale for the new race.
            RespriteWearables(body);

            // Refresh the pause menu's Wounds tab for the new race.
            RefreshWoundView(newType);

            message = string.Format("Switched to {0}! STR {1} -> {2}, RES {3} -> {4}, INT {5} -> {6}.",
                RaceKeys[newType], oldStr, skills.STR, oldRes, skills.RES, oldInt, skills.INT);
            return true;
        }

        // Exp past the old race's base level is divided by the old gain mult,
        // multiplied by the new gain mult and added on top of the new race's
        // base level; gain mults then switch to the destination's.
        private static void ConvertSkills(Skills skills, int oldType, int newType)
        {
            int[] oldBase = Skills.BaseSkills(oldType);
            int[] newBase = Skills.BaseSkills(newType);
            float[] oldMults = Skills.BaseMultipliers(oldType);
            float[] newMults = Skills.BaseMultipliers(newType);

            float[] oldExp = { skills.expSTR, skills.expRES, skills.expINT };

            for (int i = 0; i < 3; i++)
            {
                // Exp below the old base level (possible if a skill sits under its base) counts as
                // zero progress instead of going negative.
                float progress = Mathf.Max(0f, oldExp[i] - Skills.GetExperienceForLevel(oldBase[i]));
                // Normalises progress to a mult of 1; a zero or negative mult leaves it unscaled
                // rather than dividing by zero. E.g. 100 exp of progress at old mult 2 becomes 50,
                // and at new mult 1.5 adds 75 over the new base.
                float newProgress = oldMults[i] > 0f ? progress / oldMults[i] : progress;

                float exp = Skills.GetExperienceForLevel(newBase[i]) + (newProgress * newMults[i]);
                // The level is recomputed from the converted exp, so it can land above or below
                // the new race's base level.
                int level = LevelForExp(exp);

                switch (i)
                {
                    case 0: skills.STR = level; skills.expSTR = exp; break;
                    case 1: skills.RES = level; skills.expRES = exp; break;
                    default: skills.INT = level; skills.expINT = exp; break;
                }
            }

            skills.STRGainMult = newMults[0];
            skills.RESGainMult = newMults[1];
            skills.INTGainMult = newMults[2];
            skills.UpdateExpBoundaries();
        }

        // Inverse of GetExperienceForLevel: highest level whose cost fits in exp
        // (capped at 100).
        private static int LevelForExp(float exp)
        {
            int level = 0;
            // Counts up from level 0, so a level whose cost exceeds exp stops the count; exp past
            // level 100's cost still yields 100.
            while (level < 100 && Skills.GetExperienceForLevel(level + 1) <= exp)
            {
                level++;
            }
            return level;
        }

        // The race art lives on the player's child SpriteRenderers. Copy each one
        // across from the destination race's Body prefab by relative path.
        private static void TransplantVisuals(Body body, int newType)
        {
            // Missing prefab or Body leaves the visuals untouched; the skill change and charType
            // switch still go ahead.
            GameObject prefab = Resources.Load<GameObject>("Special/Characters/" + PrefabNames[newType]);
            if (prefab == null)
            {
                return;
            }
            Body target = prefab.GetComponentInChildren<Body>();
            if (target == null)
            {
                return;
            }

            // Per-race animation clips come straight off the prefab's controllers.
            if (body.bodyAnimator != null && target.bodyAnimator != null
                && target.bodyAnimator.runtimeAnimatorController != null)
            {
                // Each controller is replaced only when the source has one; otherwise the old
                // race's animations stay.
                body.bodyAnimator.runtimeAnimatorController = target.bodyAnimator.runtimeAnimatorController;
            }
            if (body.armsAnimator != null && target.armsAnimator != null
                && target.armsAnimator.runtimeAnimatorController != null)
            {
                body.armsAnimator.runtimeAnimatorController = target.armsAnimator.runtimeAnimatorController;
            }

            // Paths are relative to the player's topmost root and to the prefab root, so a
            // renderer matches only when both hierarchies name the same chain below their roots.
            // Both roots map to "".
            Transform charRoot = body.transform.root;
            Dictionary<string, SpriteRenderer> map = new Dictionary<string, SpriteRenderer>();
            CollectRenderers(prefab.transform, prefab.transform, map);

            SpriteRenderer[] renderers = charRoot.GetComponentsInChildren<SpriteRenderer>(true);
            foreach (SpriteRenderer sr in renderers)
            {
                SpriteRenderer src;
                if (map.TryGetValue(RelativePath(sr.transform, charRoot), out src))
                {
                    // Null sprite or material on the source leaves the player's current value in
                    // place.
                    if (src.sprite != null)
                    {
                        sr.sprite = src.sprite;
                    }
                    if (src.sharedMaterial != null)
                    {
                        sr.sharedMaterial = src.sharedMaterial;
                    }
                }
            }

            TransplantFacialExpression(body, prefab);

            // Height and blood scale come from the destination Body, not from the renderer copy.
            body.heightMultiplier = target.heightMultiplier;
            body.bloodScale = target.bloodScale;
        }

        // FacialExpression is not a SpriteRenderer, so the renderer copy above
        // leaves its sprite sets (and the eye light) on the old race. Lift them
        // across from the destination prefab's own component.
        private static void TransplantFacialExpression(Body body, GameObject prefab)
        {
            FacialExpression face = body.GetComponentInChildren<FacialExpression>();
            FacialExpression target = prefab.GetComponentInChildren<FacialExpression>();
            if (face == null || target == null)
            {
                return;
            }

            // Only the sprite fields are reassigned; disfiguredIndex is kept so a disfigured face
            // stays disfigured when the new set has room for it.
            face.defaultHead = target.defaultHead;
            face.defaultHeadMouth = target.defaultHeadMouth;
            face.defaultHeadMouthHalf = target.defaultHeadMouthHalf;
            face.eyesGone = target.eyesGone;
            face.eyesGoneHealed = target.eyesGoneHealed;
            face.disfiguredHead = target.disfiguredHead;
            face.disfiguredHeadHeal = target.disfiguredHeadHeal;

            // Disfigured sets differ in length per race, so reset an index that
            // points past the new set's end.
            if (face.disfiguredHead != null && face.disfiguredIndex >= face.disfiguredHead.Length)
            {
                face.disfiguredIndex = 0;
            }

            Light2D dstLight = face.eyeLight;
            Light2D srcLight = target.eyeLight;
            if (dstLight != null && srcLight != null)
            {
                // Shape, colour, cookie and transform of the eye light are copied field by field;
                // both enabled and active state follow the prefab so a race without a lit eye
                // turns it off.
                dstLight.color = srcLight.color;
                dstLight.falloffIntensity = srcLight.falloffIntensity;
                dstLight.pointLightInnerRadius = srcLight.pointLightInnerRadius;
                dstLight.pointLightOuterRadius = srcLight.pointLightOuterRadius;
                dstLight.pointLightInnerAngle = srcLight.pointLightInnerAngle;
                dstLight.pointLightOuterAngle = srcLight.pointLightOuterAngle;
                dstLight.lightCookieSprite = srcLight.lightCookieSprite;
                dstLight.blendStyleIndex = srcLight.blendStyleIndex;
                dstLight.transform.localPosition = srcLight.transform.localPosition;
                dstLight.transform.localScale = srcLight.transform.localScale;
                dstLight.enabled = srcLight.enabled;
                dstLight.gameObject.SetActive(srcLight.gameObject.activeSelf);
            }

            if (face.eyeList != null && target.eyeList != null)
            {
                // Only the overlapping entries are replaced; extra player entries keep the old
                // race's values and extra prefab entries are dropped.
                int eyes = Mathf.Min(face.eyeList.Count, target.eyeList.Count);
                for (int i = 0; i < eyes; i++)
                {
                    face.eyeList[i] = target.eyeList[i];
                }
            }
        }

        private static void CollectRenderers(Transform root, Transform current, Dictionary<string, SpriteRenderer> map)
        {
            SpriteRenderer sr = current.GetComponent<SpriteRenderer>();
            if (sr != null)
            {
                // Assigning by key means a later renderer with the same path (same-named siblings)
                // replaces an earlier one.
                map[RelativePath(current, root)] = sr;
            }
            for (int i = 0; i < current.childCount; i++)
            {
                CollectRenderers(root, current.GetChild(i), map);
            }
        }

        private static string RelativePath(Transform t, Transform root)
        {
            if (t == root)
            {
                return "";
            }
            string path = t.name;
            Transform p = t.parent;
            while (p != null && p != root)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }
            return path;
        }

        // New race's wearable sprites + custom scale, then Wearable.CreateSprites
        // rebuilds the wearable's sprites for the new charType.
        private static void RespriteWearables(Body body)
        {
            // Null entries in the wearable list are skipped.
            foreach (Item wearable in body.GetAllWearables())
            {
                if (wearable == null)
                {
                    continue;
                }

                WearableSpriteSwap swap = wearable.GetComponent<WearableSpriteSwap>();
                if (swap != null)
                {
                    SpriteRenderer sr = wearable.GetComponent<SpriteRenderer>();
                    // Sprites and scales are indexed by charType; a short list or a null sprite
                    // keeps the current sprite.
                    if (sr != null && swap.sprites.Count > body.charType && swap.sprites[body.charType] != null)
                    {
                        sr.sprite = swap.sprites[body.charType];
                    }
                    // A custom scale of 0 means no override and leaves the current scale.
                    if (swap.customScale.Count > body.charType && swap.customScale[body.charType] != 0f)
                    {
                        wearable.transform.localScale = Vector3.one * swap.customScale[body.charType];
                    }
                }

                Wearable wearableComponent = wearable.GetComponent<Wearable>();
                if (wearableComponent != null)
                {
                    // CreateSprites runs even without a WearableSpriteSwap, in which case it
                    // receives null.
                    wearableComponent.CreateSprites(body, swap);
                }
            }
        }

        // Repaint the Wounds header species text and the first limb image (and
        // its first child overlay) with the new race's sprite pair.
        private static void RefreshWoundView(int newType)
        {
            WoundView view = WoundView.view;
            if (view == null)
            {
                return;
            }

            if (view.speciesText != null)
            {
                // The race key is also the locale key for the species name.
                view.speciesText.text = Locale.GetOther(RaceKeys[newType]).ToUpper();
            }

            // headCharSprites holds two sprites per race, base then overlay: dune (2) uses entries
            // 4 and 5, so the array needs at least 6.
            int pairStart = newType * 2;
            if (view.headCharSprites == null || view.headCharSprites.Length <= pairStart + 1
                || view.limbImages.Length == 0)
            {
                return;
            }

            UnityEngine.UI.Image limb = view.limbImages[0];
            limb.sprite = view.headCharSprites[pairStart];
            limb.SetNativeSize();
            if (limb.transform.childCount > 0)
            {
                UnityEngine.UI.Image overlay = limb.transform.GetChild(0).GetComponent<UnityEngine.UI.Image>();
                if (overlay != null)
                {
                    overlay.sprite = view.headCharSprites[pairStart + 1];
                    overlay.SetNativeSize();
                }
            }
        }
    }
}
