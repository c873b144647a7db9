// Stand-in for the Unity engine (UnityEngine): objects, components, transforms, keys and a frame
// loop that the host drives, so the plug-in can run outside the game. It is not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift, RightShift, LeftControl, RightControl, LeftAlt, RightAlt
    }

    public enum FindObjectsSortMode { None }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }

    public class Sprite : Object
    {
    }

    public class Object
    {
        private static int s_nextId;
        private readonly int m_id = ++s_nextId;

        public virtual string name { get; set; }

        public int GetInstanceID() => m_id;

        /// <summary>Every live component of the type.</summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Engine.s_live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Adds a live component and calls its private Awake, as Unity does.</summary>
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            m_components.Add(c);
            Engine.s_live.Add(c);
            Engine.Call(c, "Awake");
            return c;
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();
    }

    public class Transform
    {
        public Vector3 position;
        public Vector3 eulerAngles;
        public Transform parent;
        public GameObject gameObject;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        /// <summary>This object's component, else the nearest parent's.</summary>
        public T GetComponentInParent<T>() where T : class
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) { return c; }
            }
            return null;
        }
    }

    public class MonoBehaviour : Component
    {
        internal readonly List<IEnumerator> m_routines = new List<IEnumerator>();

        public void StartCoroutine(IEnumerator routine) => m_routines.Add(routine);
    }

    /// <summary>The engine's frame loop, driven by the host.</summary>
    public static class Engine
    {
        internal static readonly List<Component> s_live = new List<Component>();

        /// <summary>Drops every object, as loading a new scene does.</summary>
        public static void Reset() => s_live.Clear();

        public static bool Running => s_live.OfType<MonoBehaviour>().Any(b => b.m_routines.Count > 0);

        /// <summary>One frame: every behaviour's Update, then one step of each running coroutine.</summary>
        public static void Frame()
        {
            var behaviours = s_live.OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours) { Call(b, "Update"); }
            foreach (var b in behaviours) { b.m_routines.RemoveAll(r => !r.MoveNext()); }
        }

        internal static void Call(object target, string method)
        {
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(target, null);
        }
    }
}
