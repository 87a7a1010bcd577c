// Stand-in for the Unity engine core (UnityEngine): objects and their fake null, game objects,
// components and the messages they receive, frames, coroutines, rect geometry, time and input.
// Written from the plug-in's calls; the host drives it through StandIn.Host.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        private string objectName;
        public virtual string name { get => objectName; set => objectName = value; }
        public static implicit operator bool(Object exists) => !(exists is null) && !exists.destroyed;
        public static bool operator ==(Object x, Object y) => (!x && !y) || (ReferenceEquals(x, y) && x);
        public static bool operator !=(Object x, Object y) => !(x == y);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => name;
        public static void Destroy(Object obj) { if (obj) Engine.Destroy(obj); }
        public static T[] FindObjectsOfType<T>() where T : Object =>
            Engine.Components.Where(component => component && component.gameObject.activeInHierarchy).OfType<T>().ToArray();
    }

    public class ScriptableObject : Object { }

    public class Component : Object
    {
        internal GameObject owner;
        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public override string name { get => owner.name; set => owner.name = value; }
        public T GetComponent<T>() => owner.GetComponent<T>();
        public T GetComponentInChildren<T>() => owner.GetComponentInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => owner.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>()
        {
            for (var node = transform; node; node = node.parent)
                if (node.gameObject.activeInHierarchy && node.gameObject.GetComponent<T>() is { } found) return found;
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool isEnabled = true;
        internal bool awoken;
        public bool enabled
        {
            get => isEnabled;
            set
            {
                if (isEnabled == value) return;
                isEnabled = value;
                if (gameObject && gameObject.activeInHierarchy && awoken) Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => this && isEnabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    public sealed class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;
        public Transform transform { get; }
        public int layer { get; set; }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            Attach(transform);
            Engine.Objects.Add(this);
            foreach (var type in components.Where(type => type != typeof(RectTransform) && type != typeof(Transform))) AddComponent(type);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => this && active && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (active == value) return;
            var was = activeInHierarchy;
            active = value;
            if (was != activeInHierarchy) Engine.ActivationChanged(this, !was);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (component is Behaviour behaviour && activeInHierarchy) Engine.Wake(behaviour);
            return component;
        }

        private void Attach(Component component)
        {
            component.owner = this;
            components.Add(component);
            Engine.Components.Add(component);
        }

        public T GetComponent<T>() => components.Where(component => component).OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            void Visit(Transform node)
            {
                if (!node || (!includeInactive && !node.gameObject.activeInHierarchy)) return;
                found.AddRange(node.gameObject.components.Where(component => component).OfType<T>());
                foreach (var child in node.children.ToArray()) Visit(child);
            }
            Visit(transform);
            return found.ToArray();
        }
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 scale = Vector3.one;
        public Transform parent => parentTransform;
        /// <summary>
        /// A plain transform here always sits at the origin and can't be moved; Unity's Transform
        /// stores a settable local position, rotation and scale.
        /// </summary>
        public virtual Vector3 localPosition => Vector3.zero;
        public Vector3 localScale { get => scale; set => scale = value; }

        public bool IsChildOf(Transform parent)
        {
            for (var node = this; node; node = node.parentTransform)
                if (node == parent) return true;
            return false;
        }

        /// <summary>
        /// This stub ignores worldPositionStays: it only relinks the hierarchy and resends
        /// activation, while Unity adjusts local position, rotation and scale to keep the world
        /// pose when the flag is true.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var was = gameObject.activeInHierarchy;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (was != gameObject.activeInHierarchy) Engine.ActivationChanged(gameObject, !was);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    /// <summary>
    /// A rect follows its parent's rect through anchors, offsets and pivot; positions are local to
    /// the parent's pivot, and a rect without a parent rect lies on the screen.
    /// </summary>
    public sealed class RectTransform : Transform
    {
        private Vector2 size = new Vector2(100, 100), position;
        public Vector2 anchorMin { get; set; } = new Vector2(.5f, .5f);
        public Vector2 anchorMax { get; set; } = new Vector2(.5f, .5f);
        public Vector2 pivot { get; set; } = new Vector2(.5f, .5f);
        public Vector2 sizeDelta { get => size; set => size = value; }
        public Vector2 anchoredPosition { get => position; set => position = value; }

        public Vector2 offsetMin
        {
            get => new Vector2(position.x - size.x * pivot.x, position.y - size.y * pivot.y);
            set
            {
                var change = new Vector2(value.x - offsetMin.x, value.y - offsetMin.y);
                size = new Vector2(size.x - change.x, size.y - change.y);
                position = new Vector2(position.x + change.x * (1 - pivot.x), position.y + change.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(position.x + size.x * (1 - pivot.x), position.y + size.y * (1 - pivot.y));
            set
            {
                var change = new Vector2(value.x - offsetMax.x, value.y - offsetMax.y);
                size = new Vector2(size.x + change.x, size.y + change.y);
                position = new Vector2(position.x + change.x * pivot.x, position.y + change.y * pivot.y);
            }
        }

        private Rect ParentRect => parent is RectTransform rect ? rect.rect : new Rect(0, 0, Screen.width, Screen.height);

        public Rect rect
        {
            get
            {
                var outer = ParentRect;
                var width = outer.width * (anchorMax.x - anchorMin.x) + size.x;
                var height = outer.height * (anchorMax.y - anchorMin.y) + size.y;
                return new Rect(-pivot.x * width, -pivot.y * height, width, height);
            }
        }

        /// <summary>
        /// Here the position is worked out from anchors, pivot and anchoredPosition only, and it
        /// has no setter; Unity's RectTransform also lets code set localPosition directly. Example:
        /// on the 1920 by 1080 screen with anchors and pivot at 0.5 and anchoredPosition (10, 0),
        /// this gives (970, 540, 0).
        /// </summary>
        public override Vector3 localPosition
        {
            get
            {
                var outer = ParentRect;
                var x = anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x;
                var y = anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y;
                return new Vector3(outer.xMin + outer.width * x + position.x, outer.yMin + outer.height * y + position.y, 0);
            }
        }

        internal Vector2 LocalToScreen(Vector2 point)
        {
            var local = localPosition;
            var inParent = new Vector2(point.x * scale.x + local.x, point.y * scale.y + local.y);
            return parent is RectTransform rect ? rect.LocalToScreen(inParent) : inParent;
        }

        internal Vector2 ScreenToLocal(Vector2 point)
        {
            var inParent = parent is RectTransform rect ? rect.ScreenToLocal(point) : point;
            var local = localPosition;
            return new Vector2((inParent.x - local.x) / scale.x, (inParent.y - local.y) / scale.y);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The stub fixes the size at 1920 by 1080, whatever the display; Unity reports the current
        /// window or screen resolution.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override string ToString() => $"({x}, {y})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b) : this(r, g, b, 1) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color gray => new Color(.5f, .5f, .5f);
        public override string ToString() => $"RGBA({r:0.00}, {g:0.00}, {b:0.00}, {a:0.00})";
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        /// <summary>
        /// With no values this throws, since LINQ's Min refuses an empty sequence; Unity's
        /// Mathf.Min returns 0 then.
        /// </summary>
        public static float Min(params float[] values) => values.Min();
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Clamp(value, 0, 1);
        public static float Ceil(float f) => MathF.Ceiling(f);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode { None, Escape, LeftShift, RightShift, LeftControl, RightControl, W, A, S, D, Space, Mouse0, Mouse1, Q, R, E, C, G }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static Vector3 mousePosition { get; internal set; }
    }

    public static class Application
    {
        /// <summary>
        /// This is fixed text here, unlike Unity, which returns the version set in the player
        /// settings.
        /// </summary>
        public static string version => "stand-in";
    }

    public sealed class Camera : Behaviour { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public Canvas rootCanvas => GetComponentsInParentChain().Last();
        /// <summary>
        /// This is always null here and has no setter; Unity's Canvas keeps the camera assigned to
        /// it.
        /// </summary>
        public Camera worldCamera => null;
        public RenderMode renderMode { get; set; }
        public bool overrideSorting { get; set; }
        public int sortingOrder { get; set; }
        private IEnumerable<Canvas> GetComponentsInParentChain()
        {
            for (var node = transform; node; node = node.parent)
                if (node.gameObject.GetComponent<Canvas>() is { } canvas) yield return canvas;
        }
        public static void ForceUpdateCanvases() => UI.Layout.Run();
    }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    public static class RectTransformUtility
    {
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam) =>
            rect.rect.Contains(rect.ScreenToLocal(screenPoint));

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // This always returns true here and ignores the camera; Unity returns false when the
            // screen point's ray misses the rectangle's plane.
            localPoint = rect.ScreenToLocal(screenPoint);
            return true;
        }
    }

    public sealed class Texture2D : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; }
    }

    public enum TextureFormat { RGBA32 }

    public static class ImageConversion
    {
        /// <summary>Reads the size from a PNG's header; anything else is refused.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // Only the width and height are taken and the pixels aren't decoded, and other formats
            // such as JPG are refused, whereas Unity decodes PNG and JPG data into the texture.
            if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(signature) || data[12] != 'I' || data[15] != 'R') return false;
            int Read(int at) => data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
            tex.width = Read(16);
            tex.height = Read(20);
            return true;
        }
    }

    public sealed class Sprite : Object
    {
        /// <summary>
        /// The rect and pivot are ignored and no texture is kept; Unity's Sprite refers to its
        /// texture and rect.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { name = texture.name };
    }

    public class Material : Object
    {
        public Shader shader { get; set; }
    }

    public sealed class Shader : Object { }

    /// <summary>
    /// The frame loop: Awake, OnEnable, OnDisable, Update, LateUpdate and OnDestroy sent by name,
    /// coroutines resumed after Update, layout, then pending destruction.
    /// </summary>
    internal static class Engine
    {
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        private static readonly List<Object> pendingDestroy = new List<Object>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        internal static Action<string> Log = _ => { };

        internal static void Send(Behaviour behaviour, string message)
        {
            if (!messages.TryGetValue((behaviour.GetType(), message), out var method))
            {
                for (var type = behaviour.GetType(); type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(behaviour.GetType(), message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(behaviour, null); }
            catch (TargetInvocationException error) { Log("Exception in " + behaviour.GetType().Name + "." + message + ": " + error.InnerException); }
        }

        internal static void Wake(Behaviour behaviour)
        {
            if (!behaviour.awoken) { behaviour.awoken = true; Send(behaviour, "Awake"); }
            if (behaviour && behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnEnable");
        }

        internal static void ActivationChanged(GameObject root, bool active)
        {
            void Visit(GameObject node)
            {
                foreach (var behaviour in node.components.OfType<Behaviour>().ToArray())
                {
                    if (!behaviour) continue;
                    if (active) Wake(behaviour);
                    else if (behaviour.enabled && behaviour.awoken) Send(behaviour, "OnDisable");
                }
                foreach (var child in node.transform.children.ToArray())
                    if (child.gameObject.activeSelf) Visit(child.gameObject);
            }
            Visit(root);
        }

        internal static void Destroy(Object target)
        {
            if (!pendingDestroy.Contains(target)) pendingDestroy.Add(target);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = owner, routine = routine };
            if (routine.MoveNext()) coroutines.Add(coroutine);
            return coroutine;
        }

        internal static void Frame(float deltaTime)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime;
            Time.unscaledTime += deltaTime;
            // This loop never sends Start, FixedUpdate or OnGUI, unlike Unity, which calls Start
            // once before a behaviour's first Update.
            foreach (var message in new[] { "Update", "LateUpdate" })
                foreach (var behaviour in Components.OfType<Behaviour>().ToArray())
                    if (behaviour.isActiveAndEnabled) Send(behaviour, message);
            // Coroutines resume here, after LateUpdate, where Unity resumes those waiting on null
            // between Update and LateUpdate; whatever a routine yields counts as one frame, so
            // waits for seconds or for other routines are not honoured.
            foreach (var coroutine in coroutines.ToArray())
            {
                coroutines.Remove(coroutine);
                // Only a destroyed owner ends a coroutine here; Unity also stops a behaviour's
                // coroutines when its game object is deactivated.
                if (!coroutine.owner) continue;
                try { if (coroutine.routine.MoveNext()) coroutines.Add(coroutine); }
                catch (Exception error) { Log("Exception in coroutine: " + error); }
            }
            UI.Layout.Run();
            EndOfFrame();
            Input.pressed.Clear();
        }

        internal static void EndOfFrame()
        {
            while (pendingDestroy.Count > 0)
            {
                var target = pendingDestroy[0];
                pendingDestroy.RemoveAt(0);
                if (!target) continue;
                if (target is GameObject gameObject)
                {
                    foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
                    DestroyNow(gameObject);
                }
                else if (target is Component component) DestroyComponent(component);
                else target.destroyed = true;
            }
        }

        private static void DestroyNow(GameObject gameObject)
        {
            if (!gameObject) return;
            foreach (var child in gameObject.transform.children.ToArray()) DestroyNow(child.gameObject);
            foreach (var component in gameObject.components.ToArray()) DestroyComponent(component);
            gameObject.transform.parentTransform?.children.Remove(gameObject.transform);
            gameObject.destroyed = true;
            Objects.Remove(gameObject);
        }

        private static void DestroyComponent(Component component)
        {
            if (!component) return;
            if (component is Behaviour behaviour && behaviour.awoken)
            {
                if (behaviour.enabled && behaviour.gameObject.activeInHierarchy) Send(behaviour, "OnDisable");
                Send(behaviour, "OnDestroy");
            }
            component.destroyed = true;
            component.owner.components.Remove(component);
            Components.Remove(component);
        }

        /// <summary>Destroys every object and forgets all state, as when the game closes.</summary>
        internal static void Shutdown()
        {
            foreach (var root in Objects.Where(item => !item.transform.parent).ToArray()) Destroy(root);
            EndOfFrame();
            Components.Clear();
            Objects.Clear();
            coroutines.Clear();
            Input.held.Clear();
            Input.pressed.Clear();
        }
    }
}
