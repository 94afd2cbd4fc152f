// Plain stand-in for Unity's object model (Object, GameObject, Component, Transform, RectTransform, MonoBehaviour), written from Hearthfolk's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public enum FindObjectsSortMode { None, InstanceID }
    public enum HideFlags { None = 0, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        private static int s_nextId;
        private readonly int _id = ++s_nextId;
        internal bool m_destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed, bNull = b is null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o.m_destroyed;
        public override bool Equals(object o) => o is Object other ? this == other : o is null && m_destroyed;
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object o) => Host.ScheduleDestroy(o);
        public static void DestroyImmediate(Object o) => Host.DestroyNow(o);
        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }

        public static T Instantiate<T>(T original) where T : Object => Host.Clone(original, null, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => Host.Clone(original, parent, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => Host.Clone(original, null, position, rotation);

        /// <summary>
        /// The sort mode is ignored here, while Unity sorts by instance ID when asked to.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object => Host.Find<T>(false);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;
        private readonly Transform _transform;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            _transform = new Transform();
            Attach(_transform);
            Host.Register(this);
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform => _transform;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => m_activeSelf && (_transform.parent == null || _transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Compares strings only; Unity reports an error when the tag is not defined.
        /// </summary>
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            bool was = activeInHierarchy;
            m_activeSelf = value;
            if (was != activeInHierarchy) Host.ActivationChanged(this, !was);
        }

        internal void Attach(Component c)
        {
            c.m_gameObject = this;
            m_components.Add(c);
            Host.Version++;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (activeInHierarchy) Host.Wake(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => m_components.FirstOrDefault(c => !c.m_destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = _transform; t != null; t = t.parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
        public Component GetComponentInParent(Type type)
        {
            for (var t = _transform; t != null; t = t.parent)
                if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent(type) is Component c) return c;
            return null;
        }

        /// <summary>
        /// Unity gives Cylinder a CapsuleCollider and Plane and Quad a MeshCollider, and fills the
        /// MeshFilter with a mesh; this stub gives those three a BoxCollider and leaves the mesh
        /// unset.
        /// </summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>();
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: go.AddComponent<CapsuleCollider>(); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;
        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject?.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }
        public T GetComponent<T>() => m_gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => m_gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => m_gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>() => m_gameObject.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_gameObject.GetComponentInParent<T>();
        public Component GetComponentInParent(Type type) => m_gameObject.GetComponentInParent(type);
    }

    public class Behaviour : Component
    {
        internal bool m_enabledField = true;
        public bool enabled
        {
            get => m_enabledField;
            set
            {
                if (m_enabledField == value) return;
                m_enabledField = value;
                if (m_gameObject != null && m_gameObject.activeInHierarchy) Host.EnabledChanged(this, value);
            }
        }
        public bool isActiveAndEnabled => m_enabledField && m_gameObject != null && m_gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public void Invoke(string method, float delay) => Host.AddInvoke(this, method, delay, -1f);
        public void InvokeRepeating(string method, float delay, float rate) => Host.AddInvoke(this, method, delay, rate);
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        private readonly List<Transform> _children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public Transform root => _parent == null ? this : _parent.root;
        public IEnumerator GetEnumerator() => _children.ToList().GetEnumerator();

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            var pos = position; var rot = rotation; var scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            if (wasActive != gameObject.activeInHierarchy) Host.ActivationChanged(gameObject, !wasActive);
        }
        private static float Div(float a, float b) => Math.Abs(b) < 1e-9f ? a : a / b;
        internal void DetachForDestroy() { _parent?._children.Remove(this); _parent = null; }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var local = Quaternion.Inverse(rotation) * (p - position);
            var s = lossyScale;
            return new Vector3(Div(local.x, s.x), Div(local.y, s.y), Div(local.z, s.z));
        }
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                t = t._children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }
        public bool IsChildOf(Transform p) { for (var t = this; t != null; t = t._parent) if (t == p) return true; return false; }
    }

    /// <summary>A UI rectangle of sizeDelta around its pivot, placed by its game object's transform.</summary>
    public sealed class RectTransform : Component
    {
        /// <summary>
        /// Unlike Unity, where RectTransform derives from Transform and takes its place, this is a
        /// separate component that uses the game object's Transform; rect comes only from sizeDelta
        /// and pivot, with no anchors or parent size.
        /// </summary>
        public Vector2 sizeDelta { get; set; }
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Rect rect => new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y);

        /// <summary>Bottom-left, top-left, top-right, bottom-right, in world space.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            var r = rect;
            corners[0] = transform.TransformPoint(new Vector3(r.xMin, r.yMin, 0f));
            corners[1] = transform.TransformPoint(new Vector3(r.xMin, r.yMax, 0f));
            corners[2] = transform.TransformPoint(new Vector3(r.xMax, r.yMax, 0f));
            corners[3] = transform.TransformPoint(new Vector3(r.xMax, r.yMin, 0f));
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Both follow game time here; in Unity unscaledTime ignores the time scale and
        /// realtimeSinceStartup is real elapsed time.
        /// </summary>
        public static float unscaledTime => time;
        public static float realtimeSinceStartup => time;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogException(Exception e) => Console.WriteLine("[Exception] " + e);
    }
}
