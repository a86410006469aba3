// Stand-in for the Unity engine (not the real engine): UnityEngine.SceneManagement over scenes registered by name through EngineHost.RegisterScene.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed class SceneData
    {
        static int s_NextHandle;
        public readonly int Handle = ++s_NextHandle;
        public string Name;
        public bool Loaded;
    }

    public struct Scene : IEquatable<Scene>
    {
        readonly SceneData m_Data;
        internal Scene(SceneData data) { m_Data = data; }

        public int handle => m_Data?.Handle ?? 0;
        public string name => m_Data?.Name;
        public bool isLoaded => m_Data != null && m_Data.Loaded;
        public bool IsValid() => m_Data != null;

        public GameObject[] GetRootGameObjects()
        {
            var list = new List<GameObject>();
            GetRootGameObjects(list);
            return list.ToArray();
        }

        public void GetRootGameObjects(List<GameObject> rootGameObjects)
        {
            rootGameObjects.Clear();
            foreach (GameObject go in PlayerLoop.GameObjects)
                if (!go.m_Destroyed && go.transform.m_Parent == null && go.m_Scene == m_Data) rootGameObjects.Add(go);
        }

        public bool Equals(Scene other) => m_Data == other.m_Data;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.m_Data == b.m_Data;
        public static bool operator !=(Scene a, Scene b) => a.m_Data != b.m_Data;
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<string, Action> s_Builders = new Dictionary<string, Action>();
        static readonly List<SceneData> s_Loaded = new List<SceneData>();
        static readonly List<PendingOp> s_Ops = new List<PendingOp>();
        static SceneData s_Active, s_Building, s_DontDestroy;

        sealed class PendingOp { public AsyncOperation Op; public string Name; public LoadSceneMode Mode; public SceneData Unload; public int Frame; }

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        internal static SceneData DontDestroyScene => s_DontDestroy ??= new SceneData { Name = "DontDestroyOnLoad", Loaded = true };

        // The scene a new root object joins: the one being built, else the active one (an "Untitled" scene at first).
        internal static SceneData SceneForNewObjects()
        {
            if (s_Building != null) return s_Building;
            if (s_Active == null) s_Loaded.Add(s_Active = new SceneData { Name = "Untitled", Loaded = true });
            return s_Active;
        }

        public static int sceneCount { get { SceneForNewObjects(); return s_Loaded.Count; } }
        public static Scene GetSceneAt(int index) { SceneForNewObjects(); return new Scene(s_Loaded[index]); }
        public static Scene GetActiveScene() { SceneForNewObjects(); return new Scene(s_Active); }

        public static Scene GetSceneByName(string name)
        {
            // Only an exact name is matched here; Unity also accepts the scene's path.
            foreach (SceneData s in s_Loaded) if (s.Name == name) return new Scene(s);
            return default;
        }

        public static bool SetActiveScene(Scene scene)
        {
            SceneData s = s_Loaded.Find(d => d.Handle == scene.handle);
            if (s == null || !s.Loaded) return false;
            SceneData old = s_Active;
            s_Active = s;
            if (old != s) activeSceneChanged?.Invoke(new Scene(old), scene);
            return true;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData s = s_Loaded.Find(d => d.Handle == scene.handle);
            // A child object is ignored silently here; Unity throws an ArgumentException, because
            // only root objects can be moved.
            if (s != null && go.transform.m_Parent == null) go.m_Scene = s;
        }

        // Loads at once when called outside a frame (by the host), else at the start of the next frame.
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            // Unity never loads inside the LoadScene call itself; it finishes the load during the
            // next frame, whether or not a frame is running.
            if (LoadSceneAsync(sceneName, mode) != null && !PlayerLoop.InFrame) ProcessOps(true);
        }

        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (!s_Builders.ContainsKey(sceneName))
            {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been registered (EngineHost.RegisterScene).");
                return null;
            }
            var op = new AsyncOperation();
            s_Ops.Add(new PendingOp { Op = op, Name = sceneName, Mode = mode, Frame = Time.frameCount });
            return op;
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        public static AsyncOperation UnloadSceneAsync(Scene scene)
        {
            SceneData s = s_Loaded.Find(d => d.Handle == scene.handle);
            if (s == null || s_Loaded.Count < 2)
            {
                Debug.LogError("Unloading the scene '" + scene.name + "' is not possible (not loaded, or the last loaded scene).");
                return null;
            }
            var op = new AsyncOperation();
            s_Ops.Add(new PendingOp { Op = op, Unload = s, Frame = Time.frameCount });
            return op;
        }

        // Runs the queued operations made before this frame, in order; a load held by allowSceneActivation blocks the rest.
        internal static void ProcessOps(bool now)
        {
            while (s_Ops.Count > 0)
            {
                PendingOp p = s_Ops[0];
                if (!now && p.Frame >= Time.frameCount) return;
                if (p.Unload == null && !p.Op.allowSceneActivation) { p.Op.m_Progress = 0.9f; return; }
                s_Ops.RemoveAt(0);
                if (p.Unload != null) Unload(p.Unload);
                else Load(p.Name, p.Mode);
                p.Op.Complete();
            }
        }

        static void Load(string name, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
                foreach (SceneData s in s_Loaded.ToArray()) Unload(s);
            var data = new SceneData { Name = name, Loaded = true };
            s_Loaded.Add(data);
            if (mode == LoadSceneMode.Single || s_Active == null) s_Active = data;
            SceneData outer = s_Building;
            s_Building = data;
            PlayerLoop.BeginDefer();
            try { s_Builders[name](); }
            catch (Exception ex) { Debug.LogException(ex); }
            finally { s_Building = outer; }
            PlayerLoop.EndDefer();
            sceneLoaded?.Invoke(new Scene(data), mode);
        }

        static void Unload(SceneData s)
        {
            foreach (GameObject go in new Scene(s).GetRootGameObjects()) PlayerLoop.DestroyNow(go);
            s.Loaded = false;
            s_Loaded.Remove(s);
            if (s_Active == s) s_Active = s_Loaded.Count > 0 ? s_Loaded[0] : null;
            sceneUnloaded?.Invoke(new Scene(s));
        }

        internal static void Reset()
        {
            s_Builders.Clear();
            s_Loaded.Clear();
            s_Ops.Clear();
            s_Active = s_Building = s_DontDestroy = null;
            sceneLoaded = null;
            sceneUnloaded = null;
            activeSceneChanged = null;
        }
    }
}
