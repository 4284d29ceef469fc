// Stand-in for the Unity engine: only the members that the plug-in calls, plus Frames, which runs
// frames and unloads the scene in place of the engine's own loop. Objects live in memory, Awake,
// Start, Update and OnDestroy are found by reflection, and physics knows sphere colliders alone.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public virtual string name { get; set; }

        static bool Alive(Object o) => !ReferenceEquals(o, null) && !o.destroyed;
        /// <summary>
        /// Two different destroyed objects compare equal here, unlike Unity, which still tells them
        /// apart by instance.
        /// </summary>
        public static bool operator ==(Object a, Object b) => Alive(a) || Alive(b) ? ReferenceEquals(a, b) : true;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            var clone = Clone(original, parent);
            if (clone.activeInHierarchy) GameObject.Wake(clone);
            return clone;
        }

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var clone = Clone(original, null);
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            if (clone.activeInHierarchy) GameObject.Wake(clone);
            return clone;
        }

        static GameObject Clone(GameObject original, Transform parent)
        {
            // The clone takes the original's name unchanged, unlike Unity, which appends
            // "(Clone)".
            var clone = new GameObject(original.name) { layer = original.layer, activeSelf = original.activeSelf };
            clone.transform.parent = parent;
            clone.transform.localPosition = original.transform.localPosition;
            clone.transform.rotation = original.transform.rotation;
            foreach (var c in original.components)
            {
                // Fields are copied shallowly, so a list or dictionary stays shared with the
                // original, unlike Unity, which copies serialized fields and remaps references
                // into the new hierarchy.
                var copy = (Component)c.MemberwiseClone();
                copy.gameObject = clone;
                if (copy is MonoBehaviour b) b.awoken = b.started = false;
                clone.components.Add(copy);
            }
            foreach (var child in original.transform.children) Clone(child.gameObject, clone.transform);
            return clone;
        }

        // Destroyed at once: nothing here waits for the end of a frame.
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) Destroy(child.gameObject);
                foreach (var c in go.components.ToArray()) Destroy(c);
                go.transform.parent?.children.Remove(go.transform);
                GameObject.all.Remove(go);
            }
            else if (obj is Component component)
            {
                component.gameObject.components.Remove(component);
                if (component is MonoBehaviour b && b.awoken) Frames.Send(b, "OnDestroy");
            }
            obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        /// <summary>
        /// Only a GameObject may be passed here; a component throws InvalidCastException, while
        /// Unity keeps the component's GameObject.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) => ((GameObject)target).kept = true;

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum FindObjectsSortMode { None }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        internal bool activeSelf = true, kept;
        public int layer;
        public Transform transform { get; }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            all.Add(this);
        }

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool was = activeInHierarchy;
            activeSelf = value;
            // Only Awake is sent here; Unity also sends OnEnable on activation and OnDisable on
            // deactivation.
            if (!was && activeInHierarchy) Wake(this);
        }

        // Awake runs once, for each component of an object that is active in the hierarchy.
        internal static void Wake(GameObject go)
        {
            foreach (var b in go.components.OfType<MonoBehaviour>().ToArray()) Wake(b);
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) Wake(child.gameObject);
        }

        static void Wake(MonoBehaviour b)
        {
            if (b.awoken || b == null) return;
            b.awoken = true;
            Frames.Send(b, "Awake");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy) Wake(b);
            return c;
        }

        /// <summary>
        /// The Transform is not in the component list, so GetComponent&lt;Transform&gt;() gives
        /// null here, unlike Unity.
        /// </summary>
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            components.OfType<T>().Concat(transform.children
                .Where(t => includeInactive || t.gameObject.activeSelf)
                .SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentsInChildren<T>(false).FirstOrDefault();

        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var found = t.gameObject.components.FirstOrDefault(type.IsInstanceOfType);
                if (found != null) return found;
            }
            return null;
        }
    }

    // Rotation is kept as it is given; a child follows its parent's position only.
    public class Transform : Component
    {
        Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition;
        public Quaternion rotation = Quaternion.identity;

        public Transform parent
        {
            get => _parent;
            set
            {
                var keep = position;
                _parent?.children.Remove(this);
                _parent = value;
                value?.children.Add(this);
                position = keep;
            }
        }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool awoken, started;

        /// <summary>
        /// Nothing is returned here, where Unity returns a Coroutine.
        /// </summary>
        public void StartCoroutine(IEnumerator routine) => Frames.Start(this, routine);
    }

    public class Animator : Component
    {
        Dictionary<string, object> _parameters;
        public bool applyRootMotion;

        /// <summary>
        /// Any name is stored here; Unity sets only parameters that the controller defines and
        /// warns on others.
        /// </summary>
        public void SetBool(string name, bool value) => (_parameters ??= new Dictionary<string, object>())[name] = value;
        public void SetFloat(string name, float value) => (_parameters ??= new Dictionary<string, object>())[name] = value;
        public bool GetBool(string name) => _parameters != null && _parameters.TryGetValue(name, out var v) && v is true;
    }

    public class Collider : Component { }

    public class SphereCollider : Collider
    {
        public float radius = 0.5f;
        public Vector3 center;
    }

    public class Rigidbody : Component { }
    public class Joint : Component { }
    public class AudioSource : Component { }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);

        public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);

        public override string ToString() => ToString("F2");

        public string ToString(string format) =>
            "(" + string.Join(", ", new[] { x, y, z }.Select(v => v.ToString(format, CultureInfo.InvariantCulture))) + ")";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        public static Quaternion identity => new Quaternion { w = 1f };
    }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Abs(float f) => Math.Abs(f);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct RaycastHit
    {
        public Collider collider;
    }

    public static class Physics
    {
        // Transforms are read directly, so there is nothing to sync.
        public static void SyncTransforms() { }

        // Every sphere collider of an active object that the ray crosses within maxDistance.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            var d = direction * (1f / direction.magnitude);
            var hits = new List<RaycastHit>();
            foreach (var s in Object.FindObjectsByType<SphereCollider>(FindObjectsSortMode.None))
            {
                var toCenter = s.transform.position + s.center - origin;
                float along = toCenter.x * d.x + toCenter.y * d.y + toCenter.z * d.z;
                float off = (toCenter - d * along).magnitude;
                if (off > s.radius) continue;
                float half = Mathf.Sqrt(s.radius * s.radius - off * off);
                if (along - half <= maxDistance && along + half >= 0f) hits.Add(new RaycastHit { collider = s });
            }
            return hits.ToArray();
        }
    }

    public static class LayerMask
    {
        static readonly Dictionary<string, int> Layers = new Dictionary<string, int>
            { ["Default"] = 0, ["character"] = 9, ["piece"] = 10, ["piece_nonsolid"] = 16 };

        /// <summary>
        /// Only these four names resolve, from a fixed table, where Unity reads the project's layer
        /// settings.
        /// </summary>
        public static int NameToLayer(string layerName) => Layers.TryGetValue(layerName, out int layer) ? layer : -1;
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    // No engine class: the host's loop. It runs frames of a fixed step, with Start before the
    // first Update and coroutines resumed after their waits, and unloads the scene.
    public static class Frames
    {
        public const float Step = 0.1f;
        static readonly List<(MonoBehaviour owner, IEnumerator routine, float resumeAt)> Routines = new();

        public static void Run(float seconds)
        {
            for (int n = (int)Math.Round(seconds / Step); n > 0; n--)
            {
                Time.time += Step;
                foreach (var b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                {
                    if (b == null) continue;
                    if (!b.started) { b.started = true; Send(b, "Start"); }
                    if (b != null) Send(b, "Update");
                }
                foreach (var r in Routines.ToArray())
                    if (Time.time >= r.resumeAt) { Routines.Remove(r); Start(r.owner, r.routine); }
            }
        }

        // Every object that is not kept across scenes goes, with its children.
        public static void UnloadScene()
        {
            foreach (var go in GameObject.all.ToArray())
                if (go.transform.parent == null && !go.kept) Object.Destroy(go);
        }

        internal static void Start(MonoBehaviour owner, IEnumerator routine)
        {
            if (owner == null || !routine.MoveNext()) return;
            float wait = routine.Current is WaitForSeconds w ? w.seconds : 0f;
            Routines.Add((owner, routine, Time.time + wait));
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(b, null);
        }
    }
}
