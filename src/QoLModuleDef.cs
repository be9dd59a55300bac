using System;
using BepInEx.Logging;

namespace QoL_Unknown
{
    /// <summary>
    /// One entry of the QoL module list (QoLModuleManager.Modules). Plain data; the switch itself is
    /// the PlayerPrefs int stored under ID.
    /// </summary>
    public class QoLModuleDef
    {
        public string ID;
        public string Name;
        public string Description;
        /// <summary>
        /// Started at plugin load when the module is core, applies live, or is enabled. May be null.
        /// </summary>
        public Action<ManualLogSource> InitAction;
        public bool EnabledByDefault;
        /// <summary>
        /// Core modules always start and get no toggle in the title-screen list.
        /// </summary>
        public bool IsCore;
        /// <summary>
        /// The module's code reads its switch at run time, so toggling it needs no restart.
        /// </summary>
        public bool AppliesLive;
        /// <summary>
        /// When set, replaces EnabledByDefault while no preference is stored for ID.
        /// </summary>
        public Func<bool> DefaultProvider;
    }
}
