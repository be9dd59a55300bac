/*
 * Keeps the list of optional modules that make up the QoL config section and answers whether each
 * one is on. SetupRegistry must run first: it rebuilds the list, with each entry's ID, display
 * text, optional init delegate and default state. IsEnabled and SetEnabled read and write that
 * state as an integer PlayerPrefs value stored under the module ID. A shared cache avoids a linear
 * list scan and a PlayerPrefs read on repeated queries.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Stores modules that add the [QoL] config section.
    /// 
    /// To add a new module:
    /// 1. Add a Register(...) call in SetupRegistry below with the correct config ID.
    /// 2. In your feature code, call QoLModuleManager.IsEnabled("your_config_id").
    /// </summary>
    public static class QoLModuleManager
    {
        /// <summary>
        /// Holds the modules in registration order. IsEnabled scans it front to back, so if two
        /// entries share an ID the first one wins.
        /// </summary>
        public static List<QoLModuleDef> Modules = new List<QoLModuleDef>();

        private static ManualLogSource Logger;
        /// <summary>
        /// Maps a module ID to its last known enabled state, using ordinal comparison.
        /// SetupRegistry clears it and SetEnabled overwrites entries.
        /// </summary>
        private static readonly Dictionary<string, bool> EnabledCache = new Dictionary<string, bool>(StringComparer.Ordinal);

        public static void SetupRegistry(ManualLogSource logger)
        {
            Logger = logger;
            // Both the list and the cache are cleared, so calling SetupRegistry again rebuilds the
            // registry instead of appending duplicates, and no answer from the old registry
            // survives.
            Modules.Clear();
            EnabledCache.Clear();

            // --- Core Modules ---
            Register("qol_ui_discord", "Discord RPC", "Rich Presence integration.", DiscordRPCHelper.Initialize, true);
            // This overload takes no init delegate, so the module is only a flag that other code
            // reads through IsEnabled.
            Register("qol_vis_los", "Line of Sight Fix", "Adjusts the LOS shader to not outline blocks in the dark", true);

            // --- Crafting ---
            Register("qol_craft_bulk", "Bulk Crafting", "Adds bulk crafting and automatic crafting of intermediaries", CraftingModule.Initialize, true);
            Register("qol_ui_preview", "Crafting Preview", "Enhances crafting preview and allows recipe lookup on click", CraftingPreviewPatcher.Initialize, true);
            Register("qol_craft_uncrafted", "Additional Recipe Options", "Shows the bookmark and uncrafted recipe buttons in the crafting menu.", UncraftedCraftFilter.Initialize, true);

            // --- UI & Ergonomics ---
            Register("qol_ui_scroll", "Container Scroll", "Adds scroll wheel support to containers.", ContainerScrollPatcher.Initialize, true);
            // Per-module flags are set through Modules[Count - 1], so each such line must come
            // directly after the Register call it belongs to.
            Modules[Modules.Count - 1].AppliesLive = true;

            Register("qol_ui_ctrlitemlabels", "Ctrl Item Labels", "Keeps the Ctrl-held item labels steady and shows up to 64 nearby items instead of 16.", CtrlItemLabelPatcher.Initialize, true);
            Register("qol_inv_stacking", "Container Stacking", "Groups duplicate items in containers. Hover to expand.", ContainerStackingPatcher.Initialize, true);
            Modules[Modules.Count - 1].AppliesLive = true;
            Register("qol_inv_sortbtn", "Sort Button", "Adds a UI button for sorting.", InventorySortButtonPatcher.Initialize, true);
            Register("qol_inv_quickstash", "Quick Stash", "Use the Quick Stash keybind to insta-pickup items.", QuickStashPatcher.Initialize, true);
            Register("qol_inv_liquid", "Inventory Keybinds", "Adds additional interactions with the Shift/Interaction key", CtrlDragPatcher.Initialize, true);

            // --- Game & Mechanics ---
            Register("qol_game_pusher", "Water Physics", "1.5-tile water no longer pushes you.", WaterPusherPatcher.Initialize, true);
            Register("qol_game_soundcannon_indicator", "Sound Cannon Indicator", "Shows an arrow toward a charging sound cannon and warns when one starts.", SoundCannonIndicator.Initialize, true);
            Register("qol_game_modifiers", "Layer Modifiers", "Enables/disables layer modifier adjustments.", true);

            // --- Audio & Safety ---
            Register("qol_audio_safety", "Audio Safety", "Reduces loud and high-pitched sounds.", true);
            Modules[Modules.Count - 1].AppliesLive = true;

            // --- Save & Saving ---
            Register("qol_save_menu", "Save Menu", "Adds a save file selection menu on pause", SaveMenuPatcher.Initialize, true);
            Modules[Modules.Count - 1].AppliesLive = true;
            Register("qol_timer", "Timer", "Adds a timer to the pause menu.", TimerMenuPatcher.Initialize, true);
            Register("qol_autosave", "Autosave", "Automatically saves the game at regular intervals.", true);   
            Modules[Modules.Count - 1].AppliesLive = true;
            Register("qol_save_indepth", "In-depth Saving", "Saves world changes*. Experimental.", true);
            Modules[Modules.Count - 1].AppliesLive = true;
            // When no pref is stored, this provider replaces EnabledByDefault as the default. It
            // is called again on every IsEnabled query until a value is saved.
            Modules[Modules.Count - 1].DefaultProvider = () => InDepthSave.DefaultEnabled();
        }

        /// <summary>
        /// Registers a new configuration module.
        /// </summary>
        private static void Register(string id, string name, string desc, Action<ManualLogSource> init, bool defaultOn, bool isCore = false)
        {
            // No call in SetupRegistry passes isCore, so every module registered here has IsCore
            // set to false.
            Modules.Add(new QoLModuleDef
            {
                ID = id,
                Name = name,
                Description = desc,
                InitAction = init,
                EnabledByDefault = defaultOn,
                IsCore = isCore
            });
        }

        /// <summary>
        /// Registers a new non-patcher module without needing to pass an empty patch delegate.
        /// </summary>
        private static void Register(string id, string name, string desc, bool defaultOn, bool isCore = false)
        {
            // Passes a null init delegate, so InitAction is null for flag-only modules.
            Register(id, name, desc, null, defaultOn, isCore);
        }

        /// <summary>
        /// Checks if a QoL module is enabled. REMEMBER TO USE QoLModuleDef.ID to set the bool name!
        /// </summary>
        public static bool IsEnabled(string id)
        {
            // A cached answer is returned without scanning Modules or reading PlayerPrefs.
            if (EnabledCache.TryGetValue(id, out bool cached))
                return cached;

            QoLModuleDef module = null;
            for (int i = 0; i < Modules.Count; i++)
            {
                if (Modules[i].ID == id)
                {
                    module = Modules[i];
                    break;
                }
            }

            // The default is the provider's result when one is set, otherwise EnabledByDefault. An
            // unregistered ID defaults to off. The stored int counts as on only when it equals 1.
            int defaultValue = ((module != null) ? (module.DefaultProvider?.Invoke() ?? module.EnabledByDefault) : false) ? 1 : 0;
            bool result = PlayerPrefs.GetInt(id, defaultValue) == 1;
            // The result is cached unless the module has a DefaultProvider and no pref is stored
            // yet. For example, "qol_save_indepth" with no saved key asks
            // InDepthSave.DefaultEnabled on every call. An unknown ID resolves to false, unless a
            // 1 is stored, and that result is cached.
            if (module == null || module.DefaultProvider == null || PlayerPrefs.HasKey(id))
                EnabledCache[id] = result;
            return result;
        }

        /// <summary>
        /// Sets the enabled state of a module. Call this when enabling or disabling a QoL module.
        /// </summary>
        public static void SetEnabled(string id, bool enabled)
        {
            // Writes the value under the module ID and flushes PlayerPrefs to disk. It then
            // updates the cache, so the next IsEnabled returns this value directly.
            PlayerPrefs.SetInt(id, enabled ? 1 : 0);
            PlayerPrefs.Save();
            EnabledCache[id] = enabled;
        }
    }
}
