// Stand-in for the multiplayer plug-in's entry point (Together.Plugin, GUID CasualtiesMP): it finishes its
// set-up on its first frame, then each frame delivers the session's messages and follows the local world.
using System;
using BepInEx;
using LiteNetLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Together
{
    [BepInPlugin("CasualtiesMP", "CasualtiesMP", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static bool FORCE_DISABLE_MP_MOD;
        public static bool SUCCESFULLY_INITIALIZED;
        public static event Action OnInitFinish;

        internal static Plugin Instance;
        private bool hadWorld;

        private void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            ClientMain.Register();
            WorldMP.Register();
            CraftCommit.Register();
            SceneManager.sceneLoaded += Multiplayer.OnSceneLoaded;
            SavesystemPatch.Patch(new HarmonyLib.Harmony("CasualtiesMP"));
            SUCCESFULLY_INITIALIZED = true;
            Logger.LogInfo("Multiplayer ready.");
            OnInitFinish?.Invoke();
        }

        private void Update()
        {
            Net.Deliver();
            if (!Net.IsRunning)
            {
                hadWorld = false;
                return;
            }

            BindBodies();
            CraftCommit.HookCraftButton();
            ClientMain.Update();
            bool hasWorld = Multiplayer.IsNetworkActiveAndIsWorldGenerated();
            if (hasWorld && !hadWorld && Net.CurrentSide == Net.HomeSide)
            {
                hadWorld = true;
                if (Net.IsServer) NetObjectRegistry.RegisterWorldItems();
                if (Net.IsServer)
                {
                    // A new world of the host: its generation state is taken afresh when it is announced.
                    WorldGeneration_GenerateWorld_MultiplayerPatch.firstworldgenparams = null;
                    ServerMain.Server_Announce_GAME_START();
                }
            }
            else if (!hasWorld)
            {
                hadWorld = false;
            }
            if (hasWorld)
                TrackerSoundCannon.TrackAll();
            if (Net.CurrentSide == Net.HomeSide && hasWorld)
                PointOnMiddleClick();
        }

        private void LateUpdate()
        {
            Net.ChooseNextSide();
        }

        /// <summary>The player of this process is the camera's body; the host seen from a client gets a body of its own.</summary>
        private static void BindBodies()
        {
            var home = Net.HomeSide == Net.Side.Host ? Net.HostPlayer : Net.ClientPlayer;
            var camera = PlayerCamera.main;
            if (home != null && camera != null && camera.body != null && home.body != camera.body)
                home.BindBody(camera.body, false);
            if (Net.HomeSide == Net.Side.Client && Net.HostPlayer != null && Net.HostPlayer.body == null && camera != null)
                Net.HostPlayer.BindBody(ScavPlayer.MakeRemoteBody(Net.HostPlayer.playerName), true);
        }

        /// <summary>Middle click points at the mouse for everyone: the point, then its packet.</summary>
        private static void PointOnMiddleClick()
        {
            var player = ScavPlayer.LocalPlayer;
            if (player == null || Camera.main == null || !Input.GetKeyDown(KeyCode.Mouse2)) return;
            Vector2 target = Camera.main.ScreenToWorldPoint(Input.mousePosition);
            player.PointFingerAt(target);
            var writer = Multiplayer.CreateNamedWriter("Together.PointFinger");
            writer.Put(target.x);
            writer.Put(target.y);
            Net.Client_Send(DeliveryMethod.ReliableOrdered, writer);
        }
    }
}
