// Stand-in for Unity's GameObject: components, active state with OnEnable/OnDisable, tags, layers, scenes, Find.
// UI hook: GameObject.EnsureRectTransform() swaps a plain Transform for a RectTransform (keeping parent,
// children, sibling index and local values); UI components call it when added (e.g. from Graphic's constructor or Awake).
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal SceneData m_Scene;
        string m_Name;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components) : this(name, SceneManager.ActiveSceneData, components) { }

        internal GameObject(string name, SceneData scene, Type[] components)
        {
            m_Name = name ?? "";
            m_Scene = scene;
            bool rect = components != null && components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            m_Transform = (Transform)Component.Construct(rect ? typeof(RectTransform) : typeof(Transform), this);
            m_Components.Add(m_Transform);
            if (components != null)
                foreach (var t in components)
                    if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        internal override string GetNameInternal() => m_Name;
        internal override void SetNameInternal(string value) => m_Name = value ?? "";

        public Transform transform => m_Transform;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here, whereas Unity logs an error for a layer outside 0 to 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here, whereas Unity throws when the tag is not defined in the
        /// project's tag list.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        /// <summary>
        /// This is a plain string comparison, so a tag that is not defined just gives false with no
        /// message, while Unity logs an error for it.
        /// </summary>
        public bool CompareTag(string t) => tag == t;
        public Scene scene => new Scene(m_Scene);
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                if (m_Scene == null || m_Destroyed) return false;
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return true;
            }
        }
        // Active in its own hierarchy, scene aside: what the component searches go by, so they work on prefabs too.
        internal bool ActiveChain
        {
            get
            {
                for (var t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            // On a destroyed object this returns silently, whereas Unity throws a
            // MissingReferenceException for a call on a destroyed GameObject.
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool was = activeInHierarchy;
            m_ActiveSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Propagate(now);
        }

        // Runs Awake/OnEnable (or OnDisable) down the hierarchy after activeInHierarchy changed to `now`.
        internal void Propagate(bool now)
        {
            if (m_Destroyed) return;
            foreach (var c in m_Components.ToArray())
            {
                if (!(c is Behaviour b) || c.m_Destroyed) continue;
                if (now) b.OnBecameActive(); else b.OnBecameInactive();
            }
            foreach (var child in m_Transform.m_Children.ToArray())
                if (!child.m_Destroyed && child.m_GameObject.m_ActiveSelf) child.m_GameObject.Propagate(now);
        }

        internal void MoveToScene(SceneData scene)
        {
            foreach (var t in m_Transform.SelfAndDescendants()) t.m_GameObject.m_Scene = scene;
        }

        public RectTransform EnsureRectTransform()
        {
            if (m_Transform is RectTransform r) return r;
            var old = m_Transform;
            var rt = (RectTransform)Component.Construct(typeof(RectTransform), this);
            rt.m_LocalPosition = old.m_LocalPosition;
            rt.m_LocalRotation = old.m_LocalRotation;
            rt.m_LocalScale = old.m_LocalScale;
            rt.m_AnchoredPosition = new Vector2(old.m_LocalPosition.x, old.m_LocalPosition.y);
            rt.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = rt;
            rt.m_Children.AddRange(old.m_Children);
            foreach (var c in rt.m_Children) c.m_Parent = rt;
            old.m_Children.Clear();
            old.m_Parent = null;
            m_Components[m_Components.IndexOf(old)] = rt;
            m_Transform = rt;
            old.MarkDestroyed();
            return rt;
        }

        // ---- components ----
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            // Returns null for a destroyed object instead of throwing a MissingReferenceException
            // as Unity does.
            if (m_Destroyed) return null;
            if (typeof(RectTransform).IsAssignableFrom(componentType)) return EnsureRectTransform();
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_Transform;
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var rt in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (rt != null && GetComponent(rt) == null) AddComponent(rt);
            var c = Component.Construct(componentType, this);
            m_Components.Add(c);
            if (c is Behaviour b && activeInHierarchy) b.OnBecameActive();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components) if (!c.m_Destroyed && (c.GetType().Name == type || c.GetType().FullName == type)) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && (!(component is Object o) || o); }
        public bool TryGetComponent(Type type, out Component component) { component = GetComponent(type); return component != null; }
        public T[] GetComponents<T>() => m_Components.Where(c => !c.m_Destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => m_Components.Where(c => !c.m_Destroyed && type.IsInstanceOfType(c)).ToArray();
        public void GetComponents(Type type, List<Component> results) { results.Clear(); results.AddRange(GetComponents(type)); }

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            foreach (var t in m_Transform.SelfAndDescendants(includeInactive))
            {
                var c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            m_Transform.SelfAndDescendants(includeInactive).SelectMany(t => t.m_GameObject.GetComponents<T>()).ToArray();
        public void GetComponentsInChildren<T>(List<T> results) => GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) =>
            m_Transform.SelfAndDescendants(includeInactive).SelectMany(t => t.m_GameObject.GetComponents(type)).ToArray();

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = m_Transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.ActiveChain) continue;
                var c = t.m_GameObject.GetComponent(type);
                if (c != null) return c;
            }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = m_Transform; t != null; t = t.m_Parent)
                if (includeInactive || t.m_GameObject.ActiveChain) list.AddRange(t.m_GameObject.GetComponents<T>());
            return list.ToArray();
        }


        // ---- destruction ----
        internal override void DestroyNow()
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) Propagate(false);
            foreach (var t in m_Transform.SelfAndDescendants().Reverse().ToArray())
                foreach (var c in t.m_GameObject.m_Components.ToArray())
                    if (c is MonoBehaviour mb && mb.m_Awakened && !mb.m_Destroyed) mb.SendOnDestroy();
            var parent = m_Transform.m_Parent;
            if (parent != null) { parent.m_Children.Remove(m_Transform); m_Transform.m_Parent = null; }
            foreach (var t in m_Transform.SelfAndDescendants().ToArray())
            {
                foreach (var c in t.m_GameObject.m_Components) { c.MarkDestroyed(); if (c is MonoBehaviour mb) HostLoop.StopCoroutinesOf(mb); }
                t.m_GameObject.MarkDestroyed();
            }
        }

        // ---- finding ----
        public static GameObject Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var path = name.TrimStart('/');
            foreach (var root in SceneManager.AllRootObjects())
            {
                if (!root.activeInHierarchy) continue;
                if (path.Contains('/'))
                {
                    var first = path.Substring(0, path.IndexOf('/'));
                    if (root.name != first) continue;
                    var t = root.transform.Find(path.Substring(first.Length + 1));
                    if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                }
                else
                {
                    foreach (var t in root.transform.SelfAndDescendants(false))
                        if (t.m_GameObject.m_Name == name) return t.m_GameObject;
                }
            }
            return null;
        }
        static IEnumerable<GameObject> ActiveSceneObjects() =>
            s_All.ToArray().OfType<GameObject>().Where(g => !g.m_Destroyed && g.activeInHierarchy);
        public static GameObject FindWithTag(string tag) => FindGameObjectWithTag(tag);
        /// <summary>
        /// An undefined tag finds nothing in this and the next method, whereas Unity throws an
        /// exception for it.
        /// </summary>
        public static GameObject FindGameObjectWithTag(string tag) => ActiveSceneObjects().FirstOrDefault(g => g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => ActiveSceneObjects().Where(g => g.tag == tag).ToArray();
    }


    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
}
