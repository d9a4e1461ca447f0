// Stand-in for the Unity engine (not the engine itself): game objects, behaviours and the frame
// loop, only as far as the add-on uses them. Engine.Step is the host's frame step.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public static void Destroy(Object obj)
        {
            if (obj == null || obj.destroyed) return;
            obj.destroyed = true;
            if (obj is GameObject go)
            {
                foreach (Component c in go.components.ToArray()) Destroy(c);
                return;
            }
            Component component = (Component)obj;
            component.gameObject.components.Remove(component);
            Engine.behaviours.Remove(component as MonoBehaviour);
            Engine.Call(component, "OnDestroy");
        }

        public static void DontDestroyOnLoad(Object target)
        {
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject()
        {
            Engine.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        /// <summary>Creates the component and, for a behaviour, calls its Awake at once.</summary>
        public Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.behaviours.Add(behaviour);
                Engine.Call(behaviour, "Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return components.OfType<T>().ToArray();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        public T[] GetComponentsInChildren<T>()
        {
            return gameObject.GetComponentsInChildren<T>();
        }
    }

    public class Behaviour : Component
    {
    }

    public class Coroutine
    {
        internal IEnumerator routine;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine up to its first yield now and the rest one step per frame.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { routine = routine };
            if (routine.MoveNext()) Engine.coroutines.Add(coroutine);
            return coroutine;
        }
    }

    /// <summary>Host side: the frame loop. Not part of the engine's API.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>One frame: time moves on, new behaviours Start, live ones Update, coroutines step.</summary>
        public static void Step(float seconds = 0.02f)
        {
            Time.time += seconds;
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.destroyed) continue;
                if (!behaviour.started)
                {
                    behaviour.started = true;
                    Call(behaviour, "Start");
                }
                Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToArray())
                if (!coroutine.routine.MoveNext()) coroutines.Remove(coroutine);
        }

        /// <summary>Destroys every object and clears the clock, as a fresh start of the game.</summary>
        public static void Reset()
        {
            foreach (GameObject go in objects.ToArray()) Object.Destroy(go);
            objects.Clear();
            coroutines.Clear();
            Debug.Lines.Clear();
            Time.time = 0f;
        }

        internal static void Call(object target, string method)
        {
            MethodInfo info = target.GetType().GetMethod(method,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            info?.Invoke(target, null);
        }
    }
}
