// Stand-in for the Unity engine's object model: Object, GameObject, Component, Transform,
// MonoBehaviour with its lifecycle (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate,
// OnGUI, OnDisable, OnDestroy), coroutines, Time, Debug and Application. EngineLoop is what the
// game's player loop does: the host calls Frame() and Gui() to drive live components.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum SendMessageOptions { RequireReceiver, DontRequireReceiver }
    public enum Space { World, Self }

    public class Object
    {
        static int nextId;
        internal bool destroyed;
        readonly int id = ++nextId;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override int GetHashCode() => id;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override string ToString() => name;
        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        public static implicit operator bool(Object o) => Alive(o);
        public static bool operator ==(Object a, Object b) { bool la = Alive(a), lb = Alive(b); if (!la || !lb) return la == lb; return ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);

        public static void Destroy(Object o) { Destroy(o, 0f); }
        public static void Destroy(Object o, float delay)
        {
            if (!Alive(o)) return;
            if (delay > 0f) { EngineLoop.Later(delay, () => DestroyImmediate(o)); return; }
            // With no delay the object is destroyed at once here, so it already reads as gone on
            // the next line; Unity waits until the end of the current frame to destroy it.
            DestroyImmediate(o);
        }
        public static void DestroyImmediate(Object o)
        {
            if (!Alive(o)) return;
            if (o is GameObject go) go.DestroyObject();
            else if (o is Component c) c.DestroyComponent();
            else o.destroyed = true;
        }
        /// <summary>
        /// Does nothing here, so EngineLoop.Reset destroys these objects along with the rest; Unity
        /// keeps an object passed here alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object o) { }
        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent);
        /// <summary>
        /// worldPositionStays is ignored here: the copy always keeps its local values under the
        /// parent, as with false, while Unity with true keeps the original's world position.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var copy = (T)Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var copy = Instantiate(original, position, rotation);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            t?.SetParent(parent, true);
            return copy;
        }
        public static Object Instantiate(Object original) => Clone(original, null);
        static Object Clone(Object original, Transform parent)
        {
            if (original is GameObject go) return go.CloneObject(parent);
            if (original is Component c) { var g = c.gameObject.CloneObject(parent); return g.GetComponent(c.GetType()); }
            var copy = (Object)original.MemberwiseClone(); copy.destroyed = false; return copy;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T))) return GameObject.Live.OfType<T>().ToArray();
            return GameObject.Live.Where(g => g.activeInHierarchy).SelectMany(g => g.components).Where(c => c && !(c is Behaviour b && !b.enabled)).OfType<T>().ToArray();
        }
        public static Object[] FindObjectsOfType(Type type) => GameObject.Live.SelectMany(g => g.components).Where(c => c && type.IsInstanceOfType(c)).ToArray();
        public static Object FindObjectOfType(Type type) => FindObjectsOfType(type).FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        static readonly List<GameObject> live = new List<GameObject>();
        internal static IEnumerable<GameObject> Live => live.Where(g => g).ToArray();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelf_ = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name; live.Add(this);
            AddComponentInternal(typeof(Transform), false);
            foreach (var t in types) AddComponent(t);
        }
        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => activeSelf_;
        public bool activeInHierarchy => activeSelf_ && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;
        public void SetActive(bool value)
        {
            if (activeSelf_ == value) return;
            activeSelf_ = value;
            foreach (var b in GetComponentsInChildren<Behaviour>(true)) if (b.enabled) EngineLoop.Send(b, value ? "OnEnable" : "OnDisable");
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => AddComponentInternal(type, true);
        Component AddComponentInternal(Type type, bool awake)
        {
            // A RectTransform takes the place of the plain Transform, as UI objects have it.
            if (typeof(Transform).IsAssignableFrom(type) && components.Count > 0 && components[0] is Transform old)
            {
                if (type.IsInstanceOfType(old)) return old;
                var replacement = (Transform)Activator.CreateInstance(type, true); replacement.gameObject_ = this; replacement.name = name;
                replacement.TakeOver(old); components[0] = replacement; return replacement;
            }
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(required.m_Type0) == null) AddComponentInternal(required.m_Type0, awake);
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject_ = this; c.name = name; components.Add(c);
            if (awake) EngineLoop.Added(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => components.FirstOrDefault(c => c && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && !o); }
        public T[] GetComponents<T>() => components.Where(c => c).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T GetComponentInChildren<T>(bool inactive) => transform.GetComponentInChildren<T>(inactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool inactive) => transform.GetComponentsInChildren<T>(inactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
        /// <summary>
        /// options is ignored here, so a message that no component handles passes silently, while
        /// Unity with RequireReceiver logs an error.
        /// </summary>
        public void SendMessage(string method, object value = null, SendMessageOptions options = SendMessageOptions.RequireReceiver) { foreach (var c in components.ToArray()) EngineLoop.Send(c, method, value); }
        public static GameObject Find(string name) => Live.FirstOrDefault(g => g.name == name);
        public static GameObject FindWithTag(string tag) => Live.FirstOrDefault(g => g.tag == tag);
        public static GameObject[] FindGameObjectsWithTag(string tag) => Live.Where(g => g.tag == tag).ToArray();
        public static GameObject CreatePrimitive(PrimitiveType type) { var g = new GameObject(type.ToString()); g.AddComponent<MeshFilter>(); g.AddComponent<MeshRenderer>(); return g; }
        internal void DestroyObject()
        {
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyObject();
            foreach (var c in components.Where(c => !(c is Transform)).Reverse().ToArray()) c.DestroyComponent();
            destroyed = true; live.Remove(this);
            transform.parent_?.children.Remove(transform); transform.destroyed = true;
        }
        internal GameObject CloneObject(Transform parent)
        {
            var copy = new GameObject(name + "(Clone)") { layer = layer, tag = tag, activeSelf_ = activeSelf_ };
            copy.transform.CopyFrom(transform);
            foreach (var c in components.Skip(1).Where(c => c))
            {
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                foreach (var f in AllFields(c.GetType())) f.SetValue(n, f.GetValue(c));
                n.gameObject_ = copy; n.destroyed = false; copy.components.Add(n);
            }
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.CloneObject(copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var n in copy.components.Skip(1).ToArray()) EngineLoop.Added(n);
            return copy;
        }
        static IEnumerable<FieldInfo> AllFields(Type t)
        {
            for (; t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)) if (!f.IsInitOnly) yield return f;
        }
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Component : Object
    {
        internal GameObject gameObject_;
        public GameObject gameObject => gameObject_;
        public Transform transform => gameObject_?.transform;
        public string tag { get => gameObject.tag; set => gameObject.tag = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool inactive) => GetComponentsInChildren<T>(inactive).FirstOrDefault();
        public Component GetComponentInChildren(Type type, bool inactive) => GetComponentsInChildren<Component>(inactive).FirstOrDefault(c => type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool inactive) => transform.Descendants(inactive).SelectMany(t => t.gameObject.components).Where(c => c).OfType<T>().ToArray();
        public T GetComponentInParent<T>() { for (Transform t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null && !(c is Object o && !o)) return c; } return default; }
        public T[] GetComponentsInParent<T>() { var list = new List<T>(); for (Transform t = transform; t != null; t = t.parent) list.AddRange(t.gameObject.GetComponents<T>()); return list.ToArray(); }
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        public void SendMessage(string method, object value = null) => gameObject.SendMessage(method, value);
        internal void DestroyComponent()
        {
            if (destroyed) return;
            if (this is Behaviour b && b.enabled && gameObject.activeInHierarchy) EngineLoop.Send(this, "OnDisable");
            if (EngineLoop.Awoken(this)) EngineLoop.Send(this, "OnDestroy");
            destroyed = true; gameObject?.components.Remove(this); EngineLoop.Removed(this);
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parent_;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPosition_; Quaternion localRotation_ = Quaternion.identity; Vector3 localScale_ = Vector3.one;
        internal IEnumerable<Transform> Children => children.Where(c => c);
        internal void TakeOver(Transform old)
        {
            parent_ = old.parent_; if (parent_ != null) parent_.children[parent_.children.IndexOf(old)] = this;
            children.AddRange(old.children); foreach (var c in children) c.parent_ = this;
            localPosition_ = old.localPosition_; localRotation_ = old.localRotation_; localScale_ = old.localScale_;
        }
        internal IEnumerable<Transform> Descendants(bool inactive)
        {
            if (!inactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in children.ToArray()) foreach (var d in c.Descendants(inactive)) yield return d;
        }
        public Transform parent { get => parent_; set => SetParent(value, true); }
        public Transform root => parent_ == null ? this : parent_.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            parent_?.children.Remove(this); parent_ = p; p?.children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; localScale = p == null ? scale : Vector3.Scale(scale, Inverse(p.lossyScale)); }
        }
        static Vector3 Inverse(Vector3 s) => new Vector3(s.x == 0 ? 0 : 1 / s.x, s.y == 0 ? 0 : 1 / s.y, s.z == 0 ? 0 : 1 / s.z);
        public void SetAsLastSibling() { if (parent_ != null) { parent_.children.Remove(this); parent_.children.Add(this); } }
        public void SetAsFirstSibling() { if (parent_ != null) { parent_.children.Remove(this); parent_.children.Insert(0, this); } }
        public void SetSiblingIndex(int i) { if (parent_ != null) { parent_.children.Remove(this); parent_.children.Insert(Math.Min(i, parent_.children.Count), this); } }
        public int GetSiblingIndex() => parent_ == null ? 0 : parent_.children.IndexOf(this);
        public Transform Find(string n) => children.FirstOrDefault(c => c && c.name == n);
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parent_) if (t == p) return true; return false; }
        public void DetachChildren() { foreach (var c in children.ToArray()) c.SetParent(null); }
        public Vector3 localPosition { get => localPosition_; set => localPosition_ = value; }
        public Quaternion localRotation { get => localRotation_; set => localRotation_ = value; }
        public Vector3 localScale { get => localScale_; set => localScale_ = value; }
        public Vector3 localEulerAngles { get => localRotation_.eulerAngles; set => localRotation_ = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => parent_ == null ? localPosition_ : parent_.TransformPoint(localPosition_);
            set => localPosition_ = parent_ == null ? value : parent_.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parent_ == null ? localRotation_ : parent_.rotation * localRotation_;
            set => localRotation_ = parent_ == null ? value : Quaternion.Inverse(parent_.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => parent_ == null ? localScale_ : Vector3.Scale(parent_.lossyScale, localScale_);
        public Vector3 up { get => rotation * Vector3.up; set => rotation = Quaternion.FromToRotation(Vector3.up, value); }
        public Vector3 right { get => rotation * Vector3.right; set => rotation = Quaternion.FromToRotation(Vector3.right, value); }
        /// <summary>
        /// The setter drops its value here, unlike Unity, where setting forward turns the transform
        /// to face that direction.
        /// </summary>
        public Vector3 forward { get => rotation * Vector3.forward; set { } }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 TransformPoint(float x, float y, float z) => TransformPoint(new Vector3(x, y, z));
        public Vector3 InverseTransformPoint(Vector3 p) => Vector3.Scale(Inverse(lossyScale), Quaternion.Inverse(rotation) * (p - position));
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public Vector3 TransformVector(Vector3 v) => rotation * Vector3.Scale(lossyScale, v);
        public void Translate(Vector3 d) => position += rotation * d;
        public void Translate(Vector3 d, Space space) => position += space == Space.World ? d : rotation * d;
        public void Rotate(Vector3 e) => localRotation_ = localRotation_ * Quaternion.Euler(e);
        public void Rotate(float x, float y, float z) => Rotate(new Vector3(x, y, z));
        public void Rotate(Vector3 axis, float angle) => localRotation_ = localRotation_ * Quaternion.AngleAxis(angle, axis);
        public void LookAt(Vector3 p) => rotation = Quaternion.LookRotation(p - position);
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        internal void CopyFrom(Transform t) { localPosition_ = t.localPosition_; localRotation_ = t.localRotation_; localScale_ = t.localScale_; }
    }

    public class Behaviour : Component
    {
        bool enabled_ = true;
        public bool enabled
        {
            get => enabled_;
            set { if (enabled_ == value) return; enabled_ = value; if (EngineLoop.Awoken(this) && gameObject.activeInHierarchy) EngineLoop.Send(this, value ? "OnEnable" : "OnDisable"); }
        }
        public bool isActiveAndEnabled => enabled_ && gameObject != null && gameObject.activeInHierarchy;
    }

    public class YieldInstruction { }
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner; internal float waitUntil; internal bool done; internal Func<bool> waitFor;
    }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float s) { seconds = s; } }
    public sealed class WaitForSecondsRealtime : YieldInstruction { internal readonly float seconds; public WaitForSecondsRealtime(float s) { seconds = s; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public sealed class WaitUntil : YieldInstruction { internal readonly Func<bool> test; public WaitUntil(Func<bool> test) { this.test = test; } }
    public sealed class WaitWhile : YieldInstruction { internal readonly Func<bool> test; public WaitWhile(Func<bool> test) { this.test = test; } }

    public class MonoBehaviour : Behaviour
    {
        public bool useGUILayout { get; set; } = true;
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.Start(this, routine);
        public Coroutine StartCoroutine(string method) => StartCoroutine((IEnumerator)GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(this, null));
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopCoroutine(IEnumerator routine) => EngineLoop.Stop(this, routine);
        public void StopAllCoroutines() => EngineLoop.StopAll(this);
        public void Invoke(string method, float delay) => EngineLoop.Later(delay, () => { if (this) EngineLoop.Send(this, method); });
        /// <summary>
        /// Does nothing here, so calls queued by Invoke still run; Unity cancels every pending
        /// Invoke on this behaviour.
        /// </summary>
        public void CancelInvoke() { }
        public static void print(object message) => Debug.Log(message);
    }

    /// <summary>The game's player loop: lifecycle messages, coroutines and delayed calls.</summary>
    public static class EngineLoop
    {
        static readonly List<Component> awoken = new List<Component>();
        static readonly HashSet<Component> awokenSet = new HashSet<Component>();
        static readonly List<Component> pendingStart = new List<Component>();
        static readonly List<Coroutine> routines = new List<Coroutine>();
        static readonly List<(float at, Action act)> later = new List<(float, Action)>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Whatever the host wants printed when Debug logs.</summary>
        public static Action<string> Log = Console.WriteLine;

        internal static bool Awoken(Component c) => awokenSet.Contains(c);
        internal static void Added(Component c)
        {
            awoken.Add(c); awokenSet.Add(c);
            if (!c.gameObject.activeInHierarchy) return;
            Send(c, "Awake");
            if (c is Behaviour b && b.enabled && c) Send(c, "OnEnable");
            if (c) pendingStart.Add(c);
        }
        internal static void Removed(Component c) { awokenSet.Remove(c); awoken.Remove(c); pendingStart.Remove(c); routines.RemoveAll(r => r.owner == c); }

        static MethodInfo Method(Type t, string name)
        {
            if (methods.TryGetValue((t, name), out var m)) return m;
            for (Type k = t; k != null && m == null; k = k.BaseType) m = k.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return methods[(t, name)] = m;
        }
        internal static void Send(Component c, string name, object arg = null)
        {
            var m = Method(c.GetType(), name); if (m == null) return;
            object result;
            try { result = m.Invoke(c, m.GetParameters().Length == 0 ? null : new[] { arg }); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); return; }
            if (result is IEnumerator routine && c is MonoBehaviour mb) Start(mb, routine);
        }

        internal static Coroutine Start(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { owner = owner }; co.stack.Push(routine); routines.Add(co); Step(co); return co;
        }
        internal static void Stop(MonoBehaviour owner, IEnumerator routine) { foreach (var r in routines) if (r.owner == owner && r.stack.Contains(routine)) r.done = true; }
        internal static void StopAll(MonoBehaviour owner) { foreach (var r in routines) if (r.owner == owner) r.done = true; }
        public static void Later(float delay, Action act) => later.Add((Time.time + delay, act));

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                if (!co.owner || co.stack.Count == 0) { co.done = true; return; }
                if (co.waitFor != null) { if (!co.waitFor()) return; co.waitFor = null; }
                if (Time.time < co.waitUntil) return;
                var top = co.stack.Peek(); bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator nested: co.stack.Push(nested); continue;
                    case Coroutine other: co.waitFor = () => other.done; return;
                    case WaitForSeconds w: co.waitUntil = Time.time + w.seconds; return;
                    // The wait is counted in scaled Time.time here, so timeScale changes it; Unity
                    // waits on unscaled real time.
                    case WaitForSecondsRealtime w: co.waitUntil = Time.time + w.seconds; return;
                    case WaitUntil w: co.waitFor = w.test; return;
                    case WaitWhile w: co.waitFor = () => !w.test(); return;
                    default: return;
                }
            }
        }

        /// <summary>Runs a coroutine to its end at once, as a hook runner that waits on it does.</summary>
        public static void RunToEnd(IEnumerator routine, int maxFrames = 10000)
        {
            var holder = new GameObject("hook runner").AddComponent<MonoBehaviour>();
            var co = Start(holder, routine);
            for (int i = 0; i < maxFrames && !co.done; i++) Frame();
            Object.Destroy(holder.gameObject);
        }

        /// <summary>One frame: Start for new components, FixedUpdate, Update, coroutines, LateUpdate.</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            foreach (var c in pendingStart.ToArray()) if (c && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled)) { pendingStart.Remove(c); Send(c, "Start"); }
            // FixedUpdate runs exactly once per Frame whatever fixedDeltaTime is, while Unity runs
            // it zero or more times per frame to keep a fixed step.
            Each("FixedUpdate"); Each("Update");
            foreach (var co in routines.ToArray()) if (!co.done && (co.owner is Behaviour b && b.isActiveAndEnabled)) Step(co);
            routines.RemoveAll(r => r.done);
            foreach (var l in later.Where(l => l.at <= Time.time).ToArray()) { later.Remove(l); l.act(); }
            Each("LateUpdate");
            Input.EndFrame();
        }
        /// <summary>
        /// Components are called in the order they were added, because DefaultExecutionOrder is
        /// never read here, while Unity orders scripts by it.
        /// </summary>
        static void Each(string name)
        {
            foreach (var c in awoken.ToArray())
                if (c && !pendingStart.Contains(c) && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) Send(c, name);
        }
        /// <summary>Calls OnGUI of every live component, as the IMGUI pass does.</summary>
        public static void Gui()
        {
            GUI.BeginFrame();
            foreach (var c in awoken.ToArray())
                if (c && c is Behaviour b && b.enabled && c.gameObject.activeInHierarchy) { Event.current = Event.Pending(EventType.Repaint); Send(c, "OnGUI"); }
            Event.current = Event.Pending(EventType.Layout);
        }
        /// <summary>Drops every object, as loading a new scene does.</summary>
        public static void Reset()
        {
            foreach (var g in GameObject.Live) Object.DestroyImmediate(g);
            routines.Clear(); later.Clear(); pendingStart.Clear();
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        /// <summary>
        /// Sums the deltaTime arguments passed to Frame rather than wall-clock time, unlike Unity,
        /// which reports real seconds since startup.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
        public static float timeSinceLevelLoad => time;
        public static float fixedTime => time;
        public static float deltaTime { get; private set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; private set; } = 1f / 60f;
        public static float smoothDeltaTime => deltaTime;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        internal static void Advance(float dt) { unscaledDeltaTime = dt; deltaTime = dt * timeScale; time += deltaTime; unscaledTime += dt; frameCount++; }
    }

    public enum LogType { Error, Assert, Warning, Log, Exception }
    public static class Debug
    {
        public static void Log(object m) => EngineLoop.Log?.Invoke(m?.ToString());
        public static void LogWarning(object m) => EngineLoop.Log?.Invoke("[Warning] " + m);
        public static void LogError(object m) => EngineLoop.Log?.Invoke("[Error] " + m);
        public static void LogException(Exception e) => EngineLoop.Log?.Invoke("[Exception] " + e);
        public static void DrawLine(Vector3 a, Vector3 b, Color c, float d = 0) { }
        public static void DrawRay(Vector3 a, Vector3 d, Color c, float t = 0) { }
    }

    public enum RuntimePlatform { WindowsPlayer, LinuxPlayer, OSXPlayer }
    public static class Application
    {
        /// <summary>
        /// These are fixed answers whatever the host is (playing, focused, outside the editor,
        /// LinuxPlayer, version 1.0), while Unity reports the running player's actual state.
        /// </summary>
        public static bool isPlaying => true;
        public static bool isFocused => true;
        public static bool isEditor => false;
        public static string version => "1.0";
        public static int targetFrameRate { get; set; } = 60;
        public static string persistentDataPath => System.IO.Path.GetTempPath();
        public static string dataPath => AppContext.BaseDirectory;
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Handlers added here are dropped and never called, unlike Unity, which raises this event
        /// for each log message.
        /// </summary>
        public static event Action<string, string, LogType> logMessageReceived { add { } remove { } }
        /// <summary>
        /// Does nothing here, while in a Unity player it closes the application.
        /// </summary>
        public static void Quit() { }
        public static void OpenURL(string url) { }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    /// <summary>
    /// Not enforced here, so AddComponent adds a second component of such a type, while Unity
    /// refuses it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute { public readonly Type m_Type0; public RequireComponent(Type t) { m_Type0 = t; } }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene { public string name; public bool IsValid() => true; public int buildIndex; }
    public enum LoadSceneMode { Single, Additive }
    public static class SceneManager
    {
        /// <summary>
        /// Always returns a scene named Main, and sceneLoaded drops its handlers, while Unity
        /// reports the scene actually loaded and raises that event after each load.
        /// </summary>
        public static Scene GetActiveScene() => new Scene { name = "Main" };
        public static event Action<Scene, LoadSceneMode> sceneLoaded { add { } remove { } }
    }
}
