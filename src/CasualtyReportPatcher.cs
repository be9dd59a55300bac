/*
 * Captures the statistics shown on the death screen once per death, saves them as a JSON file, and
 * adds left and right arrow buttons plus a page label so the player can page through every saved
 * report on that same panel. Initialize must run first, because it stores the logger and applies
 * the Harmony postfixes. Each frame the PlayerCamera.Update postfix builds or rebinds the
 * navigation UI and keeps it placed around the panel. Once the panel text is complete, it saves
 * the report, reloads all reports from disk and selects the new one. All state is static and
 * shared: a capture flag, the selected index, the loaded list and cached UI references, and the
 * first two are reset whenever the body is not dead on a finished death screen.
 */
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    internal class CasualtyReportPatcher
    {
        /// <summary>
        /// Number of panel children treated as report lines. Reading, writing, the truncation
        /// change and the completeness check all stop at this count, and loaded files with fewer
        /// lines are dropped.
        /// </summary>
        private const int ReportLineCount = 14;
        private const string ReportsFolderName = "casualty_reports";

        private static ManualLogSource Logger;
        /// <summary>
        /// Reports from disk, sorted by Id. The list is cleared and refilled on every LoadReports
        /// call, so an index into it is only meaningful until the next reload.
        /// </summary>
        private static readonly List<CasualtyReportEntry> LoadedReports = new List<CasualtyReportEntry>();

        /// <summary>
        /// Set once this death's report is saved, so the Update postfix saves only once per death.
        /// </summary>
        private static bool capturedCurrentDeathReport;
        /// <summary>
        /// A value of -1 means nothing is selected. GetCurrentReport then falls back to the last
        /// entry, which is the newest.
        /// </summary>
        private static int currentReportIndex = -1;
        /// <summary>
        /// The panel the controls were built for. When a different panel arrives,
        /// EnsureNavigationUI drops the cached controls and rebuilds them.
        /// </summary>
        private static RectTransform currentDeathStats;
        private static RectTransform navigationRoot;
        private static Button leftArrowButton;
        private static Button rightArrowButton;
        private static TextMeshProUGUI pageIndicator;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            Harmony harmony = new Harmony("org.bepinex.plugins.qol.casualtyreports");
            // PatchAll on this type applies the two postfixes declared with Harmony attributes
            // below.
            harmony.PatchAll(typeof(CasualtyReportPatcher));
        }

        private static string ReportsFolderPath => Path.Combine(SaveManager.SaveFolder, ReportsFolderName);

        [HarmonyPatch(typeof(PlayerCamera), "Update")]
        [HarmonyPostfix]
        private static void PlayerCamera_Update_Postfix(PlayerCamera __instance)
        {
            if (__instance == null || __instance.deathStats == null)
            {
                return;
            }

            // Any state other than a dead body with the death screen done resets the capture flag
            // and index, so the next death is captured fresh.
            if (__instance.body == null || __instance.body.alive || !__instance.didDeathScreen)
            {
                ResetSessionState();
                return;
            }

            RectTransform deathStats = __instance.deathStats;
            // The UI is built and repositioned before the capture check, so the arrows track the
            // panel every frame, even after the report is saved.
            EnsureNavigationUI(deathStats);
            UpdateNavigationLayout(deathStats);

            if (capturedCurrentDeathReport)
            {
                return;
            }

            string[] lines = ReadDeathStatLines(deathStats);
            // The panel may fill in over several frames. Waiting until all lines are non-blank
            // keeps a partial report from being saved.
            if (!HasCompleteReport(lines))
            {
                return;
            }

            CasualtyReportEntry report = CreateReportEntry(lines);
            SaveReport(report);
            // Reloading from disk puts the new file into the list in Id order, alongside the
            // earlier reports.
            LoadReports();

            capturedCurrentDeathReport = true;
            // FindIndex returns -1 if the new file could not be written or read back. Mathf.Max
            // turns that into 0, so the first report is shown instead.
            currentReportIndex = Mathf.Max(0, LoadedReports.FindIndex(entry => entry.Id == report.Id));

            ApplyReportToDeathStats(deathStats, GetCurrentReport());
            UpdateNavigationState();
        }

        [HarmonyPatch(typeof(PlayerCamera), "HandleDeathScreen")]
        [HarmonyPostfix]
        private static void HandleDeathScreen_Postfix(PlayerCamera __instance)
        {
            // Also resets when the death-screen handler runs while the body is alive or missing.
            if (__instance == null || __instance.body == null || __instance.body.alive)
            {
                ResetSessionState();
            }
        }

        private static void EnsureNavigationUI(RectTransform deathStats)
        {
            if (deathStats == null)
            {
                return;
            }

            if (currentDeathStats != deathStats)
            {
                currentDeathStats = deathStats;
                // Controls go on the panel's parent so they can sit beside the panel. When the
                // parent is not a RectTransform, the panel itself is used.
                navigationRoot = deathStats.parent as RectTransform;
                leftArrowButton = null;
                rightArrowButton = null;
                pageIndicator = null;
                DisableLineTruncation(deathStats);
            }

            // With all three controls already cached, only the visibility and page text need
            // refreshing.
            if (leftArrowButton != null && rightArrowButton != null && pageIndicator != null)
            {
                UpdateNavigationState();
                return;
            }

            TMP_FontAsset deathFont = GetDeathStatsFont(deathStats);
            RectTransform uiRoot = navigationRoot != null ? navigationRoot : deathStats;

            // The Create helpers look for existing children by name, so rebuilding after the cache
            // is dropped reuses objects instead of duplicating them.
            leftArrowButton = CreateArrowButton(uiRoot, "PrevReportButton", "<", deathFont, ShowPreviousReport);
            rightArrowButton = CreateArrowButton(uiRoot, "NextReportButton", ">", deathFont, ShowNextReport);
            pageIndicator = CreatePageIndicator(uiRoot, deathFont);

            LoadReports();
            UpdateNavigationLayout(deathStats);
            UpdateNavigationState();
        }

        private static Button CreateArrowButton(RectTransform parent, string objectName, string label, TMP_FontAsset font, Action onClick)
        {
            Transform existing = parent.Find(objectName);
            GameObject buttonObject = existing != null ? existing.gameObject : new GameObject(objectName, typeof(RectTransform), typeof(Image), typeof(Button));
            // Only a newly created object has no parent. A found child keeps its place.
            if (buttonObject.transform.parent == null)
            {
                buttonObject.transform.SetParent(parent, false);
            }

            RectTransform buttonRect = buttonObject.GetComponent<RectTransform>();
            buttonRect.anchorMin = new Vector2(0.5f, 0.5f);
            buttonRect.anchorMax = new Vector2(0.5f, 0.5f);
            buttonRect.pivot = new Vector2(0.5f, 0.5f);
            // Starts centered on the parent. UpdateNavigationLayout moves it beside the panel.
            buttonRect.anchoredPosition = Vector2.zero;
            buttonRect.sizeDelta = new Vector2(52f, 36f);

            Image image = buttonObject.GetComponent<Image>();
            image.color = new Color(0f, 0f, 0f, 0.45f);
            image.raycastTarget = true;

            Button button = buttonObject.GetComponent<Button>();
            button.transition = Selectable.Transition.ColorTint;
            button.targetGraphic = image;
            // Clearing listeners first keeps a reused button from stacking handlers, so one click
            // turns exactly one page.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(() => onClick?.Invoke());

            // Passing true includes inactive children, so a reused button keeps its existing
            // label.
            TextMeshProUGUI labelText = buttonObject.GetComponentInChildren<TextMeshProUGUI>(true);
            if (labelText == null)
            {
                GameObject textObject = new GameObject("Label", typeof(RectTransform), typeof(TextMeshProUGUI));
                textObject.transform.SetParent(buttonObject.transform, false);
                labelText = textObject.GetComponent<TextMeshProUGUI>();
            }

            RectTransform textRect = labelText.rectTransform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            textRect.offsetMin = Vector2.zero;
            textRect.offsetMax = Vector2.zero;

            if (font != null)
            {
                labelText.font = font;
            }

            labelText.text = label;
            labelText.fontSize = 24f;
            labelText.alignment = TextAlignmentOptions.Center;
            labelText.color = Color.white;
            labelText.raycastTarget = false;

            return button;
        }

        private static TextMeshProUGUI CreatePageIndicator(RectTransform parent, TMP_FontAsset font)
        {
            Transform existing = parent.Find("ReportPageIndicator");
            GameObject indicatorObject = existing != null ? existing.gameObject : new GameObject("ReportPageIndicator", typeof(RectTransform), typeof(TextMeshProUGUI));
            if (indicatorObject.transform.parent == null)
            {
                indicatorObject.transform.SetParent(parent, false);
            }

            RectTransform rectTransform = indicatorObject.GetComponent<RectTransform>();
            rectTransform.anchorMin = new Vector2(0.5f, 0.5f);
            rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            rectTransform.pivot = new Vector2(0.5f, 0.5f);
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.sizeDelta = new Vector2(180f, 32f);

            TextMeshProUGUI indicatorText = indicatorObject.GetComponent<TextMeshProUGUI>();
            if (font != null)
            {
                indicatorText.font = font;
            }

            indicatorText.fontSize = 16f;
            indicatorText.alignment = TextAlignmentOptions.Center;
            indicatorText.color = new Color(0.95f, 0.95f, 0.95f, 0.95f);
            indicatorText.raycastTarget = false;
            return indicatorText;
        }

        private static void UpdateNavigationLayout(RectTransform deathStats)
        {
            RectTransform uiRoot = navigationRoot != null ? navigationRoot : deathStats != null ? deathStats.parent as RectTransform : null;
            if (deathStats == null || uiRoot == null)
            {
                return;
            }

            // GetWorldCorners fills bottom-left, top-left, top-right and bottom-right in that
            // order. So the lerps give the midpoints of the left edge, the right edge and the
            // bottom edge.
            Vector3[] corners = new Vector3[4];
            deathStats.GetWorldCorners(corners);

            Vector2 leftMiddle = Vector2.Lerp(corners[0], corners[1], 0.5f);
            Vector2 rightMiddle = Vector2.Lerp(corners[3], corners[2], 0.5f);
            Vector2 centerBottom = Vector2.Lerp(corners[0], corners[3], 0.5f);

            Vector2 localLeft = uiRoot.InverseTransformPoint(leftMiddle);
            Vector2 localRight = uiRoot.InverseTransformPoint(rightMiddle);
            Vector2 localBottom = uiRoot.InverseTransformPoint(centerBottom);

            if (leftArrowButton != null)
            {
                RectTransform leftRect = leftArrowButton.GetComponent<RectTransform>();
                // Example: if the left edge is at local x -200 and the bottom at y -150, the
                // 52-wide button is centered at (-228, -140). That puts it just outside the panel
                // and 10 units above its bottom. The right arrow mirrors this at +28, and the page
                // label sits 24 below the bottom center.
                leftRect.anchoredPosition = new Vector2(localLeft.x - 28f, localBottom.y + 10f);
            }

            if (rightArrowButton != null)
            {
                RectTransform rightRect = rightArrowButton.GetComponent<RectTransform>();
                rightRect.anchoredPosition = new Vector2(localRight.x + 28f, localBottom.y + 10f);
            }

            if (pageIndicator != null)
            {
                RectTransform indicatorRect = pageIndicator.rectTransform;
                indicatorRect.anchoredPosition = new Vector2(localBottom.x, localBottom.y - 24f);
            }
        }

        private static void DisableLineTruncation(RectTransform deathStats)
        {
            // Only the report lines are touched. Ellipsis and Truncate become Overflow so long
            // stored lines show in full, and other modes are left as they are.
            for (int i = 0; i < ReportLineCount && i < deathStats.childCount; i++)
            {
                TextMeshProUGUI line = deathStats.GetChild(i).GetComponent<TextMeshProUGUI>();
                if (line == null)
                {
                    continue;
                }

                if (line.overflowMode == TextOverflowModes.Ellipsis || line.overflowMode == TextOverflowModes.Truncate)
                {
                    line.overflowMode = TextOverflowModes.Overflow;
                }
            }
        }

        private static TMP_FontAsset GetDeathStatsFont(RectTransform deathStats)
        {
            // Uses the first child text that has a font. If there is none, it tries two fonts from
            // FontPatcher, and the result may still be null, which callers handle by keeping the
            // default font.
            for (int i = 0; i < deathStats.childCount; i++)
            {
                TextMeshProUGUI line = deathStats.GetChild(i).GetComponent<TextMeshProUGUI>();
                if (line != null && line.font != null)
                {
                    return line.font;
                }
            }

            return FontPatcher.GetRetroGamingFont() ?? FontPatcher.GetRetroPixelExtendedFont();
        }

        private static void ShowPreviousReport()
        {
            // Reloads first so files added or removed on disk are picked up. If the list shrank,
            // GetCurrentReport pulls an out-of-range index back to the newest entry.
            LoadReports();
            if (LoadedReports.Count == 0 || currentDeathStats == null)
            {
                return;
            }

            // Adding Count before the modulo keeps the result non-negative and wraps around. With
            // 5 reports, index 0 goes to (0 - 1 + 5) % 5 = 4.
            currentReportIndex = ((currentReportIndex - 1) + LoadedReports.Count) % LoadedReports.Count;
            ApplyReportToDeathStats(currentDeathStats, GetCurrentReport());
            UpdateNavigationState();
        }

        private static void ShowNextReport()
        {
            LoadReports();
            if (LoadedReports.Count == 0 || currentDeathStats == null)
            {
                return;
            }

            // Wraps forward. With 5 reports, index 4 goes to (4 + 1) % 5 = 0.
            currentReportIndex = (currentReportIndex + 1) % LoadedReports.Count;
            ApplyReportToDeathStats(currentDeathStats, GetCurrentReport());
            UpdateNavigationState();
        }

        private static CasualtyReportEntry GetCurrentReport()
        {
            if (LoadedReports.Count == 0)
            {
                return null;
            }

            // An index outside the list, including the -1 "none" value, is replaced by the newest
            // report's index and stored.
            if (currentReportIndex < 0 || currentReportIndex >= LoadedReports.Count)
            {
                currentReportIndex = LoadedReports.Count - 1;
            }

            return LoadedReports[currentReportIndex];
        }

        private static void UpdateNavigationState()
        {
            // With no reports everything is hidden. With exactly one, the arrows are shown but
            // cannot be clicked.
            bool hasReports = LoadedReports.Count > 0;

            if (leftArrowButton != null)
            {
                leftArrowButton.gameObject.SetActive(hasReports);
                leftArrowButton.interactable = LoadedReports.Count > 1;
            }

            if (rightArrowButton != null)
            {
                rightArrowButton.gameObject.SetActive(hasReports);
                rightArrowButton.interactable = LoadedReports.Count > 1;
            }

            if (pageIndicator != null)
            {
                pageIndicator.gameObject.SetActive(hasReports);
                if (hasReports)
                {
                    // The label is 1-based. For example, index 2 of 5 reads "3/5", and the clamp
                    // shows -1 as "1".
                    int displayedIndex = Mathf.Clamp(currentReportIndex + 1, 1, LoadedReports.Count);
                    pageIndicator.text = $"{displayedIndex}/{LoadedReports.Count}";
                }
            }
        }

        private static void ApplyReportToDeathStats(RectTransform deathStats, CasualtyReportEntry report)
        {
            if (deathStats == null || report == null || report.Lines == null)
            {
                return;
            }

            // Writes only as many lines as the constant, the stored report and the panel all have.
            int count = Mathf.Min(ReportLineCount, report.Lines.Length, deathStats.childCount);
            for (int i = 0; i < count; i++)
            {
                TextMeshProUGUI line = deathStats.GetChild(i).GetComponent<TextMeshProUGUI>();
                if (line != null)
                {
                    line.text = report.Lines[i] ?? string.Empty;
                }
            }
        }

        private static string[] ReadDeathStatLines(RectTransform deathStats)
        {
            // The array always has the full line count. Slots past the panel's children, or on
            // children without text, stay null, and HasCompleteReport rejects them.
            string[] lines = new string[ReportLineCount];
            for (int i = 0; i < ReportLineCount && i < deathStats.childCount; i++)
            {
                TextMeshProUGUI line = deathStats.GetChild(i).GetComponent<TextMeshProUGUI>();
                lines[i] = line != null ? line.text : null;
            }

            return lines;
        }

        private static bool HasCompleteReport(string[] lines)
        {
            if (lines == null || lines.Length < ReportLineCount)
            {
                return false;
            }

            for (int i = 0; i < ReportLineCount; i++)
            {
                if (string.IsNullOrWhiteSpace(lines[i]))
                {
                    return false;
                }
            }

            return true;
        }

        private static CasualtyReportEntry CreateReportEntry(string[] lines)
        {
            // Id is the UTC time in fixed-width digits down to ten-thousandths of a second.
            // Ordinal sorting of Ids and file names is therefore chronological, oldest first.
            return new CasualtyReportEntry
            {
                Id = DateTime.UtcNow.ToString("yyyyMMddHHmmssffff"),
                SavedAtUtc = DateTime.UtcNow.ToString("o"),
                Lines = lines.ToArray()
            };
        }

        private static void SaveReport(CasualtyReportEntry report)
        {
            try
            {
                // CreateDirectory does nothing if the folder exists. Errors are logged rather than
                // thrown, so a failed write does not break the Update postfix, and the report is
                // simply absent on reload.
                Directory.CreateDirectory(ReportsFolderPath);
                string filePath = Path.Combine(ReportsFolderPath, report.Id + ".json");
                string json = JsonConvert.SerializeObject(report, Formatting.Indented);
                File.WriteAllText(filePath, json);
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to save casualty report: {ex}");
            }
        }

        private static void LoadReports()
        {
            // The list starts empty on each call, so a missing folder leaves no reports.
            LoadedReports.Clear();

            try
            {
                if (!Directory.Exists(ReportsFolderPath))
                {
                    return;
                }

                string[] filePaths = Directory.GetFiles(ReportsFolderPath, "*.json");
                foreach (string filePath in filePaths)
                {
                    // Each file has its own try, so an unreadable or malformed file is skipped
                    // with a warning while the rest still load.
                    try
                    {
                        string json = File.ReadAllText(filePath);
                        CasualtyReportEntry report = JsonConvert.DeserializeObject<CasualtyReportEntry>(json);
                        // A null result or a short Lines array is skipped, so every loaded entry
                        // has at least the full line count.
                        if (report?.Lines == null || report.Lines.Length < ReportLineCount)
                        {
                            continue;
                        }

                        LoadedReports.Add(report);
                    }
                    catch (Exception ex)
                    {
                        Logger?.LogWarning($"Failed to read casualty report '{Path.GetFileName(filePath)}': {ex.Message}");
                    }
                }

                LoadedReports.Sort((a, b) => string.CompareOrdinal(a.Id, b.Id));
            }
            catch (Exception ex)
            {
                Logger?.LogError($"Failed to load casualty reports: {ex}");
            }
        }

        /// <summary>
        /// By default only the capture flag and index are cleared, and the cached controls are kept
        /// for the next death. Passing true also drops the UI references.
        /// </summary>
        private static void ResetSessionState(bool clearUiBindings = false)
        {
            capturedCurrentDeathReport = false;
            currentReportIndex = -1;

            if (clearUiBindings)
            {
                currentDeathStats = null;
                navigationRoot = null;
                leftArrowButton = null;
                rightArrowButton = null;
                pageIndicator = null;
            }
        }

        /// <summary>
        /// Shape of each saved JSON file. Json.NET reads and writes the public fields by name.
        /// </summary>
        [Serializable]
        private class CasualtyReportEntry
        {
            public string Id;
            public string SavedAtUtc;
            public string[] Lines;
        }
    }
}
