// Stand-in for the Unity engine (not the real engine): Instantiate's copy, a serialized-field clone that remaps references inside the cloned hierarchy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Events;

namespace UnityEngine
{
    internal static class Cloner
    {
        static readonly Assembly s_Engine = typeof(Object).Assembly;
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        static readonly HashSet<Type> s_CoreTypes = new HashSet<Type>
            { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(ScriptableObject) };

        internal static Object Clone(Object original, Transform parent, bool worldStays, (Vector3 pos, Quaternion rot)? pose)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.m_GameObject;
            if (source == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject root = Shell(source, map, pairs);
            root.m_Name = source.m_Name + "(Clone)";
            foreach (var (from, to) in pairs)
            {
                if (from is Transform t) { t.CopyPoseTo((Transform)to); continue; }
                if (from is Behaviour b) ((Behaviour)to).m_Enabled = b.m_Enabled;
                CopyFields(from, to, from.GetType(), map, 0);
            }

            Transform rt = root.transform, st = source.transform;
            if (parent != null)
            {
                rt.m_Parent = parent;
                parent.m_Children.Add(rt);
                if (worldStays) { rt.rotation = st.rotation; rt.position = st.position; }
            }
            else { rt.localRotation = st.rotation; rt.localPosition = st.position; }
            if (pose != null) { rt.rotation = pose.Value.rot; rt.position = pose.Value.pos; }

            if (root.activeInHierarchy) PlayerLoop.ActivationChanged(root, true);
            return map[original];
        }

        // Creates the clone's objects and components (no fields yet) and maps every original to its copy.
        static GameObject Shell(GameObject src, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var go = new GameObject(src.m_Name) { m_ActiveSelf = src.m_ActiveSelf, tag = src.tag, layer = src.layer };
            if (src.transform is RectTransform) go.transform.SwapToRect();
            map[src] = go;
            foreach (Component c in src.m_Components)
            {
                Component copy = c is Transform ? go.transform : (Component)Activator.CreateInstance(c.GetType(), true);
                if (!(c is Transform)) { copy.m_GameObject = go; go.m_Components.Add(copy); }
                map[c] = copy;
                pairs.Add((c, copy));
            }
            foreach (Transform child in src.transform.m_Children)
            {
                GameObject cc = Shell(child.m_GameObject, map, pairs);
                cc.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(cc.transform);
            }
            return go;
        }

        // ScriptableObjects and other assets: a copy of the serialized fields, with the serialization callbacks.
        static Object CloneAsset(Object original)
        {
            Type type = original.GetType();
            (original as ISerializationCallbackReceiver)?.OnBeforeSerialize();
            Object copy;
            try { copy = (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException) { copy = (Object)RuntimeHelpers.GetUninitializedObject(type); copy.m_InstanceID = Object.NewInstanceID(); }
            CopyFields(original, copy, type, new Dictionary<Object, Object>(), 0);
            copy.m_Name = original.m_Name + "(Clone)";
            (copy as ISerializationCallbackReceiver)?.OnAfterDeserialize();
            if (copy is ScriptableObject)
            {
                PlayerLoop.SendAssetMessage(copy, "Awake");
                PlayerLoop.SendAssetMessage(copy, "OnEnable");
            }
            return copy;
        }

        // Project types copy what Unity serializes; the stand-in's own types copy all their fields.
        static void CopyFields(object from, object to, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                if (s_CoreTypes.Contains(t)) continue;
                bool engine = t.Assembly == s_Engine;
                foreach (FieldInfo f in t.GetFields(Fields))
                {
                    if (f.IsLiteral || (f.IsInitOnly && !engine && !t.IsValueType)) continue;
                    if (!engine && !Serialized(f)) continue;
                    f.SetValue(to, Copy(f.GetValue(from), map, depth, engine));
                }
            }
        }

        static bool Serialized(FieldInfo f)
            => !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && SerializableType(f.FieldType, true);

        static bool SerializableType(Type t, bool allowList)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return allowList && t.GetArrayRank() == 1 && SerializableType(t.GetElementType(), false);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return allowList && SerializableType(t.GetGenericArguments()[0], false);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsAbstract || t.IsInterface || (t.Namespace ?? "").StartsWith("System")) return false;
            return t.Assembly == s_Engine || t.IsSerializable;
        }

        static object Copy(object value, Dictionary<Object, Object> map, int depth, bool engine)
        {
            switch (value)
            {
                // A null field stays null in the copy; Unity's serializer does not keep null for
                // serializable custom classes and gives such a field a new default instance.
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object r) ? r : o;
                case string _: return value;
                case Delegate _: return null;
                case UnityEventBase _: return Activator.CreateInstance(value.GetType(), true);
            }
            Type t = value.GetType();
            if (t.IsPrimitive || t.IsEnum || depth > 8) return t.IsValueType ? value : null;
            if (value is Array a)
            {
                var copy = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) copy.SetValue(Copy(a.GetValue(i), map, depth + 1, engine), i);
                return copy;
            }
            if (value is IList list && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(t);
                foreach (object item in list) copy.Add(Copy(item, map, depth + 1, engine));
                return copy;
            }
            if (value is IDictionary dict && t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                var copy = (IDictionary)Activator.CreateInstance(t);
                foreach (DictionaryEntry e in dict) copy[e.Key] = Copy(e.Value, map, depth + 1, engine);
                return copy;
            }
            if (t.IsValueType)
            {
                object box = RuntimeHelpers.GetObjectValue(value);
                CopyFields(value, box, t, map, depth + 1);
                return box;
            }
            if (!SerializableType(t, false)) return engine ? value : null;
            object obj;
            try { obj = Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { obj = RuntimeHelpers.GetUninitializedObject(t); }
            CopyFields(value, obj, t, map, depth + 1);
            return obj;
        }
    }
}
