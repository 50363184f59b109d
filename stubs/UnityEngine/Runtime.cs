// Stand-in for the Unity engine: time, legacy input, screen, camera, canvas, application,
// resources, scene loading and sprites.
using System.Collections.Generic;

namespace UnityEngine
{
    public static class Time
    {
        internal static double now;

        /// <summary>The length of the frame that is running.</summary>
        public static float deltaTime { get; internal set; }

        /// <summary>The lengths of all frames run so far, this one included.</summary>
        public static float time => (float)now;
    }

    public enum KeyCode
    {
        Backspace, Return, KeypadEnter, Escape, UpArrow, DownArrow,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    }

    /// <summary>What the host pressed for this frame; the Input System's devices read the same.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> keys = new HashSet<KeyCode>();
        internal static readonly HashSet<int> mouseButtons = new HashSet<int>();
        internal static string typed = "";

        public static bool GetKeyDown(KeyCode key) => keys.Contains(key);
        public static bool GetMouseButtonDown(int button) => mouseButtons.Contains(button);
        public static bool anyKeyDown => keys.Count > 0 || mouseButtons.Count > 0;
        public static Vector3 mousePosition { get; internal set; }
        public static string inputString => typed;
    }

    /// <summary>The host's window, in pixels.</summary>
    public static class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

    /// <summary>An orthographic camera looking along +z, showing orthographicSize world units
    /// above and below its centre across the whole screen.</summary>
    public class Camera : Behaviour
    {
        public float orthographicSize { get; set; } = 5f;

        /// <summary>The first enabled camera in the scene.</summary>
        public static Camera main
        {
            get
            {
                foreach (var go in Engine.SceneObjects())
                {
                    var camera = go.GetComponent<Camera>();
                    if (camera != null && camera.enabled && go.activeInHierarchy) return camera;
                }
                return null;
            }
        }

        private float HalfWidth => orthographicSize * Screen.width / Screen.height;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            var eye = transform.position;
            return new Vector3((position.x - eye.x) / (2f * HalfWidth) + 0.5f,
                               (position.y - eye.y) / (2f * orthographicSize) + 0.5f,
                               position.z - eye.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * Screen.width, v.y * Screen.height, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            var eye = transform.position;
            return new Vector3(eye.x + (position.x / Screen.width - 0.5f) * 2f * HalfWidth,
                               eye.y + (position.y / Screen.height - 0.5f) * 2f * orthographicSize,
                               eye.z + position.z);
        }
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor { get; set; } = 1f;
    }

    public static class Application
    {
        /// <summary>A folder for the game's files: Engine.DataPath, which the host sets.</summary>
        public static string persistentDataPath => Engine.DataPath;

        /// <summary>Tells the host to end.</summary>
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Resources
    {
        // The project ships no Resources folder, so nothing is found, as Unity answers for an
        // asset it does not have.
        public static T Load<T>(string path) where T : Object => null;
    }

    public enum FilterMode { Point, Bilinear }

    public enum SpriteMeshType { FullRect }

    /// <summary>Pixels held as data; nothing is drawn.</summary>
    public class Texture2D : Object
    {
        public int width { get; }
        public int height { get; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        private Color[] _pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color[width * height];
        }

        public void SetPixels(Color[] colors) => _pixels = (Color[])colors.Clone();

        // Uploads to the graphics card in Unity; here there is none.
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; }
        public Rect rect { get; }
        public Vector2 pivot { get; }
        public float pixelsPerUnit { get; }

        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit,
                                    uint extrude, SpriteMeshType meshType)
            => new Sprite(texture, rect, pivot, pixelsPerUnit);
    }

    /// <summary>Held as data; nothing is drawn.</summary>
    public class SpriteRenderer : Component
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public int sortingOrder { get; set; }
        public bool enabled { get; set; } = true;
    }

    public class RectOffset
    {
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }

        public RectOffset(int left, int right, int top, int bottom)
        {
            this.left = left; this.right = right; this.top = top; this.bottom = bottom;
        }
    }

    public enum TextAnchor { UpperLeft, UpperRight, MiddleCenter }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        /// <summary>Replaces the scene at the end of the frame; an unknown name is refused with a
        /// logged line and the scene stays.</summary>
        public static void LoadScene(string sceneName) => Engine.RequestLoad(sceneName);
    }
}
