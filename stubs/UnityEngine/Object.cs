// Plain stand-in of the Unity engine's object model: game objects, components and the engine's
// messages, written from the plug-in's callers. The engine itself is not rebuilt.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        public static Object FindObjectOfType(Type type)
        {
            foreach (GameObject go in GameObject.All)
                if (go.activeSelf)
                    foreach (Component c in go.Components)
                        if (type.IsInstanceOfType(c)) return c;
            return null;
        }
    }

    public class GameObject : Object
    {
        // Stand-in's own: every GameObject made, for FindObjectOfType.
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            activeSelf = true;
            All.Add(this);
        }

        public bool activeSelf { get; private set; }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T();
            c.gameObject = this;
            Components.Add(c);
            return c;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (Component c in Components)
                if (c is T) return (T)c;
            return null;
        }

        // The engine's messages (Awake, Start, Update, OnGUI, OnAudioFilterRead): invokes the method
        // of that name, private ones included, on each component that has one.
        public void SendMessage(string methodName, params object[] args)
        {
            foreach (Component c in Components.ToArray())
            {
                MethodInfo m = c.GetType().GetMethod(methodName,
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null) m.Invoke(c, args);
            }
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }
    }

    public class Behaviour : Component
    {
        private bool m_enabled = true;

        public bool enabled { get { return m_enabled; } set { m_enabled = value; } }

        public bool isActiveAndEnabled { get { return m_enabled && gameObject.activeSelf; } }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public struct Vector3
    {
    }

    public static class Mathf
    {
        public static float Pow(float f, float p) { return (float)Math.Pow(f, p); }
        public static float Log10(float f) { return (float)Math.Log10(f); }
        public static float Clamp(float value, float min, float max) { return value < min ? min : (value > max ? max : value); }
        public static float Max(float a, float b) { return a > b ? a : b; }
        public static float Abs(float f) { return Math.Abs(f); }
    }

    public enum KeyCode
    {
        None = 0,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15
    }

    public static class Input
    {
        // Stand-in's own: the key that the host's part pressed in this frame.
        public static KeyCode pressedThisFrame = KeyCode.None;

        public static bool GetKeyDown(KeyCode key) { return key != KeyCode.None && key == pressedThisFrame; }
    }

    public static class Time
    {
        // Advanced by the host's part.
        public static float unscaledTime;
    }
}
