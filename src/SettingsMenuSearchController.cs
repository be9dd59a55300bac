/*
 * Adds a search box to the SettingsMenu footer that filters and reorders the current tab's setting
 * rows. Harmony postfixes on SettingsMenu.Start and SelectTab attach one controller per menu, drop
 * any stale capture and queue a refresh, and LateUpdate performs at most one Refresh per queued
 * request. Refresh first puts the rows back as they were captured, and with a non-empty query it
 * captures each row's position and active state again. It then hides the rows that don't match and
 * stacks the matches from the top by relevance tier and score. The search UI is built lazily on
 * the first refresh and refitted between the footer buttons on every refresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Search box in the SettingsMenu footer that filters the spawned UGUI rows.
    /// Rows are hidden, not destroyed.
    /// </summary>
    internal sealed class SettingsMenuSearchController : MonoBehaviour
    {
        /// <summary>
        /// Reads the private spawnedSettings list, which holds the rows of the tab currently shown.
        /// </summary>
        private static readonly AccessTools.FieldRef<SettingsMenu, List<GameObject>> SpawnedSettingsRef =
            AccessTools.FieldRefAccess<SettingsMenu, List<GameObject>>("spawnedSettings");

        /// <summary>
        /// Strips TMP rich-text tags such as &lt;b&gt; before matching.
        /// </summary>
        private static readonly Regex RichTextTags = new Regex("<[^>]+>", RegexOptions.Compiled);
        private static readonly char[] TokenSeparators = new char[] { ' ' };

        private const string HarmonyId = "org.bepinex.plugins.qol_unknown.settingssearch";
        private const string SearchInputName = "QoL_SettingsSearchInput";
        private const string SearchEmptyName = "QoL_SettingsSearchEmpty";
        private const string SearchPrompt = "Search...";
        private const float FooterGap = 12f;
        private const float MinInputWidth = 60f;

        private static ManualLogSource logger;
        private static bool initialized;

        /// <summary>
        /// Three parallel lists: entry i of each describes the same row; they are filled and
        /// cleared together.
        /// </summary>
        private readonly List<GameObject> capturedRows = new List<GameObject>();
        private readonly List<Vector2> capturedPositions = new List<Vector2>();
        private readonly List<bool> capturedActive = new List<bool>();
        private string searchText = string.Empty;
        /// <summary>
        /// Content height before filtering, written back by RestoreRows.
        /// </summary>
        private float capturedHeight;
        private SettingsMenu menu;
        private TMP_InputField inputField;
        private TextMeshProUGUI emptyStateText;
        /// <summary>
        /// Set by tab rebuilds and by typing, so several requests in one frame collapse into one
        /// Refresh.
        /// </summary>
        private bool refreshQueued;

        internal static void Initialize(ManualLogSource log)
        {
            logger = log;
            // The logger is replaced on each call, but patches are applied only once, guarded by
            // the static flag.
            if (initialized) return;
            initialized = true;
            new Harmony(HarmonyId).PatchAll(typeof(SettingsMenuSearchController));
        }

        private void LateUpdate()
        {
            if (!refreshQueued) return;
            // Cleared before running so a refresh that throws is logged once rather than retried
            // every frame.
            refreshQueued = false;
            try
            {
                Refresh();
            }
            catch (Exception exception)
            {
                logger?.LogError($"Settings search refresh failed: {exception}");
            }
        }

        [HarmonyPatch(typeof(SettingsMenu), "Start")]
        [HarmonyPostfix]
        private static void SettingsMenu_Start_Postfix(SettingsMenu __instance)
        {
            OnTabRebuilt(__instance);
        }

        [HarmonyPatch(typeof(SettingsMenu), "SelectTab", typeof(Setting.SettingCategory))]
        [HarmonyPostfix]
        private static void SettingsMenu_SelectTab_Postfix(SettingsMenu __instance)
        {
            OnTabRebuilt(__instance);
        }

        /// <summary>
        /// The controller is added once per menu object. The capture is dropped without restoring
        /// because it refers to the previous tab's rows, and the queued refresh reapplies the
        /// current search text to the new rows.
        /// </summary>
        private static void OnTabRebuilt(SettingsMenu settingsMenu)
        {
            if (settingsMenu == null) return;
            var controller = settingsMenu.GetComponent<SettingsMenuSearchController>();
            if (controller == null)
            {
                controller = settingsMenu.gameObject.AddComponent<SettingsMenuSearchController>();
                controller.menu = settingsMenu;
            }

            controller.ClearCapture();
            controller.refreshQueued = true;
        }

        private void Refresh()
        {
            if (menu == null || menu.content == null) return;

            // The UI goes in before the rows are read. RestoreRows runs before CaptureRows so that
            // the capture records the unfiltered layout, not the last filtered one.
            EnsureSearchUi();
            var rows = SpawnedSettingsRef.Invoke(menu);
            if (rows == null) return;

            RestoreRows();
            string query = Normalize(searchText);
            // An empty or tag-only query leaves the rows just restored and hides only the "no
            // match" message.
            if (query.Length == 0)
            {
                SetEmptyStateVisible(false);
                return;
            }

            CaptureRows(rows);
            ApplyFilter(query);
        }

        private void ClearCapture()
        {
            capturedRows.Clear();
            capturedPositions.Clear();
            capturedActive.Clear();
        }

        /// <summary>
        /// Destroyed rows and rows without a RectTransform are skipped, so capture indices need not
        /// match the indices of the rows list.
        /// </summary>
        private void CaptureRows(List<GameObject> rows)
        {
            ClearCapture();
            capturedHeight = menu.content.sizeDelta.y;
            for (int index = 0; index < rows.Count; index++)
            {
                var row = rows[index];
                var rect = row != null ? row.GetComponent<RectTransform>() : null;
                if (rect == null) continue;
                capturedRows.Add(row);
                capturedPositions.Add(rect.anchoredPosition);
                capturedActive.Add(row.activeSelf);
            }
        }

        private void RestoreRows()
        {
            // An empty capture means no filter is applied, so the content height is left alone.
            if (capturedRows.Count == 0) return;
            for (int index = 0; index < capturedRows.Count; index++)
            {
                var row = capturedRows[index];
                // Rows destroyed since capture are skipped by Unity's null check.
                if (row == null) continue;
                row.SetActive(capturedActive[index]);
                row.GetComponent<RectTransform>().anchoredPosition = capturedPositions[index];
            }
            menu.content.sizeDelta = new Vector2(menu.content.sizeDelta.x, capturedHeight);
            ClearCapture();
        }

        private void ApplyFilter(string query)
        {
            string[] tokens = query.Split(TokenSeparators, StringSplitOptions.RemoveEmptyEntries);
            var matches = new List<RowMatch>();
            for (int index = 0; index < capturedRows.Count; index++)
            {
                var row = capturedRows[index];
                // Rows that were already inactive before the search stay hidden and are not
                // scored.
                if (!capturedActive[index]) continue;

                ReadRowText(row, out string title, out string description);
                if (TryScore(query, tokens, title, description, out int tier, out int score))
                {
                    matches.Add(new RowMatch { Index = index, Tier = tier, Score = score });
                }
                else
                {
                    row.SetActive(false);
                }
            }

            // Sorts by tier, then by ascending score, then by original index, so ties keep menu
            // order despite List.Sort not being stable.
            matches.Sort((a, b) =>
            {
                int byTier = a.Tier.CompareTo(b.Tier);
                if (byTier != 0) return byTier;
                int byScore = a.Score.CompareTo(b.Score);
                return byScore != 0 ? byScore : a.Index.CompareTo(b.Index);
            });

            // Matches are restacked from the top. Each row sits centred in its slot: with heights
            // 40 and 60, the rows go to y -20 and -70 and the total is 100. X is kept from the
            // capture.
            float y = 0f;
            for (int index = 0; index < matches.Count; index++)
            {
                var rect = capturedRows[matches[index].Index].GetComponent<RectTransform>();
                rect.anchoredPosition = new Vector2(capturedPositions[matches[index].Index].x, -y - rect.sizeDelta.y * 0.5f);
                y += rect.sizeDelta.y;
            }

            SetEmptyStateVisible(matches.Count == 0);
            // With no match, 48 leaves room for the message, which is 40 tall and placed 8 below
            // the top. Scroll is reset to the top.
            menu.content.sizeDelta = new Vector2(menu.content.sizeDelta.x, matches.Count > 0 ? y : 48f);
            menu.content.anchoredPosition = new Vector2(menu.content.anchoredPosition.x, 0f);
        }

        /// <summary>
        /// The title comes from the first child's TMP text, falling back to the tooltip name. The
        /// description comes from the tooltip text. Missing values normalize to empty.
        /// </summary>
        private static void ReadRowText(GameObject row, out string title, out string description)
        {
            var tooltip = row.GetComponentInChildren<UITooltip>(true);
            var titleText = row.transform.childCount > 0 ? row.transform.GetChild(0).GetComponent<TextMeshProUGUI>() : null;
            title = Normalize(titleText != null && !string.IsNullOrEmpty(titleText.text) ? titleText.text : tooltip?.tipName);
            description = Normalize(tooltip?.tipDesc);
        }

        /// <summary>
        /// For example "&lt;b&gt;Volume&lt;/b&gt; " becomes "volume"; null or empty gives an empty
        /// string.
        /// </summary>
        private static string Normalize(string value)
        {
            return string.IsNullOrEmpty(value) ? string.Empty : RichTextTags.Replace(value, string.Empty).Trim().ToLowerInvariant();
        }

        /// <summary>
        /// Tiers 0–5, lower is better: word-start in the title, substring in the title, word-start
        /// in the description, substring in the description, fuzzy title, fuzzy description. The
        /// whole query, spaces included, is used for exact tiers and tokens only for fuzzy ones. In
        /// tier 0, earlier position then shorter title wins: "vol" in "volume" scores 6 and in
        /// "music volume" scores 6*1000+12 = 6012.
        /// </summary>
        private static bool TryScore(string query, string[] tokens, string title, string description, out int tier, out int score)
        {
            score = WordStartIndex(title, query);
            if (score >= 0)
            {
                tier = 0;
                score = score * 1000 + title.Length;
                return true;
            }

            score = title.IndexOf(query, StringComparison.Ordinal);
            if (score >= 0)
            {
                tier = 1;
                return true;
            }

            score = WordStartIndex(description, query);
            if (score >= 0)
            {
                tier = 2;
                return true;
            }

            score = description.IndexOf(query, StringComparison.Ordinal);
            if (score >= 0)
            {
                tier = 3;
                return true;
            }

            score = FuzzyDistance(title, tokens);
            if (score >= 0)
            {
                tier = 4;
                return true;
            }

            score = FuzzyDistance(description, tokens);
            tier = 5;
            return score >= 0;
        }

        /// <summary>
        /// Returns the first occurrence at the text start or after a non-letter/digit, else -1.
        /// "vol" in "audio volume" gives 6, but in "revolve" the hit at 2 follows 'e', the search
        /// resumes at 3 and returns -1.
        /// </summary>
        private static int WordStartIndex(string text, string query)
        {
            int index = text.IndexOf(query, StringComparison.Ordinal);
            while (index > 0 && char.IsLetterOrDigit(text[index - 1]))
                index = text.IndexOf(query, index + 1, StringComparison.Ordinal);
            return index;
        }

        /// <summary>
        /// Each token must come within its allowed edits of some word, with 0 edits for up to 3
        /// characters, 1 for 4–7 and 2 for 8 or more. The result is the summed best distances, or
        /// -1 if any token fails or the text is empty.
        /// </summary>
        private static int FuzzyDistance(string text, string[] tokens)
        {
            if (text.Length == 0) return -1;
            // Splitting on non-letter/digit runs can yield empty strings at the ends, which are
            // skipped below; if no word remains, best stays int.MaxValue and the token fails.
            string[] words = Regex.Split(text, "[^\\p{L}\\p{N}]+");
            int total = 0;
            foreach (string token in tokens)
            {
                int allowed = token.Length <= 3 ? 0 : token.Length <= 7 ? 1 : 2;
                int best = int.MaxValue;
                foreach (string word in words)
                {
                    if (word.Length == 0) continue;
                    best = Math.Min(best, PrefixDistance(token, word));
                }
                if (best > allowed) return -1;
                total += best;
            }
            return total;
        }

        /// <summary>
        /// Two-row Levenshtein table of token against word. The last row's entry j is the cost of
        /// turning the whole token into the word's first j characters, and its minimum is the best
        /// prefix match. "vol" against "volume" gives 0, and "volme" gives 1 by inserting 'u'.
        /// </summary>
        private static int PrefixDistance(string token, string word)
        {
            var previous = new int[word.Length + 1];
            var current = new int[word.Length + 1];
            for (int column = 0; column <= word.Length; column++) previous[column] = column;
            for (int row = 1; row <= token.Length; row++)
            {
                current[0] = row;
                for (int column = 1; column <= word.Length; column++)
                {
                    int substitution = previous[column - 1] + (token[row - 1] == word[column - 1] ? 0 : 1);
                    current[column] = Math.Min(substitution, Math.Min(previous[column], current[column - 1]) + 1);
                }
                // Swapping leaves previous holding the last completed row after the loop.
                var swap = previous; previous = current; current = swap;
            }
            return previous.Min();
        }

        private void EnsureSearchUi()
        {
            var reset = ModManagementSettings.FindResetButton(menu);
            var footer = reset != null ? reset.transform.parent as RectTransform : null;
            // Without a reset button the search bar is not placed; the warning is logged only
            // while no input exists yet, and rows are still filtered.
            if (footer == null)
            {
                if (inputField == null) logger?.LogWarning("Settings search could not find the SettingsMenu Reset button to place the search bar next to.");
                return;
            }

            var resetRect = reset.GetComponent<RectTransform>();
            var backRect = ModManagementSettings.FindBackButtonRect(menu, reset);
            var resetBounds = LocalBounds(footer, resetRect);
            // The horizontal split point is the midpoint between the back and reset buttons, or
            // the footer centre when no back button is found.
            float middle = backRect != null
                ? (LocalBounds(footer, backRect).center.x + resetBounds.center.x) * 0.5f
                : footer.rect.center.x;

            if (inputField == null)
            {
                HideFooterTitle(footer, resetBounds, middle);
                // The input must exist before CreateEmptyState, which reads its text component's
                // font.
                CreateSearchInput(footer, backRect != null ? backRect.GetComponent<Image>() : reset.GetComponent<Image>());
                CreateEmptyState();
            }

            float start = footer.rect.xMin;
            float end = footer.rect.xMax;
            var input = inputField.GetComponent<RectTransform>();
            // Visible buttons that overlap the reset button vertically bound the free gap. Those
            // left of the middle push the start right, the others pull the end left. The input is
            // centred in the gap, 12 narrower on each side and at least 60 wide: start -100 and
            // end 200 give width 276 at x 50.
            for (int index = 0; index < footer.childCount; index++)
            {
                var child = footer.GetChild(index) as RectTransform;
                if (child == null || child == input || !child.gameObject.activeSelf || child.GetComponent<Button>() == null) continue;
                var childBounds = LocalBounds(footer, child);
                if (childBounds.max.y < resetBounds.min.y || childBounds.min.y > resetBounds.max.y) continue;
                if (childBounds.center.x < middle) start = Mathf.Max(start, childBounds.max.x);
                else end = Mathf.Min(end, childBounds.min.x);
            }

            float width = Mathf.Max(end - start - FooterGap * 2f, MinInputWidth);
            // The anchors and pivot are centred, so the footer-local point is shifted by the
            // footer rect centre.
            input.anchoredPosition = new Vector2((start + end) * 0.5f, resetBounds.center.y) - footer.rect.center;
            input.sizeDelta = new Vector2(width, resetBounds.size.y);
        }

        /// <summary>
        /// Deactivates the visible non-interactive text outside the rows whose centre lies in the
        /// reset button's vertical band and is nearest the split point horizontally, freeing room
        /// for the input.
        /// </summary>
        private void HideFooterTitle(RectTransform footer, Bounds resetBounds, float middle)
        {
            TextMeshProUGUI best = null;
            float bestDistance = float.MaxValue;
            foreach (var text in menu.GetComponentsInChildren<TextMeshProUGUI>(false))
            {
                if (text.transform.IsChildOf(menu.content) || text.GetComponentInParent<Selectable>() != null) continue;
                var bounds = LocalBounds(footer, text.rectTransform);
                float distance = Mathf.Abs(bounds.center.x - middle);
                if (bounds.center.y < resetBounds.min.y || bounds.center.y > resetBounds.max.y || distance >= bestDistance) continue;
                best = text;
                bestDistance = distance;
            }
            if (best != null) best.gameObject.SetActive(false);
        }

        private void CreateSearchInput(RectTransform footer, Image frameSource)
        {
            var font = FontPatcher.GetRetroGamingFont() ?? ResourceLookupCache.FindFontContains("Retro GamingPix");
            var root = new GameObject(SearchInputName, typeof(RectTransform));
            // Kept inactive until the viewport, text, placeholder and listener are assigned, so
            // the field is first enabled fully configured.
            root.SetActive(false);
            root.layer = footer.gameObject.layer;
            root.transform.SetParent(footer, false);
            var rootRect = root.GetComponent<RectTransform>();
            rootRect.pivot = rootRect.anchorMin = rootRect.anchorMax = new Vector2(0.5f, 0.5f);
            var frame = root.AddComponent<Image>();
            // Reuses the back (or reset) button's sprite so the frame matches the footer, falling
            // back to a resource lookup.
            frame.sprite = frameSource != null && frameSource.sprite != null ? frameSource.sprite : ResourceLookupCache.FindSpriteContains("uiBlockNano");
            frame.type = Image.Type.Sliced;
            frame.color = Color.white;

            var viewport = new GameObject("Text Area", typeof(RectTransform), typeof(RectMask2D)).GetComponent<RectTransform>();
            viewport.SetParent(rootRect, false);
            viewport.anchorMin = Vector2.zero;
            viewport.anchorMax = Vector2.one;
            // Inset 12 horizontally and 4 vertically; RectMask2D clips text that overflows the
            // frame.
            viewport.offsetMin = new Vector2(12f, 4f);
            viewport.offsetMax = new Vector2(-12f, -4f);

            var text = CreateText(viewport, "Text", string.Empty, font, new Color(0.33f, 0.7f, 1f));
            var placeholder = CreateText(viewport, "Placeholder", SearchPrompt, font, new Color(1f, 1f, 1f, 0.45f));
            var input = root.AddComponent<TMP_InputField>();
            input.textViewport = viewport;
            input.textComponent = text;
            input.placeholder = placeholder;
            input.lineType = TMP_InputField.LineType.SingleLine;
            input.characterLimit = 64;
            input.targetGraphic = frame;
            input.selectionColor = new Color(0.35f, 0.62f, 1f, 0.45f);
            input.customCaretColor = true;
            input.caretColor = Color.white;
            input.caretWidth = 3;
            input.caretBlinkRate = 0.65f;
            // Each keystroke only stores the text and queues a refresh; the filtering happens in
            // LateUpdate.
            input.onValueChanged.AddListener(OnSearchValueChanged);
            inputField = input;
            root.SetActive(true);
        }

        /// <summary>
        /// The message is a child of the scroll content, stretched across the top, 40 tall and 8
        /// below the edge, and hidden until a search finds nothing.
        /// </summary>
        private void CreateEmptyState()
        {
            var root = new GameObject(SearchEmptyName, typeof(RectTransform));
            root.SetActive(false);
            root.transform.SetParent(menu.content, false);
            var rect = root.GetComponent<RectTransform>();
            rect.anchorMin = new Vector2(0f, 1f);
            rect.anchorMax = new Vector2(1f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            rect.sizeDelta = new Vector2(0f, 40f);
            rect.anchoredPosition = new Vector2(0f, -8f);
            emptyStateText = root.AddComponent<TextMeshProUGUI>();
            if (inputField.textComponent.font != null) emptyStateText.font = inputField.textComponent.font;
            emptyStateText.fontSize = 18f;
            emptyStateText.alignment = TextAlignmentOptions.Center;
            emptyStateText.text = "No settings in this tab match.";
            emptyStateText.color = new Color(1f, 1f, 1f, 0.8f);
            emptyStateText.raycastTarget = false;
        }

        /// <summary>
        /// Stretches to fill the parent; raycastTarget is off so clicks reach the input field.
        /// </summary>
        private static TextMeshProUGUI CreateText(RectTransform parent, string name, string value, TMP_FontAsset font, Color color)
        {
            var go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(parent, false);
            var rect = go.GetComponent<RectTransform>();
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            var text = go.GetComponent<TextMeshProUGUI>();
            text.text = value;
            if (font != null) text.font = font;
            text.fontSize = 18f;
            text.alignment = TextAlignmentOptions.Left | TextAlignmentOptions.Midline;
            text.enableWordWrapping = false;
            text.color = color;
            text.raycastTarget = false;
            return text;
        }

        /// <summary>
        /// Maps the four world corners into the space's local coordinates and encloses them in an
        /// axis-aligned box, so siblings with different anchors and pivots can be compared.
        /// </summary>
        private static Bounds LocalBounds(RectTransform space, RectTransform target)
        {
            var corners = new Vector3[4];
            target.GetWorldCorners(corners);
            var bounds = new Bounds(space.InverseTransformPoint(corners[0]), Vector3.zero);
            for (int index = 1; index < 4; index++) bounds.Encapsulate(space.InverseTransformPoint(corners[index]));
            return bounds;
        }

        private void OnSearchValueChanged(string value)
        {
            searchText = value ?? string.Empty;
            refreshQueued = true;
        }

        private void SetEmptyStateVisible(bool visible)
        {
            if (emptyStateText != null) emptyStateText.gameObject.SetActive(visible);
        }

        private struct RowMatch
        {
            /// <summary>
            /// Index into the captured lists, not into the spawned rows list.
            /// </summary>
            public int Index;
            public int Tier;
            public int Score;
        }
    }
}
