// Stand-in frame loop (not a Unity API): advances Time and runs FixedUpdate with physics, Update, coroutines and LateUpdate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class StandInEngine
    {
        public const float FrameTime = 1f / 60f;

        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly List<KeyValuePair<Object, float>> LateDestroys = new List<KeyValuePair<Object, float>>();
        private static float _fixedAccumulator;

        /// <summary>Exceptions thrown by scripts, logged as Unity logs them and kept for the host to read.</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Called once per fixed step after the scripts' FixedUpdate: the physics step.</summary>
        internal static event Action<float> PhysicsStep;

        /// <summary>Called once per frame after Update: agents move, and the like.</summary>
        internal static event Action<float> EngineUpdate;

        internal static void ReportException(Exception ex, Object context, string message)
        {
            Exceptions.Add(ex);
            Console.Error.WriteLine($"[Exception] {context?.name} {message}: {ex}");
        }

        internal static void DestroyLater(Object obj, float at) => LateDestroys.Add(new KeyValuePair<Object, float>(obj, at));

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Frame(float dt = FrameTime)
        {
            Time.frameCount++;
            _fixedAccumulator += dt;
            float frameStart = Time.time;
            StartPending();
            // There is no cap on fixed steps per frame, so one long frame runs every step it owes.
            // Unity limits this catch-up with Time.maximumDeltaTime.
            while (_fixedAccumulator >= Time.fixedDeltaTime - 1e-5f)
            {
                _fixedAccumulator -= Time.fixedDeltaTime;
                // Time.time stays at the frame's start through all fixed steps. In Unity,
                // Time.time inside FixedUpdate reads as Time.fixedTime, which advances with each
                // step.
                Time.deltaTime = Time.fixedDeltaTime;
                Send("FixedUpdate");
                PhysicsStep?.Invoke(Time.fixedDeltaTime);
            }
            Time.time = frameStart + dt;
            Time.unscaledTime += dt;
            Time.realtimeSinceStartup += dt;
            Time.deltaTime = dt;
            StartPending();
            Send("Update");
            EngineUpdate?.Invoke(dt);
            StepCoroutines();
            Send("LateUpdate");
            for (int i = LateDestroys.Count - 1; i >= 0; i--)
            {
                if (LateDestroys[i].Value > Time.time) continue;
                Object target = LateDestroys[i].Key;
                LateDestroys.RemoveAt(i);
                Object.Destroy(target);
            }
        }

        /// <summary>Runs frames for the given seconds of game time.</summary>
        public static void Run(float seconds, float dt = FrameTime)
        {
            int frames = Mathf.Max(1, Mathf.RoundToInt(seconds / dt));
            for (int i = 0; i < frames; i++) Frame(dt);
        }

        /// <summary>Drops every object of the scene that isn't kept across loads, as a scene load does.</summary>
        public static void NewScene()
        {
            foreach (GameObject g in GameObject.All.ToArray())
            {
                if (!g.destroyed && g.transform.parent == null && !g.dontDestroyOnLoad) Object.Destroy(g);
            }
            LateDestroys.Clear();
            Exceptions.Clear();
        }

        /// <summary>Start, before a behaviour's first FixedUpdate or Update.</summary>
        private static void StartPending()
        {
            foreach (MonoBehaviour b in Behaviours())
            {
                if (b.started || !b.isActiveAndEnabled) continue;
                b.started = true;
                object routine = b.SendMessageNow("Start");
                if (routine is IEnumerator e) StartCoroutine(b, e);
            }
        }

        private static IEnumerable<MonoBehaviour> Behaviours()
        {
            return GameObject.All.ToArray().Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>().ToArray())
                .OrderBy(b => ExecutionOrder(b.GetType()));
        }

        private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();

        private static int ExecutionOrder(Type type)
        {
            if (!Orders.TryGetValue(type, out int order))
            {
                DefaultExecutionOrder attribute = (DefaultExecutionOrder)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrder));
                Orders[type] = order = attribute?.order ?? 0;
            }
            return order;
        }

        private static void Send(string message)
        {
            foreach (MonoBehaviour b in Behaviours())
            {
                if (!b.isActiveAndEnabled || Component.FindMessage(b.GetType(), message) == null) continue;
                if (!b.started) continue;
                b.SendMessageNow(message);
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine { owner = owner };
            coroutine.stack.Push(routine);
            Coroutines.Add(coroutine);
            Advance(coroutine);
            return coroutine;
        }

        internal static void StopCoroutinesOf(Object owner)
        {
            foreach (Coroutine c in Coroutines)
            {
                if (c.owner == owner || ReferenceEquals(c.owner, owner) || (owner is GameObject g && c.owner.go == g)) c.done = true;
            }
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in Coroutines.ToArray())
            {
                if (!c.done && Time.time >= c.waitUntil) Advance(c);
            }
            Coroutines.RemoveAll(c => c.done);
        }

        private static void Advance(Coroutine c)
        {
            while (!c.done)
            {
                if (c.owner == null || !c.owner.gameObject.activeInHierarchy)
                {
                    c.done = true;
                    return;
                }
                IEnumerator top = c.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception ex)
                {
                    ReportException(ex, c.owner, "coroutine");
                    c.done = true;
                    return;
                }
                if (!more)
                {
                    c.stack.Pop();
                    if (c.stack.Count == 0) c.done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds wait:
                        c.waitUntil = Time.time + wait.seconds;
                        return;
                    case IEnumerator nested:
                        c.stack.Push(nested);
                        continue;
                    default:
                        c.waitUntil = 0f;
                        return;
                }
            }
        }
    }
}
