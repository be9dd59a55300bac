namespace QoL_Unknown
{
    internal static class ControllerButtonNames
    {
        /// <summary>
        /// The binding keys ControllerBindings stores are the ControllerButton names themselves
        /// ("A", "DpadUp", "RT", ...).
        /// </summary>
        public static string ToBindingKey(ControllerButton button) => button.ToString();
    }
}
