namespace QoL_Unknown
{
    /// <summary>
    /// This frame's and last frame's buttons, read from a RawControllerState. Face buttons are
    /// named by their Xbox labels, so South is A, East is B, West is X and North is Y.
    /// </summary>
    internal sealed class ControllerState
    {
        private static readonly int ButtonCount = System.Enum.GetValues(typeof(ControllerButton)).Length;

        private bool[] current = new bool[ButtonCount];
        private bool[] previous = new bool[ButtonCount];

        /// <summary>
        /// Moves this frame's buttons to last frame and takes the new ones, so each press or
        /// release edge lasts exactly one update.
        /// </summary>
        public void Update(RawControllerState raw)
        {
            var swap = previous;
            previous = current;
            current = swap;

            current[(int)ControllerButton.A] = raw.South;
            current[(int)ControllerButton.B] = raw.East;
            current[(int)ControllerButton.X] = raw.West;
            current[(int)ControllerButton.Y] = raw.North;
            current[(int)ControllerButton.DpadUp] = raw.DpadUp;
            current[(int)ControllerButton.DpadDown] = raw.DpadDown;
            current[(int)ControllerButton.DpadLeft] = raw.DpadLeft;
            current[(int)ControllerButton.DpadRight] = raw.DpadRight;
            current[(int)ControllerButton.Start] = raw.Start;
            current[(int)ControllerButton.Back] = raw.Back;
            current[(int)ControllerButton.RT] = raw.RT;
            current[(int)ControllerButton.LT] = raw.LT;
            current[(int)ControllerButton.RB] = raw.RB;
            current[(int)ControllerButton.LB] = raw.LB;
            current[(int)ControllerButton.L3] = raw.L3;
        }

        /// <summary>
        /// Pressed this frame and not last frame.
        /// </summary>
        public bool IsDown(ControllerButton button) => current[(int)button] && !previous[(int)button];

        public bool IsHeld(ControllerButton button) => current[(int)button];

        /// <summary>
        /// Released this frame after being held last frame.
        /// </summary>
        public bool IsUp(ControllerButton button) => !current[(int)button] && previous[(int)button];
    }
}
