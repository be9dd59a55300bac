using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace QoL_Unknown
{
    /// <summary>
    /// Adds a tab button to the game's SettingsMenu for each custom category registered with
    /// ModOptionsMenu (for example "Mods" = 100) and remembers which tab is showing, so the open
    /// menu can be rebuilt in place.
    /// </summary>
    internal sealed class SettingsMenuCategoryExtender : MonoBehaviour
    {
        private const string TabNamePrefix = "QoL_CategoryTab_";
        private static readonly Color SelectedTabColor = new Color(1f, 0.918f, 0f, 1f);

        private SettingsMenu menu;
        private Setting.SettingCategory currentCategory = Setting.SettingCategory.General;
        private readonly Dictionary<int, Button> tabs = new Dictionary<int, Button>();

        /// <summary>
        /// Adds the extender on first use and brings the custom tabs up to date. Safe to call on
        /// every menu start and tab switch.
        /// </summary>
        internal static void EnsureAttached(SettingsMenu settingsMenu)
        {
            if (settingsMenu == null)
            {
                return;
            }

            var extender = settingsMenu.GetComponent<SettingsMenuCategoryExtender>();
            if (extender == null)
            {
                extender = settingsMenu.gameObject.AddComponent<SettingsMenuCategoryExtender>();
                extender.menu = settingsMenu;
            }

            extender.RefreshTabs();
        }

        /// <summary>
        /// Rebuilds the open menu's current tab, so rows, labels and IsVisible checks are
        /// evaluated again. Does nothing while no menu is open.
        /// </summary>
        internal static void RefreshLiveMenu()
        {
            var settingsMenu = SettingsMenu.instance;
            if (settingsMenu == null)
            {
                return;
            }

            var extender = settingsMenu.GetComponent<SettingsMenuCategoryExtender>();
            settingsMenu.SelectTab(extender != null ? extender.currentCategory : Setting.SettingCategory.General);
        }

        internal void OnTabSelected(Setting.SettingCategory category)
        {
            currentCategory = category;
            RefreshTabs();
        }

        private void RefreshTabs()
        {
            var categories = ModOptionsMenu.GetCustomCategories();
            for (int i = 0; i < categories.Count; i++)
            {
                var entry = categories[i];
                if (entry == null)
                {
                    continue;
                }

                Button tab;
                if (!tabs.TryGetValue(entry.CategoryIndex, out tab) || tab == null)
                {
                    tab = CreateTab(entry, i);
                    if (tab == null)
                    {
                        continue;
                    }

                    tabs[entry.CategoryIndex] = tab;
                }

                var category = (Setting.SettingCategory)entry.CategoryIndex;
                // A custom tab is shown only while it has something to list: a registered
                // setting, or a custom row that is currently visible.
                bool hasContent = Settings.GetAllSettings().Any(setting => setting != null && setting.category == category)
                    || ModOptionsMenu.GetVisibleCustomDefinitions(category).Count > 0;
                tab.gameObject.SetActive(hasContent);

                var label = tab.GetComponentInChildren<TextMeshProUGUI>(true);
                if (label != null)
                {
                    label.color = category == currentCategory ? SelectedTabColor : Color.white;
                }
            }
        }

        /// <summary>
        /// Clones the game's last tab button and places the clone one tab step further along.
        /// Returns null when the menu has no tab row to copy.
        /// </summary>
        private Button CreateTab(ModOptionCategoryEntry entry, int customIndex)
        {
            var gameTabs = FindGameTabs();
            if (gameTabs.Count == 0)
            {
                return null;
            }

            var last = gameTabs[gameTabs.Count - 1].GetComponent<RectTransform>();
            // The step is the spacing between the last two game tabs, or one tab width when there
            // is only one.
            Vector2 step = gameTabs.Count > 1
                ? last.anchoredPosition - gameTabs[gameTabs.Count - 2].GetComponent<RectTransform>().anchoredPosition
                : new Vector2(last.sizeDelta.x, 0f);

            var clone = Instantiate(last.gameObject, last.parent, false);
            clone.name = TabNamePrefix + entry.CategoryIndex;
            clone.GetComponent<RectTransform>().anchoredPosition = last.anchoredPosition + step * (customIndex + 1);

            var label = clone.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                // The copied localizer would put the game tab's name back.
                var localizer = label.GetComponent("UILocalizer");
                if (localizer != null)
                {
                    DestroyImmediate(localizer);
                }

                string displayName;
                label.text = ModOptionsMenu.TryGetCustomCategoryDisplayName((Setting.SettingCategory)entry.CategoryIndex, out displayName)
                    ? displayName
                    : entry.DisplayName;
            }

            var button = clone.GetComponent<Button>();
            // A fresh event drops the persistent call to the copied tab's category.
            button.onClick = new Button.ButtonClickedEvent();
            int categoryIndex = entry.CategoryIndex;
            button.onClick.AddListener(() =>
            {
                if (menu != null)
                {
                    menu.SelectTab((Setting.SettingCategory)categoryIndex);
                }
            });
            return button;
        }

        /// <summary>
        /// The game's tab row is taken to be the parent holding the most buttons outside the rows
        /// and outside the footer with Reset; its buttons are returned in sibling order.
        /// </summary>
        private List<Button> FindGameTabs()
        {
            var reset = ModManagementSettings.FindResetButton(menu);
            var footer = reset != null ? reset.transform.parent : null;
            return menu.GetComponentsInChildren<Button>(true)
                .Where(button => button.transform.parent != footer
                    && (menu.content == null || !button.transform.IsChildOf(menu.content))
                    && !button.name.StartsWith(TabNamePrefix, System.StringComparison.Ordinal))
                .GroupBy(button => button.transform.parent)
                .OrderByDescending(group => group.Count())
                .Select(group => group.OrderBy(button => button.transform.GetSiblingIndex()).ToList())
                .FirstOrDefault() ?? new List<Button>();
        }
    }
}
