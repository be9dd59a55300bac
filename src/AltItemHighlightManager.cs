using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// The single alt item highlight host, kept across scenes. AltItemHighlightPatcher creates it
    /// on demand and ticks it once per camera frame.
    /// </summary>
    internal sealed class AltItemHighlightManager : MonoBehaviour
    {
        private static AltItemHighlightManager instance;

        /// <summary>
        /// Returns the live instance, creating it when there is none yet or the last one was
        /// destroyed. The reason only names the caller in the debug log.
        /// </summary>
        internal static AltItemHighlightManager EnsureInstance(string reason)
        {
            if (instance != null)
                return instance;

            GameObject host = new GameObject("QoL_AltItemHighlightManager");
            DontDestroyOnLoad(host);
            instance = host.AddComponent<AltItemHighlightManager>();
            AltItemHighlightPatcher.DebugLog("AltItemHighlightManager created (" + reason + ")");
            return instance;
        }

        /// <summary>
        /// Called once per camera frame while the feature is on.
        /// </summary>
        internal void Tick()
        {
        }
    }
}
