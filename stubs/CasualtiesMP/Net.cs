// Stand-in for the multiplayer plug-in's network layer (Together.Net, knetid, Multiplayer, the transports,
// the main-menu panel and Steam lobby): one process plays the host and one client. A message sent is kept
// in a queue and delivered, a frame later, to the receivers registered for its name on the other side; the
// process switches to that side (flags, local player) for the frame in which it delivers.
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Together
{
    /// <summary>A client id on the network; the host is 0.</summary>
    public struct knetid : IEquatable<knetid>
    {
        public ushort id;

        public knetid(ushort id)
        {
            this.id = id;
        }

        public bool Equals(knetid other) => id == other.id;
        public override bool Equals(object obj) => obj is knetid other && Equals(other);
        public override int GetHashCode() => id;
        public override string ToString() => id.ToString();
    }

    public static class Net
    {
        public enum NetType { Client, Server }

        /// <summary>Stand-in only: which end of the session this process is playing in a frame.</summary>
        public enum Side { Host, Client }

        /// <summary>Stand-in only: a message on its way, as the network would carry it.</summary>
        public class Packet
        {
            public Side to;
            public bool toServer;
            public ScavPlayer sender;
            public string name;
            public byte[] data;
            public Action action;
            public float notBefore;
        }

        public static bool IsRunning;
        public static bool IsClient;
        public static bool IsServer;
        public static bool IsRunningSteam;

        /// <summary>Stand-in only: the side the player of this process is on, and the side played this frame.</summary>
        public static Side HomeSide { get; private set; }
        public static Side CurrentSide { get; private set; }
        public static ScavPlayer HostPlayer { get; private set; }
        public static ScavPlayer ClientPlayer { get; private set; }
        /// <summary>Stand-in only: every message sent, in order, for the host program and tests.</summary>
        public static readonly List<Packet> Sent = new List<Packet>();
        private static readonly List<Packet> queue = new List<Packet>();
        /// <summary>How long a joining client's connection takes before the host greets it.</summary>
        private const float ConnectSeconds = 1f;

        /// <summary>Sends to the host; the host's own sends reach its own server.</summary>
        public static void Client_Send(DeliveryMethod method, NetDataWriter writer)
        {
            if (!IsRunning) return;
            Enqueue(Side.Host, true, ScavPlayer.LocalPlayer, writer);
        }

        public static void Server_SendTo(DeliveryMethod method, NetDataWriter writer, ScavPlayer player)
        {
            if (!IsRunning || !IsServer || player == null) return;
            Enqueue(player == HostPlayer ? Side.Host : Side.Client, false, null, writer);
        }

        public static void Server_SendToClients(DeliveryMethod method, NetDataWriter writer, IEnumerable<knetid> targets)
        {
            if (!IsRunning || !IsServer || targets == null) return;
            foreach (var target in targets.ToList())
            {
                if (ScavPlayer.ClientIdToPlayerDict.TryGetValue(target, out var player))
                    Server_SendTo(method, writer, player);
            }
        }

        /// <summary>Drops a client from the session; its last state is kept for when it comes back.</summary>
        public static void Server_Kick(knetid id, string reason)
        {
            if (!IsRunning || !IsServer || !ScavPlayer.ClientIdToPlayerDict.TryGetValue(id, out var player) || player == HostPlayer) return;
            Multiplayer.DoMultiplayerStatusMessageLog("Kicked " + player.playerName + ": " + reason);
            if (HomeSide == Side.Client)
            {
                Multiplayer._JustDisconnect();
                return;
            }
            RemoveClient(player);
        }

        /// <summary>Stand-in only: runs an action on one side, in the frame that side plays, as a message would arrive.</summary>
        public static void RunOn(Side side, Action action, float delaySeconds = 0f)
        {
            queue.Add(new Packet { to = side, action = action, notBefore = Time.realtimeSinceStartup + delaySeconds });
        }

        /// <summary>Stand-in only: a second player joins the session this process hosts (as a remote client would).</summary>
        public static ScavPlayer AddRemoteClient(string playerName)
        {
            if (!IsRunning || HomeSide != Side.Host || ClientPlayer != null) return ClientPlayer;
            ClientPlayer = ScavPlayer.Register(new knetid(1), playerName);
            if (WorldGeneration.world != null && WorldGeneration.world.worldExists)
                RunOn(Side.Host, () => ServerMain.Server_AnnounceSeed(new[] { ClientPlayer.playerId }), ConnectSeconds);
            return ClientPlayer;
        }

        internal static void Start(Side home, string playerName)
        {
            Stop();
            IsRunning = true;
            SavesystemPatch.SetForSession(true);
            HomeSide = home;
            HostPlayer = ScavPlayer.Register(new knetid(0), home == Side.Host ? playerName : "Host");
            if (home == Side.Client)
                ClientPlayer = ScavPlayer.Register(new knetid(1), playerName);
            Switch(home);
            if (home == Side.Client)
                RunOn(Side.Host, () => ServerMain.Server_AnnounceSeed(new[] { ClientPlayer.playerId }), ConnectSeconds);
        }

        internal static void Stop()
        {
            IsRunning = IsClient = IsServer = IsRunningSteam = false;
            SavesystemPatch.SetForSession(false);
            queue.Clear();
            foreach (var player in ScavPlayer.ClientIdToPlayerDict.Values.ToList())
                RemoveClient(player);
            HostPlayer = ClientPlayer = null;
            ScavPlayer.LocalPlayer = null;
        }

        /// <summary>Delivers what is queued for the side played this frame.</summary>
        internal static void Deliver()
        {
            if (!IsRunning) return;
            var now = queue.Where(p => p.to == CurrentSide && p.notBefore <= Time.realtimeSinceStartup).ToList();
            foreach (var packet in now)
            {
                queue.Remove(packet);
                if (packet.action != null)
                {
                    packet.action();
                    continue;
                }
                var reader = new NetDataReader(packet.data);
                reader.GetString();
                if (packet.toServer)
                    Multiplayer.ReceiveOnServer(packet.name, packet.sender, reader);
                else
                    Multiplayer.ReceiveOnClient(packet.name, reader);
                if (!IsRunning) return;
            }
        }

        /// <summary>After the frame: the next frame plays the side that has messages waiting, else the home side.</summary>
        internal static void ChooseNextSide()
        {
            if (!IsRunning) return;
            var waiting = queue.FirstOrDefault(p => p.notBefore <= Time.realtimeSinceStartup);
            Switch(waiting != null ? waiting.to : HomeSide);
        }

        private static void Switch(Side side)
        {
            CurrentSide = side;
            IsServer = side == Side.Host;
            IsClient = side == Side.Client;
            ScavPlayer.LocalPlayer = side == Side.Host ? HostPlayer : ClientPlayer;
        }

        private static void Enqueue(Side to, bool toServer, ScavPlayer sender, NetDataWriter writer)
        {
            var data = writer.CopyData();
            var packet = new Packet { to = to, toServer = toServer, sender = sender, name = new NetDataReader(data).GetString(), data = data };
            Sent.Add(packet);
            queue.Add(packet);
        }

        private static void RemoveClient(ScavPlayer player)
        {
            if ((object)player.body != null) ScavPlayer.BodyToPlayerDict.Remove(player.body);
            if (player.body != null)
            {
                ServerMain.Server_LastPlayerStates[player.GetPersistentId()] = new ServerMain.PlayerState { position = player.body.transform.position };
                if (player.ownsBody) UnityEngine.Object.Destroy(player.body.gameObject);
            }
            ScavPlayer.ClientIdToPlayerDict.Remove(player.playerId);
            if (player == ClientPlayer) ClientPlayer = null;
        }
    }

    public static class Multiplayer
    {
        public delegate void CustomServerReceiver(ScavPlayer sender, NetDataReader reader);
        public delegate void CustomClientReceiver(NetDataReader reader);

        public class Rules
        {
            public bool sv_cheats;
            public bool AllowClientCheatCommands;
        }

        public static bool showMultiplayerMenu;
        public static Rules rules = new Rules();
        /// <summary>Stand-in only: the status lines shown in the multiplayer menu.</summary>
        public static readonly List<string> StatusLog = new List<string>();

        private static readonly Dictionary<string, CustomServerReceiver> serverReceivers = new Dictionary<string, CustomServerReceiver>();
        private static readonly Dictionary<string, CustomClientReceiver> clientReceivers = new Dictionary<string, CustomClientReceiver>();

        /// <summary>A writer that starts with the message name, for a receiver registered under that name.</summary>
        public static NetDataWriter CreateNamedWriter(string name)
        {
            var writer = new NetDataWriter();
            writer.Put(name);
            return writer;
        }

        public static void RegisterCustomServerReceiver(string name, CustomServerReceiver receiver)
        {
            serverReceivers[name] = receiver;
        }

        public static void RegisterCustomClientReceiver(string name, CustomClientReceiver receiver)
        {
            clientReceivers[name] = receiver;
        }

        internal static void ReceiveOnServer(string name, ScavPlayer sender, NetDataReader reader)
        {
            if (serverReceivers.TryGetValue(name, out var receiver)) receiver(sender, reader);
        }

        internal static void ReceiveOnClient(string name, NetDataReader reader)
        {
            if (clientReceivers.TryGetValue(name, out var receiver)) receiver(reader);
        }

        public static bool IsNetworkActiveAndIsWorldGenerated()
        {
            return Net.IsRunning && WorldGeneration.world != null && WorldGeneration.world.worldExists;
        }

        public static void _JustDisconnect()
        {
            Net.Stop();
            DoMultiplayerStatusMessageLog("Disconnected.");
        }

        /// <summary>A client in a world leaves it for the main menu (the session itself stays up).</summary>
        public static void GoBackToMainMenuIfImClientAndInGame()
        {
            if (!Net.IsRunning || Net.IsServer) return;
            // The client played here only in passing (this process hosts) has no scene of its own to leave.
            if (Net.HomeSide != Net.Side.Client || PlayerCamera.main == null) return;
            showMultiplayerMenu = true;
            PlayerCamera.main.ToMainMenu();
        }

        public static void DoMultiplayerStatusMessageLog(string message)
        {
            StatusLog.Add(message);
            Debug.Log("[Together] " + message);
        }

        /// <summary>A short fixed-form message (code, sync id, value) to the host.</summary>
        public static void Client_SendSimpleMessageToServer(byte code, ushort id, float value, bool reliable)
        {
            var writer = CreateNamedWriter("Together.Simple");
            writer.Put(code);
            writer.Put(id);
            writer.Put(value);
            Net.Client_Send(reliable ? DeliveryMethod.ReliableOrdered : DeliveryMethod.Unreliable, writer);
        }

        /// <summary>On each scene load the host forgets the last states of players who left.</summary>
        public static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (Net.IsRunning && Net.IsServer)
                ServerMain.Server_LastPlayerStates.Clear();
        }
    }

    public static class TransportLiteNetLib
    {
        /// <summary>Hosts (Server) or joins (Client) at "ip:port"; here the other end is played in process.</summary>
        public static bool OnWantToConnect(string ipport, Net.NetType type)
        {
            if (string.IsNullOrWhiteSpace(ipport) || Plugin.FORCE_DISABLE_MP_MOD) return false;
            Net.Start(type == Net.NetType.Server ? Net.Side.Host : Net.Side.Client, UIMainMenu.USERINPUT_NAME);
            Multiplayer.DoMultiplayerStatusMessageLog(type == Net.NetType.Server ? "Hosting at " + ipport : "Connected to " + ipport);
            return true;
        }
    }

    public static class TransportSteamworks
    {
        /// <summary>Steam is not on this machine: joining a lobby never starts.</summary>
        public static bool OnWantToJoinLobby(ulong lobbyId)
        {
            return false;
        }
    }

    public static class KSteam
    {
        public class Lobby
        {
            public Steamworks.CSteamID lobby_steamID;
        }

        public static ulong LobbyId;
        public static Lobby CURRENT_LOBBY;
    }

    public static class UIMainMenu
    {
        public class MenuTab
        {
            public string name;
            public Action on_open;
        }

        public static string USERINPUT_NAME = "Player";
        public static string USERINPUT_IPPORT = "127.0.0.1:7777";
        public static MenuTab menutab_directconnect = new MenuTab { name = "Direct connect" };
        public static MenuTab current_tab;
        private static bool open;

        public static void SetOpen(bool value)
        {
            open = value;
        }

        public static bool IsOpen()
        {
            return open;
        }
    }
}

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
    }
}
