/*
 * Lets a new run start on a chosen deeper layer and gives the starting player a kit scaled to that
 * depth. Initialize registers a dropdown run setting, and ActiveLayer reads it back, returning the
 * off value for loaded runs, for clients and for choices outside 2–11. Harmony postfixes then act
 * on the world in order: Awake moves the start depth, Start scales loot and travel and applies
 * challenge settings, and the WorldPlacePlayer coroutine is extended so the local kit is given
 * after placement finishes. Remote players get their kit through a multiplayer event instead.
 * GiveKit zeroes a shared item counter and routes every item through Give or GiveFilled and then
 * Stow, which hands it to AutoPickUpItem, a bag or a free hand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using Random = UnityEngine.Random;

namespace QoL_Unknown
{
    /// <summary>
    /// Quickstart: choose a difficulty layer instead of starting at the surface. The run begins on
    /// that layer already scaled for it, and the player starts with a random kit, experience scaled
    /// to the depth, and for the deeper layers a chance at prosthetic limbs.
    /// </summary>
    internal static class QuickstartPatcher
    {
        /// <summary>
        /// Key for both the registered dropdown and the WorldSettingsRegistry.Get lookup in
        /// ActiveLayer. The stored value is the index in Choices, so index n is layer n.
        /// </summary>
        public const string LayerId = "qol_quickstart_layer";
        /// <summary>
        /// Index of the "Off" entry. ActiveLayer also returns it in every case where quickstart
        /// must not act, so callers compare against this one value only.
        /// </summary>
        private const int OffChoice = 0;
        /// <summary>
        /// Lowest layer on which GiveProsthetics may fit anything. It is also the first entry in
        /// ProstheticAnchorLayers.
        /// </summary>
        private const int ProstheticMinLayer = 3;
        private static ManualLogSource Logger;
        /// <summary>
        /// The world the local player last got a kit for. It is set before GiveKit runs, so a
        /// repeated placement on the same world gets no second kit.
        /// </summary>
        private static WorldGeneration kitGivenFor;
        /// <summary>
        /// Running count of created kit items. GiveKit zeroes it and Give and GiveFilled add to it,
        /// so only one kit can be built at a time.
        /// </summary>
        private static int kitItemCount;
        /// <summary>
        /// World whose remote recipients are recorded in remoteKitGiven. Reaching a different world
        /// clears that set.
        /// </summary>
        private static WorldGeneration remoteKitWorld;
        /// <summary>
        /// Must run once before any world loads. It stores the logger, registers the setting in the
        /// "runwide" group, installs this class's patches and subscribes GiveRemoteKit to remote
        /// player placement.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            WorldSettingsRegistry.Initialize(logger);
            WorldSettingsRegistry.Register(new WorldSettingsRegistry.WorldSetting
            {
                Id = LayerId,
                Kind = WorldSettingsRegistry.Kind.Dropdown,
                Label = "Quickstart",
                Tooltip = "Starts a new run on the chosen layer, with weighted random equipment and "
                        + "experience scaled to the depth.",
                Default = () => OffChoice,
                Choices = new[]
                {
                    "Off",
                    "1. Gravel lands", "2. Deeper gravel lands", "3. Dried desert", "4. Wasteland",
                    "5. Overgrown depths", "6. Frozen chasm", "7. Fungal pools",
                    "8. Crystalline hollow", "9. Geothermal vents", "10. WHERE WE MUST REACH",
                    "11. CRIMSON ASCENT",
                },
            }, "runwide");

            // PatchAll with this type applies only the attributed postfixes declared in this
            // class.
            new Harmony("org.bepinex.plugins.qol.quickstart").PatchAll(typeof(QuickstartPatcher));
            MultiplayerCompat.RemotePlayerPlaced += GiveRemoteKit;
        }
        /// <summary>
        /// Returns the chosen layer only when quickstart applies. Loaded runs and multiplayer
        /// clients get OffChoice, so only a fresh host or single-player run is changed. Choice 1
        /// counts as off too, as does any value at or beyond XpTier.Length (12). The result is
        /// therefore OffChoice or 2–11, which keeps XpTier[layer] in range.
        /// </summary>
        private static int ActiveLayer()
        {
            if (SaveSystem.loadedRun || MultiplayerCompat.IsClient)
                return OffChoice;
            int layer = WorldSettingsRegistry.Get(LayerId, OffChoice);
            if (layer <= 1 || layer >= XpTier.Length)
                return OffChoice;
            return layer;
        }
        [HarmonyPatch(typeof(WorldGeneration), "Awake")]
        [HarmonyPostfix]
        private static void WorldGeneration_Awake_Postfix(WorldGeneration __instance)
        {
            int layer = ActiveLayer();
            // Worlds with a biome override are left at their normal start.
            if (layer == OffChoice || __instance.biomeOverride != WorldGeneration.OverrideSceneType.Off)
                return;
            // Layers count from 1 and depths from 0, so choosing layer 4 gives depth 3.
            int depth = layer - 1;
            // If the world reports a layer count and this depth would reach past it, the run
            // starts normally. GiveStarterKit then skips as well, because biomeDepth no longer
            // matches.
            if (__instance.amountOfLayers > 0 && depth >= __instance.amountOfLayers)
                return;
            // Both fields are written in Awake so that Start, which runs later, finds the moved
            // depth in debugStartDepth.
            __instance.debugStartDepth = depth;
            __instance.biomeDepth = depth;
            Logger?.LogInfo($"[Quickstart] Starting run on layer {layer}.");
        }
        [HarmonyPatch(typeof(WorldGeneration), "Start")]
        [HarmonyPostfix]
        private static void WorldGeneration_Start_Postfix(WorldGeneration __instance)
        {
            // Reads the depth that the Awake postfix wrote into debugStartDepth, so nothing is
            // applied when that postfix skipped the world.
            if (ActiveLayer() == OffChoice || __instance.debugStartDepth <= 0 || SaveSystem.loadedRun)
                return;
            try
            {
                // Loot rarity compounds once per skipped layer. With a loot multiplier setting of
                // 1.1 and depth 3, the multiplier is scaled by 1.1^3 ≈ 1.331.
                __instance.lootRarityMultiplier *= Mathf.Pow(
                    WorldGeneration.GetRunSettingFloat("lootmultiplier"), __instance.debugStartDepth);
                /* Each descent counts as 30% of a chunk traveled; layer 10 starts at zero. */
                int chunk = (int)((int)__instance.chunkHeight * WorldGeneration.CHUNKSIZE * 0.3f);
                // Traveled distance is depth × chunk. For example, if chunkHeight × CHUNKSIZE were
                // 200, chunk would be 60 and depth 4 would give 240. A start depth of 10 (choice
                // 11) sets it to zero instead.
                __instance.totalTraveled = __instance.debugStartDepth == 10
                    ? 0
                    : __instance.debugStartDepth * chunk;
                // The player may not exist yet, and ApplyChallenges does nothing for a null body.
                ApplyChallenges(PlayerCamera.main?.body);
            }
            catch (Exception e)
            {
                // Any failure is logged here instead of escaping into WorldGeneration.Start.
                Logger?.LogError($"[Quickstart] Failed to apply run-start settings: {e}");
            }
        }
        /// <summary>
        /// The challenge settings, applied once the player exists.
        /// </summary>
        private static void ApplyChallenges(Body body)
        {
            if (body == null)
                return;
            // Each block depends only on its own run setting, so several can apply to the same
            // body.
            if (WorldGeneration.GetRunSettingBool("permanentaddiction"))
            {
                // A new Painkillers component is marked permanent, with all four opiate values set
                // to the same fixed level, and heroin is handed over through AutoPickUpItem.
                Painkillers painkillers = body.gameObject.AddComponent<Painkillers>();
                painkillers.permanent = true;
                painkillers.opiateTolerance = 40f;
                painkillers.opiateReception = 40f;
                painkillers.actualOpiateReception = 40f;
                painkillers.opiateAmount = 40f;
                body.AutoPickUpItem(Utils.Create("heroin", body.transform.position, 0f).GetComponent<Item>());
            }
            if (WorldGeneration.GetRunSettingBool("mindwiped"))
            {
                // INT and its experience are zeroed, then UpdateExpBoundaries is called so the
                // experience bounds follow the new level.
                body.gameObject.AddComponent<MindwipeScript>().active = true;
                body.skills.INT = 0;
                body.skills.expINT = 0f;
                body.skills.UpdateExpBoundaries();
            }
            if (WorldGeneration.GetRunSettingBool("zeroskills"))
            {
                // The same reset is applied to all three skills.
                body.skills.STR = 0;
                body.skills.RES = 0;
                body.skills.INT = 0;
                body.skills.expSTR = 0f;
                body.skills.expRES = 0f;
                body.skills.expINT = 0f;
                body.skills.UpdateExpBoundaries();
            }
            if (WorldGeneration.GetRunSettingBool("blind"))
            {
                body.eyeGone = true;
                body.bothEyesGone = true;               
                body.GetComponentInChildren<FacialExpression>().eyeTimeHealed = 500f;
            }
            if (WorldGeneration.GetRunSettingBool("amputee"))
            {
                // Uses the same four limb indices that ProstheticLimbs lists.
                body.limbs[3].AttachProsthetic(Item.PegLimbInfo(), true);
                body.limbs[6].AttachProsthetic(Item.PegLimbInfo(), true);
                body.limbs[9].AttachProsthetic(Item.PegLimbInfo(), true);
                body.limbs[12].AttachProsthetic(Item.PegLimbInfo(), true);
            }
        }
        [HarmonyPatch(typeof(WorldGeneration), "WorldPlacePlayer")]
        [HarmonyPostfix]
        private static void WorldPlacePlayer_Postfix(
            WorldGeneration __instance, ref IEnumerator __result)
        {
            if (ActiveLayer() == OffChoice)
                return;
            // The returned coroutine is wrapped so the kit comes only after placement has run to
            // the end. GiveStarterKit still checks for a missing player.
            __result = Append(__result, () => GiveStarterKit(__instance));
        }
        /// <summary>
        /// Gives the local player's kit once per world, and only while that world sits at the
        /// chosen start depth. A world at any other depth gives nothing.
        /// </summary>
        private static void GiveStarterKit(WorldGeneration world)
        {
            if (kitGivenFor == world)
                return;
            int layer = ActiveLayer();
            if (layer == OffChoice || world.biomeDepth != layer - 1)
                return;
            Body player = PlayerCamera.main?.body;
            if (player == null)
                return;
            // Marked before GiveKit, so an exception inside it, which Append catches, does not
            // lead to a second attempt on this world.
            kitGivenFor = world;
            // Only the local player can receive prosthetics.
            GiveKit(player, layer, prosthetics: true);
        }
        /// <summary>
        /// The same kit, for a remote player placed in the world. Prosthetics are left out.
        /// Each body is given the kit once per world.
        /// </summary>
        private static void GiveRemoteKit(Body body, string persistentId)
        {
            // Uses the same depth conditions as the local kit, plus a live body. Since ActiveLayer
            // is off on clients, only the host hands out remote kits.
            WorldGeneration world = WorldGeneration.world;
            int layer = ActiveLayer();
            if (world == null || layer == OffChoice || world.biomeDepth != layer - 1 || body == null || !body.alive)
                return;
            // The record is kept per world, so a new WorldGeneration starts an empty set.
            if (remoteKitWorld != world)
            {
                remoteKitWorld = world;
                remoteKitGiven.Clear();
            }
            // The key is persistentId when one is given, otherwise the body's instance ID.
            // HashSet.Add returns false for a repeat, so a player placed twice in one world gets
            // one kit.
            if (!remoteKitGiven.Add(string.IsNullOrEmpty(persistentId) ? body.GetInstanceID().ToString() : persistentId))
                return;
            try
            {
                // Caught here because this runs from the RemotePlayerPlaced event, outside
                // Append's catch.
                GiveKit(body, layer, prosthetics: false);
            }
            catch (Exception e)
            {
                Logger?.LogError($"[Quickstart] Remote starter kit failed: {e}");
            }
        }
        /// <summary>
        /// The kit for a layer: experience scaled to the depth, an outfit and base to fit it, and
        /// for the deeper layers a chance at prosthetic limbs.
        /// </summary>
        private static readonly float[] XpTier = { 0f, 0f, 1f, 2f, 3f, 3.5f, 4f, 4.5f, 4.75f, 5f, 5.75f, 6.5f };
        /// <summary>
        /// Keys of the remote players already given a kit in remoteKitWorld.
        /// </summary>
        private static readonly HashSet<string> remoteKitGiven = new HashSet<string>();
        /// <summary>
        /// Builds one kit in a fixed order: experience first, then prosthetics, then items. Each
        /// case gives its bags early so that Stow can load later items into them. The layer comes
        /// from ActiveLayer and is always 2–11.
        /// </summary>
        private static void GiveKit(Body body, int layer, bool prosthetics)
        {
            // Zeroed here because Give and GiveFilled add to this shared counter, which the final
            // log reports.
            kitItemCount = 0;
            GrantExperience(body.skills, XpTier[layer]);
            if (prosthetics)
                GiveProsthetics(body, layer);
            switch (layer)
            {
                // Layer 2 is the only case that draws simple crafted results through
                // GiveCraftable.
                case 2:
                    Give(body, "foliagebag");
                    Give(body, "slingbag");
                    Give(body, "emergencylight");
                    Give(body, "flimsyknife");
                    // Vary(150f) fills the canteen with 105–195 of biochem.
                    GiveFilled(body, "canteen", "biochem", Vary(150f));
                    // Vary(5) gives 3–7: the margin is round(1.75) = 2, and the range is [3, 8)
                    // with the top excluded.
                    GiveCraftable(body, Vary(5));
                    break;
                case 3:
                    Give(body, "foliagebag", 2);
                    // Vary(2) gives 1–3 and Vary(1) gives 0–2, so some draws can give nothing.
                    GiveRandom(body, "container", Vary(2));
                    Give(body, "makeshifthelmet");
                    Give(body, "firestarter");
                    Give(body, "makeshiftdiggingtool");
                    Give(body, "machete");
                    GiveFilled(body, "canteen", "biochem", Vary(300f));
                    GiveRandom(body, "water", Vary(1));
                    GiveDressings(body, Vary(1));
                    GiveRandom(body, "drug", Vary(3));
                    GiveRandom(body, "utility", Vary(2));
                    break;
                case 4:
                    Give(body, "bigpack");
                    // bigpack was just given, so it is left out of the container draw.
                    GiveRandom(body, "container", Vary(4), "bigpack");
                    Give(body, "makeshifthelmet");
                    Give(body, "pickaxe");
                    Give(body, "machete");
                    Give(body, "wrench");
                    Give(body, "flashlight");
                    GiveFilled(body, "saline", "biochem", Vary(300f));
                    GiveDressings(body, Vary(1));
                    GiveRandom(body, "drug", Vary(4));
                    GiveRandom(body, "utility", Vary(4));
                    GiveRandom(body, "water", Vary(2));
                    break;
                case 5:
                    Give(body, "bigpack");
                    GiveRandom(body, "container", Vary(3), "bigpack");
                    // Half the time a material pouch is added.
                    if (Random.value < 0.5f)
                        Give(body, "materialpouch");
                    // makeshifthelmet is listed twice, so it is picked 2 times in 3 while both
                    // helmets are available.
                    GiveSomeOf(
                        body,
                        1,
                        "makeshifthelmet",
                        "makeshifthelmet",
                        "bikehelmet");
                    Give(body, "pickaxe");
                    Give(body, "machete");
                    Give(body, "wrench");
                    GiveSomeOf(
                        body,
                        1,
                        "flashlight",
                        "flashlight",
                        "lantern");
                    GiveFilled(body, "saline", "biochem", Vary(400f));
                    // Integer Random.Range excludes its maximum, so this gives 1 or 2 batteries.
                    Give(body, "smallbattery", Random.Range(1, 3));
                    GiveDressings(body, Vary(1));
                    GiveRandom(body, "drug", Vary(4));
                    GiveRandom(body, "utility", Vary(4));
                    GiveRandom(body, "water", Vary(2));
                    break;
                case 6:
                    Give(body, "bigpack");
                    Give(body, "materialpouch");
                    Give(body, "belt");
                    Give(body, "gravbag");
                    GiveRandom(body, "container", Vary(2));
                    Give(body, "bikehelmet");
                    GiveSomeOf(body, 1, "minilaserdrill", "plasmacutter");
                    GiveSomeOf(body, 1, "flashlight", "lantern");
                    GiveFilled(body, "saline", "biochem", Vary(500f));
                    Give(body, "smallbattery", Random.Range(2, 5));
                    Give(body, "mediumbattery", Random.Range(1, 3));
                    // Gives 1–3 distinct dressings.
                    GiveDressings(body, Random.Range(1, 4));
                    GiveRandom(body, "utility", Vary(5));
                    GiveRandom(body, "water", Vary(3));
                    GiveRandom(body, "drug", Vary(5));
                    break;
                case 7:
                    GiveDeepBags(body);
                    Give(body, "bikehelmet");
                    GiveSomeOf(body, 1, "flashlight", "lantern");
                    GiveSomeOf(body, 1, "titaniummachete", "titaniumpickaxe");
                    Give(body, "titaniummultitool");
                    Give(body, "smallbattery", Random.Range(3, 6));
                    Give(body, "mediumbattery", Random.Range(1, 3));
                    GiveDressings(body, Random.Range(2, 5));
                    GiveRandom(body, "utility", Vary(5));
                    GiveRandom(body, "water", Vary(3));
                    GiveRandom(body, "drug", Vary(5));
                    // traumarig appears twice among four entries, so it is chosen half the time if
                    // all are available.
                    GiveSomeOf(body, 1, "traumarig", "tacticalgloves", "tacticalboots", "traumarig");
                    break;
                case 8:
                    GiveDeepBags(body);
                    GiveSomeOf(body, 1, "bikehelmet", "riothelmet");
                    GiveSomeOf(body, 1, "flashlight", "lantern", "pulselantern");
                    GiveSomeOf(body, 1, "titaniummachete", "titaniumpickaxe");
                    Give(body, "titaniummultitool");
                    Give(body, "smallbattery", Random.Range(3, 6));
                    Give(body, "mediumbattery", Random.Range(1, 3));
                    GiveDressings(body, Random.Range(2, 5));
                    GiveRandom(body, "utility", Vary(5));
                    GiveRandom(body, "water", Vary(3));
                    GiveRandom(body, "drug", Vary(5));
                    // Half the time two picks are made. The second pick filters with SlotFree
                    // again.
                    GiveSomeOf(body, Random.value < 0.5f ? 2 : 1,
                        "traumarig", "tacticalgloves", "tacticalboots", "traumarig");
                    break;
                case 9:
                    GiveDeepBags(body);
                    Give(body, "riothelmet");
                    GiveSomeOf(body, 1, "flashlight", "lantern", "pulselantern");
                    GiveSomeOf(body, 1, "titaniummachete", "titaniumpickaxe");
                    Give(body, "titaniummultitool");
                    Give(body, "smallbattery", Random.Range(3, 6));
                    Give(body, "mediumbattery", Random.Range(1, 3));
                    Give(body, "pulsecore");
                    GiveDressings(body, Random.Range(2, 5));
                    GiveRandom(body, "utility", Vary(5));
                    GiveRandom(body, "water", Vary(3));
                    GiveRandom(body, "drug", Vary(5));
                    GiveSomeOf(body, 2, "traumarig", "tacticalgloves", "tacticalboots", "traumarig");
                    if (Random.value < 0.5f)
                        Give(body, "bioluminescentgel");
                    break;
                case 10:
                case 11:
                    {
                        // beyond marks choice 11, which gets higher odds and larger counts than
                        // layer 10.
                        bool beyond = layer == 11;
                        GiveDeepBags(body);
                        Give(body, "riothelmet");
                        GiveSomeOf(body, 1, "headlamp", "lantern", "pulselantern");
                        Give(body, "titaniummachete");
                        Give(body, "titaniumpickaxe");
                        Give(body, "titaniummultitool");
                        // A heavy drill is given with 60% chance on layer 11 and 35% on layer 10.
                        if (Random.value < (beyond ? 0.6f : 0.35f))
                            Give(body, "heavydrill");
                        Give(body, "smallbattery", Random.Range(3, 6));
                        Give(body, "mediumbattery", Random.Range(2, 4));
                        // Layer 10 gets 0 or 1 large battery, layer 11 gets 1 or 2.
                        Give(body, "largebattery", beyond ? Random.Range(1, 3) : Random.Range(0, 2));
                        Give(body, "pulsecore");
                        // Dressings: 3–5 on layer 10, 3–6 on layer 11.
                        GiveDressings(body, Random.Range(3, beyond ? 7 : 6));
                        GiveRandom(body, "utility", Vary(beyond ? 7 : 6));
                        GiveRandom(body, "water", Vary(3));
                        GiveRandom(body, "drug", Vary(beyond ? 7 : 6));
                        GiveSomeOf(body, beyond ? 3 : 2,
                            "traumarig", "tacticalgloves", "tacticalboots", "traumarig");
                        GiveSomeOf(body, beyond ? 2 : 1, "kneepads", "bellyarmor", "armwarmers");
                        if (Random.value < 0.5f)
                            Give(body, "bioluminescentgel");
                    }
                    break;
            }
            // The count covers every created object from Give and GiveFilled for this kit.
            Logger?.LogInfo($"[Quickstart] Layer {layer} kit for {body.name}: {kitItemCount} item(s).");
        }
        /// <summary>
        /// Prosthetic limbs on the deeper layers: each chosen limb and the limbs below it get the
        /// same prosthetic. Mostly peg legs early on, and increasingly steel and peo prosthetics
        /// toward the deepest layers.
        /// </summary>
        private static readonly int[] ProstheticAnchorLayers = { 3, 6, 11 };
        /// <summary>
        /// Rows pair with the anchor layers 3, 6 and 11. Columns are the peg, steel and peo weights
        /// that RollProsthetic interpolates. Each row sums to 1, so the interpolated weights do
        /// too.
        /// </summary>
        private static readonly float[][] ProstheticAnchorWeights =
        {
            new[] { 0.50f, 0.25f, 0.25f },
            new[] { 0.10f, 0.60f, 0.30f },
            new[] { 0.00f, 0.10f, 0.90f },
        };
        /// <summary>
        /// Limb indices eligible for a prosthetic, the same four that the amputee challenge uses.
        /// </summary>
        private static readonly int[] ProstheticLimbs = { 3, 6, 9, 12 };
        /// <summary>Limb.ApplyProstheticValues, which is private.</summary>
        private static readonly System.Action<Limb, Limb.ProstheticInfo> ApplyProsthetic =
            AccessTools.MethodDelegate<System.Action<Limb, Limb.ProstheticInfo>>(
                AccessTools.Method(typeof(Limb), "ApplyProstheticValues"));
        /// <summary>
        /// Called only for the local kit. One roll sets how many limbs are fitted: below 0.05 gives
        /// 2 (5%), 0.05–0.15 gives 1 (10%), and anything higher gives none (85%).
        /// </summary>
        private static void GiveProsthetics(Body body, int layer)
        {
            if (layer < ProstheticMinLayer || body.limbs == null)
                return;
            float roll = Random.value;
            int count = roll < 0.05f ? 2 : roll < 0.15f ? 1 : 0;
            if (count == 0)
                return;
            // Candidates are listed indices that exist, are not null and have no prosthetic yet.
            // They are shuffled by random sort keys and the first count are taken, so fewer are
            // fitted when fewer are free. ToList ends the query before any limb changes.
            foreach (Limb limb in ProstheticLimbs.Where(
                r => r < body.limbs.Length && body.limbs[r] != null
                     && !body.limbs[r].prostheticInfo.hasProsthetic)
                .Select(r => body.limbs[r]).OrderBy(_ => Random.value).Take(count).ToList())
            {
                // Each chosen limb rolls its own kind. That info is applied, through the private
                // ApplyProstheticValues delegate, to every limb GetLowerLimbs returns for the
                // chosen limb.
                Limb.ProstheticInfo prosthetic = RollProsthetic(layer);
                foreach (Limb fitted in TourniquetScript.GetLowerLimbs(limb, null))
                    ApplyProsthetic(fitted, prosthetic);
                Logger?.LogInfo($"[Quickstart] Fitted {prosthetic.itemId} to {limb.name}.");
            }
        }
        /// <summary>
        /// Picks a kind by weights interpolated between the anchor layers around the given layer.
        /// At layer 8: segment 1, t = (8−6)/5 = 0.4, giving peg 0.06, steel 0.40 and peo 0.54. At
        /// layer 4: t = 1/3, giving about 0.37, 0.37 and 0.27.
        /// </summary>
        private static Limb.ProstheticInfo RollProsthetic(int layer)
        {
            // Layers below 6 use the 3–6 segment and the rest use 6–11. InverseLerp clamps t to
            // 0–1.
            int segment = layer < ProstheticAnchorLayers[1] ? 0 : 1;
            float t = Mathf.InverseLerp(
                ProstheticAnchorLayers[segment], ProstheticAnchorLayers[segment + 1], layer);
            float[] from = ProstheticAnchorWeights[segment];
            float[] to = ProstheticAnchorWeights[segment + 1];
            float peg = Mathf.Lerp(from[0], to[0], t);
            float steel = Mathf.Lerp(from[1], to[1], t);
            float pelvic = Mathf.Lerp(from[2], to[2], t);
            // Scaling by the sum of the weights makes each kind's chance its share of that total.
            float roll = Random.value * (peg + steel + pelvic);
            if (roll < peg)
                return Item.PegLimbInfo();
            if (roll < peg + steel)
                return new Limb.ProstheticInfo
                {
                    hasProsthetic = true, itemId = "steelprosthesis", forceChange = 0f,
                    armorChange = 0.2f, destroyItem = "scrapmetal",
                    appearancePath = "Sprites/steelprosthesisoverlay", maxHoles = 15,
                    r = 0.5f, g = 0.5f, b = 0.5f,
                };
            return new Limb.ProstheticInfo
            {
                hasProsthetic = true, itemId = "peo", forceChange = 0.25f, armorChange = 0.6f,
                destroyItem = "titaniumsheet", appearancePath = "Sprites/peooverlay",
                maxHoles = 20, r = 0.361f, g = 0.729f, b = 0.729f,
            };
        }
        /// <summary>Containers big enough to hoard at depth: backpacks, bags, pouches.</summary>
        private static void GiveDeepBags(Body body)
        {
            // Five fixed bags plus 1–3 random containers. Layers 7 and up call this first, so
            // later items can be loaded into these bags.
            Give(body, "bigpack");
            Give(body, "materialpouch");
            Give(body, "legpouch");
            Give(body, "brokenbag");
            Give(body, "gravbag");
            GiveRandom(body, "container", Vary(2));
        }
        /// <summary>
        /// Experience per XpTier unit for each skill, before the ±20% roll and the skill's gain
        /// multiplier.
        /// </summary>
        private const float StrXpPerTier = 210f;
        private const float ResXpPerTier = 220f;
        private const float IntXpPerTier = 150f;
        private const float XpVariance = 0.2f;
        /// <summary>
        /// Adds tier-scaled experience to each skill, then passes each new total to
        /// CheckForLevelUp. At layer 3 (tier 2), STR gains 2 × 210 = 420 scaled by 0.8–1.2, so
        /// 336–504, times STRGainMult.
        /// </summary>
        private static void GrantExperience(Skills skills, float tier)
        {
            if (skills == null || tier <= 0f)
                return;
            // Each skill rolls its own factor.
            skills.expSTR += tier * StrXpPerTier * XpRoll() * skills.STRGainMult;
            skills.expRES += tier * ResXpPerTier * XpRoll() * skills.RESGainMult;
            skills.expINT += tier * IntXpPerTier * XpRoll() * skills.INTGainMult;
            skills.CheckForLevelUp(ref skills.STR, skills.expSTR, ref skills.maxSTR);
            skills.CheckForLevelUp(ref skills.RES, skills.expRES, ref skills.maxRES);
            skills.CheckForLevelUp(ref skills.INT, skills.expINT, ref skills.maxINT);
            // Bounds are recomputed after the levels may have changed.
            skills.UpdateExpBoundaries();
        }
        private static float XpRoll()
        {
            return Random.Range(0.8f, 1.2f);
        }
        /// <summary>Roughly ±35% (at least ±1), never below 0.</summary>
        private static int Vary(int count)
        {
            int margin = Mathf.Max(1, Mathf.RoundToInt(count * 0.35f));
            return Mathf.Max(0, Random.Range(count - margin, count + margin + 1));
        }
        private static float Vary(float amount)
        {
            // Floats are scaled by 0.7–1.3, so 300 becomes 210–390.
            return amount * Random.Range(0.7f, 1.3f);
        }
        /// <summary>Unknown ids are skipped rather than thrown, so a stale pool entry or a visual-only resource id can never break the kit.</summary>
        private static void Give(Body body, string id, int count = 1)
        {
            // Resolves is checked once before the copies are made.
            if (!Resolves(id))
                return;
            for (int i = 0; i < count; i++)
            {
                GameObject made = Create(id, body);
                // A failed creation also stops the remaining copies.
                if (made == null)
                    return;
                Stow(body, made.GetComponent<Item>());
                kitItemCount++;
            }
        }
        /// <summary>
        /// Wraps Utils.Create at the body's position, so a failing id is logged as a warning and
        /// returns null instead of stopping the kit.
        /// </summary>
        private static GameObject Create(string id, Body body)
        {
            try
            {
                return Utils.Create(id, body.transform.position, 0f);
            }
            catch (Exception e)
            {
                Logger?.LogWarning($"[Quickstart] Could not create '{id}': {e.Message}");
                return null;
            }
        }
        private static void GiveFilled(Body body, string id, string liquid, float ml)
        {
            if (!Resolves(id))
                return;
            GameObject made = Create(id, body);
            if (made == null)
                return;
            WaterContainerItem container = made.GetComponent<WaterContainerItem>();
            if (container != null)
            {
                // Draining first makes the container hold exactly the given amount of one liquid,
                // whatever it held when created.
                container.DrainAll();
                container.AddLiquid(liquid, ml);
            }
            Stow(body, made.GetComponent<Item>());
            kitItemCount++;
        }
        /// <summary>
        /// Decides where a new item goes, in this order. A wearable with a free slot goes to
        /// AutoPickUpItem, and that filled slot is what SlotFree later checks. Any other container
        /// goes to a hand. A wearable whose slot is taken tries bags, then hands. Other items do
        /// the same unless tagged noautopickup. Anything left falls back to AutoPickUpItem.
        /// </summary>
        private static void Stow(Body body, Item item)
        {
            if (item == null)
                return;
            bool slotFilled = item.Stats.wearable && body.GetWearableBySlotID(item.Stats.wearSlotId) != null;
            if (item.Stats.wearable && !slotFilled)
            {
                body.AutoPickUpItem(item);
                return;
            }
            /* a container that cannot be worn goes into a free hand */
            if (item.container != null)
            {
                // Returns whether or not a hand was free, so such a container is never loaded into
                // another bag.
                Hold(body, item);
                return;
            }
            if (slotFilled && (TryLoad(body, item) || Hold(body, item)))
                return;
            if (!item.Stats.HasTag("noautopickup") && (TryLoad(body, item) || Hold(body, item)))
                return;
            body.AutoPickUpItem(item);
        }
        /// <summary>
        /// Scans slots from the last index down and puts the item in the first empty slot that
        /// allows pickup. Returns false when no slot qualifies.
        /// </summary>
        private static bool Hold(Body body, Item item)
        {
            Body.BodySlot[] slots = body.slots;
            for (int i = slots.Length - 1; i >= 0; i--)
            {
                if (!body.HoldingItem(i) && slots[i].canPickUp)
                {
                    body.PickUpItem(item, i, true);
                    return true;
                }
            }
            return false;
        }
        private static bool TryLoad(Body body, Item item)
        {
            foreach (Item surface in body.GetSurfaceInventoryItems())
            {
                if (surface.container == null || !surface.container.CanHoldItem(item))
                    continue;
                surface.container.LoadItem(item);
                // LoadItem counts as a success only if the item is now parented to that surface
                // item. Otherwise the next surface item is tried.
                if (item.transform.parent == surface.transform)
                    return true;
            }
            return false;
        }
        private static void GiveRandom(Body body, string category, int count, params string[] except)
        {
            // A missing pool or category gives nothing. except filters out ids such as a bag
            // already given.
            if (count <= 0 || ItemLootPool.pool == null || !ItemLootPool.pool.TryGetValue(category, out var options))
                return;
            GiveDistinct(body, options.Where(id => !except.Contains(id)), count);
        }
        private static void GiveDressings(Body body, int count)
        {
            // Dressings are all item database entries whose comma-separated tags include
            // "dressing".
            GiveDistinct(body, Item.GlobalItems
                .Where(kv => kv.Value.tags != null && kv.Value.tags.Split(',').Contains("dressing"))
                .Select(kv => kv.Key), count);
        }
        /// <summary>
        /// Up to `count` distinct, resolvable items in random order. Availability is checked against
        /// the body at the moment of giving, so a wearable whose slot has just been filled is skipped.
        /// </summary>
        private static void GiveDistinct(Body body, IEnumerable<string> ids, int count)
        {
            if (count <= 0)
                return;
            // The query is lazy: each Where check runs just before its Give, so SlotFree sees
            // items given earlier in this same loop. Take stops after count gifts or when the ids
            // run out.
            foreach (string id in ids.Distinct().OrderBy(_ => Random.value)
                .Where(id => Resolves(id) && SlotFree(body, id)).Take(count))
                Give(body, id);
        }
        /// <summary>Up to `count` random picks among the available entries.</summary>
        private static void GiveSomeOf(Body body, int count, params string[] ids)
        {
            for (int given = 0; given < count; given++)
            {
                // Recomputed for each pick, so a non-wearable can be chosen more than once, while
                // a wearable that was just given drops out. Duplicated entries weigh more.
                string[] available = ids
                    .Where(id => Resolves(id) && SlotFree(body, id)).ToArray();
                if (available.Length == 0)
                    return;
                Give(body, Utils.PickRandom(available));
            }
        }
        /// <summary>False only for a wearable whose slot is already taken.</summary>
        private static bool SlotFree(Body body, string id)
        {
            // Ids unknown to the item database, such as prefab-only names, count as free.
            return !Item.GlobalItems.TryGetValue(id, out ItemInfo info)
                || !info.wearable || body.GetWearableBySlotID(info.wearSlotId) == null;
        }
        /// <summary>Results of simple recipes: below 10 INT, no repairs and no liquids.</summary>
        private static void GiveCraftable(Body body, int count)
        {
            if (count <= 0 || Recipes.recipes == null)
                return;
            // Follows the same lazy shuffle, filter and take pattern as GiveDistinct, applied to
            // recipe results.
            IEnumerable<string> results = Recipes.recipes
                .Where(r => r.INT < 10 && !r.isRepair && r.result != null && !r.result.isLiquid
                            && !string.IsNullOrEmpty(r.result.id))
                .Select(r => r.result.id).Distinct().OrderBy(_ => Random.value)
                .Where(id => Resolves(id) && SlotFree(body, id)).Take(count);
            foreach (string id in results)
                Give(body, id);
        }
        /// <summary>A name resolves either through the item database or as an in-game prefab.</summary>
        private static bool Resolves(string id)
        {
            // Null or empty ids never resolve. The item database is checked before a prefab of
            // that name is loaded.
            return !string.IsNullOrEmpty(id)
                && (Item.GlobalItems.ContainsKey(id) || Resources.Load<GameObject>(id) != null);
        }
        /* A coroutine has no "finally after the last item" point of its own, so the inner routine is
           wrapped: yield-for-yield the same run, with the kit appended after the last step. */
        private static IEnumerator Append(IEnumerator inner, System.Action after)
        {
            // Passes each step of the wrapped coroutine through unchanged. An exception from the
            // inner routine is not caught here.
            while (inner.MoveNext())
                yield return inner.Current;
            try
            {
                // Only the appended action is guarded, so a kit failure is logged after placement
                // has already finished.
                after();
            }
            catch (Exception e)
            {
                Logger?.LogError($"[Quickstart] Starter kit failed: {e}");
            }
        }
    }
}
