// Stand-in for UnityEngine.Component, Behaviour and MonoBehaviour (Unity engine object model and script lifecycle).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject go;
        internal bool awoken;

        /// <summary>
        /// A destroyed component still returns its game object here, and transform its transform,
        /// where Unity throws a MissingReferenceException.
        /// </summary>
        public GameObject gameObject => go;
        public Transform transform => go.transform;

        public override string name
        {
            get { return go != null ? go.name : base.name; }
            set { if (go != null) go.name = value; else base.name = value; }
        }

        public string tag => go.tag;
        public bool CompareTag(string value) => go.CompareTag(value);

        public T GetComponent<T>() => go.GetComponent<T>();
        public Component GetComponent(Type type) => go.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => go.TryGetComponent(out component);
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go.GetComponentInParent<T>(includeInactive);

        internal void AwakeOnce()
        {
            if (awoken) return;
            awoken = true;
            SendMessageNow("Awake");
        }

        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        internal static MethodInfo FindMessage(Type type, string message)
        {
            if (Messages.TryGetValue((type, message), out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(Component); t = t.BaseType)
            {
                found = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (found != null) break;
            }
            Messages[(type, message)] = found;
            return found;
        }

        /// <summary>Calls a lifecycle message (Awake, Update, ...) if the script has it; an exception is logged as Unity does.</summary>
        internal object SendMessageNow(string message)
        {
            MethodInfo method = FindMessage(GetType(), message);
            if (method == null) return null;
            try
            {
                return method.Invoke(this, null);
            }
            catch (TargetInvocationException ex)
            {
                StandInEngine.ReportException(ex.InnerException ?? ex, this, message);
                return null;
            }
        }
    }

    public class Behaviour : Component
    {
        [SerializeField] private bool _enabled = true;
        internal bool enableSent;

        public bool enabled
        {
            get { return _enabled; }
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (destroyed || go == null || !go.activeInHierarchy) return;
                if (value)
                {
                    AwakeOnce();
                    EnableNow();
                }
                else DisableNow();
            }
        }

        public bool isActiveAndEnabled => !destroyed && _enabled && go != null && go.activeInHierarchy;

        internal void EnableNow()
        {
            if (enableSent) return;
            enableSent = true;
            OnEngineEnable();
            SendMessageNow("OnEnable");
        }

        internal void DisableNow()
        {
            if (!enableSent) return;
            enableSent = false;
            SendMessageNow("OnDisable");
            OnEngineDisable();
        }

        internal virtual void OnEngineEnable() { }
        internal virtual void OnEngineDisable() { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine) => StandInEngine.StartCoroutine(this, routine);

    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal float waitUntil;
        internal bool done;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Console logging as the engine's log does.</summary>
    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}
