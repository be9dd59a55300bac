/*
 * Builds, once per scene, a centred dark panel on the run screen's canvas that lists the numbered
 * save slots and the autosave. Each row's load and delete callbacks go to SaveSaveMenuPatcher.
 * Each row's mods tip and mods button read that slot's ".meta" JSON from disk at the moment they
 * are asked. Show builds the panel lazily and then refreshes the list. Hide and the Escape key
 * only deactivate the panel, so panelObj and slotList stay alive until the scene unloads and the
 * next Show rebuilds them.
 */
using System;
using System.IO;
using BepInEx.Logging;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// The main-menu slot browser the run screen's Load button opens. It lists the same slots and
    /// autosave as the pause menu, without saving: rows load through the pause menu's load path
    /// (multiplayer blocking, metadata, staging, scene load), delete and rename, and a slot saved
    /// with mods gets a button that stages that mod list and opens the Mods tab.
    /// </summary>
    internal static class MainMenuSavePanel
    {
        /// <summary>
        /// Assigned from outside; every use goes through "?.", so without it the panel still works
        /// but logs nothing.
        /// </summary>
        internal static ManualLogSource Logger;

        private const float PANEL_WIDTH = 600f;
        private const float PANEL_HEIGHT = 420f;

        // Lives under the menu canvas and dies with the scene; Unity's null check then rebuilds it.
        private static GameObject panelObj;
        /// <summary>
        /// Created in the same Build call as panelObj. Show relies on this pairing: a live panelObj
        /// means slotList belongs to it.
        /// </summary>
        private static SaveSlotListView slotList;

        private static string SaveFolder => SaveManager.SaveFolder;

        /// <summary>
        /// Opens the panel, building it on first use in this scene, and shows the slots as they
        /// are on disk now.
        /// </summary>
        public static void Show()
        {
            try
            {
                // Build runs only when the panel was never built or was destroyed with its scene.
                // If Build finds no canvas it returns false, and Show stops before touching
                // slotList.
                if (panelObj == null && !Build())
                    return;

                panelObj.SetActive(true);
                // Later siblings draw on top in a Unity canvas, so this puts the panel over the
                // rest of the menu each time it opens.
                panelObj.transform.SetAsLastSibling();
                // The slots are re-read on every open, so saves and deletes made elsewhere since
                // the last open show up.
                slotList.Refresh();
                slotList.ScrollToTop();
            }
            catch (Exception e)
            {
                // The whole open path is wrapped, so a UI failure is logged instead of escaping
                // into whatever button handler called Show.
                Logger?.LogError("Error opening the save panel: " + e);
            }
        }

        private static void Hide()
        {
            // The panel is kept rather than destroyed, so the next Show skips Build.
            if (panelObj != null) panelObj.SetActive(false);
        }

        private static bool Build()
        {
            // Either PreRunScript.instance or its mainCanvas may be missing when this runs away
            // from the run screen; both cases give null.
            Transform canvas = PreRunScript.instance != null && PreRunScript.instance.mainCanvas != null
                ? PreRunScript.instance.mainCanvas.transform
                : null;
            if (canvas == null)
            {
                Logger?.LogWarning("Cannot open the save panel: the run screen has no canvas.");
                return false;
            }

            // Centre anchors, a centre pivot and a zero anchoredPosition give a fixed 600 by 420
            // box in the middle of the canvas, whatever the canvas size.
            panelObj = new GameObject("MainMenuSavePanel", typeof(RectTransform), typeof(Image));
            panelObj.transform.SetParent(canvas, false);
            var panelRT = panelObj.GetComponent<RectTransform>();
            panelRT.anchorMin = new Vector2(0.5f, 0.5f);
            panelRT.anchorMax = new Vector2(0.5f, 0.5f);
            panelRT.pivot = new Vector2(0.5f, 0.5f);
            panelRT.sizeDelta = new Vector2(PANEL_WIDTH, PANEL_HEIGHT);
            panelRT.anchoredPosition = Vector2.zero;

            Sprite uiSprite = ResourceLookupCache.FindSpriteContains("uiBlockNano");
            Image bg = panelObj.GetComponent<Image>();
            bg.sprite = uiSprite;
            // Sliced drawing needs a sprite. When the lookup finds none, Simple mode draws a plain
            // rectangle in the 92%-opaque black tint.
            bg.type = uiSprite != null ? Image.Type.Sliced : Image.Type.Simple;
            bg.color = new Color(0f, 0f, 0f, 0.92f);

            // Children stack top to bottom inside 14-pixel padding and are stretched to the inner
            // width of 600 − 28 = 572. Their heights are not expanded and come from each child's
            // own layout sizes, such as the header's fixed 38.
            var vLayout = panelObj.AddComponent<VerticalLayoutGroup>();
            vLayout.padding = new RectOffset(14, 14, 14, 14);
            vLayout.spacing = 8f;
            vLayout.childControlHeight = true;
            vLayout.childControlWidth = true;
            vLayout.childForceExpandHeight = false;
            vLayout.childForceExpandWidth = true;

            TMP_FontAsset font = GetMenuFont(canvas);
            BuildHeader(panelObj.transform, font);

            // Numbered rows map their index to a file name through SaveSlotRegistry.FileName
            // before loading or deleting. ModsTipFor and StageMods are handed over so the view can
            // ask about each slot separately.
            slotList = new SaveSlotListView(panelObj.transform, font, uiSprite,
                null,
                slot => SaveSaveMenuPatcher.DoLoad(SaveSlotRegistry.FileName(slot), slot),
                slot => Delete(SaveSlotRegistry.FileName(slot), slot),
                ModsTipFor,
                StageMods);
            // The autosave row uses the same fixed file name that ReadMetadata maps slot 0 to, and
            // it is given no mods callbacks here.
            slotList.AddAutosaveRow("autosave.sv",
                null,
                slot => SaveSaveMenuPatcher.DoLoad("autosave.sv", slot),
                slot => Delete("autosave.sv", slot));

            // Sits on the panel root, so its Update runs only while the panel is active.
            panelObj.AddComponent<PanelCloser>();
            return true;
        }

        private static void BuildHeader(Transform parent, TMP_FontAsset font)
        {
            var header = new GameObject("Header", typeof(RectTransform));
            header.transform.SetParent(parent, false);
            var headerLayout = header.AddComponent<HorizontalLayoutGroup>();
            headerLayout.childControlWidth = true;
            headerLayout.childControlHeight = true;
            headerLayout.childForceExpandWidth = false;
            headerLayout.childForceExpandHeight = true;
            // The fixed 38-pixel height is what the panel's vertical layout gives this row. Width
            // is not force-expanded, so the title's flexibleWidth of 1 takes the leftover space.
            // For example, 572 inner width minus the 38-pixel close button leaves 534 for the
            // title.
            var headerElement = header.AddComponent<LayoutElement>();
            headerElement.minHeight = 38f;
            headerElement.preferredHeight = 38f;

            var titleObj = new GameObject("Title", typeof(RectTransform), typeof(TextMeshProUGUI));
            titleObj.transform.SetParent(header.transform, false);
            var title = titleObj.GetComponent<TextMeshProUGUI>();
            title.text = "LOAD EXPEDITION";
            if (font) title.font = font;
            title.fontSize = 24f;
            title.alignment = TextAlignmentOptions.Center;
            title.color = Color.yellow;
            titleObj.AddComponent<LayoutElement>().flexibleWidth = 1f;

            var closeObj = new GameObject("Close", typeof(RectTransform), typeof(Image), typeof(Button));
            closeObj.transform.SetParent(header.transform, false);
            // A clear colour keeps the Image as a raycast target, so the whole 38-pixel square is
            // clickable while nothing is drawn.
            closeObj.GetComponent<Image>().color = Color.clear;
            var closeLayout = closeObj.AddComponent<LayoutElement>();
            closeLayout.minWidth = 38f;
            closeLayout.preferredWidth = 38f;
            closeObj.GetComponent<Button>().onClick.AddListener(Hide);

            var closeTextObj = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI));
            closeTextObj.transform.SetParent(closeObj.transform, false);
            // The label is stretched over the whole button. With raycastTarget off, clicks fall
            // through to the button's Image.
            var closeRect = (RectTransform)closeTextObj.transform;
            closeRect.anchorMin = Vector2.zero;
            closeRect.anchorMax = Vector2.one;
            closeRect.offsetMin = Vector2.zero;
            closeRect.offsetMax = Vector2.zero;
            var closeText = closeTextObj.GetComponent<TextMeshProUGUI>();
            closeText.text = "X";
            if (font) closeText.font = font;
            closeText.fontSize = 24f;
            closeText.alignment = TextAlignmentOptions.Center;
            closeText.color = Color.white;
            closeText.raycastTarget = false;
        }

        private static TMP_FontAsset GetMenuFont(Transform canvas)
        {
            // The menu's own font, unless it is TMP's LiberationSans default.
            foreach (TextMeshProUGUI text in canvas.GetComponentsInChildren<TextMeshProUGUI>(true))
            {
                TMP_FontAsset font = text != null ? text.font : null;
                if (font != null && font.name.IndexOf("LiberationSans", StringComparison.OrdinalIgnoreCase) < 0)
                    return font;
            }

            return ResourceLookupCache.FindFontContains("Retro Gaming") ?? FontPatcher.GetRetroPixelExtendedFont();
        }

        /// <summary>
        /// As in the pause menu: a filled slot is emptied and keeps its row; an empty numbered row
        /// is removed.
        /// </summary>
        private static void Delete(string filename, int index)
        {
            SaveSaveMenuPatcher.DoDelete(filename, index);
            // The refresh shows the disk state DoDelete left behind. The "?." covers a call made
            // before any Build.
            slotList?.Refresh();
        }

        private static SaveMetadata ReadMetadata(int slot)
        {
            // Slot 0 stands for the autosave; any other number goes through SaveSlotRegistry.
            string filename = slot == 0 ? "autosave.sv" : SaveSlotRegistry.FileName(slot);
            string metaPath = Path.Combine(SaveFolder, filename + ".meta");
            // Both files must exist. A ".meta" left behind after its save file is gone gives null,
            // so that row shows no mods button.
            if (!File.Exists(Path.Combine(SaveFolder, filename)) || !File.Exists(metaPath))
                return null;

            try
            {
                // Unreadable files and bad JSON are logged and treated as no metadata. A file
                // containing only the JSON literal null also gives null here.
                return JsonConvert.DeserializeObject<SaveMetadata>(File.ReadAllText(metaPath));
            }
            catch (Exception e)
            {
                Logger?.LogWarning($"Could not read metadata of slot {slot}: {e.Message}");
                return null;
            }
        }

        // Null hides the row's mods button: the slot is empty or was saved without a mod list.
        private static string ModsTipFor(int slot)
        {
            SaveMetadata meta = ReadMetadata(slot);
            // A mod list that is present but empty still yields a tip, so the button stays
            // visible. Only a missing list hides it.
            return meta?.Mods != null ? ModManagementSettings.DescribeMods(meta.Mods) : null;
        }

        private static void StageMods(int slot)
        {
            // The metadata is re-read at click time, so the slot's current file decides. If the
            // file or its mod list has gone, nothing is staged and the Mods tab does not open.
            SaveMetadata meta = ReadMetadata(slot);
            if (meta?.Mods == null) return;
            ModManagementSettings.StageModsForSave(meta.Mods);
            ModManagementSettings.OpenModsTab();
        }

        // The pause key closes the panel like its X button.
        private sealed class PanelCloser : MonoBehaviour
        {
            void Update()
            {
                // True only on the frame the key goes down. Like Hide, this deactivates the panel
                // and keeps it for reuse.
                if (Input.GetKeyDown(KeyCode.Escape))
                    gameObject.SetActive(false);
            }
        }
    }
}
