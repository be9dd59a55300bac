namespace QoL_Unknown
{
    /// <summary>
    /// The console's view of the multiplayer command forwarding. Everything lives in
    /// MultiplayerCompat; this only hands the calls on.
    /// </summary>
    internal static class MultiplayerCommandUtil
    {
        /// <summary>
        /// Registers the heal and spawn receivers with Together, with the rest of the runtime
        /// hooks, once Together has initialized.
        /// </summary>
        internal static void EnsureReceiversRegistered()
        {
            MultiplayerCompat.EnsureInitializedForRuntime();
        }

        internal static bool AreClientCheatCommandsAllowed()
        {
            return MultiplayerCompat.AreClientCheatCommandsAllowed();
        }

        internal static bool SendClientHealRequest()
        {
            return MultiplayerCompat.SendClientHealRequest();
        }

        internal static bool SendClientSpawnRequest(string commandString)
        {
            return MultiplayerCompat.SendClientSpawnRequest(commandString);
        }
    }
}
