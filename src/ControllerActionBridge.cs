using UnityEngine;

namespace QoL_Unknown
{
    /// <summary>
    /// Runtime bridges that inject controller button presses into vanilla code paths.
    ///
    /// Controller buttons are reported as the keys and mouse buttons that the
    /// vanilla input queries check for.
    /// </summary>
    internal static class ControllerActionBridge
    {
        /// <summary>
        /// A key matches only if it is the keyboard bind for the action and a button bound to that
        /// action (the listed one by default) is pressed. A button remapped elsewhere stops
        /// producing it here.
        /// </summary>
        private static bool MatchesBoundAction(ControllerState state, UnityEngine.KeyCode key, bool down, bool up = false)
        {
            if (MatchBinding(state, key, "jump", ControllerButton.A, down, up))          return true;
            if (MatchBinding(state, key, "throw", ControllerButton.Y, down, up))         return true;
            if (MatchBinding(state, key, "toggleinventory", ControllerButton.DpadUp, down, up)) return true;
            if (MatchBinding(state, key, "woundview", ControllerButton.DpadDown, down, up))    return true;
            if (MatchBinding(state, key, "pause", ControllerButton.Start, down, up))          return true;
            if (MatchBinding(state, key, "itemuse", ControllerButton.B, down, up))       return true;
            if (MatchBinding(state, key, "craft", ControllerButton.DpadLeft, down, up))        return true;
            if (MatchBinding(state, key, "switchhands", ControllerButton.DpadRight, down, up))   return true;
            if (MatchBinding(state, key, "attack", ControllerButton.RT, down, up))       return true;
            if (MatchBinding(state, key, "iteminteract", ControllerButton.LT, down, up)) return true;
            if (MatchBinding(state, key, "console", ControllerButton.Back, down, up))    return true;
            return false;
        }

        private static bool MatchBinding(ControllerState state, UnityEngine.KeyCode key,
            string action, ControllerButton button, bool down, bool up)
        {
            // The console has no keybind setting; the game opens it with the backquote key.
            if (key != (action == "console" ? UnityEngine.KeyCode.BackQuote : KeyBinds.GetBind(action))) return false;
            // Any button remapped to the action counts, not only the listed one.
            foreach (ControllerButton bound in System.Enum.GetValues(typeof(ControllerButton)))
            {
                if (!ControllerBindings.ShouldTrigger(bound, action)) continue;
                // An up check takes precedence over down, and down false means held.
                if (up ? state.IsUp(bound) : !down ? state.IsHeld(bound) : state.IsDown(bound)) return true;
            }
            return false;
        }

        /// <summary>
        /// Mouse 0 maps to RT, 1 to LT and 2 to X. Any other button number is never pressed.
        /// </summary>
        public static bool GetMouseButton(ControllerState state, int button)
        {
            if (state == null) return false;
            switch (button)
            {
                case 0: return state.IsHeld(ControllerButton.RT);
                case 1: return state.IsHeld(ControllerButton.LT);
                case 2: return state.IsHeld(ControllerButton.X);
                default: return false;
            }
        }

        public static bool GetMouseButtonDown(ControllerState state, int button)
        {
            if (state == null) return false;
            switch (button)
            {
                case 0: return state.IsDown(ControllerButton.RT);
                case 1: return state.IsDown(ControllerButton.LT);
                case 2: return state.IsDown(ControllerButton.X);
                default: return false;
            }
        }

        public static bool GetMouseButtonUp(ControllerState state, int button)
        {
            if (state == null) return false;
            switch (button)
            {
                case 0: return state.IsUp(ControllerButton.RT);
                case 1: return state.IsUp(ControllerButton.LT);
                case 2: return state.IsUp(ControllerButton.X);
                default: return false;
            }
        }

        public static bool GetKeyDown(ControllerState state, UnityEngine.KeyCode key)
        {
            if (state == null) return false;
            // Bound actions are tried before the fixed LB and L3 aliases below.
            if (MatchesBoundAction(state, key, down: true)) return true;
            // LB is reported as LeftShift.
            if (key == UnityEngine.KeyCode.LeftShift && state.IsDown(ControllerButton.LB)) return true;
            // L3 is reported as X.
            if (key == UnityEngine.KeyCode.X && state.IsDown(ControllerButton.L3)) return true;
            return false;
        }

        public static bool GetKey(ControllerState state, UnityEngine.KeyCode key)
        {
            if (state == null) return false;
            if (MatchesBoundAction(state, key, down: false)) return true;
            // LB and L3 are reported whatever they are bound to in ControllerBindings.
            if (key == UnityEngine.KeyCode.LeftShift && state.IsHeld(ControllerButton.LB)) return true;
            if (key == UnityEngine.KeyCode.X && state.IsHeld(ControllerButton.L3)) return true;
            return false;
        }

        public static bool GetKeyUp(ControllerState state, UnityEngine.KeyCode key)
        {
            if (state == null) return false;
            if (MatchesBoundAction(state, key, down: false, up: true)) return true;
            if (key == UnityEngine.KeyCode.LeftShift && state.IsUp(ControllerButton.LB)) return true;
            if (key == UnityEngine.KeyCode.X && state.IsUp(ControllerButton.L3)) return true;
            return false;
        }
    }
}
