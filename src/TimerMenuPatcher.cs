using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Pause-menu run timer (module qol_timer). In-game time counts scaled frame time, so it stops
    /// while the pause menu holds time at 0; real time counts unscaled frame time. Both run only
    /// while a world exists, and a fresh run starts them at 0. A resumed run gets its saved values
    /// through SetTimers, and the save code reads them back for the slot metadata.
    /// </summary>
    internal static class TimerMenuPatcher
    {
        private static ManualLogSource Logger;
        private static bool initialized;

        private static float igtSeconds;
        private static float rtaSeconds;

        private static GameObject pauseMenuRef;
        private static TextMeshProUGUI label;

        internal static float IGTSeconds => igtSeconds;
        internal static float RTASeconds => rtaSeconds;

        public static void Initialize(ManualLogSource logger)
        {
            if (initialized) return;
            Logger = logger;
            var harmony = new Harmony("org.bepinex.plugins.qol.timer");
            harmony.PatchAll(typeof(TimerMenuPatcher));
            initialized = true;
        }

        public static void SetTimers(float igtSeconds, float rtaSeconds)
        {
            TimerMenuPatcher.igtSeconds = Mathf.Max(0f, igtSeconds);
            TimerMenuPatcher.rtaSeconds = Mathf.Max(0f, rtaSeconds);
        }

        [HarmonyPatch(typeof(WorldGeneration), nameof(WorldGeneration.Start))]
        [HarmonyPostfix]
        static void WorldGeneration_Start_Postfix()
        {
            // A resumed run keeps counting from the values SetTimers restores after generation.
            if (!SaveSystem.loadedRun)
                SetTimers(0f, 0f);
        }

        [HarmonyPatch(typeof(PlayerCamera), "Start")]
        [HarmonyPostfix]
        static void PlayerCamera_Start_Postfix(PlayerCamera __instance)
        {
            Transform menu = __instance.transform.Find("Canvas/PauseMenu");
            if (menu == null) menu = GameObject.Find("Main Camera/Canvas/PauseMenu")?.transform;
            if (menu == null) return;

            pauseMenuRef = menu.gameObject;
            var labelObj = new GameObject("QoLTimer", typeof(RectTransform), typeof(TextMeshProUGUI));
            labelObj.transform.SetParent(menu, false);
            // Pinned to the top centre of the pause menu.
            var rect = (RectTransform)labelObj.transform;
            rect.anchorMin = new Vector2(0.5f, 1f);
            rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.anchoredPosition = new Vector2(0f, -8f);
            rect.sizeDelta = new Vector2(360f, 30f);
            label = labelObj.GetComponent<TextMeshProUGUI>();
            label.fontSize = 20f;
            label.alignment = TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
            UpdateLabel();
        }

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        static void PlayerCamera_Update_Postfix()
        {
            WorldGeneration world = WorldGeneration.world;
            if (world == null || !world.worldExists) return;

            igtSeconds += Time.deltaTime;
            rtaSeconds += Time.unscaledDeltaTime;

            // The text is only rewritten while the pause menu shows it.
            if (pauseMenuRef != null && pauseMenuRef.activeInHierarchy)
                UpdateLabel();
        }

        private static void UpdateLabel()
        {
            if (label == null) return;
            label.text = $"IGT {Format(igtSeconds)}  RTA {Format(rtaSeconds)}";
        }

        /// <summary>
        /// Hours are not wrapped at 24, e.g. 93784.5 s gives "26:03:04.5".
        /// </summary>
        private static string Format(float seconds)
        {
            int tenths = Mathf.FloorToInt(seconds * 10f);
            int total = tenths / 10;
            return $"{total / 3600}:{total / 60 % 60:00}:{total % 60:00}.{tenths % 10}";
        }
    }
}
