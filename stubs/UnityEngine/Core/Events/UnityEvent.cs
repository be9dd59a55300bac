// Stand-in for Unity's UnityEngine.Events: UnityAction delegates and UnityEvent(s). AddListener adds a runtime
// listener (not copied by Instantiate, removed by RemoveAllListeners); AddPersistentListener (stand-in hook) adds one
// as the inspector would (copied by Instantiate with its target remapped, kept by RemoveAllListeners).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
    public delegate void UnityAction<T0, T1, T2, T3>(T0 arg0, T1 arg1, T2 arg2, T3 arg3);


    [Serializable]
    public abstract class UnityEventBase
    {
        internal List<Delegate> m_Persistent = new List<Delegate>();
        internal List<Delegate> m_Runtime = new List<Delegate>();

        protected void AddCall(Delegate d) { if (d != null) m_Runtime.Add(d); }
        protected void RemoveCall(Delegate d)
        {
            // Only the first matching runtime listener is removed; Unity's RemoveListener removes
            // every listener with the same target and method.
            int i = m_Runtime.FindIndex(x => x.Equals(d));
            if (i >= 0) m_Runtime.RemoveAt(i);
        }
        protected void AddPersistentCall(Delegate d) { if (d != null) m_Persistent.Add(d); }
        public void RemoveAllListeners() => m_Runtime.Clear();
        public int GetPersistentEventCount() => m_Persistent.Count;
        // Stand-in hook for tests: how many runtime (AddListener) listeners there are.
        public int RuntimeListenerCount => m_Runtime.Count;

        protected List<Delegate> Calls()
        {
            var list = new List<Delegate>(m_Persistent);
            list.AddRange(m_Runtime);
            return list;
        }
        protected static void Run(Action a) => a(); // exceptions reach the caller, as in Unity

        // A copy with the persistent listeners only; delegate targets that are Unity objects go through `remap`.
        internal UnityEventBase CloneForInstantiate(Func<Object, Object> remap)
        {
            var copy = (UnityEventBase)MemberwiseClone();
            copy.m_Runtime = new List<Delegate>();
            copy.m_Persistent = new List<Delegate>();
            foreach (var p in m_Persistent)
            {
                var d = p;
                if (d.Target is Object o)
                {
                    var n = remap(o);
                    if (!ReferenceEquals(n, o)) d = Delegate.CreateDelegate(d.GetType(), n, d.Method);
                }
                copy.m_Persistent.Add(d);
            }
            return copy;
        }
    }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => AddCall(call);
        public void RemoveListener(UnityAction call) => RemoveCall(call);
        public void AddPersistentListener(UnityAction call) => AddPersistentCall(call);
        /// <summary>
        /// Every listener is called, even one whose target is a destroyed Unity Object; Unity skips
        /// such listeners, in this and the other Invoke overloads alike.
        /// </summary>
        public void Invoke() { foreach (UnityAction c in Calls()) Run(() => c()); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0> call) => RemoveCall(call);
        public void AddPersistentListener(UnityAction<T0> call) => AddPersistentCall(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in Calls()) Run(() => c(arg0)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1> call) => RemoveCall(call);
        public void AddPersistentListener(UnityAction<T0, T1> call) => AddPersistentCall(call);
        public void Invoke(T0 arg0, T1 arg1) { foreach (UnityAction<T0, T1> c in Calls()) Run(() => c(arg0, arg1)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2> call) => RemoveCall(call);
        public void AddPersistentListener(UnityAction<T0, T1, T2> call) => AddPersistentCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (UnityAction<T0, T1, T2> c in Calls()) Run(() => c(arg0, arg1, arg2)); }
    }

    [Serializable]
    public class UnityEvent<T0, T1, T2, T3> : UnityEventBase
    {
        public void AddListener(UnityAction<T0, T1, T2, T3> call) => AddCall(call);
        public void RemoveListener(UnityAction<T0, T1, T2, T3> call) => RemoveCall(call);
        public void AddPersistentListener(UnityAction<T0, T1, T2, T3> call) => AddPersistentCall(call);
        public void Invoke(T0 arg0, T1 arg1, T2 arg2, T3 arg3) { foreach (UnityAction<T0, T1, T2, T3> c in Calls()) Run(() => c(arg0, arg1, arg2, arg3)); }
    }
}
