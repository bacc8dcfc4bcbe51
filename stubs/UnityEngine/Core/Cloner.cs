// Stand-in for the Unity engine's Instantiate: copies a hierarchy's serialized state and repoints references inside the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        internal static T Clone<T>(T original, Transform parent, bool placed, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject go) return (T)(Object)CloneHierarchy(go, parent, placed, position, rotation).root;
            if (original is Component component)
            {
                var copy = CloneHierarchy(component.gameObject, parent, placed, position, rotation);
                return (T)copy.map[component];
            }
            Object clone = (Object)Activator.CreateInstance(original.GetType(), true);
            clone.name = original.name + "(Clone)";
            CopyFields(original, clone, new Dictionary<Object, Object>());
            return (T)clone;
        }

        private static (GameObject root, Dictionary<Object, Object> map) CloneHierarchy(GameObject source, Transform parent, bool placed,
            Vector3 position, Quaternion rotation)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<GameObject> made = new List<GameObject>();

            GameObject Make(GameObject src, string name)
            {
                GameObject copy = new GameObject(name, src.activeSelf) { layer = src.layer, tag = src.tag, hideFlags = src.hideFlags };
                map[src] = copy;
                made.Add(copy);
                foreach (Component c in src.components)
                {
                    if (c.destroyed) continue;
                    Component cc = (Component)Activator.CreateInstance(c.GetType(), true);
                    copy.Attach(cc);
                    map[c] = cc;
                }
                Transform st = src.transform, ct = copy.transform;
                ct.localPos = st.localPos;
                ct.localRot = st.localRot;
                ct.localScl = st.localScl;
                foreach (Transform child in st.children)
                {
                    if (child.destroyed) continue;
                    GameObject childCopy = Make(child.gameObject, child.name);
                    childCopy.transform.parentTransform = ct;
                    ct.children.Add(childCopy.transform);
                }
                return copy;
            }

            GameObject root = Make(source, source.name + "(Clone)");
            foreach (KeyValuePair<Object, Object> pair in map.ToArray())
            {
                if (pair.Key is Component) CopyFields(pair.Key, pair.Value, map);
            }
            foreach (GameObject g in made) g.Register();
            Transform rt = root.transform;
            if (parent != null)
            {
                rt.parentTransform = parent;
                parent.children.Add(rt);
            }
            if (placed)
            {
                rt.position = position;
                rt.rotation = rotation;
            }
            if (root.activeInHierarchy)
            {
                foreach (GameObject g in made)
                {
                    if (g.activeInHierarchy) g.Activated();
                }
            }
            return (root, map);
        }

        /// <summary>Unity's rule: public fields that aren't [NonSerialized], and [SerializeField] ones.</summary>
        private static bool Serialized(FieldInfo f)
        {
            if (f.IsStatic || f.IsInitOnly || f.IsLiteral || f.IsDefined(typeof(NonSerializedAttribute), false)) return false;
            if (typeof(Delegate).IsAssignableFrom(f.FieldType)) return false;
            return f.IsPublic || f.IsDefined(typeof(SerializeField), true);
        }

        private static readonly Dictionary<Type, FieldInfo[]> FieldCache = new Dictionary<Type, FieldInfo[]>();

        private static FieldInfo[] SerializedFields(Type type)
        {
            if (FieldCache.TryGetValue(type, out FieldInfo[] fields)) return fields;
            List<FieldInfo> list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .Where(Serialized));
            }
            return FieldCache[type] = list.ToArray();
        }

        private static void CopyFields(object source, object target, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo field in SerializedFields(source.GetType()))
            {
                // Event fields are skipped entirely, so the copy keeps whatever its constructor
                // set and gets none of the original's persistent calls, unlike Unity's
                // Instantiate, which copies a UnityEvent's persistent calls.
                if (IsEvent(field.FieldType)) continue;
                field.SetValue(target, Map(field.GetValue(source), map));
            }
        }

        /// <summary>UnityEvents keep only their persistent calls; runtime listeners are not copied.</summary>
        private static bool IsEvent(Type type) => type.Namespace == "UnityEngine.Events";

        private static object Map(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out Object mapped) ? mapped : o;
                case string _:
                    return value;
                case Array array:
                {
                    Array copy = Array.CreateInstance(array.GetType().GetElementType(), array.Length);
                    for (int i = 0; i < array.Length; i++) copy.SetValue(Map(array.GetValue(i), map), i);
                    return copy;
                }
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                {
                    IList copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(Map(item, map));
                    return copy;
                }
            }
            Type type = value.GetType();
            // Any struct is returned whole here, its private and unmarked fields included, whereas
            // Unity copies only the serialized fields of a serializable struct.
            if (type.IsValueType) return value;
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                object copy = RuntimeHelpers.GetUninitializedObject(type);
                CopyFields(value, copy, map);
                return copy;
            }
            // A serialized field whose class isn't marked serializable ends up null in the copy
            // here, even if its constructor had set it, whereas Unity leaves such a field at the
            // value its constructor gave.
            return null;
        }
    }
}
