// Stand-in for Unity (UnityEngine, UnityEngine.UI, TMPro): a plain object model with components,
// the MonoBehaviour lifecycle driven by Frames.Run, vectors, time and physics queries over the
// colliders placed in the world. Not the engine: nothing renders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            if (original is GameObject prefab)
            {
                GameObject made = prefab.CloneTree(null);
                // The rotation argument is ignored in this stub, whereas Unity gives the clone
                // that rotation.
                made.transform.position = position;
                made.name = prefab.name + "(Clone)";
                made.Spawned();
                OnSpawned?.Invoke(made);
                return made as T;
            }
            // Only game objects can be instantiated in this stub, whereas Unity also clones a
            // component or another object passed in.
            throw new NotSupportedException("Only game objects are instantiated.");
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, Vector3.zero, Quaternion.identity);

        /// <summary>Told of every object made from a prefab.</summary>
        public static Action<GameObject> OnSpawned;

        public static void Destroy(Object target)
        {
            if (target is null || target.destroyed) return;
            if (target is GameObject go) go.DestroyTree();
            else if (target is Component c) c.DestroyComponent();
            else target.destroyed = true;
        }

        /// <summary>
        /// This does nothing in the stub, whereas Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true;
        internal bool template;
        public static readonly List<GameObject> Live = new List<GameObject>();

        public GameObject(string name = "GameObject", params Type[] types) : this(false, name, types) { }

        GameObject(bool template, string name, Type[] types)
        {
            this.name = name;
            this.template = template;
            bool rect = types != null && types.Contains(typeof(RectTransform));
            components.Add(rect ? new RectTransform() : new Transform());
            components[0].gameObject = this;
            if (!template) Live.Add(this);
            foreach (Type type in types ?? Type.EmptyTypes)
                if (type != typeof(Transform) && type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeInHierarchy => !destroyed && activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public int layer { get; set; }

        /// <summary>
        /// Only the flag changes here, whereas Unity also runs OnEnable or OnDisable on the
        /// object's behaviours.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>A prefab: out of the world and the player loop, copied by Instantiate.</summary>
        public static GameObject Prefab(string name, params Type[] types) => new GameObject(true, name, types);

        /// <summary>A prefab's child, itself part of the prefab.</summary>
        public GameObject Child(string childName, params Type[] types)
        {
            var child = new GameObject(template, childName, types);
            child.transform.SetParent(transform, false);
            return child;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && !template) Frames.Attach(behaviour);
            return component;
        }

        public T GetComponent<T>() => (T)(object)components.FirstOrDefault(c => c is T && !c.destroyed);
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, found, includeInactive);
            return found.ToArray();
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (go.destroyed || (!includeInactive && !go.activeSelf)) return;
            foreach (Component c in go.components) if (c is T t && !c.destroyed) found.Add(t);
            foreach (Transform child in go.transform.children.ToArray()) Collect(child.gameObject, found, includeInactive);
        }

        internal GameObject CloneTree(Transform parent)
        {
            var copy = new GameObject(name) { activeSelf = activeSelf, layer = layer };
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localScale = transform.localScale;
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (Component c in components.Skip(1))
            {
                Component clone = c.Copy();
                clone.gameObject = copy;
                copy.components.Add(clone);
            }
            foreach (Transform child in transform.children) child.gameObject.CloneTree(copy.transform);
            return copy;
        }

        internal void Spawned()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Spawned();
            foreach (Component c in components.ToArray())
            {
                if (c is MonoBehaviour behaviour) Frames.Attach(behaviour);
            }
        }

        internal void DestroyTree()
        {
            foreach (Transform child in transform.children.ToArray()) child.gameObject.DestroyTree();
            foreach (Component c in components.ToArray()) c.DestroyComponent();
            transform.SetParent(null);
            destroyed = true;
            Live.Remove(this);
        }
    }

    public class Component : Object
    {
        GameObject owner;
        public GameObject gameObject { get => owner; internal set { owner = value; if (value != null) name = value.name; } }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        /// <summary>
        /// MemberwiseClone leaves reference fields such as lists shared between the original and
        /// the copy. Unity's Instantiate gives the copy its own serialized values and points
        /// references into the cloned hierarchy.
        /// </summary>
        internal virtual Component Copy() => (Component)MemberwiseClone();
        internal void DestroyComponent()
        {
            if (destroyed) return;
            destroyed = true;
            if (this is MonoBehaviour behaviour) Frames.Detach(behaviour);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    /// <summary>Awake when added or spawned, Start before its first frame, Update each frame,
    /// OnDestroy when destroyed: called by name, as the engine does.</summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal void Call(string method)
        {
            MethodInfo m = GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            m?.Invoke(this, null);
        }
    }

    /// <summary>The player loop: the host calls Run once per frame.</summary>
    public static class Frames
    {
        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        public static long Count { get; private set; }

        internal static void Attach(MonoBehaviour behaviour)
        {
            if (Behaviours.Contains(behaviour)) return;
            Behaviours.Add(behaviour);
            // Awake runs here even when the object is inactive, whereas Unity holds Awake back
            // until the object first becomes active.
            Invoke(behaviour, "Awake");
        }

        internal static void Detach(MonoBehaviour behaviour)
        {
            if (Behaviours.Remove(behaviour)) Invoke(behaviour, "OnDestroy");
        }

        static void Invoke(MonoBehaviour behaviour, string method)
        {
            try { behaviour.Call(method); }
            catch (TargetInvocationException e) { Debug.LogError(behaviour.GetType().Name + "." + method + ": " + e.InnerException); }
        }

        /// <summary>Advance the clock by deltaTime and run one frame.</summary>
        public static void Run(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTimeAsDouble += deltaTime;
            Count++;
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b.destroyed || !b.isActiveAndEnabled || b.started) continue;
                b.started = true;
                Invoke(b, "Start");
            }
            foreach (MonoBehaviour b in Behaviours.ToArray())
                if (!b.destroyed && b.isActiveAndEnabled && b.started) Invoke(b, "Update");
        }

        /// <summary>Destroy every live object, last made first, as quitting does.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Enumerable.Reverse(Behaviours.ToArray())) Object.Destroy(b);
            foreach (GameObject go in GameObject.Live.ToArray()) Object.Destroy(go);
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition;
        public Vector3 localScale = Vector3.one;
        public Vector3 position
        {
            get => parent == null ? localPosition : parent.position + localPosition;
            // The parent's position is added without its rotation or scale, whereas Unity maps
            // world position through the parent's full transform.
            set => localPosition = parent == null ? value : value - parent.position;
        }
        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// worldPositionStays is ignored and localPosition is kept, so the world position moves
        /// with the new parent. Unity does that only when the argument is false.
        /// </summary>
        public void SetParent(Transform next, bool worldPositionStays = true)
        {
            parent?.children.Remove(this);
            parent = next;
            next?.children.Add(this);
        }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta, pivot, anchorMin, anchorMax, offsetMin, offsetMax;
        /// <summary>
        /// The size comes from sizeDelta alone, using Screen.width for a width not above zero,
        /// whereas Unity derives the rect from anchors and parent size.
        /// </summary>
        public Rect rect => new Rect(0, 0, sizeDelta.x > 0 ? sizeDelta.x : Screen.width, sizeDelta.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 up => new Vector3(0, 1, 0);
        public static Vector3 down => new Vector3(0, -1, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public override string ToString() => $"({x:0.#}, {y:0.#}, {z:0.#})";
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Quaternion
    {
        /// <summary>
        /// default is all zeros, whereas Unity's identity is (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => default;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static int Clamp(int v, int min, int max) => Math.Min(Math.Max(v, min), max);
        public static float Clamp(float v, float min, float max) => Math.Min(Math.Max(v, min), max);
        public static int CeilToInt(float v) => (int)Math.Ceiling(v);
        public static int FloorToInt(float v) => (int)Math.Floor(v);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static double unscaledTimeAsDouble { get; internal set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
    }

    public static class Screen
    {
        /// <summary>
        /// Screen size is fixed in this stub, whereas Unity reports the actual window or display
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Application
    {
        /// <summary>True for a dedicated server, which has no screen.</summary>
        public static bool isBatchMode { get; set; }
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Debug
    {
        public static void Log(object message) => GameOutput.Line("[unity] " + message);
        public static void LogWarning(object message) => GameOutput.Line("[unity] warning: " + message);
        public static void LogError(object message) => GameOutput.Line("[unity] error: " + message);
    }

    public class Sprite : Object { }
    public class Renderer : Component { public bool enabled { get; set; } = true; }
    public class Light : Behaviour { }
    public class AudioSource : Behaviour
    {
        public bool isPlaying { get; private set; } = true;
        public void Stop() => isPlaying = false;
    }

    /// <summary>A collider is a sphere or an axis-aligned box around its transform.</summary>
    public class Collider : Component
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;
        public bool enabled { get; set; } = true;
        internal virtual Vector3 Extents => size * 0.5f;
        internal Vector3 Centre => transform.position + center;
        public Vector3 ClosestPointOnBounds(Vector3 point)
        {
            Vector3 c = Centre, e = Extents;
            return new Vector3(Mathf.Clamp(point.x, c.x - e.x, c.x + e.x), Mathf.Clamp(point.y, c.y - e.y, c.y + e.y), Mathf.Clamp(point.z, c.z - e.z, c.z + e.z));
        }
        /// <summary>
        /// Boxes and spheres here ignore the transform's rotation and scale, whereas Unity's
        /// colliders follow both.
        /// </summary>
        internal virtual bool Touches(Vector3 point, float radius) => (ClosestPointOnBounds(point) - point).sqrMagnitude <= radius * radius;
    }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        internal override Vector3 Extents => Vector3.one * radius;
        internal override bool Touches(Vector3 point, float r) => Vector3.Distance(Centre, point) <= radius + r;
    }

    public class BoxCollider : Collider { }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public Vector3 normal;
        public float distance;
    }

    public static class LayerMask
    {
        public static readonly string[] Names = { "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "character", "vehicle", "effect" };
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames) { int i = Array.IndexOf(Names, n); if (i >= 0) mask |= 1 << i; }
            return mask;
        }
        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);
    }

    /// <summary>Queries over the enabled colliders of the live objects, and flat ground at the
    /// height of ZoneSystem's ground.</summary>
    public static class Physics
    {
        static IEnumerable<Collider> All(int mask) => GameObject.Live.ToArray()
            .Where(g => g.activeInHierarchy && (mask & (1 << g.layer)) != 0)
            .SelectMany(g => g.components.OfType<Collider>()).Where(c => c.enabled && !c.destroyed);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask)
        {
            int n = 0;
            foreach (Collider c in All(layerMask))
            {
                if (n >= results.Length) break;
                if (c.Touches(position, radius)) results[n++] = c;
            }
            return n;
        }

        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = -1) =>
            All(layerMask).Where(c => c.Touches(position, radius)).ToArray();

        /// <summary>Casts straight down (or up) through the colliders' boxes.</summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            // Only the sign of direction.y is used, so every cast goes straight up or down,
            // whereas Unity casts along any direction.
            hitInfo = default;
            float best = float.MaxValue;
            foreach (Collider c in All(layerMask))
            {
                Vector3 centre = c.Centre, e = c.Extents;
                if (Math.Abs(origin.x - centre.x) > e.x || Math.Abs(origin.z - centre.z) > e.z) continue;
                float top = direction.y < 0 ? centre.y + e.y : centre.y - e.y;
                float distance = direction.y < 0 ? origin.y - top : top - origin.y;
                if (distance < 0 || distance > maxDistance || distance >= best) continue;
                best = distance;
                hitInfo = new RaycastHit { collider = c, point = new Vector3(origin.x, top, origin.z), normal = direction.y < 0 ? Vector3.up : Vector3.down, distance = distance };
            }
            return hitInfo.collider != null;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { Left, Center, Midline, Right }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public float fontSize = 16f, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        /// <summary>Width of the text at about half an em a character.</summary>
        public Vector2 GetPreferredValues(string value, float width, float height) =>
            new Vector2(Mathf.Min(width, (value ?? "").Length * fontSize * 0.5f), fontSize * 1.2f);
    }

    public class TextMeshProUGUI : TMP_Text { }
}
