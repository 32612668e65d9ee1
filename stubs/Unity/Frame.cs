// Stand-in for Unity's player loop (Unity can't be had here): the host calls Frame.Run once a frame, which advances
// Time, runs Start/Update on active MonoBehaviours, steps coroutines and destroys what Object.Destroy queued.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
    }

    public static class Frame
    {
        internal static readonly List<GameObject> Roots = new List<GameObject>();
        internal static readonly List<Object> DestroyQueue = new List<Object>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly HashSet<GameObject> Kept = new HashSet<GameObject>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Every root object in the scene, for the host and tests to look through.</summary>
        public static IReadOnlyList<GameObject> RootObjects => Roots;

        /// <summary>
        /// Only Start and Update are sent here, besides the coroutine steps and the queued
        /// destruction. Unity's loop also sends FixedUpdate, LateUpdate and other messages each
        /// frame.
        /// </summary>
        public static void Run(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Time.frameCount++;

            var behaviours = Roots.ToList().Where(g => !g.Destroyed)
                .SelectMany(g => g.GetComponentsInChildren<MonoBehaviour>()).ToList();
            foreach (var b in behaviours.Where(b => !b.Started))
            {
                if (b.Destroyed || !b.isActiveAndEnabled) continue;
                b.Started = true;
                Call(b, "Start");
            }
            foreach (var b in behaviours)
                if (!b.Destroyed && b.Started && b.isActiveAndEnabled) Call(b, "Update");

            foreach (var co in Coroutines.ToList()) Step(co);
            Coroutines.RemoveAll(c => c.Done);

            var queued = DestroyQueue.ToList();
            DestroyQueue.Clear();
            foreach (var o in queued) Object.DestroyImmediate(o);
        }

        /// <summary>Destroys every object except those kept with Object.DontDestroyOnLoad, so a new game starts from an
        /// empty scene. The clock keeps running, as Unity's does across scene loads.</summary>
        public static void Reset()
        {
            Kept.RemoveWhere(g => g.Destroyed);
            foreach (var g in Roots.ToList()) if (!Kept.Contains(g)) g.DestroyNow();
            Roots.RemoveAll(g => g.Destroyed);
            DestroyQueue.Clear();
            Coroutines.RemoveAll(c => c.Owner == null);
        }

        internal static void AwakeTree(GameObject root)
        {
            foreach (var b in root.GetComponentsInChildren<MonoBehaviour>()) Awake(b);
        }

        internal static void Awake(Component c)
        {
            if (c is MonoBehaviour b && !b.Awoken)
            {
                b.Awoken = true;
                Call(b, "Awake");
            }
        }

        internal static void MarkDestroyed(Component c)
        {
            if (c.Destroyed) return;
            if (c is MonoBehaviour b)
            {
                if (b.Awoken) Call(b, "OnDestroy");
                Coroutines.RemoveAll(co => co.Owner == b);
            }
            c.Destroyed = true;
        }

        internal static void Step(Coroutine co)
        {
            if (co.Done) return;
            try
            {
                while (co.Stack.Count > 0)
                {
                    var top = co.Stack.Peek();
                    if (top.Current is AsyncOperation op && !op.isDone) return;
                    if (!top.MoveNext()) { co.Stack.Pop(); continue; }
                    if (top.Current is IEnumerator inner) { co.Stack.Push(inner); continue; }
                    return;
                }
            }
            catch (Exception e) { Debug.LogException(e); }
            co.Done = true;
        }

        private static void Call(MonoBehaviour b, string method)
        {
            var key = (b.GetType(), method);
            if (!Methods.TryGetValue(key, out var m))
            {
                for (var t = b.GetType(); t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }
    }

    public static class Debug
    {
        /// <summary>
        /// Unity writes these to its log with a stack trace. This stub only prints the text to
        /// standard output.
        /// </summary>
        public static void Log(object message) => System.Console.WriteLine(message);
        public static void LogWarning(object message) => System.Console.WriteLine("[Warning] " + message);
        public static void LogError(object message) => System.Console.WriteLine("[Error] " + message);
        public static void LogException(Exception e) => System.Console.WriteLine("[Exception] " + e);
    }
}
