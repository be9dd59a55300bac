using BepInEx.Logging;

namespace QoL_Unknown
{
    /// <summary>
    /// Logs at start when a newer version of this plugin is published. The version list is the one
    /// ModManagementSettings already fetches for the Mods tab; nothing is downloaded here.
    /// </summary>
    internal static class UpdateChecker
    {
        private const string PluginGuid = "org.bepinex.plugins.qol_unknown";

        private static ManualLogSource Logger;
        private static bool initialized;

        public static void Initialize(ManualLogSource logger)
        {
            Logger = logger;
            if (initialized)
            {
                return;
            }

            initialized = true;
            // Runs before ModManagementSettings starts the fetch, so the result is never missed.
            ModManagementSettings.VersionsFetchFinished += LogUpdateStatus;
        }

        private static void LogUpdateStatus()
        {
            // The check is reported once per session.
            ModManagementSettings.VersionsFetchFinished -= LogUpdateStatus;
            if (ModManagementSettings.TryGetAvailableUpdate(PluginGuid, out string installedVersion, out string latestVersion))
            {
                Logger?.LogWarning($"A newer version of QoL Unknown is available: v{latestVersion} (installed v{installedVersion}).");
                return;
            }

            Logger?.LogDebug("No newer version of QoL Unknown was found.");
        }
    }
}
