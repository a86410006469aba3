// Stand-in for the Unity engine (not the real engine): the host API (EngineHost), the frame loop, the component lifecycle and the main-thread context.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class EngineHost
    {
        static string s_AssetsRoot;

        // Folder holding the data assets: env GAME_ASSETS, else the first "assets" folder up from the current or the program's directory.
        public static string AssetsRoot
        {
            get => s_AssetsRoot ??= Environment.GetEnvironmentVariable("GAME_ASSETS") ?? FindAssets(Directory.GetCurrentDirectory())
                ?? FindAssets(AppContext.BaseDirectory) ?? Path.Combine(Directory.GetCurrentDirectory(), "assets");
            set => s_AssetsRoot = value;
        }

        static string FindAssets(string dir)
        {
            for (var d = new DirectoryInfo(dir); d != null; d = d.Parent)
            {
                string p = Path.Combine(d.FullName, "assets");
                if (Directory.Exists(p)) return p;
            }
            return null;
        }

        public static void RegisterScene(string name, Action builder)
        {
            PlayerLoop.InstallContext();
            SceneManager.s_Builders[name] = builder;
        }

        public static void Frame(float deltaTime) => PlayerLoop.Frame(deltaTime);

        // The platform warns that memory runs low: raises Application.lowMemory.
        public static void LowMemory() => Application.RaiseLowMemory();

        public static void Reset() => PlayerLoop.Reset();
    }

    internal static class PlayerLoop
    {
        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        internal static readonly List<Invocation> Invokes = new List<Invocation>();
        static readonly List<Component> s_Updatables = new List<Component>();
        static List<Component> s_PendingStart = new List<Component>();
        static readonly List<Component> s_Deferred = new List<Component>();
        static readonly List<(Object obj, double due)> s_Destroy = new List<(Object, double)>();
        static readonly MainThreadContext s_Context = new MainThreadContext();
        static int s_DeferDepth;
        internal static bool InFrame, InEndOfFrame;

        internal class Invocation { public MonoBehaviour Owner; public string Method; public double Due; public float Rate; }

        internal static void InstallContext()
        {
            SynchronizationContext.SetSynchronizationContext(s_Context);
            s_Context.MainThread = Thread.CurrentThread.ManagedThreadId;
        }

        internal static void Frame(float dt)
        {
            InstallContext();
            InFrame = true;
            try
            {
                Time.Advance(dt);
                Input.BeginFrame();
                SceneManager.ProcessOps(false);
                RunStarts();
                ForEachRunning(m => m.Update);
                Coroutine.RunPhase(false);
                RunInvokes();
                s_Context.Pump();
                ForEachRunning(m => m.LateUpdate);
                InEndOfFrame = true;
                Coroutine.RunPhase(true);
                RunDestroys();
            }
            finally
            {
                InFrame = InEndOfFrame = false;
                Coroutine.Compact();
                s_Updatables.RemoveAll(c => c.m_Destroyed);
                GameObjects.RemoveAll(g => g.m_Destroyed);
            }
        }

        internal static void Reset()
        {
            foreach (GameObject go in GameObjects.ToArray())
                if (!go.m_Destroyed && go.transform.m_Parent == null) DestroyNow(go);
            GameObjects.Clear();
            s_Updatables.Clear();
            s_PendingStart.Clear();
            s_Deferred.Clear();
            s_Destroy.Clear();
            Invokes.Clear();
            s_DeferDepth = 0;
            Coroutine.Reset();
            s_Context.Clear();
            SceneManager.Reset();
            Application.Reset();
            EngineAssets.Reset();
            Time.Reset();
            Input.Reset();
            Screen.Reset();
        }

        // ---- messages ----
        internal sealed class Messages { public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, OnDisable, OnDestroy; }
        static readonly Dictionary<Type, Messages> s_Messages = new Dictionary<Type, Messages>();

        static Messages MessagesOf(Type type)
        {
            if (!s_Messages.TryGetValue(type, out Messages m))
                s_Messages[type] = m = new Messages
                {
                    Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"), Update = Find(type, "Update"),
                    LateUpdate = Find(type, "LateUpdate"), OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                };
            return m;
        }

        // The most derived parameterless instance method of that name, private ones of base classes included.
        static MethodInfo Find(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static void Send(Object target, MethodInfo m)
        {
            if (m == null) return;
            try
            {
                object r = m.Invoke(target, null);
                // Any message that returns an IEnumerator is started as a coroutine here, Awake
                // and Update included; Unity runs Start that way but not Awake, Update or
                // LateUpdate.
                if (r is IEnumerator e && target is MonoBehaviour mb) mb.StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        internal static void SendAssetMessage(Object target, string name) => Send(target, Find(target.GetType(), name));

        // ---- lifecycle ----
        static bool IsEnabled(Component c) => !(c is Behaviour b) || b.m_Enabled;

        // Awake (first time) then OnEnable for a component whose GameObject is active; deferred while a scene builder runs.
        internal static void Activate(Component c)
        {
            if (s_DeferDepth > 0) { s_Deferred.Add(c); return; }
            if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            Messages m = MessagesOf(c.GetType());
            if (!c.m_Awoken)
            {
                c.m_Awoken = true;
                if (m.Update != null || m.LateUpdate != null) s_Updatables.Add(c);
                Send(c, m.Awake);
                if (c.m_Destroyed || !c.m_GameObject.activeInHierarchy) return;
            }
            if (IsEnabled(c) && !c.m_OnEnableCalled) Enable(c, m);
        }

        static void Enable(Component c, Messages m)
        {
            c.m_OnEnableCalled = true;
            Send(c, m.OnEnable);
            if (!c.m_Started && (m.Start != null || m.Update != null || m.LateUpdate != null)) s_PendingStart.Add(c);
        }

        static void Disable(Component c)
        {
            if (!c.m_OnEnableCalled) return;
            c.m_OnEnableCalled = false;
            Send(c, MessagesOf(c.GetType()).OnDisable);
        }

        internal static void BeginDefer() => s_DeferDepth++;

        internal static void EndDefer()
        {
            if (--s_DeferDepth > 0) return;
            while (s_Deferred.Count > 0)
            {
                Component[] list = s_Deferred.ToArray();
                s_Deferred.Clear();
                foreach (Component c in list) Activate(c);
            }
        }

        internal static void SetActive(GameObject go, bool value)
        {
            if (go.m_ActiveSelf == value) return;
            bool was = go.activeInHierarchy;
            go.m_ActiveSelf = value;
            bool now = go.activeInHierarchy;
            if (was != now) ActivationChanged(go, now);
        }

        internal static void ActivationChanged(GameObject go, bool active)
        {
            foreach (Component c in go.m_Components.ToArray())
            {
                if (go.activeInHierarchy != active) return;
                if (active) Activate(c);
                else { Disable(c); (c as MonoBehaviour)?.StopAllCoroutines(); }
            }
            foreach (Transform child in go.transform.m_Children.ToArray())
                if (child.m_GameObject.m_ActiveSelf) ActivationChanged(child.m_GameObject, active);
        }

        internal static void SetEnabled(Behaviour b, bool value)
        {
            if (b.m_Enabled == value) return;
            b.m_Enabled = value;
            if (b.m_Destroyed || !b.m_Awoken || !b.m_GameObject.activeInHierarchy) return;
            if (value) { if (!b.m_OnEnableCalled) Enable(b, MessagesOf(b.GetType())); }
            else Disable(b);
        }

        static void RunStarts()
        {
            List<Component> list = s_PendingStart;
            s_PendingStart = new List<Component>();
            foreach (Component c in list)
            {
                if (c.m_Destroyed || c.m_Started || !c.m_OnEnableCalled) continue;
                c.m_Started = true;
                Send(c, MessagesOf(c.GetType()).Start);
            }
        }

        static void ForEachRunning(Func<Messages, MethodInfo> pick)
        {
            for (int i = 0, n = s_Updatables.Count; i < n; i++)
            {
                Component c = s_Updatables[i];
                if (!c.m_Destroyed && c.m_Started && c.m_OnEnableCalled) Send(c, pick(MessagesOf(c.GetType())));
            }
        }

        static void RunInvokes()
        {
            foreach (Invocation inv in Invokes.ToArray())
            {
                if (inv.Owner.m_Destroyed) { Invokes.Remove(inv); continue; }
                if (Time.s_Time < inv.Due - 1e-6 || !Invokes.Contains(inv)) continue;
                if (inv.Rate > 0f) inv.Due += inv.Rate; else Invokes.Remove(inv);
                Send(inv.Owner, inv.Owner.FindMethod(inv.Method));
            }
        }

        // ---- destroy ----
        internal static void QueueDestroy(Object obj, float delay)
        {
            if (obj == null) return;
            s_Destroy.Add((obj, delay > 0f ? Time.s_Time + delay : double.MinValue));
        }

        static void RunDestroys()
        {
            foreach (var d in s_Destroy.ToArray())
                if (d.due <= Time.s_Time + 1e-6) { s_Destroy.Remove(d); DestroyNow(d.obj); }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go: DestroyGameObject(go); break;
                case Transform t: Debug.LogError("Can't destroy Transform component of '" + t.name + "'."); break;
                case Component c:
                    Disable(c);
                    (c as MonoBehaviour)?.StopAllCoroutines();
                    if (c.m_Awoken) Send(c, MessagesOf(c.GetType()).OnDestroy);
                    c.m_GameObject.m_Components.Remove(c);
                    c.m_Destroyed = true;
                    Invokes.RemoveAll(i => i.Owner == (object)c);
                    break;
                case ScriptableObject so:
                    SendAssetMessage(so, "OnDisable");
                    SendAssetMessage(so, "OnDestroy");
                    so.m_Destroyed = true;
                    break;
                default: obj.m_Destroyed = true; break;
            }
        }

        static void DestroyGameObject(GameObject go)
        {
            if (go.activeInHierarchy) { go.m_ActiveSelf = false; ActivationChanged(go, false); }
            var all = new List<GameObject>();
            Collect(go, all);
            foreach (GameObject g in all)
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.m_Awoken && !c.m_Destroyed) Send(c, MessagesOf(c.GetType()).OnDestroy);
                    c.m_Destroyed = true;
                }
            foreach (GameObject g in all) { g.m_Destroyed = true; Invokes.RemoveAll(i => i.Owner.m_GameObject == (object)g); }
            go.transform.m_Parent?.m_Children.Remove(go.transform);
        }

        static void Collect(GameObject go, List<GameObject> all)
        {
            all.Add(go);
            foreach (Transform t in go.transform.m_Children) Collect(t.m_GameObject, all);
        }
    }

    // Runs continuations posted from any thread on the main thread when the frame pumps it.
    sealed class MainThreadContext : SynchronizationContext
    {
        readonly Queue<(SendOrPostCallback cb, object state)> m_Queue = new Queue<(SendOrPostCallback, object)>();
        internal int MainThread;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock (m_Queue) m_Queue.Enqueue((d, state));
        }

        public override void Send(SendOrPostCallback d, object state)
        {
            if (Thread.CurrentThread.ManagedThreadId == MainThread) { d(state); return; }
            using (var done = new ManualResetEventSlim())
            {
                Post(s => { try { d(s); } finally { done.Set(); } }, state);
                done.Wait();
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        internal void Pump()
        {
            int n;
            lock (m_Queue) n = m_Queue.Count;
            for (int i = 0; i < n; i++)
            {
                (SendOrPostCallback cb, object state) item;
                lock (m_Queue) item = m_Queue.Dequeue();
                try { item.cb(item.state); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal void Clear() { lock (m_Queue) m_Queue.Clear(); }
    }
}
