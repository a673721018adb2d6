// Stand-in for the Unity engine's object model (UnityEngine): not the engine, only the plain
// behaviour the plug-in and the stand-in game lean on. Objects live in one list; a destroyed one
// compares equal to null; AddComponent and Instantiate run Awake on an active object.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name = "";
        [NonSerialized] internal bool m_destroyed;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.m_destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        /// <summary>
        /// Places the copy at the origin with no rotation, where Unity's one-argument Instantiate
        /// keeps the original's position and rotation.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object
            => Instantiate(original, Vector3.zero, Quaternion.identity);

        /// <summary>Copies the object with its children and its components' fields, the way Unity
        /// serialises them: plain data is copied deep, references into the copied tree are moved
        /// onto the copy, other objects are shared. Awake then runs on the copy.</summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<object, object>(ReferenceComparer.Instance);
            GameObject copy = Shell(source, map, position - source.transform.position);
            copy.name = source.name + "(Clone)";
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            foreach (var pair in map.ToList())
                if (pair.Key is Component from && !(from is Transform))
                    foreach (FieldInfo field in Fields(from.GetType()))
                        field.SetValue(pair.Value, Copy(field.GetValue(from), map));
            copy.Wake();
            return original is GameObject ? (T)(Object)copy : (T)map[original];
        }

        static GameObject Shell(GameObject source, Dictionary<object, object> map, Vector3 shift)
        {
            var copy = new GameObject(source.name) { layer = source.layer, m_active = source.m_active };
            copy.transform.position = source.transform.position + shift;
            copy.transform.rotation = source.transform.rotation;
            map[source] = copy;
            map[source.transform] = copy.transform;
            foreach (Component component in source.m_components)
            {
                if (component is Transform) continue;
                var made = (Component)Activator.CreateInstance(component.GetType());
                made.gameObject = copy;
                copy.m_components.Add(made);
                map[component] = made;
            }
            foreach (Transform child in source.transform.m_children)
                Shell(child.gameObject, map, shift).transform.SetParent(copy.transform);
            return copy;
        }

        /// <summary>
        /// Takes private fields as well as public ones unless they are marked NonSerialized. Unity
        /// copies only public fields and fields marked SerializeField, so there any other private
        /// field on the copy keeps its initial value.
        /// </summary>
        static IEnumerable<FieldInfo> Fields(Type type)
        {
            for (; type != null && type != typeof(Object); type = type.BaseType)
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!field.IsNotSerialized && field.DeclaringType != typeof(Component))
                        yield return field;
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            // Delegates are shared with the original here; Unity does not serialise them.
            if (value == null || value is string || value.GetType().IsPrimitive || value.GetType().IsEnum || value is Delegate)
                return value;
            if (value is Object unity)
                return map.TryGetValue(unity, out object moved) ? moved : value;
            if (map.TryGetValue(value, out object known))
                return known;
            Type type = value.GetType();
            if (value is Array array)
            {
                var made = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = made;
                for (int i = 0; i < array.Length; i++) made.SetValue(Copy(array.GetValue(i), map), i);
                return made;
            }
            // Dictionaries are copied entry by entry here. Unity cannot serialise a Dictionary, so
            // its clone would not carry the entries over.
            if (value is IDictionary dictionary)
            {
                var made = (IDictionary)Activator.CreateInstance(type);
                map[value] = made;
                foreach (DictionaryEntry entry in dictionary) made[Copy(entry.Key, map)] = Copy(entry.Value, map);
                return made;
            }
            if (value is IList list)
            {
                var made = (IList)Activator.CreateInstance(type);
                map[value] = made;
                foreach (object item in list) made.Add(Copy(item, map));
                return made;
            }
            object clone = type.IsValueType ? value : System.Runtime.Serialization.FormatterServices.GetUninitializedObject(type);
            if (!type.IsValueType) map[value] = clone;
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!field.IsNotSerialized) field.SetValue(clone, Copy(field.GetValue(value), map));
            return clone;
        }

        /// <summary>At once, delay or not: the stand-in keeps no frame loop to wait on.</summary>
        public static void Destroy(Object obj, float t = 0f) => DestroyImmediate(obj);

        /// <summary>
        /// Nothing destroyed here gets OnDisable or OnDestroy, unlike in Unity.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component component in go.m_components) component.m_destroyed = true;
                go.transform.SetParent(null);
                GameObject.s_all.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.m_components.Remove(component);
            }
            obj.m_destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.s_all.Where(go => go.activeInHierarchy)
                .SelectMany(go => go.m_components.OfType<T>()).ToArray();

        public override string ToString() => name;

        sealed class ReferenceComparer : IEqualityComparer<object>
        {
            internal static readonly ReferenceComparer Instance = new ReferenceComparer();
            public new bool Equals(object a, object b) => ReferenceEquals(a, b);
            public int GetHashCode(object o) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> s_all = new List<GameObject>();
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_active = true;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name = "GameObject")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
            s_all.Add(this);
        }

        public bool activeSelf => m_active;
        public bool activeInHierarchy => m_active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            m_active = value;
            if (!was && activeInHierarchy) Wake();
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            m_components.Add(component);
            if (activeInHierarchy) component.Wake();
            return component;
        }

        /// <summary>Awake runs once on each component, in order, the first time the object is active.</summary>
        internal void Wake()
        {
            if (!activeInHierarchy) return;
            foreach (Component component in m_components.ToArray()) component.Wake();
            foreach (Transform child in transform.m_children.ToArray()) child.gameObject.Wake();
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(m_components.OfType<T>());
                foreach (Transform child in transform.m_children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        [NonSerialized] public GameObject gameObject;
        [NonSerialized] bool m_awake;
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal void Wake()
        {
            if (m_awake || m_destroyed) return;
            m_awake = true;
            GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new List<Transform>();
        /// <summary>
        /// World position is stored on each transform alone, so moving a parent leaves its children
        /// where they are; Unity carries them along.
        /// </summary>
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Transform parent { get; private set; }
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform value)
        {
            parent?.m_children.Remove(this);
            parent = value;
            value?.m_children.Add(this);
        }
    }
}
