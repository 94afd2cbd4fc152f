// Plain stand-in for Unity's player loop: object registry, messages, Instantiate, Destroy and the frame loop, written from Hearthfolk's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace UnityEngine
{
    /// <summary>
    /// The host's part: what the engine does between the plug-in's calls. RunFrames is the one
    /// call that advances the world; the input and click queues stand for the player.
    /// </summary>
    public static class Host
    {
        private sealed class State { public bool Awoken, Started; }
        private sealed class PendingInvoke { public MonoBehaviour Target; public string Method; public float At, Rate; }

        private static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly HashSet<Object> PendingDestroy = new HashSet<Object>();
        private static readonly List<PendingInvoke> Invokes = new List<PendingInvoke>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Component, State> States =
            new System.Runtime.CompilerServices.ConditionalWeakTable<Component, State>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Exceptions thrown by the plug-in's messages, logged as Unity logs them and kept for the caller.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Runs at the start of each frame, after Time has advanced: the host's own systems tick here.</summary>
        public static event Action FrameStarted;

        /// <summary>Bumps whenever an object or component comes, goes, or turns active or inactive.</summary>
        internal static int Version;
        private static int s_activeVersion = -1;
        private static readonly List<Component> ActiveComponents = new List<Component>();

        internal static void Register(GameObject go)
        {
            Objects.Add(go);
            Version++;
        }

        /// <summary>The components of active objects, gathered again only after a change.</summary>
        internal static List<Component> Active()
        {
            if (s_activeVersion == Version) return ActiveComponents;
            s_activeVersion = Version;
            ActiveComponents.Clear();
            foreach (var g in Objects)
                if (!g.m_destroyed && g.activeInHierarchy) ActiveComponents.AddRange(g.m_components);
            return ActiveComponents;
        }

        private static State StateOf(Component c) => States.GetValue(c, _ => new State());

        internal static MethodInfo Message(Type type, string name)
        {
            if (Messages.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
                if (m != null) break;
            }
            return Messages[(type, name)] = m;
        }

        /// <summary>Sends a message by name, as Unity's SendMessage does; exceptions are logged, not thrown.</summary>
        public static void Send(Component c, string name)
        {
            var m = Message(c.GetType(), name);
            if (m == null) return;
            try { m.Invoke(c, null); }
            catch (TargetInvocationException e) { Report(e.InnerException ?? e); }
        }

        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }

        internal static void Wake(Component c)
        {
            var s = StateOf(c);
            if (!s.Awoken)
            {
                s.Awoken = true;
                Send(c, "Awake");
            }
            if (!c.m_destroyed && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnEnable");
        }

        internal static void ActivationChanged(GameObject go, bool nowActive)
        {
            Version++;
            foreach (var c in go.m_components.ToList())
            {
                if (c.m_destroyed) continue;
                if (nowActive) Wake(c);
                else if (c is Behaviour b && b.enabled && StateOf(c).Awoken) Send(c, "OnDisable");
            }
            foreach (Transform child in go.transform)
                if (child.gameObject.m_activeSelf) ActivationChanged(child.gameObject, nowActive);
        }

        internal static void EnabledChanged(Behaviour b, bool value)
        {
            if (!StateOf(b).Awoken) return;
            Send(b, value ? "OnEnable" : "OnDisable");
        }

        internal static void ScheduleDestroy(Object o)
        {
            if (!(o is null)) PendingDestroy.Add(o);
        }

        internal static void DestroyNow(Object o)
        {
            if (o is null || o.m_destroyed) return;
            PendingDestroy.Remove(o);
            Version++;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform) DestroyNow(child.gameObject);
                foreach (var c in go.m_components.ToList()) if (!(c is Transform)) DestroyNow(c);
                go.transform.DetachForDestroy();
                go.transform.m_destroyed = true;
                go.m_destroyed = true;
                Objects.Remove(go);
                Invokes.RemoveAll(i => i.Target.m_gameObject == go);
            }
            else if (o is Component c)
            {
                // Destroying a Transform here destroys its whole game object. Unity instead
                // refuses: it logs an error that a Transform component cannot be destroyed and
                // leaves the object in place.
                if (c is Transform) { DestroyNow(c.gameObject); return; }
                var s = StateOf(c);
                if (s.Awoken)
                {
                    if (c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, "OnDisable");
                    Send(c, "OnDestroy");
                }
                c.m_destroyed = true;
                c.gameObject.m_components.Remove(c);
                Invokes.RemoveAll(i => i.Target == c);
            }
            else o.m_destroyed = true;
        }

        internal static T[] Find<T>(bool includeInactive) where T : Object
        {
            var live = Objects.Where(g => !g.m_destroyed && (includeInactive || g.activeInHierarchy));
            if (typeof(T) == typeof(GameObject)) return live.Cast<T>().ToArray();
            if (!includeInactive) return Active().Where(c => !c.m_destroyed).OfType<T>().ToArray();
            return live.SelectMany(g => g.m_components).Where(c => !c.m_destroyed).OfType<T>().ToArray();
        }

        /// <summary>Every live game object, active or not, for the host's own queries.</summary>
        public static IEnumerable<GameObject> AllObjects => Objects.Where(g => !g.m_destroyed);

        // ---- Instantiate ----

        internal static T Clone<T>(T original, Transform parent, Vector3? position, Quaternion? rotation) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return (T)CopyAsset(original);

            var map = new Dictionary<Object, Object>();
            var root = CloneTree(source, map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, false);
            if (position.HasValue) root.transform.position = position.Value;
            if (rotation.HasValue) root.transform.rotation = rotation.Value;
            foreach (var pair in map)
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, pair.Value, map);
            root.m_activeSelf = source.m_activeSelf;
            if (root.activeInHierarchy) ActivationChanged(root, true);
            return (T)map[original];
        }

        private static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            copy.m_activeSelf = false;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (var c in source.m_components)
            {
                if (c is Transform || c.m_destroyed) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                if (c is Behaviour b) ((Behaviour)nc).m_enabledField = b.enabled;
                copy.Attach(nc);
                map[c] = nc;
            }
            foreach (Transform child in source.transform)
            {
                var cc = CloneTree(child.gameObject, map);
                cc.transform.SetParent(copy.transform, false);
                cc.m_activeSelf = child.gameObject.m_activeSelf;
            }
            return copy;
        }

        private static Object CopyAsset(Object original)
        {
            // Every instance field, serialized or not, is copied as a shallow reference, so a list
            // field ends up shared with the original. Unity clones a non-GameObject asset such as
            // a ScriptableObject through its serialized data instead.
            var copy = (Object)FormatterServices.GetUninitializedObject(original.GetType());
            for (var t = original.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(copy, f.GetValue(original));
            copy.name = original.name + "(Clone)";
            return copy;
        }

        private static readonly object Skip = new object();

        private static bool IsSerialized(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.IsDefined(typeof(SerializeField), false));

        private static void CopyFields(object from, object to, Dictionary<Object, Object> map, int depth = 0)
        {
            for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                 && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!IsSerialized(f)) continue;
                    var v = CopyValue(f.GetValue(from), map, depth);
                    if (v != Skip) f.SetValue(to, v);
                }
            }
        }

        private static object CopyValue(object v, Dictionary<Object, Object> map, int depth)
        {
            if (v == null) return null;
            if (v is Object o) return o.m_destroyed ? null : map.TryGetValue(o, out var m) ? m : o;
            var type = v.GetType();
            if (type.IsPrimitive || type.IsEnum || v is string || type.IsValueType) return v;
            if (depth > 10 || v is Delegate) return Skip;
            if (v is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++)
                {
                    var e = CopyValue(array.GetValue(i), map, depth + 1);
                    copy.SetValue(e == Skip ? null : e, i);
                }
                return copy;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in (IList)v)
                {
                    var e = CopyValue(item, map, depth + 1);
                    copy.Add(e == Skip ? null : e);
                }
                return copy;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false))
            {
                var copy = FormatterServices.GetUninitializedObject(type);
                var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                ctor?.Invoke(copy, null);
                CopyFields(v, copy, map, depth + 1);
                return copy;
            }
            return Skip;
        }

        // ---- Invoke ----

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float rate) =>
            Invokes.Add(new PendingInvoke { Target = target, Method = method, At = Time.time + delay, Rate = rate });

        private static void RunInvokes()
        {
            foreach (var i in Invokes.Where(i => i.At <= Time.time).ToList())
            {
                if (!Invokes.Contains(i)) continue;
                if (i.Rate > 0f) i.At += i.Rate; else Invokes.Remove(i);
                if (!i.Target || !i.Target.gameObject.activeInHierarchy) continue;
                Send(i.Target, i.Method);
            }
        }

        // ---- The frame loop ----

        private static List<MonoBehaviour> Running() =>
            Active().OfType<MonoBehaviour>().Where(b => !b.m_destroyed && b.enabled && StateOf(b).Awoken).ToList();

        private static void SendAll(List<MonoBehaviour> running, string message)
        {
            foreach (var b in running)
                if (!b.m_destroyed && b.isActiveAndEnabled) Send(b, message);
        }

        /// <summary>Runs frames of the given length: Time, Start, Update, FixedUpdate, LateUpdate, invokes, OnGUI, then the destroyed objects go.</summary>
        public static void RunFrames(int count, float seconds)
        {
            for (int n = 0; n < count; n++)
            {
                Time.deltaTime = seconds;
                // Here fixedDeltaTime simply follows the frame length. In Unity it is a separate
                // setting that the frame length does not change.
                Time.fixedDeltaTime = seconds;
                Time.time += seconds;
                Time.frameCount++;
                Input.BeginFrame();
                FrameStarted?.Invoke();
                var running = Running();
                foreach (var b in running)
                {
                    var s = StateOf(b);
                    if (s.Started || b.m_destroyed || !b.isActiveAndEnabled) continue;
                    s.Started = true;
                    Send(b, "Start");
                }
                SendAll(running, "Update");
                // FixedUpdate is sent exactly once per frame, after Update. Unity sends it before
                // Update, once for each fixed step that has built up, which can be zero or
                // several. For example, a 0.1 s frame at Unity's default 0.02 s step gives five
                // FixedUpdate calls there and one here.
                SendAll(running, "FixedUpdate");
                SendAll(running, "LateUpdate");
                RunInvokes();
                Input.BeginGui();
                // OnGUI is sent once per frame. Unity calls it at least twice per frame, for a
                // layout pass and a repaint pass, and once more for each input event, so code that
                // counts OnGUI calls sees fewer here.
                SendAll(Running(), "OnGUI");
                Input.EndFrame();
                foreach (var o in PendingDestroy.ToList()) DestroyNow(o);
            }
        }

        /// <summary>Runs frames until the given seconds of game time have passed.</summary>
        public static void RunSeconds(float seconds, float frame = 0.1f) => RunFrames(Mathf.CeilToInt(seconds / frame), frame);

        /// <summary>Holds a key down until Release.</summary>
        public static void Hold(KeyCode key) => Input.Hold(key);
        /// <summary>Lets a held key go: GetKeyUp (GetMouseButtonUp for Mouse0..2) answers true in the next frame.</summary>
        public static void Release(KeyCode key) => Input.Release(key);
        /// <summary>Presses a key for the next frame: GetKeyDown answers true once.</summary>
        public static void Press(KeyCode key) => Input.Press(key);
        /// <summary>Queues a click on the GUI control whose text is this: during the next OnGUI it returns true once.</summary>
        public static void Click(string text) => Input.QueueClick(control => control == text);
        /// <summary>Queues a click on the first GUI control whose text matches, such as a card that starts with a name.</summary>
        public static void ClickWhere(Func<string, bool> match) => Input.QueueClick(match);
        /// <summary>Queues a text that the next TextField returns.</summary>
        public static void TypeText(string text) => Input.QueueText(text);
    }
}
