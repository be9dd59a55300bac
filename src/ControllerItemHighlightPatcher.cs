using BepInEx.Logging;

namespace QoL_Unknown
{
    /// <summary>
    /// Controller twin of AltItemHighlightPatcher: the highlight of the item the pad would act on.
    /// The pad acts through the game's mouse queries (RT, LT and X as mouse 0, 1 and 2), so it acts
    /// on the item the game already highlights under the cursor; like its sibling, the feature is
    /// switched off and only the logger is kept.
    /// </summary>
    internal static class ControllerItemHighlightPatcher
    {
        private static readonly bool FeatureEnabled = false;

        private static ManualLogSource Logger;

        public static void Initialize(ManualLogSource logger)
        {
            // Stored before the switch check, so Logger is set even when disabled.
            Logger = logger;
            if (!FeatureEnabled)
            {
                return;
            }

            Logger.LogInfo("ControllerItemHighlightPatcher initialized");
        }
    }
}
