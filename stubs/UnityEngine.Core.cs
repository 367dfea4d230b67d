// Stand-in for the Unity engine's object model and loop (Object, GameObject, Component, Behaviour,
// MonoBehaviour, Transform, ScriptableObject, Time, Application, Random), which can't be had here.
// The engine keeps the live components: AddComponent runs Awake and OnEnable; Start runs before a
// component's first FixedUpdate or Update; Engine.Frame runs one frame (FixedUpdate at Time.fixedDeltaTime steps, Update,
// LateUpdate, OnWillRenderObject, OnGUI once per IMGUI event); Destroy runs OnDestroy at the end of the frame
// and makes the object compare equal to null. Nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public partial class Object
    {
        static int nextId;
        int id = ++nextId;
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => id;
        public override string ToString() => name + " (" + GetType().Name + ")";
        static bool Dead(Object o) => o is null || o.destroyed;
        public static implicit operator bool(Object o) => !Dead(o);
        public static bool operator ==(Object a, Object b) => Dead(a) ? Dead(b) : !Dead(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => id;
        public static void Destroy(Object o) { if (o) Engine.pendingDestroy.Add(o); }
        /// <summary>
        /// The delay is ignored here and the object is destroyed at the end of this frame, whereas
        /// Unity waits the given number of seconds before destroying it.
        /// </summary>
        public static void Destroy(Object o, float delay) => Destroy(o);
        public static void DontDestroyOnLoad(Object o) { var go = o as GameObject ?? (o as Component)?.gameObject; if (go) go.transform.root.gameObject.keep = true; }
        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate(original);
            var t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            t?.SetPositionAndRotation(position, rotation);
            return clone;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => Engine.Live<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();
        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        internal Object CloneShallow() { var c = (Object)MemberwiseClone(); c.id = ++nextId; return c; }
    }

    public partial class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelfValue = true, keep;
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Engine.objects.Add(this);
            Add(typeof(Transform), false);
            foreach (var t in types) AddComponent(t);
        }
        public Transform transform => (Transform)components[0];
        public bool activeSelf => activeSelfValue;
        public bool activeInHierarchy => activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            var before = Engine.Behaviours(this).Where(b => b.isActiveAndEnabled).ToList();
            activeSelfValue = value;
            foreach (var b in Engine.Behaviours(this)) if (b.isActiveAndEnabled != before.Contains(b)) Engine.Call(b, b.isActiveAndEnabled ? "OnEnable" : "OnDisable");
        }
        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type) => Add(type, true);
        internal Component Add(Type type, bool awake)
        {
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { r.m_Type0, r.m_Type1 }) if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            // The component's name is copied once here, whereas in Unity a component's name is
            // always its GameObject's name, so a later rename is not followed here.
            c.gameObjectValue = this; c.name = name;
            components.Add(c);
            if (awake) Engine.Wake(c);
            return c;
        }
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => c && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => c && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.SelfAndDescendants().Where(t => includeInactive || t.gameObject.activeInHierarchy).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        /// <summary>
        /// This stub also looks at inactive objects in the chain, whereas Unity's parameterless
        /// GetComponentInParent returns only components on active GameObjects.
        /// </summary>
        public T GetComponentInParent<T>() { for (var t = transform; t != null; t = t.parent) { var c = t.gameObject.GetComponent<T>(); if (c != null) return c; } return default; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed partial class RequireComponent : Attribute
    {
        /// <summary>
        /// Only two required types are kept here, while Unity's RequireComponent also has a
        /// three-type constructor.
        /// </summary>
        public Type m_Type0, m_Type1;
        public RequireComponent(Type type) { m_Type0 = type; }
        public RequireComponent(Type type, Type type2) { m_Type0 = type; m_Type1 = type2; }
    }

    public partial class Component : Object
    {
        internal GameObject gameObjectValue;
        public GameObject gameObject => gameObjectValue;
        public Transform transform => gameObjectValue.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public partial class Behaviour : Component
    {
        bool enabledValue = true;
        public bool enabled
        {
            get => enabledValue;
            set
            {
                if (value == enabledValue) return;
                enabledValue = value;
                if (gameObject != null && gameObject.activeInHierarchy && !destroyed) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => enabledValue && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        internal bool started;
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) { var o = (ScriptableObject)Activator.CreateInstance(type, true); Engine.Call(o, "Awake"); Engine.Call(o, "OnEnable"); return o; }
    }

    public partial class Transform : Component, IEnumerable
    {
        Transform parentValue;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentValue;
        public Transform root => parentValue == null ? this : parentValue.root;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.children.FirstOrDefault(c => c.gameObject.name == part); if (t == null) return null; }
            return t;
        }
        internal IEnumerable<Transform> SelfAndDescendants() { yield return this; foreach (var c in children.ToList()) foreach (var d in c.SelfAndDescendants()) yield return d; }
        /// <summary>
        /// Reparenting here calls no OnEnable or OnDisable, even when it changes activeInHierarchy,
        /// whereas Unity sends those messages when a reparent activates or deactivates components.
        /// </summary>
        public void SetParent(Transform value, bool worldPositionStays)
        {
            Vector3 p = position; Quaternion r = rotation;
            parentValue?.children.Remove(this);
            parentValue = value;
            value?.children.Add(this);
            if (worldPositionStays) { position = p; rotation = r; }
        }
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(s.x == 0 ? 0 : v.x / s.x, s.y == 0 ? 0 : v.y / s.y, s.z == 0 ? 0 : v.z / s.z);
        }
    }

    /// <summary>The engine loop: what the game's runtime does each frame.</summary>
    public static partial class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static event Action<Camera> render;

        /// <summary>Runs one frame of the given length (the host's only entry point into the loop).</summary>
        public static void Frame(float seconds, params Event[] events)
        {
            Time.deltaTimeValue = seconds * Time.timeScale; Time.unscaledDeltaTime = seconds;
            Time.unscaledTime += seconds; Time.realtimeSinceStartup += seconds; Time.frameCount++;
            Input.BeginFrame(events);
            StartPending();
            Time.inFixed = true;
            // No cap is applied to the frame length, so a long frame runs as many FixedUpdate
            // steps as fit; Unity limits this with Time.maximumDeltaTime.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time + Time.deltaTimeValue + 1e-5f)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Run("FixedUpdate");
            }
            Time.inFixed = false;
            Time.time += Time.deltaTimeValue;
            StartPending();
            Run("Update");
            Run("LateUpdate");
            foreach (var camera in Live<Camera>().Where(c => c.isActiveAndEnabled).ToList()) render?.Invoke(camera);
            // KeyUp and MouseUp never reach OnGUI here, and no Layout event comes before each
            // event, whereas Unity delivers those events and sends Layout ahead of each one.
            foreach (var e in events.Where(e => e.type != EventType.KeyUp && e.type != EventType.MouseUp && e.type != EventType.MouseMove).Append(new Event { type = EventType.Repaint }))
            {
                Event.current = e;
                Run("OnGUI");
            }
            Event.current = new Event { type = EventType.Layout };
            Flush();
        }

        /// <summary>Start runs before a component's first FixedUpdate or Update.</summary>
        static void StartPending()
        {
            foreach (var b in Live<MonoBehaviour>().Where(b => !b.started && b.isActiveAndEnabled).ToList()) { b.started = true; Call(b, "Start"); }
        }

        internal static void Flush()
        {
            while (pendingDestroy.Count > 0) { var all = pendingDestroy.ToList(); pendingDestroy.Clear(); foreach (var o in all) DestroyNow(o); }
        }

        static void Run(string method)
        {
            foreach (var b in Live<MonoBehaviour>().ToList())
                if (b && b.isActiveAndEnabled && (b.started || method == "OnGUI")) Call(b, method);
        }

        internal static IEnumerable<T> Live<T>()
        {
            foreach (var o in objects.ToList()) if (o) foreach (var c in o.components.ToList()) if (c is T t && c) yield return t;
            if (typeof(GameObject) == typeof(T)) foreach (var o in objects.ToList()) if (o && o is T t) yield return t;
        }

        internal static IEnumerable<Behaviour> Behaviours(GameObject go) => go.transform.SelfAndDescendants().SelectMany(t => t.gameObject.components.OfType<Behaviour>()).ToList();

        internal static void Wake(Component c)
        {
            // On an inactive object, Awake is skipped and never runs later, because SetActive only
            // sends OnEnable or OnDisable; Unity runs Awake when the object is first activated.
            if (!c.gameObject.activeInHierarchy) return;
            Call(c, "Awake");
            if (c is Behaviour b && b.isActiveAndEnabled && !c.destroyed) Call(c, "OnEnable");
        }

        internal static void Call(object target, string name)
        {
            var type = target.GetType();
            if (!methods.TryGetValue((type, name), out var m))
            {
                for (var t = type; t != null && m == null; t = t.BaseType)
                    m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, name)] = m;
            }
            if (m == null) return;
            try { m.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void DestroyNow(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                foreach (var child in go.transform.children.ToList()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToList().AsEnumerable().Reverse()) if (!(c is Transform)) DestroyNow(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = go.transform.destroyed = true; objects.Remove(go);
                return;
            }
            if (o is Transform t && !t.gameObject.destroyed) { DestroyNow(t.gameObject); return; }
            if (o is Behaviour b && b.isActiveAndEnabled) Call(b, "OnDisable");
            if (o is Component || o is ScriptableObject) Call(o, "OnDestroy");
            o.destroyed = true;
        }

        /// <summary>Instantiate: copies a GameObject's hierarchy (or one object), pointing references
        /// inside the copied hierarchy at their copies, then wakes the copies.</summary>
        internal static Object Clone(Object original, Transform parent)
        {
            if (original is Component comp) return ((GameObject)Clone(comp.gameObject, parent)).GetComponents<Component>()[comp.gameObject.components.IndexOf(comp)];
            if (!(original is GameObject source)) { var copy = original.CloneShallow(); Call(copy, "Awake"); Call(copy, "OnEnable"); return copy; }
            var map = new Dictionary<Object, Object>();
            var made = new List<GameObject>();
            GameObject Copy(GameObject from, Transform to)
            {
                var go = (GameObject)from.CloneShallow();
                typeof(GameObject).GetField(nameof(GameObject.components), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(go, new List<Component>());
                go.keep = false; map[from] = go; made.Add(go); objects.Add(go);
                foreach (var c in from.components) { var cc = (Component)c.CloneShallow(); cc.gameObjectValue = go; go.components.Add(cc); map[c] = cc; }
                var t = go.transform;
                typeof(Transform).GetField("children", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, new List<Transform>());
                typeof(Transform).GetField("parentValue", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(t, null);
                if (to != null) { t.SetParent(to, false); }
                foreach (var child in from.transform.children) Copy(child.gameObject, t);
                return go;
            }
            var root = Copy(source, null);
            // Unity appends "(Clone)" to the name even when a parent is given, but this stub
            // appends it only for a parentless copy.
            if (parent != null) root.transform.SetParent(parent, false);
            else root.name = source.name + "(Clone)";
            // A parentless copy takes the source's world position but keeps its local rotation,
            // whereas Unity places the copy at the original's world position and rotation.
            if (parent == null) root.transform.localPosition = source.transform.position;
            foreach (var go in made) foreach (var c in go.components) if (!(c is Transform)) Remap(c, map);
            foreach (var go in made) foreach (var c in go.components.ToList()) if (!(c is Transform)) Wake(c);
            return root;
        }

        static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (var type = target.GetType(); type != null && type != typeof(Component) && type != typeof(Behaviour) && type != typeof(MonoBehaviour); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = f.GetValue(target);
                    if (value is Object o) { if (map.TryGetValue(o, out var to)) f.SetValue(target, to); }
                    else if (value is Array a && typeof(Object).IsAssignableFrom(f.FieldType.GetElementType()))
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++) if (copy.GetValue(i) is Object e && map.TryGetValue(e, out var to)) copy.SetValue(to, i);
                        f.SetValue(target, copy);
                    }
                    else if (value is IList list && f.FieldType.IsGenericType && typeof(Object).IsAssignableFrom(f.FieldType.GetGenericArguments()[0]) && !f.IsInitOnly)
                    {
                        var copy = (IList)Activator.CreateInstance(f.FieldType);
                        foreach (var e in list) copy.Add(e is Object eo && map.TryGetValue(eo, out var to) ? to : e);
                        f.SetValue(target, copy);
                    }
                }
        }

        /// <summary>A new scene: every object not kept by DontDestroyOnLoad is destroyed.</summary>
        internal static void UnloadScene()
        {
            foreach (var go in objects.ToList()) if (go && go.transform.parent == null && !go.keep) DestroyNow(go);
        }
    }

    public static partial class Time
    {
        internal static float deltaTimeValue = 1f / 60f;
        internal static bool inFixed;
        public static float time { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float deltaTime => inFixed ? fixedDeltaTime : deltaTimeValue;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public static partial class Application
    {
        /// <summary>
        /// This is settable here so the host can set it, whereas in Unity it is read-only and
        /// follows the window's focus.
        /// </summary>
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// This is a fixed folder under the system temp path, whereas Unity's path depends on the
        /// platform and the product's company and name.
        /// </summary>
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-data");
    }

    public static partial class Random
    {
        /// <summary>
        /// The fixed seed gives the same sequence on every run, whereas Unity seeds its generator
        /// differently at each start.
        /// </summary>
        static System.Random rng = new System.Random(1);
        /// <summary>
        /// This can never return 1, while Unity's Random.value includes both 0 and 1.
        /// </summary>
        public static float value => (float)rng.NextDouble();
        public static int Range(int min, int max) => max <= min ? min : rng.Next(min, max);
    }
}
