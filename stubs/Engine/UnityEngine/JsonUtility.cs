// Stand-in for Unity's JsonUtility: Unity's field rules (public and [SerializeField] fields of the object
// and of [Serializable] types, arrays and List<T>, enums as numbers) over Newtonsoft.Json's reader and writer.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class JsonUtility
    {
        // Unity stops nesting at this depth; it also ends the loop a class holding its own type would make.
        const int MaxDepth = 10;
        static readonly Dictionary<Type, FieldInfo[]> Fields = new Dictionary<Type, FieldInfo[]>();

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture) { NewLine = "\n" };
            using (JsonTextWriter w = new JsonTextWriter(sw))
            {
                w.Formatting = prettyPrint ? Formatting.Indented : Formatting.None;
                w.Indentation = 4;
                WriteObject(w, obj, obj.GetType(), 0);
            }
            return sw.ToString();
        }

        public static T FromJson<T>(string json)
        {
            if (string.IsNullOrEmpty(json)) return default(T);
            JToken root;
            try
            {
                using (JsonTextReader r = new JsonTextReader(new StringReader(json)) { DateParseHandling = DateParseHandling.None })
                {
                    root = JToken.ReadFrom(r);
                    while (r.Read())
                        if (r.TokenType != JsonToken.Comment) throw new JsonReaderException("Unexpected text after the end of the JSON value.");
                }
            }
            catch (JsonReaderException e)
            {
                throw new ArgumentException("JSON parse error: " + e.Message, e);
            }
            JObject obj = root as JObject;
            if (obj == null) throw new ArgumentException("JSON must represent an object type.");
            // T is not checked here, unlike Unity, which throws when asked to create a new
            // MonoBehaviour or ScriptableObject from JSON.
            return (T)Fill(New(typeof(T)), obj);
        }

        static void WriteObject(JsonWriter w, object obj, Type type, int depth)
        {
            w.WriteStartObject();
            if (depth <= MaxDepth)
                foreach (FieldInfo f in FieldsOf(type))
                {
                    w.WritePropertyName(f.Name);
                    WriteValue(w, f.GetValue(obj), f.FieldType, depth + 1);
                }
            w.WriteEndObject();
        }

        static void WriteValue(JsonWriter w, object v, Type t, int depth)
        {
            Type e = ElementOf(t);
            if (e != null)
            {
                // A null array is written empty, as Unity has no null arrays.
                w.WriteStartArray();
                if (v != null)
                    foreach (object item in (IList)v) WriteValue(w, item, e, depth);
                w.WriteEndArray();
            }
            else if (t == typeof(string)) w.WriteValue((string)v ?? "");
            else if (t.IsEnum) w.WriteValue(Convert.ChangeType(v, Enum.GetUnderlyingType(t), CultureInfo.InvariantCulture));
            else if (t.IsPrimitive) w.WriteValue(v);
            // A null object is written as a fresh one, as Unity has no null serialised objects.
            else WriteObject(w, v ?? New(t), t, depth);
        }

        static object Fill(object target, JObject obj)
        {
            foreach (FieldInfo f in FieldsOf(target.GetType()))
            {
                JToken tok;
                // A missing key keeps the value the constructor gave the field.
                if (!obj.TryGetValue(f.Name, out tok)) continue;
                try { f.SetValue(target, Read(tok, f.FieldType, f.GetValue(target))); }
                catch (Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException || e is ArgumentException)
                {
                    // A value of the wrong kind leaves the field as it was.
                }
            }
            return target;
        }

        static object Read(JToken tok, Type t, object existing)
        {
            if (tok.Type == JTokenType.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
            Type e = ElementOf(t);
            if (e != null)
            {
                JArray arr = (JArray)tok;
                IList list = t.IsArray ? (IList)Array.CreateInstance(e, arr.Count) : (IList)Activator.CreateInstance(t);
                for (int i = 0; i < arr.Count; i++)
                {
                    // Arrays hold no nulls in Unity: a null becomes an empty string or a fresh object.
                    object v = Read(arr[i], e, null) ?? (e == typeof(string) ? "" : New(e));
                    if (t.IsArray) list[i] = v;
                    else list.Add(v);
                }
                return list;
            }
            if (t.IsPrimitive || t.IsEnum || t == typeof(string))
            {
                object v = ((JValue)tok).Value;
                if (t == typeof(string)) return Convert.ToString(v, CultureInfo.InvariantCulture);
                if (t.IsEnum) return v is string ? Enum.Parse(t, (string)v) : Enum.ToObject(t, Convert.ToInt64(v, CultureInfo.InvariantCulture));
                return Convert.ChangeType(v, t, CultureInfo.InvariantCulture);
            }
            return Fill(existing ?? New(t), (JObject)tok);
        }

        static object New(Type t)
        {
            if (t.IsValueType || t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null)
                return Activator.CreateInstance(t, true);
            return RuntimeHelpers.GetUninitializedObject(t);
        }

        // The fields Unity serialises, base class first; the engine's own base classes hold none.
        static FieldInfo[] FieldsOf(Type type)
        {
            lock (Fields)
            {
                FieldInfo[] found;
                if (Fields.TryGetValue(type, out found)) return found;
                List<Type> chain = new List<Type>();
                for (Type t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                {
                    if (t != type && t.Namespace == "UnityEngine") break;
                    chain.Insert(0, t);
                }
                List<FieldInfo> list = new List<FieldInfo>();
                foreach (Type t in chain)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if ((f.IsPublic || f.IsDefined(typeof(SerializeField), false)) && !f.IsInitOnly && !f.IsDefined(typeof(NonSerializedAttribute), false) && Serializable(f.FieldType))
                            list.Add(f);
                found = list.ToArray();
                Fields[type] = found;
                return found;
            }
        }

        static bool Serializable(Type t)
        {
            Type e = ElementOf(t);
            if (e != null) return ElementOf(e) == null && Serializable(e);
            if (t == typeof(string) || t.IsEnum) return true;
            if (t.IsPrimitive) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            if (t.IsArray || t.IsGenericType || t.IsAbstract || t.IsInterface || t.IsPointer || t.IsSubclassOf(typeof(Delegate))
                || typeof(Object).IsAssignableFrom(t) || t.Assembly == typeof(object).Assembly)
                return false;
            // The engine's structs (vectors, quaternions, colours) count as serialisable.
            return t.IsDefined(typeof(SerializableAttribute), false) || (t.IsValueType && t.Namespace == "UnityEngine");
        }

        static Type ElementOf(Type t)
        {
            if (t.IsArray) return t.GetArrayRank() == 1 ? t.GetElementType() : null;
            return t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>) ? t.GetGenericArguments()[0] : null;
        }
    }
}
