/*
 * Saves and restores loose item piles, tracked world objects (buildings and climbables) and grid
 * decals as compact Json.NET records with short keys, then rebuilds them on a freshly generated
 * map. On a new map, TagGenerated is run to give each tracked root a key; that key set is later
 * used by CaptureObjects to list which generated objects are gone, and by RestoreObjects to match
 * records back to live objects. Each restore first clears or claims what generation produced, then
 * reuses or instantiates objects from the records. State that has to be written later is queued on
 * a shared deferred list, which RunDeferred runs and empties and ClearDeferred discards. Per-type
 * field lists come from reflection and are cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using HarmonyLib;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace QoL_Unknown
{
    // Captures surviving *objects* rather than counters/flags: loose item piles and the
    // tracked world objects (buildings, climbables), tagged against the map they were
    // generated on, then re-attached to a freshly generated copy of it on the next load.
    internal static class InDepthSaveObjects
    {
        /// <summary>
        /// Every use goes through a null-conditional call, so while this is unset the warnings are
        /// simply dropped.
        /// </summary>
        internal static ManualLogSource Logger;

        // Script-defined fields that hold gameplay state on the tracked MonoBehaviours.
        private static readonly Dictionary<string, string[]> StateFields = new Dictionary<string, string[]>
        {
            { "TraderScript", new[] { "reputation", "hostility", "valueGiven", "totalValueGiven", "startedConvo", "didMove",
                                      "farEnoughToMove", "haggleAmount", "items", "collapsedCategories", "freeDressing",
                                      "freeAmount", "didHug", "didDeathMoodDebuff", "desiredPos", "MoveRange" } },
            { "MineScript", new[] { "pressed", "exploded" } },
            { "BearTrap", new[] { "activated" } },
            { "SpikeStabberScript", new[] { "activated" } },
            { "StalactiteDropper", new[] { "dropped" } },
            { "CosmeticDoor", new[] { "open", "progress" } },
            { "TurretScript", new[] { "heat", "open" } },
            { "DrillPod", new[] { "working" } },
            { "LifepodController", new[] { "heatState" } },
            { "ElderThornbackBehaviour", new[] { "stage" } },
            { "SpiderHandler", new[] { "stunTime" } },
            { "CorpseScript", new[] { "didComment" } },
            { "ColdPuffScript", new[] { "blown" } },
            { "PusSackScript", new[] { "broke" } }
        };

        /// <summary>
        /// Keyed by the component's runtime type. Empty arrays are cached too, so a component type
        /// with no saved state costs one dictionary lookup after its first visit.
        /// </summary>
        private static readonly Dictionary<Type, FieldInfo[]> fieldCache = new Dictionary<Type, FieldInfo[]>();

        // Types marked Saveable also contribute every field that carries a JsonProperty attribute.
        private static FieldInfo[] GetStateFields(Type type)
        {
            FieldInfo[] cached;
            if (fieldCache.TryGetValue(type, out cached))
            {
                return cached;
            }

            var fields = new List<FieldInfo>();

            // Walks from the concrete type up to, but not including, MonoBehaviour, so a subclass
            // of a listed script also gets that script's fields. The match is on the simple Name,
            // so a listed name matches in any namespace.
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                if (!StateFields.TryGetValue(t.Name, out string[] names))
                {
                    continue;
                }

                foreach (string name in names)
                {
                    // AccessTools.Field reads the field declared on this level, including
                    // non-public ones. A name that doesn't exist returns null and is skipped
                    // rather than throwing.
                    var field = AccessTools.Field(t, name);
                    // Stops duplicates when the same field is reached through more than one level
                    // or through the Saveable pass below.
                    if (field != null && !fields.Contains(field))
                    {
                        fields.Add(field);
                    }
                }
            }

            if (Attribute.GetCustomAttributes(type).Any(a => a is Saveable))
            {
                // Without DeclaredOnly, this returns this type's own fields of any access plus
                // public inherited fields. Private fields of base classes are not returned here,
                // so those count only if listed in StateFields.
                foreach (var field in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance))
                {
                    if (field.GetCustomAttribute<Newtonsoft.Json.JsonPropertyAttribute>() != null && !fields.Contains(field))
                    {
                        fields.Add(field);
                    }
                }
            }

            var result = fields.ToArray();
            // Stored even when empty, so the reflection walk runs once per type for the life of
            // the process.
            fieldCache[type] = result;
            return result;
        }

        /// <summary>
        /// Builds one object keyed by component type FullName, each holding field name to token. It
        /// returns null rather than an empty object when nothing was captured, so callers can leave
        /// their key out.
        /// </summary>
        private static JObject CaptureComponents(GameObject gameObject)
        {
            JObject components = null;

            foreach (Component component in gameObject.GetComponents<Component>())
            {
                // GetComponents can hand back null entries for components whose script is missing;
                // those are skipped.
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                FieldInfo[] fields = GetStateFields(type);
                if (fields.Length == 0)
                {
                    continue;
                }

                var state = new JObject();
                foreach (FieldInfo field in fields)
                {
                    // A null token means the codec could not represent the value. The field is
                    // then left out, and on restore it keeps whatever the prefab had.
                    JToken token = InDepthSaveCodec.ToToken(field.GetValue(component));
                    if (token != null)
                    {
                        state[field.Name] = token;
                    }
                }

                // A component whose fields all failed to convert contributes no entry at all.
                if (state.Count == 0)
                {
                    continue;
                }

                if (components == null)
                {
                    components = new JObject();
                }

                // Because the key is the type name, two components of the same type on one object
                // share one entry, and the later one's values are the ones kept.
                components[type.FullName] = state;
            }

            return components;
        }

        /// <summary>
        /// Sets fields from the record onto matching live components. Fields absent from the
        /// record, or failing TryFromToken, keep their current values. Record entries for types the
        /// object no longer has are ignored.
        /// </summary>
        private static void ApplyComponents(GameObject gameObject, JObject components)
        {
            if (gameObject == null || components == null)
            {
                return;
            }

            // Iterate the live components, not the record.
            foreach (Component component in gameObject.GetComponents<Component>())
            {
                if (component == null)
                {
                    continue;
                }

                Type type = component.GetType();
                // Component types without a saved entry are left as they are.
                if (!(components[type.FullName] is JObject state))
                {
                    continue;
                }

                foreach (FieldInfo field in GetStateFields(type))
                {
                    // state[field.Name] may be null when the field was omitted at capture;
                    // TryFromToken is then relied on to report failure, so nothing is written.
                    if (InDepthSaveCodec.TryFromToken(state[field.Name], field.FieldType, out object value))
                    {
                        field.SetValue(component, value);
                    }
                }
            }
        }

        /// <summary>
        /// An item is loose when it has an id and sits either at the scene root or directly under
        /// an object named DOSPAWN. Items parented to a container or to anything else are excluded
        /// here and are saved through their parent's ch list instead.
        /// </summary>
        private static bool IsLooseItem(Item item)
        {
            if (item == null || string.IsNullOrEmpty(item.id))
            {
                return false;
            }

            Transform parent = item.transform.parent;
            return parent == null || parent.name == "DOSPAWN";
        }

        // ------------------------------------------------------------ player items

        public static JArray CaptureItems()
        {
            // Only loose items become top-level records; each one carries its nested contents
            // recursively.
            var items = new JArray();

            foreach (Item item in UnityEngine.Object.FindObjectsOfType<Item>())
            {
                if (IsLooseItem(item))
                {
                    items.Add(CaptureItem(item, true));
                }
            }

            return items;
        }

        // Items nested inside a container are stored in `ch` rather than positioned
        // in the world, so a backpack's contents survive intact.
        internal static JObject CaptureItem(Item item, bool root)
        {
            // Optional keys below are written only when they differ from the defaults SpawnItem
            // applies, so a plain item record holds just id, c, p and r.
            var record = new JObject
            {
                ["id"] = item.id,
                ["c"] = item.condition
            };

            // Nested records carry no position or rotation, because SpawnItem places children at
            // their parent's position.
            if (root)
            {
                record["p"] = InDepthSaveCodec.Vec(item.transform.position);
                record["r"] = InDepthSaveCodec.Round(item.transform.eulerAngles.z);
            }

            if (item.favourited)
            {
                record["f"] = true;
            }

            if (!string.IsNullOrEmpty(item.label))
            {
                record["l"] = InDepthSaveCodec.EscapeText(item.label);
            }

            if (item.colorSwatch != 0)
            {
                record["sw"] = item.colorSwatch;
            }

            // A result of zero means no custom swatch pack is attached, and no key is written.
            int packId = CustomSwatches.GetTagId(item);
            if (packId != 0)
            {
                record["csw"] = packId;
            }

            if (item.isWet)
            {
                // Item.wetTime is a Time.time stamp, so store the drying time still owed
                // and convert it back on restore.
                record["w"] = InDepthSaveCodec.Round(120f - (Time.time - item.wetTime));
            }

            // Only the presence of ItemLock is recorded; SpawnItem adds a fresh ItemLock with no
            // copied settings.
            if (item.GetComponent<ItemLock>() != null)
            {
                record["lk"] = true;
            }

            JObject components = CaptureComponents(item.gameObject);
            if (components != null)
            {
                record["cm"] = components;
            }

            JObject customData = InDepthSaveCompat.CaptureCustomData(item);
            if (customData != null)
            {
                record["cu"] = customData;
            }

            JArray children = null;

            // Only direct children that have an Item with a non-empty id are saved. Deeper nesting
            // is covered because each child's own CaptureItem repeats this walk.
            foreach (Transform child in item.transform)
            {
                if (child.TryGetComponent<Item>(out Item nested) && !string.IsNullOrEmpty(nested.id))
                {
                    if (children == null)
                    {
                        children = new JArray();
                    }

                    children.Add(CaptureItem(nested, false));
                }
            }

            if (children != null)
            {
                record["ch"] = children;
            }

            return record;
        }

        // The chip the world generator refers to, if any.
        public static Item GeneratedChip(WorldGeneration world)
        {
            // ChipField is null if the reflected field was not found, and then no chip is
            // reported.
            Transform chip = ChipField?.GetValue(world) as Transform;
            if (chip != null)
            {
                return chip.GetComponent<Item>();
            }

            return null;
        }

        // Points the generator's chip reference and the camera's chip indicator at the
        // player's locked chip, or at nothing when there is none.
        public static void RebindChip(WorldGeneration world, Item generated)
        {
            // Nothing changes when there is no generated chip or when the reflected field or
            // camera is unavailable.
            if (generated == null || ChipField == null || PlayerCamera.main == null)
            {
                return;
            }

            string chipId = generated.id;
            // Looks for a loose, locked item with the chip's id other than the generated one.
            // FindObjectsOfType has no defined order, so with several candidates the one picked is
            // not predictable.
            Item player = UnityEngine.Object.FindObjectsOfType<Item>()
                .FirstOrDefault(item => item != generated && item.id == chipId
                    && IsLooseItem(item) && item.GetComponent<ItemLock>() != null);

            // Clears the generator's reference when no player chip is found, so it no longer
            // points at the generated chip.
            ChipField.SetValue(world, player != null ? player.transform : null);
            // The indicator gets a position only on merc runs; in every other case it is given
            // null.
            PlayerCamera.main.SetChipIndicatorPos(player != null && world.isMercRun
                ? (Vector2?)player.transform.position : null);
        }

        /// <summary>
        /// Runs in two passes. First it clears the generated loose items, keeping only those in
        /// playerItems by moving them onto the player body. Then it spawns every saved record.
        /// </summary>
        public static void RestoreItems(JArray items, HashSet<Item> playerItems)
        {
            // With no camera or body, the first branch never applies, so even items in playerItems
            // are destroyed.
            Body body = PlayerCamera.main != null ? PlayerCamera.main.body : null;

            foreach (Item existing in UnityEngine.Object.FindObjectsOfType<Item>())
            {
                if (!IsLooseItem(existing))
                {
                    continue;
                }

                // Kept items are stacked at the body with their velocity zeroed, and each one logs
                // a warning.
                if (body != null && playerItems.Contains(existing))
                {
                    existing.transform.position = body.transform.position;
                    if (existing.rb != null)
                    {
                        existing.rb.velocity = Vector2.zero;
                    }

                    Logger?.LogWarning("Player stats changed, or save edited?");
                }
                else
                {
                    // Unity carries out Destroy at the end of the frame. This loop runs before any
                    // spawning, so newly spawned items are never caught by it.
                    UnityEngine.Object.Destroy(existing.gameObject);
                }
            }

            // A null array means the loose items were cleared but nothing is respawned.
            if (items == null)
            {
                return;
            }

            // Shared with SpawnItem by ref, so failed nested children are added to the same total
            // as failed top-level records.
            int missing = 0;

            foreach (JToken token in items)
            {
                if (token is not JObject record)
                {
                    continue;
                }

                Vector2 position = InDepthSaveCodec.ToVec(record["p"]);
                // A missing rotation falls back to zero; a missing position is whatever ToVec
                // returns for null.
                float rotation = record["r"]?.Value<float>() ?? 0f;

                if (SpawnItem(record, position, rotation, ref missing) == null)
                {
                    missing++;
                }
            }

            if (missing > 0)
            {
                Logger?.LogWarning(string.Format("[InDepthSave] {0} saved item(s) could not be respawned (missing prefab).", missing));
            }
        }

        /// <summary>
        /// Instantiates the prefab for the record's id and applies its saved fields. It returns
        /// null when the prefab can't be loaded or has no Item; the caller then counts the record
        /// as missing.
        /// </summary>
        internal static Item SpawnItem(JObject record, Vector2 position, float rotation, ref int missing)
        {
            GameObject prefab = InDepthSaveCompat.LoadPrefab(record["id"]?.Value<string>());
            if (prefab == null)
            {
                return null;
            }

            GameObject gameObject = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, 0f, rotation));
            if (!gameObject.TryGetComponent(out Item item))
            {
                // The stray instance is destroyed so a prefab without an Item leaves nothing
                // behind.
                UnityEngine.Object.Destroy(gameObject);
                return null;
            }

            // These defaults mirror what CaptureItem leaves out: condition 1, not favourited,
            // swatch 0.
            item.condition = record["c"]?.Value<float>() ?? 1f;
            item.favourited = record["f"]?.Value<bool>() ?? false;
            item.label = InDepthSaveCodec.UnescapeText(record["l"]?.Value<string>());
            item.colorSwatch = record["sw"]?.Value<int>() ?? 0;

            int packId = record["csw"]?.Value<int>() ?? 0;
            if (packId != 0)
            {
                CustomSwatches.Assign(item, packId);
            }

            // Component fields are applied at once, unlike the drying clock, which waits on the
            // deferred queue.
            ApplyComponents(gameObject, record["cm"] as JObject);
            InDepthSaveCompat.ApplyCustomData(item, record["cu"] as JObject);

            if (record["lk"]?.Value<bool>() ?? false)
            {
                gameObject.AddComponent<ItemLock>();
            }

            // The drying clock is set through the deferred queue.
            float wet = record["w"]?.Value<float>() ?? 0f;
            // A zero or negative value, or no w key, leaves the item's wet state as the prefab has
            // it.
            if (wet > 0f)
            {
                deferred.Add(() =>
                {
                    if (item != null)
                    {
                        // Inverts the capture formula. With 80 owed and Time.time 5, wetTime
                        // becomes 5 - 40 = -35, so 40 of the 120 seconds count as already elapsed.
                        // The item check uses Unity's null test, so an item destroyed before the
                        // queue runs is skipped.
                        item.wetTime = Time.time - (120f - wet);
                    }
                });
            }

            if (record["ch"] is JArray children)
            {
                // When the spawned object has no Container, its children are still spawned at its
                // position but stay loose and unparented.
                var container = gameObject.GetComponent<Container>();
                foreach (JToken token in children)
                {
                    if (token is not JObject childRecord)
                    {
                        continue;
                    }

                    // Children spawn at the parent's position with zero rotation, and Nest then
                    // places and turns them.
                    Item child = SpawnItem(childRecord, position, 0f, ref missing);
                    if (child == null)
                    {
                        missing++;
                    }
                    else if (container != null)
                    {
                        Nest(container, child);
                    }
                }
            }

            return item;
        }

        // Re-parents an item into a container's transform and sets its visibility,
        // without going through Container.Insert itself.
        private static void Nest(Container container, Item item)
        {
            // Physics is switched off so the nested item stays at the container instead of falling
            // away from it.
            item.transform.SetParent(container.transform);
            if (item.rb != null)
            {
                item.rb.simulated = false;
            }

            item.transform.position = container.transform.position;

            var itemRenderer = item.GetComponent<SpriteRenderer>();
            if (itemRenderer != null)
            {
                // The item sprite shows only when the container shows its items. Visible items
                // then take the container's sorting order and a 180 degree local turn.
                itemRenderer.enabled = container.itemsVisible;
                if (container.itemsVisible)
                {
                    var containerRenderer = container.GetComponent<SpriteRenderer>();
                    if (containerRenderer != null)
                    {
                        itemRenderer.sortingOrder = containerRenderer.sortingOrder;
                    }

                    item.transform.localEulerAngles = new Vector3(0f, 0f, 180f);
                }
            }

            if (item.TryGetComponent(out Wearable wearable))
            {
                // Clears the sprites a wearable item would show.
                wearable.ClearSprites();
            }

            // The second argument is true when the container hides its items, so the light call
            // follows the same visibility switch as the renderer above.
            Container.UpdateItemLight(item.gameObject, !container.itemsVisible);
        }

        // ------------------------------------------------------------ world objects

        private const string CloneSuffix = "(Clone)";

        /// <summary>
        /// Cuts the name at the first "(Clone)" and trims whitespace, so "Ladder (Clone)" and
        /// "Ladder(Clone)(Clone)" both give "Ladder". Names without the suffix are only trimmed.
        /// </summary>
        private static string PrefabName(GameObject gameObject)
        {
            string name = gameObject.name;
            int index = name.IndexOf(CloneSuffix, StringComparison.Ordinal);
            return (index >= 0 ? name.Substring(0, index) : name).Trim();
        }

        /// <summary>
        /// Gathers every BuildingEntity and every registered climbable. The HashSet holds an object
        /// with both only once.
        /// </summary>
        private static List<GameObject> CollectTracked()
        {
            var tracked = new HashSet<GameObject>();

            foreach (BuildingEntity entity in UnityEngine.Object.FindObjectsOfType<BuildingEntity>())
            {
                if (entity != null)
                {
                    tracked.Add(entity.gameObject);
                }
            }

            if (Climbable.allClimbables != null)
            {
                foreach (Climbable climb in Climbable.allClimbables)
                {
                    if (climb != null)
                    {
                        tracked.Add(climb.gameObject);
                    }
                }
            }

            var roots = new List<GameObject>();
            foreach (GameObject gameObject in tracked)
            {
                // Only the top-level tracked object of a hierarchy is saved.
                bool nested = false;
                // Any tracked ancestor, however far up, marks this object as nested, so only the
                // outermost tracked object is saved and its children come back with it.
                for (Transform parent = gameObject.transform.parent; parent != null; parent = parent.parent)
                {
                    if (tracked.Contains(parent.gameObject))
                    {
                        nested = true;
                        break;
                    }
                }

                if (!nested)
                {
                    roots.Add(gameObject);
                }
            }

            // Objects that InDepthSaveCompat.IsCustomBuilding accepts are dropped, so every caller
            // of this list skips them.
            roots.RemoveAll(InDepthSaveCompat.IsCustomBuilding);

            return roots;
        }

        /// <summary>
        /// Clears the given set and refills it with one key per tracked root, overwriting any key
        /// an object already carried. The same set is later passed to CaptureObjects.
        /// </summary>
        public static void TagGenerated(HashSet<string> keys)
        {
            keys.Clear();

            // Tagged by prefab name plus an index in position order.
            foreach (var group in CollectTracked().GroupBy(PrefabName))
            {
                int index = 0;
                // The first two sort keys round to half-unit steps, so objects in the same
                // half-unit cell tie and fall through to exact x, then exact y. For example, two
                // Ladders at x 1.0 and 3.1 round to 2 and 6, so the one at 1.0 becomes Ladder#0.
                foreach (GameObject gameObject in group
                    .OrderBy(g => Mathf.Round(g.transform.position.x * 2))
                    .ThenBy(g => Mathf.Round(g.transform.position.y * 2))
                    .ThenBy(g => g.transform.position.x)
                    .ThenBy(g => g.transform.position.y))
                {
                    // Reuses an existing tag component instead of stacking a second one.
                    InDepthSaveTag tag = gameObject.GetComponent<InDepthSaveTag>()
                        ?? gameObject.AddComponent<InDepthSaveTag>();

                    tag.key = group.Key + "#" + index++;
                    keys.Add(tag.key);
                }
            }
        }

        /// <summary>
        /// Records every tracked root with its transform and state. Through removed, it reports
        /// which generated keys no longer have a live object. Objects created after tagging carry
        /// no tag, so their records have no k.
        /// </summary>
        public static JArray CaptureObjects(HashSet<string> generatedKeys, out JArray removed)
        {
            var objects = new JArray();
            var present = new HashSet<string>();

            foreach (GameObject gameObject in CollectTracked())
            {
                var record = new JObject
                {
                    ["n"] = PrefabName(gameObject),
                    ["p"] = InDepthSaveCodec.Vec(gameObject.transform.position),
                    ["r"] = InDepthSaveCodec.Round(gameObject.transform.eulerAngles.z),
                    ["s"] = InDepthSaveCodec.Vec(gameObject.transform.localScale)
                };

                var tag = gameObject.GetComponent<InDepthSaveTag>();
                if (tag != null && !string.IsNullOrEmpty(tag.key))
                {
                    record["k"] = tag.key;
                    present.Add(tag.key);
                }

                if (gameObject.TryGetComponent(out BuildingEntity entity))
                {
                    record["h"] = (float)HealthField.GetValue(entity);
                    // The anchor block is stored as an [x, y] pair of ints and read back into a
                    // Vector2Int.
                    record["b"] = new JArray(entity.blockPlacedOn.x, entity.blockPlacedOn.y);
                }

                JObject components = CaptureComponents(gameObject);
                if (components != null)
                {
                    record["c"] = components;
                }

                if (gameObject.TryGetComponent(out LifepodController lifepod) && lifepod.shower != null && lifepod.shower.activated)
                {
                    record["sh"] = true;
                }

                if (gameObject.TryGetComponent(out CorpseScript corpse) && gameObject.TryGetComponent(out SpriteRenderer corpseRenderer))
                {
                    // Stores the current sprite's index in startSprites, or -1 when the sprite
                    // isn't one of them, along with flipX. On restore, out-of-range indices leave
                    // the sprite alone.
                    record["cs"] = new JArray(Array.IndexOf(corpse.startSprites, corpseRenderer.sprite), corpseRenderer.flipX);
                }

                if (gameObject.TryGetComponent(out Climbable climb))
                {
                    // Climbable records hold downwards velocity, path points, first child scale,
                    // and renderer size, colour and flip. The visual parts are applied only to
                    // newly spawned objects.
                    var climbRecord = new JObject { ["dv"] = climb.downwardsVelocity };

                    if (climb.points != null)
                    {
                        climbRecord["pts"] = new JArray(climb.points.Select(p => (object)InDepthSaveCodec.Vec(p)).ToArray());
                    }

                    if (gameObject.transform.childCount > 0)
                    {
                        climbRecord["c0"] = InDepthSaveCodec.Vec(gameObject.transform.GetChild(0).localScale);
                    }

                    if (gameObject.TryGetComponent(out SpriteRenderer climbRenderer))
                    {
                        climbRecord["sz"] = InDepthSaveCodec.Vec(climbRenderer.size);
                        climbRecord["col"] = InDepthSaveCodec.ToToken(climbRenderer.color);
                        climbRecord["fx"] = climbRenderer.flipX;
                    }

                    record["cl"] = climbRecord;
                }

                objects.Add(record);
            }

            // A key tagged on generation but missing now means that object was destroyed or
            // absorbed since; these keys are destroyed again on a matched restore.
            removed = new JArray(generatedKeys.Where(k => !present.Contains(k)).Cast<object>().ToArray());
            return objects;
        }

        /// <summary>
        /// Returns the prefab only when it has a BuildingEntity or a Climbable, so only those kinds
        /// are respawned or count as replaceable.
        /// </summary>
        private static GameObject LoadRespawnable(string name)
        {
            GameObject prefab = InDepthSaveCompat.LoadPrefab(name);
            return prefab != null && (prefab.GetComponent<BuildingEntity>() != null
                || prefab.GetComponent<Climbable>() != null) ? prefab : null;
        }

        /// <summary>
        /// Takes the closest unclaimed object with the same prefab name within squared distance
        /// 2.25, which is 1.5 units. An object 1.2 away (1.44) qualifies; one 1.6 away (2.56) does
        /// not. The &lt;= comparison lets a later candidate at equal distance win. The winner is
        /// removed from the list, so it can be claimed only once.
        /// </summary>
        private static GameObject ClaimNearest(List<GameObject> unclaimed, string name, Vector2 position)
        {
            int best = -1;
            float bestDistance = 2.25f;

            for (int i = 0; i < unclaimed.Count; i++)
            {
                GameObject candidate = unclaimed[i];
                if (candidate == null || PrefabName(candidate) != name)
                {
                    continue;
                }

                float distance = ((Vector2)candidate.transform.position - position).sqrMagnitude;
                if (distance <= bestDistance)
                {
                    best = i;
                    bestDistance = distance;
                }
            }

            if (best < 0)
            {
                return null;
            }

            GameObject claimed = unclaimed[best];
            unclaimed.RemoveAt(best);
            return claimed;
        }

        /// <summary>
        /// In matched mode, generated objects are found by exact key. Otherwise the tagged objects
        /// form a pool that keyed records claim by name and distance. Records with no match are
        /// instantiated from their prefab, and live state is applied later through the deferred
        /// queue.
        /// </summary>
        public static void RestoreObjects(JArray objects, JArray removed, bool matched)
        {
            var existing = new Dictionary<string, GameObject>();
            var unclaimed = new List<GameObject>();

            foreach (GameObject gameObject in CollectTracked())
            {
                var tag = gameObject.GetComponent<InDepthSaveTag>();
                if (tag == null || string.IsNullOrEmpty(tag.key))
                {
                    // Untagged tracked objects are never matched, claimed or destroyed by this
                    // method.
                    continue;
                }

                if (matched)
                {
                    // If two objects share a key, the later one replaces the earlier in the map.
                    existing[tag.key] = gameObject;
                }
                else
                {
                    unclaimed.Add(gameObject);
                }
            }

            // Generated objects that were gone when the save was taken are removed again.
            if (matched && removed != null)
            {
                foreach (JToken token in removed)
                {
                    string key = token.Value<string>();
                    if (key != null && existing.TryGetValue(key, out GameObject gameObject))
                    {
                        // Taking the key out of the map means a record with that key would spawn a
                        // new object instead of reusing the doomed one.
                        existing.Remove(key);
                        UnityEngine.Object.Destroy(gameObject);
                    }
                }
            }

            int missing = 0;

            foreach (JToken token in objects ?? new JArray())
            {
                if (token is not JObject record)
                {
                    continue;
                }

                Vector2 position = InDepthSaveCodec.ToVec(record["p"]);
                float rotation = record["r"]?.Value<float>() ?? 0f;
                string key = record["k"]?.Value<string>();
                string name = record["n"]?.Value<string>();

                GameObject gameObject = null;

                // A matched record without a key, or whose key has no live object, falls through
                // to spawning.
                if (matched)
                {
                    if (key != null)
                    {
                        existing.TryGetValue(key, out gameObject);
                    }
                }
                else if (key != null && name != null)
                {
                    // Only records that were generated, and so have a key, may claim an existing
                    // object; records without a key always spawn anew.
                    gameObject = ClaimNearest(unclaimed, name, position);
                }

                bool isNew = false;

                if (gameObject == null)
                {
                    GameObject prefab = LoadRespawnable(name);
                    if (prefab == null)
                    {
                        missing++;
                        continue;
                    }

                    // Spawned objects take the saved position and rotation directly, and their
                    // climbable visuals are applied here.
                    gameObject = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, 0f, rotation));
                    isNew = true;

                    ApplyClimbableVisuals(gameObject, record["cl"] as JObject);
                }
                else
                {
                    Vector2 offset = (Vector2)gameObject.transform.position - position;
                    // The threshold 0.0025 is squared, which is 0.05 units. Smaller drift is left
                    // alone; larger drift moves the object to the saved x and y, keeping its z,
                    // and resets its rotation.
                    if (offset.sqrMagnitude > 0.0025f)
                    {
                        Vector3 oldPosition = gameObject.transform.position;
                        gameObject.transform.position = new Vector3(position.x, position.y, oldPosition.z);
                        gameObject.transform.rotation = Quaternion.Euler(0f, 0f, rotation);

                        // Non-static bodies lose their velocity so a moved object doesn't keep
                        // moving from where generation left it.
                        if (gameObject.TryGetComponent(out Rigidbody2D body) && body.bodyType != RigidbodyType2D.Static)
                        {
                            body.velocity = Vector2.zero;
                            body.angularVelocity = 0f;
                        }
                    }
                }

                // Only x and y scale are restored; z keeps the current value.
                if (record["s"] is JArray scale && scale.Count >= 2)
                {
                    var oldScale = gameObject.transform.localScale;
                    gameObject.transform.localScale = new Vector3(scale[0].Value<float>(), scale[1].Value<float>(), oldScale.z);
                }

                GameObject target = gameObject;
                bool spawned = isNew;

                // Health, anchor, fields and sprites are set when RunDeferred runs, with spawned
                // recording whether the object was newly instantiated.
                deferred.Add(() => ApplyObjectState(target, record, spawned));
            }

            // In matched mode this list is empty. In unmatched mode it holds generated objects no
            // record claimed; those whose prefab passes LoadRespawnable are removed, and the rest
            // stay.
            foreach (GameObject gameObject in unclaimed)
            {
                // Unclaimed objects that have a respawnable prefab are destroyed;
                // anything else is left untouched.
                if (gameObject != null && LoadRespawnable(PrefabName(gameObject)) != null)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }

            if (missing > 0)
            {
                Logger?.LogWarning(string.Format("[InDepthSave] {0} saved object(s) could not be respawned (not a loadable prefab).", missing));
            }
        }

        /// <summary>
        /// Copies the saved renderer size, colour and flip, and the first child's scale. Any key
        /// that is missing or fails to convert keeps the prefab value.
        /// </summary>
        private static void ApplyClimbableVisuals(GameObject gameObject, JObject climb)
        {
            if (climb == null)
            {
                return;
            }

            if (gameObject.TryGetComponent(out SpriteRenderer renderer))
            {
                if (climb["sz"] is JArray)
                {
                    renderer.size = InDepthSaveCodec.ToVec(climb["sz"]);
                }

                if (InDepthSaveCodec.TryFromToken(climb["col"], typeof(Color), out object color))
                {
                    renderer.color = (Color)color;
                }

                renderer.flipX = climb["fx"]?.Value<bool>() ?? renderer.flipX;
            }

            if (climb["c0"] is JArray && gameObject.transform.childCount > 0)
            {
                Vector2 scale = InDepthSaveCodec.ToVec(climb["c0"]);
                // The child's z scale is set to 1 rather than kept.
                gameObject.transform.GetChild(0).localScale = new Vector3(scale.x, scale.y, 1f);
            }
        }

        /// <summary>
        /// Runs from the deferred queue. The target may have been destroyed by then, and the Unity
        /// null check skips it.
        /// </summary>
        private static void ApplyObjectState(GameObject gameObject, JObject record, bool spawned)
        {
            if (gameObject == null)
            {
                return;
            }

            if (gameObject.TryGetComponent(out BuildingEntity entity))
            {
                if (record["h"] != null)
                {
                    // Health is a non-public field, so it is written through the reflected
                    // HealthField.
                    HealthField.SetValue(entity, record["h"].Value<float>());
                }

                if (record["b"] is JArray block && block.Count >= 2)
                {
                    entity.blockPlacedOn = new Vector2Int(block[0].Value<int>(), block[1].Value<int>());
                }

                // Only newly spawned buildings that need ground get a seating check; reused ones
                // keep their generated seating.
                if (spawned && entity.requireGround)
                {
                    ListenForSeating(entity);
                }
            }

            // Field state goes in before the sprite fix-ups below, because those read restored
            // flags such as blown, broke and heatState.
            ApplyComponents(gameObject, record["c"] as JObject);

            if (gameObject.TryGetComponent(out ColdPuffScript coldPuff) && coldPuff.blown)
            {
                if (coldPuff.openSprite != null && gameObject.TryGetComponent(out SpriteRenderer coldPuffRenderer))
                {
                    coldPuffRenderer.sprite = coldPuff.openSprite;
                }

                if (entity != null)
                {
                    // A blown cold puff also gets the alternate localized building description.
                    entity.description = Locale.GetBuilding("coldpuffdsc2");
                }
            }

            // The broke flag is read through reflection, and this whole branch is skipped if that
            // field was not found.
            if (gameObject.TryGetComponent(out PusSackScript pusSack)
                && PusSackBrokeField != null
                && (bool)PusSackBrokeField.GetValue(pusSack) && pusSack.breakSprite != null
                && gameObject.TryGetComponent(out SpriteRenderer pusSackRenderer))
            {
                pusSackRenderer.sprite = pusSack.breakSprite;
            }

            if (gameObject.TryGetComponent(out LifepodController lifepod))
            {
                // Steps the heat state back and toggles it forward again, so the
                // saved state is reached through ToggleHeatState.
                int target = lifepod.heatState;
                // Sets the state one step behind modulo 3 before toggling, so a saved 0 becomes 2
                // first, and a saved 2 becomes 1.
                lifepod.heatState = (target + 2) % 3;
                lifepod.ToggleHeatState();

                // A saved active shower is switched back on and its disinfect sprite is set to the
                // lifepod's off colour.
                if ((record["sh"]?.Value<bool>() ?? false) && lifepod.shower != null)
                {
                    lifepod.shower.activated = true;
                    if (lifepod.disinfectSprite != null)
                    {
                        lifepod.disinfectSprite.color = lifepod.offColor;
                    }
                }
            }

            if (record["cs"] is JArray corpseState && corpseState.Count >= 2
                && gameObject.TryGetComponent(out CorpseScript corpse)
                && gameObject.TryGetComponent(out SpriteRenderer corpseRenderer))
            {
                int index = corpseState[0].Value<int>();
                if (corpse.startSprites != null && index >= 0 && index < corpse.startSprites.Length)
                {
                    corpseRenderer.sprite = corpse.startSprites[index];
                }

                corpseRenderer.flipX = corpseState[1].Value<bool>();
            }

            if (record["cl"] is JObject climbRecord && gameObject.TryGetComponent(out Climbable climb))
            {
                // A missing dv keeps the current downwards velocity.
                climb.downwardsVelocity = climbRecord["dv"]?.Value<float>() ?? climb.downwardsVelocity;

                if (climbRecord["pts"] is JArray raw)
                {
                    // The saved path replaces the current points, and CalculateTotalLength is
                    // called again so the length matches the new path.
                    climb.points = raw.Select(p => InDepthSaveCodec.ToVec(p)).ToList();
                    climb.CalculateTotalLength();
                }
            }
        }

        // Re-checks seating for a respawned building once its chunk is updated.
        private static void ListenForSeating(BuildingEntity entity)
        {
            // Without a world or a chunk-event grid, no listener is added.
            WorldGeneration world = WorldGeneration.world;
            if (world == null || world.ChunkUpdated == null)
            {
                return;
            }

            // Integer division maps the anchor block to its chunk cell; indices outside the
            // ChunkUpdated grid are skipped below.
            int chunkX = entity.blockPlacedOn.x / WorldGeneration.CHUNKSIZE;
            int chunkY = entity.blockPlacedOn.y / WorldGeneration.CHUNKSIZE;

            if (chunkX < 0 || chunkY < 0 || chunkX >= world.ChunkUpdated.GetLength(0) || chunkY >= world.ChunkUpdated.GetLength(1))
            {
                return;
            }

            // A null event in that cell is skipped. Each call adds another CheckSeating listener.
            world.ChunkUpdated[chunkX, chunkY]?.AddListener(entity.CheckSeating);
        }

        // ---------------------------------------------------------------- decals

        private static readonly string[] DecalNames = { "blastmark", "wallholes" };

        /// <summary>
        /// Searches only two levels: the layers directly under worldGrid and their direct children,
        /// matching the name with any clone suffix removed.
        /// </summary>
        private static IEnumerable<Transform> FindDecals(WorldGeneration world)
        {
            if (world.worldGrid == null)
            {
                yield break;
            }

            foreach (Transform layer in world.worldGrid.transform)
            {
                foreach (Transform child in layer)
                {
                    if (Array.IndexOf(DecalNames, PrefabName(child.gameObject)) >= 0)
                    {
                        yield return child;
                    }
                }
            }
        }

        /// <summary>
        /// Each decal is a six-element array: name, x, y, z rotation, x scale, y scale.
        /// </summary>
        public static JArray CaptureDecals(WorldGeneration world)
        {
            var decals = new JArray();

            foreach (Transform child in FindDecals(world))
            {
                decals.Add(new JArray(
                    PrefabName(child.gameObject), InDepthSaveCodec.Round(child.position.x), InDepthSaveCodec.Round(child.position.y),
                    InDepthSaveCodec.Round(child.eulerAngles.z), InDepthSaveCodec.Round(child.localScale.x), InDepthSaveCodec.Round(child.localScale.y)));
            }

            return decals;
        }

        /// <summary>
        /// When there is nothing to restore or the chunk lookup is unavailable, the generated
        /// decals stay as they are. Otherwise they are all removed, and the saved ones are rebuilt.
        /// </summary>
        public static void RestoreDecals(WorldGeneration world, JArray decals)
        {
            if (decals == null || ClosestChunkMethod == null)
            {
                return;
            }

            // The matches are collected into a list before any are destroyed, so the hierarchy is
            // not walked while the loop changes it.
            foreach (Transform child in FindDecals(world).ToList())
            {
                UnityEngine.Object.Destroy(child.gameObject);
            }

            foreach (JToken token in decals)
            {
                // Entries that aren't arrays or have fewer than six elements are skipped.
                if (token is not JArray entry || entry.Count < 6)
                {
                    continue;
                }

                // Decals are loaded by name from the Resources folder Special; a name with no
                // prefab is skipped.
                GameObject prefab = Resources.Load<GameObject>("Special/" + entry[0].Value<string>());
                if (prefab == null)
                {
                    continue;
                }

                var position = new Vector2(entry[1].Value<float>(), entry[2].Value<float>());

                // Restored decals are parented to the chunk closest to them.
                var parent = ClosestChunkMethod.Invoke(world, new object[] { world.WorldToBlockPos(position) }) as Component;
                // Without a chunk to parent to, the decal is not created.
                if (parent == null)
                {
                    continue;
                }

                GameObject decal = UnityEngine.Object.Instantiate(prefab, position, Quaternion.Euler(0f, 0f, entry[3].Value<float>()), parent.transform);
                // z scale is fixed at 1.
                decal.transform.localScale = new Vector3(entry[4].Value<float>(), entry[5].Value<float>(), 1f);
            }
        }

        // ---------------------------------------------------------- deferred state

        private static readonly FieldInfo HealthField = AccessTools.Field(typeof(BuildingEntity), "_health");
        /// <summary>
        /// These members are resolved once, when the class is first used, and are null if the
        /// member is not found; ChipField, PusSackBrokeField and ClosestChunkMethod are
        /// null-checked before use.
        /// </summary>
        private static readonly FieldInfo ChipField = AccessTools.Field(typeof(WorldGeneration), "chip");
        private static readonly FieldInfo PusSackBrokeField = AccessTools.Field(typeof(PusSackScript), "broke");
        private static readonly MethodInfo ClosestChunkMethod = AccessTools.Method(typeof(WorldGeneration), "GetClosestChunk", new[] { typeof(Vector2Int) });

        /// <summary>
        /// Filled by SpawnItem and RestoreObjects and emptied by RunDeferred or ClearDeferred.
        /// </summary>
        private static readonly List<Action> deferred = new List<Action>();

        /// <summary>
        /// Runs a snapshot and clears the list first, so actions queued while running wait for the
        /// next call. A throwing action is logged, and the rest still run.
        /// </summary>
        public static void RunDeferred()
        {
            Action[] actions = deferred.ToArray();
            deferred.Clear();

            foreach (Action action in actions)
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    Logger?.LogWarning("[InDepthSave] Failed to restore saved state on an object: " + e.Message);
                }
            }
        }

        public static void ClearDeferred()
        {
            // Drops queued state without applying it, so nothing from an abandoned restore reaches
            // later objects.
            deferred.Clear();
        }
    }
}
