// Stand-in for the Unity engine (UnityEngine). No engine runs here: this gives the launcher's scripts
// the members they call. Components get the messages Awake, Start, Update and OnApplicationQuit, and
// Application.Run is the player's frame loop, which steps the coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public class Object
    {
        public static T FindObjectOfType<T>() where T : Object
        {
            return GameObject.all.SelectMany(gameObject => gameObject.components).OfType<T>().FirstOrDefault();
        }
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<MonoBehaviour> components = new List<MonoBehaviour>();

        /// <summary>The name is not kept: nothing here looks objects up by name.</summary>
        public GameObject(string name)
        {
            all.Add(this);
        }

        public T AddComponent<T>() where T : MonoBehaviour, new()
        {
            T component = new T();
            components.Add(component);
            component.SendMessage("Awake");
            return component;
        }
    }

    public class MonoBehaviour : Object
    {
        internal bool started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        /// <summary>Runs the routine up to its first yield at once, as Unity does; the frame loop steps the rest.</summary>
        public void StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(routine);
            if (coroutine.Step())
                coroutines.Add(coroutine);
        }

        public void StopAllCoroutines()
        {
            coroutines.Clear();
        }

        internal void StepCoroutines()
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (coroutines.Contains(coroutine) && !coroutine.Step())
                    coroutines.Remove(coroutine);
            }
        }

        internal void SendMessage(string methodName)
        {
            MethodInfo method = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Console.Error.WriteLine(e.InnerException);
            }
        }
    }

    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();

        internal Coroutine(IEnumerator routine)
        {
            stack.Push(routine);
        }

        /// <summary>
        /// Runs on to the next wait: null waits one frame; a nested IEnumerator (a routine, a wait or an
        /// operation) runs to its end first. False once the routine has ended; an exception ends it, logged.
        /// </summary>
        internal bool Step()
        {
            try
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext())
                        stack.Pop();
                    else if (top.Current is IEnumerator nested)
                        stack.Push(nested);
                    else
                        return true;
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            return false;
        }
    }

    public class WaitForSeconds : IEnumerator
    {
        readonly float end;

        public WaitForSeconds(float seconds)
        {
            end = Time.realtimeSinceStartup + seconds;
        }

        public object Current => null;
        public bool MoveNext() => Time.realtimeSinceStartup < end;
        public void Reset() { }
    }

    public class WaitForSecondsRealtime : WaitForSeconds
    {
        public WaitForSecondsRealtime(float time) : base(time) { }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("Warning: " + message);
        }
    }

    public static class Time
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static float frameStart;

        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;
        public static float deltaTime { get; private set; }

        internal static void BeginFrame()
        {
            deltaTime = realtimeSinceStartup - frameStart;
            frameStart += deltaTime;
        }
    }

    public static class Application
    {
        public static string dataPath;
        static bool quitting;

        public static void Quit()
        {
            quitting = true;
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }

        /// <summary>
        /// The player's frame loop: Start before a component's first frame, then Update and the coroutines
        /// each frame, until Application.Quit or until no coroutine is left. Then OnApplicationQuit, and the
        /// scene's objects are gone.
        /// </summary>
        public static void Run()
        {
            quitting = false;
            bool running = true;
            while (running && !quitting)
            {
                Time.BeginFrame();
                MonoBehaviour[] behaviours = Behaviours();
                foreach (MonoBehaviour behaviour in behaviours.Where(behaviour => !behaviour.started))
                {
                    behaviour.started = true;
                    behaviour.SendMessage("Start");
                }
                foreach (MonoBehaviour behaviour in behaviours)
                    behaviour.SendMessage("Update");
                foreach (MonoBehaviour behaviour in behaviours)
                    behaviour.StepCoroutines();
                running = Behaviours().Any(behaviour => behaviour.coroutines.Count > 0);
                Thread.Sleep(10);
            }
            foreach (MonoBehaviour behaviour in Behaviours())
                behaviour.SendMessage("OnApplicationQuit");
            GameObject.all.Clear();
        }

        static MonoBehaviour[] Behaviours() => GameObject.all.SelectMany(gameObject => gameObject.components).ToArray();
    }

    public static class PlayerPrefs
    {
        static readonly Dictionary<string, object> values = new Dictionary<string, object>();

        public static string GetString(string key, string defaultValue) => values.TryGetValue(key, out object value) && value is string text ? text : defaultValue;
        public static int GetInt(string key, int defaultValue) => values.TryGetValue(key, out object value) && value is int number ? number : defaultValue;
        public static void SetString(string key, string value) => values[key] = value;
        public static void SetInt(string key, int value) => values[key] = value;
    }
}
