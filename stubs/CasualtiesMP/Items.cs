// Stand-in for the multiplayer plug-in's item sync, its patch classes' state, the sound-cannon tracker and the
// craft protocol (Together.ItemSync, NetObjectRegistry, CraftCommit, ...): only the members looked up by name.
using System.Collections.Generic;
using System.IO;
using HarmonyLib;
using System.Linq;
using System.Reflection;
using LiteNetLib;
using UnityEngine;
using UnityEngine.UI;

namespace Together
{
    public class SyncInfo
    {
        public ushort syncId;
        public GameObject gameObject;
        public float ignoreUntil;

        /// <summary>Ignores the item's echoed state until a round trip could have come back.</summary>
        public void SetIgnoreTimeForRoundTrip()
        {
            ignoreUntil = Time.realtimeSinceStartup + 0.5f + ClientMain.LOCAL_PING / 1000f;
        }
    }

    public class InvState
    {
        public List<string> itemIds = new List<string>();
    }

    public static class ItemSync
    {
        public static HashSet<SyncInfo> ItemContainerChanged = new HashSet<SyncInfo>();
        private static InvState Client_last_inventory_state;

        public static InvState RecordInvState(Body body)
        {
            return new InvState { itemIds = body.GetComponentsInChildren<Item>(true).Select(i => i.id).ToList() };
        }

        public static bool TryGetSyncInfo(Item item, out SyncInfo info)
        {
            return NetObjectRegistry.TryGet(item.gameObject, out info);
        }
    }

    public static class NetObjectRegistry
    {
        private static readonly Dictionary<GameObject, SyncInfo> registry = new Dictionary<GameObject, SyncInfo>();
        private static ushort nextId = 1;

        /// <summary>Stand-in only: the objects a client asked the host to create.</summary>
        public static readonly List<GameObject> ClientCreated = new List<GameObject>();

        internal static bool TryGet(GameObject go, out SyncInfo info)
        {
            info = null;
            return go != null && registry.TryGetValue(go, out info) && go != null;
        }

        public static bool TryGetSyncInfoOrRegister(Component component, out SyncInfo info)
        {
            if (TryGet(component.gameObject, out info)) return true;
            if (!Net.IsServer) return false;
            info = Register(component.gameObject);
            return true;
        }

        /// <summary>Only items travel over the network.</summary>
        public static bool ObjectShouldNotBeSynced(GameObject go)
        {
            return go == null || go.GetComponent<Item>() == null;
        }

        public static void Server_EnsureItemIsNetworkRegistered(GameObject go)
        {
            if (Net.IsServer && !TryGet(go, out _)) Register(go);
        }

        public static void SafeNewGO(GameObject go)
        {
            ClientCreated.Add(go);
        }

        /// <summary>The host registers every item of a world when the session's world is there.</summary>
        internal static void RegisterWorldItems()
        {
            foreach (var item in Object.FindObjectsOfType<Item>())
                Server_EnsureItemIsNetworkRegistered(item.gameObject);
        }

        private static SyncInfo Register(GameObject go)
        {
            var info = new SyncInfo { syncId = nextId++, gameObject = go };
            registry[go] = info;
            return info;
        }
    }

    public static class PlayerCamera_TryPerformInventoryAction_MultiplayerPatch
    {
        public static bool is_inside_TryPerformInventoryAction;
    }

    /// <summary>In a session the game's save goes to the session's own folder instead of the player's.</summary>
    public static class SavesystemPatch
    {
        public static string savedatapathreplacement;
        private static bool saving;

