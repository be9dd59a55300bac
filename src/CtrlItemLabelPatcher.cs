/*
 * Replaces the per-frame update of AltHoverScript with a label pass over nearby items while the
 * module is enabled. Each frame, Refresh hides every pooled label and asks UpdateDisplayState
 * whether the view is on. If it is, Refresh queries the Item layer in a square around the camera
 * body, keeps the hits inside a circle, sorts them, and binds the first pool labels to them.
 * LayoutLabels then pushes overlapping labels downward. The pool is the script's private list,
 * read by reflection and cached per instance, and the static buffers are reused every frame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace QoL_Unknown;

internal class CtrlItemLabelPatcher
{
    internal const string ModuleId = "qol_ui_ctrlitemlabels";
    /// <summary>
    /// Reflection handles to private members of AltHoverScript. Either can be null if the lookup
    /// fails, and the code below checks for that before using them.
    /// </summary>
    private static readonly FieldInfo SpawnedLabelsField = AccessTools.Field(typeof(AltHoverScript), "spawnedLabels");
    private static readonly FieldInfo IsActiveField = AccessTools.Field(typeof(AltHoverScript), "active");
    /// <summary>
    /// Written into AltHoverScript.allocSize. The number of labels shown per frame is still capped
    /// by the pool's actual count.
    /// </summary>
    private const int LabelPoolSize = 64;
    /// <summary>
    /// Half-width of the square scan and also the radius of the circular filter, in world units.
    /// </summary>
    private const float ScanRadius = 14f;
    private const int MaxScanHits = 256;
    private const float RowGap = 4f;
    /// <summary>
    /// Largest distance, in anchored units, that layout may push a label below its starting y.
    /// </summary>
    private const float MaxRise = 5000f;
    /// <summary>
    /// Buffers shared across frames. OverlapAreaNonAlloc fills at most this array's length, so only
    /// the first 256 colliders in the area are seen.
    /// </summary>
    private static readonly Collider2D[] scanHits = new Collider2D[MaxScanHits];
    private static readonly HashSet<Item> scannedItems = new HashSet<Item>();
    private static readonly List<ItemCandidate> candidates = new List<ItemCandidate>(MaxScanHits);
    private static readonly List<ItemLabel> shownLabels = new List<ItemLabel>(LabelPoolSize);
    private static readonly List<Rect> placedRects = new List<Rect>(LabelPoolSize);
    private static AltHoverScript poolInstance;
    private static List<ItemLabel> pool;
    /// <summary>
    /// -1 marks the mask as not yet looked up.
    /// </summary>
    private static int itemLayerMask = -1;

    public static void Initialize(BepInEx.Logging.ManualLogSource pluginLogger)
    {
        RuntimePatchRegistry.PatchAllOnce("org.bepinex.plugins.qol.ctrlitemlabels", typeof(CtrlItemLabelPatcher), pluginLogger);
    }

    [HarmonyPatch(typeof(AltHoverScript), "Start")]
    [HarmonyPrefix]
    private static void Start_Prefix()
    {
        if (QoLModuleManager.IsEnabled(ModuleId))
        {
            AltHoverScript.allocSize = LabelPoolSize;
        }
    }

    [HarmonyPatch(typeof(AltHoverScript), "Update")]
    [HarmonyPrefix]
    private static bool Update_Prefix(AltHoverScript __instance)
    {
        if (!QoLModuleManager.IsEnabled(ModuleId))
        {
            pool = null;
            poolInstance = null;
            return true;
        }

        Refresh(__instance);
        return false;
    }

    private static void Refresh(AltHoverScript instance)
    {
        List<ItemLabel> labelPool = GetPool(instance);
        PlayerCamera camera = PlayerCamera.main;
        Camera worldCamera = Camera.main;
        // If any of these is missing, the labels stay as they were for this frame.
        if (labelPool == null || labelPool.Count == 0 || camera == null || camera.body == null || worldCamera == null)
        {
            return;
        }

        // Every label is hidden first, so an inactive view or fewer candidates leaves no stale
        // label visible.
        for (int i = 0; i < labelPool.Count; i++)
        {
            labelPool[i].gameObject.SetActive(false);
        }

        if (!UpdateDisplayState(instance))
        {
            return;
        }

        Vector2 center = camera.body.transform.position;
        int hitCount = Physics2D.OverlapAreaNonAlloc(center - Vector2.one * ScanRadius, center + Vector2.one * ScanRadius, scanHits, GetItemLayerMask());
        candidates.Clear();
        scannedItems.Clear();
        for (int i = 0; i < hitCount; i++)
        {
            Collider2D collider = scanHits[i];
            // Clears the slot so the static buffer holds no collider after this frame.
            scanHits[i] = null;
            if (collider == null)
            {
                continue;
            }

            Item item = collider.GetComponent<Item>();
            // Add returns false for an item already reached through another of its colliders, so
            // each item becomes a candidate once.
            if (item == null || !scannedItems.Add(item))
            {
                continue;
            }

            float distance = Vector2.Distance(collider.transform.position, center);
            // The query covers a square, and this keeps only its inscribed circle. A collider at
            // offset (10, 10) is about 14.14 away and is dropped.
            if (distance >= ScanRadius)
            {
                continue;
            }

            candidates.Add(new ItemCandidate(item, item.transform.parent != null, distance));
        }

        candidates.Sort(CompareCandidates);
        shownLabels.Clear();
        // Labels drop to 20% opacity while the camera is dragging an item.
        float alpha = camera.dragItem != null ? 0.2f : 1f;
        // Labels are taken from the pool in order from index 0, following candidate order. Items
        // without a sprite use no slot, and the loop stops once the pool is full.
        for (int i = 0; i < candidates.Count && shownLabels.Count < labelPool.Count; i++)
        {
            Item item = candidates[i].Item;
            SpriteRenderer spriteRenderer = item.GetComponent<SpriteRenderer>();
            if (spriteRenderer == null || spriteRenderer.sprite == null)
            {
                continue;
            }

            ItemLabel label = labelPool[shownLabels.Count];
            label.gameObject.SetActive(true);
            label.SetItem(item);
            // Snaps to an eighth of a world unit. For example, x = 3.07 gives round(24.56) = 25,
            // so 3.125.
            Vector2 worldPosition = new Vector2(
                Mathf.Round(item.transform.position.x * 8f) / 8f,
                Mathf.Round(item.transform.position.y * 8f) / 8f);
            label.transform.position = worldCamera.WorldToScreenPoint(worldPosition);
            // The hovered flag tints the label gray for this frame and is then cleared.
            Color color = Utils.WithAlpha(label.hovered ? Color.gray : Color.white, alpha);
            label.image.color = color;
            label.icon.color = color;
            label.hovered = false;
            shownLabels.Add(label);
        }

        LayoutLabels();
    }

    private static void LayoutLabels()
    {
        // Labels are placed top to bottom, then left to right, so each one only moves relative to
        // labels already placed.
        shownLabels.Sort(CompareLabels);
        placedRects.Clear();
        for (int i = 0; i < shownLabels.Count; i++)
        {
            ItemLabel label = shownLabels[i];
            Vector2 position = label.rect.anchoredPosition;
            position.x = Mathf.Round(position.x);
            position.y = Mathf.Round(position.y);
            float minimumY = position.y - MaxRise;
            Rect rect = label.GetRect(position);
            bool collided;
            // The whole check repeats after any move, because dropping below one rect can land on
            // another one placed earlier.
            do
            {
                collided = false;
                for (int j = 0; j < placedRects.Count; j++)
                {
                    Rect placed = placedRects[j];
                    if (!rect.Overlaps(placed))
                    {
                        continue;
                    }

                    collided = true;
                    // Moves the label below the overlapped rect, leaving RowGap, but never lower
                    // than minimumY. With placed.yMin = 100 and a height of 20: 100 - 20 - 4 + 10
                    // = 86.
                    position.y = Mathf.Max(placed.yMin - rect.height - RowGap + rect.height * 0.5f, minimumY);
                    rect = label.GetRect(position);
                }
            }
            while (collided);

            label.rect.anchoredPosition = position;
            placedRects.Add(rect);
        }
    }

    /// <summary>
    /// Loose items sort before items with a parent, then nearer before farther. Instance IDs break
    /// ties, so equal distances sort the same way every frame.
    /// </summary>
    private static int CompareCandidates(ItemCandidate left, ItemCandidate right)
    {
        if (left.Contained != right.Contained)
        {
            return left.Contained ? 1 : -1;
        }

        int distance = left.Distance.CompareTo(right.Distance);
        if (distance != 0)
        {
            return distance;
        }

        return left.Item.GetInstanceID().CompareTo(right.Item.GetInstanceID());
    }

    /// <summary>
    /// Sorts by descending y, then ascending x, then by the referenced item's instance ID, with a
    /// missing item counted as 0.
    /// </summary>
    private static int CompareLabels(ItemLabel left, ItemLabel right)
    {
        Vector2 leftPosition = left.rect.anchoredPosition;
        Vector2 rightPosition = right.rect.anchoredPosition;
        int row = rightPosition.y.CompareTo(leftPosition.y);
        if (row != 0)
        {
            return row;
        }

        int column = leftPosition.x.CompareTo(rightPosition.x);
        if (column != 0)
        {
            return column;
        }

        return GetItemId(left).CompareTo(GetItemId(right));
    }

    private static int GetItemId(ItemLabel label)
    {
        return label.refItem != null ? label.refItem.GetInstanceID() : 0;
    }

    private readonly struct ItemCandidate
    {
        internal readonly Item Item;
        internal readonly bool Contained;
        internal readonly float Distance;

        internal ItemCandidate(Item item, bool contained, float distance)
        {
            Item = item;
            Contained = contained;
            Distance = distance;
        }
    }

    /// <summary>
    /// In toggle mode a key press flips the stored state; otherwise the view follows whether the
    /// key is held. The result is written back to the private field so the script's own state
    /// matches.
    /// </summary>
    private static bool UpdateDisplayState(AltHoverScript instance)
    {
        KeyCode key = KeyBinds.GetBind("altview");
        bool isActive = IsActiveField != null && (bool)IsActiveField.GetValue(instance);
        if (AltHoverScript.toggleActivated)
        {
            if (Input.GetKeyDown(key))
            {
                isActive = !isActive;
            }
        }
        else
        {
            isActive = Input.GetKey(key);
        }

        if (IsActiveField != null)
        {
            IsActiveField.SetValue(instance, isActive);
        }

        return isActive;
    }

    /// <summary>
    /// Returns the cached list while the same instance asks. A different instance triggers a fresh
    /// reflection read, which gives null if the value is not a List&lt;ItemLabel&gt;.
    /// </summary>
    private static List<ItemLabel> GetPool(AltHoverScript instance)
    {
        if (pool != null && poolInstance == instance && SpawnedLabelsField != null)
        {
            return pool;
        }

        pool = SpawnedLabelsField != null ? SpawnedLabelsField.GetValue(instance) as List<ItemLabel> : null;
        poolInstance = instance;
        return pool;
    }

    /// <summary>
    /// Looked up once. GetMask returns 0 when no layer has that name, and that 0 is cached like any
    /// other mask.
    /// </summary>
    private static int GetItemLayerMask()
    {
        if (itemLayerMask < 0)
        {
            itemLayerMask = LayerMask.GetMask("Item");
        }

        return itemLayerMask;
    }
}
