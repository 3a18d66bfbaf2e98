// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, Transform and RectTransform: a plain
// object tree with Unity's null rule (a destroyed object compares equal to null), Instantiate that clones a
// GameObject tree with its components, and Destroy that takes effect at the end of the frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static int _nextId;
        int _id = ++_nextId;
        internal bool destroyed;
        public virtual string name { get; set; }

        public int GetInstanceID() => _id;

        internal object MemberwiseCloneForUnity()
        {
            // Copies every field, private and unserialized ones too, whereas Unity's Instantiate
            // copies only serialized data and leaves other fields at their defaults.
            var o = (Object)MemberwiseClone();
            o._id = ++_nextId;
            if (o is MonoBehaviour mb) mb.awoken = mb.started = mb.registered = false;
            return o;
        }

        static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object u ? this == u : o == null && IsNull(this);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object obj) { if (!IsNull(obj)) EngineLoop.QueueDestroy(obj); }
        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            // Marks the root of the object's tree even for a child object, whereas Unity accepts
            // only root objects and warns for others.
            if (go != null) go.transform.root.gameObject.dontDestroy = true;
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            var go = original as GameObject ?? (original as Component).gameObject;
            var copy = GameObject.Clone(go, parent);
            if (original is GameObject) return (T)(Object)copy;
            return (T)(Object)copy.GetComponent(original.GetType());
        }

        /// <summary>
        /// Returns only registered MonoBehaviours, including those on inactive objects, whereas
        /// Unity leaves out inactive objects and also finds other component types.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object =>
            EngineLoop.Behaviours.OfType<T>().Where(b => !IsNull(b)).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set { if (_enabled == value) return; _enabled = value; if (this is MonoBehaviour mb && gameObject.activeInHierarchy) mb.Call(value ? "OnEnable" : "OnDisable"); }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool dontDestroy, isAsset;
        bool _active = true;
        public Transform transform { get; private set; }

        public GameObject(string name) : this(name, new Type[0]) { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            isAsset = EngineLoop.BuildingAsset;
            transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            if (!isAsset) EngineLoop.Roots.Add(this);
            foreach (var t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public bool activeSelf => _active;
        public bool activeInHierarchy => !destroyed && _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (!was && activeInHierarchy) EngineLoop.Activated(this);
            else if (was && !activeInHierarchy) EngineLoop.Deactivated(this);
        }

        void Attach(Component c) { c.gameObject = this; components.Add(c); }

        public Component AddComponent(Type t)
        {
            var c = (Component)Activator.CreateInstance(t, true);
            Attach(c);
            if (c is MonoBehaviour mb) EngineLoop.Register(mb);
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component GetComponent(Type t) => components.FirstOrDefault(c => t.IsInstanceOfType(c) && !c.destroyed);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).destroyed);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, list, includeInactive);
            return list.ToArray();
        }
        static void Collect<T>(GameObject go, List<T> list, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            list.AddRange(go.components.OfType<T>().Where(c => !((Component)(object)c).destroyed));
            foreach (var child in go.transform.children.ToList()) Collect(child.gameObject, list, includeInactive);
        }

        /// <summary>Copies the tree under original; references between parts of the tree point at the copies.</summary>
        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            var copy = CopyTree(original, map, made, parent);
            foreach (var go in made)
                foreach (var c in go.components) Remap(c, map);
            foreach (var go in made)
                foreach (var mb in go.components.OfType<MonoBehaviour>().ToList()) EngineLoop.Register(mb);
            return copy;
        }

        static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map, List<GameObject> made, Transform parent)
        {
            bool wasAsset = EngineLoop.BuildingAsset;
            EngineLoop.BuildingAsset = false;
            // The copy keeps the source name, where Unity appends "(Clone)" to the instantiated
            // root.
            var go = new GameObject(src.name) { _active = src._active };
            EngineLoop.BuildingAsset = wasAsset;
            go.components.Clear();
            map[src] = go;
            made.Add(go);
            foreach (var c in src.components.Where(c => !c.destroyed))
            {
                var cc = (Component)c.MemberwiseCloneForUnity();
                cc.gameObject = go;
                if (cc is Transform t) { t.children = new List<Transform>(); t.parent = null; go.transform = t; }
                go.components.Add(cc);
                map[c] = cc;
            }
            if (parent != null) go.transform.SetParent(parent, false);
            foreach (var child in src.transform.children) CopyTree(child.gameObject, map, made, go.transform);
            return go;
        }

        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.Name == "children" || f.Name == "<parent>k__BackingField" && c is Transform) continue;
                    var v = f.GetValue(c);
                    if (v is Object o && map.TryGetValue(o, out var m)) f.SetValue(c, m);
                    else if (v is Events.UnityEventBase ev) f.SetValue(c, ev.CopyPersistent(map));
                    else if (v is IList list && f.FieldType.IsGenericType && !(v is Array))
                    {
                        var nl = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var e in list) nl.Add(e is Object eo && map.TryGetValue(eo, out var em) ? em : e);
                        f.SetValue(c, nl);
                    }
                }
        }
    }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        public Transform parent { get; internal set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public Transform root => parent == null ? this : parent.root;

        public Vector3 position
        {
            // Position is the parent's position plus the local offset, ignoring parent rotation
            // and scale, which Unity applies.
            get => parent == null ? localPosition : parent.position + localPosition;
            set => localPosition = parent == null ? value : value - parent.position;
        }
        /// <summary>
        /// Subtracts the position only; Unity also undoes rotation and scale.
        /// </summary>
        public Vector3 InverseTransformPoint(Vector3 world) => world - position;

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            bool was = gameObject.activeInHierarchy;
            if (parent != null) parent.children.Remove(this);
            else EngineLoop.Roots.Remove(gameObject);
            parent = p;
            if (p != null) p.children.Add(this);
            else if (!gameObject.isAsset) EngineLoop.Roots.Add(gameObject);
            if (p != null && p.gameObject.isAsset) gameObject.isAsset = true;
            bool now = gameObject.activeInHierarchy;
            if (!was && now) EngineLoop.Activated(gameObject);
            else if (was && !now) EngineLoop.Deactivated(gameObject);
        }
        public void SetAsLastSibling()
        {
            if (parent == null) return;
            parent.children.Remove(this);
            parent.children.Add(this);
        }
    }

    /// <summary>Sizes and anchors are plain fields; rect is the size around the pivot, stretched along parent axes whose anchors differ.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new Vector2(0.5f, 0.5f), anchorMax = new Vector2(0.5f, 0.5f), pivot = new Vector2(0.5f, 0.5f);
        /// <summary>
        /// offsetMin, offsetMax and anchoredPosition are independent here and unused by rect, while
        /// in Unity the offsets are derived from sizeDelta, anchors and anchoredPosition.
        /// </summary>
        public Vector2 sizeDelta, anchoredPosition, offsetMin, offsetMax;

        public Rect rect
        {
            get
            {
                var p = parent as RectTransform;
                float w = sizeDelta.x, h = sizeDelta.y;
                if (p != null) { var pr = p.rect; w += pr.width * (anchorMax.x - anchorMin.x); h += pr.height * (anchorMax.y - anchorMin.y); }
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }
    }

    public static class RectTransformUtility
    {
        public static Bounds CalculateRelativeRectTransformBounds(Transform root, Transform child)
        {
            // Uses only the child's own rect, where Unity encloses the rects of the child and all
            // its descendants.
            var r = ((RectTransform)child).rect;
            var offset = child.position - root.position;
            return new Bounds(new Vector3(r.xMin + offset.x, r.yMin + offset.y, 0f), new Vector3(r.xMax + offset.x, r.yMax + offset.y, 0f));
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, registered;

        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);

        /// <summary>Runs a Unity message (Awake, Start, Update, ...) if the class declares one; patches on it run too.</summary>
        internal void Call(string message)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                // The method's return value is dropped, so an IEnumerator Start never runs as a
                // coroutine, which Unity would start.
                try { m.Invoke(this, null); }
                catch (TargetInvocationException e) { Debug.LogError(GetType().Name + "." + message + ": " + e.InnerException); }
                return;
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal Coroutine waitingOn;
        internal bool done;
    }
}
