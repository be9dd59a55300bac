/*
 * The BepInEx entry point. Awake starts every QoL subsystem through InitializeComponent, which
 * counts attempts and successes and logs each failure so one broken subsystem does not stop the
 * others. After the named subsystems, it initializes every registered module that is core, applies
 * live or is enabled, then QoLModSettings, and logs a count of how many started. RegisterLayerArt
 * is a public hook that lets other code give the save menu a banner or icon for a biome index.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System;
using UnityEngine;

namespace QoL_Unknown
{
    [BepInPlugin("org.bepinex.plugins.qol_unknown", "QoL Unknown", "1.1.5")]
    [BepInDependency("CasualtiesMP", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("net.cucorelib", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Counters for the summary line. Each InitializeComponent call raises the total, and only
        /// a call that does not throw raises the initialized count.
        /// </summary>
        private static int patchersInitialized = 0;
        private static int patchersTotal = 0;

        private void Awake()
        {
            Logger.LogInfo("Mod QoLified to run!");

            InitializeComponent("ModLocale", () => ModLocale.Initialize(Logger));
            // The module registry has to be set up before the module loop below goes through
            // QoLModuleManager.Modules.
            InitializeComponent("QoLModuleManager", () => QoLModuleManager.SetupRegistry(Logger));
            // This call is not wrapped by InitializeComponent. It is left out of the counts, and
            // an exception here would end Awake before any later component starts.
            MultiplayerSaveBundle.SetLogger(Logger);
            InitializeComponent("MultiplayerCompat", () => MultiplayerCompat.Initialize(Logger));
            InitializeComponent(
                "Together command receivers",
                MultiplayerCommandUtil.EnsureReceiversRegistered);
            InitializeComponent("EnhancedMenuController", () => EnhancedMenuController.Initialize(Logger));
            InitializeComponent("AntiGlarePatcher", () => AntiGlarePatcher.Initialize(Logger));
            InitializeComponent("CameraZoomPatcher", () => CameraZoomPatcher.Initialize(Logger));
            InitializeComponent("PreRunScriptPatcher", () => PreRunScriptPatcher.Initialize(Logger));
            InitializeComponent("UpdateChecker", () => UpdateChecker.Initialize(Logger));
            InitializeComponent("ConsoleScriptPatcher", () => ConsoleScriptPatcher.Initialize(Logger));
            InitializeComponent("LineOfSightPatcher", () => LineOfSightPatcher.Initialize(Logger));
            InitializeComponent("GroundContainerPickupPatcher", () => GroundContainerPickupPatcher.Initialize(Logger));
            InitializeComponent("KeybindsPatcher", () => KeybindsPatcher.Initialize(Logger));
            InitializeComponent("InventorySortPatcher", () => InventorySortPatcher.Initialize(Logger));
            InitializeComponent("ContainerTransferPatcher", () => ContainerTransferPatcher.Initialize(Logger));
            InitializeComponent("ItemUpdatePatcher", () => ItemUpdatePatcher.Initialize(Logger));
            InitializeComponent("IlmeniteWorldGenPatcher", () => IlmeniteWorldGenPatcher.Initialize(Logger));
            InitializeComponent("NanoTechScannerPatcher", () => NanoTechScannerPatcher.Initialize(Logger));
            InitializeComponent("SafeSpawnPatcher", () => SafeSpawnPatcher.Initialize(Logger));
            InitializeComponent("RadlinePatcher", () => RadlinePatcher.Initialize(Logger));
            InitializeComponent("AchievementCheatsPatcher", () => AchievementCheatsPatcher.Initialize(Logger));
            InitializeComponent("SeededRunPatcher", () => SeededRunPatcher.Initialize(Logger));
            InitializeComponent("PreGenPatcher", () => PreGenPatcher.Initialize(Logger));
            InitializeComponent("RecipeFixPatcher", () => RecipeFixPatcher.Initialize(Logger));
            InitializeComponent("SaveSaveMenuPatcher", () => SaveSaveMenuPatcher.Initialize(Logger));
            InitializeComponent("SaveSystemPatcher", () => SaveSystemPatcher.Initialize(Logger));
            InitializeComponent("WorldSizePatcher", () => WorldSizePatcher.Initialize(Logger));
            InitializeComponent("QuickstartPatcher", () => QuickstartPatcher.Initialize(Logger));
            InitializeComponent("SaveMenuPatcher", () => SaveMenuPatcher.Initialize(Logger));
            InitializeComponent("PauseMenuDialoguePatcher", () => PauseMenuDialoguePatcher.Initialize(Logger));
            InitializeComponent("SaveManager", () => SaveManager.Initialize(Logger));
            InitializeComponent("CasualtyReportPatcher", () => CasualtyReportPatcher.Initialize(Logger));
            InitializeComponent("LayerTransitionPatcher", () => LayerTransitionPatcher.Initialize(Logger));
            InitializeComponent("SavePanelPatcher", () => SavePanelPatcher.Initialize(Logger));
            InitializeComponent("ControllerPatcher", () => ControllerPatcher.Initialize(Logger));
            InitializeComponent("ControllerItemHighlightPatcher", () => ControllerItemHighlightPatcher.Initialize(Logger));
            InitializeComponent("AltItemHighlightPatcher", () => AltItemHighlightPatcher.Initialize(Logger));
            InitializeComponent("WearableCarouselPatcher", () => WearableCarouselPatcher.Initialize(Logger));
            InitializeComponent("WearableVisibilityPatcher", () => WearableVisibilityPatcher.Initialize(Logger));
            InitializeComponent("TraderItemTooltipPatcher", () => TraderItemTooltipPatcher.Initialize(Logger));
            InitializeComponent("QoLSettingsMenu", () => QoLSettingsMenu.Initialize(Logger));
            InitializeComponent("SettingsMenuSearchController", () => SettingsMenuSearchController.Initialize(Logger));
            InitializeComponent("FontPatcher", () => FontPatcher.Initialize(Logger));
            InitializeComponent("EntitySpawnPatcher", () => EntitySpawnPatcher.Initialize(Logger));
            InitializeComponent("StructureSpawnPatcher", () => StructureSpawnPatcher.Initialize(Logger));
            InitializeComponent("SkillsPatcher", () => SkillsPatcher.Initialize(Logger));
            InitializeComponent("ExitConfirmationPatcher", () => ExitConfirmationPatcher.Initialize(Logger));
            InitializeComponent("SpawnAutofill", () => SpawnAutofill.Initialize(Logger));
            InitializeComponent("AudioSafetyPatcher", () => AudioSafetyPatcher.Initialize(Logger));
            InitializeComponent("LayerModifierPatcher", () => LayerModifierPatcher.Initialize(Logger));
            InitializeComponent("MiscPatches", () => MiscPatches.Initialize(Logger));
            InitializeComponent("CraftFavourites", () => CraftFavourites.Initialize(Logger));
            InitializeComponent("CustomSwatches", () => CustomSwatches.Initialize(Logger));
            InitializeComponent("MultiplayerHoverArbitrationPatcher", () => MultiplayerHoverArbitrationPatcher.Initialize(Logger));
            // This initializer takes no logger, so the method group is passed as is.
            InitializeComponent("MultiplayerSaveLoadPatcher", MultiplayerSaveLoadPatcher.Initialize);
            InitializeComponent("MinigameQoLPatcher", () => MinigameQoLPatcher.Initialize(Logger));
            InitializeComponent("EmetophobiaPatcher", () => EmetophobiaPatcher.Initialize(Logger));
            InitializeComponent("CreatureGriefingPatcher", () => CreatureGriefingPatcher.Initialize(Logger));
            InitializeComponent("TutorialSelectionPatcher", () => TutorialSelectionPatcher.Initialize(Logger));

            // Initialize every registered module that is core, applies live, or is enabled.
            foreach (QoLModuleDef module in QoLModuleManager.Modules)
            {
                // Modules that are disabled and neither core nor live are skipped, and they are
                // also left out of the patcher total.
                if (module.IsCore || module.AppliesLive || QoLModuleManager.IsEnabled(module.ID))
                {
                    // A module with no InitAction still counts as initialized.
                    InitializeComponent($"module '{module.ID}'", () => module.InitAction?.Invoke(Logger));
                }
            }

            // Settings start last, after every module has had a chance to initialize.
            InitializeComponent("QoLModSettings", () => QoLModSettings.Initialize(Logger));

            // Log a summary of patching
            var missingPatchersMessage = patchersInitialized == patchersTotal ? "! We're all good to go." : ". We're missing a few..?";
            Logger.LogInfo($"Initialized {patchersInitialized}/{patchersTotal} patchers{missingPatchersMessage}");
        }

        /// <summary>
        /// Registers a banner and/or icon for the given biome index in the save menu.
        /// </summary>
        public static void RegisterLayerArt(int biomeIndex, Sprite banner, Sprite icon)
        {
            // A null sprite leaves any existing entry for that index untouched. A non-null one
            // replaces whatever was stored there.
            if (banner != null)
            {
                SaveSaveMenuPatcher.layerBackgrounds[biomeIndex] = banner;
            }

            if (icon != null)
            {
                SaveSaveMenuPatcher.layerIcons[biomeIndex] = icon;
            }
        }

        /// <summary>
        /// The total is raised before the attempt, so a failure still counts toward it. A null
        /// action counts as a success.
        /// </summary>
        private void InitializeComponent(string componentName, Action initialize)
        {
            patchersTotal++;
            try
            {
                initialize?.Invoke();
                patchersInitialized++;
            }
            catch (Exception ex)
            {
                Logger.LogError($"Failed to initialize {componentName}. Other QoL systems will continue loading.\n{ex}");
            }
        }
    }
}
