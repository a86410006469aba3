// Stand-in for the Unity engine (not the real engine): yield instructions and the coroutine scheduler run by the player loop.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    // Yielded like a nested IEnumerator: the coroutine waits while keepWaiting is true.
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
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

    // Unscaled time; restarts its timer after each completed wait, so an instance can be yielded again.
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double m_Until = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_Until < 0) m_Until = Time.s_Unscaled + waitTime;
                bool wait = Time.s_Unscaled < m_Until - 1e-6;
                if (!wait) Reset();
                return wait;
            }
        }
        public override void Reset() { m_Until = -1; }
    }

    public class AsyncOperation : YieldInstruction
    {
        Action<AsyncOperation> m_Completed;
        internal float m_Progress;

        public bool isDone { get; private set; }
        public float progress => m_Progress;
        /// <summary>
        /// AsyncOperation only stores priority and never reads it, whereas in Unity it sets the
        /// order in which queued asynchronous operations are carried out.
        /// </summary>
        public int priority { get; set; }
        public bool allowSceneActivation { get; set; } = true;

        // Handlers added after completion run at once, as in Unity.
        public event Action<AsyncOperation> completed
        {
            add { if (isDone) value(this); else m_Completed += value; }
            remove { m_Completed -= value; }
        }

        // For the stand-in's asset loaders: finish the operation (progress 1, isDone, completed fired).
        internal void Complete()
        {
            // Complete does not look at allowSceneActivation, whereas in Unity an operation with
            // allowSceneActivation set to false stops at progress 0.9 and keeps isDone false until
            // the flag is set back to true.
            if (isDone) return;
            m_Progress = 1f;
            isDone = true;
            m_Completed?.Invoke(this);
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        static readonly List<Coroutine> s_All = new List<Coroutine>();

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Root;
        internal string m_Method;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        object m_Wait;
        int m_ResumeFrame;
        double m_ResumeTime;
        bool m_Done, m_EndOfFrame;
        List<Coroutine> m_Waiters;

        Coroutine() { }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine, string method)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.m_Destroyed || !owner.gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { m_Owner = owner, m_Root = routine, m_Method = method };
            co.m_Stack.Push(routine);
            s_All.Add(co);
            owner.m_Coroutines.Add(co);
            co.Step();
            return co;
        }

        internal void Stop()
        {
            if (m_Done) return;
            m_Done = true;
            m_Owner.m_Coroutines.Remove(this);
        }

        void Finish()
        {
            Stop();
            if (m_Waiters == null) return;
            foreach (Coroutine w in m_Waiters) if (!w.m_Done) w.Step();
        }

        // Runs the coroutine until its next wait (nested enumerators run inline).
        void Step()
        {
            while (!m_Done)
            {
                IEnumerator e = m_Stack.Peek();
                bool more;
                try { more = e.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); Finish(); return; }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Finish(); return; }
                    continue;
                }
                object y = e.Current;
                if (y is IEnumerator nested) { m_Stack.Push(nested); continue; }
                if (y is Coroutine c)
                {
                    if (c.m_Done) continue;
                    (c.m_Waiters ??= new List<Coroutine>()).Add(this);
                }
                m_Wait = y;
                m_EndOfFrame = y is WaitForEndOfFrame;
                m_ResumeFrame = Time.frameCount + (m_EndOfFrame && PlayerLoop.InFrame && !PlayerLoop.InEndOfFrame ? 0 : 1);
                if (y is WaitForSeconds w) m_ResumeTime = Time.s_Time + w.m_Seconds;
                return;
            }
        }

        bool Ready(bool endOfFrame)
        {
            if (m_Done || m_EndOfFrame != endOfFrame || Time.frameCount < m_ResumeFrame) return false;
            switch (m_Wait)
            {
                case Coroutine _: return false;
                case WaitForSeconds _: return Time.s_Time >= m_ResumeTime - 1e-6;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        // Resumes every coroutine whose wait is over (endOfFrame selects the WaitForEndOfFrame ones).
        internal static void RunPhase(bool endOfFrame)
        {
            for (int i = 0, n = s_All.Count; i < n; i++)
            {
                Coroutine co = s_All[i];
                if (co.Ready(endOfFrame)) co.Step();
            }
        }

        internal static void Compact() => s_All.RemoveAll(c => c.m_Done);

        internal static void Reset()
        {
            foreach (Coroutine c in s_All) c.m_Done = true;
            s_All.Clear();
        }
    }
}
