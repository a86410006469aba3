// Stand-in for the Unity engine (not the real engine): Component, Behaviour and MonoBehaviour (coroutines, Invoke).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;
        // Lifecycle state kept by the player loop (any Component subclass may declare the messages).
        internal bool m_Awoken, m_OnEnableCalled, m_Started;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) => m_GameObject.GetComponentsInChildren(includeInactive, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;

        public bool enabled
        {
            get => m_Enabled;
            set => PlayerLoop.SetEnabled(this, value);
        }

        public bool isActiveAndEnabled => m_OnEnableCalled && !m_Destroyed;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> m_Coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine) => Coroutine.Start(this, routine, null);

        public Coroutine StartCoroutine(string methodName, object value = null)
        {
            MethodInfo m = FindMethod(methodName);
            object[] args = m != null && m.GetParameters().Length == 1 ? new[] { value } : null;
            return m == null ? null : Coroutine.Start(this, (IEnumerator)m.Invoke(this, args), methodName);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();
        public void StopCoroutine(IEnumerator routine) => m_Coroutines.Find(c => c.m_Root == routine)?.Stop();
        public void StopCoroutine(string methodName)
        {
            foreach (Coroutine c in m_Coroutines.ToArray()) if (c.m_Method == methodName) c.Stop();
        }
        public void StopAllCoroutines()
        {
            foreach (Coroutine c in m_Coroutines.ToArray()) c.Stop();
        }

        // ---- Invoke: calls a method by name after a delay (scaled time), optionally repeating ----
        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, 0f);
        /// <summary>
        /// Any repeatRate is accepted here, including the zero that Invoke passes, whereas Unity's
        /// InvokeRepeating throws when the repeat rate is zero or less.
        /// </summary>
        public void InvokeRepeating(string methodName, float time, float repeatRate)
            => PlayerLoop.Invokes.Add(new PlayerLoop.Invocation { Owner = this, Method = methodName, Due = Time.s_Time + time, Rate = repeatRate });
        public void CancelInvoke() => PlayerLoop.Invokes.RemoveAll(i => i.Owner == (object)this);
        public void CancelInvoke(string methodName) => PlayerLoop.Invokes.RemoveAll(i => i.Owner == (object)this && i.Method == methodName);
        public bool IsInvoking() => PlayerLoop.Invokes.Exists(i => i.Owner == (object)this);
        public bool IsInvoking(string methodName) => PlayerLoop.Invokes.Exists(i => i.Owner == (object)this && i.Method == methodName);

        internal MethodInfo FindMethod(string name)
        {
            for (Type t = GetType(); t != null; t = t.BaseType)
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.GetParameters().Length <= 1) return m;
            }
            Debug.LogError("Method " + name + " not found on " + GetType().Name);
            return null;
        }

        public static void print(object message) => Debug.Log(message);
    }
}
