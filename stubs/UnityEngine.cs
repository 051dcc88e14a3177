// Stand-in for the Unity engine's core: objects, the scene hierarchy, rect transforms, maths,
// time and input, plus the frame loop (Engine.Step) that the example host and the tests drive.
// A plain replacement that lets the plug-in run; not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal static int nextId;
        internal int id = ++nextId;
        internal bool destroyed;
        private string nameField = "";
        public virtual string name { get => nameField; set => nameField = value; }

        public int GetInstanceID() => id;
        public override string ToString() => name;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => id;

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);

        /// <summary>Destruction waits for the end of the frame, as the engine's does.</summary>
        public static void Destroy(Object o)
        {
            if (o) Engine.pendingDestroy.Add(o);
        }

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        /// <summary>A deep copy of the object's GameObject, its components and children; references
        /// inside the copied hierarchy point at the copies.</summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is Component c ? c.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<Object, Object>();
            GameObject copy = Clone(source, map);
            copy.name = source.name + "(Clone)";
            foreach (Object made in map.Values.ToList())
            {
                if (made is not Component component) continue;
                for (Type t = component.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                    foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (typeof(Object).IsAssignableFrom(field.FieldType) && field.GetValue(component) is Object target
                            && map.TryGetValue(target, out Object mapped) && field.Name != nameof(Component.owner))
                            field.SetValue(component, mapped);
            }
            copy.transform.SetParent(parent, false);
            Engine.Activate(copy, new HashSet<MonoBehaviour>());
            return (T)map[original];
        }

        private static GameObject Clone(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.name) { activeSelfField = source.activeSelf };
            copy.components.Clear();
            map[source] = copy;
            foreach (Component component in source.components)
            {
                Component clone = component.Copy(copy);
                map[component] = clone;
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.children)
                Clone(child.gameObject, map).transform.SetParent(copy.transform, false);
            return copy;
        }

        /// <summary>
        /// The sort mode is ignored and objects come in GameObject creation order, unlike Unity,
        /// which sorts by instance ID when FindObjectsSortMode.InstanceID is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new();
        internal readonly List<Component> components = new();
        internal bool activeSelfField = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            all.Add(this);
            Component transform = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.owner = this;
            components.Add(transform);
            foreach (Type type in types.Where(t => !typeof(Transform).IsAssignableFrom(t))) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public bool activeSelf => activeSelfField;
        public bool activeInHierarchy => activeSelfField && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (activeSelfField == value) return;
            var before = Behaviours().Where(b => b.Running).ToHashSet();
            activeSelfField = value;
            foreach (MonoBehaviour b in before.Where(b => !b.Running)) b.Call("OnDisable");
            Engine.Activate(this, before);
        }

        internal IEnumerable<MonoBehaviour> Behaviours() =>
            components.OfType<MonoBehaviour>().Concat(transform.children.ToList().SelectMany(c => c.gameObject.Behaviours()));

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour && activeInHierarchy) behaviour.Wake();
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        public T GetComponentInParent<T>()
        {
            // Every ancestor is searched, whether active or not, unlike Unity, whose default
            // GetComponentInParent returns only components on active GameObjects.
            for (Transform t = transform; t is not null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found && found is not null) return found;
            return default;
        }
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            void Walk(GameObject go)
            {
                if (!includeInactive && !go.activeInHierarchy) return;
                found.AddRange(go.components.OfType<T>());
                foreach (Transform child in go.transform.children) Walk(child.gameObject);
            }
            Walk(this);
            return found.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject owner;
        /// <summary>A component goes by its GameObject's name.</summary>
        public override string name { get => owner is null ? base.name : owner.name; set { if (owner is null) base.name = value; else owner.name = value; } }
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T[] GetComponents<T>() => owner.GetComponents<T>();
        public T GetComponentInParent<T>() => owner.GetComponentInParent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => owner.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => owner.GetComponentsInChildren<T>(includeInactive);

        internal virtual Component Copy(GameObject to)
        {
            var copy = (Component)MemberwiseClone();
            copy.owner = to;
            copy.id = ++nextId;
            copy.destroyed = false;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        private bool enabledField = true;
        public bool enabled
        {
            get => enabledField;
            set
            {
                if (enabledField == value) return;
                bool was = this is MonoBehaviour m && m.Running;
                enabledField = value;
                if (this is MonoBehaviour b) { if (was && !b.Running) b.Call("OnDisable"); else if (!was && b.Running) b.Call("OnEnable"); }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new();
        internal bool awoken, started;
        internal readonly List<IEnumerator> coroutines = new();

        internal bool Running => !destroyed && awoken && enabled && owner.activeInHierarchy;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var stack = new Stack<IEnumerator>();
            stack.Push(routine);
            // The routine does not run here until the next Engine.Step coroutine pass, unlike
            // Unity, which runs it at once up to its first yield before StartCoroutine returns.
            coroutines.Add(new Nested(stack));
            return new Coroutine();
        }

        internal void Wake()
        {
            if (!awoken) { awoken = true; Engine.behaviours.Add(this); Call("Awake"); }
            if (enabled && owner.activeInHierarchy) Call("OnEnable");
        }

        internal void Call(string method)
        {
            Type type = GetType();
            if (!methods.TryGetValue((type, method), out MethodInfo info))
            {
                for (Type t = type; info is null && t != typeof(MonoBehaviour); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                methods[(type, method)] = info;
            }
            info?.Invoke(this, null);
        }

        internal override Component Copy(GameObject to)
        {
            var copy = (MonoBehaviour)base.Copy(to);
            copy.awoken = copy.started = false;
            typeof(MonoBehaviour).GetField(nameof(coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(copy, new List<IEnumerator>());
            return copy;
        }

        /// <summary>Runs a coroutine with the routines it yields nested inside it.</summary>
        private sealed class Nested(Stack<IEnumerator> stack) : IEnumerator
        {
            public object Current => null;
            public void Reset() { }
            public bool MoveNext()
            {
                while (stack.Count > 0)
                {
                    IEnumerator top = stack.Peek();
                    if (!top.MoveNext()) { stack.Pop(); continue; }
                    // Any other yielded value waits one frame here, including a Coroutine returned
                    // by StartCoroutine, unlike Unity, which waits for that coroutine to finish.
                    if (top.Current is IEnumerator inner) { stack.Push(inner); continue; }
                    return true;
                }
                return false;
            }
        }
    }

    public sealed class Coroutine { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentField;
        internal List<Transform> children = new();
        private Vector3 local;

        public Transform parent { get => parentField; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public void SetAsLastSibling()
        {
            if (parentField is null) return;
            parentField.children.Remove(this);
            parentField.children.Add(this);
        }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            Vector3 world = position;
            parentField?.children.Remove(this);
            parentField = newParent;
            newParent?.children.Add(this);
            if (worldPositionStays) position = world;
        }

        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Vector3 position
        {
            get => parentField is null ? localPosition : parentField.TransformPoint(localPosition);
            set => localPosition = parentField is null ? value : parentField.InverseTransformPoint(value);
        }
        // No rotation or scale: points move by the object's position alone.
        public Vector3 TransformPoint(Vector3 point) => position + point;
        public Vector3 InverseTransformPoint(Vector3 point) => point - position;

        internal override Component Copy(GameObject to)
        {
            var copy = (Transform)base.Copy(to);
            copy.parentField = null;
            copy.children = new List<Transform>();
            return copy;
        }
    }

    /// <summary>A rect placed by anchors on its parent's rect; its local origin is its pivot.</summary>
    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin = new(0.5f, 0.5f), anchorMax = new(0.5f, 0.5f), pivot = new(0.5f, 0.5f);
        public Vector2 anchoredPosition;
        public Vector2 sizeDelta = new(100, 100);

        private Rect ParentRect => parentField is RectTransform p ? p.rect : default;
        private Vector2 AnchorPoint
        {
            get
            {
                Rect area = ParentRect;
                Vector2 at = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return area.min + Vector2.Scale(area.size, at);
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = Vector2.Scale(ParentRect.size, anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public override Vector3 localPosition
        {
            get => AnchorPoint + anchoredPosition;
            set => anchoredPosition = (Vector2)value - AnchorPoint;
        }
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;
        public int sortingOrder;
        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t is not null; t = t.parent)
                    if (t.gameObject.GetComponent<Canvas>() is Canvas c && c is not null) root = c;
                return root;
            }
        }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public sealed class Camera : Behaviour { }
    public sealed class Sprite : Object { }
    public sealed class Font : Object { }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    /// <summary>No cameras project anything here: screen points and world points coincide.</summary>
    public static class RectTransformUtility
    {
        public static Vector2 WorldToScreenPoint(Camera camera, Vector3 world) => world;
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screen, Camera camera, out Vector2 local)
        {
            local = rect.InverseTransformPoint(screen);
            return true;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen size is a fixed, writable 1920 by 1080 here, unlike Unity, where width and
        /// height are read-only and report the real screen or window.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, inactive ones and prefabs included.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object =>
            GameObject.all.SelectMany(g => g.components.OfType<T>()).ToArray();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This advances by each Step's deltaTime rather than by the wall clock, unlike Unity,
        /// where it measures real time elapsed.
        /// </summary>
        public static float realtimeSinceStartup { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306,
        Mouse0 = 323, Mouse1 = 324, Mouse2 = 325,
    }

    /// <summary>Keys and the pointer as the host's player works them. A key pressed with Press
    /// reads as down for the next frame and as held until Release.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> held = new(), down = new(), up = new();
        public static Vector3 mousePosition { get; set; }
        public static Vector2 mouseScrollDelta { get; set; }
        public static string inputString { get; set; } = "";

        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonUp(int button) => up.Contains(KeyCode.Mouse0 + button);

        public static void Press(KeyCode key)
        {
            if (held.Add(key)) down.Add(key);
        }

        public static void Release(KeyCode key)
        {
            if (held.Remove(key)) up.Add(key);
        }

        internal static void Reset()
        {
            held.Clear();
            EndFrame();
            mousePosition = new Vector3(-100, -100);
        }

        internal static void EndFrame()
        {
            down.Clear();
            up.Clear();
            inputString = "";
            mouseScrollDelta = Vector2.zero;
        }
    }

    /// <summary>The frame loop: time, pointer events, Update on every running behaviour, coroutines,
    /// then the destroys asked for during the frame.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Object> pendingDestroy = new();
        /// <summary>Set by the event system so pointer events run at the start of each frame.</summary>
        internal static Action pointer;

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.realtimeSinceStartup += deltaTime;
            Time.frameCount++;
            pointer?.Invoke();
            foreach (MonoBehaviour b in behaviours.ToList().Where(b => b.Running))
            {
                if (!b.started) { b.started = true; b.Call("Start"); }
                if (b.Running) b.Call("Update");
            }
            // Coroutines are skipped while their behaviour is disabled or inactive and resume when
            // it runs again, unlike Unity, where disabling a behaviour leaves its coroutines
            // running and deactivating its GameObject stops them for good.
            foreach (MonoBehaviour b in behaviours.ToList().Where(b => b.Running))
                foreach (IEnumerator routine in b.coroutines.ToList())
                    if (!routine.MoveNext()) b.coroutines.Remove(routine);
            Input.EndFrame();
            FinishDestroys();
        }

        /// <summary>Ends the scene: every object goes at once, as when a game quits to start anew.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.all.Where(g => g.transform.parent is null).ToList()) DestroyTree(go, true);
            behaviours.Clear();
            pendingDestroy.Clear();
            Input.Reset();
        }

        /// <summary>Lets time pass, frame by frame.</summary>
        public static void Wait(float seconds, float deltaTime = 1f / 60f)
        {
            for (float waited = 0; waited < seconds; waited += deltaTime) Step(deltaTime);
        }

        internal static void FinishDestroys()
        {
            List<Object> list = pendingDestroy.ToList();
            pendingDestroy.Clear();
            foreach (Object o in list.Where(o => o))
            {
                if (o is GameObject go) DestroyTree(go, true);
                else if (o is Component c)
                {
                    if (c is MonoBehaviour b) End(b);
                    c.owner.components.Remove(c);
                    c.destroyed = true;
                }
            }
        }

        private static void End(MonoBehaviour b)
        {
            if (b.Running) b.Call("OnDisable");
            if (b.awoken) b.Call("OnDestroy");
            behaviours.Remove(b);
        }

        private static void DestroyTree(GameObject go, bool detach)
        {
            foreach (MonoBehaviour b in go.components.OfType<MonoBehaviour>()) End(b);
            foreach (Transform child in go.transform.children.ToList()) DestroyTree(child.gameObject, false);
            if (detach) go.transform.SetParent(null, false);
            foreach (Component c in go.components) c.destroyed = true;
            go.destroyed = true;
            GameObject.all.Remove(go);
        }

        /// <summary>Wakes and enables the behaviours that an activation has set running.</summary>
        internal static void Activate(GameObject go, HashSet<MonoBehaviour> before)
        {
            foreach (MonoBehaviour b in go.Behaviours().ToList())
                if (!before.Contains(b) && !b.destroyed && b.owner.activeInHierarchy && (b.enabled || !b.awoken))
                    b.Wake();
        }
    }

    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new(0, 0);
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new(a.x * b.x, a.y * b.y);
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        /// <summary>
        /// Equality here is exact per component, unlike Unity, where == treats vectors as equal
        /// when their difference is within a small tolerance.
        /// </summary>
        public static bool operator ==(Vector2 a, Vector2 b) => a.Equals(b);
        public static bool operator !=(Vector2 a, Vector2 b) => !a.Equals(b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public bool Equals(Vector2 o) => x == o.x && y == o.y;
        public override bool Equals(object o) => o is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:0.##}, {y:0.##})";
    }

    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public Vector3(float x, float y) : this(x, y, 0) { }
        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 right => new(1, 0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        /// <summary>
        /// Equality here is exact per component, unlike Unity, where == treats vectors as equal
        /// when their difference is within a small tolerance.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) => a.Equals(b);
        public static bool operator !=(Vector3 a, Vector3 b) => !a.Equals(b);
        public bool Equals(Vector3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:0.##}, {y:0.##}, {z:0.##})";
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new(xmin, ymin, xmax - xmin, ymax - ymin);
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 min => new(x, y);
        public Vector2 max => new(xMax, yMax);
        public Vector2 size => new(width, height);
        public Vector2 center => new(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
        public bool Contains(Vector3 p) => Contains((Vector2)p);
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
        public static float Pow(float f, float p) => MathF.Pow(f, p);
    }
}
