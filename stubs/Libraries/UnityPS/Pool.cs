// Replacement for the outside library UnityPS (written from its callers): a pool of reusable objects handed out through handles.
using System;
using System.Collections.Generic;

namespace UnityPS.Pool
{
    public class PoolHandle<T>
    {
        internal PoolHandle(T item) { Ref = item; Allocated = true; }

        public T Ref { get; }
        public bool Allocated { get; internal set; }
    }

    // Items are made on demand by the create function and kept for reuse after the release action ran on them.
    public class Pool<T>
    {
        readonly Func<T> m_Create;
        readonly Action<T> m_Release;
        readonly Stack<T> m_Free;

        public Pool(Func<T> create, Action<T> release, int capacity)
        {
            m_Create = create;
            m_Release = release;
            m_Free = new Stack<T>(capacity);
        }

        public PoolHandle<T> Allocate() => new PoolHandle<T>(m_Free.Count > 0 ? m_Free.Pop() : m_Create());

        public void Release(PoolHandle<T> handle)
        {
            if (handle == null || !handle.Allocated) return;
            handle.Allocated = false;
            m_Release?.Invoke(handle.Ref);
            m_Free.Push(handle.Ref);
        }
    }
}
