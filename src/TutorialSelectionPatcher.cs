using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Adds a course button to the tutorial warning screen. Each click picks the next tutorial
    /// course; once the tutorial opens, the picked course becomes its active course. "Default"
    /// leaves the game's own course.
    /// </summary>
    internal static class TutorialSelectionPatcher
    {
        /// <summary>
        /// The picked course's name, kept across sessions. Empty means Default.
        /// </summary>
        private const string SelectedCoursePrefKey = "TutorialSelectedCourse";
        private const string PickerObjectName = "QoLTutorialCourse";
        private static readonly string[] CourseNames = { "", "basicscourse", "craftingcourse", "firstaidcourse", "escapecourse", "sandbox" };
        private static ManualLogSource Logger;
        private static bool initialized;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (initialized)
                return;

            initialized = true;
            var harmony = new Harmony("org.bepinex.plugins.qol.tutorialselection");
            harmony.PatchAll(typeof(TutorialSelectionPatcher));
        }

        private static string SelectedCourse => PlayerPrefs.GetString(SelectedCoursePrefKey, string.Empty);

        [HarmonyPatch(typeof(PreRunScript), "Start")]
        [HarmonyPostfix]
        private static void PreRunScript_Start_Postfix(PreRunScript __instance)
        {
            if (__instance == null || __instance.tutorialWarning == null)
                return;

            // The picker is looked up by name first, so a screen that already has one keeps it.
            Transform parent = __instance.tutorialWarning.transform;
            Transform existing = parent.Find(PickerObjectName);
            GameObject picker = existing != null ? existing.gameObject : new GameObject(PickerObjectName, typeof(RectTransform), typeof(Image), typeof(Button));
            if (existing == null)
                picker.transform.SetParent(parent, false);

            RectTransform rect = picker.GetComponent<RectTransform>();
            // Centred near the bottom of the warning screen.
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
            rect.pivot = new Vector2(0.5f, 0f);
            rect.anchoredPosition = new Vector2(0f, 16f);
            rect.sizeDelta = new Vector2(320f, 36f);
            Image image = picker.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.45f);

            TextMeshProUGUI label = picker.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label == null)
            {
                GameObject textObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(picker.transform, false);
                label = textObject.GetComponent<TextMeshProUGUI>();
                RectTransform textRect = label.rectTransform;
                textRect.anchorMin = Vector2.zero;
                textRect.anchorMax = Vector2.one;
                textRect.offsetMin = textRect.offsetMax = Vector2.zero;
                label.fontSize = 20f;
                label.alignment = TextAlignmentOptions.Center;
                label.color = Color.white;
                label.raycastTarget = false;
            }

            Button button = picker.GetComponent<Button>();
            button.targetGraphic = image;
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() =>
            {
                // A name not in the list (e.g. from an older version) starts over at Default.
                int next = (Array.IndexOf(CourseNames, SelectedCourse) + 1) % CourseNames.Length;
                PlayerPrefs.SetString(SelectedCoursePrefKey, CourseNames[next]);
                PlayerPrefs.Save();
                label.text = LabelText();
            });
            label.text = LabelText();
        }

        private static string LabelText()
        {
            string course = SelectedCourse;
            return "Course: " + (string.IsNullOrEmpty(course) ? "Default" : course);
        }

        [HarmonyPatch(typeof(TutorialHandler), "Awake")]
        [HarmonyPostfix]
        private static void TutorialHandler_Awake_Postfix(TutorialHandler __instance)
        {
            string course = SelectedCourse;
            if (__instance == null || string.IsNullOrEmpty(course))
                return;

            // Courses are matched by their locale name, ignoring case, as the presence code does.
            TutorialCourse picked = Resources.FindObjectsOfTypeAll<TutorialCourse>()
                .FirstOrDefault(c => string.Equals(c.LocaleName(), course, StringComparison.OrdinalIgnoreCase));
            if (picked == null)
            {
                Logger?.LogWarning($"[TutorialSelection] No tutorial course named '{course}'.");
                return;
            }

            __instance.activeCourse = picked;
        }
    }
}
