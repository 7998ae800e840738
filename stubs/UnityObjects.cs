// Stand-in for UnityEngine's object model: Object lifetime (== null after Destroy), GameObject and
// Component hierarchy, Transform/RectTransform maths, MonoBehaviour with its messages and coroutines,
// and the frame loop (Engine.Frame) that a host drives. Called members only.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        static int nextId;
        internal static readonly List<Object> Live = new List<Object>();
        readonly int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        protected Object() { lock (Live) Live.Add(this); }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public override int GetHashCode() => id;

        static bool Dead(Object o) => ReferenceEquals(o, null) || o.destroyed;
        public static bool operator ==(Object a, Object b) => Dead(a) && Dead(b) || (!Dead(a) && ReferenceEquals(a, b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);

        internal virtual void OnDestroyed() { }
        /// <summary>
        /// The delay is ignored and the object is destroyed at once, whereas Unity's Destroy waits
        /// for the delay and then until the end of the frame, so there the object still compares
        /// non-null within the same frame.
        /// </summary>
        public static void Destroy(Object o, float delay = 0f) => DestroyImmediate(o);
        public static void DestroyImmediate(Object o)
        {
            if (Dead(o)) return;
            o.destroyed = true;
            lock (Live) Live.Remove(o);
            o.OnDestroyed();
        }
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject go = o as GameObject ?? (o as Component)?.gameObject;
            // A child's root is marked instead, whereas Unity keeps only root objects and, given a
            // child, warns and does nothing.
            if (go != null) go.transform.root.gameObject.persistent = true;
        }
        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            lock (Live)
                return Live.OfType<T>().Where(o => o is GameObject g ? g.activeInHierarchy
                    : o is Component c ? c.gameObject.activeInHierarchy : false).ToArray();
        }
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode mode) where T : Object
        {
            if (inactive == FindObjectsInactive.Exclude) return FindObjectsByType<T>(mode);
            lock (Live) return Live.OfType<T>().Where(o => o is GameObject || o is Component).ToArray();
        }
        public static T Instantiate<T>(T original) where T : Object => (T)original.Copy();
        /// <summary>
        /// MemberwiseClone runs no constructor, so the clone keeps its source's instance ID, is not
        /// in Live and shares its lists and references, whereas Unity's Instantiate gives a new ID,
        /// copies a GameObject's components and children and appends (Clone) to the name.
        /// </summary>
        internal virtual Object Copy() => (Object)MemberwiseClone();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object { lock (Object.Live) return Object.Live.OfType<T>().ToArray(); }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool persistent;
        bool active = true;
        public Transform transform { get; private set; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject gameObject => this;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            bool rect = types.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            Attach(transform);
            foreach (Type t in types) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        void Attach(Component c) { c.gameObject = this; c.name = name; components.Add(c); }

        public bool activeSelf => active;
        public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (active == value) return;
            active = value;
            // Only a behaviour not yet awoken gets Awake, whereas Unity also sends OnEnable on
            // activation and OnDisable on deactivation, which this stub never sends.
            if (value) foreach (MonoBehaviour b in GetComponentsInChildren<MonoBehaviour>()) b.Wake();
        }
        public bool CompareTag(string t)
        {
            if (!Tags.Defined.Contains(t)) throw new UnityException("Tag: " + t + " is not defined.");
            return tag == t;
        }

        public Component AddComponent(Type type)
        {
            // UI parts live on RectTransforms: the plain Transform is swapped, as the engine does.
            if (type.GetCustomAttribute<RequireRectTransformAttribute>(true) != null && !(transform is RectTransform)) UseRectTransform();
            var c = (Component)Activator.CreateInstance(type, true);
            Attach(c);
            if (c is MonoBehaviour b) b.Wake();
            return c;
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        void UseRectTransform()
        {
            Transform old = transform;
            var rt = new RectTransform();
            rt.CopyFrom(old);
            components[components.IndexOf(old)] = rt;
            rt.gameObject = this; rt.name = name;
            transform = rt;
            old.destroyed = true;
        }

        public Component GetComponent(Type t) => components.FirstOrDefault(c => !c.destroyed && t.IsInstanceOfType(c));
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(Transform t)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) return;
                found.AddRange(t.gameObject.GetComponents<T>());
                foreach (Transform child in t.children.ToArray()) Walk(child);
            }
            Walk(transform);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            // Inactive objects are searched too, whereas Unity's GetComponentInParent by default
            // returns only components on active objects.
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal override void OnDestroyed()
        {
            foreach (Transform child in transform.children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (Component c in components.ToArray()) DestroyImmediate(c);
            transform.parent?.children.Remove(transform);
        }
    }

    public class UnityException : Exception { public UnityException(string m) : base(m) { } }

    /// <summary>The tags defined in the game's project settings; CompareTag throws for any other.</summary>
    public static class Tags { public static readonly HashSet<string> Defined = new HashSet<string> { "Untagged", "Player" }; }

    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class RequireRectTransformAttribute : Attribute { }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set => owner = value; }
        public Transform transform => gameObject.transform;
        public string tag => gameObject.tag;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public bool CompareTag(string t) => gameObject.CompareTag(t);
        internal override void OnDestroyed() { if (owner != null && !owner.destroyed && !(this is Transform)) owner.components.Remove(this); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && !destroyed && gameObject.activeInHierarchy;
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentT;
        public virtual Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal void CopyFrom(Transform o)
        {
            localPosition = o.localPosition; localRotation = o.localRotation; localScale = o.localScale;
            parentT = o.parentT;
            if (parentT != null) parentT.children[parentT.children.IndexOf(o)] = this;
            children.AddRange(o.children);
            foreach (Transform c in children) c.parentT = this;
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public Transform root => parentT == null ? this : parentT.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 world = position; Quaternion worldRot = rotation;
            parentT?.children.Remove(this);
            parentT = p;
            p?.children.Add(this);
            // Only position and rotation are kept, whereas Unity also changes localScale to keep
            // the world scale.
            if (worldPositionStays) { position = world; localRotation = p == null ? worldRot : Quaternion.Inverse(p.rotation) * worldRot; }
        }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentT) if (t == p) return true; return false; }
        public int GetSiblingIndex() => parentT == null ? 0 : parentT.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (parentT == null) return;
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Clamp(i, 0, parentT.children.Count), this);
        }
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        /// <summary>
        /// Only direct children are matched, by exact name, whereas Unity's Find also takes a
        /// slash-separated path through descendants.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.gameObject.name == n);

        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Quaternion rotation => parentT == null ? localRotation : parentT.rotation * localRotation;
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => parentT == null ? localScale : Vector3.Scale(parentT.lossyScale, localScale);
        public Vector3 position
        {
            get => parentT == null ? localPosition : parentT.TransformPoint(localPosition);
            set => localPosition = parentT == null ? value : parentT.InverseTransformPoint(value);
        }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parentT == null ? inParent : parentT.TransformPoint(inParent);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 inParent = parentT == null ? p : parentT.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRotation) * (inParent - localPosition);
            return new Vector3(Div(v.x, localScale.x), Div(v.y, localScale.y), Div(v.z, localScale.z));
        }
        static float Div(float a, float b) => b == 0 ? 0 : a / b;
    }

    /// <summary>
    /// Anchors, pivot and size against the parent's rect, as the UI layout has them: the pivot sits
    /// at anchoredPosition from the anchor point (the anchors lerped by the pivot).
    /// </summary>
    public sealed class RectTransform : Transform
    {
        Vector2 anchorMinV = new Vector2(0.5f, 0.5f), anchorMaxV = new Vector2(0.5f, 0.5f), pivotV = new Vector2(0.5f, 0.5f);
        float z;
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100, 100);
        public Vector2 anchorMin { get => anchorMinV; set => anchorMinV = value; }
        public Vector2 anchorMax { get => anchorMaxV; set => anchorMaxV = value; }
        public Vector2 pivot { get => pivotV; set => pivotV = value; }

        Rect ParentRect => parent is RectTransform p ? p.rect : new Rect(0, 0, 0, 0);
        Vector2 AnchorPoint
        {
            get
            {
                Rect pr = ParentRect;
                return new Vector2(pr.x + pr.width * (anchorMinV.x + (anchorMaxV.x - anchorMinV.x) * pivotV.x),
                                   pr.y + pr.height * (anchorMinV.y + (anchorMaxV.y - anchorMinV.y) * pivotV.y));
            }
        }
        public override Vector3 localPosition
        {
            get { Vector2 p = AnchorPoint + anchoredPosition; return new Vector3(p.x, p.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorPoint; z = value.z; }
        }
        public Rect rect
        {
            get
            {
                Rect pr = ParentRect;
                Vector2 size = new Vector2(pr.width * (anchorMaxV.x - anchorMinV.x), pr.height * (anchorMaxV.y - anchorMinV.y)) + sizeDelta;
                return new Rect(-pivotV.x * size.x, -pivotV.y * size.y, size.x, size.y);
            }
        }
        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivotV);
            set { Vector2 d = value - offsetMin; sizeDelta -= d; anchoredPosition += Vector2.Scale(d, Vector2.one - pivotV); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivotV);
            set { Vector2 d = value - offsetMax; sizeDelta += d; anchoredPosition += Vector2.Scale(d, pivotV); }
        }
        public void GetWorldCorners(Vector3[] corners)
        {
            Rect r = rect;
            corners[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            corners[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            corners[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            corners[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
    }

    public class YieldInstruction { }
    public class CustomYieldInstruction : YieldInstruction { public virtual bool keepWaiting => false; }
    public sealed class WaitForSeconds : CustomYieldInstruction
    {
        readonly float until;
        /// <summary>
        /// The end time is fixed when the object is made, so a cached instance waits only the first
        /// time it is yielded, whereas Unity times a WaitForSeconds from each yield.
        /// </summary>
        public WaitForSeconds(float s) { until = Time.time + s; }
        public override bool keepWaiting => Time.time < until;
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float s) { until = Time.unscaledTime + s; }
        public override bool keepWaiting => Time.unscaledTime < until;
    }
    public class AsyncOperation : CustomYieldInstruction
    {
        public bool isDone { get; internal set; }
        public override bool keepWaiting => !isDone;
    }

    public sealed class Coroutine : CustomYieldInstruction
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal readonly MonoBehaviour Owner;
        object waiting;
        internal bool Done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { Owner = owner; stack.Push(routine); }
        public override bool keepWaiting => !Done;

        /// <summary>Runs the routine up to its next wait; false once it has finished.</summary>
        internal void Step()
        {
            if (waiting is CustomYieldInstruction y && y.keepWaiting) return;
            waiting = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Done = true; return; }
                if (!more) { stack.Pop(); continue; }
                if (top.Current is IEnumerator nested) { stack.Push(nested); continue; }
                waiting = top.Current;
                return;
            }
            Done = true;
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> routines = new List<Coroutine>();

        internal void Wake()
        {
            if (awoken || !gameObject.activeInHierarchy) return;
            awoken = true;
            Engine.Behaviours.Add(this);
            Engine.Send(this, "Awake");
        }
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(this, routine);
            routines.Add(c);
            c.Step();
            return c;
        }
        public void StopAllCoroutines() => routines.Clear();
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// This advances by FrameTime each frame rather than with the wall clock, as Unity's does.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string version { get; set; } = "2.5.0";
    }

    public static class Debug
    {
        public static event Action<string> Logged;
        public static void Log(object m) => Emit(m?.ToString());
        public static void LogWarning(object m) => Emit("Warning: " + m);
        public static void LogError(object m) => Emit("Error: " + m);
        public static void LogException(Exception e) => Emit("Exception: " + e);
        static void Emit(string s) { if (Logged != null) Logged(s); else Console.Error.WriteLine(s); }
    }

    /// <summary>
    /// The frame loop the engine would run: Start, Update, coroutines, LateUpdate, each camera's
    /// onPreCull, then OnGUI with the frame's IMGUI events. A host calls Frame once per frame.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        /// <summary>Seconds each frame advances the clocks.</summary>
        public static float FrameTime = 1f / 60f;
        /// <summary>IMGUI events queued for the next frame's OnGUI (mouse clicks from the host).</summary>
        public static readonly List<Event> PendingEvents = new List<Event>();
        /// <summary>Called after the frame, before input is cleared: the host reads results here.</summary>
        public static event Action AfterFrame;

        internal static void Send(MonoBehaviour b, string message)
        {
            Type t = b.GetType();
            if (!methods.TryGetValue((t, message), out MethodInfo m))
                methods[(t, message)] = m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m == null) return;
            // A message declared as returning IEnumerator, such as an iterator Start, is called
            // but its enumerator is dropped, so its body never runs, whereas Unity runs such a
            // Start as a coroutine.
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        static IEnumerable<MonoBehaviour> Running()
        {
            Behaviours.RemoveAll(b => b.destroyed);
            return Behaviours.Where(b => b.isActiveAndEnabled).ToList();
        }

        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = FrameTime * Time.timeScale; Time.unscaledDeltaTime = FrameTime;
            Time.time += Time.deltaTime; Time.unscaledTime += FrameTime;
            foreach (MonoBehaviour b in Running()) if (!b.started) { b.started = true; Send(b, "Start"); }
            foreach (MonoBehaviour b in Running()) Send(b, "Update");
            // Running skips disabled behaviours and inactive objects, so their coroutines pause
            // and resume later, whereas Unity keeps a disabled behaviour's coroutines running and
            // stops them all when its object is deactivated.
            foreach (MonoBehaviour b in Running())
                foreach (Coroutine c in b.routines.ToList()) { c.Step(); if (c.Done) b.routines.Remove(c); }
            foreach (MonoBehaviour b in Running()) Send(b, "LateUpdate");
            Canvas.LayOutRoots();
            foreach (Camera cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None)) if (cam.enabled) Camera.PreCull(cam);
            // Only Repaint is added after any queued events, whereas Unity also sends a Layout
            // event before each other event.
            var events = new List<Event>(PendingEvents) { new Event { type = EventType.Repaint } };
            PendingEvents.Clear();
            foreach (Event e in events)
            {
                Event.current = e;
                foreach (MonoBehaviour b in Running()) Send(b, "OnGUI");
            }
            Event.current = null;
            AfterFrame?.Invoke();
            InputSystem.InputState.EndFrame();
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public int handle { get; internal set; }
        public string name { get; internal set; }
    }

    /// <summary>Scene changes: LoadScene drops every object not kept with DontDestroyOnLoad.</summary>
    public static class SceneManager
    {
        static Scene active = new Scene { handle = 1, name = "Start" };
        public static Scene GetActiveScene() => active;
        public static void LoadScene(string name)
        {
            List<GameObject> gone;
            lock (Object.Live) gone = Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null && !g.persistent).ToList();
            // Objects go at once, whereas Unity's LoadScene finishes in the next frame, so there
            // they still exist for the rest of this one.
            foreach (GameObject g in gone) Object.Destroy(g);
            active = new Scene { handle = active.handle + 1, name = name };
        }
    }
}
