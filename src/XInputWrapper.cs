/*
 * Reads gamepad state through the native XInput API and converts it into Unity-friendly values.
 * GetState calls xinput1_4 first; if that library cannot be loaded, it switches to xinput1_3. If
 * that also fails, it marks XInput unavailable. Both decisions are kept in static flags, so later
 * calls go straight to the working path or return false. Callers pass the returned Gamepad to
 * GetLeftStick or GetRightStick for deadzoned axes, and its wButtons to IsButtonPressed.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace QoL_Unknown
{
    public static class XInputWrapper
    {
        private const int ERROR_SUCCESS = 0;
        private const int ERROR_DEVICE_NOT_CONNECTED = 1167;

        // XInput Button constants
        public const ushort XINPUT_GAMEPAD_DPAD_UP = 0x0001;
        public const ushort XINPUT_GAMEPAD_DPAD_DOWN = 0x0002;
        public const ushort XINPUT_GAMEPAD_DPAD_LEFT = 0x0004;
        public const ushort XINPUT_GAMEPAD_DPAD_RIGHT = 0x0008;
        public const ushort XINPUT_GAMEPAD_START = 0x0010;
        public const ushort XINPUT_GAMEPAD_BACK = 0x0020;
        public const ushort XINPUT_GAMEPAD_LEFT_THUMB = 0x0040;
        public const ushort XINPUT_GAMEPAD_RIGHT_THUMB = 0x0080;
        public const ushort XINPUT_GAMEPAD_LEFT_SHOULDER = 0x0100;
        public const ushort XINPUT_GAMEPAD_RIGHT_SHOULDER = 0x0200;
        public const ushort XINPUT_GAMEPAD_A = 0x1000;
        public const ushort XINPUT_GAMEPAD_B = 0x2000;
        public const ushort XINPUT_GAMEPAD_X = 0x4000;
        public const ushort XINPUT_GAMEPAD_Y = 0x8000;

        // XInput Thumbstick deadzone
        private const int XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE = 7849;
        private const int XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE = 8689;
        private const int XINPUT_GAMEPAD_TRIGGER_THRESHOLD = 30;

        /// <summary>
        /// Sequential layout keeps the fields in the native struct's order and sizes, because the
        /// struct is filled by reference through XInputGetState; reordering or retyping fields
        /// would corrupt the read.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_GAMEPAD
        {
            public ushort wButtons;
            public byte bLeftTrigger;
            public byte bRightTrigger;
            public short sThumbLX;
            public short sThumbLY;
            public short sThumbRX;
            public short sThumbRY;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct XINPUT_STATE
        {
            public uint dwPacketNumber;
            public XINPUT_GAMEPAD Gamepad;
        }

        [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState(int dwUserIndex, ref XINPUT_STATE pState);

        [DllImport("xinput1_3.dll", EntryPoint = "XInputGetState")]
        private static extern int XInputGetState_1_3(int dwUserIndex, ref XINPUT_STATE pState);

        /// <summary>
        /// Once set, these flags are never reset, so a library failure persists for the rest of the
        /// process.
        /// </summary>
        private static bool useXInput1_3 = false;
        private static bool xinputAvailable = true;

        /// <summary>
        /// Get the current gamepad state for a given controller index (0-3)
        /// Returns true if controller is connected, false otherwise
        /// </summary>
        public static bool GetState(int userIndex, out XINPUT_STATE state)
        {
            // Zeroed first so that a failed read leaves centred sticks and no buttons.
            state = new XINPUT_STATE();

            if (!xinputAvailable)
                return false;

            try
            {
                int result;
                if (useXInput1_3)
                {
                    result = XInputGetState_1_3(userIndex, ref state);
                }
                else
                {
                    result = XInputGetState(userIndex, ref state);
                }

                // Any non-zero code, such as an unplugged controller, counts as not connected.
                return result == ERROR_SUCCESS;
            }
            catch (DllNotFoundException)
            {
                // On the first load failure, switch to the older library permanently and retry
                // this same read.
                if (!useXInput1_3)
                {
                    useXInput1_3 = true;
                    try
                    {
                        int result = XInputGetState_1_3(userIndex, ref state);
                        return result == ERROR_SUCCESS;
                    }
                    catch
                    {
                        xinputAvailable = false;
                        return false;
                    }
                }
                else
                {
                    xinputAvailable = false;
                    return false;
                }
            }
            catch
            {
                // Other failures return false without touching the flags, so the next call tries
                // again.
                return false;
            }
        }

        /// <summary>
        /// Normalize a thumbstick value from [-32768, 32767] to [-1, 1] with deadzone applied
        /// </summary>
        public static float NormalizeThumbstick(short value, int deadzone)
        {
            // Values within plus or minus the deadzone give 0, and the rest is rescaled so output
            // starts at 0 at the deadzone edge; the divisors differ because a short reaches -32768
            // but only 32767. With deadzone 7849, 20000 gives 12151/24918 ≈ 0.488 and -32768 gives
            // exactly -1.
            if (value < -deadzone)
            {
                return Mathf.Max((value + deadzone) / (32768.0f - deadzone), -1.0f);
            }
            else if (value > deadzone)
            {
                return Mathf.Min((value - deadzone) / (32767.0f - deadzone), 1.0f);
            }
            return 0.0f;
        }

        /// <summary>
        /// Get left stick X, Y axis values (-1 to 1, deadzone applied)
        /// </summary>
        public static Vector2 GetLeftStick(XINPUT_GAMEPAD gamepad)
        {
            // Each axis is deadzoned separately, so a small movement on one axis is zeroed even
            // while the other axis is pushed far.
            return new Vector2(
                NormalizeThumbstick(gamepad.sThumbLX, XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE),
                NormalizeThumbstick(gamepad.sThumbLY, XINPUT_GAMEPAD_LEFT_THUMB_DEADZONE)
            );
        }

        /// <summary>
        /// Get right stick X, Y axis values (-1 to 1, deadzone applied)
        /// </summary>
        public static Vector2 GetRightStick(XINPUT_GAMEPAD gamepad)
        {
            return new Vector2(
                NormalizeThumbstick(gamepad.sThumbRX, XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE),
                NormalizeThumbstick(gamepad.sThumbRY, XINPUT_GAMEPAD_RIGHT_THUMB_DEADZONE)
            );
        }

        /// <summary>
        /// Check if a specific button is pressed
        /// </summary>
        public static bool IsButtonPressed(ushort buttons, ushort buttonMask)
        {
            // A mask combining several buttons returns true when any one of them is held.
            return (buttons & buttonMask) != 0;
        }
    }
}
