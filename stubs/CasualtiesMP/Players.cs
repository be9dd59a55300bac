// Stand-in for the multiplayer plug-in's players and world start (Together.ScavPlayer, NetBody, ServerMain,
// ClientMain, WorldMP, the worldgen state and its LiteNetLib serialization): only the members looked up by name.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LiteNetLib;
using LiteNetLib.Utils;
using UnityEngine;

namespace Together
{
    public class ScavPlayer
    {
        public static ScavPlayer LocalPlayer;
        public static Dictionary<Body, ScavPlayer> BodyToPlayerDict = new Dictionary<Body, ScavPlayer>();
        public static Dictionary<knetid, ScavPlayer> ClientIdToPlayerDict = new Dictionary<knetid, ScavPlayer>();

        public knetid playerId;
        public string playerName;
        public Body body;
        /// <summary>Stand-in only: how often the host healed this player, and where it last pointed.</summary>
        public int timesHealed;
        public Vector2? pointingAt;
        internal bool ownsBody;

        internal static ScavPlayer Register(knetid id, string name)
        {
            var player = new ScavPlayer { playerId = id, playerName = name };
            ClientIdToPlayerDict[id] = player;
            return player;
        }

        public static bool TryGetPlayerAndBodyFromClientId(knetid id, out ScavPlayer player, out Body body)
        {
            ClientIdToPlayerDict.TryGetValue(id, out player);
            body = player?.body;
            return player != null && body != null;
        }

        /// <summary>The id a player keeps across sessions: "NAME_" and the hex of the UTF-8 name.</summary>
        public string GetPersistentId()
        {
            return "NAME_" + string.Concat(Encoding.UTF8.GetBytes(playerName ?? "").Select(b => b.ToString("X2")));
        }

        public void Server_TeleportCharacter(Vector2 position)
        {
            if (body != null) body.transform.position = position;
        }

        public void Server_HealCharacter()
        {
            if (body == null) return;
            body.conscious = true;
            timesHealed++;
        }

        public void PointFingerAt(Vector2 target)
        {
            pointingAt = target;
        }

        internal void BindBody(Body newBody, bool owned)
        {
            if (body != null) BodyToPlayerDict.Remove(body);
            body = newBody;
            ownsBody = owned;
            if (body != null) BodyToPlayerDict[body] = this;
        }

        /// <summary>The avatar of a player whose game runs elsewhere.</summary>
        internal static Body MakeRemoteBody(string name)
        {
            var go = new GameObject(name);
            go.layer = LayerMask.NameToLayer("Body");
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<BoxCollider2D>();
            var remote = go.AddComponent<Body>();
            InputAreaObjects.AddLimbs(remote);
            go.AddComponent<NetBody>();
            return remote;
        }
    }

    public class NetBody : MonoBehaviour
    {
        public void DoMouseHoverTooltip(ref string tooltipName, ref string tooltipDescription)
        {
            var body = GetComponent<Body>();
            if (body == null || !ScavPlayer.BodyToPlayerDict.TryGetValue(body, out var player)) return;
            tooltipName = player.playerName;
            tooltipDescription = "Player";
        }
    }

    public static class ServerMain
    {
        public class PlayerState
        {
            public Vector2 position;
        }

        /// <summary>Where each player who left was, by persistent id.</summary>
        public static Dictionary<string, PlayerState> Server_LastPlayerStates = new Dictionary<string, PlayerState>();

        public static IEnumerable<knetid> AllClientIdsExceptHost
        {
            get { return ScavPlayer.ClientIdToPlayerDict.Keys.Where(k => k.id != 0).ToList(); }
        }

        public static void Server_Announce_GAME_START()
        {
            Server_AnnounceSeed(AllClientIdsExceptHost);
        }

        /// <summary>Sends the first world's generation state, from which each target generates the same world.</summary>
        public static void Server_AnnounceSeed(IEnumerable<knetid> targets)
        {
            if (!Net.IsRunning || !Net.IsServer) return;
            if (WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams == null)
                WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams = new LastBeforeGenerationState();
            var writer = Multiplayer.CreateNamedWriter("Together.SeedAnnounce");
            MyLiteNetLibExtensions.Put(writer, WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams);
            Net.Server_SendToClients(DeliveryMethod.ReliableOrdered, writer, targets);
        }

