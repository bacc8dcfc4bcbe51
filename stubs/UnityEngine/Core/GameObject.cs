// Stand-in for UnityEngine.GameObject (Unity engine object model): components, layers, active state and the lifecycle it drives.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every live game object of the scene, prefabs included.</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool _activeSelf = true;
        private Transform _transform;

        /// <summary>
        /// Any int is kept as the layer here, whereas Unity logs an error for a layer outside 0 to
        /// 31.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here, and CompareTag just compares strings, unlike
        /// Unity, which throws when setting an undefined tag and reports an error when comparing
        /// against one.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Type.EmptyTypes) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            Attach(rect ? new RectTransform() : new Transform());
            All.Add(this);
            foreach (Type t in components)
            {
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        /// <summary>Made by the cloner: no transform yet, not listed in the scene until it is finished.</summary>
        internal GameObject(string name, bool activeSelf)
        {
            this.name = name;
            _activeSelf = activeSelf;
        }

        internal void Attach(Component component)
        {
            component.go = this;
            components.Add(component);
            if (component is Transform t) _transform = t;
        }

        internal void Register() => All.Add(this);

        public Transform transform => _transform;

        public GameObject gameObject => this;

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy
        {
            get
            {
                if (destroyed || !_activeSelf) return false;
                Transform parent = _transform.parent;
                return parent == null || parent.gameObject.activeInHierarchy;
            }
        }

        public bool CompareTag(string value) => tag == value;

        public void SetActive(bool value)
        {
            // On a destroyed object SetActive silently does nothing here, and activeInHierarchy
            // just returns false, where Unity throws a MissingReferenceException for either.
            if (_activeSelf == value || destroyed) return;
            List<GameObject> subtree = Subtree();
            bool[] before = subtree.Select(g => g.activeInHierarchy).ToArray();
            _activeSelf = value;
            for (int i = 0; i < subtree.Count; i++)
            {
                bool now = subtree[i].activeInHierarchy;
                if (now && !before[i]) subtree[i].Activated();
                else if (!now && before[i]) subtree[i].Deactivated();
            }
        }

        /// <summary>This object and all its descendants, parents first.</summary>
        internal List<GameObject> Subtree()
        {
            List<GameObject> list = new List<GameObject>();
            void Walk(Transform t)
            {
                list.Add(t.gameObject);
                foreach (Transform child in t.children.ToArray()) Walk(child);
            }
            Walk(_transform);
            return list;
        }

        /// <summary>Awake for components that never woke, then OnEnable for enabled behaviours.</summary>
        internal void Activated()
        {
            foreach (Component c in components.ToArray())
            {
                if (c.destroyed) continue;
                c.AwakeOnce();
                if (c is Behaviour b && b.enabled && activeInHierarchy) b.EnableNow();
            }
        }

        internal void Deactivated()
        {
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b && b.enabled && !c.destroyed) b.DisableNow();
            }
            StandInEngine.StopCoroutinesOf(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent require in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(require.m_Type0) == null) AddComponent(require.m_Type0);
            }
            Component component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            if (activeInHierarchy)
            {
                component.AwakeOnce();
                if (component is Behaviour b && b.enabled && !component.destroyed && activeInHierarchy) b.EnableNow();
            }
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            void Walk(GameObject g)
            {
                if (g.destroyed || (!includeInactive && !g.activeInHierarchy)) return;
                found.AddRange(g.components.Where(c => !c.destroyed).OfType<T>());
                foreach (Transform child in g.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }

        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = _transform; t != null; t = t.parent)
            {
                GameObject g = t.gameObject;
                if (!includeInactive && !g.activeInHierarchy) continue;
                T found = g.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);

        internal void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.enabled && activeInHierarchy && c.awoken) b.DisableNow();
            if (c.awoken) c.SendMessageNow("OnDestroy");
            c.destroyed = true;
            components.Remove(c);
            StandInEngine.StopCoroutinesOf(c);
        }

        internal void DestroyHierarchy()
        {
            if (destroyed) return;
            List<GameObject> subtree = Subtree();
            foreach (GameObject g in subtree)
            {
                if (g.activeInHierarchy) g.Deactivated();
            }
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.components.ToArray())
                {
                    if (c.awoken && !c.destroyed && !(c is Transform)) c.SendMessageNow("OnDestroy");
                }
            }
            _transform.SetParent(null, true);
            foreach (GameObject g in subtree)
            {
                foreach (Component c in g.components) c.destroyed = true;
                g.destroyed = true;
                All.Remove(g);
                StandInEngine.StopCoroutinesOf(g);
            }
        }
    }
}
