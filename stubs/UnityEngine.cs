// Stand-in for Unity's UnityEngine (Object, GameObject, components, Time, Random, Mathf): only what src/ and the
// example call. Awake runs when a component is added to an active GameObject, Update when the host's frame loop
// sends it, OnDestroy when it is destroyed; a destroyed or missing Object is false.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private bool destroyed;
        public virtual string name { get; set; }

        public static implicit operator bool(Object obj) { return !ReferenceEquals(obj, null) && !obj.destroyed; }

        /// <summary>
        /// Only the object's own fields are copied in this stub, so a cloned GameObject shares its
        /// component list and is missing from FindObjectsOfType, unlike Unity, which clones the
        /// object together with its components.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            T copy = (T)original.MemberwiseClone();
            copy.name = original.name + "(Clone)";
            return copy;
        }

        /// <summary>
        /// Destruction happens at once in this stub, running OnDestroy before Destroy returns,
        /// unlike Unity, which destroys the object at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.destroyed = true;
            if (obj is GameObject gameObject) gameObject.Destroyed();
            else if (obj is Component component) GameObject.Call(component, "OnDestroy");
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject gameObject in GameObject.all.ToArray())
            {
                if (gameObject is T self) found.Add(self);
                foreach (Component component in gameObject.components) if (component is T match && component) found.Add(match);
            }
            return found.ToArray();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject { return Activator.CreateInstance<T>(); }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        private readonly HashSet<Component> awake = new HashSet<Component>();
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name) { this.name = name; all.Add(this); }

        public T AddComponent<T>() where T : Component
        {
            T component = Activator.CreateInstance<T>();
            component.gameObject = this;
            components.Add(component);
            if (activeSelf) Wake();
            return component;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (Component component in components) if (component is T match && component) return match;
            return null;
        }

        public void SetActive(bool value) { activeSelf = value; if (value) Wake(); }

        private void Wake()
        {
            foreach (Component component in components.ToArray())
                if (awake.Add(component)) Call(component, "Awake");
        }

        public void SendMessage(string methodName)
        {
            if (activeSelf) foreach (Component component in components.ToArray()) if (component) Call(component, methodName);
        }

        internal static void Call(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try { method?.Invoke(component, null); }
            catch (TargetInvocationException e) { Console.WriteLine("[Error:Unity] " + e.InnerException); }
        }

        internal void Destroyed()
        {
            all.Remove(this);
            foreach (Component component in components.ToArray()) Destroy(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        public static float realtimeSinceStartup { get { return (float)clock.Elapsed.TotalSeconds; } }
    }

    public static class Random
    {
        private static readonly System.Random source = new System.Random();
        public static float value { get { return (float)source.NextDouble(); } }
    }

    public static class Mathf
    {
        public static float Clamp01(float value) { return value < 0f ? 0f : value > 1f ? 1f : value; }
        public static float Max(float a, float b) { return a > b ? a : b; }
    }
}
