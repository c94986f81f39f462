// Stand-in for the Unity engine, which no registry serves: only the members that the plugin, the
// example and the tests use, with plain bodies, and a frame loop (Engine.RunFrame) in place of the
// engine's own. It renders nothing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum KeyCode
    {
        None = 0,
        Return = 13,
        F9 = 290
    }

    public struct Vector3
    {
        public static readonly Vector3 zero = default;
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public class Object
    {
        internal static readonly List<Object> s_live = new List<Object>();
        private bool m_destroyed;
        public string name;

        public Object()
        {
            s_live.Add(this);
        }

        // False once the object is destroyed, while the managed wrapper may still be referenced.
        public static implicit operator bool(Object exists)
        {
            return exists != null && !exists.m_destroyed;
        }

        // Destroys at once: a GameObject with its components, and a MonoBehaviour gets OnDestroy.
        public static void Destroy(Object obj)
        {
            if (!obj) return;
            obj.m_destroyed = true;
            s_live.Remove(obj);
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.m_components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
                (component as MonoBehaviour)?.Send("OnDestroy");
            }
        }

        // A new active object with the same kinds of components as the original (a prefab).
        public static GameObject Instantiate(GameObject original, Vector3 position)
        {
            var copy = new GameObject(original.name);
            copy.transform.position = position;
            foreach (Component component in original.m_components)
            {
                copy.AddComponent(component.GetType());
            }
            return copy;
        }
    }

    public class Transform
    {
        public Vector3 position;
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        public readonly Transform transform = new Transform();

        public GameObject(string name)
        {
            this.name = name;
        }

        // An inactive object, such as a prefab, neither wakes nor updates its components.
        public bool activeSelf { get; private set; } = true;

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.gameObject = this;
            m_components.Add(component);
            if (activeSelf) (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T GetComponent<T>()
        {
            return m_components.OfType<T>().FirstOrDefault();
        }

        public Component GetComponent(string type)
        {
            return m_components.Find(component => component.GetType().Name == type);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public Component GetComponent(string type)
        {
            return gameObject.GetComponent(type);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Material : Object
    {
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return new Coroutine(this, routine);
        }

        // Calls a message method (Awake, Update, OnDestroy) of any access, as the engine does, and
        // logs what it throws.
        internal void Send(string message)
        {
            for (Type type = GetType(); type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try
                {
                    method.Invoke(this, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogException(ex.InnerException);
                }
                return;
            }
        }
    }

    public sealed class Coroutine
    {
        private static readonly List<Coroutine> s_running = new List<Coroutine>();
        private readonly MonoBehaviour m_owner;
        private readonly IEnumerator m_routine;
        private int m_resumeFrame;
        private float m_resumeTime;

        // The first step runs at once, the rest on later frames.
        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_routine = routine;
            s_running.Add(this);
            Step();
        }

        private void Step()
        {
            bool running = false;
            try
            {
                running = m_routine.MoveNext();
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
            if (!running)
            {
                s_running.Remove(this);
                return;
            }
            // null waits for the next frame, WaitForSeconds until its time has passed.
            m_resumeFrame = Time.frameCount + 1;
            m_resumeTime = m_routine.Current is WaitForSeconds wait ? Time.time + wait.m_seconds : 0f;
        }

        // A coroutine stops with the behaviour that runs it.
        internal static void ResumeAll()
        {
            foreach (Coroutine coroutine in s_running.ToArray())
            {
                if (!coroutine.m_owner) s_running.Remove(coroutine);
                else if (Time.frameCount >= coroutine.m_resumeFrame && Time.time >= coroutine.m_resumeTime) coroutine.Step();
            }
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float m_seconds;

        public WaitForSeconds(float seconds)
        {
            m_seconds = seconds;
        }
    }

    public class AsyncOperation
    {
        private readonly int m_doneFrame;

        internal AsyncOperation(int doneFrame)
        {
            m_doneFrame = doneFrame;
        }

        public bool isDone => Time.frameCount >= m_doneFrame;
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }

        internal static void Advance(float seconds)
        {
            deltaTime = seconds;
            time += seconds;
            frameCount++;
        }
    }

    public static class Input
    {
        internal static KeyCode[] s_keysDown = new KeyCode[0];

        public static bool GetKeyDown(KeyCode key)
        {
            return Array.IndexOf(s_keysDown, key) >= 0;
        }
    }

    public static class Resources
    {
        public static Object[] FindObjectsOfTypeAll(Type type)
        {
            return Object.s_live.Where(type.IsInstanceOfType).ToArray();
        }

        // Nothing is loaded from disk here, so the unload only takes its frame, as an async one does.
        public static AsyncOperation UnloadUnusedAssets()
        {
            return new AsyncOperation(Time.frameCount + 1);
        }
    }

    public static class Mathf
    {
        public static float Max(float a, float b)
        {
            return Math.Max(a, b);
        }

        public static int Max(int a, int b)
        {
            return Math.Max(a, b);
        }
    }

    public static class Random
    {
        private static readonly System.Random s_random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive)
        {
            return s_random.Next(minInclusive, maxExclusive);
        }
    }

    public static class Debug
    {
        public static void LogError(object message)
        {
            Console.WriteLine("[Error  : Unity Log] " + message);
        }

        public static void LogException(Exception exception)
        {
            LogError(exception.GetType().Name + ": " + exception.Message);
        }
    }

    // The engine's loop, which the host (the example or a test) drives.
    public static class Engine
    {
        // One frame of the given length with the given keys pressed in it: Update on every live
        // enabled behaviour of an active object, then the coroutines whose wait is over.
        public static void RunFrame(float seconds, params KeyCode[] keysDown)
        {
            Time.Advance(seconds);
            Input.s_keysDown = keysDown;
            foreach (MonoBehaviour behaviour in Resources.FindObjectsOfTypeAll(typeof(MonoBehaviour)))
            {
                if (behaviour && behaviour.enabled && behaviour.gameObject.activeSelf) behaviour.Send("Update");
            }
            Coroutine.ResumeAll();
            Input.s_keysDown = new KeyCode[0];
        }
    }
}
