/*
 * Reads one XInput controller and turns its buttons, sticks and triggers into a
 * RawControllerState. While no controller is active, each call probes at most one of the four user
 * indices, moving round-robin every half second. A successful probe locks onto that index and
 * returns its state straight away. Later reads use that index until GetState fails; the source is
 * then marked disconnected with the scan time cleared, so the next call probes at once.
 */
using UnityEngine;

#nullable enable
namespace QoL_Unknown
{
    internal sealed class XInputControllerSource : IControllerInputSource
    {
        /// <summary>
        /// Triggers report 0 to 255, and anything above 30 counts as pressed.
        /// </summary>
        private const float TriggerThreshold = 30f;
        private const float DisconnectedScanInterval = 0.5f;

        private int activeIndex;
        /// <summary>
        /// Starts disconnected so the first call begins scanning.
        /// </summary>
        private bool disconnected = true;
        /// <summary>
        /// Kept across scans, so probing after a disconnect resumes at the next index, not at 0.
        /// </summary>
        private int scanIndex;
        private float nextDisconnectedScanTime;

        public string SourceName => "XInput";

        public bool TryRead(out RawControllerState rawState, out string deviceName)
        {
            rawState = default;
            deviceName = "Xbox Controller";

            if (disconnected)
            {
                // Between probes every call returns false without touching the hardware.
                if (Time.unscaledTime < nextDisconnectedScanTime)
                    return false;

                nextDisconnectedScanTime = Time.unscaledTime + DisconnectedScanInterval;
                int candidate = scanIndex;
                // Cycles 0, 1, 2, 3. Example: a pad on index 2 is found on the third probe, about
                // one second after the first.
                scanIndex = (scanIndex + 1) % 4;
                if (!TryGetConnectedState(candidate, out var scannedState))
                    return false;

                activeIndex = candidate;
                disconnected = false;
                // The state from the probe itself is used, so no second read is needed.
                return TryReadState(scannedState, out rawState);
            }

            if (!TryGetConnectedState(activeIndex, out var state))
            {
                // Mark disconnected and rescan on the next update
                disconnected = true;
                // A scan time of zero lets the very next call probe immediately.
                nextDisconnectedScanTime = 0f;
                return false;
            }

            return TryReadState(state, out rawState);
        }

        private static bool TryGetConnectedState(int index, out XInputWrapper.XINPUT_STATE state)
        {
            return XInputWrapper.GetState(index, out state);
        }

        private static bool TryReadState(XInputWrapper.XINPUT_STATE state, out RawControllerState rawState)
        {
            // Starting from default resets every field before the current buttons are copied in.
            rawState = default;
            rawState.LeftStick = XInputWrapper.GetLeftStick(state.Gamepad);
            rawState.RightStick = XInputWrapper.GetRightStick(state.Gamepad);

            // Face buttons
            rawState.South = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_A);
            rawState.East = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_B);
            rawState.West = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_X);
            rawState.North = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_Y);

            // Menu buttons
            rawState.Start = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_START);
            rawState.Back = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_BACK);

            // Stick and shoulder buttons
            rawState.L3 = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_LEFT_THUMB);
            rawState.LB = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_LEFT_SHOULDER);
            rawState.RB = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_RIGHT_SHOULDER);

            // D-pad
            rawState.DpadUp = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_DPAD_UP);
            rawState.DpadDown = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_DPAD_DOWN);
            rawState.DpadLeft = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_DPAD_LEFT);
            rawState.DpadRight = XInputWrapper.IsButtonPressed(state.Gamepad.wButtons, XInputWrapper.XINPUT_GAMEPAD_DPAD_RIGHT);

            // Triggers
            rawState.RT = state.Gamepad.bRightTrigger > TriggerThreshold;
            rawState.LT = state.Gamepad.bLeftTrigger > TriggerThreshold;

            // Always true; a failed read is handled by TryRead before this is reached.
            return true;
        }
    }
}