        /// <summary>Places a player who finished generating the world beside the host.</summary>
        public static IEnumerator GiveSpawnLocationToPlayer(knetid clientId)
        {
            yield return null;
            if (!ScavPlayer.ClientIdToPlayerDict.TryGetValue(clientId, out var player) || player.body == null) yield break;
            var host = Net.HostPlayer != null ? Net.HostPlayer.body : null;
            player.body.transform.position = host != null ? (Vector2)host.transform.position + Vector2.right : Vector2.zero;
        }
    }

    public static class ClientMain
    {
        public static int LOCAL_PING;
        /// <summary>Stand-in only: set when the host's world state arrived, until this client has the world.</summary>
        internal static bool awaitingWorld;

        private static void ClientReceiver__GenerateWorld_SeedAnnounce(NetDataReader reader)
        {
            var state = new LastBeforeGenerationState();
            MyLiteNetLibExtensions.Get(reader, ref state);
            WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams = state;
            state.Apply();
            awaitingWorld = true;
            // The client of this process starts the run; the one played in passing shares the host's world.
            if (Net.HomeSide == Net.Side.Client && (WorldGeneration.world == null || !WorldGeneration.world.worldExists))
                UnityEngine.SceneManagement.SceneManager.LoadScene(GameHost.GameScene);
        }

        internal static void Register()
        {
            Multiplayer.RegisterCustomClientReceiver("Together.SeedAnnounce", reader => ClientReceiver__GenerateWorld_SeedAnnounce(reader));
        }

        /// <summary>Once the world is there, tells the host so it gives this player a spawn.</summary>
        internal static void Update()
        {
            if (!awaitingWorld || Net.CurrentSide != Net.Side.Client || !Multiplayer.IsNetworkActiveAndIsWorldGenerated()) return;
            awaitingWorld = false;
            Net.Client_Send(DeliveryMethod.ReliableOrdered, Multiplayer.CreateNamedWriter("Together.FinishedWorldgen"));
        }
    }

    public static class WorldMP
    {
        /// <summary>The player's avatar enters the host's world at once; the host places it a frame later.</summary>
        private static void ServerReceiver_FinishedWorldgen(knetid clientId, NetDataReader reader)
        {
            if (ScavPlayer.ClientIdToPlayerDict.TryGetValue(clientId, out var player) && player.body == null)
                player.BindBody(ScavPlayer.MakeRemoteBody(player.playerName), true);
            Plugin.Instance.StartCoroutine(ServerMain.GiveSpawnLocationToPlayer(clientId));
        }

        internal static void Register()
        {
            Multiplayer.RegisterCustomServerReceiver("Together.FinishedWorldgen", (sender, reader) => ServerReceiver_FinishedWorldgen(sender.playerId, reader));
        }
    }

    public static class WorldGeneration_GenerateWorld_MultiplayerPatch
    {
        public static LastBeforeGenerationState firstworldgenparams;
    }

    /// <summary>What the host's world generation starts from: a seed drawn from Unity's random state, and the layer.</summary>
    public class LastBeforeGenerationState
    {
        public int seed;
        public int biomeDepth;

        public LastBeforeGenerationState()
        {
            seed = Random.Range(int.MinValue, int.MaxValue);
            biomeDepth = WorldGeneration.world != null ? WorldGeneration.world.biomeDepth : 0;
        }

        public void Apply()
        {
            Random.InitState(seed);
            if (WorldGeneration.world != null) WorldGeneration.world.biomeDepth = biomeDepth;
        }
    }

    public static class MyLiteNetLibExtensions
    {
        public static void Put(this NetDataWriter writer, LastBeforeGenerationState state)
        {
            writer.Put(state.seed);
            writer.Put(state.biomeDepth);
        }

        public static void Get(this NetDataReader reader, ref LastBeforeGenerationState state)
        {
            state = state ?? new LastBeforeGenerationState();
            state.seed = reader.GetInt();
            state.biomeDepth = reader.GetInt();
        }

        /// <summary>The written bytes from offset on.</summary>
        public static byte[] CopyData(this NetDataWriter writer, int offset)
        {
            return writer.CopyData().Skip(offset).ToArray();
        }
    }
}
