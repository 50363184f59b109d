// Stand-in for the Unity engine. Engine is no Unity API: it is the host's control surface and
// runs what the engine runs (scenes, frames, scripts' lifecycle, coroutines, input).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    public static class Engine
    {
        public enum PadButton { South, North, East, West, Start, Select, Up, Down }

        private static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        internal static readonly List<Transform> Roots = new List<Transform>();
        private static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        private static string _nextScene;

        // Pressed for the next frame; moved into Input (and padButtons) when it starts.
        private static readonly HashSet<KeyCode> NextKeys = new HashSet<KeyCode>();
        private static readonly HashSet<int> NextMouseButtons = new HashSet<int>();
        private static readonly HashSet<PadButton> NextPadButtons = new HashSet<PadButton>();
        private static string _nextTyped = "";
        internal static readonly HashSet<PadButton> padButtons = new HashSet<PadButton>();

        public static string SceneName { get; private set; }
        private static int FrameCount { get; set; }
        public static bool QuitRequested { get; internal set; }

        /// <summary>Debug-style lines: refused scene loads and scripts' exceptions.</summary>
        public static List<string> Log { get; } = new List<string>();

        /// <summary>Application.persistentDataPath; by default a Stratum folder in the user's
        /// local application data.</summary>
        public static string DataPath { get; set; } = DefaultDataPath;

        private static string DefaultDataPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Stratum");

        /// <summary>Forgets every scene, object, press, pad and logged line, and sets the clock
        /// back to 0.</summary>
        public static void Reset()
        {
            Unload();
            Builders.Clear();
            SceneName = null;
            FrameCount = 0;
            Time.now = 0;
            Time.deltaTime = 0f;
            QuitRequested = false;
            Log.Clear();
            DataPath = DefaultDataPath;
            NextKeys.Clear(); NextMouseButtons.Clear(); NextPadButtons.Clear(); _nextTyped = "";
            Input.keys.Clear(); Input.mouseButtons.Clear(); padButtons.Clear(); Input.typed = "";
            Input.mousePosition = Vector3.zero;
            Gamepad.current = null;
        }

        /// <summary>Names a scene and the code that builds its objects.</summary>
        public static void AddScene(string name, Action build) => Builders[name] = build;

        public static void LoadFirstScene(string name) => Load(name);

        /// <summary>Makes an object kept out of the scene, to be copied by Instantiate; its scripts
        /// do not run.</summary>
        public static GameObject NewPrefab(string name) => new GameObject(name, true, Type.EmptyTypes);

        public static void PressKey(KeyCode key) => NextKeys.Add(key);

        /// <summary>Moves the mouse to a screen point (pixels from the lower left) and presses a
        /// button: 0 left, 1 right, 2 middle.</summary>
        public static void PressMouse(int button, Vector2 screenPoint)
        {
            NextMouseButtons.Add(button);
            Input.mousePosition = screenPoint;
        }

        /// <summary>Connects a pad if none is, and presses its button.</summary>
        public static void PressPad(PadButton button)
        {
            if (Gamepad.current == null) Gamepad.current = new Gamepad();
            NextPadButtons.Add(button);
        }

        public static void TypeText(string text) => _nextTyped += text;

        /// <summary>The scene's objects, roots in order and each followed by its children in
        /// sibling order.</summary>
        public static List<GameObject> SceneObjects()
        {
            var list = new List<GameObject>();
            foreach (var root in Roots) Collect(root, list);
            return list;
        }

        private static void Collect(Transform t, List<GameObject> list)
        {
            list.Add(t.gameObject);
            foreach (var child in t.children) Collect(child, list);
        }

        /// <summary>
        /// Runs one frame of the given length: the presses made for it, Start for scripts that
        /// have not started, Update, then the coroutines whose wait is over. A scene asked for
        /// during the frame replaces the current one at its end; the result says whether one did.
        /// </summary>
        public static bool RunFrame(float seconds)
        {
            FrameCount++;
            Time.deltaTime = seconds;
            Time.now += seconds;
            Input.keys.UnionWith(NextKeys); NextKeys.Clear();
            Input.mouseButtons.UnionWith(NextMouseButtons); NextMouseButtons.Clear();
            padButtons.UnionWith(NextPadButtons); NextPadButtons.Clear();
            Input.typed = _nextTyped; _nextTyped = "";

            // Scripts added during a Start start in the same frame.
            for (bool any = true; any; )
            {
                any = false;
                foreach (var b in Behaviours.ToArray())
                    if (!b.started && Runs(b)) { b.started = true; any = true; Call(b, "Start"); }
            }
            foreach (var b in Behaviours.ToArray())
                if (b.started && Runs(b)) Call(b, "Update");
            foreach (var c in Coroutines.ToArray())
                if (!c.done && c.lastStepFrame != FrameCount && WaitIsOver(c)) Step(c);

            Input.keys.Clear(); Input.mouseButtons.Clear(); padButtons.Clear(); Input.typed = "";
            if (_nextScene == null) return false;
            Load(_nextScene);
            return true;
        }

        internal static void RequestLoad(string name)
        {
            if (Builders.ContainsKey(name)) _nextScene = name;
            else Log.Add($"Scene '{name}' is not a scene of this build, so it cannot be loaded.");
        }

        private static void Load(string name)
        {
            if (!Builders.TryGetValue(name, out var build))
                throw new ArgumentException($"No scene named '{name}' was added.");
            Unload();
            SceneName = name;
            build();
        }

        private static void Unload()
        {
            foreach (var go in SceneObjects()) go.destroyed = true;
            Roots.Clear();
            Behaviours.Clear();
            Coroutines.Clear();
            _nextScene = null;
        }

        private static bool Runs(MonoBehaviour b) => b.enabled && b.gameObject.activeInHierarchy;

        // Awake runs once: when a script is added to an active object, or when its object first
        // becomes active.
        internal static void Adopt(MonoBehaviour b)
        {
            if (b.gameObject.isAsset) return;
            Behaviours.Add(b);
            if (b.gameObject.activeInHierarchy) Awake(b);
        }

        internal static void Awaken(GameObject go)
        {
            if (!go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour b && !b.awoken) Awake(b);
            foreach (var child in go.transform.children.ToArray()) Awaken(child.gameObject);
        }

        private static void Awake(MonoBehaviour b)
        {
            b.awoken = true;
            Call(b, "Awake");
        }

        // Lifecycle methods are found by name, public or private, on the script or its bases.
        private static void Call(MonoBehaviour b, string name)
        {
            var key = (b.GetType(), name);
            if (!Methods.TryGetValue(key, out var method))
            {
                for (var t = b.GetType(); method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic
                                               | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Methods[key] = method;
            }
            if (method == null) return;
            // As in Unity, a script's exception is logged and the frame goes on.
            try { method.Invoke(b, null); }
            catch (TargetInvocationException e) { LogException(e.InnerException); }
        }

        private static void LogException(Exception e) => Log.Add($"{e.GetType().Name}: {e.Message}\n{e.StackTrace}");

        // A coroutine runs at once up to its first yield.
        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine(owner, routine);
            Coroutines.Add(c);
            Step(c);
            return c;
        }

        private static bool WaitIsOver(Coroutine c)
        {
            // A coroutine stops when its object goes or is deactivated.
            if (!c.owner.gameObject.activeInHierarchy) { c.done = true; Coroutines.Remove(c); return false; }
            switch (c.waitingFor)
            {
                case null: return true;
                case WaitForSeconds _: return Time.now >= c.resumeAt;
                case WaitUntil until: return until.predicate();
                default: return false; // a Coroutine: resumed when that one ends
            }
        }

        private static void Step(Coroutine c)
        {
            c.lastStepFrame = FrameCount;
            while (true)
            {
                bool more;
                try { more = c.routine.MoveNext(); }
                catch (Exception e) { LogException(e); more = false; }
                if (!more) { End(c); return; }

                var yielded = c.routine.Current;
                if (yielded is Coroutine inner)
                {
                    if (inner.done) continue;
                    inner.waiters.Add(c);
                }
                else if (yielded is WaitForSeconds wait)
                    c.resumeAt = Time.now + wait.seconds;
                c.waitingFor = yielded;
                return;
            }
        }

        // Whatever waited for a coroutine goes on as soon as it ends.
        private static void End(Coroutine c)
        {
            c.done = true;
            Coroutines.Remove(c);
            foreach (var waiter in c.waiters)
                if (!waiter.done) Step(waiter);
        }
    }
}
