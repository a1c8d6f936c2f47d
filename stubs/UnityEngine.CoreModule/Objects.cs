// Stand-in for UnityEngine.CoreModule (Unity engine): objects, the GameObject/Component/Transform hierarchy,
// RectTransform geometry, MonoBehaviour life cycle and the frame step that the host drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public interface ISerializationCallbackReceiver { }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public static bool operator ==(Object x, Object y)
        {
            bool xNull = (object)x == null || x.destroyed, yNull = (object)y == null || y.destroyed;
            return xNull && yNull || !xNull && !yNull && ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) { return !(x == y); }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(this); }
        public static implicit operator bool(Object o) { return o != null; }

        public static void Destroy(Object obj)
        {
            // Destruction happens at once, children first, and OnDestroy runs inside this call,
            // while Unity delays it to the end of the current frame.
            if (obj == null) return;
            if (obj is GameObject go) go.DestroyTree();
            else if (obj is Component c && !(c is Transform)) { c.gameObject.components.Remove(c); c.DestroyComponent(); }
            else obj.destroyed = true;
        }
    }

    public class ScriptableObject : Object { }
    public class Sprite : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal static readonly List<GameObject> all = new List<GameObject>();
        bool active = true;
        public GameObject() : this("GameObject") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = Array.Exists(components, t => t == typeof(RectTransform));
            Transform t0 = rect ? new RectTransform() : new Transform();
            t0.gameObject = this; this.components.Add(t0);
            all.Add(this);
            foreach (Type type in components) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }
        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy
        {
            get { return !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }
        /// <summary>
        /// Only the flag changes; no OnEnable or OnDisable runs, as they would in Unity.
        /// </summary>
        public void SetActive(bool value) { active = value; }
        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) && !(transform is RectTransform))
            {
                RectTransform rect = new RectTransform(); rect.gameObject = this;
                Transform old = transform; components[0] = rect;
                rect.CopyFrom(old);
                return rect;
            }
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.live.Add(b);
            // Awake runs here even when the object is inactive, where Unity waits until it first
            // becomes active, and OnEnable and Start are never called by this stub.
            c.Awake0();
            return c;
        }
        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
        public T GetComponent<T>() { foreach (Component c in components) if (c is T t && !c.destroyed) return t; return default(T); }
        public Component GetComponent(Type type) { foreach (Component c in components) if (type.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        internal void DestroyTree()
        {
            if (destroyed) return;
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.DestroyTree();
            transform.SetParent(null, false);
            foreach (Component c in components.ToArray()) c.DestroyComponent();
            destroyed = true;
            all.Remove(this);
        }
        /// <summary>Every live root object, in creation order (the stand-in's scene).</summary>
        public static List<GameObject> Roots() { return all.FindAll(g => g.transform.parent == null); }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get { return owner; } internal set { owner = value; } }
        public Transform transform { get { return owner.transform; } }
        public new string name { get { return owner.name; } set { owner.name = value; } }
        public T GetComponent<T>() { return owner.GetComponent<T>(); }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent) { T found = t.gameObject.GetComponent<T>(); if (found != null && t.gameObject.activeInHierarchy) return found; }
            return default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            List<T> found = new List<T>(); Collect(transform, includeInactive, found); return found.ToArray();
        }
        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            foreach (Component c in t.gameObject.components) if (c is T item && !c.destroyed) found.Add(item);
            for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), includeInactive, found);
        }
        internal virtual void DestroyComponent() { destroyed = true; }
        internal void Awake0() { Call("Awake"); }
        internal void Call(string method)
        {
            for (Type t = GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) { m.Invoke(this, null); return; }
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Toggling enabled runs no OnEnable or OnDisable here, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled { get { return !destroyed && enabled && gameObject != null && gameObject.activeInHierarchy; } }
    }

    public class Camera : Behaviour { }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();
        internal override void DestroyComponent()
        {
            if (destroyed) return;
            // Only OnDestroy runs, while Unity calls OnDisable first for an enabled, active
            // behaviour.
            Call("OnDestroy"); live.Remove(this); base.DestroyComponent();
        }
    }

    /// <summary>The host's frame step: the game loop that Unity itself would run.</summary>
    public static class HostFrame
    {
        public const float Step = 1f / 60f;
        /// <summary>Runs one frame: time advances, then Update, LateUpdate and OnGUI of the live, enabled behaviours.</summary>
        public static void Run()
        {
            Time.frameCount++;
            Time.realtimeSinceStartup += Step;
            foreach (string phase in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (MonoBehaviour b in MonoBehaviour.live.ToArray())
                    if (b.isActiveAndEnabled) Unwrap(() => b.Call(phase));
        }
        static void Unwrap(Action action)
        {
            // An exception thrown by a behaviour is rethrown unwrapped and ends the frame for
            // every later behaviour, while Unity logs it and goes on with the next one.
            try { action(); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 position0, scale0 = Vector3.one;
        public Transform parent { get { return parentT; } set { SetParent(value, true); } }
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        public virtual Vector3 localPosition { get { return position0; } set { position0 = value; } }
        public Vector3 localScale { get { return scale0; } set { scale0 = value; } }
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = worldPositionStays ? TransformPoint0() : Vector3.zero;
            if (parentT != null) parentT.children.Remove(this);
            parentT = p;
            if (p != null) p.children.Add(this);
            // Only the world position is kept, and scale is left as it was, so a child moved under
            // a scaled parent changes its world size, which Unity would offset by adjusting
            // localScale.
            if (worldPositionStays) localPosition = p == null ? world : p.InverseTransformPoint(world);
        }
        Vector3 TransformPoint0() { return parentT == null ? localPosition : parentT.TransformPoint(localPosition); }
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = Vector3.Scale(p, scale0) + localPosition;
            return parentT == null ? local : parentT.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            Vector3 d = inParent - localPosition;
            return new Vector3(d.x / scale0.x, d.y / scale0.y, scale0.z == 0f ? 0f : d.z / scale0.z);
        }
        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentT) if (t == p) return true;
            return false;
        }
        public Transform Find(string n)
        {
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                Transform next = null;
                foreach (Transform c in t.children) if (c.gameObject.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() { return new List<Transform>(children).GetEnumerator(); }
        internal void CopyFrom(Transform old)
        {
            parentT = old.parentT; if (parentT != null) parentT.children[parentT.children.IndexOf(old)] = this;
            children.AddRange(old.children); foreach (Transform c in children) c.parentT = this;
            scale0 = old.scale0;
        }
    }

    /// <summary>Unity's rect layout: the rect follows the anchors, pivot and sizeDelta inside the parent's rect;
    /// a rect with no rect parent lies in the screen, whose units are pixels.</summary>
    public class RectTransform : Transform, IEnumerable
    {
        Vector2 min = new Vector2(.5f, .5f), max = new Vector2(.5f, .5f), pivot0 = new Vector2(.5f, .5f), anchored, size = new Vector2(100f, 100f);
        float z;
        public Vector2 anchorMin { get { return min; } set { min = value; } }
        public Vector2 anchorMax { get { return max; } set { max = value; } }
        public Vector2 pivot { get { return pivot0; } set { pivot0 = value; } }
        public Vector2 anchoredPosition { get { return anchored; } set { anchored = value; } }
        public Vector2 sizeDelta { get { return size; } set { size = value; } }
        public Vector2 offsetMin
        {
            get { return anchored - new Vector2(size.x * pivot0.x, size.y * pivot0.y); }
            set { Vector2 hi = offsetMax; size = hi - value; anchored = value + new Vector2(size.x * pivot0.x, size.y * pivot0.y); }
        }
        public Vector2 offsetMax
        {
            get { return anchored + new Vector2(size.x * (1f - pivot0.x), size.y * (1f - pivot0.y)); }
            set { Vector2 lo = offsetMin; size = value - lo; anchored = lo + new Vector2(size.x * pivot0.x, size.y * pivot0.y); }
        }
        Rect ParentRect
        {
            get
            {
                RectTransform p = parentT as RectTransform;
                return p != null ? p.rect : new Rect(0f, 0f, Screen.width, Screen.height);
            }
        }
        public Rect rect
        {
            get
            {
                Rect p = ParentRect;
                float w = p.width * (max.x - min.x) + size.x, h = p.height * (max.y - min.y) + size.y;
                return new Rect(-pivot0.x * w, -pivot0.y * h, w, h);
            }
        }
        public override Vector3 localPosition
        {
            get
            {
                Rect p = ParentRect;
                float ax = min.x + (max.x - min.x) * pivot0.x, ay = min.y + (max.y - min.y) * pivot0.y;
                return new Vector3(p.xMin + p.width * ax + anchored.x, p.yMin + p.height * ay + anchored.y, z);
            }
            set
            {
                Vector3 now = localPosition;
                anchored += new Vector2(value.x - now.x, value.y - now.y); z = value.z;
            }
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase, ISerializationCallbackReceiver
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void RemoveAllListeners() { listeners.Clear(); }
        public void Invoke() { foreach (UnityAction a in listeners.ToArray()) a(); }
    }

    public class UnityEvent<T0> : UnityEventBase, ISerializationCallbackReceiver
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> a in listeners.ToArray()) a(arg0); }
    }
}
