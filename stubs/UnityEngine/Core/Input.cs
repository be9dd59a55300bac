// Stand-in for Unity's Input (legacy input manager), read from the state HostInput sets; HostInput is the host/test hook.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public static class HostInput
    {
        internal static readonly HashSet<KeyCode> s_Held = new HashSet<KeyCode>();
        internal static readonly Dictionary<KeyCode, int> s_DownFrame = new Dictionary<KeyCode, int>();
        internal static readonly Dictionary<KeyCode, int> s_UpFrame = new Dictionary<KeyCode, int>();

        // Press/Release take effect for the next frame: GetKeyDown/GetKeyUp are true from the call until that frame ends.
        public static void Press(KeyCode key)
        {
            if (s_Held.Add(key)) s_DownFrame[key] = Time.frameCount + 1;
        }
        public static void Release(KeyCode key)
        {
            if (s_Held.Remove(key)) s_UpFrame[key] = Time.frameCount + 1;
        }
        public static void ReleaseAll() { foreach (var k in new List<KeyCode>(s_Held)) Release(k); }
        public static bool IsHeld(KeyCode key) => s_Held.Contains(key);
        public static Vector3 MousePosition { get; set; }
        // ScrollDelta and InputString last for the next frame only.
        public static Vector2 ScrollDelta { get; set; }
        public static string InputString { get; set; } = "";
        public static Dictionary<string, float> Axes { get; } = new Dictionary<string, float>();
    }

    public static class Input
    {
        static int CurrentFrame => HostLoop.InFrame ? Time.frameCount : Time.frameCount + 1;

        // The one-frame values (scroll, typed text) are consumed by the frame that ran after they were set.
        internal static void EndFrame() { HostInput.ScrollDelta = Vector2.zero; HostInput.InputString = ""; }
        internal static void ResetInput()
        {
            HostInput.s_Held.Clear(); HostInput.s_DownFrame.Clear(); HostInput.s_UpFrame.Clear(); HostInput.Axes.Clear();
            HostInput.MousePosition = Vector3.zero; HostInput.ScrollDelta = Vector2.zero; HostInput.InputString = "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) => HostInput.s_Held.Contains(key);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) => HostInput.s_DownFrame.TryGetValue(key, out var f) && f == CurrentFrame;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyUp(KeyCode key) => HostInput.s_UpFrame.TryGetValue(key, out var f) && f == CurrentFrame;
        public static bool GetKey(string name) => GetKey(KeyFromName(name));
        public static bool GetKeyDown(string name) => GetKeyDown(KeyFromName(name));
        public static bool GetKeyUp(string name) => GetKeyUp(KeyFromName(name));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => GetKeyUp(KeyCode.Mouse0 + button);
        public static bool anyKey => HostInput.s_Held.Count > 0;
        public static bool anyKeyDown { get { foreach (var kv in HostInput.s_DownFrame) if (kv.Value == CurrentFrame) return true; return false; } }
        public static Vector3 mousePosition => HostInput.MousePosition;
        public static Vector2 mouseScrollDelta => HostInput.ScrollDelta;
        public static string inputString => HostInput.InputString ?? "";
        public static bool mousePresent => true;
        public static int touchCount => 0;
        public static bool touchSupported => false;
        public static bool simulateMouseWithTouches { get; set; } = true;
        public static string compositionString => "";
        public static IMECompositionMode imeCompositionMode { get; set; }
        public static Vector2 compositionCursorPos { get; set; }
        public static string[] GetJoystickNames() => new string[0];
        public static float GetAxis(string axisName)
        {
            if (HostInput.Axes.TryGetValue(axisName, out var v)) return v;
            if (axisName == "Mouse ScrollWheel") return HostInput.ScrollDelta.y * 0.1f;
            return 0f;
        }
        public static float GetAxisRaw(string axisName) => GetAxis(axisName);
        public static bool GetButton(string buttonName) => GetAxis(buttonName) != 0;
        public static bool GetButtonDown(string buttonName) => false;
        public static bool GetButtonUp(string buttonName) => false;
        public static void ResetInputAxes() { HostInput.ReleaseAll(); HostInput.Axes.Clear(); }

        static KeyCode KeyFromName(string name)
        {
            if (string.IsNullOrEmpty(name)) return KeyCode.None;
            var n = name.Trim().ToLowerInvariant();
            switch (n)
            {
                case "left shift": return KeyCode.LeftShift;
                case "right shift": return KeyCode.RightShift;
                case "left ctrl": return KeyCode.LeftControl;
                case "right ctrl": return KeyCode.RightControl;
                case "left alt": return KeyCode.LeftAlt;
                case "right alt": return KeyCode.RightAlt;
                case "space": return KeyCode.Space;
                case "return": case "enter": return KeyCode.Return;
                case "escape": return KeyCode.Escape;
                case "tab": return KeyCode.Tab;
                case "backspace": return KeyCode.Backspace;
                case "up": return KeyCode.UpArrow;
                case "down": return KeyCode.DownArrow;
                case "left": return KeyCode.LeftArrow;
                case "right": return KeyCode.RightArrow;
            }
            if (n.Length == 1 && n[0] >= 'a' && n[0] <= 'z') return KeyCode.A + (n[0] - 'a');
            if (n.Length == 1 && n[0] >= '0' && n[0] <= '9') return KeyCode.Alpha0 + (n[0] - '0');
            if (n.StartsWith("[") && n.EndsWith("]") && n.Length == 3 && char.IsDigit(n[1])) return KeyCode.Keypad0 + (n[1] - '0');
            if (n.StartsWith("mouse ") && int.TryParse(n.Substring(6), out var mb)) return KeyCode.Mouse0 + mb;
            if (Enum.TryParse<KeyCode>(name, true, out var k)) return k;
            throw new ArgumentException("Input Key named: " + name + " is unknown");
        }
    }

    public enum IMECompositionMode { Auto, On, Off }
}
