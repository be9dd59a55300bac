using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Hands the mouse wheel to one UI consumer per frame, so a single notch never scrolls two
    /// panels at once. The first TryConsume in a frame wins and later ones that frame are refused.
    /// </summary>
    internal static class UIScrollInputRouter
    {
        /// <summary>
        /// The frame whose wheel input is already taken; -1 means none. Stamping the frame number
        /// frees the wheel again on every new frame without anyone calling ResetFrame.
        /// </summary>
        private static int consumedFrame = -1;

        internal static bool TryConsume()
        {
            if (consumedFrame == Time.frameCount)
                return false;

            consumedFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Frees this frame's wheel input for the next consumer.
        /// </summary>
        internal static void ResetFrame()
        {
            consumedFrame = -1;
        }
    }
}
