// Stand-in for UnityEngine's Object, GameObject, Component, Behaviour and MonoBehaviour (Unity can't be had here):
// an object tree with components, destroy at the end of the frame, and a copy for Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool Destroyed;

        public virtual string name { get; set; } = "";
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.Destroyed, bNull = ReferenceEquals(b, null) || b.Destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other ? this == other : o == null && Destroyed;
        public override int GetHashCode() => _id;
        public static implicit operator bool(Object o) => o != null;

        public static void Destroy(Object obj)
        {
            if (obj != null) Frame.DestroyQueue.Add(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null) return;
            switch (obj)
            {
                case GameObject go: go.DestroyNow(); break;
                // A Transform is removed like any other component here, while Unity refuses to
                // destroy a Transform.
                case Component c: c.gameObject?.RemoveComponent(c); break;
                default: obj.Destroyed = true; break;
            }
        }

        /// <summary>Keeps the object's root alive through Frame.Reset, as Unity keeps it through a scene load.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) Frame.Kept.Add(go.transform.root.gameObject);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Copy(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Copy(original, parent);

        // The copy stands at the given place before it wakes up, as in Unity.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => (T)Copy(original, null, (position, rotation));

        private static Object Copy(Object original, Transform parent, (Vector3, Quaternion)? place = null)
        {
            if (original is GameObject go) return go.Clone(parent, place);
            // This returns the copy's first component of that type, so with two components of one
            // type it can differ from Unity, which returns the copy of the very component passed
            // in.
            if (original is Component c) { var g = c.gameObject.Clone(parent, place); return g.GetComponent(c.GetType()); }
            return (Object)original.MemberwiseClone();
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();
        private bool _active = true;

        public Transform transform { get; private set; }
        public int layer;
        public string tag = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            Frame.Roots.Add(this);
            foreach (var t in components)
                if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            _active = value;
            if (value && activeInHierarchy) Frame.AwakeTree(this);
        }

        private void Attach(Component c)
        {
            c.gameObject = this;
            _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (r != null && GetComponent(r) == null) AddComponent(r);
            if (activeInHierarchy) Frame.Awake(c);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (!_components.Remove(c)) return;
            Frame.MarkDestroyed(c);
        }

        internal IEnumerable<Component> Components => _components;

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component[] GetComponents(Type type) => _components.Where(c => type.IsInstanceOfType(c) && !c.Destroyed).ToArray();
        public T[] GetComponents<T>() => GetComponents(typeof(T)).Cast<T>().ToArray();

        public T GetComponentInParent<T>()
        {
            // Parents are searched whether they are active or not, unlike Unity, whose default
            // skips components on inactive objects.
            for (var t = transform; t != null; t = t.parent)
            {
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        internal IEnumerable<GameObject> Tree(bool includeInactive)
        {
            // This tests only the object's own active flag; Unity's default leaves out any object
            // that is not active in the hierarchy.
            if (!includeInactive && !_active) yield break;
            yield return this;
            foreach (Transform child in transform)
                foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
        }

        internal void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in _components.ToList()) { _components.Remove(c); Frame.MarkDestroyed(c); }
            transform.SetParent(null);
            Destroyed = true;
            Frame.Roots.Remove(this);
        }

        internal GameObject Clone(Transform parent, (Vector3 pos, Quaternion rot)? place = null)
        {
            var copy = new GameObject(name, transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy._active = false;
            copy.layer = layer;
            copy.tag = tag;
            var map = new Dictionary<Object, Object> { [this] = copy };
            CloneInto(copy, map);
            foreach (var g in copy.Tree(true))
                foreach (var c in g._components) c.Remap(map);
            copy.transform.SetParent(parent, false);
            if (place.HasValue) copy.transform.SetPositionAndRotation(place.Value.pos, place.Value.rot);
            copy.SetActive(_active);
            return copy;
        }

        private void CloneInto(GameObject copy, Dictionary<Object, Object> map)
        {
            copy.transform.CopyFrom(transform);
            map[transform] = copy.transform;
            foreach (var c in _components)
            {
                if (c is Transform) continue;
                map[c] = c.CloneTo(copy);
            }
            foreach (Transform child in transform)
            {
                var g = child.gameObject;
                var childCopy = new GameObject(g.name, g.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes)
                    { _active = g._active, layer = g.layer, tag = g.tag };
                map[g] = childCopy;
                g.CloneInto(childCopy, map);
                childCopy.transform.SetParent(copy.transform, false);
            }
        }

        internal Component AttachCopy(Component c)
        {
            Attach(c);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject?.transform;
        public override string name { get => gameObject?.name ?? ""; set { if (gameObject != null) gameObject.name = value; } }
        public string tag => gameObject?.tag;

        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);

        // Instantiate copies a component's fields; references into the copied tree point at the copies.
        internal virtual Component CloneTo(GameObject target)
        {
            // This copies every field, private ones too, and reference-type values such as lists
            // stay shared with the original; Unity's Instantiate copies only serialized fields and
            // gives the copy its own lists.
            var copy = (Component)MemberwiseClone();
            copy.Destroyed = false;
            copy.ResetCopy();
            return target.AttachCopy(copy);
        }

        internal virtual void ResetCopy() { }

        internal void Remap(Dictionary<Object, Object> map)
        {
            // Only fields typed as Object are remapped here; references held inside arrays or
            // lists still point into the original tree, whereas Unity remaps those too.
            for (var t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (typeof(Object).IsAssignableFrom(f.FieldType) && f.GetValue(this) is Object o && map.TryGetValue(o, out var m))
                        f.SetValue(this, m);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal MonoBehaviour Owner;
        internal bool Done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Started;
        internal bool Awoken;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            // The coroutine starts even when the object is inactive, whereas Unity logs an error
            // and does not start it.
            var co = new Coroutine { Owner = this };
            co.Stack.Push(routine);
            Frame.Coroutines.Add(co);
            Frame.Step(co);
            return co;
        }

        internal override void ResetCopy()
        {
            Started = false;
            Awoken = false;
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t0) { m_Type0 = t0; }
        public RequireComponent(Type t0, Type t1) { m_Type0 = t0; m_Type1 = t1; }
    }

    public class AsyncOperation
    {
        // Volatile: a web request finishes on another thread.
        private volatile bool _isDone;
        public bool isDone { get => _isDone; internal set => _isDone = value; }
    }
}
