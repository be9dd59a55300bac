/*
 * Adds an eye button to the item customizer, cloned beside the favourite button, that toggles the
 * customized wearable in or out of a set of hidden items. After each LateUpdate, the sprite
 * renderers of every hidden item that sits directly on a limb are switched off. A hidden item
 * lying loose outside a container has its main renderer switched back on. The set survives saving:
 * after SaveGame the save file is reopened, matching item entries are tagged with a flag, and the
 * file is rewritten, while TryLoadGame reads the flags back by held slot or wear slot. Hidden
 * items also get a marker in their tooltip, and the customizer panel is widened to make room for
 * the button.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using QoL_Unknown.Images;

namespace QoL_Unknown
{
    // Lets the player keep an item worn on their body but hidden, so it doesn't render.
    internal static class WearableVisibilityPatcher
    {
        private static ManualLogSource logger;
        private const float ButtonGap = 4f;

        /// <summary>
        /// Holds live Item references. The set itself is never written to disk; only the flags in
        /// the save file are.
        /// </summary>
        private static readonly HashSet<Item> hiddenItems = new HashSet<Item>();
        /// <summary>
        /// Reused buffer for destroyed items. They are removed after the loop because a HashSet
        /// cannot be changed while it is being enumerated.
        /// </summary>
        private static readonly List<Item> pruneBuffer = new List<Item>();

        private static UnityEngine.UI.Button eyeButton;
        private static UnityEngine.UI.Image eyeImage;
        private static Sprite eyeOpen;
        private static Sprite eyeClosed;
        /// <summary>
        /// Set when the customizer opens and cleared when it closes; Toggle acts only on this item.
        /// </summary>
        private static Item customizedItem;
        /// <summary>
        /// Width currently added to the panel, so ApplyPanelWidth can apply only the difference
        /// from it.
        /// </summary>
        private static float appliedWidth;

        private const string SaveKey = "qolHidden";

        private static string SavePath => Path.Combine(Application.persistentDataPath, "save.sv");

        public static void Initialize(ManualLogSource pluginLogger)
        {
            logger = pluginLogger;
            RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.wearablevisibility", typeof(WearableVisibilityPatcher), pluginLogger);
        }

        [HarmonyPatch(typeof(PlayerCamera), "OpenItemCustomizer")]
        [HarmonyPostfix]
        private static void OpenItemCustomizer_Postfix(PlayerCamera __instance, Item item)
        {
            customizedItem = item;
            if (!EnsureButton(__instance)) return;

            // The eye is shown only for wearable items, and for other items the panel shrinks back
            // by passing width 0.
            bool show = item != null && item.Stats != null && item.Stats.wearable;
            eyeButton.gameObject.SetActive(show);
            ApplyPanelWidth(__instance, show ? GetEyeWidth() : 0f);
            RefreshIcon();
        }

        [HarmonyPatch(typeof(PlayerCamera), "CloseItemCustomizer")]
        [HarmonyPostfix]
        private static void CloseItemCustomizer_Postfix()
        {
            customizedItem = null;
        }

        // Runs after the game's LateUpdate so hidden renderers and child renderers stay cleared.
        [HarmonyPatch(typeof(PlayerCamera), "LateUpdate")]
        [HarmonyPostfix]
        private static void LateUpdate_Postfix()
        {
            if (hiddenItems.Count == 0) return;

            pruneBuffer.Clear();

            foreach (var item in hiddenItems)
            {
                // Unity's equality reports destroyed items as null, so they are collected here and
                // dropped after the loop.
                if (item == null) { pruneBuffer.Add(item); continue; }

                if (IsWorn(item))
                {
                    SetWornRenderersVisible(item, false);
                    continue;
                }

                // Picked up again - restore.
                var sr = item.GetComponent<SpriteRenderer>();
                // A hidden item that is no longer worn and not inside a container gets its main
                // sprite back, but it stays in the set and is hidden again once worn.
                if (sr != null && !sr.enabled && item.ParentContainer() == null)
                    sr.enabled = true;
            }

            for (int i = 0; i < pruneBuffer.Count; i++)
                hiddenItems.Remove(pruneBuffer[i]);
        }

        // Persist the hidden set with the save.
        [HarmonyPatch(typeof(SaveSystem), "SaveGame")]
        [HarmonyPostfix]
        [HarmonyPriority(Priority.Last)]
        [HarmonyBefore("net.cucorelib")]
        private static void SaveGame_Postfix()
        {
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            // This runs after the game has written the save, so an existing file is required, and
            // nothing is rewritten when no items are hidden.
            if (body == null || hiddenItems.Count == 0 || !File.Exists(SavePath))
                return;

            try
            {
                JObject saveJson = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(SavePath)));
                if (!(saveJson["items"] is JArray items))
                    return;

                bool changed = false;
                // Shared by all entries so that each hand slot or wear slot resolves to an item at
                // most once.
                var seen = new HashSet<string>();

                foreach (var entry in items.OfType<JObject>())
                {
                    Item item = ResolveTopLevel(body, entry, seen);
                    if (item == null || !hiddenItems.Contains(item))
                        continue;

                    // Only adds the flag; entries for visible items are not touched.
                    entry[SaveKey] = true;
                    changed = true;
                }

                if (changed)
                    File.WriteAllBytes(SavePath, SaveSystem.Zip(JsonConvert.SerializeObject(saveJson, Formatting.None)));
            }
            catch (Exception e)
            {
                // Any parse or IO failure is logged as a warning and not rethrown, so the game's
                // save call goes on.
                logger?.LogWarning($"Failed to persist hidden wearables into save: {e.Message}");
            }
        }

        [HarmonyPatch(typeof(SaveSystem), "TryLoadGame")]
        [HarmonyPostfix]
        private static void TryLoadGame_Postfix()
        {
            // Cleared before any early return, so hidden items from an earlier run never carry
            // over, even when nothing is restored.
            hiddenItems.Clear();

            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;
            if (!SaveSystem.loadedRun || body == null || !File.Exists(SavePath))
                return;

            try
            {
                var json = JObject.Parse(SaveSystem.Unzip(File.ReadAllBytes(SavePath)));
                if (!(json["items"] is JArray items))
                    return;

                var seen = new HashSet<string>();

                foreach (var entry in items.OfType<JObject>())
                {
                    Item item = ResolveTopLevel(body, entry, seen);
                    if (item == null)
                        continue;
                    // A missing flag or a false one both leave the item visible.
                    if (entry.Value<bool?>(SaveKey) != true)
                        continue;
                    hiddenItems.Add(item);
                }
            }
            catch (Exception e)
            {
                logger?.LogWarning($"Failed to restore hidden wearables from save: {e.Message}");
            }
        }

        // Re-finds held or worn top-level items from a save entry.
        private static Item ResolveTopLevel(Body body, JObject entry, HashSet<string> seen)
        {
            // Entries with a slot of 0 or more are matched as held items, and all others are
            // matched by wear slot. Example: a second entry with slot 2 finds "slot:2" already
            // seen and returns null.
            int slot = entry.Value<int?>("slot") ?? -1;
            if (slot >= 0)
            {
                if (!seen.Add("slot:" + slot) || !body.HoldingItem(slot))
                    return null;

                return body.GetItem(slot);
            }

            string wearSlot = entry.Value<string>("wearSlot");
            if (string.IsNullOrEmpty(wearSlot) || !seen.Add("wear:" + wearSlot))
                return null;

            return body.GetWearableBySlotID(wearSlot);
        }

        // Flags an item's inspect tooltip while it is hidden.
        [HarmonyPatch(typeof(PlayerCamera), "ItemHoverDescription")]
        [HarmonyPostfix]
        private static void ItemHoverDescription_Postfix(Item item, ref (string tipName, string tipDesc) __result)
        {
            if (item == null || item.Stats == null || !hiddenItems.Contains(item) || __result.tipDesc == null)
                return;

            // Marker is the localized wearable label followed by the quoted wear slot id. "
            // (hidden)" goes right after its first occurrence, and the tooltip is left unchanged
            // when the marker is absent.
            string marker = Locale.GetOther("itemwearable") + " \"" + item.Stats.wearSlotId + "\"";
            int i = __result.tipDesc.IndexOf(marker, StringComparison.Ordinal);
            if (i >= 0)
                __result.tipDesc = __result.tipDesc.Insert(i + marker.Length, " (hidden)");
        }

        private static void Toggle()
        {
            Item item = customizedItem;
            if (item == null) return;

            // Remove returning true means the item was hidden, so it is shown again at once if
            // worn. A newly hidden item is switched off by the next LateUpdate.
            if (hiddenItems.Remove(item))
            {
                if (IsWorn(item))
                    SetWornRenderersVisible(item, true);
            }
            else
            {
                hiddenItems.Add(item);
            }

            PlayerCamera.main?.PlayUISound(PlayerCamera.UISoundType.Success1, 1f);
            RefreshIcon();
        }

        private static void SetWornRenderersVisible(Item item, bool visible)
        {
            var sr = item.GetComponent<SpriteRenderer>();
            if (sr != null && sr.enabled != visible)
                sr.enabled = visible;

            // Extra visuals come from the Wearable component's secondary objects; items without
            // one affect only their own sprite.
            if (!item.TryGetComponent(out Wearable wearable) || wearable.secondaryObjects == null) return;

            foreach (var go in wearable.secondaryObjects)
            {
                if (go != null && go.TryGetComponent(out SpriteRenderer childSr) && childSr.enabled != visible)
                    childSr.enabled = visible;
            }
        }

        private static bool IsWorn(Item item)
        {
            Transform parent = item.transform.parent;
            // An item counts as worn only when its direct parent has a Limb.
            return parent != null && parent.GetComponent<Limb>() != null;
        }

        private static void RefreshIcon()
        {
            if (eyeImage != null)
                eyeImage.sprite = customizedItem != null && hiddenItems.Contains(customizedItem) ? eyeClosed : eyeOpen;
        }

        private static bool EnsureButton(PlayerCamera cam)
        {
            // One button is built for the whole session and reused each time the customizer opens.
            if (eyeButton != null) return true;
            if (cam == null || cam.favouriteButton == null) return false;
            // A new button sits in a fresh, unwidened panel.
            appliedWidth = 0f;

            Button favBtn = cam.favouriteButton;
            // The clone keeps its local layout under the favourite button's parent and goes right
            // after it in sibling order, which decides its place inside a layout group.
            var go = UnityEngine.Object.Instantiate(favBtn.gameObject, favBtn.transform.parent, false);
            go.name = "QoLVisibilityButton";
            go.transform.SetSiblingIndex(favBtn.transform.GetSiblingIndex() + 1);

            eyeButton = go.GetComponent<Button>();
            // A fresh event drops the listeners copied from the favourite button, so a click only
            // toggles visibility.
            eyeButton.onClick = new Button.ButtonClickedEvent();
            eyeButton.onClick.AddListener(Toggle);

            eyeImage = go.GetComponent<Image>();
            // The cloned children are destroyed, which leaves only the button's own image to show
            // the eye sprite.
            foreach (Transform t in go.transform)
                UnityEngine.Object.Destroy(t.gameObject);

            eyeOpen = Helper.LoadEmbeddedSprite("hiddennot");
            eyeClosed = Helper.LoadEmbeddedSprite("hiddenyes");

            var tip = go.GetComponent<UITooltip>() ?? go.AddComponent<UITooltip>();
            tip.skipLocale = true;
            tip.tipName = "Hide Visibility";
            tip.tipDesc = "Hidden items will not show on the player character when worn on the body.";

            RectTransform favRect = (RectTransform)favBtn.transform;
            RectTransform rt = (RectTransform)go.transform;
            // Without a LayoutGroup the button is placed by hand, one favourite-button width plus
            // the gap to the right.
            if (favBtn.transform.parent.GetComponent<LayoutGroup>() == null)
                rt.anchoredPosition = favRect.anchoredPosition + new Vector2(favRect.rect.width + ButtonGap, 0f);
            return true;
        }

        private static float GetEyeWidth()
        {
            if (eyeButton == null) return 0f;
            RectTransform rt = (RectTransform)eyeButton.transform;
            return rt.rect.width + ButtonGap;
        }

        // Widen the real customizer background so the eye fits inside the visual frame.
        // The panel is anchored at its center, so grow the background width and slide it and
        // its centered children right by half the change; the panel center stays put and
        // every added pixel lands on the fav side, where the extra space belongs.
        private static void ApplyPanelWidth(PlayerCamera cam, float width)
        {
            // Example: opening on a wearable with a 40-wide eye gives width 44 and delta 44.
            // Opening next on a non-wearable gives width 0 and delta -44, which undoes it. An
            // unchanged width returns early.
            float delta = width - appliedWidth;
            if (Mathf.Approximately(delta, 0f) || cam.itemCustomizer == null || cam.favouriteButton == null) return;

            RectTransform customizer = (RectTransform)cam.itemCustomizer.transform;
            RectTransform bg = FindBackground(customizer, cam.favouriteButton.transform);
            if (bg != null)
            {
                bg.sizeDelta += new Vector2(delta, 0f);
                // With a centre pivot of 0.5, the background shifts right by half the added width.
                bg.anchoredPosition += new Vector2(delta * bg.pivot.x, 0f);

                for (int i = 0; i < bg.childCount; i++)
                {
                    if (!(bg.GetChild(i) is RectTransform child)) continue;
                    // Only children anchored at a single x position are moved, by delta times that
                    // anchor, and children stretched across the width follow the resized
                    // background.
                    if (Mathf.Approximately(child.anchorMin.x, child.anchorMax.x))
                        child.anchoredPosition -= new Vector2(delta * child.anchorMin.x, 0f);
                }
            }

            // The whole customizer moves left by half the change.
            customizer.anchoredPosition -= new Vector2(delta * 0.5f, 0f);
            appliedWidth = width;
        }

        private static RectTransform FindBackground(RectTransform root, Transform fav)
        {
            // Prefer the panel that visually contains the favourite button: its nearest
            // ancestor Image that isn't just a full-stretch overlay (for example the
            // customizer's blur layer, which covers the whole screen).
            for (Transform t = fav.parent; t != null; t = t.parent)
            {
                // Walks up from the favourite button's parent and takes the first ancestor with an
                // Image that is not a full-screen overlay.
                if (t is RectTransform rt && t.GetComponent<Image>() != null && !IsFullStretch(rt))
                    return rt;

                // The search never goes above the customizer root.
                if (t == root) break;
            }

            // Fallback: largest centered image sibling, excluding overlays and the favourite button.
            RectTransform best = null;
            float bestArea = 0f;

            for (int i = 0; i < root.childCount; i++)
            {
                if (!(root.GetChild(i) is RectTransform rt) || rt == fav) continue;
                if (rt.GetComponent<Image>() == null || IsFullStretch(rt)) continue;

                // Largest area wins and ties keep the first one. With no candidate, null is
                // returned, and ApplyPanelWidth then moves only the customizer.
                float area = rt.rect.width * rt.rect.height;
                if (area > bestArea)
                {
                    bestArea = area;
                    best = rt;
                }
            }

            return best;
        }

        private static bool IsFullStretch(RectTransform rt)
        {
            // Full stretch means anchored to all four edges of the parent.
            return rt.anchorMin == Vector2.zero && rt.anchorMax == Vector2.one;
        }
    }
}
