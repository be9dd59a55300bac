/*
 * Provides a set of Harmony patches and helpers. ModLocale resolves UI strings by checking a
 * per-language JSON file under the BepInEx config folder, then an English table embedded in the
 * assembly, then the caller's fallback. ModUILocalizer pushes those strings into a TextMeshPro
 * label whenever the label is enabled. In multiplayer, the hover patcher re-picks what is under
 * the cursor by render order and keeps the last object for a few frames so the hover does not
 * flicker. The save-load patcher rewrites the player-placement coroutine so some starting items
 * are skipped and the calls that follow tolerate the missing object. The skills patcher seeds
 * starting stats from PlayerPrefs. Each patcher's Initialize must run once to install its patches.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using BepInEx.Bootstrap;
using Object = UnityEngine.Object;

namespace QoL_Unknown
{
    /// <summary>
    /// String lookup order in Get is the active locale's overrides, then the embedded English
    /// table, then the caller's fallback, then the key itself.
    /// </summary>
    internal static class ModLocale
    {
        private const string LocaleResourceSuffix = "qol_locale_en.json";
        private const string DefaultLocaleName = "EN";
        /// <summary>
        /// Filled once from the embedded resource. activeOverrides, by contrast, is emptied and
        /// refilled on every Reload.
        /// </summary>
        private static readonly Dictionary<string, string> englishFallbacks = new Dictionary<string, string>();
        private static readonly Dictionary<string, string> activeOverrides = new Dictionary<string, string>();
        private static ManualLogSource Logger;
        /// <summary>
        /// Names the locale whose file currently populates activeOverrides. Get compares it
        /// case-insensitively with the live locale, so "en" and "EN" do not force a reload.
        /// </summary>
        private static string loadedLocaleName;

        /// <summary>
        /// Logger is assigned first so that warnings raised while loading either source are
        /// actually written.
        /// </summary>
        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            LoadEnglishFallbacks();
            Reload();
        }

        /// <summary>
        /// Empty override values fall through to English. For example, if "EN.json" maps "title" to
        /// "", Get("title", "T") returns the embedded English text, or "T" if English lacks it too.
        /// An empty key returns the fallback or an empty string, never the key.
        /// </summary>
        public static string Get(string key, string fallback = null)
        {
            if (string.IsNullOrEmpty(key))
                return fallback ?? string.Empty;

            // Makes a language switch in the game take effect lazily: the new locale's file is
            // read once, on the first lookup after the switch.
            EnsureCurrentLocaleLoaded();

            if (activeOverrides.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
                return value;

            if (englishFallbacks.TryGetValue(key, out value) && !string.IsNullOrEmpty(value))
                return value;

            return fallback ?? key;
        }

        public static void Reload()
        {
            // Cleared before loading so a previous locale's keys cannot leak into the new one. If
            // the new locale has no file, only English and fallbacks remain.
            activeOverrides.Clear();
            loadedLocaleName = GetCurrentLocaleName();
            LoadExternalOverrides(loadedLocaleName);
        }

        private static void EnsureCurrentLocaleLoaded()
        {
            var current = GetCurrentLocaleName();
            if (!string.Equals(current, loadedLocaleName, StringComparison.OrdinalIgnoreCase))
                Reload();
        }

        /// <summary>
        /// Prefers the game's live language name, then the "locale" PlayerPrefs entry, then "EN".
        /// </summary>
        private static string GetCurrentLocaleName()
        {
            if (!string.IsNullOrEmpty(Locale.currentLangName))
                return Locale.currentLangName;

            var playerPref = PlayerPrefs.GetString("locale", string.Empty);
            if (!string.IsNullOrEmpty(playerPref))
                return playerPref;

            return DefaultLocaleName;
        }

        private static void LoadEnglishFallbacks()
        {
            englishFallbacks.Clear();
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                // Matched by suffix because manifest resource names carry a namespace and folder
                // prefix ahead of the file name.
                var resource = assembly.GetManifestResourceNames()
                    .FirstOrDefault(name => name.EndsWith(LocaleResourceSuffix, StringComparison.OrdinalIgnoreCase));
                if (string.IsNullOrEmpty(resource))
                {
                    Logger?.LogWarning("[ModLocale] Embedded locale resource not found: qol_locale_en.json");
                    return;
                }

                // A failure here, including a parse error, is caught below. Because MergeInto
                // parses fully before writing, a bad file adds no entries at all.
                using (var stream = assembly.GetManifestResourceStream(resource))
                using (var reader = new StreamReader(stream))
                    MergeInto(englishFallbacks, reader.ReadToEnd(), "embedded English locale");
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"[ModLocale] Failed to load embedded English locale: {ex.Message}");
            }
        }

        private static void LoadExternalOverrides(string localeName)
        {
            // For locale "EN" this resolves to <BepInEx config>/QoL Unknown/Locales/EN.json. The
            // locale name is used verbatim as the file name.
            var path = Path.Combine(Paths.ConfigPath, "QoL Unknown", "Locales", localeName + ".json");
            // A missing file is the normal case for untranslated languages, so it is not logged.
            if (!File.Exists(path))
                return;

            try
            {
                MergeInto(activeOverrides, File.ReadAllText(path), path);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning($"[ModLocale] Failed to load locale override '{path}': {ex.Message}");
            }
        }

        /// <summary>
        /// Later values overwrite existing keys. Null values are stored, but Get treats them as
        /// absent.
        /// </summary>
        private static void MergeInto(Dictionary<string, string> target, string json, string source)
        {
            // A JSON document that is just null deserializes to null, which is handled below.
            // Non-string values make the call throw, and the caller catches that.
            var parsed = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            if (parsed == null)
            {
                Logger?.LogWarning($"[ModLocale] Locale source '{source}' did not contain a string dictionary.");
                return;
            }

            foreach (var pair in parsed)
                target[pair.Key] = pair.Value;
        }
    }

    /// <summary>
    /// Re-resolves its text only in OnEnable or on an explicit Refresh, so a language change while
    /// it stays enabled shows after the next Refresh.
    /// </summary>
    internal sealed class ModUILocalizer : MonoBehaviour
    {
        public string Key = string.Empty;
        public string Fallback = string.Empty;
        public bool Upper;
        private TextMeshProUGUI text;

        private void Awake()
        {
            // Cached here, and re-fetched in Refresh if it was still null, for example when the
            // TextMeshPro component was added after Awake.
            text = GetComponent<TextMeshProUGUI>();
        }

        private void OnEnable()
        {
            Refresh();
        }

        public void Refresh()
        {
            if (text == null)
                text = GetComponent<TextMeshProUGUI>();
            if (text == null)
                return;

            var value = ModLocale.Get(Key, Fallback);
            // Invariant upper-casing keeps the result independent of the machine's culture.
            text.text = Upper ? value.ToUpperInvariant() : value;
        }
    }

    /// <summary>
    /// While multiplayer is active, overrides the game's world-hover result with the topmost item
    /// or building under the cursor. The choice is held for a short window when the cursor briefly
    /// leaves it.
    /// </summary>
    internal static class MultiplayerHoverArbitrationPatcher
    {
        /// <summary>
        /// Resolved once. If the field does not exist, this is null and SetCursor silently does
        /// nothing.
        /// </summary>
        private static readonly FieldInfo CursorField = AccessTools.Field(typeof(PlayerCamera), "cursor");

        private static ManualLogSource Logger;
        /// <summary>
        /// Latch state: the last applied object candidate and the last frame number (inclusive)
        /// through which it may be re-applied without being under the cursor.
        /// </summary>
        private static HoverCandidate latchedObject;
        private static int latchedObjectThroughFrame = -1;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.multiplayer_hover_arbitration");
            harmony.PatchAll(typeof(MultiplayerHoverArbitrationPatcher));
        }

        /// <summary>
        /// Runs as a postfix after CasualtiesMP's patches and at last priority, so its result is
        /// written over theirs.
        /// </summary>
        [HarmonyPatch(typeof(PlayerCamera), "HandleWorldHover")]
        [HarmonyPostfix]
        [HarmonyAfter("CasualtiesMP")]
        [HarmonyPriority(Priority.Last)]
        private static void HandleWorldHover_Postfix(PlayerCamera __instance, ref UsableObject usableObject)
        {
            // Any of these conditions leaves the game's hover result untouched. The latch is also
            // left as it was.
            if (!MultiplayerCompat.IsActive
                || __instance == null
                || __instance.body == null
                || !__instance.body.conscious
                || __instance.radialOpen
                || GlobalDark.main == null
                || Camera.main == null)
            {
                return;
            }

            // The cast drops z, so the overlap test is a pure 2D point query.
            var worldPos = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);
            var colliders = Physics2D.OverlapPointAll(worldPos, LayerMask.GetMask("Item", "Ground", "Descriptor", "Limb", "Body"));
            HoverCandidate object_candidate = null;
            HoverCandidate body_candidate = null;

            // Tracks the best body candidate and the best object candidate separately. "Best"
            // means CompareTo > 0, which is the one drawn on top.
            for (var i = 0; i < colliders.Length; i++)
            {
                var candidate = HoverCandidate.FromCollider(colliders[i], __instance.body);
                if (candidate == null)
                    continue;

                if (candidate.IsBody)
                {
                    if (body_candidate == null || candidate.CompareTo(body_candidate) > 0)
                        body_candidate = candidate;
                    continue;
                }

                if (object_candidate == null || candidate.CompareTo(object_candidate) > 0)
                    object_candidate = candidate;
            }

            // With no item or building under the cursor, the latched object is re-applied if its
            // window and bounds still allow it.
            if (object_candidate == null)
            {
                TryApplyLatchedObject(__instance, ref usableObject);
                return;
            }
            // A body drawn above the best object wins. The game's own hover is kept, and the latch
            // is dropped. Ties cannot occur between different instances because CompareTo breaks
            // them by instance ID.
            if (body_candidate != null && body_candidate.CompareTo(object_candidate) > 0)
            {
                ClearLatchedObject();
                return;
            }

            object_candidate.Apply(__instance, ref usableObject);
            LatchObject(object_candidate);
        }

        private static void SetCursor(PlayerCamera camera, int value)
        {
            CursorField?.SetValue(camera, value);
        }

        private static void LatchObject(HoverCandidate candidate)
        {
            latchedObject = candidate;
            // Example: an object applied on frame 100 may be re-applied through frame 104, and on
            // frame 105 it is cleared.
            latchedObjectThroughFrame = Time.frameCount + 4;
        }

        private static void ClearLatchedObject()
        {
            latchedObject = null;
            latchedObjectThroughFrame = -1;
        }

        /// <summary>
        /// Clears the latch on every failure path, so a stale candidate is never re-checked.
        /// </summary>
        private static bool TryApplyLatchedObject(PlayerCamera camera, ref UsableObject usableObject)
        {
            if (latchedObject == null
                || Time.frameCount > latchedObjectThroughFrame
                || Camera.main == null)
            {
                ClearLatchedObject();
                return false;
            }

            var worldPos = (Vector2)Camera.main.ScreenToWorldPoint(Input.mousePosition);
            // Uses the object's current bounds, not where it was when latched.
            if (!latchedObject.Contains(worldPos))
            {
                ClearLatchedObject();
                return false;
            }

            latchedObject.Apply(camera, ref usableObject);
            return true;
        }

        /// <summary>
        /// Sorting keys are snapshotted at construction. Contains and Apply, however, read live
        /// transforms and bounds.
        /// </summary>
        private sealed class HoverCandidate : IComparable<HoverCandidate>
        {
            private readonly Item item;
            private readonly BuildingEntity building;
            private readonly SpriteRenderer renderer;
            private readonly int layerValue;
            private readonly int sortingOrder;
            private readonly float zOrder;
            private readonly int stableId;

            public bool IsBody { get; }

            private HoverCandidate(Item item, BuildingEntity building, bool isBody, SpriteRenderer renderer, int stableId)
            {
                this.item = item;
                this.building = building;
                this.renderer = renderer;
                IsBody = isBody;
                this.stableId = stableId;
                // Minimum defaults make a candidate without a SpriteRenderer lose to any candidate
                // that has one.
                layerValue = int.MinValue;
                sortingOrder = int.MinValue;
                zOrder = float.NegativeInfinity;

                if (renderer != null)
                {
                    layerValue = SortingLayer.GetLayerValueFromID(renderer.sortingLayerID);
                    sortingOrder = renderer.sortingOrder;
                    // Negated so that a lower z compares as the higher, front-most value.
                    zOrder = -renderer.transform.position.z;
                }
            }

            /// <summary>
            /// The first matching component decides: Item, then BuildingEntity, then Limb (only
            /// with a body), then Body. Colliders with none of these are ignored.
            /// </summary>
            public static HoverCandidate FromCollider(Collider2D collider, Body localBody)
            {
                if (collider == null)
                    return null;

                var item = collider.GetComponent<Item>();
                if (item != null)
                    return new HoverCandidate(item, null, false, item.GetComponent<SpriteRenderer>(), item.GetInstanceID());

                var building = collider.GetComponent<BuildingEntity>();
                if (building != null)
                    return new HoverCandidate(null, building, false, building.GetComponent<SpriteRenderer>(), building.GetInstanceID());

                var limb = collider.GetComponent<Limb>();
                if (limb != null && limb.body != null)
                    return new HoverCandidate(null, null, true, limb.GetComponent<SpriteRenderer>(), limb.GetInstanceID());

                var body = collider.GetComponent<Body>();
                if (body != null)
                    return new HoverCandidate(null, null, true, body.GetComponent<SpriteRenderer>(), body.GetInstanceID());

                return null;
            }

            /// <summary>
            /// Lexicographic comparison by sorting layer value, then sorting order, then z, then
            /// instance ID. A positive result means this candidate is drawn above the other.
            /// </summary>
            public int CompareTo(HoverCandidate other)
            {
                if (other == null)
                    return 1;

                var layer = layerValue.CompareTo(other.layerValue);
                if (layer != 0)
                    return layer;

                var order = sortingOrder.CompareTo(other.sortingOrder);
                if (order != 0)
                    return order;

                var z = zOrder.CompareTo(other.zOrder);
                if (z != 0)
                    return z;

                return stableId.CompareTo(other.stableId);
            }

            /// <summary>
            /// Bodies never count as containing the cursor, so only items and buildings can be
            /// re-applied from the latch.
            /// </summary>
            public bool Contains(Vector2 worldPos)
            {
                if (IsBody)
                    return false;

                if (item == null && building == null)
                    return false;

                if (renderer != null)
                {
                    var bounds = renderer.bounds;
                    // Expand grows the total size by 0.25, which is 0.125 per side. A 1×1 sprite
                    // therefore accepts points in a 1.25×1.25 box.
                    bounds.Expand(0.25f);
                    return bounds.Contains(worldPos);
                }

                // Without a renderer, the test falls back to a 0.75-unit radius around the
                // object's transform.
                return Vector2.Distance(item != null ? item.transform.position : building.transform.position, worldPos) <= 0.75f;
            }

            /// <summary>
            /// For items, usableObject is nulled so the game does not also act on whatever usable
            /// it had found. For buildings, ApplyBuilding may set it instead.
            /// </summary>
            public void Apply(PlayerCamera camera, ref UsableObject usableObject)
            {
                if (item != null)
                {
                    usableObject = null;
                    ApplyItem(camera, item);
                    return;
                }

                if (building != null)
                    ApplyBuilding(camera, building, ref usableObject);
            }

            private static void ApplyItem(PlayerCamera camera, Item hoveredItem)
            {
                // Cursor values 1, 2 and 4 are written through reflection into PlayerCamera's
                // private field.
                SetCursor(camera, 1);
                GlobalDark.main.SetTooltip(PlayerCamera.ItemHoverDescription(hoveredItem));
                var renderer = hoveredItem.GetComponent<SpriteRenderer>();
                camera.hoverSquare.transform.position = hoveredItem.transform.position;
                camera.hoverSquare.sprite = renderer != null ? renderer.sprite : null;
                camera.hoverSquare.transform.rotation = hoveredItem.transform.rotation;
                camera.hoverSquare.transform.localScale = hoveredItem.transform.localScale;
                // The hover square is shared with the building path, so the draw mode, size and
                // flip left by a building are reset here.
                camera.hoverSquare.drawMode = SpriteDrawMode.Simple;
                camera.hoverSquare.size = Vector2.one;
                camera.hoverSquare.flipX = false;
                camera.hoverSquare.enabled = true;
            }

            private static void ApplyBuilding(PlayerCamera camera, BuildingEntity hoveredBuilding, ref UsableObject usableObject)
            {
                SetCursor(camera, 2);
                // Tuple copy, so appending the toggle hint below does not modify the building's
                // own strings.
                var description = (hoveredBuilding.fullNameDisplay, hoveredBuilding.description);
                var renderer = hoveredBuilding.GetComponent<SpriteRenderer>();
                camera.hoverSquare.transform.position = hoveredBuilding.transform.position;
                camera.hoverSquare.sprite = renderer != null ? renderer.sprite : null;
                camera.hoverSquare.drawMode = renderer != null ? renderer.drawMode : SpriteDrawMode.Simple;
                camera.hoverSquare.size = renderer != null ? renderer.size : Vector2.one;
                camera.hoverSquare.flipX = renderer != null && renderer.flipX;
                camera.hoverSquare.transform.rotation = hoveredBuilding.transform.rotation;
                camera.hoverSquare.transform.localScale = hoveredBuilding.transform.localScale;
                camera.hoverSquare.enabled = true;

                // TryGetComponent overwrites usableObject, with null when the building has none.
                // The range scales with the multiplier; for example, 1.5 gives 15 units.
                if (hoveredBuilding.TryGetComponent(out usableObject)
                    && Vector2.Distance(camera.body.transform.position, usableObject.transform.position) < 10f * usableObject.rangeMultiplier)
                {
                    // Appends the usable's toggle string after a TextMeshPro inline sprite tag.
                    description.Item2 = description.Item2 + "\n\n<color=#FFFFFF><sprite index=20>" + usableObject.toggleString;
                    SetCursor(camera, 4);
                }

                GlobalDark.main.SetTooltip(description);
            }
        }
    }

    internal static class MultiplayerSaveLoadPatcher
    {
        /// <summary>
        /// Item IDs that are never spawned while a saved run is being loaded, because the save
        /// already restores the world's contents.
        /// </summary>
        private static readonly HashSet<string> SpawnGiftIds = new HashSet<string>
        {
            "emergencylight",
            "lantern",
            "dogfood",
            "waterbottle",
            "trashbag",
            "present",
            "candybar",
            "hardcandy"
        };

        /// <summary>
        /// Read by ShouldSkipEmergencyLight while the patched placement coroutine runs.
        /// MarkMultiplayerSlotLoad and ClearMultiplayerSlotLoad toggle it.
        /// </summary>
        public static bool IsLoadingMultiplayerSlot;
        public static bool IsLoadingSave;

        public static void Initialize()
        {
            var harmony = new Harmony("org.bepinex.plugins.qol.multiplayer_save_load");
            harmony.PatchAll(typeof(MultiplayerSaveLoadPatcher));
        }

        public static void MarkMultiplayerSlotLoad()
        {
            IsLoadingMultiplayerSlot = true;
        }

        public static void ClearMultiplayerSlotLoad()
        {
            IsLoadingMultiplayerSlot = false;
        }

        /// <summary>
        /// Returns null instead of a spawned object when the item is skipped. The two null-tolerant
        /// helpers below carry that null through the rest of the coroutine.
        /// </summary>
        private static GameObject CreateUnlessLoadingMultiplayerSlot(string id, Vector2 position, float rotation)
        {
            return ShouldSkipEmergencyLight(id) ? null : Utils.Create(id, position, rotation);
        }

        /// <summary>
        /// Trace: a host on a fresh run (loadedRun false, IsServer true) skips the emergency light.
        /// A networked client on a fresh run creates it. A client on a loaded run skips it because
        /// loadedRun is true.
        /// </summary>
        private static bool ShouldSkipEmergencyLight(string id)
        {
            if (IsLoadingSave && SaveSystem.loadedRun && SpawnGiftIds.Contains(id))
                return true;

            if (id != "emergencylight"
                || !IsLoadingMultiplayerSlot)
            {
                return false;
            }

            if (MultiplayerCompat.IsNetworkRunning && MultiplayerCompat.IsClient && !SaveSystem.loadedRun)
                return false;

            return SaveSystem.loadedRun || MultiplayerCompat.IsServer;
        }

        /// <summary>
        /// Prevents GetComponent from being called on the null returned for a skipped spawn.
        /// </summary>
        private static Item GetItemUnlessNull(GameObject gameObject)
        {
            return gameObject == null ? null : gameObject.GetComponent<Item>();
        }

        /// <summary>
        /// Drops the pickup when the spawn was skipped, so the body never receives a null item.
        /// </summary>
        private static void PickUpUnlessNull(Body body, Item item, int slot, bool force)
        {
            if (item != null)
                body.PickUpItem(item, slot, force);
        }

        /// <summary>
        /// MethodType.Enumerator targets the coroutine's generated MoveNext, which is where the
        /// spawn calls actually execute.
        /// </summary>
        [HarmonyPatch(typeof(WorldGeneration), "WorldPlacePlayer", MethodType.Enumerator)]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> WorldPlacePlayer_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var code = instructions.ToList();
            var create = AccessTools.Method(typeof(Utils), nameof(Utils.Create),
                new[] { typeof(string), typeof(Vector2), typeof(float) });
            var skipCreate = AccessTools.Method(typeof(MultiplayerSaveLoadPatcher),
                nameof(CreateUnlessLoadingMultiplayerSlot));
            // Finds the parameterless generic GetComponent<T>() and closes it over Item, so only
            // GetComponent<Item>() calls are matched.
            var getItem = typeof(GameObject).GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .FirstOrDefault(method => method.Name == "GetComponent" && method.IsGenericMethodDefinition
                    && method.GetParameters().Length == 0)
                ?.MakeGenericMethod(typeof(Item));
            var safeGetItem = AccessTools.Method(typeof(MultiplayerSaveLoadPatcher), nameof(GetItemUnlessNull));
            var pickUp = AccessTools.Method(typeof(Body), nameof(Body.PickUpItem),
                new[] { typeof(Item), typeof(int), typeof(bool) });
            var safePickUp = AccessTools.Method(typeof(MultiplayerSaveLoadPatcher), nameof(PickUpUnlessNull));
            // If any method cannot be resolved, the coroutine is returned unchanged rather than
            // partly rewritten.
            if (create == null || skipCreate == null
                || getItem == null || safeGetItem == null
                || pickUp == null || safePickUp == null)
                return code;

            // Each replacement is static and takes the original receiver as its first argument.
            // Instance calls such as go.GetComponent<Item>() or body.PickUpItem(i, s, f) therefore
            // consume the same stack values.
            for (var i = 0; i < code.Count; i++)
            {
                if (code[i].Calls(create))
                    code[i] = new CodeInstruction(OpCodes.Call, skipCreate);
                else if (code[i].Calls(getItem))
                    code[i] = new CodeInstruction(OpCodes.Call, safeGetItem);
                else if (code[i].Calls(pickUp))
                    code[i] = new CodeInstruction(OpCodes.Call, safePickUp);
            }

            return code;
        }
    }

    /// <summary>
    /// When skill allocation is enabled, starts a new run with the STR, RES and INT levels stored
    /// in PlayerPrefs.
    /// </summary>
    internal class SkillsPatcher
    {
        private const string SkillPointAllocationSettingId = "qol.game.skillallocation";
        private const string SkillPointAllocationPrefKey = "Setting_SkillPointAllocation";

        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.skills");
            harmony.PatchAll(typeof(SkillsPatcher));
        }

        [HarmonyPatch(typeof(Body), "Start")]
        [HarmonyPostfix]
        private static void Body_Start_Postfix(Body __instance)
        {
            // Loaded runs keep the skills restored from the save.
            if (SaveSystem.loadedRun)
                return;

            if (!SkillPointAllocationEnabled())
                return;

            if (__instance.skills == null)
            {
                Logger.LogError("Body.skills is null!");
                return;
            }

            // Each stat is applied only if its key exists, so a missing key keeps the game's
            // default for that stat.
            var changed = false;
            if (PlayerPrefs.HasKey("StartSTR"))
            {
                __instance.skills.STR = PlayerPrefs.GetInt("StartSTR");
                changed = true;
            }

            if (PlayerPrefs.HasKey("StartRES"))
            {
                __instance.skills.RES = PlayerPrefs.GetInt("StartRES");
                changed = true;
            }

            if (PlayerPrefs.HasKey("StartINT"))
            {
                __instance.skills.INT = PlayerPrefs.GetInt("StartINT");
                changed = true;
            }

            if (changed)
            {
                // Boundaries must be recomputed for the new levels before experience is set. Each
                // stat's experience then starts at the minimum of its current level.
                __instance.skills.UpdateExpBoundaries();
                __instance.skills.expSTR = __instance.skills.minSTR;
                __instance.skills.expRES = __instance.skills.minRES;
                __instance.skills.expINT = __instance.skills.minINT;
            }
        }

        private static bool SkillPointAllocationEnabled()
        {
            // A registered setting takes precedence. Otherwise the pref defaults to 1, so
            // allocation counts as enabled when nothing has been saved.
            if (Settings.Get<SettingBool>(SkillPointAllocationSettingId) is SettingBool setting)
                return setting.value;

            return PlayerPrefs.GetInt(SkillPointAllocationPrefKey, 1) == 1;
        }
    }
}
