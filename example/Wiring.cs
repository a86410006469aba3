// The host's part: fills a component's scene references in code, as a scene file would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace Example
{
    public static class Wiring
    {
        /// <summary>Creates a GameObject under parent (inactive until the scene is built).</summary>
        public static GameObject Make(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            if (parent != null)
                go.transform.SetParent(parent, false);
            if (parent is RectTransform)
                go.AddComponent<RectTransform>(); // UI under a canvas is laid out in rects
            return go;
        }

        public static T Add<T>(string name, Transform parent = null, int depth = 2) where T : Component
        {
            var go = Make(name, parent);
            T component = go.GetComponent<T>() ?? go.AddComponent<T>();
            Fill(component, depth);
            return component;
        }

        /// <summary>
        /// Gives every empty serialised reference of target an object: a child holding the component it names,
        /// a data asset from assets/ (or an empty one), or a blank placeholder for art. Children are filled in turn
        /// down to depth.
        /// </summary>
        public static void Fill(Component target, int depth)
        {
            for (Type type = target.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!field.IsPublic && field.GetCustomAttribute<SerializeField>() == null || field.IsNotSerialized)
                        continue;
                    object value = field.GetValue(target);
                    if (value is UnityEngine.Object uo ? uo != null : value != null)
                        continue;
                    object made = MakeValue(field.FieldType, field.Name, target.transform, depth);
                    if (made != null)
                        field.SetValue(target, made);
                }
            }
        }

        static object MakeValue(Type type, string name, Transform parent, int depth)
        {
            if (type == typeof(GameObject))
                return Make(name, parent);
            if (type == typeof(TMPro.TMP_Text))
                type = typeof(TMPro.TextMeshProUGUI);
            if (typeof(Component).IsAssignableFrom(type))
            {
                if (type.IsAbstract || depth <= 0)
                    return null;
                var go = Make(name, parent);
                Component c = type == typeof(Transform) ? go.transform : go.GetComponent(type) ?? go.AddComponent(type);
                foreach (MonoBehaviour added in go.GetComponents<MonoBehaviour>()) // with the ones it requires
                    Fill(added, depth - 1);
                if (!(c is MonoBehaviour))
                    Fill(c, depth - 1);
                if (c is UnityEngine.UI.ScrollRect scroll) // its parts are properties, not fields
                {
                    scroll.viewport = Make("Viewport", go.transform).AddComponent<RectTransform>();
                    scroll.content = Make("Content", scroll.viewport).AddComponent<RectTransform>();
                    scroll.verticalScrollbar = Make("Scrollbar", go.transform).AddComponent<UnityEngine.UI.Scrollbar>();
                }
                return c;
            }
            if (typeof(ScriptableObject).IsAssignableFrom(type))
                return type.IsAbstract ? null : Scenes.Asset(type, type.Name) ?? ScriptableObject.CreateInstance(type);
            if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                return Scenes.Asset(type, name);
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
                return Activator.CreateInstance(type);
            // Unity's serializer leaves no field of a serializable class (e.g. a UnityEvent) null.
            if (type.IsClass && type.IsSerializable && !type.IsAbstract && !(type.Namespace ?? "").StartsWith("System")
                && type.GetConstructor(Type.EmptyTypes) != null)
                return Activator.CreateInstance(type);
            return null;
        }
    }
}
