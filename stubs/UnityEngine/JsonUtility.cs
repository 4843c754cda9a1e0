// Stand-in for the Unity engine: JsonUtility with Unity's rules, handed on to System.Text.Json.
using System;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
    /// <summary>
    /// Public instance fields of serializable types only, never properties; read-only fields and
    /// delegates are left out.
    /// </summary>
    public static class JsonUtility
    {
        static readonly JsonSerializerOptions Compact = Options(false), Pretty = Options(true);

        static JsonSerializerOptions Options(bool indented) => new JsonSerializerOptions
        {
            IncludeFields = true,
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            WriteIndented = indented,
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
            TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } },
        };

        static void FieldsOnly(JsonTypeInfo info)
        {
            if (info.Kind != JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
                if (!(info.Properties[i].AttributeProvider is FieldInfo f) || f.IsInitOnly || !Serializable(f.FieldType))
                    info.Properties.RemoveAt(i);
        }

        // Primitive, enum, string and [Serializable] types, and arrays of them; never delegates.
        static bool Serializable(Type t) => t.IsArray ? Serializable(t.GetElementType())
            : t.IsPrimitive || t.IsEnum || t == typeof(string)
              || (t.Attributes & TypeAttributes.Serializable) != 0 && !typeof(Delegate).IsAssignableFrom(t);

        public static string ToJson(object obj) => ToJson(obj, false);
        public static string ToJson(object obj, bool prettyPrint) =>
            obj == null ? "" : JsonSerializer.Serialize(obj, obj.GetType(), prettyPrint ? Pretty : Compact);
        public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, Compact);
    }
}
