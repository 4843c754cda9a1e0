// Stand-in for the Unity engine: objects, game objects, components, transforms, Application, Debug and inspector attributes.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        bool destroyed;
        public string name { get; set; }

        /// <summary>Destroys at once; Unity defers to the end of the frame, which no caller here relies on.</summary>
        public static void Destroy(Object obj) { obj?.OnDestroy(); }
        public static void DestroyImmediate(Object obj) { obj?.OnDestroy(); }
        internal virtual void OnDestroy() { destroyed = true; }

        // A destroyed object compares equal to null, as in Unity.
        static bool IsNull(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && IsNull(this);
        public override int GetHashCode() => base.GetHashCode();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
    }

    public class MonoBehaviour : Component { }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        /// <summary>Creates the component and calls its Awake, as Unity does for an active object.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this, name = name };
            components.Add(c);
            if (c is Rigidbody body) UnityEngine.Physics.bodies.Add(body);
            // Awake runs at once even when the object has been deactivated, and OnEnable and Start
            // are never called. Unity holds Awake back on an inactive object and calls OnEnable
            // after Awake.
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)?.Invoke(c, null);
            return c;
        }

        internal T GetComponent<T>() where T : Component
        {
            foreach (Component c in components) if (c is T t && c) return t;
            return null;
        }

        /// <summary>
        /// Only the flag is stored. Unity also calls OnEnable or OnDisable on the object's
        /// behaviours when the state changes.
        /// </summary>
        public void SetActive(bool value) { activeSelf = value; }

        internal bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Calls a message such as OnCollisionEnter on every MonoBehaviour that declares it, by name.</summary>
        internal void SendMessage(string method, object arg)
        {
            foreach (Component c in components.ToArray())
                if (c is MonoBehaviour && c)
                    c.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, new[] { arg });
        }

        internal override void OnDestroy()
        {
            base.OnDestroy();
            foreach (Component c in components) c.OnDestroy();
            foreach (Transform child in transform.children.ToArray()) child.gameObject.OnDestroy();
        }
    }

    public sealed class Transform : Component
    {
        internal Transform parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;

        public Vector3 position
        {
            // Parent scale never enters the result, unlike Unity, whose world position also
            // applies the parents' scale.
            get => parent == null ? localPosition : parent.position + parent.rotation * localPosition;
            set => localPosition = parent == null ? value : Quaternion.Inverse(parent.rotation) * (value - parent.position);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 p = position;
            Quaternion r = rotation;
            parent?.children.Remove(this);
            parent = newParent;
            parent?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
    }

    /// <summary>Paths and flags as in play mode in the editor; tests and the start may point them elsewhere.</summary>
    public static class Application
    {
        public static string dataPath = Path.Combine(Directory.GetCurrentDirectory(), "Assets");
        public static string persistentDataPath = Path.Combine(Directory.GetCurrentDirectory(), "PersistentData");
        public static bool isEditor = true;
        public static bool isPlaying => true;
        public static string unityVersion => "stand-in";
        public static string version => "1.0";
        /// <summary>These machines have no desktop, so the URL is written to the console.</summary>
        public static void OpenURL(string url) { Console.WriteLine("OpenURL: " + url); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine(message); }
        public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HideInInspectorAttribute : Attribute { }
}
