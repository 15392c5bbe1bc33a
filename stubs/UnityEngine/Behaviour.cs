// Stand-in for the game engine (UnityEngine): behaviours, coroutines, time and the frame loop that a
// host program steps. Written from what the mods and the stand-in games call; not the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Behaviour : Component
    {
        public bool enabled = true;

        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Behaviours that have had Awake and are not destroyed, in the order they woke.</summary>
        internal static readonly List<MonoBehaviour> Awoken = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        public MonoBehaviour()
        {
        }

        /// <summary>The constructor of classes made for the IL2CPP runtime.</summary>
        public MonoBehaviour(IntPtr pointer)
        {
        }

        /// <summary>Runs the routine now up to its first yield; the frame loop resumes it after that.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            if (coroutine.Advance())
            {
                Coroutine.Running.Add(coroutine);
            }
            return coroutine;
        }

        /// <summary>Calls the behaviour's own method of that name, public or not, if it has one.</summary>
        internal static void Send(MonoBehaviour behaviour, string message)
        {
            Type type = behaviour.GetType();
            if (!messages.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                }
                messages[(type, message)] = method;
            }
            method?.Invoke(behaviour, BindingFlags.DoNotWrapExceptions, null, null, null);
        }
    }

    public sealed class Coroutine
    {
        internal static readonly List<Coroutine> Running = new List<Coroutine>();
        private readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        /// <summary>Runs to the next yield, entering nested routines; false once finished or its owner is gone.</summary>
        internal bool Advance()
        {
            while (owner && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext())
                {
                    stack.Pop();
                }
                else if (top.Current is IEnumerator nested)
                {
                    stack.Push(nested);
                }
                else
                {
                    return true;
                }
            }
            return false;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float deltaTime { get; private set; }

        public static float fixedDeltaTime => deltaTime;

        internal static void Advance(float step)
        {
            deltaTime = step;
            time += step;
        }
    }

    /// <summary>
    /// The frame loop, played by the host program: FixedUpdate, the physics step, Update, coroutines, then
    /// the objects destroyed during the frame.
    /// </summary>
    public static class Engine
    {
        public static void Step(float deltaTime = 0.02f)
        {
            // Routines started during this frame first resume on the next one.
            List<Coroutine> waiting = Coroutine.Running.ToList();
            Time.Advance(deltaTime);
            Send("FixedUpdate");
            Physics.Simulate(deltaTime);
            Send("Update");
            foreach (Coroutine coroutine in waiting)
            {
                if (!coroutine.Advance())
                {
                    Coroutine.Running.Remove(coroutine);
                }
            }
            Object.FlushDestroyed();
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour behaviour in MonoBehaviour.Awoken.ToList())
            {
                if (behaviour && behaviour.isActiveAndEnabled)
                {
                    MonoBehaviour.Send(behaviour, message);
                }
            }
        }
    }
}
