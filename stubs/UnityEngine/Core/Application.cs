// Stand-in for Unity's Application, Screen, QualitySettings, GUIUtility (clipboard), Debug and Random.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform { OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, LinuxPlayer = 13, LinuxEditor = 16 }
    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);
        internal static string s_PersistentDataPath, s_DataPath;
        static bool s_Focused = true;

        /// <summary>
        /// Unlike Unity's per-platform product folder, this falls back to a temp-folder path unless
        /// the host has set s_PersistentDataPath; dataPath does the same.
        /// </summary>
        public static string persistentDataPath => s_PersistentDataPath ?? Path.Combine(Path.GetTempPath(), "unity-standin", "persistent");
        public static string dataPath => s_DataPath ?? Path.Combine(Path.GetTempPath(), "unity-standin", "Data");
        public static string version { get; set; } = "1.0";
        public static string productName { get; set; } = "Game";
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.WindowsPlayer;
        public static bool isEditor => false;
        public static bool isPlaying => true;
        public static int targetFrameRate { get; set; } = -1;
        public static bool runInBackground { get; set; }
        public static bool isFocused => s_Focused;

        public static event LogCallback logMessageReceived;
        public static event Action<bool> focusChanged;
        public static event Action quitting;

        // Every URL OpenURL was asked to open, in order (nothing is opened).
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            // Unity shuts the player down. Here Quit only flags HostLoop, and it raises quitting
            // and OnApplicationQuit at once, inside the call.
            HostLoop.QuitRequested = true;
            HostLoop.ExitCode = exitCode;
            quitting?.Invoke();
            foreach (var mb in MonoBehaviour.s_Live.ToArray()) if (!mb.m_Destroyed && mb.m_Awakened) Messages.Send(mb, "OnApplicationQuit");
        }

        // Host hook: window focus change (raises focusChanged and OnApplicationFocus).
        internal static void SetFocused(bool focused)
        {
            if (s_Focused == focused) return;
            s_Focused = focused;
            focusChanged?.Invoke(focused);
            foreach (var mb in MonoBehaviour.s_Live.ToArray())
                if (!mb.m_Destroyed && mb.isActiveAndEnabled) MonoBehaviour.CallByName(mb, "OnApplicationFocus", focused);
        }

        internal static void RaiseLog(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public int refreshRate { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRate}Hz";
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        public static bool fullScreen { get; set; } = true;
        /// <summary>
        /// The refresh rate is always 60 here, whereas Unity reports the display's actual rate;
        /// resolutions is likewise a fixed list rather than the display's modes.
        /// </summary>
        public static Resolution currentResolution => new Resolution { width = width, height = height, refreshRate = 60 };
        public static Resolution[] resolutions { get; set; } =
        {
            new Resolution { width = 1280, height = 720, refreshRate = 60 },
            new Resolution { width = 1600, height = 900, refreshRate = 60 },
            new Resolution { width = 1920, height = 1080, refreshRate = 60 },
        };
        /// <summary>
        /// Width and height change at once here, but Unity applies a resolution switch only when
        /// the frame ends. The overload below ignores preferredRefreshRate.
        /// </summary>
        public static void SetResolution(int w, int h, bool fullscreen) { width = w; height = h; fullScreen = fullscreen; }
        public static void SetResolution(int w, int h, bool fullscreen, int preferredRefreshRate) => SetResolution(w, h, fullscreen);
    }

    public static class QualitySettings
    {
        public static int vSyncCount { get; set; } = 1;
    }


    public class GUIUtility
    {
        /// <summary>
        /// This is a plain string in the stub, while Unity's property reads and writes the system
        /// clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public class UnityException : Exception
    {
        public UnityException() { }
        public UnityException(string message) : base(message) { }
        public UnityException(string message, Exception inner) : base(message, inner) { }
    }

    public static class Debug
    {
        // Host hook: set false to keep Debug output off the console (logMessageReceived still fires).
        public static bool WriteToConsole { get; set; } = true;

        static void Write(LogType type, object message, string stackTrace = "")
        {
            var text = message == null ? "Null" : message.ToString();
            if (WriteToConsole)
            {
                if (type == LogType.Log) Console.Out.WriteLine(text);
                else if (type == LogType.Exception) Console.Error.WriteLine("[Exception] " + text + "\n" + stackTrace);
                else Console.Error.WriteLine((type == LogType.Warning ? "[Warning] " : "[Error] ") + text);
            }
            Application.RaiseLog(text, stackTrace ?? "", type);
        }
        public static void Log(object message) => Write(LogType.Log, message);
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception)
        {
            // Unity logs the exception it is given, but this stub logs the inner exception of a
            // TargetInvocationException instead.
            var e = exception is System.Reflection.TargetInvocationException t && t.InnerException != null ? t.InnerException : exception;
            Write(LogType.Exception, e?.GetType().Name + ": " + e?.Message, e?.StackTrace);
        }
        public static void LogException(Exception exception, Object context) => LogException(exception);
    }

    // Unity's Random is a xorshift128 generator whose four-word state can be read and restored.
    public static class Random
    {
        [Serializable]
        public struct State { [SerializeField] internal int s0, s1, s2, s3; }

        static uint x, y, z, w;
        static Random() => InitState(Environment.TickCount);

        public static void InitState(int seed)
        {
            unchecked
            {
                x = (uint)seed;
                y = x * 1812433253u + 1u;
                z = y * 1812433253u + 1u;
                w = z * 1812433253u + 1u;
            }
        }
        public static State state
        {
            get => new State { s0 = (int)x, s1 = (int)y, s2 = (int)z, s3 = (int)w };
            set { x = (uint)value.s0; y = (uint)value.s1; z = (uint)value.s2; w = (uint)value.s3; }
        }

        static uint Next()
        {
            uint t = x ^ (x << 11);
            x = y; y = z; z = w;
            return w = w ^ (w >> 19) ^ t ^ (t >> 8);
        }
        static float Float01() => (Next() & 0x7FFFFF) / 8388607f; // [0,1] inclusive, as Unity's value

        public static float value => Float01();
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * Float01();
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            if (maxExclusive < minInclusive) return maxExclusive + 1 + (int)(Next() % (uint)(minInclusive - maxExclusive));
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }
        public static Vector2 insideUnitCircle
        {
            get { var a = Range(0f, 2f * Mathf.PI); var r = Mathf.Sqrt(value); return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r); }
        }
    }
}