        internal static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(SaveSystem), "SaveGame"),
                prefix: new HarmonyMethod(typeof(SaveSystem_SaveGame_MultiplayerPatch), nameof(SaveSystem_SaveGame_MultiplayerPatch.Prefix)),
                finalizer: new HarmonyMethod(typeof(SavesystemPatch), nameof(Finalizer)));
            harmony.Patch(AccessTools.PropertyGetter(typeof(SaveSystem), "SavePath"),
                prefix: new HarmonyMethod(typeof(SavesystemPatch), nameof(SavePathPrefix)));
        }

        /// <summary>The session's folder, set when a session starts and cleared when it ends.</summary>
        internal static void SetForSession(bool running)
        {
            savedatapathreplacement = running ? Path.Combine(Application.persistentDataPath, "Multiplayer") : null;
        }

        internal static void BeginSave()
        {
            saving = true;
        }

        private static void Finalizer()
        {
            saving = false;
        }

        private static bool SavePathPrefix(ref string __result)
        {
            if (!saving || !Net.IsRunning || string.IsNullOrEmpty(savedatapathreplacement)) return true;
            Directory.CreateDirectory(savedatapathreplacement);
            __result = Path.Combine(savedatapathreplacement, "save.sv");
            return false;
        }
    }

    /// <summary>In a session only the host saves the world, unless a save is forced.</summary>
    public static class SaveSystem_SaveGame_MultiplayerPatch
    {
        private static bool force;

        internal static bool Prefix()
        {
            if (Net.IsRunning && !Net.IsServer && !force) return false;
            SavesystemPatch.BeginSave();
            return true;
        }
    }

    public static class Body_CombineItems_MultiplayerPatch
    {
        /// <summary>Tells the host that liquid (or items) moved from source into target.</summary>
        public static void DoTheCombineAnnouncement(bool isLiquid, float amount, Body body, Item target, Item source)
        {
            ItemSync.TryGetSyncInfo(target, out var targetInfo);
            ItemSync.TryGetSyncInfo(source, out var sourceInfo);
            var writer = Multiplayer.CreateNamedWriter("Together.Combine");
            writer.Put(isLiquid);
            writer.Put(amount);
            writer.Put(targetInfo != null ? targetInfo.syncId : (ushort)0);
            writer.Put(sourceInfo != null ? sourceInfo.syncId : (ushort)0);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
        }
    }

    /// <summary>Carries a sound cannon's charging state as the host has it: the host's cannon charges for any
    /// player in range, while a client's copy of the game only sees its own player.</summary>
    public class TrackerSoundCannon : MonoBehaviour
    {
        private static readonly FieldInfo CannonCharging = typeof(SoundCannon).GetField("charging", BindingFlags.NonPublic | BindingFlags.Instance);
        private static readonly FieldInfo CannonSpent = typeof(SoundCannon).GetField("spent", BindingFlags.NonPublic | BindingFlags.Instance);

        public bool charging;

        private void Update()
        {
            var cannon = GetComponent<SoundCannon>();
            if (cannon == null) return;
            charging = (bool)CannonCharging.GetValue(cannon) || !(bool)CannonSpent.GetValue(cannon)
                && ScavPlayer.BodyToPlayerDict.Keys.Any(b => b != null && Vector2.Distance(b.transform.position, cannon.transform.position) <= cannon.range);
        }

        internal static void TrackAll()
        {
            foreach (var cannon in Object.FindObjectsOfType<SoundCannon>())
            {
                if (cannon.GetComponent<TrackerSoundCannon>() == null)
                    cannon.gameObject.AddComponent<TrackerSoundCannon>();
            }
        }
    }

    public struct CraftStep
    {
        public bool Pending;
        public bool Accepted;
    }

    /// <summary>A client's craft is asked of the host, which crafts it and answers; the host crafts at once.</summary>
    public static class CraftCommit
    {
        private static bool _stepOpen;
        private static bool? answer;
        private static Button hookedButton;
        /// <summary>Stand-in only: each craft the host carried out, as "player: recipe index".</summary>
        public static readonly List<string> Crafted = new List<string>();

        public static CraftStep Request(PlayerCamera camera, Recipe recipe)
        {
            if (answer.HasValue)
            {
                var accepted = answer.Value;
                answer = null;
                return new CraftStep { Accepted = accepted };
            }
            if (_stepOpen) return new CraftStep { Pending = true };
            camera.selectedRecipe = recipe.index;
            if (Net.IsServer) return new CraftStep { Accepted = HandleServer(ScavPlayer.LocalPlayer, recipe.index) };
            var writer = Multiplayer.CreateNamedWriter("Together.Craft");
            writer.Put(recipe.index);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
            _stepOpen = true;
            return new CraftStep { Pending = true };
        }

        /// <summary>The craft button in a session: asks for the selected recipe.</summary>
        private static bool TryClick(PlayerCamera camera)
        {
            if (!Net.IsRunning || camera == null || camera.selectedRecipe < 0 || camera.selectedRecipe >= Recipes.recipes.Count) return false;
            var step = Request(camera, Recipes.recipes[camera.selectedRecipe]);
            return step.Pending || step.Accepted;
        }

        /// <summary>Listens to the game's craft button, beside the game's own craft.</summary>
        internal static void HookCraftButton()
        {
            var camera = PlayerCamera.main;
            var button = camera != null && camera.craftButton != null ? camera.craftButton.GetComponent<Button>() : null;
            if (button == null || hookedButton == button) return;
            hookedButton = button;
            button.onClick.AddListener(() => TryClick(PlayerCamera.main));
        }

        /// <summary>The host crafts a client's recipe from that client's items (in process, the camera's when this
        /// process plays the client); the host's own craft is the game's.</summary>
        private static bool HandleServer(ScavPlayer sender, int recipeIndex)
        {
            Crafted.Add((sender != null ? sender.playerName : "?") + ": " + recipeIndex);
            if (sender != null && sender != Net.HostPlayer)
            {
                bool made = recipeIndex >= 0 && recipeIndex < Recipes.recipes.Count && Recipes.recipes[recipeIndex].TryMake();
                var writer = Multiplayer.CreateNamedWriter("Together.CraftResult");
                writer.Put(made);
                Net.Server_SendTo(DeliveryMethod.ReliableOrdered, writer, sender);
            }
            return true;
        }

        internal static void Register()
        {
            Multiplayer.RegisterCustomServerReceiver("Together.Craft", (sender, reader) => HandleServer(sender, reader.GetInt()));
            Multiplayer.RegisterCustomClientReceiver("Together.CraftResult", reader =>
            {
                answer = reader.GetBool();
                _stepOpen = false;
            });
        }

        internal static void Reset()
        {
            _stepOpen = false;
            answer = null;
        }
    }
}
