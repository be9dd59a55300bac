using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Persistent poller of the gamepad. Once per frame it reads the input source into one shared
    /// ControllerState, which the Input patches of ControllerPatcher hand to ControllerActionBridge.
    /// </summary>
    internal class ControllerInputManager : MonoBehaviour
    {
        public static ControllerInputManager Instance;
        private static ManualLogSource Logger;

        private IControllerInputSource source;
        private readonly ControllerState state = new ControllerState();
        private bool connected;
        private string deviceName;
        private int polledFrame = -1;

        /// <summary>
        /// Makes the manager once and loads the saved button bindings.
        /// </summary>
        public static void Create(ManualLogSource logger)
        {
            if (Instance != null) return;

            Logger = logger;
            ControllerBindings.Initialize(logger);

            var go = new GameObject("ControllerInputManager");
            // Survives scene loads so polling goes on through menus and runs.
            Object.DontDestroyOnLoad(go);
            Instance = go.AddComponent<ControllerInputManager>();
            Instance.source = new XInputControllerSource();
        }

        /// <summary>
        /// The state of the current frame, or null before the manager exists.
        /// </summary>
        public static ControllerState CurrentState => Instance != null ? Instance.State : null;

        public ControllerState State
        {
            get
            {
                Poll();
                return state;
            }
        }

        private void Update()
        {
            Poll();
        }

        /// <summary>
        /// Reads the source at most once per frame, so every query within a frame agrees. A failed
        /// read counts as all buttons up, so buttons held at a disconnect are released.
        /// </summary>
        private void Poll()
        {
            if (source == null || polledFrame == Time.frameCount) return;
            polledFrame = Time.frameCount;

            bool wasConnected = connected;
            connected = source.TryRead(out RawControllerState raw, out deviceName);
            state.Update(raw);

            if (connected != wasConnected)
                Logger?.LogInfo($"[ControllerInputManager] {deviceName} {(connected ? "connected" : "disconnected")} ({source.SourceName})");
        }

        public string GetDebugInfo()
        {
            Poll();
            var held = new List<string>();
            foreach (ControllerButton button in System.Enum.GetValues(typeof(ControllerButton)))
            {
                if (state.IsHeld(button))
                    held.Add(ControllerButtonNames.ToBindingKey(button));
            }
            return $"Source: {source?.SourceName}\n" +
                   $"Device: {deviceName}\n" +
                   $"Connected: {(connected ? "yes" : "no")}\n" +
                   $"Held: {(held.Count > 0 ? string.Join(", ", held) : "none")}";
        }
    }
}
