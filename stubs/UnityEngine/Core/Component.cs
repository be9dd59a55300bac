// Stand-in for Unity's Component, Behaviour, MonoBehaviour and ScriptableObject: the lifecycle messages
// (Awake/OnEnable at add, Start before the first Update, OnDisable/OnDestroy), coroutines and Invoke.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        [ThreadStatic] static GameObject s_Constructing;
        internal GameObject m_GameObject;

        /// <summary>
        /// A component made with new outside Construct gets a null GameObject and no warning; Unity
        /// warns that MonoBehaviours must be added with AddComponent instead.
        /// </summary>
        public Component() { m_GameObject = s_Constructing; }

        internal static Component Construct(Type type, GameObject go)
        {
            var prev = s_Constructing;
            s_Constructing = go;
            try
            {
                var c = (Component)Activator.CreateInstance(type, true);
                c.m_GameObject = go;
                return c;
            }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { s_Constructing = prev; }
        }

        /// <summary>
        /// On a destroyed component this still returns the old GameObject; Unity throws
        /// MissingReferenceException for gameObject and transform then.
        /// </summary>
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.m_Transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        internal override string GetNameInternal() => m_GameObject?.name ?? "";
        internal override void SetNameInternal(string value) { if (m_GameObject != null) m_GameObject.name = value; }
        public bool CompareTag(string t) => m_GameObject.CompareTag(t);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public bool TryGetComponent(Type type, out Component component) => m_GameObject.TryGetComponent(type, out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (this is Transform) { Debug.LogError("Destroying the transform component is not allowed."); return; }
            if (this is MonoBehaviour mb) mb.TearDown();
            m_GameObject?.m_Components.Remove(this);
            MarkDestroyed();
        }
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        internal bool m_Awakened;
        internal bool m_EnableNotified;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                // On a destroyed behaviour this only stores the flag; Unity throws
                // MissingReferenceException there.
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
                if (value) OnBecameActive(); else NotifyDisable();
            }
        }
        public bool isActiveAndEnabled => m_Enabled && !m_Destroyed && m_GameObject != null && m_GameObject.activeInHierarchy;

        // Called when the GameObject becomes active in the hierarchy (or at AddComponent on an active one).
        internal void OnBecameActive()
        {
            if (!m_Awakened)
            {
                m_Awakened = true;
                Messages.Send(this, "Awake");
                if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            }
            if (m_Enabled && !m_EnableNotified)
            {
                m_EnableNotified = true;
                Messages.Send(this, "OnEnable");
            }
        }
        internal void OnBecameInactive()
        {
            NotifyDisable();
            if (this is MonoBehaviour mb) HostLoop.StopCoroutinesOf(mb);
        }
        void NotifyDisable()
        {
            if (!m_EnableNotified) return;
            m_EnableNotified = false;
            Messages.Send(this, "OnDisable");
        }
        internal void TearDown()
        {
            if (m_Destroyed) return;
            NotifyDisable();
            if (m_Awakened) SendOnDestroy();
            if (this is MonoBehaviour mb) HostLoop.StopCoroutinesOf(mb);
        }
        bool m_DestroySent;
        internal void SendOnDestroy()
        {
            if (m_DestroySent) return;
            m_DestroySent = true;
            Messages.Send(this, "OnDestroy");
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> s_Live = new List<MonoBehaviour>();
        internal bool m_Started;
        internal Action m_Update, m_LateUpdate, m_FixedUpdate;
        internal bool m_HooksBound;

        public MonoBehaviour() { s_Live.Add(this); }

        public bool useGUILayout { get; set; } = true;
        public static void print(object message) => Debug.Log(message);

        internal void BindHooks()
        {
            if (m_HooksBound) return;
            m_HooksBound = true;
            m_Update = Messages.Bind(this, "Update");
            m_LateUpdate = Messages.Bind(this, "LateUpdate");
            m_FixedUpdate = Messages.Bind(this, "FixedUpdate");
        }

        internal static void CallByName(MonoBehaviour mb, string methodName, object value)
        {
            var m = Messages.Find(mb.GetType(), methodName, value == null ? 0 : 1) ?? Messages.Find(mb.GetType(), methodName, 0);
            if (m == null) return;
            try { m.Invoke(mb, m.GetParameters().Length == 0 ? null : new[] { value }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, mb); }
        }

        // ---- coroutines ----
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return HostLoop.StartCoroutine(this, routine, null);
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value)
        {
            var m = Messages.Find(GetType(), methodName, value == null ? 0 : 1);
            if (m == null || !typeof(IEnumerator).IsAssignableFrom(m.ReturnType)) { Debug.LogError("Coroutine '" + methodName + "' couldn't be started!"); return null; }
            var e = (IEnumerator)m.Invoke(this, value == null ? null : new[] { value });
            var c = StartCoroutine(e);
            if (c != null) c.m_MethodName = methodName;
            return c;
        }
        public void StopCoroutine(IEnumerator routine) => HostLoop.StopCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(string methodName) => HostLoop.StopCoroutine(this, methodName);
        public void StopAllCoroutines() => HostLoop.StopCoroutinesOf(this);

        // ---- Invoke ----
        public void Invoke(string methodName, float time) => HostLoop.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => HostLoop.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => HostLoop.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => HostLoop.CancelInvoke(this, methodName);
        public bool IsInvoking() => HostLoop.IsInvoking(this, null);
        public bool IsInvoking(string methodName) => HostLoop.IsInvoking(this, methodName);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Using new here gives no warning and sends no Awake or OnEnable; Unity logs a warning
        /// that CreateInstance must be used.
        /// </summary>
        public ScriptableObject() { }
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            Messages.Send(so, "Awake");
            Messages.Send(so, "OnEnable");
            return so;
        }
        public static ScriptableObject CreateInstance(string className)
        {
            var t = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(className)).FirstOrDefault(x => x != null);
            return t == null ? null : CreateInstance(t);
        }
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            Messages.Send(this, "OnDisable");
            Messages.Send(this, "OnDestroy");
            MarkDestroyed();
        }
    }

    // Finds and calls Unity "messages" (Awake, Update, ...) by name, logging exceptions as Unity does.
    internal static class Messages
    {
        static readonly Dictionary<(Type, string, int), MethodInfo> s_Cache = new Dictionary<(Type, string, int), MethodInfo>();
        const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        internal static MethodInfo Find(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (s_Cache.TryGetValue(key, out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(Flags).FirstOrDefault(x => x.Name == name && x.GetParameters().Length == paramCount && !x.IsGenericMethodDefinition);
                if (m != null) break;
            }
            s_Cache[key] = m;
            return m;
        }

        internal static Action Bind(object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            if (m == null) return null;
            return (Action)Delegate.CreateDelegate(typeof(Action), target, m);
        }

        internal static void Send(Object target, string name)
        {
            var m = Find(target.GetType(), name, 0);
            if (m == null) return;
            Action a;
            try { a = (Action)Delegate.CreateDelegate(typeof(Action), target, m); }
            catch (ArgumentException) { a = () => m.Invoke(target, null); }
            Run(a, target);
        }

        internal static void Run(Action a, Object context)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e, context); }
            catch (Exception e) { Debug.LogException(e, context); }
        }
    }
}
