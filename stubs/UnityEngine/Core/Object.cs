// Stand-in for the Unity engine (not the real engine): UnityEngine.Object with fake-null, Instantiate, Destroy and object lookup.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        static int s_NextId;
        internal int m_InstanceID = ++s_NextId;
        internal bool m_Destroyed;
        internal string m_Name = "";

        internal static int NewInstanceID() => ++s_NextId;

        // Components share their GameObject's name.
        public string name
        {
            get => this is Component c && c.m_GameObject != null ? c.m_GameObject.m_Name : m_Name;
            set { if (this is Component c && c.m_GameObject != null) c.m_GameObject.m_Name = value; else m_Name = value; }
        }

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => (other == null || other is Object) && Compare(this, other as Object);
        public override string ToString() => name + " (" + GetType().FullName + ")";

        static bool Alive(Object o) => !o.m_Destroyed;

        static bool Compare(Object a, Object b)
        {
            bool aNull = (object)a == null, bNull = (object)b == null;
            if (aNull && bNull) return true;
            if (bNull) return !Alive(a);
            if (aNull) return !Alive(b);
            return a.m_InstanceID == b.m_InstanceID;
        }

        public static bool operator ==(Object x, Object y) => Compare(x, y);
        public static bool operator !=(Object x, Object y) => !Compare(x, y);
        public static implicit operator bool(Object exists) => !Compare(exists, null);

        // ---- Instantiate ----
        public static T Instantiate<T>(T original) where T : Object => (T)Cloner.Clone(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => (T)Cloner.Clone(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Cloner.Clone(original, null, false, (position, rotation));
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
            => (T)Cloner.Clone(original, parent, false, (position, rotation));
        public static Object Instantiate(Object original) => Cloner.Clone(original, null, false, null);

        // ---- Destroy ----
        public static void Destroy(Object obj, float t = 0f) => PlayerLoop.QueueDestroy(obj, t);
        /// <summary>
        /// allowDestroyingAssets is ignored here, so assets are destroyed as well; Unity refuses to
        /// destroy an asset unless it is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false) => PlayerLoop.DestroyNow(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.m_GameObject;
            if (go == null) return;
            // For a child object the root of its hierarchy is moved here; Unity works only on root
            // objects and just warns for a child.
            go.transform.root.m_GameObject.m_Scene = SceneManagement.SceneManager.DontDestroyScene;
        }

        // ---- Lookup (over the live GameObjects and their components) ----
        public static T FindObjectOfType<T>(bool includeInactive = false) where T : Object => (T)FindObjectOfType(typeof(T), includeInactive);
        public static T[] FindObjectsOfType<T>(bool includeInactive = false) where T : Object
        {
            var list = new List<T>();
            foreach (Object o in Find(typeof(T), includeInactive, false)) list.Add((T)o);
            return list.ToArray();
        }
        public static Object FindObjectOfType(Type type, bool includeInactive = false)
        {
            foreach (Object o in Find(type, includeInactive, true)) return o;
            return null;
        }
        public static Object[] FindObjectsOfType(Type type, bool includeInactive = false) => new List<Object>(Find(type, includeInactive, false)).ToArray();

        static IEnumerable<Object> Find(Type type, bool includeInactive, bool first)
        {
            foreach (GameObject go in PlayerLoop.GameObjects.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) { yield return go; continue; }
                foreach (Component c in go.m_Components.ToArray())
                    if (type.IsInstanceOfType(c)) yield return c;
            }
        }
    }
}
