// Stand-in for Unity's engine (UnityEngine): objects, components added to game objects, and one
// frame of Update calls in place of Unity's player loop. Only what the plug-in and example use.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        public string name;
        public HideFlags hideFlags;

        // There is only one scene here, so nothing is ever unloaded.
        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            return new T();
        }
    }

    public class MonoBehaviour : Object
    {
    }

    public class GameObject : Object
    {
        private static readonly List<MonoBehaviour> _live = new List<MonoBehaviour>();

        public GameObject(string name)
        {
            this.name = name;
        }

        // As in Unity, Awake runs while the component is added.
        public T AddComponent<T>() where T : MonoBehaviour
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.name = name;
            _live.Add(component);
            Call(component, "Awake");
            return component;
        }

        // One frame: Update on every component, private ones included, as Unity's player loop does.
        public static void RunFrame()
        {
            foreach (MonoBehaviour component in _live.ToArray())
            {
                Call(component, "Update");
            }
        }

        private static void Call(MonoBehaviour component, string method)
        {
            MethodInfo info = component.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (info != null)
            {
                info.Invoke(component, null);
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static float unscaledTime
        {
            get { return (float)_clock.Elapsed.TotalSeconds; }
        }
    }

    public static class Mathf
    {
        public static int Clamp(int value, int min, int max)
        {
            return value < min ? min : value > max ? max : value;
        }
    }
}
