// Stand-in for the Unity engine (not the real engine): UnityEngine.JsonUtility, Unity's field serializer to and from JSON.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace UnityEngine
{
    // Serialized: public and [SerializeField] instance fields (not readonly, not [NonSerialized]), base classes first,
    // in declaration order, of primitive, string, enum (as int), [Serializable] class/struct, T[] / List<T> of those,
    // or UnityEngine.Object (as {"instanceID":n}). Properties, Dictionary, DateTime and other System types are skipped.
    public static class JsonUtility
    {
        const int k_MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> s_Fields = new ConcurrentDictionary<Type, FieldInfo[]>();

        // Set by the asset loader while it fills an asset: an Object field given as a string names another asset.
        [ThreadStatic] internal static Func<string, Type, Object> ReferenceResolver;

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var stream = new MemoryStream();
            var options = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var writer = new Utf8JsonWriter(stream, options))
                WriteObject(writer, obj, 0);
            return Encoding.UTF8.GetString(stream.ToArray());
        }

        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return type.IsValueType ? Activator.CreateInstance(type) : null;
            if (typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            object obj = Create(type);
            using (JsonDocument doc = Parse(json))
                ReadInto(doc.RootElement, obj, 0);
            return obj;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using (JsonDocument doc = Parse(json))
                ReadInto(doc.RootElement, objectToOverwrite, 0);
        }

        static JsonDocument Parse(string json)
        {
            try { return JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip }); }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        // ---- fields ----

        static FieldInfo[] Fields(Type type) => s_Fields.GetOrAdd(type, t =>
        {
            var chain = new List<Type>();
            for (Type b = t; b != null && b != typeof(object) && b != typeof(ValueType) && !IsEngineObjectBase(b); b = b.BaseType)
                chain.Insert(0, b);
            return chain.SelectMany(c => c.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .OrderBy(f => f.MetadataToken))
                .Where(f => !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), true))
                            && IsSerializable(f.FieldType, true))
                .ToArray();
        });

        // Object, Component, Behaviour, MonoBehaviour, ScriptableObject: their own state is not serialized data.
        static bool IsEngineObjectBase(Type t) =>
            t.Assembly == typeof(Object).Assembly && t.Namespace == "UnityEngine" && typeof(Object).IsAssignableFrom(t);

        static bool IsSerializable(Type t, bool allowCollection)
        {
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t)) return true;
            Type element = ElementType(t);
            if (element != null) return allowCollection && IsSerializable(element, false);
            if (t.IsArray || t.IsAbstract || t.IsInterface || t.IsPointer || t.ContainsGenericParameters) return false;
            if (t.Assembly == typeof(object).Assembly || (t.Namespace ?? "").StartsWith("System") || typeof(Delegate).IsAssignableFrom(t)) return false;
            return t.IsSerializable;
        }

        static Type ElementType(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return t.GetGenericArguments()[0];
            return null;
        }

        static object Create(Type t)
        {
            if (t.IsValueType) return Activator.CreateInstance(t);
            ConstructorInfo ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            return ctor != null ? ctor.Invoke(null) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
        }

        // ---- writing ----

        static void WriteObject(Utf8JsonWriter w, object obj, int depth)
        {
            if (obj is ISerializationCallbackReceiver receiver) receiver.OnBeforeSerialize();
            w.WriteStartObject();
            if (depth <= k_MaxDepth)
            {
                foreach (FieldInfo f in Fields(obj.GetType()))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.FieldType, f.GetValue(obj), depth);
                }
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, Type t, object v, int depth)
        {
            if (t.IsEnum) { Type u = Enum.GetUnderlyingType(t); WriteValue(w, u, Convert.ChangeType(v, u), depth); return; }
            switch (v)
            {
                case string s: w.WriteStringValue(s); return;
                case bool b: w.WriteBooleanValue(b); return;
                case float f when float.IsFinite(f): w.WriteNumberValue(f); return;
                case double d when double.IsFinite(d): w.WriteNumberValue(d); return;
                case float f: w.WriteStringValue(f.ToString(System.Globalization.CultureInfo.InvariantCulture)); return;
                case double d: w.WriteStringValue(d.ToString(System.Globalization.CultureInfo.InvariantCulture)); return;
                case ulong ul: w.WriteNumberValue(ul); return;
                case char c: w.WriteNumberValue(c); return;
            }
            if (t == typeof(string)) { w.WriteStringValue(""); return; }
            if (t.IsPrimitive) { w.WriteNumberValue(Convert.ToInt64(v)); return; }
            if (typeof(Object).IsAssignableFrom(t))
            {
                w.WriteStartObject();
                w.WriteNumber("instanceID", v is Object o && o != null ? o.GetInstanceID() : 0);
                w.WriteEndObject();
                return;
            }
            Type element = ElementType(t);
            if (element != null)
            {
                w.WriteStartArray();
                if (v != null)
                    foreach (object item in (IList)v)
                        WriteValue(w, element, item, depth + 1);
                w.WriteEndArray();
                return;
            }
            WriteObject(w, v ?? Create(t), depth + 1);
        }

        // ---- reading ----

        static void ReadInto(JsonElement e, object obj, int depth)
        {
            if (e.ValueKind != JsonValueKind.Object)
            {
                if (depth == 0) throw new ArgumentException("JSON must represent an object type.");
                return;
            }
            if (depth <= k_MaxDepth)
            {
                foreach (FieldInfo f in Fields(obj.GetType()))
                    if (e.TryGetProperty(f.Name, out JsonElement value))
                        f.SetValue(obj, ReadValue(value, f.FieldType, f.GetValue(obj), depth));
            }
            if (obj is ISerializationCallbackReceiver receiver) receiver.OnAfterDeserialize();
        }

        // A value of the wrong JSON kind leaves the existing value in place.
        static object ReadValue(JsonElement e, Type t, object existing, int depth)
        {
            JsonValueKind kind = e.ValueKind;
            if (t == typeof(string)) return kind == JsonValueKind.String ? e.GetString() : existing;
            if (t == typeof(bool)) return kind == JsonValueKind.True || kind == JsonValueKind.False ? e.GetBoolean() : existing;
            if (t.IsEnum || t.IsPrimitive)
            {
                Type u = t.IsEnum ? Enum.GetUnderlyingType(t) : t;
                object number;
                if (kind == JsonValueKind.Number)
                    number = u == typeof(float) ? e.GetSingle() : u == typeof(double) ? e.GetDouble()
                           : u == typeof(ulong) ? e.GetUInt64() : (object)(e.TryGetInt64(out long l) ? l : (long)e.GetDouble());
                else if (kind == JsonValueKind.String && (u == typeof(float) || u == typeof(double)))
                    number = double.Parse(e.GetString(), System.Globalization.CultureInfo.InvariantCulture);
                else return existing;
                object converted = u == typeof(char) ? (char)Convert.ToUInt16(number) : Convert.ChangeType(number, u);
                return t.IsEnum ? Enum.ToObject(t, converted) : converted;
            }
            if (typeof(Object).IsAssignableFrom(t))
            {
                // Unity's JsonUtility does no lookup by name. In this stub, a string in an Object
                // field becomes null when no resolver is set, as in a direct FromJson or
                // FromJsonOverwrite call.
                if (kind == JsonValueKind.String) return ReferenceResolver?.Invoke(e.GetString(), t);
                if (kind == JsonValueKind.Null) return null;
                if (kind == JsonValueKind.Object && e.TryGetProperty("instanceID", out JsonElement id) && id.TryGetInt32(out int n) && n == 0) return null;
                return existing;
            }
            Type element = ElementType(t);
            if (element != null)
            {
                if (kind != JsonValueKind.Array) return existing;
                var items = new List<object>();
                foreach (JsonElement item in e.EnumerateArray())
                    items.Add(ReadValue(item, element, Default(element), depth + 1));
                IList list = t.IsArray ? Array.CreateInstance(element, items.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < items.Count; i++)
                    if (t.IsArray) list[i] = items[i]; else list.Add(items[i]);
                return list;
            }
            if (kind != JsonValueKind.Object) return existing;
            object target = existing ?? Create(t);
            ReadInto(e, target, depth + 1);
            return target;
        }

        static object Default(Type t) => t.IsValueType ? Activator.CreateInstance(t) : t == typeof(string) ? "" : null;
    }
}
