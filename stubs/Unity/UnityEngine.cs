// Stand-in for the Unity engine (the host engine; no registry serves it): only the members that the
// launcher's scripts call, plus EngineLoop, the engine's part that runs them. No scenes, no rendering.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Newtonsoft.Json;

namespace UnityEngine
{
    public class Object
    {
        /// <summary>
        /// This stub tests only for null, while Unity's Object also gives false for a destroyed
        /// object.
        /// </summary>
        public static implicit operator bool(Object o) => o != null;
    }

    public class GameObject : Object
    {
        public bool activeSelf { get; private set; } = true;
        public void SetActive(bool value) => activeSelf = value;
    }

    public class MonoBehaviour : Object
    {
        /// <summary>
        /// Unlike Unity, where a MonoBehaviour is not made with new, constructing one here
        /// registers it, so that EngineLoop.Frame calls its Start.
        /// </summary>
        public MonoBehaviour() => EngineLoop.Add(this);
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(routine);
    }

    public class Coroutine
    {
        internal IEnumerator routine;
        internal object wait;
        internal float until;
        internal bool done;
    }

    public class AsyncOperation
    {
        internal Func<bool> finished;
        public bool isDone => finished();
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    /// <summary>
    /// The engine's part, for the host: each MonoBehaviour's Start is called once, then the coroutines
    /// step once a frame. A coroutine waits a frame on null, the time of a WaitForSeconds, an operation
    /// until isDone, and a nested IEnumerator or a Coroutine until it ends.
    /// </summary>
    public static class EngineLoop
    {
        static readonly List<MonoBehaviour> toStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> running = new List<Coroutine>();
        static readonly Stopwatch clock = Stopwatch.StartNew();

        internal static void Add(MonoBehaviour behaviour) => toStart.Add(behaviour);

        /// <summary>Forgets every behaviour and coroutine, as loading another scene does.</summary>
        public static void Clear()
        {
            toStart.Clear();
            running.Clear();
        }

        public static void Frame()
        {
            Time.time = (float)clock.Elapsed.TotalSeconds;
            MonoBehaviour[] starting = toStart.ToArray();
            toStart.Clear();
            foreach (MonoBehaviour behaviour in starting)
            {
                try
                {
                    behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?.Invoke(behaviour, null);
                }
                catch (TargetInvocationException ex)
                {
                    Debug.LogError(ex.InnerException);
                }
            }
            foreach (Coroutine coroutine in running.ToArray())
            {
                if (!coroutine.done && IsReady(coroutine))
                    Step(coroutine);
            }
            running.RemoveAll(c => c.done);
        }

        /// <summary>Runs frames until the condition holds (true) or the seconds have passed (false).</summary>
        public static bool RunUntil(Func<bool> condition, double seconds)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (true)
            {
                Frame();
                if (condition()) return true;
                if (waited.Elapsed.TotalSeconds > seconds) return false;
                Thread.Sleep(10);
            }
        }

        internal static Coroutine Start(IEnumerator routine)
        {
            var coroutine = new Coroutine { routine = routine };
            running.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        static bool IsReady(Coroutine coroutine)
        {
            switch (coroutine.wait)
            {
                case WaitForSeconds _: return Time.time >= coroutine.until;
                case AsyncOperation operation: return operation.isDone;
                case Coroutine nested: return nested.done;
                default: return true;
            }
        }

        static void Step(Coroutine coroutine)
        {
            try
            {
                coroutine.done = !coroutine.routine.MoveNext();
            }
            catch (Exception ex)
            {
                Debug.LogError(ex);
                coroutine.done = true;
            }
            if (coroutine.done) return;
            coroutine.wait = coroutine.routine.Current;
            if (coroutine.wait is WaitForSeconds delay)
                coroutine.until = Time.time + delay.seconds;
            else if (coroutine.wait is IEnumerator nested)
                coroutine.wait = Start(nested);
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Writes to standard error instead of Unity's console.
        /// </summary>
        public static void Log(object message) => Console.Error.WriteLine(message);
        public static void LogWarning(object message) => Console.Error.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }

    public static class Application
    {
        public static string persistentDataPath
        {
            get
            {
                // The stub uses a fixed folder under the user's application data, while Unity
                // builds this path from the company and product names.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "unity3d", "Launcher");
                Directory.CreateDirectory(path);
                return path;
            }
        }
    }

    public static class JsonUtility
    {
        /// <summary>
        /// Uses Newtonsoft.Json in place of Unity's serializer. Unity's handles only public or
        /// [SerializeField] fields, not properties or dictionaries, while Newtonsoft also reads and
        /// writes public properties.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
        public static string ToJson(object obj) => JsonConvert.SerializeObject(obj);
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class SerializeField : Attribute
    {
    }
}
