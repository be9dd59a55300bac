// Stand-in for Unity's coroutine types: Coroutine, YieldInstruction, WaitForSeconds(Realtime), WaitForEndOfFrame,
// WaitUntil, WaitWhile, CustomYieldInstruction, AsyncOperation; HostLoop resumes them each frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        internal string m_MethodName;
        internal bool m_Done;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        enum Wait { None, NextFrame, Seconds, Realtime, EndOfFrame, Custom, Coroutine, Async }
        Wait m_Wait;
        int m_Frame;
        float m_Until;
        object m_Target;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { m_Owner = owner; m_Root = root; m_Stack.Push(root); }

        internal void Stop()
        {
            m_Done = true;
            HostLoop.Remove(this);
        }

        internal bool ReadyToResume(bool endOfFrame)
        {
            if (m_Wait == Wait.EndOfFrame) return endOfFrame && Time.frameCount >= m_Frame;
            if (endOfFrame) return false;
            switch (m_Wait)
            {
                case Wait.Seconds: return Time.frameCount > m_Frame && Time.time >= m_Until;
                case Wait.Realtime: return Time.frameCount > m_Frame && Time.realtimeSinceStartup >= m_Until;
                case Wait.Custom: return !((CustomYieldInstruction)m_Target).keepWaiting;
                case Wait.Coroutine: return ((Coroutine)m_Target).m_Done;
                case Wait.Async: return ((AsyncOperation)m_Target).isDone;
                default: return Time.frameCount > m_Frame;
            }
        }

        internal void Advance()
        {
            while (!m_Done)
            {
                if (m_Stack.Count == 0) { Stop(); return; }
                var top = m_Stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e, m_Owner); Stop(); return; }
                if (!moved) { m_Stack.Pop(); continue; }
                var y = top.Current;
                m_Frame = Time.frameCount;
                m_Target = y;
                switch (y)
                {
                    case null: m_Wait = Wait.NextFrame; return;
                    case WaitForSeconds w: m_Wait = Wait.Seconds; m_Until = Time.time + w.m_Seconds; return;
                    case WaitForSecondsRealtime w: m_Wait = Wait.Realtime; m_Until = Time.realtimeSinceStartup + w.waitTime; return;
                    case WaitForEndOfFrame _: m_Wait = Wait.EndOfFrame; m_Frame = HostLoop.InFrame ? Time.frameCount : Time.frameCount + 1; return;
                    case CustomYieldInstruction c: if (!c.keepWaiting) continue; m_Wait = Wait.Custom; return;
                    case Coroutine c: if (c.m_Done) continue; m_Wait = Wait.Coroutine; return;
                    case AsyncOperation a: if (a.isDone) continue; m_Wait = Wait.Async; return;
                    case IEnumerator e: m_Stack.Push(e); continue;
                    default: m_Wait = Wait.NextFrame; return;
                }
            }
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1;
                return wait;
            }
        }
        public override void Reset() => m_WaitUntil = -1;
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }

    // Operations here finish at once (scene loads and requests are synchronous in the stand-in).
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Unity's AsyncOperation also has a completed event, allowSceneActivation and priority,
        /// which this one lacks, and progress here only ever reads 0 or 1.
        /// </summary>
        public bool isDone { get; internal set; } = true;
        public float progress => isDone ? 1f : 0f;
    }
}
