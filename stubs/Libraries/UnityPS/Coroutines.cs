// Replacement for the outside library UnityPS (written from its callers): coroutines kept under ids, run by a hidden runner with Unity's coroutine semantics.
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace UnityPS
{
    [Flags]
    public enum CoroutineFlags
    {
        NoFlags = 0,
        NoPause = 1 << 0,                       // keeps running while PauseManager.Paused
        JobWorker = 1 << 1,
        FireAndForget = 1 << 2,
        GameCleanedUp = 1 << 3,
        SurviveScreenTransition = 1 << 4,
        OnComponentDestroyOnLoad = 1 << 5,
        DoNotCheckExtractAssetsRunning = 1 << 6,
        StopOnRevert = 1 << 7,
    }

    public readonly struct CoroutineID : IEquatable<CoroutineID>
    {
        internal readonly int Value;
        internal CoroutineID(int value) { Value = value; }

        public static readonly CoroutineID InvalidCoroutineID = default;

        public static bool operator ==(CoroutineID a, CoroutineID b) => a.Value == b.Value;
        public static bool operator !=(CoroutineID a, CoroutineID b) => a.Value != b.Value;
        public bool Equals(CoroutineID other) => Value == other.Value;
        public override bool Equals(object obj) => obj is CoroutineID id && id.Value == Value;
        public override int GetHashCode() => Value;
        public override string ToString() => "Coroutine#" + Value;
    }

    // An id names a registration (flags + the routines started under it). Unregistering forgets the id but lets
    // its routines run on; stopping ends them and forgets the id. Both may be called twice or from inside the routine.
    public static class CoroutineManager
    {
        sealed class Entry { public CoroutineFlags Flags; public readonly List<Run> Runs = new List<Run>(); }
        sealed class Run { public Coroutine Handle; public bool Done; }

        static readonly Dictionary<int, Entry> s_Entries = new Dictionary<int, Entry>();
        static int s_NextId;

        internal static void Clear() => s_Entries.Clear();

        public static CoroutineID AllocateCoroutine(CoroutineFlags flags = CoroutineFlags.NoFlags)
        {
            _ = LibraryRunner.Instance;
            var id = new CoroutineID(++s_NextId);
            s_Entries[id.Value] = new Entry { Flags = flags };
            return id;
        }

        public static CoroutineID StartCoroutine(Func<CoroutineID, IEnumerator> routine, CoroutineFlags flags)
        {
            CoroutineID id = AllocateCoroutine(flags);
            StartCoroutine(id, routine(id));
            return id;
        }

        public static void StartCoroutine(CoroutineID id, IEnumerator routine) => StartCoroutineEx(id, routine);

        // The result, yielded by a coroutine, waits until the routine has finished.
        public static object StartCoroutineEx(CoroutineID id, IEnumerator routine)
        {
            LibraryRunner runner = LibraryRunner.Instance;
            if (!s_Entries.TryGetValue(id.Value, out Entry entry)) s_Entries[id.Value] = entry = new Entry();
            var run = new Run();
            entry.Runs.Add(run);
            Coroutine handle = runner.StartCoroutine(Drive(entry, run, routine));
            if (!run.Done) run.Handle = handle;
            return handle;
        }

        public static void StopCoroutine(CoroutineID id)
        {
            if (!s_Entries.TryGetValue(id.Value, out Entry entry)) return;
            s_Entries.Remove(id.Value);
            foreach (Run run in entry.Runs.ToArray())
            {
                run.Done = true;
                if (run.Handle != null) LibraryRunner.Instance.StopCoroutine(run.Handle);
            }
            entry.Runs.Clear();
        }

        public static void UnregisterCoroutine(CoroutineID id) => s_Entries.Remove(id.Value);

        public static bool IsCoroutineActive(CoroutineID id)
            => s_Entries.TryGetValue(id.Value, out Entry entry) && entry.Runs.Exists(r => !r.Done);

        public static void StopCoroutinesWithAnyFlag(CoroutineFlags flags)
        {
            var ids = new List<int>();
            foreach (KeyValuePair<int, Entry> kv in s_Entries)
                if ((kv.Value.Flags & flags) != 0) ids.Add(kv.Key);
            foreach (int id in ids) StopCoroutine(new CoroutineID(id));
        }

        // Steps the routine, nested enumerators inline; other yields (waits, Coroutine handles) go to the engine.
        // While the game is paused a routine without NoPause stands still.
        static IEnumerator Drive(Entry entry, Run run, IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            try
            {
                while (stack.Count > 0 && !run.Done)
                {
                    if (PauseManager.Paused && (entry.Flags & CoroutineFlags.NoPause) == 0)
                    {
                        yield return null;
                        continue;
                    }
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    if (run.Done) break;
                    object current = top.Current;
                    if (current is IEnumerator nested && !(current is CustomYieldInstruction)) { stack.Push(nested); continue; }
                    if (current is WaitForSecondsAndPause wait) wait.Reset();
                    yield return current;
                }
            }
            finally
            {
                run.Done = true;
                entry.Runs.Remove(run);
            }
        }
    }
}
