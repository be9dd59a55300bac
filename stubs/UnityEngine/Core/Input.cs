// Stand-in for Unity's Input (legacy input manager), read from the state HostInput sets; HostInput is the host/test hook.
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
    }

    public static class Input
    {
        static int CurrentFrame => HostLoop.InFrame ? Time.frameCount : Time.frameCount + 1;

        // The one-frame values (scroll, typed text) are consumed by the frame that ran after they were set.
        internal static void EndFrame() { HostInput.ScrollDelta = Vector2.zero; HostInput.InputString = ""; }
        internal static void ResetInput()
        {
            HostInput.s_Held.Clear(); HostInput.s_DownFrame.Clear(); HostInput.s_UpFrame.Clear();
            HostInput.MousePosition = Vector3.zero; HostInput.ScrollDelta = Vector2.zero; HostInput.InputString = "";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKey(KeyCode key) => HostInput.s_Held.Contains(key);
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyDown(KeyCode key) => HostInput.s_DownFrame.TryGetValue(key, out var f) && f == CurrentFrame;
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool GetKeyUp(KeyCode key) => HostInput.s_UpFrame.TryGetValue(key, out var f) && f == CurrentFrame;
        public static bool GetMouseButton(int button) => HostInput.s_Held.Contains(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => HostInput.s_DownFrame.TryGetValue(KeyCode.Mouse0 + button, out var f) && f == CurrentFrame;
        public static bool GetMouseButtonUp(int button) => HostInput.s_UpFrame.TryGetValue(KeyCode.Mouse0 + button, out var f) && f == CurrentFrame;
        public static bool anyKey => HostInput.s_Held.Count > 0;
        public static bool anyKeyDown { get { foreach (var kv in HostInput.s_DownFrame) if (kv.Value == CurrentFrame) return true; return false; } }
        public static Vector3 mousePosition => HostInput.MousePosition;
        public static Vector2 mouseScrollDelta => HostInput.ScrollDelta;
        public static string inputString => HostInput.InputString ?? "";
    }
}
