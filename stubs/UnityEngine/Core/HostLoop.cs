// Stand-in for Unity's player loop and Time: HostLoop.Step runs one frame (Start, FixedUpdate, Update,
// coroutines, LateUpdate, end-of-frame coroutines, deferred Destroy) and advances Time. Host/test hook only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class HostLoop
    {
        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static readonly List<(Object obj, float due)> s_Destroy = new List<(Object, float)>();
        static readonly List<InvokeEntry> s_Invokes = new List<InvokeEntry>();
        class InvokeEntry { public MonoBehaviour owner; public string name; public float due, rate; }

        public static bool InFrame { get; private set; }
        public static bool QuitRequested { get; set; }
        public static int ExitCode { get; set; }
        // Window focus as the game would see it (Application.isFocused, focusChanged, OnApplicationFocus).
        public static void SetFocused(bool focused) => Application.SetFocused(focused);

        public static void SetPaths(string persistentDataPath, string dataPath)
        {
            Application.s_PersistentDataPath = persistentDataPath;
            Application.s_DataPath = dataPath;
            PlayerPrefs.Load();
        }

        public static void Steps(int n, float deltaTime = 1f / 60f) { for (int i = 0; i < n; i++) Step(deltaTime); }
        // Steps until the condition holds (checked before each frame); false if maxFrames ran without it.
        public static bool StepUntil(Func<bool> condition, int maxFrames = 600, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < maxFrames; i++) { if (condition()) return true; Step(deltaTime); }
            return condition();
        }

        public static void Step(float deltaTime = 1f / 60f)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                MonoBehaviour.s_Live.RemoveAll(b => b.m_Destroyed);
                var live = MonoBehaviour.s_Live.ToArray();
                foreach (var b in live)
                {
                    if (b.m_Started || !b.isActiveAndEnabled) continue;
                    b.m_Started = true;
                    RunStart(b);
                }
                // FixedUpdate runs exactly once per frame here, whatever fixedDeltaTime is,
                // whereas Unity runs it zero or more times per frame to keep a fixed step.
                foreach (var b in live) if (b.isActiveAndEnabled && b.m_Started) { b.BindHooks(); if (b.m_FixedUpdate != null) Messages.Run(b.m_FixedUpdate, b); }
                foreach (var b in live) if (b.isActiveAndEnabled && b.m_Started) { b.BindHooks(); if (b.m_Update != null) Messages.Run(b.m_Update, b); }
                RunInvokes();
                RunCoroutines(false);
                foreach (var b in live) if (b.isActiveAndEnabled && b.m_Started) { b.BindHooks(); if (b.m_LateUpdate != null) Messages.Run(b.m_LateUpdate, b); }
                RunCoroutines(true);
                FlushDestroy();
                Input.EndFrame();
            }
            finally { InFrame = false; }
        }

        static void RunStart(MonoBehaviour b)
        {
            var m = Messages.Find(b.GetType(), "Start", 0);
            if (m == null) return;
            if (typeof(IEnumerator).IsAssignableFrom(m.ReturnType))
            {
                try { var e = (IEnumerator)m.Invoke(b, null); if (e != null) StartCoroutine(b, e, null); }
                catch (System.Reflection.TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, b); }
            }
            else Messages.Send(b, "Start");
        }

        // Destroys every object, clears scenes, time, input, coroutines (for tests).
        public static void Reset()
        {
            foreach (var go in Object.s_All.ToArray().OfType<GameObject>().Where(g => g.transform.m_Parent == null).ToArray())
                if (!go.m_Destroyed) go.DestroyNow();
            foreach (var o in Object.s_All.ToArray()) o.MarkDestroyed();
            Object.s_All.Clear();
            MonoBehaviour.s_Live.Clear();
            s_Coroutines.Clear();
            s_Destroy.Clear();
            s_Invokes.Clear();
            QuitRequested = false;
            Application.OpenedUrls.Clear();
            Time.ResetTime();
            Input.ResetInput();
            SceneManager.ResetScenes();
            Resources.ResetAssets();
        }

        // ---- destroy ----
        internal static void ScheduleDestroy(Object obj, float t)
        {
            if (obj.m_PendingDestroy && t <= 0) return;
            if (t <= 0) obj.m_PendingDestroy = true;
            s_Destroy.Add((obj, Time.time + Math.Max(0, t)));
        }
        internal static void FlushDestroy()
        {
            for (int guard = 0; guard < 8; guard++)
            {
                var due = s_Destroy.Where(d => d.due <= Time.time).ToList();
                if (due.Count == 0) break;
                s_Destroy.RemoveAll(d => d.due <= Time.time);
                foreach (var d in due) if (!d.obj.m_Destroyed) d.obj.DestroyNow();
            }
        }

        // ---- coroutines ----
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, Coroutine parentWaiting)
        {
            var c = new Coroutine(owner, routine);
            s_Coroutines.Add(c);
            c.Advance(); // Unity runs a coroutine up to its first yield at once
            return c;
        }
        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (var c in s_Coroutines.ToArray()) if (ReferenceEquals(c.m_Owner, owner)) c.Stop();
        }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            foreach (var c in s_Coroutines.ToArray()) if (ReferenceEquals(c.m_Owner, owner) && c.m_Root == routine) c.Stop();
        }
        internal static void StopCoroutine(MonoBehaviour owner, string methodName)
        {
            foreach (var c in s_Coroutines.ToArray()) if (ReferenceEquals(c.m_Owner, owner) && c.m_MethodName == methodName) c.Stop();
        }
        internal static void Remove(Coroutine c) => s_Coroutines.Remove(c);
        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToArray())
            {
                if (c.m_Done) continue;
                if (!Object.IsAlive(c.m_Owner) || !c.m_Owner.gameObject.activeInHierarchy) { c.Stop(); continue; }
                if (c.ReadyToResume(endOfFrame)) c.Advance();
            }
        }
        public static int RunningCoroutineCount => s_Coroutines.Count(c => !c.m_Done);

        // ---- Invoke ----
        internal static void AddInvoke(MonoBehaviour owner, string name, float time, float rate) =>
            s_Invokes.Add(new InvokeEntry { owner = owner, name = name, due = Time.time + time, rate = rate });
        internal static void CancelInvoke(MonoBehaviour owner, string name) =>
            s_Invokes.RemoveAll(e => ReferenceEquals(e.owner, owner) && (name == null || e.name == name));
        internal static bool IsInvoking(MonoBehaviour owner, string name) =>
            s_Invokes.Any(e => ReferenceEquals(e.owner, owner) && (name == null || e.name == name));
        static void RunInvokes()
        {
            foreach (var e in s_Invokes.ToArray())
            {
                if (!Object.IsAlive(e.owner)) { s_Invokes.Remove(e); continue; }
                if (e.due > Time.time || !e.owner.gameObject.activeInHierarchy) continue;
                if (e.rate > 0) e.due += e.rate; else s_Invokes.Remove(e);
                MonoBehaviour.CallByName(e.owner, e.name, null);
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static double timeAsDouble => time;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledTime { get; private set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float fixedUnscaledDeltaTime => fixedDeltaTime;
        /// <summary>
        /// Equal to time here, whereas Unity's fixedTime moves in whole fixedDeltaTime steps.
        /// </summary>
        public static float fixedTime => time;
        /// <summary>
        /// There is no smoothing: Unity averages recent frame times, while the stub returns
        /// deltaTime itself.
        /// </summary>
        public static float smoothDeltaTime => deltaTime;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float timeSinceLevelLoad => time - s_LevelLoadTime;
        /// <summary>
        /// Always false, even while FixedUpdate runs, unlike Unity, where it is true inside
        /// FixedUpdate.
        /// </summary>
        public static bool inFixedTimeStep => false;
        internal static float s_LevelLoadTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            // deltaTime is not capped by maximumDeltaTime as Unity caps it, so a Step with a delta
            // of 1 gives deltaTime 1, not 0.3333333.
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            // Real time is the sum of the step deltas, not wall-clock time as in Unity, so a test
            // sees the same values on every run.
            realtimeSinceStartup += dt;
        }
        internal static void ResetTime()
        {
            time = unscaledTime = realtimeSinceStartup = s_LevelLoadTime = 0;
            frameCount = 0; timeScale = 1f; deltaTime = unscaledDeltaTime = 1f / 60f; fixedDeltaTime = 0.02f;
        }
    }
}
