// Stand-in for Unity's Instantiate: deep clone of a GameObject hierarchy. As with Unity's serializer, public and
// [SerializeField] fields (not readonly, not [NonSerialized]) are copied; references to objects inside the cloned
// hierarchy are remapped to the clones, arrays/List<T>/[Serializable] classes are copied deeply, UnityEvents keep
// their persistent listeners only, other fields keep the clone's own initial values. Components of the engine stand-in
// itself (this assembly: renderers, colliders, UI, TMP...) have all their fields copied. Awake/OnEnable run afterwards.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Cloner
    {
        sealed class RefEq : IEqualityComparer<object>
        {
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => RuntimeHelpers.GetHashCode(o);
        }
        static readonly object Skip = new object();
        static readonly MethodInfo s_MemberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!Object.IsAlive(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            var srcGo = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<object, object>(new RefEq());
            if ((object)srcGo == null)
            {
                var copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                // With allFields set, every field of a non-GameObject original is copied, private
                // and unserialized ones included; Unity's Instantiate copies only serialized
                // fields.
                CopyFields(original, copy, map, 0, true);
                return copy;
            }

            var scene = Object.IsAlive(parent) ? parent.gameObject.m_Scene : SceneManager.ActiveSceneData;
            var root = BuildGameObject(srcGo, scene, map);
            root.name = srcGo.name + "(Clone)";
            foreach (var kv in new List<KeyValuePair<object, object>>(map))
                if (kv.Key is Component c && !(c is Transform)) CopyFields(c, kv.Value, map, 0, false);

            var src = srcGo.transform; var rt = root.transform;
            if (Object.IsAlive(parent)) { rt.m_Parent = parent; parent.m_Children.Add(rt); }
            if (position.HasValue) { rt.rotation = rotation ?? Quaternion.identity; rt.position = position.Value; }
            else if (!Object.IsAlive(parent) || worldPositionStays)
            {
                var ws = src.lossyScale; var ps = rt.m_Parent == null ? Vector3.one : rt.m_Parent.lossyScale;
                rt.rotation = src.rotation;
                rt.m_LocalScale = new Vector3(ps.x == 0 ? ws.x : ws.x / ps.x, ps.y == 0 ? ws.y : ws.y / ps.y, ps.z == 0 ? ws.z : ws.z / ps.z);
                rt.position = src.position;
            }
            if (root.activeInHierarchy) root.Propagate(true);
            return (Object)map[original];
        }

        static GameObject BuildGameObject(GameObject src, SceneData scene, Dictionary<object, object> map)
        {
            var st = src.transform;
            var go = new GameObject(src.name, scene, st is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.tag = src.tag; go.layer = src.layer; go.hideFlags = src.hideFlags;
            var t = go.transform;
            t.m_LocalPosition = st.m_LocalPosition; t.m_LocalRotation = st.m_LocalRotation; t.m_LocalScale = st.m_LocalScale;
            if (st is RectTransform sr && t is RectTransform tr)
            {
                tr.m_AnchorMin = sr.m_AnchorMin; tr.m_AnchorMax = sr.m_AnchorMax; tr.m_Pivot = sr.m_Pivot;
                tr.m_AnchoredPosition = sr.m_AnchoredPosition; tr.m_SizeDelta = sr.m_SizeDelta;
            }
            map[src] = go; map[st] = t;
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                var cc = Component.Construct(c.GetType(), go);
                go.m_Components.Add(cc);
                if (c is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
                map[c] = cc;
            }
            foreach (var child in st.m_Children)
            {
                var cg = BuildGameObject(child.m_GameObject, scene, map);
                cg.transform.m_Parent = t;
                t.m_Children.Add(cg.transform);
            }
            return go;
        }

        static bool IsBaseType(Type t) => t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(object);

        // Copies the serialized fields of src onto dst (dst already constructed, so its field initializers ran).
        static void CopyFields(object src, object dst, Dictionary<object, object> map, int depth, bool allFields)
        {
            for (var type = src.GetType(); type != null && !IsBaseType(type); type = type.BaseType)
            {
                // The engine's own components keep their state as native serialized data: all their fields are copied.
                bool all = allFields || type.Assembly == typeof(Object).Assembly;
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly && !all) continue;
                    if (!all && !f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) continue;
                    var v = CopyValue(f.GetValue(src), map, depth);
                    if (!ReferenceEquals(v, Skip)) f.SetValue(dst, v);
                }
            }
        }

        static object CopyValue(object v, Dictionary<object, object> map, int depth)
        {
            switch (v)
            {
                // A null field of a [Serializable] class type stays null here; Unity's serializer
                // gives such a field a new default instance on the clone.
                case null: return null;
                case Object o: return map.TryGetValue(o, out var n) ? n : o;
                case string _: return v;
                case UnityEventBase e: return e.CloneForInstantiate(x => map.TryGetValue(x, out var y) ? (Object)y : x);
                case Delegate _: return Skip;
            }
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum) return v;
            if (type.IsValueType)
            {
                // Structs are copied by value; one holding references gets those fields copied like a class's.
                if (type.Assembly == typeof(Object).Assembly || depth > 16 || !type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Any(f => !f.FieldType.IsValueType)) return v;
                var boxed = s_MemberwiseClone.Invoke(v, null);
                CopyFields(v, boxed, map, depth + 1, true);
                return boxed;
            }
            if (depth > 16) return Skip;
            if (v is Array arr && arr.Rank == 1)
            {
                var copy = Array.CreateInstance(type.GetElementType(), arr.Length);
                for (int i = 0; i < arr.Length; i++) { var x = CopyValue(arr.GetValue(i), map, depth + 1); copy.SetValue(ReferenceEquals(x, Skip) ? null : x, i); }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v) { var x = CopyValue(item, map, depth + 1); list.Add(ReferenceEquals(x, Skip) ? null : x); }
                return list;
            }
            if (type.IsSerializable && !typeof(IEnumerable).IsAssignableFrom(type))
            {
                // The map makes two fields that share one instance also share one copy; without
                // [SerializeReference], Unity's serializer gives each field its own copy.
                if (map.TryGetValue(v, out var done)) return done;
                var copy = s_MemberwiseClone.Invoke(v, null);
                map[v] = copy;
                CopyFields(v, copy, map, depth + 1, true);
                return copy;
            }
            return Skip;
        }
    }
}
