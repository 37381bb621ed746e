// Stand-in for the engine's player loop and clock: Frame.Step advances simulated time by a fixed
// step and sends Start, Update, due coroutines and Invokes, LateUpdate and OnGUI to live behaviours.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// FixedUpdate runs exactly once a frame whatever fixedDeltaTime is, and OnGUI once, unlike
    /// Unity, which runs FixedUpdate as many times as fixed steps fit and OnGUI once per GUI event.
    /// </summary>
    public static class Frame
    {
        private static readonly List<(float at, Action action)> s_scheduled = new List<(float, Action)>();
        private static readonly Queue<Action> s_mainThread = new Queue<Action>();

        /// <summary>Runs one frame of dt simulated seconds. For the host example and tests.</summary>
        public static void Step(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.unscaledDeltaTime = dt;
            Time.time += dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.fixedTime = Time.time;
            Time.frameCount++;
            lock (s_mainThread) while (s_mainThread.Count > 0) s_mainThread.Dequeue()();
            foreach (var b in Live()) if (!b.m_started) { b.m_started = true; b.Send("Start"); }
            foreach (var b in Live()) b.Send("FixedUpdate");
            foreach (var b in Live()) b.Send("Update");
            foreach (var b in Live())
            {
                foreach (var c in b.m_coroutines.ToList()) if (!c.Advance()) b.m_coroutines.Remove(c);
                foreach (var invoke in b.m_invokes.ToList())
                {
                    if (invoke.at > Time.time || !b.m_invokes.Contains(invoke)) continue;
                    b.m_invokes.Remove(invoke);
                    if (invoke.repeat >= 0f) b.m_invokes.Add((invoke.method, invoke.at + Math.Max(invoke.repeat, 0.0001f), invoke.repeat));
                    b.Send(invoke.method);
                }
            }
            foreach (var due in s_scheduled.Where(s => s.at <= Time.time).ToList()) { s_scheduled.Remove(due); due.action(); }
            foreach (var b in Live()) b.Send("LateUpdate");
            foreach (var b in Live()) b.Send("OnGUI");
        }

        /// <summary>Runs frames until seconds of simulated time have passed.</summary>
        public static void Run(float seconds, float dt = 0.02f)
        {
            for (float t = 0f; t < seconds - dt / 2; t += dt) Step(dt);
        }

        internal static void Schedule(float at, Action action) => s_scheduled.Add((at, action));
        internal static void Post(Action action) { lock (s_mainThread) s_mainThread.Enqueue(action); }

        private static List<MonoBehaviour> Live() =>
            GameObject.s_all.ToList().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.m_components.OfType<MonoBehaviour>()).Where(b => b.enabled && b.m_awake && !b.m_destroyed).ToList();
    }

    /// <summary>
    /// Time ignores timeScale, and realtimeSinceStartup is simulated time rather than the wall
    /// clock, as it is in Unity.
    /// </summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float realtimeSinceStartup { get; internal set; }
        public static double timeAsDouble => time;
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static bool isPlaying => true;
        public static bool isFocused { get; set; } = true;
        public static string version { get; set; } = "6000.0.0";
        public static string persistentDataPath { get; set; } = System.IO.Path.GetTempPath();
        public static string dataPath { get; set; } = System.IO.Path.GetTempPath();
        public static event Action quitting;
        /// <summary>
        /// Quit only raises quitting; Unity also closes the player.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
    }
}
