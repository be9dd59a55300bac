/*
 * Connects the QoL mod to the Together multiplayer plugin entirely through reflection, so the same
 * build runs with or without Together loaded. EnsureResolved finds Together and LiteNetLib types
 * and members by name and caches them in static fields. Entry points call it before touching those
 * handles, either directly or through the network-state properties. Those properties read a
 * per-frame snapshot kept by RefreshNetworkState. Once Together reports it has initialized,
 * EnsureRuntimeHooksInstalled registers named message receivers through generated wrapper methods
 * and applies Harmony patches. Seed sync, chunked inventory restore, spawn and heal requests, host
 * save-load preparation and client auto-reconnect all run on these receivers, patches and the
 * shared static state.
 */
using BepInEx.Logging;
using HarmonyLib;
using QoL_Unknown;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace QoL_Unknown
{
    internal static class MultiplayerCompat
    {
        internal const string PluginGuid = "CasualtiesMP";
        /// <summary>
        /// Each message name is the key given both to CreateNamedWriter when sending and to the
        /// RegisterCustom receiver methods when listening. Sender and receiver must therefore use
        /// the exact same string, including the v1 segment. Changing a name on one side alone makes
        /// that message silently undeliverable.
        /// </summary>
        private const string SeedSyncMessageName = "QoLUnknown.v1.SeedSync";
        private const string SeedRequestMessageName = "QoLUnknown.v1.SeedRequest";
        private const string ClientInventoryRestoreRequestMessageName = "QoLUnknown.v1.InventoryRestoreRequest";
        private const string ClientInventoryRestoreResultMessageName = "QoLUnknown.v1.InventoryRestoreResult";
        private const string ClientSpawnRequestMessageName = "QoLUnknown.v1.SpawnRequest";
        private const string ClientSpawnResultMessageName = "QoLUnknown.v1.SpawnResult";
        private const string ClientHealRequestMessageName = "QoLUnknown.v1.HealRequest";
        private const string ClientHealResultMessageName = "QoLUnknown.v1.HealResult";
        private const string ClientPrepareReconnectForHostLoadMessageName = "QoLUnknown.v1.PrepareReconnectForHostLoad";
        /// <summary>
        /// This is the byte limit for every UTF-8 payload. CreateNamedUtf8Writer refuses to send
        /// anything larger. ReadNamedUtf8Payload returns null when the reader reports more than
        /// this. The inventory upload also uses it as the cap on its total length.
        /// </summary>
        private const int MaxMessagePayloadLength = 1024 * 1024;
        /// <summary>
        /// Inventory uploads are cut into 32 KiB pieces. A maximal 1 MiB payload therefore needs
        /// 1048576 / 32768 = 32 chunks, which is the same number TryAcceptInventoryRestoreChunk
        /// allows as its chunk-count limit.
        /// </summary>
        private const int InventoryRestoreChunkSize = 32 * 1024;
        /// <summary>
        /// A partial inventory upload is dropped on the host once this many realtime seconds pass
        /// after its last chunk. This is checked whenever any chunk from any client arrives.
        /// </summary>
        private const float InventoryRestoreChunkTimeoutSeconds = 30f;

        /// <summary>
        /// Initialize sets this. Every log call here goes through ?., so code that runs before
        /// Initialize logs nothing instead of throwing.
        /// </summary>
        private static ManualLogSource Logger;
        /// <summary>
        /// Initialize creates this. Every Harmony patch in this class is applied through it, so
        /// patch installers that run before Initialize cannot attach anything.
        /// </summary>
        private static Harmony harmony;
        /// <summary>
        /// These are Together and LiteNetLib types found by full name in EnsureResolved. Each stays
        /// null when its assembly or type is not loaded, and the code that uses one checks it
        /// before use.
        /// </summary>
        private static Type multiplayerType;
        private static Type mpPluginType;
        private static Type itemSyncType;
        private static Type netObjectRegistryType;
        private static Type inventoryActionPatchType;
        private static Type saveSystemPatchType;
        private static Type saveGamePatchType;
        private static Type soundCannonTrackerType;
        private static Type bodyCombineItemsPatchType;
        private static Type scavPlayerType;
        private static Type netBodyType;
        private static Type clientMainType;
        private static Type serverMainType;
        private static Type netType;
        private static Type netNetTypeType;
        private static Type uiMainMenuType;
        private static Type transportLiteNetLibType;
        private static Type transportSteamworksType;
        private static Type kSteamType;
        private static Type worldgenPatchType;
        private static Type worldgenPatchesType;
        private static Type lastBeforeGenerationStateType;
        private static Type netDataReaderType;
        private static Type netDataWriterType;
        private static Type deliveryMethodType;
        private static Type netClientIdType;
        private static Type netExtensionsType;
        private static Type customServerReceiverDelegateType;
        private static Type customClientReceiverDelegateType;
        private static FieldInfo inventoryActionFlagField; // PlayerCamera_TryPerformInventoryAction_MultiplayerPatch.is_inside_TryPerformInventoryAction
        private static FieldInfo saveDataPathReplacementField; // SavesystemPatch.savedatapathreplacement
        private static FieldInfo saveGameForceField; // SaveSystem_SaveGame_MultiplayerPatch.force
        private static FieldInfo soundCannonTrackerChargingField; // TrackerSoundCannon.charging
        private static FieldInfo vanillaSoundCannonChargingField; // SoundCannon.charging
        /// <summary>
        /// This is Together's static collection of item sync infos whose container changed.
        /// AddItemContainerChanged adds to it through reflection.
        /// </summary>
        private static FieldInfo itemContainerChangedField;
        private static Type craftCommitType; // Together.CraftCommit
        private static MethodInfo craftRequestMethod; // CraftCommit.Request(PlayerCamera, Recipe) -> struct CraftStep
        private static MethodInfo craftTryClickMethod; // CraftCommit.TryClick(PlayerCamera)
        private static FieldInfo craftStepOpenField; // CraftCommit._stepOpen
        private static FieldInfo craftStepPendingField; // struct CraftStep.Pending
        private static FieldInfo craftStepAcceptedField; // struct CraftStep.Accepted
        private static FieldInfo mpClientPingField; // ClientMain.LOCAL_PING
        /// <summary>
        /// One flag per patch installer. Each installer returns early once its flag is set, so the
        /// same Together method is never patched twice by that installer.
        /// </summary>
        private static bool craftClickGuardPatched = false;
        private static bool craftPinSuspendPatched = false;
        private static bool remoteSpawnHookPatched = false;
        /// <summary>
        /// Membership in this set decides whether a spawn wrapper may raise RemotePlayerPlaced. A
        /// second wrapper for the same client id, started while the first is still running, fails
        /// the Add, stays untracked and raises nothing.
        /// </summary>
        private static readonly HashSet<object> remoteSpawnsInFlight = new HashSet<object>(); // clientIds with a GiveSpawnLocationToPlayer coroutine running

        /// <summary>Raised on the host when a remote player finishes placement. body is the
        /// placed body, persistentId is the client's persistent id (null if unknown).</summary>
        internal static event Action<Body, string> RemotePlayerPlaced;
        /// <summary>
        /// These are method and field handles into Together used by the host and client flows
        /// below. Each is null when Together lacks the member, and callers treat null as "feature
        /// unavailable" rather than an error.
        /// </summary>
        private static MethodInfo mpLiquidCombineAnnounceMethod;
        private static MethodInfo netPlayerLookupMethod;
        private static MethodInfo netServerKickMethod;
        private static MethodInfo forceDisconnectMethod;
        private static MethodInfo goBackToMainMenuMethod;
        private static MethodInfo uiMainMenuSetOpenMethod;
        private static MethodInfo uiMainMenuIsOpenMethod;
        private static MethodInfo transportLiteConnectMethod;
        private static MethodInfo transportSteamJoinLobbyMethod;
        private static MethodInfo multiplayerStatusLogMethod;
        private static MethodInfo serverAnnounceGameStartMethod;
        private static MethodInfo multiplayerOnSceneLoadedMethod;
        private static MethodInfo serverFinishedWorldgenReceiverMethod;
        private static FieldInfo localPlayerField;
        private static FieldInfo playerBodyToPlayerDictField;
        private static FieldInfo playerClientIdToPlayerDictField;
        private static FieldInfo multiplayerRulesField;
        private static FieldInfo firstWorldgenParamsField;
        private static FieldInfo showMultiplayerMenuField;
        private static FieldInfo uiCurrentTabField;
        private static FieldInfo uiDirectConnectTabField;
        private static FieldInfo serverLastPlayerStatesField;
        private static MethodInfo lastBeforeGenerationStateApplyMethod;
        private static MethodInfo playerTeleportMethod;
        private static PropertyInfo serverAllClientIdsExceptHostProperty;
        private static MethodInfo createNamedWriterMethod;
        private static MethodInfo registerCustomServerReceiverMethod;
        private static MethodInfo registerCustomClientReceiverMethod;
        private static MethodInfo clientSendMethod;
        private static MethodInfo serverSendToPlayerMethod;
        private static MethodInfo serverSendToClientsMethod;
        private static MethodInfo writerPutBytesMethod;
        private static MethodInfo writerPutUIntMethod;
        private static MethodInfo readerGetRemainingBytesMethod;
        private static PropertyInfo readerAvailableBytesProperty;
        private static MethodInfo readerGetUIntMethod;
        private static MethodInfo itemRecordInventoryStateMethod;
        private static FieldInfo itemLastInventoryStateField;
        /// <summary>
        /// Together's Plugin.OnInitFinish event and the delegate this class subscribed to it. A
        /// non-null handler means the subscription is already in place.
        /// </summary>
        private static EventInfo multiplayerInitFinishedEvent;
        private static Delegate multiplayerInitFinishedHandler;
        /// <summary>
        /// With resolvedAssemblyCount, this lets EnsureResolved skip the whole lookup after the
        /// first pass. The lookup only repeats when an assembly load raised assembliesChanged and
        /// the loaded-assembly count actually differs.
        /// </summary>
        private static bool resolutionAttempted;
        /// <summary>
        /// Set once the AppDomain.AssemblyLoad handler is attached, so only one handler is ever
        /// attached.
        /// </summary>
        private static bool assemblyLoadHooked;
        // Plugin presence is stable after initialization; network state is short-lived.
        private static volatile bool assembliesChanged = true;
        private static int resolvedAssemblyCount = -1;
        private static bool pluginPresent;
        /// <summary>
        /// These hold the snapshot of Together's network flags taken by RefreshNetworkState. While
        /// the network runs, the snapshot stays valid for the frame stored in networkStateFrame.
        /// While it is down, the snapshot stays valid until nextInactiveNetworkRefreshTime.
        /// </summary>
        private static bool cachedNetworkRunning;
        private static bool cachedIsClient;
        private static bool cachedIsServer;
        private static bool cachedWorldGenerated;
        private static int networkStateFrame = -1;
        private static float nextInactiveNetworkRefreshTime;
        /// <summary>
        /// A per-type cache of member lookups by name, used by ReadStaticBool and InvokeStaticBool.
        /// A failed lookup is cached as null too, so a missing member is searched for only once per
        /// type and name.
        /// </summary>
        private static readonly Dictionary<Type, Dictionary<string, MemberInfo>> staticBoolMembers =
            new Dictionary<Type, Dictionary<string, MemberInfo>>();

        /// <summary>
        /// One flag per named receiver. Each Register method returns at once when its flag is set.
        /// It sets the flag only after Together's register call returned without throwing.
        /// </summary>
        private static bool seedSyncRegistered;
        private static bool seedRequestRegistered;
        private static bool clientInventoryRestoreRequestRegistered;
        private static bool clientInventoryRestoreResultRegistered;
        private static bool clientSpawnRequestRegistered;
        private static bool clientSpawnResultRegistered;
        private static bool clientHealRequestRegistered;
        private static bool clientHealResultRegistered;
        private static bool clientPrepareReconnectForHostLoadRegistered;
        private static bool runtimeHooksInstalled;
        /// <summary>
        /// Set before any receiver or patch is installed. Hooks are therefore attempted at most
        /// once per process, even when some of them fail. The per-hook flags record which ones
        /// actually succeeded.
        /// </summary>
        private static bool runtimeHooksAttempted;
        private static bool seedAnnouncementHooksPatched;
        private static bool pingSuppressionHooksPatched;
        private static bool hostSaveLoadHooksPatched;
        /// <summary>
        /// The PointFingerAt prefix sets this when it skips a point. The Client_Send prefix
        /// consumes it to drop exactly one outgoing client send.
        /// </summary>
        private static bool suppressNextPointFingerClientSend;
        /// <summary>
        /// Holds the frame number in which this mod handled a craft click. The initial -1 never
        /// equals Time.frameCount, so CraftCommit.TryClick runs normally until MarkCraftHandled is
        /// first called.
        /// </summary>
        private static int handledCraftFrame = -1;
        /// <summary>
        /// The realtime of the last seed request sent. RequestSeedResend compares against it to
        /// send at most one request every two seconds.
        /// </summary>
        private static float lastSeedRequestTime;
        /// <summary>
        /// A base64 worldgen state waiting to be applied at the host's next seed announcement.
        /// ApplyPendingHostWorldgenState takes it and clears it before parsing, so each payload is
        /// tried once.
        /// </summary>
        private static string pendingHostWorldgenStatePayload;
        /// <summary>
        /// While this is true, the Multiplayer.OnSceneLoaded prefix copies Server_LastPlayerStates
        /// into the list below, and the postfix writes those entries back.
        /// </summary>
        private static bool preserveServerPlayerStatesForHostSaveLoad;
        private static List<DictionaryEntry> preservedServerPlayerStatesForHostSaveLoad;
        /// <summary>
        /// The client-side reconnect plan, captured when the host signals a save load.
        /// AutoReconnectAfterHostLoadCoroutine reads and advances these fields on each loop, and
        /// ClearAutoReconnectAfterHostLoad resets all of them.
        /// </summary>
        private static bool autoReconnectAfterHostLoadArmed;
        private static bool autoReconnectAfterHostLoadUseSteam;
        private static string autoReconnectAfterHostLoadIpPort;
        private static ulong autoReconnectAfterHostLoadLobbyId;
        private static bool autoReconnectAfterHostLoadCoroutineRunning;
        private static int autoReconnectAfterHostLoadAttempts;
        private static float autoReconnectAfterHostLoadNextAttemptTime;
        private static bool autoReconnectAfterHostLoadAttemptInFlight;
        private static bool autoReconnectAfterHostLoadMainMenuLogged;
        /// <summary>
        /// Host-side map from a client's persistent id to the inventory snapshot to apply once that
        /// client finishes world generation. It is kept as null rather than an empty map when
        /// nothing is pending, and the readers check for both.
        /// </summary>
        private static Dictionary<string, string> pendingClientInventoryRestorePayloadsByPersistentId;
        /// <summary>
        /// Partial inventory uploads keyed by the sender's client id. Each client has at most one
        /// upload in progress, and a chunk carrying a new request id replaces the old assembly.
        /// </summary>
        private static readonly Dictionary<uint, InventoryRestoreChunkAssembly> incomingInventoryRestoreChunks =
            new Dictionary<uint, InventoryRestoreChunkAssembly>();

        /// <summary>
        /// Presence means both Together.Multiplayer and Together.Plugin were found among the loaded
        /// assemblies. It says nothing about whether a session is running.
        /// </summary>
        internal static bool IsPluginPresent
        {
            get
            {
                EnsureResolved();
                return pluginPresent;
            }
        }

        internal static bool IsActive
        {
            get { return IsNetworkRunning; }
        }

        internal static bool IsMultiplayerMenuOpen
        {
            get
            {
                if (!IsPluginPresent || uiMainMenuIsOpenMethod == null) return false;
                // UIMainMenu.IsOpen is invoked as a static method. Any result other than a boxed
                // true, including a missing method, reads as closed.
                object open = uiMainMenuIsOpenMethod.Invoke(null, null);
                return open is bool && (bool)open;
            }
        }

        /// <summary>
        /// Worldgen authority belongs to the host. This is true only while a session runs and this
        /// process is its server.
        /// </summary>
        internal static bool ShouldUseMultiplayerWorldgenAuthority
        {
            get { return IsNetworkRunning && IsServer; }
        }

        internal static bool HasPendingHostWorldgenState
        {
            get { return !string.IsNullOrEmpty(pendingHostWorldgenStatePayload); }
        }

        /// <summary>
        /// Returns the cached flag. RefreshNetworkState queries Together at most once per frame
        /// while a session runs, and at most twice a second while none does.
        /// </summary>
        internal static bool IsNetworkRunning
        {
            get
            {
                RefreshNetworkState();
                return cachedNetworkRunning;
            }
        }

        /// <summary>
        /// Pull in Together before code that probes QoL runtime state. Together may finish
        /// its initialization before QoL's own plugin Awake runs.
        /// </summary>
        internal static void EnsureInitializedForRuntime()
        {
            // Resolution must come first, because EnsureRuntimeHooksInstalled reads pluginPresent
            // and mpPluginType, which only EnsureResolved sets.
            EnsureResolved();
            EnsureRuntimeHooksInstalled();
        }

        internal static bool IsClient
        {
            get
            {
                RefreshNetworkState();
                return cachedIsClient;
            }
        }

        internal static bool IsServer
        {
            get
            {
                RefreshNetworkState();
                return cachedIsServer;
            }
        }

        internal static bool IsWorldGenerated
        {
            get
            {
                RefreshNetworkState();
                return cachedWorldGenerated;
            }
        }

        internal static bool ShouldBlockQoLLoads
        {
            get
            {
                // Without Together, loads are never blocked. When Together's FORCE_DISABLE_MP_MOD
                // flag reads true, they are not blocked either. Otherwise a running session or a
                // true SUCCESFULLY_INITIALIZED blocks them, so Together having initialized is
                // enough even on the title screen.
                EnsureResolved();
                if (!pluginPresent) return false;
                if (ReadStaticBool(mpPluginType, "FORCE_DISABLE_MP_MOD")) return false;

                return IsNetworkRunning || ReadStaticBool(mpPluginType, "SUCCESFULLY_INITIALIZED");
            }
        }

        /// <summary>
        /// While the player is hosting a fresh MP world, allow importing a QoL
        /// singleplayer slot as that world's start.
        /// </summary>
        internal static bool CanImportSingleplayerSlotAsHostStart
        {
            // This is the window after the host started a session but before Together reports the
            // world as generated. IsWorldGenerated comes from Together's
            // IsNetworkActiveAndIsWorldGenerated.
            get { return IsNetworkRunning && IsServer && !IsWorldGenerated; }
        }

        internal static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            // Must run before any patch installer, because they all patch through this instance.
            harmony = new Harmony("org.bepinex.plugins.qol.together_compat");
            EnsureResolved();
            if (pluginPresent)
            {
                // Subscribes to OnInitFinish in case Together finishes later. If
                // SUCCESFULLY_INITIALIZED already reads true, the hooks are installed right here
                // instead of waiting for the event.
                AttachToMultiplayerInitialization();
                if (ReadStaticBool(mpPluginType, "SUCCESFULLY_INITIALIZED"))
                    EnsureRuntimeHooksInstalled();
            }
        }

        internal static void AnnounceCurrentSeedToClients()
        {
            // Host only. The seed and its original input text go to every client except the host,
            // and nothing is sent until SeedManager holds a seed.
            if (!IsNetworkRunning || !IsServer || !SeedManager.IsSeeded) return;

            string payload = BuildSeedPayload(SeedManager.CurrentSeed, SeedManager.InputString);
            SendNamedStringToClients(SeedSyncMessageName, payload);
        }

        internal static void RequestSeedResend()
        {
            if (!IsNetworkRunning || !IsClient) return;
            // Rate limit, traced: a request at 10.0 s is sent. One at 11.5 s is dropped because
            // 1.5 < 2. One at 12.0 s is sent because the difference is exactly 2. The host answers
            // each sent request with a SeedSync to this client alone.
            if (Time.realtimeSinceStartup - lastSeedRequestTime < 2f) return;

            lastSeedRequestTime = Time.realtimeSinceStartup;
            SendNamedStringToServer(SeedRequestMessageName, string.Empty);
        }

        internal static IDisposable BeginInventoryMutation(Body body)
        {
            // Outside a session with a generated world there is no Together state to protect, so a
            // scope whose Dispose does nothing is returned.
            if (!IsActive || !IsWorldGenerated)
                return NullScope.Instance;

            object previousFlag = null;
            bool hadFlag = false;
            try
            {
                // On a client, the body's current inventory is first recorded into Together's
                // Client_last_inventory_state. The stored state then matches the body as it is
                // before the mutation. A null result leaves the previous stored state in place.
                if (IsClient && itemRecordInventoryStateMethod != null && itemLastInventoryStateField != null)
                {
                    object newInventoryState = itemRecordInventoryStateMethod.Invoke(null, new object[] { body });
                    if (newInventoryState != null)
                        itemLastInventoryStateField.SetValue(null, newInventoryState);
                }

                // hadFlag notes that the field existed and previousFlag was really read. The scope
                // then writes the old value back only in that case, and never writes a null it
                // never read.
                if (inventoryActionFlagField != null)
                {
                    previousFlag = inventoryActionFlagField.GetValue(null);
                    hadFlag = true;
                    inventoryActionFlagField.SetValue(null, true);
                }
            }
            catch
            {
                // Keep the mutation safe; a failed reflection write must not raise out
                // of the gameplay path it is trying to protect.
            }

            return new InventoryMutationScope(hadFlag, previousFlag);
        }

        /// <summary>
        /// QoL-owned local snapshots are part of an explicit player action. While the scope is
        /// open, saves write under the local persistent data path and are forced through the
        /// multiplayer save patch.
        /// </summary>
        internal static IDisposable BeginVanillaSaveSnapshot()
        {
            // Outside a session the save path and force flag are left alone, and the returned
            // scope does nothing.
            if (!IsActive)
                return NullScope.Instance;

            EnsureResolved();
            object previousPath = null;
            object previousForce = null;
            bool hadPath = false;
            bool hadForce = false;
            try
            {
                // Redirects Together's save path replacement to Unity's persistentDataPath and
                // raises its force flag. Each earlier value is captured first, so
                // VanillaSaveSnapshotScope can put back exactly what was there.
                if (saveDataPathReplacementField != null)
                {
                    previousPath = saveDataPathReplacementField.GetValue(null);
                    hadPath = true;
                    saveDataPathReplacementField.SetValue(null, Application.persistentDataPath);
                }

                if (saveGameForceField != null)
                {
                    previousForce = saveGameForceField.GetValue(null);
                    hadForce = true;
                    saveGameForceField.SetValue(null, true);
                }
            }
            catch
            {
                // Snapshot writers still have their own path guards. Don't turn a private
                // compatibility issue into a gameplay exception.
            }

            return new VanillaSaveSnapshotScope(hadPath, previousPath, hadForce, previousForce);
        }

        /// <summary>
        /// Moves are always allowed outside a generated multiplayer world. Inside one, an item may
        /// move only when Together has sync info for it, and on the host that sync info may be
        /// created on demand.
        /// </summary>
        internal static bool CanMoveItemNow(Item item)
        {
            if (!IsActive || !IsWorldGenerated || item == null)
                return true;

            return TryEnsureItemSync(item);
        }

        /// <summary>
        /// Decision order: items Together says need no sync pass, and items that already have sync
        /// info pass. A client cannot register items, so it fails at that point. The host registers
        /// the item and then checks again.
        /// </summary>
        internal static bool TryEnsureItemSync(Item item)
        {
            if (!IsActive || item == null)
                return true;

            if (ObjectCanBeIgnoredForNetwork(item.gameObject))
                return true;

            if (TryGetSyncInfo(item, out object syncInfo))
                return true;

            if (!IsServer)
                return false;

            InvokeTryGetSyncInfoOrRegister(item);
            return TryGetSyncInfo(item, out syncInfo);
        }

        internal static void MarkItemMoved(Item item, bool containerChanged)
        {
            if (!IsActive || item == null)
                return;

            // If no sync info exists yet, registration is tried once. If there is still none
            // afterwards, the item is left alone.
            if (!TryGetSyncInfo(item, out object syncInfo) || syncInfo == null)
            {
                TryEnsureItemSync(item);
                TryGetSyncInfo(item, out syncInfo);
            }

            if (syncInfo == null)
                return;

            // The sync info's own SetIgnoreTimeForRoundTrip is called with no arguments through
            // InvokeInstance. When the item switched container, its sync info is also added to
            // ItemContainerChanged.
            InvokeInstance(syncInfo, "SetIgnoreTimeForRoundTrip");

            if (containerChanged)
                AddItemContainerChanged(syncInfo);
        }

        /// <summary>
        /// Returns true when a charging value was actually read. During an active session
        /// Together's TrackerSoundCannon component is preferred. Without that component, or
        /// offline, SoundCannon's private charging field is read instead.
        /// </summary>
        internal static bool TryGetSoundCannonCharging(SoundCannon cannon, out bool charging)
        {
            charging = false;
            if (cannon == null)
                return false;

            EnsureResolved();
            if (IsActive && soundCannonTrackerType != null)
            {
                try
                {
                    Component tracker = cannon.GetComponent(soundCannonTrackerType);
                    if (tracker != null && soundCannonTrackerChargingField != null)
                    {
                        object value = soundCannonTrackerChargingField.GetValue(tracker);
                        charging = value is bool && (bool)value;
                        return true;
                    }
                }
                catch
                {
                    // A throw on the tracker path returns false at once, without trying the
                    // vanilla field.
                    return false;
                }
            }

            // Fall back to vanilla SoundCannon's private field.
            try
            {
                if (vanillaSoundCannonChargingField != null)
                {
                    object value = vanillaSoundCannonChargingField.GetValue(cannon);
                    charging = value is bool && (bool)value;
                    return true;
                }
            }
            catch
            {
                return false;
            }

            return false;
        }

        internal static bool TryGetNetBodyTooltip(Body body, out string tooltipName, out string tooltipDescription)
        {
            tooltipName = "";
            tooltipDescription = "";

            if (!IsActive || body == null)
                return false;

            EnsureResolved();
            if (netBodyType == null)
                return false;

            try
            {
                // DoMouseHoverTooltip is looked up on every call rather than cached. A body
                // without a NetBody component returns false.
                Component netBody = body.GetComponent(netBodyType);
                MethodInfo tooltip = netBodyType.GetMethod("DoMouseHoverTooltip", BindingFlags.Public | BindingFlags.Instance);
                if (netBody == null || tooltip == null)
                    return false;

                // The tooltip method fills two by-reference string parameters. Reflection writes
                // their final values back into the args array, which is why the results are read
                // from args after the call.
                object[] args = new object[] { tooltipName, tooltipDescription };
                tooltip.Invoke(netBody, args);
                tooltipName = args[0] as string ?? "";
                tooltipDescription = args[1] as string ?? "";
                // Success means a non-empty name came back; a description alone does not count.
                return !string.IsNullOrEmpty(tooltipName);
            }
            catch
            {
                tooltipName = "";
                tooltipDescription = "";
                return false;
            }
        }

        internal static void NotifyLoadBlocked()
        {
            string message = "Disable multiplayer before loading QoL saves.";
            if (PlayerCamera.main != null)
                PlayerCamera.main.DoAlert(message);

            Logger?.LogWarning(message);
        }

        internal static bool SendClientInventoryRestoreRequest(string payload)
        {
            if (!IsNetworkRunning || !IsClient || string.IsNullOrWhiteSpace(payload))
                return false;

            EnsureRuntimeHooksInstalled();
            // The payload is UTF-8 encoded before the size check, so the 1 MiB limit applies to
            // bytes, not characters.
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            if (bytes.Length == 0 || bytes.Length > MaxMessagePayloadLength)
                return false;

            // A fresh 32-hex-digit id ties the chunks of one upload together. The host starts a
            // new assembly whenever it sees a different id from the same client.
            string requestId = Guid.NewGuid().ToString("N");
            // Ceiling division: a 70,000-byte payload gives (70000 + 32767) / 32768 = 3 chunks.
            // Their lengths are 32768, 32768 and 70000 - 65536 = 4464 bytes.
            int chunkCount = (bytes.Length + InventoryRestoreChunkSize - 1) / InventoryRestoreChunkSize;
            for (int chunkIndex = 0; chunkIndex < chunkCount; chunkIndex++)
            {
                int offset = chunkIndex * InventoryRestoreChunkSize;
                int length = Math.Min(InventoryRestoreChunkSize, bytes.Length - offset);
                string encodedChunk = Convert.ToBase64String(bytes, offset, length);
                // The envelope fields are version, request id, index, count, total byte length and
                // the base64 chunk, joined by '|'. Base64 never contains '|', so the host's split
                // into six parts cannot break inside the data.
                string chunkEnvelope = string.Join(
                    "|",
                    "1",
                    requestId,
                    chunkIndex.ToString(CultureInfo.InvariantCulture),
                    chunkCount.ToString(CultureInfo.InvariantCulture),
                    bytes.Length.ToString(CultureInfo.InvariantCulture),
                    encodedChunk);
                // Stops at the first failed send. Chunks already sent stay in the host's assembly
                // until they time out or a new upload from this client replaces them.
                if (!SendNamedStringToServer(ClientInventoryRestoreRequestMessageName, chunkEnvelope))
                    return false;
            }

            return true;
        }

        internal static bool SendClientSpawnRequest(string commandString)
        {
            if (!IsNetworkRunning || !IsClient || string.IsNullOrWhiteSpace(commandString))
                return false;

            EnsureRuntimeHooksInstalled();
            // Sends the raw command text. The host accepts it only when it starts with "spawn "
            // and carries a position already resolved to numbers.
            return SendNamedStringToServer(ClientSpawnRequestMessageName, commandString);
        }

        internal static bool SendClientHealRequest()
        {
            if (!IsNetworkRunning || !IsClient)
                return false;

            EnsureRuntimeHooksInstalled();
            // The payload is just "1". The host registers its heal receiver without the reader, so
            // only the sender's id is used.
            return SendNamedStringToServer(ClientHealRequestMessageName, "1");
        }

        internal static bool AreClientCheatCommandsAllowed()
        {
            return ClientCheatCommandsAllowed();
        }

        /// <summary>
        /// Together's persistent player ID for the local client.
        /// </summary>
        internal static string TryGetLocalPersistentPlayerId()
        {
            EnsureResolved();
            object localPlayer = null;
            try
            {
                localPlayer = localPlayerField?.GetValue(null);
            }
            catch
            {
                // Not running as a Together client yet.
            }

            if (localPlayer == null)
                return null;

            try
            {
                // GetPersistentId is looked up on the runtime type of LocalPlayer. A missing
                // method, a throw or a non-string result gives null.
                MethodInfo getPersistentId = localPlayer.GetType().GetMethod(
                    "GetPersistentId", BindingFlags.Instance | BindingFlags.Public);
                if (getPersistentId != null)
                    return getPersistentId.Invoke(localPlayer, null) as string;
            }
            catch
            {
                // Keep snapshot save/load moving even if this private Together method changes.
            }
            return null;
        }

        /// <summary>
        /// Infer the save owner before Together has necessarily assigned its local player
        /// object, from the hex bytes of the name typed into Together's main menu.
        /// </summary>
        internal static string TryGetExpectedHostPersistentPlayerId()
        {
            string localPlayerId = TryGetLocalPersistentPlayerId();
            if (!string.IsNullOrEmpty(localPlayerId))
                return localPlayerId;

            EnsureResolved();
            if (uiMainMenuType == null) return null;
            try
            {
                string playerName = uiMainMenuType.GetField("USERINPUT_NAME",
                    BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;
                if (string.IsNullOrEmpty(playerName)) return null;

                // The typed name is UTF-8 encoded and written as uppercase hex without dashes. For
                // example, "abc" becomes "NAME_616263".
                return "NAME_" + BitConverter.ToString(Encoding.UTF8.GetBytes(playerName)).Replace("-", string.Empty);
            }
            catch
            {
                return null;
            }
        }

        internal static bool TryCaptureHostWorldgenState(out string payload)
        {
            payload = null;
            if (!IsNetworkRunning || !IsServer)
                return false;

            EnsureResolved();
            if (firstWorldgenParamsField == null || lastBeforeGenerationStateType == null)
                return false;

            try
            {
                object state = firstWorldgenParamsField.GetValue(null);
                // This base64 payload is in the same format that ApplyPendingHostWorldgenState
                // reads back, so a captured state can later be replayed through
                // SetPendingHostWorldgenStatePayload.
                return TrySerializeLastBeforeGenerationState(state, out payload);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to capture Together worldgen state: " + ex.Message);
                payload = null;
                return false;
            }
        }

        internal static void SetPendingHostWorldgenStatePayload(string payload)
        {
            // Null, empty or whitespace-only input clears the pending state. Anything else is
            // stored trimmed and waits for the next seed announcement.
            pendingHostWorldgenStatePayload = string.IsNullOrWhiteSpace(payload) ? null : payload.Trim();
        }

        internal static void ClearPendingHostWorldgenStatePayload()
        {
            pendingHostWorldgenStatePayload = null;
        }

        internal static void RegisterAndSyncItemTree(Item item)
        {
            if (!IsNetworkRunning || !IsServer || item == null)
                return;

            // GetComponentsInChildren includes the item itself and inactive descendants, so the
            // root and every nested item are registered.
            foreach (Item child in item.GetComponentsInChildren<Item>(true))
                RegisterAndSyncGameObject(child.gameObject);
        }

        internal static void TeleportClientsToHostAfterDelay(float delaySeconds)
        {
            if (!IsNetworkRunning || !IsServer || PlayerCamera.main == null)
                return;

            // The coroutine runs on the main camera's behaviour, so it stops if that object is
            // destroyed or deactivated before the delay ends.
            PlayerCamera.main.StartCoroutine(TeleportClientsToHostCoroutine(delaySeconds));
        }

        private static IEnumerator TeleportClientsToHostCoroutine(float delaySeconds)
        {
            if (delaySeconds > 0f)
                yield return new WaitForSeconds(delaySeconds);

            // The checks inside TryTeleportClientsToHost run after the delay, so a session that
            // ended meanwhile teleports nobody.
            TryTeleportClientsToHost();
        }

        private static void TryTeleportClientsToHost()
        {
            if (!IsNetworkRunning || !IsServer || PlayerCamera.main == null || PlayerCamera.main.body == null)
                return;

            EnsureResolved();
            if (playerBodyToPlayerDictField == null || playerTeleportMethod == null)
                return;

            try
            {
                // BodyToPlayerDict maps each body to its player object. Entries are walked here to
                // reach every player, and the key is not needed.
                IDictionary playerDict = playerBodyToPlayerDictField.GetValue(null) as IDictionary;
                if (playerDict == null)
                    return;

                // The host body's 3D position is converted to Vector2, dropping z. That value is
                // what Server_TeleportCharacter receives for each remote player.
                Vector2 hostPosition = PlayerCamera.main.body.transform.position;
                foreach (DictionaryEntry entry in playerDict)
                {
                    object player = entry.Value;
                    // Null entries and the host's own player are skipped, so only remote players
                    // move.
                    if (player == null || IsLocalNetPlayer(player))
                        continue;

                    playerTeleportMethod.Invoke(player, new object[] { hostPosition });
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to teleport clients to host after MP load: " + ex.Message);
            }
        }

        /// <summary>
        /// True when Together owns the craft-confirmation protocol — the
        /// request method and its returned step struct's Pending and Accepted
        /// fields must all exist. Older or forked builds return false and
        /// crafting keeps its local confirmation behaviour untouched.
        /// </summary>
        internal static bool NativeCraftAvailable
        {
            get
            {
                EnsureResolved();
                return craftRequestMethod != null
                    && craftStepPendingField != null
                    && craftStepAcceptedField != null;
            }
        }

        /// <summary>True while a native craft request is outstanding — the
        /// same condition under which Together locks out its own craft input.</summary>
        internal static bool NativeCraftOutstanding
        {
            get
            {
                EnsureResolved();
                // A missing _stepOpen field, or any non-bool value, reads as not outstanding.
                object open = craftStepOpenField?.GetValue(null);
                return open is bool && (bool)open;
            }
        }

        /// <summary>
        /// How long to wait locally for a native craft reply: 15 seconds plus a
        /// margin scaled by the client's measured ping.
        /// </summary>
        internal static float CraftWaitSeconds
        {
            get
            {
                EnsureResolved();
                // A negative or unreadable ping counts as zero. For example, a LOCAL_PING of 250
                // gives 15 + 250 × 0.008 = 17 seconds.
                int ping = Math.Max(0, mpClientPingField?.GetValue(null) is int ms ? ms : 0);
                return 15f + ping * 0.008f;
            }
        }

        /// <summary>Marks the current frame as handled, so Together's
        /// CraftCommit.TryClick is skipped for the rest of this frame.</summary>
        internal static void MarkCraftHandled()
        {
            handledCraftFrame = Time.frameCount;
        }

        /// <summary>Hands the request to Together's native protocol. Returns
        /// Pending when the host answers later, Accepted when it answered
        /// synchronously, Denied when there is nothing to wait for — the
        /// caller can then confirm or fail immediately.</summary>
        internal static NativeCraftState RequestNativeCraft(PlayerCamera camera, Recipe recipe)
        {
            if (camera == null || recipe == null || !NativeCraftAvailable)
                return NativeCraftState.Denied;

            // The selected recipe is saved before the call. The finally block puts it back whether
            // Request returns, fails or throws.
            int heldRecipe = camera.selectedRecipe;
            try
            {
                // Request returns a struct boxed by reflection, so Pending and Accepted are read
                // off that box. A null result only occurs if Request returns a reference type.
                object step = craftRequestMethod.Invoke(null, new object[] { camera, recipe });
                if (step == null)
                    return NativeCraftState.Denied;

                // Pending is checked first, so a step flagged both pending and accepted reports
                // Pending.
                object pending = craftStepPendingField.GetValue(step);
                if (pending is bool && (bool)pending)
                    return NativeCraftState.Pending;

                object accepted = craftStepAcceptedField.GetValue(step);
                return accepted is bool && (bool)accepted
                    ? NativeCraftState.Accepted
                    : NativeCraftState.Denied;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning(string.Format(
                    "[Crafting] Together craft request failed for recipe {0}: {1}",
                    recipe.index, ex.GetBaseException().Message));
                return NativeCraftState.Denied;
            }
            finally
            {
                // Request() may change the selected recipe; restore the player's choice.
                camera.selectedRecipe = heldRecipe;
            }
        }

        /// <summary>
        /// Returns true when there is nothing to announce: offline, a missing argument, or no
        /// positive volume. Returns false when an announcement was needed but could not be made,
        /// including when either item lacks sync info.
        /// </summary>
        internal static bool TryAnnounceLiquidTransfer(Body body, Item targetItem, Item sourceItem, float ml)
        {
            if (!IsActive || body == null || targetItem == null || sourceItem == null || ml <= 0f)
                return true;

            EnsureResolved();
            // Both items are given sync info before the announcement, because
            // DoTheCombineAnnouncement refers to them over the network.
            if (mpLiquidCombineAnnounceMethod == null || !TryEnsureItemSync(targetItem) || !TryEnsureItemSync(sourceItem))
                return false;

            try
            {
                mpLiquidCombineAnnounceMethod.Invoke(null, new object[] { true, ml, body, targetItem, sourceItem });
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Announces a container's new liquid total to the host after the local game has
        /// already drained it. Only pure clients send anything.
        /// </summary>
        internal static bool TryAnnounceLiquidDrain(Item containerItem, float newTotal)
        {
            if (!IsActive)
                return true;
            if (containerItem == null)
                return true;
            if (!IsClient || IsServer)
                return true;

            EnsureResolved();
            // The container's sync id names it to the host. TryGetSyncId only succeeds for ids up
            // to 65535, so the ushort cast below keeps the full value.
            if (multiplayerType == null || !TryGetSyncInfo(containerItem, out object syncInfo)
                || syncInfo == null || !TryGetSyncId(syncInfo, out uint syncId))
                return false;

            // The send overload is found by its exact parameter list (byte, ushort, float, bool)
            // on every call, not cached.
            MethodInfo sendMethod = FindStaticMethod(
                multiplayerType,
                "Client_SendSimpleMessageToServer",
                new Type[] { typeof(byte), typeof(ushort), typeof(float), typeof(bool) });
            if (sendMethod == null)
                return false;

            try
            {
                // The arguments are the byte 75, the container's sync id, the new total and true,
                // passed in the order the found overload declares.
                sendMethod.Invoke(null, new object[] { Convert.ToByte(75), (ushort)syncId, newTotal, true });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void EnsureResolved()
        {
            // The AssemblyLoad handler only raises a flag. The actual lookup happens lazily on the
            // next call to this method.
            if (!assemblyLoadHooked)
            {
                assemblyLoadHooked = true;
                AppDomain.CurrentDomain.AssemblyLoad += delegate (object sender, AssemblyLoadEventArgs args)
                {
                    assembliesChanged = true;
                };
            }

            // Fast path: nothing has loaded since the last pass.
            if (resolutionAttempted && !assembliesChanged) return;
            assembliesChanged = false;
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // assembliesChanged is already cleared at this point. A load event that left the
            // assembly count unchanged therefore also skips the work, and no new pass happens
            // until another load.
            if (resolutionAttempted && assemblies.Length == resolvedAssemblyCount) return;
            resolutionAttempted = true;
            resolvedAssemblyCount = assemblies.Length;

            // Each FindType scans every loaded assembly. A type whose assembly loads later is
            // picked up by a later pass once the count changes.
            multiplayerType = FindType(assemblies, "Together.Multiplayer");
            mpPluginType = FindType(assemblies, "Together.Plugin");
            itemSyncType = FindType(assemblies, "Together.ItemSync");
            netObjectRegistryType = FindType(assemblies, "Together.NetObjectRegistry");
            inventoryActionPatchType = FindType(assemblies, "Together.PlayerCamera_TryPerformInventoryAction_MultiplayerPatch");
            saveSystemPatchType = FindType(assemblies, "Together.SavesystemPatch");
            saveGamePatchType = FindType(assemblies, "Together.SaveSystem_SaveGame_MultiplayerPatch");
            soundCannonTrackerType = FindType(assemblies, "Together.TrackerSoundCannon");
            bodyCombineItemsPatchType = FindType(assemblies, "Together.Body_CombineItems_MultiplayerPatch");
            scavPlayerType = FindType(assemblies, "Together.ScavPlayer");
            netBodyType = FindType(assemblies, "Together.NetBody");
            clientMainType = FindType(assemblies, "Together.ClientMain");
            serverMainType = FindType(assemblies, "Together.ServerMain");
            netType = FindType(assemblies, "Together.Net");
            // The '+' in this name is reflection's syntax for a nested type, here NetType declared
            // inside Net.
            netNetTypeType = FindType(assemblies, "Together.Net+NetType");
            uiMainMenuType = FindType(assemblies, "Together.UIMainMenu");
            transportLiteNetLibType = FindType(assemblies, "Together.TransportLiteNetLib");
            transportSteamworksType = FindType(assemblies, "Together.TransportSteamworks");
            kSteamType = FindType(assemblies, "Together.KSteam");
            worldgenPatchType = FindType(assemblies, "Together.WorldGeneration_GenerateWorld_MultiplayerPatch");
            worldgenPatchesType = FindType(assemblies, "Together.WorldMP");
            lastBeforeGenerationStateType = FindType(assemblies, "Together.LastBeforeGenerationState");
            netExtensionsType = FindType(assemblies, "Together.MyLiteNetLibExtensions");
            netClientIdType = FindType(assemblies, "Together.knetid");
            netDataReaderType = FindType(assemblies, "LiteNetLib.Utils.NetDataReader");
            netDataWriterType = FindType(assemblies, "LiteNetLib.Utils.NetDataWriter");
            deliveryMethodType = FindType(assemblies, "LiteNetLib.DeliveryMethod");

            // Matches the exact string-parameter overload of CreateNamedWriter.
            // InferNetworkApiTypes also uses its return type as the writer type when the named
            // lookup found none.
            createNamedWriterMethod = multiplayerType?.GetMethod(
                "CreateNamedWriter",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new Type[] { typeof(string) },
                null);
            registerCustomServerReceiverMethod = multiplayerType?.GetMethod(
                "RegisterCustomServerReceiver",
                BindingFlags.Public | BindingFlags.Static);
            registerCustomClientReceiverMethod = multiplayerType?.GetMethod(
                "RegisterCustomClientReceiver",
                BindingFlags.Public | BindingFlags.Static);
            // The receiver delegate types are read from the second parameter of the two register
            // methods, so this class never names them. CreateClientReceiverDelegate and
            // CreateServerReceiverDelegate build wrappers of exactly these types.
            customServerReceiverDelegateType = registerCustomServerReceiverMethod?.GetParameters().ElementAtOrDefault(1)?.ParameterType;
            customClientReceiverDelegateType = registerCustomClientReceiverMethod?.GetParameters().ElementAtOrDefault(1)?.ParameterType;
            // Runs after the delegate types are known, because it derives any missing reader,
            // writer and delivery-method types from them and from Net's send helpers. The
            // send-method lookups below need those types.
            InferNetworkApiTypes();
            clientSendMethod = FindStaticMethod(
                netType,
                "Client_Send",
                new Type[] { deliveryMethodType, netDataWriterType });
            serverSendToPlayerMethod = FindStaticMethod(
                netType,
                "Server_SendTo",
                new Type[] { deliveryMethodType, netDataWriterType, scavPlayerType });
            // Chooses the Server_SendToClients overload whose first two parameters are the
            // delivery method and writer and whose third is IEnumerable of Together's client id
            // type, with by-ref wrapping ignored. AnnounceCurrentSeedToTargets passes Together's
            // own target collection straight into it.
            serverSendToClientsMethod = netType?.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(method =>
                {
                    ParameterInfo[] parameters = method.GetParameters();
                    Type targetType = parameters.Length == 3 ? UnwrapByRef(parameters[2].ParameterType) : null;
                    return method.Name == "Server_SendToClients"
                        && parameters.Length == 3
                        && UnwrapByRef(parameters[0].ParameterType) == deliveryMethodType
                        && UnwrapByRef(parameters[1].ParameterType) == netDataWriterType
                        && targetType != null
                        && targetType.IsGenericType
                        && targetType.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                        && targetType.GetGenericArguments()[0] == netClientIdType;
                });

            writerPutBytesMethod = netDataWriterType?.GetMethod("Put", new Type[] { typeof(byte[]) });
            writerPutUIntMethod = netDataWriterType?.GetMethod("Put", new Type[] { typeof(uint) });
            readerGetRemainingBytesMethod = netDataReaderType?.GetMethod("GetRemainingBytes", Type.EmptyTypes);
            readerAvailableBytesProperty = netDataReaderType?.GetProperty(
                "AvailableBytes",
                BindingFlags.Public | BindingFlags.Instance);
            readerGetUIntMethod = netDataReaderType?.GetMethod("GetUInt", Type.EmptyTypes);
            inventoryActionFlagField = inventoryActionPatchType?.GetField(
                "is_inside_TryPerformInventoryAction",
                BindingFlags.Public | BindingFlags.Static);
            saveDataPathReplacementField = saveSystemPatchType?.GetField(
                "savedatapathreplacement",
                BindingFlags.Public | BindingFlags.Static);
            saveGameForceField = saveGamePatchType?.GetField(
                "force",
                BindingFlags.NonPublic | BindingFlags.Static);
            soundCannonTrackerChargingField = soundCannonTrackerType?.GetField(
                "charging",
                BindingFlags.Public | BindingFlags.Instance);
            // This lookup needs no Together. It lets TryGetSoundCannonCharging work in single
            // player too.
            vanillaSoundCannonChargingField = typeof(SoundCannon).GetField(
                "charging",
                BindingFlags.NonPublic | BindingFlags.Instance);
            itemContainerChangedField = itemSyncType?.GetField(
                "ItemContainerChanged",
                BindingFlags.Public | BindingFlags.Static);

            itemRecordInventoryStateMethod = itemSyncType?.GetMethod(
                "RecordInvState",
                BindingFlags.Public | BindingFlags.Static);
            itemLastInventoryStateField = itemSyncType?.GetField(
                "Client_last_inventory_state",
                BindingFlags.NonPublic | BindingFlags.Static);

            craftCommitType = FindType(assemblies, "Together.CraftCommit");
            craftRequestMethod = craftCommitType?.GetMethod(
                "Request",
                BindingFlags.Public | BindingFlags.Static,
                null,
                new Type[] { typeof(PlayerCamera), typeof(Recipe) },
                null);
            craftTryClickMethod = craftCommitType?.GetMethod(
                "TryClick",
                BindingFlags.NonPublic | BindingFlags.Static,
                null,
                new Type[] { typeof(PlayerCamera) },
                null);
            craftStepOpenField = craftCommitType?.GetField(
                "_stepOpen", BindingFlags.NonPublic | BindingFlags.Static);
            // Pending and Accepted are read from Request's return type, so both stay null whenever
            // Request itself was not found.
            craftStepPendingField = craftRequestMethod?.ReturnType.GetField(
                "Pending", BindingFlags.Public | BindingFlags.Instance);
            craftStepAcceptedField = craftRequestMethod?.ReturnType.GetField(
                "Accepted", BindingFlags.Public | BindingFlags.Instance);
            mpClientPingField = clientMainType?.GetField(
                "LOCAL_PING", BindingFlags.Public | BindingFlags.Static);

            mpLiquidCombineAnnounceMethod = bodyCombineItemsPatchType?.GetMethod(
                "DoTheCombineAnnouncement",
                BindingFlags.Public | BindingFlags.Static);

            netPlayerLookupMethod = scavPlayerType?.GetMethod(
                "TryGetPlayerAndBodyFromClientId",
                BindingFlags.Public | BindingFlags.Static);
            netServerKickMethod = netType?.GetMethod(
                "Server_Kick",
                BindingFlags.Public | BindingFlags.Static);
            forceDisconnectMethod = multiplayerType?.GetMethod(
                "_JustDisconnect",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            goBackToMainMenuMethod = multiplayerType?.GetMethod(
                "GoBackToMainMenuIfImClientAndInGame",
                BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
            uiMainMenuSetOpenMethod = uiMainMenuType?.GetMethod(
                "SetOpen",
                BindingFlags.Public | BindingFlags.Static);
            uiMainMenuIsOpenMethod = uiMainMenuType?.GetMethod(
                "IsOpen",
                BindingFlags.Public | BindingFlags.Static);
            transportLiteConnectMethod = transportLiteNetLibType?.GetMethod(
                "OnWantToConnect",
                BindingFlags.Public | BindingFlags.Static);
            transportSteamJoinLobbyMethod = transportSteamworksType?.GetMethod(
                "OnWantToJoinLobby",
                BindingFlags.Public | BindingFlags.Static);
            multiplayerStatusLogMethod = multiplayerType?.GetMethod(
                "DoMultiplayerStatusMessageLog",
                BindingFlags.Public | BindingFlags.Static);
            serverAnnounceGameStartMethod = serverMainType?.GetMethod(
                "Server_Announce_GAME_START",
                BindingFlags.Public | BindingFlags.Static);
            multiplayerOnSceneLoadedMethod = multiplayerType?.GetMethod(
                "OnSceneLoaded",
                BindingFlags.Public | BindingFlags.Static);
            serverFinishedWorldgenReceiverMethod = worldgenPatchesType?.GetMethod(
                "ServerReceiver_FinishedWorldgen",
                BindingFlags.NonPublic | BindingFlags.Static);

            localPlayerField = scavPlayerType?.GetField("LocalPlayer", BindingFlags.Public | BindingFlags.Static);
            playerBodyToPlayerDictField = scavPlayerType?.GetField("BodyToPlayerDict", BindingFlags.Public | BindingFlags.Static);
            playerClientIdToPlayerDictField = scavPlayerType?.GetField("ClientIdToPlayerDict", BindingFlags.Public | BindingFlags.Static);
            playerTeleportMethod = scavPlayerType?.GetMethod("Server_TeleportCharacter", BindingFlags.Public | BindingFlags.Instance);
            showMultiplayerMenuField = multiplayerType?.GetField("showMultiplayerMenu", BindingFlags.Public | BindingFlags.Static);
            uiCurrentTabField = uiMainMenuType?.GetField("current_tab", BindingFlags.Public | BindingFlags.Static);
            uiDirectConnectTabField = uiMainMenuType?.GetField("menutab_directconnect", BindingFlags.Public | BindingFlags.Static);
            serverLastPlayerStatesField = serverMainType?.GetField("Server_LastPlayerStates", BindingFlags.Public | BindingFlags.Static);
            serverAllClientIdsExceptHostProperty = serverMainType?.GetProperty("AllClientIdsExceptHost", BindingFlags.Public | BindingFlags.Static);
            multiplayerRulesField = multiplayerType?.GetField("rules", BindingFlags.Public | BindingFlags.Static);
            firstWorldgenParamsField = worldgenPatchType?.GetField("firstworldgenparams", BindingFlags.Public | BindingFlags.Static);
            lastBeforeGenerationStateApplyMethod = lastBeforeGenerationStateType?.GetMethod("Apply", BindingFlags.Public | BindingFlags.Instance);
            multiplayerInitFinishedEvent = mpPluginType?.GetEvent("OnInitFinish", BindingFlags.Public | BindingFlags.Static);

            // Presence needs only the multiplayer and plugin types. Every other handle is
            // optional, and each feature that needs one checks it separately.
            pluginPresent = multiplayerType != null && mpPluginType != null;
            // Clears the frame stamp so the next RefreshNetworkState that gets past its throttle
            // queries Together through the newly resolved members.
            networkStateFrame = -1;
            if (pluginPresent)
                LogCompatibilityStatus();
        }

        private static void AttachToMultiplayerInitialization()
        {
            // Subscribing is skipped when the event is missing or a handler is already attached,
            // so repeated calls add nothing.
            if (!pluginPresent || multiplayerInitFinishedEvent == null || multiplayerInitFinishedHandler != null)
                return;

            try
            {
                MethodInfo handler = typeof(MultiplayerCompat).GetMethod(
                    "OnMultiplayerInitializationFinished",
                    BindingFlags.NonPublic | BindingFlags.Static);
                // CreateDelegate binds the parameterless OnMultiplayerInitializationFinished to
                // the event's own delegate type. If that type expects arguments, this throws and
                // the subscription is only logged as failed.
                multiplayerInitFinishedHandler = Delegate.CreateDelegate(
                    multiplayerInitFinishedEvent.EventHandlerType,
                    handler);
                multiplayerInitFinishedEvent.AddEventHandler(null, multiplayerInitFinishedHandler);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("[Together] Could not subscribe to Plugin.OnInitFinish: " + ex.Message);
            }
        }

        private static void OnMultiplayerInitializationFinished()
        {
            // Resolves again before installing, since more assemblies may have loaded between
            // Initialize and Together's event.
            EnsureResolved();
            EnsureRuntimeHooksInstalled();
        }

        private static void LogCompatibilityStatus()
        {
            bool hasSeedTransport = createNamedWriterMethod != null
                && registerCustomServerReceiverMethod != null
                && registerCustomClientReceiverMethod != null
                && clientSendMethod != null
                && serverSendToPlayerMethod != null
                && serverSendToClientsMethod != null
                && writerPutBytesMethod != null
                && readerGetRemainingBytesMethod != null
                && readerAvailableBytesProperty != null
                ;
            bool hasBaseMutationApi = itemSyncType != null
                && itemContainerChangedField != null
                && netObjectRegistryType != null;
            bool hasWorldgenNetworkingHints =
                saveSystemPatchType != null
                && saveGamePatchType != null
                && lastBeforeGenerationStateType != null;
        }

        internal static int PrepareClientsForHostSaveLoad()
        {
            if (!IsNetworkRunning || !IsServer)
                return 0;

            EnsureResolved();
            // The client ids are read once, and that same list is both counted and, if needed,
            // kicked, so the returned count matches the clients acted on.
            List<object> clientIds = GetNonHostClientIds();
            if (clientIds.Count == 0)
            {
                Logger?.LogInfo("[MultiplayerCompat] Host save load: no connected clients to return to the main menu.");
                return 0;
            }

            // One broadcast tells every non-host client to leave for the main menu and arm an
            // automatic reconnect to this host.
            bool preparedSent = SendClientsBackToMainMenuForHostLoad();
            Logger?.LogInfo(string.Format(
                "[MultiplayerCompat] Host save load: returning {0} client(s) to the main menu (prepare-reconnect send {1}).",
                clientIds.Count,
                preparedSent ? "ok" : "failed"));

            // If the prepare-reconnect message could not be sent, fall back to kicking
            // the clients so they don't stay connected to a world that is being replaced.
            if (!preparedSent)
            {
                DisconnectNonHostClientsForHostSaveLoad(
                    "Host is loading a save. Please rejoin after the load finishes.",
                    clientIds);
                return clientIds.Count;
            }

            return clientIds.Count;
        }

        internal static void BeginConnectedHostSaveLoad()
        {
            if (!IsNetworkRunning || !IsServer)
                return;

            // Clients reconnect from the main menu, so their old server player states
            // are not carried across the load.
            preserveServerPlayerStatesForHostSaveLoad = false;
            preservedServerPlayerStatesForHostSaveLoad = null;
            // Remote player avatars are removed from Together's body map and from the scene before
            // the new world loads.
            ResetRemotePlayerBodiesForConnectedHostSaveLoad();
        }

        internal static void PreparePostWorldgenClientInventoryRestores()
        {
            if (!IsNetworkRunning || !IsServer)
            {
                pendingClientInventoryRestorePayloadsByPersistentId = null;
                return;
            }

            try
            {
                // Ordinal comparison means persistent ids must match byte for byte, including
                // case.
                Dictionary<string, string> pending = new Dictionary<string, string>(StringComparer.Ordinal);
                IDictionary playerDict = playerClientIdToPlayerDictField?.GetValue(null) as IDictionary;
                object localPlayer = localPlayerField?.GetValue(null);
                if (playerDict == null)
                {
                    pendingClientInventoryRestorePayloadsByPersistentId = null;
                    return;
                }

                foreach (DictionaryEntry entry in playerDict)
                {
                    object player = entry.Value;
                    // Reference comparison skips the host's own player entry.
                    if (player == null || player == localPlayer)
                        continue;

                    MethodInfo getPersistentId = player.GetType().GetMethod("GetPersistentId", BindingFlags.Public | BindingFlags.Instance);
                    string persistentId = getPersistentId?.Invoke(player, null) as string;
                    if (string.IsNullOrWhiteSpace(persistentId))
                        continue;

                    // Players without a stored snapshot are simply not added. A player with a
                    // duplicate persistent id overwrites the earlier entry.
                    if (!MultiplayerSaveBundle.TryReadLiveMpPlayerInventorySnapshot(persistentId, out string payload))
                        continue;

                    pending[persistentId] = payload;
                }

                // Stored as null when empty, matching the null-for-none rule the readers rely on.
                pendingClientInventoryRestorePayloadsByPersistentId = pending.Count > 0 ? pending : null;
            }
            catch
            {
                pendingClientInventoryRestorePayloadsByPersistentId = null;
            }
        }

        internal static void AnnounceHostSaveLoadRestart()
        {
            if (!IsNetworkRunning || !IsServer)
                return;

            EnsureResolved();
            try
            {
                // Server_Announce_GAME_START is also patched by ServerAnnounceGameStart_Prefix, so
                // this call broadcasts the QoL seed to all clients as well.
                serverAnnounceGameStartMethod?.Invoke(null, null);
            }
            catch
            {
                // Local host state was already rebuilt; clients can resend the seed
                // if this private Together helper changes shape.
            }
        }

        internal static void CancelConnectedHostSaveLoad()
        {
            // Drops all three pieces of host save-load state, whether or not a load was in
            // progress.
            preserveServerPlayerStatesForHostSaveLoad = false;
            preservedServerPlayerStatesForHostSaveLoad = null;
            pendingClientInventoryRestorePayloadsByPersistentId = null;
        }

        /// <summary>
        /// Kicks every current non-host client with the given reason, or the default load message
        /// when the reason is blank. Returns how many were kicked, or 0 when nothing was done or an
        /// error occurred.
        /// </summary>
        internal static int DisconnectNonHostClientsForHostSaveLoad(string reason = null)
        {
            return DisconnectNonHostClientsForHostSaveLoad(reason, null);
        }

        private static int DisconnectNonHostClientsForHostSaveLoad(string reason, List<object> pendingClientIds)
        {
            if (!IsNetworkRunning || !IsServer)
                return 0;

            EnsureResolved();
            if (netServerKickMethod == null)
                return 0;

            try
            {
                // The prepare path passes the ids it already counted. Kicks then go to exactly the
                // clients it reported, not to anyone who joined since.
                List<object> clientIds = pendingClientIds ?? GetNonHostClientIds();
                if (clientIds.Count == 0)
                    return 0;

                string safeReason = string.IsNullOrWhiteSpace(reason)
                    ? "Host is loading a save. Please rejoin after the load finishes."
                    : reason;
                for (int i = 0; i < clientIds.Count; i++)
                    netServerKickMethod.Invoke(null, new object[] { clientIds[i], safeReason });

                return clientIds.Count;
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Copies Together's AllClientIdsExceptHost into a new list and drops nulls. If enumeration
        /// throws midway, the ids read so far are still returned.
        /// </summary>
        private static List<object> GetNonHostClientIds()
        {
            EnsureResolved();
            List<object> clientIds = new List<object>();
            if (serverAllClientIdsExceptHostProperty == null)
                return clientIds;

            try
            {
                IEnumerable targets = serverAllClientIdsExceptHostProperty.GetValue(null, null) as IEnumerable;
                if (targets == null)
                    return clientIds;

                foreach (object clientId in targets)
                {
                    if (clientId != null)
                        clientIds.Add(clientId);
                }
            }
            catch
            {
                // Best effort only.
            }

            return clientIds;
        }

        private static bool SendClientsBackToMainMenuForHostLoad()
        {
            // The payload is empty; the message name alone tells clients what to do.
            return SendNamedStringToClients(ClientPrepareReconnectForHostLoadMessageName, string.Empty);
        }

        // Remove only Together player avatars. Non-player world bodies are untouched.
        private static void ResetRemotePlayerBodiesForConnectedHostSaveLoad()
        {
            EnsureResolved();
            // All three Together fields are needed. Without any one of them, no avatar is touched.
            if (playerBodyToPlayerDictField == null || playerClientIdToPlayerDictField == null || localPlayerField == null)
                return;

            try
            {
                IDictionary playerBodyDict = playerBodyToPlayerDictField.GetValue(null) as IDictionary;
                IDictionary playerDict = playerClientIdToPlayerDictField.GetValue(null) as IDictionary;
                object localPlayer = localPlayerField.GetValue(null);
                if (playerBodyDict == null || playerDict == null)
                {
                    return;
                }

                // Matches are collected first and removed afterwards, because removing from a
                // dictionary while enumerating it would break the enumeration.
                List<Body> remoteBodies = new List<Body>();
                List<object> remotePlayers = new List<object>();
                foreach (DictionaryEntry entry in playerBodyDict)
                {
                    Body body = entry.Key as Body;
                    object player = entry.Value;
                    if (body == null || player == null || player == localPlayer)
                        continue;

                    remoteBodies.Add(body);
                    remotePlayers.Add(player);
                }

                for (int i = 0; i < remoteBodies.Count; i++)
                    playerBodyDict.Remove(remoteBodies[i]);

                // Each remote player's public body field is set to null, so the player object no
                // longer refers to a body that is about to be destroyed. A player type without
                // that field is skipped.
                for (int i = 0; i < remotePlayers.Count; i++)
                {
                    FieldInfo bodyField = remotePlayers[i].GetType().GetField("body", BindingFlags.Public | BindingFlags.Instance);
                    bodyField?.SetValue(remotePlayers[i], null);
                }

                for (int i = 0; i < remoteBodies.Count; i++)
                {
                    Body body = remoteBodies[i];
                    if (body == null)
                        continue;

                    try
                    {
                        // Destroys the body's whole root object, not just the Body component.
                        // Unity carries out Destroy at the end of the current frame, so the object
                        // is still present for the rest of this call.
                        UnityEngine.Object.Destroy(body.transform.root.gameObject);
                    }
                    catch
                    {
                        // Best effort; the already-saved host world stays intact.
                    }
                }
            }
            catch
            {
                // Best effort.
            }
        }

        private static void RefreshNetworkState()
        {
            EnsureResolved();
            if (!pluginPresent)
            {
                cachedNetworkRunning = false;
                cachedIsClient = false;
                cachedIsServer = false;
                cachedWorldGenerated = false;
                return;
            }

            // Throttle while down: with the network off, Together is re-queried only after
            // nextInactiveNetworkRefreshTime, so at most twice a second.
            if (!cachedNetworkRunning && Time.unscaledTime < nextInactiveNetworkRefreshTime)
                return;
            // While a session runs, Together is queried at most once per frame, and every property
            // read in the same frame shares the result.
            if (networkStateFrame == Time.frameCount)
                return;

            networkStateFrame = Time.frameCount;
            // FORCE_DISABLE_MP_MOD overrides IsRunning, so a force-disabled Together reads as
            // offline everywhere in this class.
            cachedNetworkRunning = ReadStaticBool(netType, "IsRunning")
                && !ReadStaticBool(mpPluginType, "FORCE_DISABLE_MP_MOD");
            if (!cachedNetworkRunning)
            {
                // While the network is down, poll at most every half second.
                cachedIsClient = false;
                cachedIsServer = false;
                cachedWorldGenerated = false;
                nextInactiveNetworkRefreshTime = Time.unscaledTime + 0.5f;
                return;
            }

            cachedIsClient = cachedNetworkRunning && ReadStaticBool(netType, "IsClient");
            cachedIsServer = cachedNetworkRunning && ReadStaticBool(netType, "IsServer");
            cachedWorldGenerated = cachedNetworkRunning && InvokeStaticBool(
                multiplayerType,
                "IsNetworkActiveAndIsWorldGenerated");
            nextInactiveNetworkRefreshTime = 0f;
            // Each refresh during a running session calls this, and it returns at once after the
            // first attempt. This covers sessions that start without OnInitFinish having reached
            // this class.
            EnsureRuntimeHooksInstalled();
        }

        private static void EnsureRuntimeHooksInstalled()
        {
            if (!pluginPresent || runtimeHooksAttempted) return;
            // Before Together reports success, only the init event subscription is made.
            // runtimeHooksAttempted stays false, so a later call can still install everything.
            if (!ReadStaticBool(mpPluginType, "SUCCESFULLY_INITIALIZED"))
            {
                AttachToMultiplayerInitialization();
                return;
            }

            // Set before the work starts, so a failure in any step is not retried. Each step
            // records its own success in its own flag.
            runtimeHooksAttempted = true;
            RegisterSeedSyncReceiver();
            RegisterSeedRequestReceiver();
            RegisterClientInventoryRestoreRequestReceiver();
            RegisterClientInventoryRestoreResultReceiver();
            RegisterClientSpawnRequestReceiver();
            RegisterClientSpawnResultReceiver();
            RegisterClientHealRequestReceiver();
            RegisterClientHealResultReceiver();
            RegisterClientPrepareReconnectForHostLoadReceiver();
            PatchSeedAnnouncementHooks();
            PatchHostSaveLoadHooks();
            PatchPingSuppressionHooks();
            PatchCraftClickGuard();
            PatchCraftPinSuspend();
            PatchRemoteSpawnHook();

            runtimeHooksInstalled = seedSyncRegistered
                && seedRequestRegistered
                && clientInventoryRestoreRequestRegistered
                && clientInventoryRestoreResultRegistered
                && clientSpawnRequestRegistered
                && clientSpawnResultRegistered
                && clientHealRequestRegistered
                && clientHealResultRegistered
                && clientPrepareReconnectForHostLoadRegistered
                && seedAnnouncementHooksPatched
                && hostSaveLoadHooksPatched
                && pingSuppressionHooksPatched;
        }

        private static Type FindType(Assembly[] assemblies, string fullName)
        {
            // Returns the first match in the domain's assembly order. GetType with throwOnError
            // false returns null for a miss, and the catch covers assemblies that throw while
            // being inspected.
            return assemblies
                .Select(assembly =>
                {
                    try { return assembly.GetType(fullName, false); }
                    catch { return null; }
                })
                .FirstOrDefault(type => type != null);
        }

        private static void InferNetworkApiTypes()
        {
            // The reader type is the second parameter of the server receiver delegate's Invoke,
            // with by-ref unwrapped.
            if (netDataReaderType == null && customServerReceiverDelegateType != null)
            {
                MethodInfo invoke = customServerReceiverDelegateType.GetMethod("Invoke");
                ParameterInfo[] parameters = invoke?.GetParameters();
                if (parameters != null && parameters.Length == 2)
                    netDataReaderType = UnwrapByRef(parameters[1].ParameterType);
            }

            // The writer type is taken from what CreateNamedWriter(string) returns.
            if (netDataWriterType == null && netType != null)
            {
                netDataWriterType = multiplayerType?.GetMethod(
                    "CreateNamedWriter",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new Type[] { typeof(string) },
                    null)?.ReturnType;
            }

            // Any remaining gaps are filled from the first two parameters of a three-argument
            // Server_SendToClients, public or not. Types that were already known are kept.
            if (deliveryMethodType == null || netDataWriterType == null)
            {
                MethodInfo helper = netType?.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic)
                    .FirstOrDefault(method => method.Name == "Server_SendToClients" && method.GetParameters().Length == 3);
                ParameterInfo[] parameters = helper?.GetParameters();
                if (parameters != null && parameters.Length >= 2)
                {
                    deliveryMethodType = deliveryMethodType ?? UnwrapByRef(parameters[0].ParameterType);
                    netDataWriterType = netDataWriterType ?? UnwrapByRef(parameters[1].ParameterType);
                }
            }
        }

        /// <summary>
        /// Maps a ref or out parameter type to its element type, so it compares equal to the plain
        /// type.
        /// </summary>
        private static Type UnwrapByRef(Type type)
        {
            return type != null && type.IsByRef ? type.GetElementType() : type;
        }

        /// <summary>
        /// The outcome of RequestNativeCraft. Denied is the default value and also stands for every
        /// failure.
        /// </summary>
        internal enum NativeCraftState
        {
            Denied,
            Pending,
            Accepted
        }

        private static MethodInfo FindClientRegisterReceiverMethod()
        {
            EnsureResolved();
            return registerCustomClientReceiverMethod;
        }

        private static MethodInfo FindServerRegisterReceiverMethod()
        {
            EnsureResolved();
            return registerCustomServerReceiverMethod;
        }

        /// <summary>
        /// Client-side receiver: the host's SeedSync messages reach HandleSeedSyncMessage. It needs
        /// the client delegate type and the reader type, and the flag is set only once Together's
        /// register call returns normally.
        /// </summary>
        private static void RegisterSeedSyncReceiver()
        {
            if (seedSyncRegistered) return;

            EnsureResolved();
            if (customClientReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindClientRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateSeedSyncReceiverDelegate();
                registerMethod.Invoke(null, new object[] { SeedSyncMessageName, handler });
                seedSyncRegistered = true;
            }
            catch
            {
                // Seed sync remains best-effort; if the private receiver API changes,
                // local gameplay continues without hard failing singleplayer flow.
            }
        }

        /// <summary>
        /// Host-side receiver for SeedRequest. The wrapper passes only the sender id, since the
        /// request carries no data.
        /// </summary>
        private static void RegisterSeedRequestReceiver()
        {
            if (seedRequestRegistered) return;

            EnsureResolved();
            if (customServerReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindServerRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateSeedRequestReceiverDelegate();
                registerMethod.Invoke(null, new object[] { SeedRequestMessageName, handler });
                seedRequestRegistered = true;
            }
            catch
            {
                // Manual seed resend is a best-effort recovery path.
            }
        }

        /// <summary>
        /// Host-side receiver for inventory restore chunks. The wrapper passes both the sender id
        /// and the reader to HandleClientInventoryRestoreRequestMessage.
        /// </summary>
        private static void RegisterClientInventoryRestoreRequestReceiver()
        {
            if (clientInventoryRestoreRequestRegistered) return;

            EnsureResolved();
            if (customServerReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindServerRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientInventoryRestoreRequestReceiverDelegate();
                registerMethod.Invoke(null, new object[] { ClientInventoryRestoreRequestMessageName, handler });
                clientInventoryRestoreRequestRegistered = true;
            }
            catch
            {
                // Missing host receiver only means client-to-server inventory restore is unavailable.
            }
        }

        /// <summary>
        /// Client-side receiver that shows the host's inventory restore result as an in-game alert.
        /// </summary>
        private static void RegisterClientInventoryRestoreResultReceiver()
        {
            if (clientInventoryRestoreResultRegistered) return;

            EnsureResolved();
            if (customClientReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindClientRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientInventoryRestoreResultReceiverDelegate();
                registerMethod.Invoke(null, new object[] { ClientInventoryRestoreResultMessageName, handler });
                clientInventoryRestoreResultRegistered = true;
            }
            catch
            {
                // Missing client receiver only means the completion message is not shown.
            }
        }

        /// <summary>
        /// Host-side receiver for forwarded spawn commands. It passes the sender id and the reader.
        /// </summary>
        private static void RegisterClientSpawnRequestReceiver()
        {
            if (clientSpawnRequestRegistered) return;

            EnsureResolved();
            if (customServerReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindServerRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientSpawnRequestReceiverDelegate();
                // The wrapper is null when the server delegate's Invoke does not take exactly two
                // parameters. In that case nothing is registered and the flag stays false.
                if (handler == null)
                    return;

                registerMethod.Invoke(null, new object[] { ClientSpawnRequestMessageName, handler });
                clientSpawnRequestRegistered = true;
            }
            catch
            {
                // Manual client-side spawn forwarding is a private-compatibility feature.
            }
        }

        /// <summary>
        /// Client-side receiver that shows the host's spawn result as an alert.
        /// </summary>
        private static void RegisterClientSpawnResultReceiver()
        {
            if (clientSpawnResultRegistered) return;

            EnsureResolved();
            if (customClientReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindClientRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientSpawnResultReceiverDelegate();
                registerMethod.Invoke(null, new object[] { ClientSpawnResultMessageName, handler });
                clientSpawnResultRegistered = true;
            }
            catch
            {
                // Host-side spawn can still succeed even if the result receiver cannot be registered.
            }
        }

        /// <summary>
        /// Host-side receiver for heal requests. The reader is left out because only the sender's
        /// identity matters.
        /// </summary>
        private static void RegisterClientHealRequestReceiver()
        {
            if (clientHealRequestRegistered) return;

            EnsureResolved();
            if (customServerReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindServerRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientHealRequestReceiverDelegate();
                if (handler == null)
                    return;

                registerMethod.Invoke(null, new object[] { ClientHealRequestMessageName, handler });
                clientHealRequestRegistered = true;
            }
            catch
            {
                // Client-side heal is a convenience command, not required for vanilla playability.
            }
        }

        /// <summary>
        /// Client-side receiver that shows the host's heal result as an alert.
        /// </summary>
        private static void RegisterClientHealResultReceiver()
        {
            if (clientHealResultRegistered) return;

            EnsureResolved();
            if (customClientReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindClientRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientHealResultReceiverDelegate();
                registerMethod.Invoke(null, new object[] { ClientHealResultMessageName, handler });
                clientHealResultRegistered = true;
            }
            catch
            {
                // Host-side heal can still succeed even if the result receiver cannot be registered.
            }
        }

        /// <summary>
        /// Client-side receiver for the host's save-load notice, which sends this client to the
        /// main menu and arms the reconnect plan.
        /// </summary>
        private static void RegisterClientPrepareReconnectForHostLoadReceiver()
        {
            if (clientPrepareReconnectForHostLoadRegistered) return;

            EnsureResolved();
            if (customClientReceiverDelegateType == null || netDataReaderType == null)
                return;

            MethodInfo registerMethod = FindClientRegisterReceiverMethod();
            if (registerMethod == null)
                return;

            try
            {
                object handler = CreateClientPrepareReconnectForHostLoadReceiverDelegate();
                registerMethod.Invoke(null, new object[] { ClientPrepareReconnectForHostLoadMessageName, handler });
                clientPrepareReconnectForHostLoadRegistered = true;
            }
            catch
            {
                // The host can still load even if this optional reconnect notification
                // cannot be registered with the current Together receiver set.
            }
        }

        /// <summary>
        /// Each Create method pairs a DynamicMethod name with a handler in this class. The handler
        /// must be a private static method whose parameters match the IL that the shared builders
        /// emit.
        /// </summary>
        private static object CreateSeedSyncReceiverDelegate()
        {
            return CreateClientReceiverDelegate("QoL_TogetherSeedSyncReceiver", "HandleSeedSyncMessage");
        }

        private static object CreateSeedRequestReceiverDelegate()
        {
            return CreateServerReceiverDelegate("QoL_TogetherSeedRequestReceiver", "HandleSeedRequestMessage", false);
        }

        private static object CreateClientInventoryRestoreRequestReceiverDelegate()
        {
            return CreateServerReceiverDelegate(
                "QoL_TogetherClientInventoryRestoreRequestReceiver",
                "HandleClientInventoryRestoreRequestMessage",
                true);
        }

        private static object CreateClientInventoryRestoreResultReceiverDelegate()
        {
            return CreateClientReceiverDelegate(
                "QoL_TogetherClientInventoryRestoreResultReceiver",
                "HandleClientInventoryRestoreResultMessage");
        }

        private static object CreateClientSpawnRequestReceiverDelegate()
        {
            return CreateServerReceiverDelegate(
                "QoL_TogetherClientSpawnRequestReceiver",
                "HandleClientSpawnRequestMessage",
                true);
        }

        private static object CreateClientSpawnResultReceiverDelegate()
        {
            return CreateClientReceiverDelegate(
                "QoL_TogetherClientSpawnResultReceiver",
                "HandleClientSpawnResultMessage");
        }

        private static object CreateClientHealRequestReceiverDelegate()
        {
            return CreateServerReceiverDelegate(
                "QoL_TogetherClientHealRequestReceiver",
                "HandleClientHealRequestMessage",
                false);
        }

        private static object CreateClientHealResultReceiverDelegate()
        {
            return CreateClientReceiverDelegate(
                "QoL_TogetherClientHealResultReceiver",
                "HandleClientHealResultMessage");
        }

        private static object CreateClientPrepareReconnectForHostLoadReceiverDelegate()
        {
            return CreateClientReceiverDelegate(
                "QoL_TogetherClientPrepareReconnectForHostLoadReceiver",
                "HandleClientPrepareReconnectForHostLoadMessage");
        }

        /// <summary>
        /// Builds a one-parameter method of the client delegate's exact shape that calls handler(0,
        /// reader). Client handlers share the (uint, object) signature of the server ones and
        /// receive 0 as the sender id.
        /// </summary>
        private static object CreateClientReceiverDelegate(string methodName, string handlerName)
        {
            EnsureResolved();
            MethodInfo invoke = customClientReceiverDelegateType?.GetMethod("Invoke");
            MethodInfo handler = typeof(MultiplayerCompat).GetMethod(
                handlerName,
                BindingFlags.NonPublic | BindingFlags.Static);
            if (invoke == null || handler == null)
                return null;

            ParameterInfo[] invokeParameters = invoke.GetParameters();
            // Any other parameter count means Together's delegate changed shape. Null is returned,
            // and the caller's Invoke then registers that null or fails inside its catch.
            if (invokeParameters.Length != 1)
                return null;

            Type readerType = UnwrapByRef(invokeParameters[0].ParameterType);
            // The final true skips visibility checks, so the emitted code may call this class's
            // private handlers. Tying it to this module places it alongside them.
            DynamicMethod wrapper = new DynamicMethod(
                methodName,
                typeof(void),
                new Type[] { readerType },
                typeof(MultiplayerCompat).Module,
                true);
            ILGenerator il = wrapper.GetILGenerator();
            // IL order: push the integer 0, push the reader argument, call the static handler,
            // return. The handler's parameters must be (uint, object), or the generated method
            // fails when Together first invokes it.
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, handler);
            il.Emit(OpCodes.Ret);
            return wrapper.CreateDelegate(customClientReceiverDelegateType);
        }

        /// <summary>
        /// Builds a two-parameter method of the server delegate's shape. It turns the sender into a
        /// uint with GetPlayerClientId and then calls handler(id), or handler(id, reader) when
        /// includeReader is true.
        /// </summary>
        private static object CreateServerReceiverDelegate(string methodName, string handlerName, bool includeReader)
        {
            EnsureResolved();
            MethodInfo invoke = customServerReceiverDelegateType?.GetMethod("Invoke");
            MethodInfo handler = typeof(MultiplayerCompat).GetMethod(
                handlerName,
                BindingFlags.NonPublic | BindingFlags.Static);
            if (invoke == null || handler == null)
                return null;

            ParameterInfo[] invokeParameters = invoke.GetParameters();
            if (invokeParameters.Length != 2)
                return null;

            // The sender parameter has Together's player type. GetPlayerClientId takes it as
            // object and reads its playerId member.
            Type senderType = UnwrapByRef(invokeParameters[0].ParameterType);
            Type readerType = UnwrapByRef(invokeParameters[1].ParameterType);
            DynamicMethod wrapper = new DynamicMethod(
                methodName,
                typeof(void),
                new Type[] { senderType, readerType },
                typeof(MultiplayerCompat).Module,
                true);
            ILGenerator il = wrapper.GetILGenerator();
            // IL order: load the sender, call GetPlayerClientId, which leaves a uint on the stack,
            // optionally load the reader, call the handler, return.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(MultiplayerCompat).GetMethod(
                "GetPlayerClientId",
                BindingFlags.NonPublic | BindingFlags.Static));
            if (includeReader)
                il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, handler);
            il.Emit(OpCodes.Ret);
            return wrapper.CreateDelegate(customServerReceiverDelegateType);
        }

        /// <summary>
        /// Reads the sender's playerId property or field and converts it. A null sender or an
        /// unreadable id gives 0.
        /// </summary>
        private static uint GetPlayerClientId(object player)
        {
            if (player == null)
                return 0u;

            return ConvertSenderIdToUInt(ReadInstanceMemberValue(player, "playerId"));
        }

        /// <summary>
        /// Tries, in order: an enum value, an id field, an id property, then a plain numeric
        /// conversion. Anything that fails or overflows gives 0. For example, a struct whose id
        /// field holds (ushort)7 converts to 7.
        /// </summary>
        private static uint ConvertSenderIdToUInt(object senderClientId)
        {
            if (senderClientId == null)
                return 0u;

            try
            {
                Type type = senderClientId.GetType();
                if (type.IsEnum)
                    return Convert.ToUInt32(senderClientId, CultureInfo.InvariantCulture);

                FieldInfo idField = type.GetField(
                    "id",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (idField != null)
                {
                    object id = idField.GetValue(senderClientId);
                    if (id != null)
                        return Convert.ToUInt32(id, CultureInfo.InvariantCulture);
                }

                PropertyInfo idProperty = type.GetProperty(
                    "id",
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                if (idProperty != null)
                {
                    object id = idProperty.GetValue(senderClientId, null);
                    if (id != null)
                        return Convert.ToUInt32(id, CultureInfo.InvariantCulture);
                }

                return Convert.ToUInt32(senderClientId, CultureInfo.InvariantCulture);
            }
            catch
            {
                return 0u;
            }
        }

        /// <summary>
        /// Three patches are installed together, or none if any target or patch method is missing.
        /// Prefixes go on the host's game-start and seed announcements, and a postfix goes on the
        /// client's seed-announce receiver.
        /// </summary>
        private static void PatchSeedAnnouncementHooks()
        {
            if (seedAnnouncementHooksPatched)
                return;

            EnsureResolved();
            if (serverMainType == null || harmony == null)
                return;

            MethodInfo announceGameStart = serverMainType.GetMethod(
                "Server_Announce_GAME_START",
                BindingFlags.Public | BindingFlags.Static);
            MethodInfo announceGameStartPrefix = typeof(MultiplayerCompat).GetMethod(
                "ServerAnnounceGameStart_Prefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo announceSeed = serverMainType.GetMethod(
                "Server_AnnounceSeed",
                BindingFlags.Public | BindingFlags.Static);
            MethodInfo announceSeedPrefix = typeof(MultiplayerCompat).GetMethod(
                "ServerAnnounceSeed_Prefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo receiverGenerateWorldSeed = clientMainType?.GetMethod(
                "ClientReceiver__GenerateWorld_SeedAnnounce",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo generateWorldPostfix = typeof(MultiplayerCompat).GetMethod(
                "ClientGenerateWorldSeedAnnounce_Postfix",
                BindingFlags.NonPublic | BindingFlags.Static);

            if (announceGameStart == null || announceGameStartPrefix == null || announceSeed == null
                || announceSeedPrefix == null || receiverGenerateWorldSeed == null || generateWorldPostfix == null)
                return;

            try
            {
                harmony.Patch(announceGameStart, prefix: new HarmonyMethod(announceGameStartPrefix));
                harmony.Patch(announceSeed, prefix: new HarmonyMethod(announceSeedPrefix));
                harmony.Patch(receiverGenerateWorldSeed, postfix: new HarmonyMethod(generateWorldPostfix));
                seedAnnouncementHooksPatched = true;
            }
            catch
            {
                // Without these hooks the mod still works, just without host seed broadcasts.
            }
        }

        /// <summary>
        /// Pairs a prefix on ScavPlayer.PointFingerAt with a prefix on Net.Client_Send. When the
        /// first prefix skips a local point, the second drops the next outgoing client send.
        /// </summary>
        private static void PatchPingSuppressionHooks()
        {
            if (pingSuppressionHooksPatched || !pluginPresent)
                return;

            EnsureResolved();
            MethodInfo pointFingerAt = scavPlayerType?.GetMethod(
                "PointFingerAt",
                BindingFlags.Public | BindingFlags.Instance);
            MethodInfo clientSend = FindStaticMethod(
                netType,
                "Client_Send",
                new Type[] { deliveryMethodType, netDataWriterType });
            MethodInfo pointFingerAtPrefix = typeof(MultiplayerCompat).GetMethod(
                "PointFingerAtSuppressionPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo clientSendPrefix = typeof(MultiplayerCompat).GetMethod(
                "ClientSendAfterPointFingerPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);

            if (pointFingerAt == null || clientSend == null || pointFingerAtPrefix == null || clientSendPrefix == null)
                return;

            try
            {
                harmony.Patch(pointFingerAt, prefix: new HarmonyMethod(pointFingerAtPrefix));
                harmony.Patch(clientSend, prefix: new HarmonyMethod(clientSendPrefix));
                pingSuppressionHooksPatched = true;
            }
            catch
            {
                // QoL keeps running even if the client ping packet owner changes.
            }
        }

        /// <summary>
        /// Wraps Multiplayer.OnSceneLoaded with a prefix and a postfix that carry
        /// Server_LastPlayerStates across the scene load. It also adds a postfix on the server's
        /// finished-worldgen receiver, which starts pending inventory restores.
        /// </summary>
        private static void PatchHostSaveLoadHooks()
        {
            if (hostSaveLoadHooksPatched || harmony == null)
                return;

            EnsureResolved();
            if (multiplayerOnSceneLoadedMethod == null || serverFinishedWorldgenReceiverMethod == null)
                return;

            MethodInfo prefix = typeof(MultiplayerCompat).GetMethod(
                "MultiplayerOnSceneLoaded_Prefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo postfix = typeof(MultiplayerCompat).GetMethod(
                "MultiplayerOnSceneLoaded_Postfix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo finishedWorldgenPostfix = typeof(MultiplayerCompat).GetMethod(
                "ServerReceiverFinishedWorldgen_Postfix",
                BindingFlags.NonPublic | BindingFlags.Static);

            if (prefix == null || postfix == null || finishedWorldgenPostfix == null)
                return;

            try
            {
                harmony.Patch(
                    multiplayerOnSceneLoadedMethod,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix));
                harmony.Patch(
                    serverFinishedWorldgenReceiverMethod,
                    postfix: new HarmonyMethod(finishedWorldgenPostfix));
                hostSaveLoadHooksPatched = true;
            }
            catch
            {
                // Host save-load still works without preserving existing client player states.
            }
        }

        private static void PatchCraftClickGuard()
        {
            // Needs only CraftCommit.TryClick. The prefix compares the current frame with the one
            // MarkCraftHandled stored.
            if (craftClickGuardPatched || !pluginPresent || craftTryClickMethod == null)
                return;

            MethodInfo prefix = typeof(MultiplayerCompat).GetMethod(
                "CraftTryClickGuardPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            if (prefix == null)
                return;

            try
            {
                harmony.Patch(craftTryClickMethod, prefix: new HarmonyMethod(prefix));
                craftClickGuardPatched = true;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to install the crafting click guard: " + ex.Message);
            }
        }

        // Skip Together's TryClick in a frame whose craft this mod already handled.
        private static bool CraftTryClickGuardPrefix()
        {
            // Returning false makes Harmony skip TryClick. It does so only in the exact frame
            // MarkCraftHandled recorded, so the next frame's clicks reach Together again.
            return handledCraftFrame != Time.frameCount;
        }

        private static void PatchCraftPinSuspend()
        {
            // HandleServer is looked up with AccessTools, so it is found whether or not it is
            // public.
            if (craftPinSuspendPatched || !pluginPresent || craftCommitType == null)
                return;

            MethodInfo handleServer = AccessTools.Method(craftCommitType, "HandleServer");
            MethodInfo prefix = typeof(MultiplayerCompat).GetMethod(
                "CraftHandleServerPrefix",
                BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo finalizer = typeof(MultiplayerCompat).GetMethod(
                "CraftHandleServerFinalizer",
                BindingFlags.NonPublic | BindingFlags.Static);
            if (handleServer == null || prefix == null || finalizer == null)
                return;

            try
            {
                // A finalizer runs even when HandleServer throws, unlike a postfix. Suspended is
                // therefore reset after every call that the prefix started.
                harmony.Patch(handleServer, prefix: new HarmonyMethod(prefix), finalizer: new HarmonyMethod(finalizer));
                craftPinSuspendPatched = true;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to isolate ingredient picks from remote crafts: " + ex.Message);
            }
        }

        // Our ingredient pins stand down while Together's host handles a craft.
        private static void CraftHandleServerPrefix()
        {
            CraftIngredientPins.Suspended = true;
        }

        /// <summary>
        /// A void finalizer leaves any exception from HandleServer as it was, so Harmony still
        /// rethrows it.
        /// </summary>
        private static void CraftHandleServerFinalizer()
        {
            CraftIngredientPins.Suspended = false;
        }

        private static bool PointFingerAtSuppressionPrefix(object __instance)
        {
            // __instance is the ScavPlayer doing the pointing. Remote players' points always run
            // unchanged.
            if (!IsLocalNetPlayer(__instance))
                return true;

            // Quick stash is checked first. If it consumes the input, the point is skipped and its
            // outgoing packet is dropped too.
            if (QuickStashPatcher.TryHandleQuickStashBeforeMultiplayerPing())
            {
                suppressNextPointFingerClientSend = true;
                return false;
            }

            // Otherwise the point runs unless QuickStashPatcher currently asks for pings to be
            // suppressed.
            if (!QuickStashPatcher.ShouldSuppressMultiplayerPointPingNow())
                return true;

            suppressNextPointFingerClientSend = true;
            return false;
        }

        private static bool IsLocalNetPlayer(object player)
        {
            if (player == null || localPlayerField == null)
                return false;

            try
            {
                // Reference comparison with Together's LocalPlayer. The result is false when
                // either side is missing or the read throws.
                return player == localPlayerField.GetValue(null);
            }
            catch
            {
                return false;
            }
        }

        private static bool ClientSendAfterPointFingerPrefix()
        {
            // Runs before every Net.Client_Send. With the flag clear the send goes through. With
            // it set, exactly one send is swallowed and the flag is cleared.
            if (!suppressNextPointFingerClientSend)
                return true;

            suppressNextPointFingerClientSend = false;
            return false;
        }

        private static void MultiplayerOnSceneLoaded_Prefix()
        {
            // Copies Together's player states before OnSceneLoaded runs, but only while
            // preservation has been requested.
            if (!preserveServerPlayerStatesForHostSaveLoad)
                return;

            CaptureServerLastPlayerStatesForHostSaveLoad();
        }

        private static void MultiplayerOnSceneLoaded_Postfix()
        {
            // With nothing captured, both preservation fields are cleared. Otherwise the captured
            // entries are written back over whatever OnSceneLoaded left in place.
            if (preservedServerPlayerStatesForHostSaveLoad == null || preservedServerPlayerStatesForHostSaveLoad.Count == 0)
            {
                preserveServerPlayerStatesForHostSaveLoad = false;
                preservedServerPlayerStatesForHostSaveLoad = null;
                return;
            }

            RestoreServerLastPlayerStatesAfterHostSaveLoad();
        }

        private static void ServerReceiverFinishedWorldgen_Postfix(object __0)
        {
            // Runs only on the host while at least one inventory snapshot is waiting.
            if (!IsNetworkRunning || !IsServer || pendingClientInventoryRestorePayloadsByPersistentId == null
                || pendingClientInventoryRestorePayloadsByPersistentId.Count == 0)
                return;

            try
            {
                // __0 is the receiver's first argument, taken as the client that finished
                // worldgen. It is converted to a uint id the same way sender ids are.
                uint clientId = ConvertSenderIdToUInt(__0);
                // With no body yet there is nothing to restore into, and the pending entry stays
                // for a later call.
                if (GetBodyFromClientId(clientId) == null)
                    return;

                // TryGetPlayerAndBodyFromClientId returns the player and body through out
                // parameters, which are read back from args[1] and args[2].
                object[] args = new object[] { CoerceClientIdForMethod(netPlayerLookupMethod, clientId), null, null };
                object found = netPlayerLookupMethod.Invoke(null, args);
                object player = found is bool && (bool)found ? args[1] : null;
                string persistentId = player?.GetType().GetMethod(
                    "GetPersistentId", BindingFlags.Public | BindingFlags.Instance)?.Invoke(player, null) as string;
                if (string.IsNullOrWhiteSpace(persistentId)
                    || !pendingClientInventoryRestorePayloadsByPersistentId.TryGetValue(persistentId, out string payload))
                    return;

                // The restore runs as a coroutine on the main camera, so it can wait before
                // applying. If no camera exists, nothing is started and the entry stays pending.
                PlayerCamera.main?.StartCoroutine(ApplyPostWorldgenClientInventoryRestoreCoroutine(clientId, persistentId, payload));
            }
            catch
            {
                // The client can still restore its inventory manually.
            }
        }

        private static IEnumerator ApplyPostWorldgenClientInventoryRestoreCoroutine(uint clientId, string persistentId, string payload)
        {
            // Waits half a second of scaled game time. A paused game therefore delays the restore.
            yield return new WaitForSeconds(0.5f);

            Body body = GetBodyFromClientId(clientId);
            if (body == null)
                yield break;

            // Applies only if the pending payload for this id is still the same string. A cancel
            // or a newer snapshot in the meantime takes precedence.
            if (pendingClientInventoryRestorePayloadsByPersistentId == null
                || !pendingClientInventoryRestorePayloadsByPersistentId.TryGetValue(persistentId, out string current)
                || !string.Equals(current, payload, StringComparison.Ordinal))
                yield break;

            // On failure the entry stays in the map, so a later finished-worldgen call can try
            // again.
            if (!MultiplayerSaveBundle.TryApplyClientInventoryPayload(body, payload, out string error))
                yield break;

            // After a successful apply, every item on the body is registered and synced, and the
            // entry is removed. The map becomes null once empty.
            SyncBodyInventory(body);
            pendingClientInventoryRestorePayloadsByPersistentId.Remove(persistentId);
            if (pendingClientInventoryRestorePayloadsByPersistentId.Count == 0)
                pendingClientInventoryRestorePayloadsByPersistentId = null;
        }

        private static void ServerAnnounceGameStart_Prefix()
        {
            // Every game-start announcement also broadcasts the QoL seed to all non-host clients.
            AnnounceCurrentSeedToClients();
        }

        private static void ServerAnnounceSeed_Prefix(object __0)
        {
            // Imported worldgen state takes priority over the QoL seed. Only when none is pending
            // is the QoL seed turned into fresh worldgen parameters.
            if (!ApplyPendingHostWorldgenState())
                ApplyQoLSeedBeforeMultiplayerHostWorldgenCapture();

            // __0 is the announcement's target collection, reused so the QoL seed goes to the same
            // clients.
            AnnounceCurrentSeedToTargets(__0);
        }

        private static void ClientGenerateWorldSeedAnnounce_Postfix()
        {
            // A client that finished the seed-announce receiver without a QoL seed asks the host
            // for one, subject to the two-second rate limit.
            if (!SeedManager.IsSeeded)
                RequestSeedResend();
        }

        private static bool ApplyQoLSeedBeforeMultiplayerHostWorldgenCapture()
        {
            // Skipped when imported state is pending, so this path never overwrites it.
            if (!IsNetworkRunning || !IsServer || !SeedManager.IsSeeded || HasPendingHostWorldgenState)
                return false;

            try
            {
                // Unity's global Random is seeded with the current layer seed before the new state
                // is created. Anything the state's constructor draws from Random therefore comes
                // from the seeded sequence.
                UnityEngine.Random.InitState(SeededRunPatcher.GetCurrentLayerSeed());
                if (firstWorldgenParamsField != null && lastBeforeGenerationStateType != null)
                {
                    // A freshly constructed LastBeforeGenerationState becomes firstworldgenparams,
                    // and its Apply is then called on it.
                    object state = Activator.CreateInstance(lastBeforeGenerationStateType);
                    firstWorldgenParamsField.SetValue(null, state);
                    lastBeforeGenerationStateApplyMethod?.Invoke(state, null);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void CaptureServerLastPlayerStatesForHostSaveLoad()
        {
            EnsureResolved();
            if (serverLastPlayerStatesField == null)
            {
                preserveServerPlayerStatesForHostSaveLoad = false;
                return;
            }

            try
            {
                // Entries are copied into a list rather than keeping the dictionary reference, so
                // the copy survives even if OnSceneLoaded clears or replaces that dictionary.
                IDictionary states = serverLastPlayerStatesField.GetValue(null) as IDictionary;
                if (states == null)
                {
                    preserveServerPlayerStatesForHostSaveLoad = false;
                    return;
                }

                preservedServerPlayerStatesForHostSaveLoad = new List<DictionaryEntry>(states.Count);
                foreach (DictionaryEntry entry in states)
                    preservedServerPlayerStatesForHostSaveLoad.Add(entry);
            }
            catch
            {
                preserveServerPlayerStatesForHostSaveLoad = false;
                preservedServerPlayerStatesForHostSaveLoad = null;
            }
        }

        private static void RestoreServerLastPlayerStatesAfterHostSaveLoad()
        {
            EnsureResolved();
            try
            {
                IDictionary states = serverLastPlayerStatesField?.GetValue(null) as IDictionary;
                if (states == null)
                    return;

                // Each captured entry is written back by key, overwriting any state Together
                // created for the same client during the load.
                foreach (DictionaryEntry entry in preservedServerPlayerStatesForHostSaveLoad)
                    states[entry.Key] = entry.Value;
            }
            catch
            {
                // Clients fall back to Together's fresh player states.
            }
            finally
            {
                // The finally clears preservation even when the write-back fails, so the next
                // scene load does not restore stale states.
                preserveServerPlayerStatesForHostSaveLoad = false;
                preservedServerPlayerStatesForHostSaveLoad = null;
            }
        }

        private static bool ApplyPendingHostWorldgenState()
        {
            if (string.IsNullOrEmpty(pendingHostWorldgenStatePayload) || !IsNetworkRunning || !IsServer)
                return false;

            EnsureResolved();
            if (firstWorldgenParamsField == null || lastBeforeGenerationStateType == null)
                return false;

            // The payload is taken and cleared before parsing, so a corrupt payload is tried once
            // and then dropped.
            string payload = pendingHostWorldgenStatePayload;
            pendingHostWorldgenStatePayload = null;
            try
            {
                // The deserialized state replaces firstworldgenparams, and its Apply is then
                // called, in the same steps as the QoL-seed path.
                if (!TryDeserializeLastBeforeGenerationState(payload, out object state) || state == null)
                    return false;

                firstWorldgenParamsField.SetValue(null, state);
                lastBeforeGenerationStateApplyMethod?.Invoke(state, null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool TrySerializeLastBeforeGenerationState(object state, out string payload)
        {
            payload = null;
            EnsureResolved();
            // Serialization needs the state type, the writer type and Together's
            // MyLiteNetLibExtensions; without any of them it fails.
            if (state == null || lastBeforeGenerationStateType == null || netDataWriterType == null || netExtensionsType == null)
                return false;

            try
            {
                object writer = Activator.CreateInstance(netDataWriterType);
                // A Put(writer, state) overload, exact or generic, writes the struct.
                // CopyData(writer, 0) then returns the written bytes, which are stored as base64.
                MethodInfo putMethod = FindNetworkMemcpyMethod("Put", netDataWriterType, lastBeforeGenerationStateType);
                MethodInfo copyMethod = FindStaticMethod(netExtensionsType, "CopyData", new Type[] { netDataWriterType, typeof(int) });
                if (putMethod == null || copyMethod == null)
                    return false;

                putMethod.Invoke(null, new object[] { writer, state });
                byte[] bytes = copyMethod.Invoke(null, new object[] { writer, 0 }) as byte[];
                // A null or empty byte array counts as failure, so an empty payload is never
                // produced.
                if (bytes == null || bytes.Length == 0)
                    return false;

                payload = Convert.ToBase64String(bytes);
                return true;
            }
            catch
            {
                payload = null;
                return false;
            }
        }

        private static bool TryDeserializeLastBeforeGenerationState(string payload, out object state)
        {
            state = null;
            EnsureResolved();
            // Deserialization mirrors serialization: the reader, state type and extensions type
            // must all be present.
            if (string.IsNullOrWhiteSpace(payload) || lastBeforeGenerationStateType == null || netDataReaderType == null || netExtensionsType == null)
                return false;

            try
            {
                byte[] bytes = Convert.FromBase64String(payload.Trim());
                object reader = Activator.CreateInstance(netDataReaderType, new object[] { bytes });
                // Get takes the state by reference, so the by-ref form of the state type is what
                // the second parameter must match.
                MethodInfo getMethod = FindNetworkMemcpyMethod("Get", netDataReaderType, lastBeforeGenerationStateType.MakeByRefType());
                if (getMethod == null)
                    return false;

                // A default instance is boxed into args so the ref parameter has something to
                // write into. Reflection copies the written value back into args[1].
                object[] args = new object[] { reader, Activator.CreateInstance(lastBeforeGenerationStateType) };
                getMethod.Invoke(null, args);
                state = args[1];
                return state != null;
            }
            catch
            {
                state = null;
                return false;
            }
        }

        /// <summary>
        /// Searches MyLiteNetLibExtensions for a two-parameter static method with the given name
        /// and exact first parameter. An exact second parameter wins. Otherwise a one-argument
        /// generic method is closed over LastBeforeGenerationState and accepted if its second
        /// parameter then matches, which also covers Get(reader, ref T).
        /// </summary>
        private static MethodInfo FindNetworkMemcpyMethod(string name, Type firstParameter, Type secondParameter)
        {
            if (netExtensionsType == null || firstParameter == null || secondParameter == null)
                return null;

            foreach (MethodInfo method in netExtensionsType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static))
            {
                if (method.Name != name)
                    continue;

                ParameterInfo[] parameters = method.GetParameters();
                if (parameters.Length != 2 || parameters[0].ParameterType != firstParameter)
                    continue;

                if (parameters[1].ParameterType == secondParameter)
                    return method;

                if (method.IsGenericMethodDefinition && method.GetGenericArguments().Length == 1)
                {
                    try
                    {
                        MethodInfo closed = method.MakeGenericMethod(lastBeforeGenerationStateType);
                        ParameterInfo[] closedParameters = closed.GetParameters();
                        if (closedParameters.Length == 2 && closedParameters[1].ParameterType == secondParameter)
                            return closed;
                    }
                    catch
                    {
                        // Generic constraints did not fit; keep looking.
                    }
                }
            }

            return null;
        }

        private static void AnnounceCurrentSeedToTargets(object targets)
        {
            if (!IsNetworkRunning || !IsServer || !SeedManager.IsSeeded)
                return;

            string payload = BuildSeedPayload(SeedManager.CurrentSeed, SeedManager.InputString);
            SendNamedStringToTargets(SeedSyncMessageName, payload, targets);
        }

        private static void HandleSeedRequestMessage(uint senderClientId)
        {
            try
            {
                // Answers only the client that asked, not every client.
                if (!IsNetworkRunning || !IsServer || !SeedManager.IsSeeded)
                    return;

                string payload = BuildSeedPayload(SeedManager.CurrentSeed, SeedManager.InputString);
                SendNamedStringToClient(SeedSyncMessageName, payload, senderClientId);
            }
            catch
            {
                // Best effort.
            }
        }

        private static void HandleClientInventoryRestoreRequestMessage(uint senderClientId, object reader)
        {
            try
            {
                if (!IsNetworkRunning || !IsServer || reader == null)
                    return;

                // Cheat rules are checked for every chunk, so a rule change mid-upload rejects the
                // remaining chunks.
                if (!ClientCheatCommandsAllowed())
                {
                    SendClientInventoryRestoreResult(senderClientId, false, "Host has sv_cheats or client commands disabled.");
                    return;
                }

                // Each chunk goes through validation and assembly. Only the chunk that completes
                // the upload carries a payload onward.
                string chunk = ReadNamedUtf8Payload(reader);
                if (!TryAcceptInventoryRestoreChunk(senderClientId, chunk, out string payload, out string chunkError))
                {
                    SendClientInventoryRestoreResult(senderClientId, false, chunkError ?? "Inventory snapshot transfer was invalid.");
                    return;
                }

                // A null payload after a successful accept means more chunks are expected. Nothing
                // is sent back until the last one arrives.
                if (payload == null)
                    return;

                Body body = GetBodyFromClientId(senderClientId);
                if (body == null)
                {
                    SendClientInventoryRestoreResult(senderClientId, false, "Host could not find your player body.");
                    return;
                }

                // MultiplayerSaveBundle applies the snapshot to the sender's body, and its error
                // text, if any, is passed back to the client.
                if (!MultiplayerSaveBundle.TryApplyClientInventoryPayload(body, payload, out string error))
                {
                    SendClientInventoryRestoreResult(senderClientId, false, error ?? "Inventory restore failed.");
                    return;
                }

                // After the snapshot is applied, the body's items are registered and synced
                // through Together before success is reported.
                SyncBodyInventory(body);
                SendClientInventoryRestoreResult(senderClientId, true, "Restored inventory from QoL slot.");
            }
            catch
            {
                SendClientInventoryRestoreResult(senderClientId, false, "Inventory restore failed on host.");
            }
        }

        private static void HandleClientInventoryRestoreResultMessage(uint senderClientId, object reader)
        {
            try
            {
                string payload = ReadNamedUtf8Payload(reader);
                if (string.IsNullOrWhiteSpace(payload))
                    return;

                // The result format is "1" or "0", then '|', then a base64 UTF-8 message. A split
                // limit of 2 keeps any later '|' inside the second part.
                string[] parts = payload.Split(new char[] { '|' }, 2);
                bool ok = parts.Length != 0 && parts[0] == "1";
                // Without a message part, a default text for the flag is shown. A malformed base64
                // part throws and is ignored by the catch.
                string message = parts.Length > 1
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]))
                    : ok ? "Inventory restored." : "Inventory restore failed.";
                if (PlayerCamera.main != null)
                    PlayerCamera.main.DoAlert(message);
            }
            catch
            {
                // Malformed result messages are ignored.
            }
        }

        private static void HandleClientSpawnRequestMessage(uint senderClientId, object reader)
        {
            try
            {
                if (!IsNetworkRunning || !IsServer || reader == null)
                    return;

                // Checks run in order: cheat rules, non-empty text, the "spawn " prefix, a
                // conscious body for the sender, then parsing and spawning. Each failure is
                // reported back with its own message.
                if (!ClientCheatCommandsAllowed())
                {
                    SendClientSpawnResult(senderClientId, false, "Host has sv_cheats or client commands disabled.");
                    return;
                }

                string commandString = ReadNamedUtf8Payload(reader);
                if (string.IsNullOrWhiteSpace(commandString))
                {
                    SendClientSpawnResult(senderClientId, false, "Spawn command was empty.");
                    return;
                }

                // The prefix test ignores leading spaces and letter case, so "  SPAWN x 1,2"
                // passes here. TryExecuteClientSpawnCommand then splits the text on spaces.
                if (!commandString.TrimStart().StartsWith("spawn ", StringComparison.OrdinalIgnoreCase))
                {
                    SendClientSpawnResult(senderClientId, false, "Only spawn commands can be forwarded.");
                    return;
                }

                Body body = GetBodyFromClientId(senderClientId);
                // An unconscious body counts as not found, so a downed player cannot spawn items.
                if (body == null || !body.conscious)
                {
                    SendClientSpawnResult(senderClientId, false, "Host could not find your active player body.");
                    return;
                }

                if (!TryExecuteClientSpawnCommand(commandString, body, out string resultMessage))
                {
                    SendClientSpawnResult(senderClientId, false,
                        string.IsNullOrWhiteSpace(resultMessage) ? "Spawn request failed on host." : resultMessage);
                    return;
                }

                // The success message from TryExecuteClientSpawnCommand names the entity, the copy
                // count and the position.
                SendClientSpawnResult(senderClientId, true, resultMessage);
            }
            catch
            {
                SendClientSpawnResult(senderClientId, false, "Spawn request failed on host.");
            }
        }

        private static void HandleClientSpawnResultMessage(uint senderClientId, object reader)
        {
            try
            {
                string payload = ReadNamedUtf8Payload(reader);
                if (string.IsNullOrWhiteSpace(payload))
                    return;

                // Same "1|base64" or "0|base64" format as the other result messages, with
                // spawn-specific default texts.
                string[] parts = payload.Split(new char[] { '|' }, 2);
                bool ok = parts.Length != 0 && parts[0] == "1";
                string message = parts.Length > 1
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]))
                    : ok ? "Spawn request completed." : "Spawn request failed.";
                if (PlayerCamera.main != null)
                    PlayerCamera.main.DoAlert(message);
            }
            catch
            {
                // Malformed result messages are ignored.
            }
        }

        private static void HandleClientHealRequestMessage(uint senderClientId)
        {
            try
            {
                if (!IsNetworkRunning || !IsServer)
                    return;

                if (!ClientCheatCommandsAllowed())
                {
                    SendClientHealResult(senderClientId, false, "Host has sv_cheats or client commands disabled.");
                    return;
                }

                // The player is looked up through ClientIdToPlayerDict. It needs a non-empty
                // playerName and a public Server_HealCharacter on its runtime type.
                object player = GetPlayerFromClientId(senderClientId);
                string playerName = ReadInstanceMemberValue(player, "playerName") as string;
                if (player == null || string.IsNullOrWhiteSpace(playerName))
                {
                    SendClientHealResult(senderClientId, false, "Host could not find your player name.");
                    return;
                }

                MethodInfo healMethod = player.GetType().GetMethod("Server_HealCharacter", BindingFlags.Public | BindingFlags.Instance);
                if (healMethod == null)
                {
                    SendClientHealResult(senderClientId, false, "Together's server heal operation is unavailable.");
                    return;
                }

                healMethod.Invoke(player, null);
                Body body = GetBodyFromClientId(senderClientId);
                // After Together's heal, CUCoreLib's RaiseOnHeal is also tried for the body when
                // that library is loaded.
                if (body != null)
                    TryRaiseCUCoreLibHealEvent(body);

                SendClientHealResult(senderClientId, true, "Healed player on host.");
            }
            catch
            {
                SendClientHealResult(senderClientId, false, "Heal request failed on host.");
            }
        }

        private static void HandleClientHealResultMessage(uint senderClientId, object reader)
        {
            try
            {
                string payload = ReadNamedUtf8Payload(reader);
                if (string.IsNullOrWhiteSpace(payload))
                    return;

                // Same flag, '|' and base64 message format as the other result receivers.
                string[] parts = payload.Split(new char[] { '|' }, 2);
                bool ok = parts.Length != 0 && parts[0] == "1";
                string message = parts.Length > 1
                    ? Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]))
                    : ok ? "Heal request completed." : "Heal request failed.";
                if (PlayerCamera.main != null)
                    PlayerCamera.main.DoAlert(message);
            }
            catch
            {
                // Malformed result messages are ignored.
            }
        }

        private static void HandleClientPrepareReconnectForHostLoadMessage(uint senderClientId, object reader)
        {
            if (!IsNetworkRunning || !IsClient)
                return;

            Logger?.LogInfo("Client received host-load prepare-reconnect. We're now leaving the world before the host re-announces.");
            // The connection target is captured before leaving the world, and then the reconnect
            // plan is armed. The first attempt waits at least 0.5 realtime seconds.
            if (TryCaptureCurrentReconnectTarget(out bool useSteam, out string ipPort, out ulong lobbyId))
            {
                autoReconnectAfterHostLoadArmed = true;
                autoReconnectAfterHostLoadUseSteam = useSteam;
                autoReconnectAfterHostLoadIpPort = ipPort;
                autoReconnectAfterHostLoadLobbyId = lobbyId;
                autoReconnectAfterHostLoadAttempts = 0;
                autoReconnectAfterHostLoadNextAttemptTime = Time.realtimeSinceStartup + 0.5f;
                autoReconnectAfterHostLoadAttemptInFlight = false;
                autoReconnectAfterHostLoadMainMenuLogged = false;
                // The coroutine is started only if none is running. A running one picks up the new
                // plan, because it reads these shared fields on every loop.
                if (!autoReconnectAfterHostLoadCoroutineRunning)
                {
                    autoReconnectAfterHostLoadCoroutineRunning = true;
                    SharedCoroutineStarter.StartCoroutine(AutoReconnectAfterHostLoadCoroutine());
                }
            }
            else
            {
                Logger?.LogWarning("Could not capture reconnect target for host load.");
            }

            // The client leaves for the main menu even when no target was captured; the reconnect
            // is simply not armed then.
            TryGoBackToMainMenuAsClient();
        }

        private static void TryGoBackToMainMenuAsClient()
        {
            EnsureResolved();
            try
            {
                // Together's own GoBackToMainMenuIfImClientAndInGame is preferred. If it is
                // missing or throws, the code below sets showMultiplayerMenu and calls the
                // camera's ToMainMenu directly.
                if (goBackToMainMenuMethod != null)
                {
                    goBackToMainMenuMethod.Invoke(null, null);
                    Logger?.LogInfo("[MultiplayerCompat] Invoked Together GoBackToMainMenuIfImClientAndInGame on host load.");
                    return;
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("[MultiplayerCompat] GoBackToMainMenuIfImClientAndInGame threw: " + ex.Message);
            }

            if (PlayerCamera.main != null)
            {
                showMultiplayerMenuField?.SetValue(null, true);
                PlayerCamera.main.ToMainMenu();
            }
        }

        private static bool TryCaptureCurrentReconnectTarget(out bool useSteam, out string ipPort, out ulong lobbyId)
        {
            useSteam = false;
            ipPort = null;
            lobbyId = 0ul;
            EnsureResolved();
            if (netType == null)
                return false;

            // Steam sessions are identified by a nonzero lobby id from KSteam.LobbyId, or else
            // from CURRENT_LOBBY.lobby_steamID. useSteam reports which kind applies even when
            // capture fails.
            useSteam = ReadStaticBool(netType, "IsRunningSteam");
            if (useSteam)
            {
                if (TryConvertToUInt64(ReadStaticMemberValue(kSteamType, "LobbyId"), out lobbyId) && lobbyId != 0ul)
                    return true;

                object currentLobby = ReadStaticMemberValue(kSteamType, "CURRENT_LOBBY");
                object steamId = currentLobby?.GetType()
                    .GetField("lobby_steamID", BindingFlags.Public | BindingFlags.Instance)?.GetValue(currentLobby);
                return TryConvertToUInt64(steamId, out lobbyId) && lobbyId != 0ul;
            }

            // Direct sessions are identified by the IP and port text typed into
            // UIMainMenu.USERINPUT_IPPORT.
            ipPort = ReadStaticMemberValue(uiMainMenuType, "USERINPUT_IPPORT") as string;
            return !string.IsNullOrWhiteSpace(ipPort);
        }

        private static IEnumerator AutoReconnectAfterHostLoadCoroutine()
        {
            // A realtime-driven loop that runs while the plan is armed. It waits for the PreGen
            // scene, drops any lingering client session, and then makes up to ten connect
            // attempts. It treats a session that reaches client state after an attempt as success.
            while (autoReconnectAfterHostLoadArmed)
            {
                if (!IsMainMenuSceneActive())
                {
                    yield return null;
                    continue;
                }

                if (!autoReconnectAfterHostLoadMainMenuLogged)
                    autoReconnectAfterHostLoadMainMenuLogged = true;

                if (IsNetworkRunning)
                {
                    // Network running with an attempt in flight: becoming a client counts as
                    // connected and ends the plan. Otherwise it keeps waiting for the transport to
                    // finish.
                    if (autoReconnectAfterHostLoadAttemptInFlight)
                    {
                        if (IsClient)
                        {
                            ClearAutoReconnectAfterHostLoad();
                            break;
                        }
                        yield return null;
                    }
                    else if (IsClient)
                    {
                        // Still attached to the old session; drop it before reconnecting.
                        TryForceClientDisconnect();
                        // After a forced disconnect, the next attempt waits at least one second.
                        autoReconnectAfterHostLoadNextAttemptTime = Time.realtimeSinceStartup + 1f;
                        yield return new WaitForSecondsRealtime(0.5f);
                    }
                    else if (Time.realtimeSinceStartup < autoReconnectAfterHostLoadNextAttemptTime)
                    {
                        yield return null;
                    }
                    else
                    {
                        // Running but neither a client nor mid-attempt: the attempt time is pushed
                        // one second ahead, so no connect is tried while another session is up.
                        autoReconnectAfterHostLoadNextAttemptTime = Time.realtimeSinceStartup + 1f;
                        yield return new WaitForSecondsRealtime(0.25f);
                    }
                    continue;
                }

                // Network down with an attempt in flight: the attempt is abandoned once its
                // three-second window passes, and the next attempt can follow at once.
                if (autoReconnectAfterHostLoadAttemptInFlight)
                {
                    if (Time.realtimeSinceStartup < autoReconnectAfterHostLoadNextAttemptTime)
                    {
                        yield return null;
                        continue;
                    }
                    autoReconnectAfterHostLoadAttemptInFlight = false;
                }

                if (Time.realtimeSinceStartup < autoReconnectAfterHostLoadNextAttemptTime)
                {
                    yield return null;
                    continue;
                }

                // Attempts are about three seconds apart. With no success, the plan is cleared
                // when the window after the tenth attempt opens, roughly 30 seconds after the
                // first.
                if (autoReconnectAfterHostLoadAttempts >= 10)
                {
                    ClearAutoReconnectAfterHostLoad();
                    break;
                }

                autoReconnectAfterHostLoadAttempts++;
                bool started = TryStartPreparedReconnect();
                // The timestamp is taken after the call, so the three-second window counts from
                // the attempt whether or not the transport accepted it.
                autoReconnectAfterHostLoadNextAttemptTime = Time.realtimeSinceStartup + 3f;
                autoReconnectAfterHostLoadAttemptInFlight = started;
                yield return new WaitForSecondsRealtime(0.5f);
            }

            autoReconnectAfterHostLoadCoroutineRunning = false;
        }

        private static bool IsMainMenuSceneActive()
        {
            try
            {
                // The main menu is recognised by the active scene's name being PreGen.
                return SceneManager.GetActiveScene().name == "PreGen";
            }
            catch
            {
                return false;
            }
        }

        private static void TryForceClientDisconnect()
        {
            EnsureResolved();
            try
            {
                forceDisconnectMethod?.Invoke(null, null);
            }
            catch
            {
                // The next reconnect attempt retries.
            }
        }

        private static bool TryStartPreparedReconnect()
        {
            EnsureResolved();
            try
            {
                // The multiplayer menu is put into its direct-connect state before either
                // transport is called.
                PrepareMultiplayerMenuForReconnect();
                // Steamworks joins the captured lobby id. LiteNetLib connects to the captured IP
                // and port as NetType.Client. The result is the transport's bool, or false for any
                // missing piece or exception.
                if (autoReconnectAfterHostLoadUseSteam)
                {
                    if (transportSteamJoinLobbyMethod == null || autoReconnectAfterHostLoadLobbyId == 0ul)
                        return false;

                    multiplayerStatusLogMethod?.Invoke(null, new object[] { "Client reconnect clicked!" });
                    object joined = transportSteamJoinLobbyMethod.Invoke(null, new object[] { autoReconnectAfterHostLoadLobbyId });
                    return joined is bool && (bool)joined;
                }

                if (transportLiteConnectMethod == null || string.IsNullOrWhiteSpace(autoReconnectAfterHostLoadIpPort) || netType == null)
                    return false;
                if (netNetTypeType == null)
                    return false;

                // Enum.Parse turns the name "Client" into Together's NetType value, since that
                // enum type is known only at runtime.
                object clientNetType = Enum.Parse(netNetTypeType, "Client");
                multiplayerStatusLogMethod?.Invoke(null, new object[] { "Client Connect clicked!" });
                object connected = transportLiteConnectMethod.Invoke(null, new object[] { autoReconnectAfterHostLoadIpPort, clientNetType });
                return connected is bool && (bool)connected;
            }
            catch
            {
                return false;
            }
        }

        private static void PrepareMultiplayerMenuForReconnect()
        {
            EnsureResolved();
            try
            {
                showMultiplayerMenuField?.SetValue(null, true);
                // Selects the direct-connect tab, runs that tab's on_open callback if it has one,
                // and then opens the menu with SetOpen(true).
                if (uiCurrentTabField != null && uiDirectConnectTabField != null)
                {
                    object directConnectTab = uiDirectConnectTabField.GetValue(null);
                    if (directConnectTab != null)
                    {
                        uiCurrentTabField.SetValue(null, directConnectTab);
                        Action onOpen = directConnectTab.GetType()
                            .GetField("on_open", BindingFlags.Public | BindingFlags.Instance)?.GetValue(directConnectTab) as Action;
                        if (onOpen != null)
                            onOpen();
                    }
                }

                uiMainMenuSetOpenMethod?.Invoke(null, new object[] { true });
            }
            catch
            {
                // The reconnect attempt itself may still work without the menu state.
            }
        }

        private static void ClearAutoReconnectAfterHostLoad()
        {
            // Resets every plan field. The coroutine's loop condition reads the armed flag, so a
            // running loop exits afterwards.
            autoReconnectAfterHostLoadArmed = false;
            autoReconnectAfterHostLoadUseSteam = false;
            autoReconnectAfterHostLoadIpPort = null;
            autoReconnectAfterHostLoadLobbyId = 0ul;
            autoReconnectAfterHostLoadAttempts = 0;
            autoReconnectAfterHostLoadNextAttemptTime = 0f;
            autoReconnectAfterHostLoadAttemptInFlight = false;
            autoReconnectAfterHostLoadMainMenuLogged = false;
        }

        private static void HandleSeedSyncMessage(uint senderClientId, object reader)
        {
            try
            {
                // Malformed payloads are dropped silently. A valid one replaces SeedManager's seed
                // with the host's seed and input text.
                if (!TryParseSeedPayload(ReadNamedUtf8Payload(reader), out int seed, out string input))
                    return;

                SeedManager.SetNetworkSeed(seed, input);
            }
            catch
            {
                // Ignore malformed seed messages.
            }
        }

        private static string BuildSeedPayload(int seed, string input)
        {
            // The format is "1|seed|base64(input)". For seed 42 and input "abc" this is
            // "1|42|YWJj", and a null input gives "1|42|". Base64 keeps any '|' in the input from
            // breaking the split.
            string encodedInput = Convert.ToBase64String(Encoding.UTF8.GetBytes(input ?? ""));
            return "1|" + seed.ToString(CultureInfo.InvariantCulture) + "|" + encodedInput;
        }

        private static bool TryParseSeedPayload(string payload, out int seed, out string input)
        {
            seed = 0;
            input = "";
            if (string.IsNullOrEmpty(payload))
                return false;

            // Splits into at most three parts and requires version "1" and an invariant-culture
            // integer. For example, "1|-7|" parses to seed -7 with empty input.
            string[] parts = payload.Split(new char[] { '|' }, 3);
            if (parts.Length != 3 || parts[0] != "1"
                || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out seed))
                return false;

            try
            {
                input = Encoding.UTF8.GetString(Convert.FromBase64String(parts[2]));
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static string ReadNamedUtf8Payload(object reader)
        {
            EnsureResolved();
            if (reader == null || readerGetRemainingBytesMethod == null || readerAvailableBytesProperty == null)
                return null;

            try
            {
                object available = readerAvailableBytesProperty.GetValue(reader, null);
                // A reader reporting a negative or over-limit AvailableBytes yields null before
                // any bytes are copied.
                if (!(available is int) || (int)available < 0 || (int)available > MaxMessagePayloadLength)
                    return null;

                // Every byte left in the reader is taken and decoded as UTF-8.
                byte[] bytes = readerGetRemainingBytesMethod.Invoke(reader, null) as byte[];
                return bytes == null ? null : Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return null;
            }
        }

        private static uint ReadUInt(object reader)
        {
            if (reader == null)
                return 0u;

            try
            {
                object value = readerGetUIntMethod?.Invoke(reader, null);
                return value is uint ? (uint)value : 0u;
            }
            catch
            {
                return 0u;
            }
        }

        internal static List<KeyValuePair<string, Body>> GetConnectedPlayerBodies()
        {
            List<KeyValuePair<string, Body>> players = new List<KeyValuePair<string, Body>>();
            if (!IsNetworkRunning)
                return players;

            EnsureResolved();
            if (playerBodyToPlayerDictField == null)
                return players;

            try
            {
                // BodyToPlayerDict is not filtered, so the host's own body is included. Entries
                // without a player name are left out.
                IDictionary playerDict = playerBodyToPlayerDictField.GetValue(null) as IDictionary;
                if (playerDict == null)
                    return players;

                foreach (DictionaryEntry entry in playerDict)
                {
                    Body body = entry.Key as Body;
                    if (body == null)
                        continue;

                    string playerName = ReadInstanceMemberValue(entry.Value, "playerName") as string;
                    if (!string.IsNullOrWhiteSpace(playerName))
                        players.Add(new KeyValuePair<string, Body>(playerName, body));
                }
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to list connected players: " + ex.Message);
            }

            // The list is sorted by player name ignoring case. Offline, or when the field is
            // missing, an empty list is returned.
            players.Sort((a, b) => string.Compare(a.Key, b.Key, StringComparison.OrdinalIgnoreCase));
            return players;
        }

        internal static List<string> GetConnectedPlayerNames()
        {
            List<KeyValuePair<string, Body>> players = GetConnectedPlayerBodies();
            List<string> names = new List<string>(players.Count);
            for (int i = 0; i < players.Count; i++)
                names.Add(players[i].Key);
            return names;
        }

        private static Body GetBodyFromClientId(uint clientId)
        {
            EnsureResolved();
            if (netPlayerLookupMethod == null)
                return null;

            try
            {
                // The id is converted to whatever type the lookup's first parameter takes, and the
                // body comes back through the third out argument.
                object[] args = new object[] { CoerceClientIdForMethod(netPlayerLookupMethod, clientId), null, null };
                object found = netPlayerLookupMethod.Invoke(null, args);
                return found is bool && (bool)found ? args[2] as Body : null;
            }
            catch
            {
                return null;
            }
        }

        private static bool ClientCheatCommandsAllowed()
        {
            EnsureResolved();
            // Both Together rules must exist and read true: sv_cheats and
            // AllowClientCheatCommands. Any missing piece counts as not allowed.
            if (multiplayerRulesField == null)
                return false;

            try
            {
                object rules = multiplayerRulesField.GetValue(null);
                if (rules == null)
                    return false;

                FieldInfo cheatsField = rules.GetType().GetField("sv_cheats", BindingFlags.Public | BindingFlags.Instance);
                FieldInfo clientCommandsField = rules.GetType().GetField("AllowClientCheatCommands", BindingFlags.Public | BindingFlags.Instance);
                if (cheatsField == null || clientCommandsField == null)
                    return false;

                object cheats = cheatsField.GetValue(rules);
                if (!(cheats is bool) || !(bool)cheats)
                    return false;

                object clientCommands = clientCommandsField.GetValue(rules);
                return clientCommands is bool && (bool)clientCommands;
            }
            catch
            {
                return false;
            }
        }

        private static void TryRaiseCUCoreLibHealEvent(Body body)
        {
            try
            {
                Type utilsType = null;
                // Assemblies are scanned on every call rather than cached. Finding no type or no
                // method is a quiet no-op.
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    utilsType = assembly.GetType("CUCoreLib.Helpers.CUCoreUtils");
                    if (utilsType != null)
                        break;
                }

                if (utilsType == null)
                    return;

                MethodInfo raiseOnHeal = utilsType.GetMethod("RaiseOnHeal", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (raiseOnHeal != null)
                    raiseOnHeal.Invoke(null, new object[] { body });
            }
            catch
            {
                // Optional integration.
            }
        }

        private static void SendClientInventoryRestoreResult(uint clientId, bool ok, string message)
        {
            // The flag, then '|', then the base64 UTF-8 message; the client-side result handlers
            // decode this format.
            string encodedMessage = Convert.ToBase64String(Encoding.UTF8.GetBytes(message ?? ""));
            SendNamedStringToClient(ClientInventoryRestoreResultMessageName, (ok ? "1" : "0") + "|" + encodedMessage, clientId);
        }

        /// <summary>
        /// Validates one chunk envelope, stores it in the sender's assembly, and returns the joined
        /// UTF-8 payload once the last piece arrives. True with a null payload means the chunk was
        /// accepted and more are expected. False always comes with an errorMessage.
        /// </summary>
        private static bool TryAcceptInventoryRestoreChunk(uint senderClientId, string payload, out string completedPayload, out string errorMessage)
        {
            completedPayload = null;
            errorMessage = null;
            if (string.IsNullOrWhiteSpace(payload))
            {
                errorMessage = "Inventory snapshot transfer was empty.";
                return false;
            }

            // A split limit of 6 keeps the base64 field whole.
            string[] parts = payload.Split(new char[] { '|' }, 6);
            // The id must be exactly 32 hex digits in Guid "N" form. The numeric fields use
            // NumberStyles.None, so signs, spaces and separators are rejected.
            if (parts.Length != 6 || parts[0] != "1" || parts[1].Length != 32
                || !Guid.TryParseExact(parts[1], "N", out Guid requestGuid)
                || !int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out int chunkIndex)
                || !int.TryParse(parts[3], NumberStyles.None, CultureInfo.InvariantCulture, out int chunkCount)
                || !int.TryParse(parts[4], NumberStyles.None, CultureInfo.InvariantCulture, out int totalLength))
            {
                errorMessage = "Inventory snapshot transfer header was invalid.";
                return false;
            }

            int maxChunkCount = 32;
            // The count must agree with the length. A 70,000-byte total requires exactly 3 chunks,
            // and at most 32 chunks fit the 1 MiB cap.
            if (chunkCount < 1 || chunkCount > maxChunkCount || chunkIndex < 0 || chunkIndex >= chunkCount
                || totalLength < 1 || totalLength > MaxMessagePayloadLength
                || chunkCount != (totalLength + InventoryRestoreChunkSize - 1) / InventoryRestoreChunkSize)
            {
                errorMessage = "Inventory snapshot transfer exceeded its limits.";
                return false;
            }

            byte[] chunk;
            try
            {
                chunk = Convert.FromBase64String(parts[5]);
            }
            catch
            {
                errorMessage = "Inventory snapshot transfer data was invalid.";
                return false;
            }

            // Every chunk but the last is exactly 32768 bytes. For chunk 2 of a 70,000-byte
            // upload, the expected length is min(32768, 70000 - 65536) = 4464.
            int expectedLength = Math.Min(InventoryRestoreChunkSize, totalLength - chunkIndex * InventoryRestoreChunkSize);
            if (chunk.Length != expectedLength)
            {
                errorMessage = "Inventory snapshot transfer chunk length was invalid.";
                return false;
            }

            float now = Time.realtimeSinceStartup;
            // Stale uploads from any sender are purged whenever a chunk arrives, so an abandoned
            // upload lasts only until the next chunk from anyone.
            foreach (uint staleSender in incomingInventoryRestoreChunks
                .Where(entry => now - entry.Value.LastReceivedTime > InventoryRestoreChunkTimeoutSeconds)
                .Select(entry => entry.Key)
                .ToArray())
                incomingInventoryRestoreChunks.Remove(staleSender);

            // A different request id, total, chunk count or an expired assembly starts over,
            // discarding earlier chunks from this sender.
            if (!incomingInventoryRestoreChunks.TryGetValue(senderClientId, out InventoryRestoreChunkAssembly assembly)
                || assembly.RequestId != parts[1]
                || assembly.TotalLength != totalLength
                || assembly.Chunks.Length != chunkCount
                || now - assembly.LastReceivedTime > InventoryRestoreChunkTimeoutSeconds)
            {
                assembly = new InventoryRestoreChunkAssembly(parts[1], chunkCount, totalLength, now);
                incomingInventoryRestoreChunks[senderClientId] = assembly;
            }

            assembly.LastReceivedTime = now;
            // A repeated chunk is accepted when identical. If it differs, it is rejected and the
            // whole upload is dropped.
            byte[] existing = assembly.Chunks[chunkIndex];
            if (existing != null)
            {
                if (!existing.SequenceEqual(chunk))
                {
                    incomingInventoryRestoreChunks.Remove(senderClientId);
                    errorMessage = "Inventory snapshot transfer contained a conflicting chunk.";
                    return false;
                }
                return true;
            }

            assembly.Chunks[chunkIndex] = chunk;
            assembly.ReceivedChunkCount++;
            assembly.ReceivedLength += chunk.Length;
            // ReceivedChunkCount only grows for new indices, so reaching chunkCount means every
            // slot has been filled once.
            if (assembly.ReceivedChunkCount != chunkCount)
                return true;

            if (assembly.ReceivedLength != totalLength)
            {
                incomingInventoryRestoreChunks.Remove(senderClientId);
                errorMessage = "Inventory snapshot transfer length did not match.";
                return false;
            }

            // Chunks are copied in index order, so the payload is rebuilt correctly even if they
            // arrived out of order.
            byte[] combined = new byte[totalLength];
            int offset = 0;
            for (int i = 0; i < assembly.Chunks.Length; i++)
            {
                byte[] part = assembly.Chunks[i];
                if (part == null)
                {
                    incomingInventoryRestoreChunks.Remove(senderClientId);
                    errorMessage = "Inventory snapshot transfer was incomplete.";
                    return false;
                }

                Buffer.BlockCopy(part, 0, combined, offset, part.Length);
                offset += part.Length;
            }

            // The assembly is removed before the payload is returned, so the next upload from this
            // client starts fresh.
            incomingInventoryRestoreChunks.Remove(senderClientId);
            completedPayload = Encoding.UTF8.GetString(combined);
            return true;
        }

        private static void SendClientSpawnResult(uint clientId, bool ok, string message)
        {
            string encodedMessage = Convert.ToBase64String(Encoding.UTF8.GetBytes(message ?? ""));
            SendNamedStringToClient(ClientSpawnResultMessageName, (ok ? "1" : "0") + "|" + encodedMessage, clientId);
        }

        private static void SendClientHealResult(uint clientId, bool ok, string message)
        {
            string encodedMessage = Convert.ToBase64String(Encoding.UTF8.GetBytes(message ?? ""));
            SendNamedStringToClient(ClientHealResultMessageName, (ok ? "1" : "0") + "|" + encodedMessage, clientId);
        }

        private static void SyncBodyInventory(Body body)
        {
            if (body == null)
                return;

            foreach (Item item in body.GetComponentsInChildren<Item>(true))
                RegisterAndSyncItemTree(item);
        }

        private static bool TryExecuteClientSpawnCommand(string commandString, Body requesterBody, out string resultMessage)
        {
            resultMessage = null;
            if (string.IsNullOrWhiteSpace(commandString) || requesterBody == null)
            {
                resultMessage = "Spawn command was empty.";
                return false;
            }

            if (WorldGeneration.world == null)
            {
                resultMessage = "No active world on host.";
                return false;
            }

            // The expected form is "spawn name x,y [condition] [amount]", split on spaces with
            // empty entries removed.
            string[] args = commandString.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (args.Length < 3 || !args[0].Equals("spawn", StringComparison.OrdinalIgnoreCase))
            {
                resultMessage = "Forwarded spawn commands require a resolved numeric position.";
                return false;
            }

            string entityName = args[1];
            // A command with more than five words, or a name over 128 characters, is refused.
            if (args.Length > 5 || entityName.Length > 128)
            {
                resultMessage = "Spawn request contains too many or oversized arguments.";
                return false;
            }

            // Defaults when the optional words are absent: full condition and a single copy.
            float condition = 1f;
            int amount = 1;
            if (!TryParseSpawnPosition(args[2], out Vector2 position, out resultMessage))
                return false;

            if (args.Length > 3 && !float.TryParse(args[3], NumberStyles.Float, CultureInfo.InvariantCulture, out condition))
            {
                resultMessage = "\"" + args[3] + "\" is not a valid condition value.";
                return false;
            }

            if (args.Length > 4 && !int.TryParse(args[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out amount))
            {
                resultMessage = "\"" + args[4] + "\" is not a valid amount value.";
                return false;
            }

            // Positions must be finite and within one million units on each axis.
            if (float.IsNaN(position.x) || float.IsInfinity(position.x) || float.IsNaN(position.y) || float.IsInfinity(position.y)
                || Mathf.Abs(position.x) > 1000000f || Mathf.Abs(position.y) > 1000000f)
            {
                resultMessage = "Spawn position is outside the supported world range.";
                return false;
            }

            if (float.IsNaN(condition) || float.IsInfinity(condition))
            {
                resultMessage = "Spawn condition must be a finite number.";
                return false;
            }

            // Condition is clamped to 0..1 and amount to 1..50. For example, "spawn apple 0,0 2
            // 999" creates 50 apples at full condition.
            condition = Mathf.Clamp01(condition);
            amount = Mathf.Clamp(amount, 1, 50);
            int created = 0;
            for (int i = 0; i < amount; i++)
            {
                // If a copy fails to spawn midway, the earlier copies stay in the world and the
                // command reports failure.
                GameObject spawned = Utils.Create(entityName, position, 0f);
                if (spawned == null)
                {
                    resultMessage = "Could not find entity \"" + entityName + "\".";
                    return false;
                }

                // Each spawned object and its item children are registered with Together, so
                // clients receive them.
                RegisterAndSyncGameObjectHierarchy(spawned);
                if (spawned.TryGetComponent<Item>(out Item item))
                {
                    item.SetCondition(condition);
                    // Magazines get rounds in proportion to condition. For example, maxRounds 30
                    // at condition 0.5 gives 15.
                    if (spawned.TryGetComponent<AmmoScript>(out AmmoScript ammo) && ammo.itemType == AmmoScript.AmmoItemType.Magazine)
                        ammo.rounds = Mathf.RoundToInt(ammo.maxRounds * condition);

                    // Items landing within 2 units of the requester are picked up automatically.
                    if (Vector2.Distance(spawned.transform.position, requesterBody.transform.position) < 2f)
                        requesterBody.AutoPickUpItem(item);
                }

                created++;
            }

            // The copy count appears only when more than one was made, for example Created "apple"
            // (x3) at the position.
            resultMessage = string.Format(
                CultureInfo.InvariantCulture,
                "Created \"{0}\" {1}at {2}.",
                entityName,
                created > 1 ? string.Format("(x{0}) ", created) : string.Empty,
                position);
            return true;
        }

        private static bool TryParseSpawnPosition(string raw, out Vector2 position, out string errorMessage)
        {
            position = Vector2.zero;
            errorMessage = null;
            // Anything other than exactly two comma-separated invariant-culture numbers fails. For
            // example, "12.5,-3" gives (12.5, -3), while "1,2,3" is rejected.
            string[] parts = raw.Split(new char[] { ',' });
            if (parts.Length != 2
                || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
            {
                errorMessage = "\"" + raw + "\" is not a valid resolved spawn position.";
                return false;
            }

            position = new Vector2(x, y);
            return true;
        }

        private static bool SendNamedStringToClients(string messageName, string payload)
        {
            EnsureResolved();
            if (serverAllClientIdsExceptHostProperty == null)
                return false;

            // Sends to Together's current AllClientIdsExceptHost collection, so the host never
            // receives its own broadcast.
            object targets = serverAllClientIdsExceptHostProperty.GetValue(null, null);
            return SendNamedStringToTargets(messageName, payload, targets);
        }

        private static bool SendNamedStringToClient(string messageName, string payload, uint clientId)
        {
            EnsureResolved();
            // The player object for the id is looked up and used as Server_SendTo's target. An
            // unknown id sends nothing and returns false.
            object player = GetPlayerFromClientId(clientId);
            if (player == null || serverSendToPlayerMethod == null)
                return false;

            try
            {
                object writer = CreateNamedUtf8Writer(messageName, payload);
                if (writer == null)
                    return false;

                // ReliableOrdered is LiteNetLib's delivery mode that retransmits lost packets and
                // keeps them in order. Every named message in this class uses it.
                object deliveryMethod = Enum.Parse(deliveryMethodType, "ReliableOrdered");
                serverSendToPlayerMethod.Invoke(null, new object[] { deliveryMethod, writer, player });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool SendNamedStringToServer(string messageName, string payload)
        {
            EnsureResolved();
            if (clientSendMethod == null)
                return false;

            try
            {
                object writer = CreateNamedUtf8Writer(messageName, payload);
                if (writer == null)
                    return false;

                object deliveryMethod = Enum.Parse(deliveryMethodType, "ReliableOrdered");
                clientSendMethod.Invoke(null, new object[] { deliveryMethod, writer });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void RegisterAndSyncGameObject(GameObject gameObject)
        {
            EnsureResolved();
            if (gameObject == null || netObjectRegistryType == null)
                return;

            try
            {
                // The host ensures the object is network registered, while a client calls
                // SafeNewGO instead. The method is looked up by signature on each call.
                if (IsServer)
                {
                    FindStaticMethod(netObjectRegistryType, "Server_EnsureItemIsNetworkRegistered", new Type[] { typeof(GameObject) })
                        ?.Invoke(null, new object[] { gameObject });
                    return;
                }

                FindStaticMethod(netObjectRegistryType, "SafeNewGO", new Type[] { typeof(GameObject) })
                    ?.Invoke(null, new object[] { gameObject });
            }
            catch
            {
                // Registration is best effort.
            }
        }

        private static void RegisterAndSyncGameObjectHierarchy(GameObject root)
        {
            if (root == null)
                return;

            RegisterAndSyncGameObject(root);
            // The root is registered first, then every Item below it, including inactive ones and
            // the root's own Item again.
            foreach (Item item in root.GetComponentsInChildren<Item>(true))
            {
                if (item != null)
                    RegisterAndSyncGameObject(item.gameObject);
            }
        }

        private static bool SendNamedStringToTargets(string messageName, string payload, object targets)
        {
            EnsureResolved();
            if (serverSendToClientsMethod == null || targets == null)
                return false;

            try
            {
                object writer = CreateNamedUtf8Writer(messageName, payload);
                if (writer == null)
                    return false;

                object deliveryMethod = Enum.Parse(deliveryMethodType, "ReliableOrdered");
                serverSendToClientsMethod.Invoke(null, new object[] { deliveryMethod, writer, targets });
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static bool ReadStaticBool(Type type, string name)
        {
            EnsureResolved();
            if (type == null)
                return false;

            try
            {
                // Reads a static bool property or field through the member cache. A method, an
                // absent member or a non-bool value reads as false.
                MemberInfo member = GetStaticBoolMember(type, name);
                PropertyInfo property = member as PropertyInfo;
                if (property != null)
                {
                    object propertyValue = property.GetValue(null, null);
                    return propertyValue is bool && (bool)propertyValue;
                }

                FieldInfo field = member as FieldInfo;
                object fieldValue = field?.GetValue(null);
                return fieldValue is bool && (bool)fieldValue;
            }
            catch
            {
                return false;
            }
        }

        private static object CreateNamedUtf8Writer(string messageName, string payload)
        {
            // No writer is built without CreateNamedWriter and Put(byte[]), or for a blank message
            // name.
            if (createNamedWriterMethod == null || writerPutBytesMethod == null || string.IsNullOrWhiteSpace(messageName))
                return null;

            payload = payload ?? string.Empty;
            byte[] bytes = Encoding.UTF8.GetBytes(payload);
            if (bytes.Length > MaxMessagePayloadLength)
            {
                Logger?.LogWarning("[Together] Refused oversized '" + messageName + "' payload.");
                return null;
            }

            object writer = createNamedWriterMethod.Invoke(null, new object[] { messageName });
            // Put(byte[]) writes the bytes without a length prefix, so the receiver reads them
            // back with GetRemainingBytes. A null payload becomes an empty one.
            writerPutBytesMethod.Invoke(writer, new object[] { bytes });
            return writer;
        }

        private static object GetPlayerFromClientId(uint clientId)
        {
            IDictionary playerDict = playerClientIdToPlayerDictField?.GetValue(null) as IDictionary;
            if (playerDict == null)
                return null;

            // The key is built in Together's client id type, or as uint when that type is unknown,
            // so the dictionary's key comparison can match.
            object key = CoerceClientIdObject(clientId, null);
            if (key == null || !playerDict.Contains(key))
                return null;

            return playerDict[key];
        }

        private static object ReadStaticMemberValue(Type type, string name)
        {
            EnsureResolved();
            if (type == null)
                return null;

            try
            {
                // Checks a property first, then a field, public or not. Any miss or error gives
                // null.
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (property != null)
                    return property.GetValue(null, null);

                return type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null);
            }
            catch
            {
                return null;
            }
        }

        private static object ReadInstanceMemberValue(object instance, string name)
        {
            if (instance == null || string.IsNullOrEmpty(name))
                return null;

            try
            {
                Type type = instance.GetType();
                PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (property != null)
                    return property.GetValue(instance, null);

                return type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(instance);
            }
            catch
            {
                return null;
            }
        }

        private static bool TryConvertToUInt64(object value, out ulong result)
        {
            result = 0ul;
            if (value == null)
                return false;

            try
            {
                // Unsigned and non-negative signed integers are accepted directly. Next comes a
                // Steamworks-style wrapper's m_SteamID, then a general conversion that must give a
                // nonzero result. A long of -1 makes the conversion throw and is refused.
                if (value is ulong)
                {
                    result = (ulong)value;
                    return true;
                }
                if (value is long && (long)value >= 0L)
                {
                    result = (ulong)(long)value;
                    return true;
                }
                if (value is uint)
                {
                    result = (uint)value;
                    return true;
                }
                if (value is int && (int)value >= 0)
                {
                    result = (ulong)(int)value;
                    return true;
                }

                // Steamworks CSteamID-like wrappers.
                FieldInfo steamIdField = value.GetType().GetField(
                    "m_SteamID", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (steamIdField != null)
                {
                    object raw = steamIdField.GetValue(value);
                    if (raw is ulong)
                    {
                        result = (ulong)raw;
                        return true;
                    }
                    if (raw is long && (long)raw >= 0L)
                    {
                        result = (ulong)(long)raw;
                        return true;
                    }
                }

                result = Convert.ToUInt64(value, CultureInfo.InvariantCulture);
                return result != 0ul;
            }
            catch
            {
                result = 0ul;
                return false;
            }
        }

        private static object CoerceClientIdForMethod(MethodInfo method, uint clientId)
        {
            // Uses the method's first parameter type as the target, so the id matches what the
            // lookup expects.
            ParameterInfo[] parameters = method?.GetParameters();
            Type targetType = parameters != null && parameters.Length != 0 ? parameters[0].ParameterType : null;
            return CoerceClientIdObject(clientId, targetType);
        }

        private static object CoerceClientIdObject(uint clientId, Type targetType = null)
        {
            EnsureResolved();
            // Builds the id in the requested type: checked integer casts, enums, a constructor
            // taking ushort, a struct with an id field, or a general conversion. A checked cast of
            // 70000 to ushort throws, so the result is null.
            Type type = targetType ?? netClientIdType ?? typeof(uint);
            try
            {
                if (type == typeof(uint))
                    return clientId;
                if (type == typeof(ushort))
                    return checked((ushort)clientId);
                if (type == typeof(int))
                    return checked((int)clientId);
                if (type == typeof(long))
                    return (long)clientId;
                if (type == typeof(ulong))
                    return (ulong)clientId;
                if (type.IsEnum)
                    return Enum.ToObject(type, clientId);

                ConstructorInfo constructor = type.GetConstructor(new Type[] { typeof(ushort) });
                if (constructor != null)
                    return constructor.Invoke(new object[] { checked((ushort)clientId) });

                FieldInfo idField = type.GetField("id", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (idField != null && type.IsValueType)
                {
                    object boxed = Activator.CreateInstance(type);
                    object id = Convert.ChangeType(clientId, idField.FieldType, CultureInfo.InvariantCulture);
                    idField.SetValue(boxed, id);
                    return boxed;
                }

                return Convert.ChangeType(clientId, type, CultureInfo.InvariantCulture);
            }
            catch
            {
                return null;
            }
        }

        private static bool InvokeStaticBool(Type type, string name)
        {
            EnsureResolved();
            if (type == null)
                return false;

            try
            {
                // Calls a parameterless static method found through the member cache. A cached
                // property or field reads as false here.
                MethodInfo method = GetStaticBoolMember(type, name) as MethodInfo;
                if (method == null)
                    return false;

                object result = method.Invoke(null, null);
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        private static MemberInfo GetStaticBoolMember(Type type, string name)
        {
            // Lookup order for a name: a bool property, then a bool field, then a parameterless
            // method of any return type. The result, even null, is cached per type and name.
            if (!staticBoolMembers.TryGetValue(type, out Dictionary<string, MemberInfo> members))
            {
                members = new Dictionary<string, MemberInfo>(StringComparer.Ordinal);
                staticBoolMembers[type] = members;
            }

            if (members.TryGetValue(name, out MemberInfo member))
                return member;

            PropertyInfo property = type.GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
            if (property != null && property.PropertyType == typeof(bool))
            {
                member = property;
            }
            else
            {
                FieldInfo field = type.GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                if (field != null && field.FieldType == typeof(bool))
                    member = field;
                else
                    member = type.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
            }

            members[name] = member;
            return member;
        }

        private static object InvokeStatic(Type type, string name, params object[] args)
        {
            if (type == null)
                return null;

            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(candidate => candidate.Name == name
                    && ParametersMatch(candidate, args.Select(arg => arg?.GetType()).ToArray()))
                ?.Invoke(null, args);
        }

        private static object InvokeInstance(object instance, string name, params object[] args)
        {
            if (instance == null)
                return null;

            // Picks the first method with this name whose parameters accept the runtime types of
            // args. A null arg matches any parameter type.
            return instance.GetType().GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)
                .FirstOrDefault(candidate => candidate.Name == name
                    && ParametersMatch(candidate, args.Select(arg => arg?.GetType()).ToArray()))
                ?.Invoke(instance, args);
        }

        private static MethodInfo FindStaticMethod(Type type, string name, Type[] signature)
        {
            if (type == null)
                return null;

            // Searches public and non-public statics. When several overloads fit, the first in
            // reflection order wins.
            return type.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)
                .FirstOrDefault(method => method.Name == name && ParametersMatch(method, signature));
        }

        private static bool ParametersMatch(MethodBase method, Type[] signature)
        {
            ParameterInfo[] parameters = method.GetParameters();
            // A parameter matches when it can be assigned from the expected type, so a parameter
            // declared as Component accepts Item. By-ref parameters compare by their element type.
            if (parameters.Length != signature.Length)
                return false;

            for (int i = 0; i < parameters.Length; i++)
            {
                Type parameterType = parameters[i].ParameterType;
                if (parameterType.IsByRef)
                    parameterType = parameterType.GetElementType();

                // A null entry matches any parameter type.
                Type expected = signature[i];
                if (expected != null && !parameterType.IsAssignableFrom(expected))
                    return false;
            }

            return true;
        }

        private static bool TryGetSyncInfo(Item item, out object syncInfo)
        {
            syncInfo = null;
            if (itemSyncType == null || item == null)
                return false;

            try
            {
                // Calls ItemSync.TryGetSyncInfo(item, out info). The null in the signature matches
                // the out parameter whatever its type, and the value is read back from args[1].
                object[] args = new object[] { item, null };
                MethodInfo method = FindStaticMethod(
                    itemSyncType,
                    "TryGetSyncInfo",
                    new Type[] { typeof(Item), null });
                if (method == null)
                    return false;

                object didFind = method.Invoke(null, args);
                bool found = didFind is bool && (bool)didFind;
                syncInfo = args[1];
                return found;
            }
            catch
            {
                return false;
            }
        }

        private static void InvokeTryGetSyncInfoOrRegister(Item item)
        {
            if (netObjectRegistryType == null || item == null)
                return;

            try
            {
                // The out slot is not read; success is checked afterwards with TryGetSyncInfo.
                object[] args = new object[] { item, null };
                MethodInfo method = FindStaticMethod(
                    netObjectRegistryType,
                    "TryGetSyncInfoOrRegister",
                    new Type[] { typeof(Component), null });
                method?.Invoke(null, args);
            }
            catch
            {
                // Registration is only a recovery path here.
            }
        }

        private static bool ObjectCanBeIgnoredForNetwork(GameObject obj)
        {
            if (netObjectRegistryType == null || obj == null)
                return false;

            try
            {
                // Asks NetObjectRegistry.ObjectShouldNotBeSynced. A missing method or an error
                // means the object is treated as needing sync.
                MethodInfo method = FindStaticMethod(
                    netObjectRegistryType,
                    "ObjectShouldNotBeSynced",
                    new Type[] { typeof(GameObject) });
                if (method == null)
                    return false;

                object result = method.Invoke(null, new object[] { obj });
                return result is bool && (bool)result;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A shared scope whose Dispose does nothing, returned when there is nothing to restore.
        /// </summary>
        private sealed class NullScope : IDisposable
        {
            internal static readonly NullScope Instance = new NullScope();
            public void Dispose() { }
        }

        private sealed class InventoryMutationScope : IDisposable
        {
            private readonly bool hadFlag;
            private readonly object previous;
            private bool disposed;

            public InventoryMutationScope(bool hadFlag, object previous)
            {
                this.hadFlag = hadFlag;
                this.previous = previous;
            }

            public void Dispose()
            {
                // Dispose runs its body at most once, so disposing twice cannot write an old value
                // over a newer one.
                if (disposed) return;
                disposed = true;
                try
                {
                    if (hadFlag && inventoryActionFlagField != null)
                        inventoryActionFlagField.SetValue(null, previous);
                }
                catch
                {
                    // never let cleanup crash the gameplay flow
                }
            }
        }

        private sealed class VanillaSaveSnapshotScope : IDisposable
        {
            private readonly bool hadPath;
            private readonly object previousPath;
            private readonly bool hadForce;
            private readonly object previousForce;
            private bool disposed;

            public VanillaSaveSnapshotScope(
                bool hadPath,
                object previousPath,
                bool hadForce,
                object previousForce)
            {
                this.hadPath = hadPath;
                this.previousPath = previousPath;
                this.hadForce = hadForce;
                this.previousForce = previousForce;
            }

            public void Dispose()
            {
                if (disposed) return;
                disposed = true;
                try
                {
                    // Path and force are restored independently, each only if it was read when the
                    // scope began.
                    if (hadPath && saveDataPathReplacementField != null)
                        saveDataPathReplacementField.SetValue(null, previousPath);
                    if (hadForce && saveGameForceField != null)
                        saveGameForceField.SetValue(null, previousForce);
                }
                catch
                {
                    // Cleanup must never mask a successful or failed save operation.
                }
            }
        }

        /// <summary>
        /// Per-sender upload state: one slot per chunk index, plus running counts used to detect
        /// completion and a length mismatch.
        /// </summary>
        private sealed class InventoryRestoreChunkAssembly
        {
            public readonly string RequestId;
            public readonly byte[][] Chunks;
            public readonly int TotalLength;
            public int ReceivedChunkCount;
            public int ReceivedLength;
            public float LastReceivedTime;

            public InventoryRestoreChunkAssembly(string requestId, int chunkCount, int totalLength, float receivedTime)
            {
                RequestId = requestId;
                Chunks = new byte[chunkCount][];
                TotalLength = totalLength;
                LastReceivedTime = receivedTime;
            }
        }

        private static void AddItemContainerChanged(object syncInfo)
        {
            if (itemContainerChangedField == null || syncInfo == null)
                return;

            try
            {
                // ItemContainerChanged is reached as an object, and its instance Add is called
                // through reflection. Duplicates are handled by that collection's own Add.
                object hashSet = itemContainerChangedField.GetValue(null);
                MethodInfo add = hashSet?.GetType().GetMethod("Add", BindingFlags.Public | BindingFlags.Instance);
                add?.Invoke(hashSet, new object[] { syncInfo });
            }
            catch
            {
                // Falls back to Together's own movement-time logic.
            }
        }

        private static bool TryGetSyncId(object syncInfo, out uint syncId)
        {
            syncId = 0u;
            if (syncInfo == null)
                return false;

            try
            {
                // Reads syncId as a public field, then as a public property, and converts it like
                // a sender id.
                object raw = syncInfo.GetType()
                    .GetField("syncId", BindingFlags.Public | BindingFlags.Instance)?.GetValue(syncInfo);
                if (raw == null)
                {
                    raw = syncInfo.GetType()
                        .GetProperty("syncId", BindingFlags.Public | BindingFlags.Instance)?.GetValue(syncInfo, null);
                }

                if (raw == null)
                    return false;

                syncId = ConvertSenderIdToUInt(raw);
                // Only ids up to 65535 are accepted, since TryAnnounceLiquidDrain sends the id as
                // a ushort.
                return syncId <= ushort.MaxValue;
            }
            catch
            {
                return false;
            }
        }

        // Wraps Together's GiveSpawnLocationToPlayer coroutine and raises RemotePlayerPlaced
        // once it has finished.
        private static IEnumerator AfterRemoteSpawnPlaced(IEnumerator inner, object clientId)
        {
            // Only the first wrapper for a client id is tracked. A duplicate running at the same
            // time passes its items through but raises nothing.
            bool tracked = clientId != null && remoteSpawnsInFlight.Add(clientId);
            try
            {
                while (inner.MoveNext()) yield return inner.Current;
            }
            finally
            {
                // Removing the id in finally releases it even when the inner coroutine throws.
                if (tracked)
                    remoteSpawnsInFlight.Remove(clientId);
            }

            // No event is raised when the wrapper was untracked or this process is no longer the
            // host.
            if (!tracked || !IsServer)
                yield break;

            // Fire only for remote players; the host's own body is skipped.
            try
            {
                IDictionary players = playerClientIdToPlayerDictField?.GetValue(null) as IDictionary;
                // clientId is GiveSpawnLocationToPlayer's raw first argument and is used directly
                // as the dictionary key. The host's own player is excluded.
                object player = players != null && players.Contains(clientId) ? players[clientId] : null;
                if (player == null || player == localPlayerField?.GetValue(null))
                    yield break;

                // The placed body is read from the player's body member after the spawn coroutine
                // finished, and a missing body raises nothing.
                Body body = ReadInstanceMemberValue(player, "body") as Body;
                if (body == null) yield break;

                string persistentId = player.GetType().GetMethod(
                    "GetPersistentId", BindingFlags.Public | BindingFlags.Instance)?.Invoke(player, null) as string;

                RemotePlayerPlaced?.Invoke(body, persistentId);
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Remote player spawn handler failed: " + ex.Message);
            }
        }

        private static void PatchRemoteSpawnHook()
        {
            if (remoteSpawnHookPatched || !pluginPresent || serverMainType == null || harmony == null)
                return;

            // GiveSpawnLocationToPlayer returns an IEnumerator. The postfix swaps that result for
            // a wrapper, so whatever starts the coroutine runs the wrapper instead.
            MethodInfo giveSpawn = AccessTools.Method(serverMainType, "GiveSpawnLocationToPlayer");
            MethodInfo postfix = typeof(MultiplayerCompat).GetMethod(
                nameof(GiveSpawnLocationPostfix), BindingFlags.NonPublic | BindingFlags.Static);
            if (giveSpawn == null || postfix == null) return;

            try
            {
                harmony.Patch(giveSpawn, postfix: new HarmonyMethod(postfix));
                remoteSpawnHookPatched = true;
            }
            catch (Exception ex)
            {
                Logger?.LogWarning("Failed to hook remote player spawns: " + ex.Message);
            }
        }

        private static void GiveSpawnLocationPostfix(object[] __args, ref IEnumerator __result)
        {
            // With no subscriber there is no wrapping, so Together's coroutine runs untouched.
            if (RemotePlayerPlaced == null || __args == null || __args.Length == 0 || __result == null)
                return;

            // __args holds all the original arguments, and the first one is taken as the client
            // id.
            __result = AfterRemoteSpawnPlaced(__result, __args[0]);
        }
    }
}
