// Stand-in for the Unity engine: a scene that really keeps its objects, components and hierarchy,
// with the rendering types reduced to the state that the mod reads and writes.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        // Every live object, as the engine keeps them
        internal static readonly List<Object> _live = new();

        public virtual string name { get; set; } = "";

        protected Object() => _live.Add(this);

        internal bool _destroyed;

        /// <summary>
        /// Destroys at once, components and children included, unlike Unity, which defers Destroy
        /// to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            obj._destroyed = true;
            _live.Remove(obj);
            if (obj is GameObject go)
            {
                go.transform.parent = null;
                foreach (var c in go._components.ToArray()) Destroy(c);
                foreach (var child in go.transform._children.ToArray()) Destroy(child.gameObject);
            }
            else if (obj is Component comp && !comp.gameObject._destroyed) comp.gameObject._components.Remove(comp);
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            _live.OfType<T>().Where(o => o is GameObject go ? go.activeInHierarchy : o is Component c && c.gameObject.activeInHierarchy).ToArray();
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object._live.OfType<T>().ToArray();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new();

        public Transform transform { get; }
        private bool _activeSelf = true;
        public bool activeInHierarchy => _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Scene scene => new Scene(!_destroyed);

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public void SetActive(bool value) => _activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var c = new T { gameObject = this };
            _components.Add(c);
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            _Collect(this, found, includeInactive);
            return found.ToArray();
        }

        private static void _Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go._components.OfType<T>());
            foreach (var child in go.transform._children) _Collect(child.gameObject, found, includeInactive);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> _children = new();
        private Transform _parent;
        private Vector3 _localPosition;

        // World position: the parent's, plus the local offset
        public Vector3 position
        {
            // Translation only: unlike Unity, a parent's rotation and scale never enter the world
            // position.
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        // Keeps the world position, as Unity does
        public Transform parent
        {
            get => _parent;
            set
            {
                var world = position;
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
                position = world;
            }
        }

        public int childCount => _children.Count;
        public Transform GetChild(int index) => _children[index];
        public Transform Find(string childName) => _children.FirstOrDefault(c => c.name == childName);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class Collider2D : Behaviour { }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = Array.Empty<Material>();
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// A zero-size box at the transform's position, unlike Unity, whose bounds enclose the
        /// rendered geometry.
        /// </summary>
        public Bounds bounds => new Bounds(transform.position);
    }

    public class MeshRenderer : Renderer { }

    public sealed class Camera : Behaviour
    {
        // Half the visible height in world units
        private const float OrthographicSize = 5f;

        /// <summary>
        /// The first enabled camera on an active object, unlike Unity, which picks the enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);

        // Orthographic projection; z is the depth in front of the camera
        public Vector3 WorldToScreenPoint(Vector3 world)
        {
            // A fixed orthographic size and a fixed 1920×1080 screen, ignoring rotation and the
            // camera's own projection settings, which Unity uses. E.g. world (-1, 0, 0) seen from
            // (0, 0, -10): 1080 / 10 = 108 pixels per unit gives (852, 540, 10).
            var d = world - transform.position;
            float pixelsPerUnit = Screen.height / (2f * OrthographicSize);
            return new Vector3(Screen.width / 2f + d.x * pixelsPerUnit, Screen.height / 2f + d.y * pixelsPerUnit, d.z);
        }
    }

    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        // Advanced by the game's frame loop
        public static int frameCount { get; set; }
        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Always a new shader, unlike Unity, which returns null for a name it cannot find.
        /// </summary>
        public static Shader Find(string shaderName) => new Shader { name = shaderName };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> _colors = new();
        private readonly Dictionary<string, float> _floats = new();

        public Shader shader { get; }
        public string[] shaderKeywords { get; set; } = Array.Empty<string>();
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public Material(Shader shader) => this.shader = shader;

        /// <summary>
        /// True only for properties set on this material, unlike Unity, where any property the
        /// shader declares counts.
        /// </summary>
        public bool HasProperty(string property) => _colors.ContainsKey(property) || _floats.ContainsKey(property);
        public Color GetColor(string property) => _colors.TryGetValue(property, out var c) ? c : default;
        public void SetColor(string property, Color value) => _colors[property] = value;
        public float GetFloat(string property) => _floats.TryGetValue(property, out var f) ? f : 0f;
        public void SetFloat(string property, float value) => _floats[property] = value;
    }

    public class Texture2D : Object
    {
        private readonly int _width;
        private readonly Color[] _pixels;

        public Texture2D(int width, int height)
        {
            _width = width;
            _pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => _pixels[y * _width + x] = color;

        // Uploads to the GPU in Unity; nothing to upload here
        public void Apply() { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float Distance(Vector3 a, Vector3 b)
        {
            var d = a - b;
            return Mathf.Sqrt(d.x * d.x + d.y * d.y + d.z * d.z);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Bounds(Vector3 center) => this.center = center;
    }

    public static class Mathf
    {
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public bool isLoaded { get; }
        public Scene(bool isLoaded) => this.isLoaded = isLoaded;
    }
}

// Imported by the mod, called by nothing: one empty type each so that the imports resolve
namespace UnityEngine.Rendering
{
    public sealed class GraphicsSettings { }
}

namespace UnityEngine.Events
{
    public class UnityEvent { }
}
