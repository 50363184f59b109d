// Stand-in for the Unity engine: objects, components, transforms, behaviours and coroutines.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks a private field that the scene sets, as Unity's loader does.</summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class Object
    {
        /// <summary>
        /// Copies the object and its components, with their serialized field values (public or
        /// [SerializeField]; all of the engine's own components' data), then places the copy under
        /// parent at the given world position. Awake runs once the whole copy is made.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var copy = new GameObject(original.name + "(Clone)",
                original.transform is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            copy.SetActive(false);
            foreach (var component in original.components)
            {
                if (component is Transform) continue;
                CopyFields(component, copy.AddComponent(component.GetType()));
            }
            copy.transform.localScale = original.transform.localScale;
            copy.transform.localEulerAngles = new Vector3(0f, 0f, rotation.ZDegrees);
            copy.transform.SetParent(parent, false);
            copy.transform.position = position;
            copy.SetActive(original.activeSelf);
            return copy;
        }

        static void CopyFields(Component from, Component to)
        {
            for (var t = from.GetType(); t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                bool engineType = t.Assembly == typeof(Object).Assembly;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (engineType || f.IsPublic || f.IsDefined(typeof(SerializeField)))
                        f.SetValue(to, f.GetValue(from));
            }
            if (from is Behaviour b) ((Behaviour)to).enabled = b.enabled;
        }
    }

    public sealed class GameObject : Object
    {
        public string name;
        internal readonly List<Component> components = new List<Component>();
        internal readonly bool isAsset;
        internal bool destroyed;
        private bool _activeSelf = true;

        /// <summary>A RectTransform among the types takes the place of the Transform.</summary>
        public GameObject(string name, params Type[] components) : this(name, false, components) { }

        internal GameObject(string name, bool asset, Type[] types)
        {
            this.name = name;
            isAsset = asset;
            transform = Array.IndexOf(types, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            transform.owner = this;
            this.components.Add(transform);
            if (!asset) Engine.Roots.Add(transform);
            foreach (var type in types)
                if (type != typeof(RectTransform)) AddComponent(type);
        }

        public Transform transform { get; }
        public bool activeSelf => _activeSelf;

        // A prefab is an asset, in no scene, so it is never active in a hierarchy.
        public bool activeInHierarchy =>
            !isAsset && !destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            _activeSelf = value;
            if (value) Engine.Awaken(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type);
            component.owner = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour) Engine.Adopt(behaviour);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (var component in components)
                if (component is T found) return found;
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject owner;

        public GameObject gameObject => owner;
        public Transform transform => owner.transform;
        public T GetComponent<T>() => owner.GetComponent<T>();
    }

    /// <summary>
    /// Position, scale and angles. A child's position follows its parent's position; parents'
    /// turns and scales are not applied to children, as no script nests under a turned or scaled
    /// parent.
    /// </summary>
    public class Transform : Component
    {
        private Vector3 _localPosition;
        private Vector3 _eulerAngles;
        private Transform _parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.position + _localPosition;
            set => _localPosition = _parent == null ? value : value - _parent.position;
        }

        public Vector3 localScale { get; set; } = Vector3.one;

        // Read back in 0..360, as Unity gives angles.
        public Vector3 localEulerAngles
        {
            get => new Vector3(Wrap(_eulerAngles.x), Wrap(_eulerAngles.y), Wrap(_eulerAngles.z));
            set => _eulerAngles = value;
        }

        // Adding the angles is exact for turns about one axis, the only kind the scripts make.
        public void Rotate(float xAngle, float yAngle, float zAngle)
            => _eulerAngles += new Vector3(xAngle, yAngle, zAngle);

        public Transform parent => _parent;

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var world = position;
            Siblings.Remove(this);
            _parent = parent;
            Siblings.Add(this);
            if (worldPositionStays) position = world;
            Engine.Awaken(gameObject);
        }

        public void SetAsFirstSibling() { Siblings.Remove(this); Siblings.Insert(0, this); }
        public void SetAsLastSibling() { Siblings.Remove(this); Siblings.Add(this); }

        private List<Transform> Siblings => _parent != null ? _parent.children : Engine.Roots;

        private static float Wrap(float degrees)
        {
            degrees %= 360f;
            return degrees < 0f ? degrees + 360f : degrees + 0f;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }

        // The lower-left and upper-right corners relative to the anchors, held as sizeDelta and
        // anchoredPosition: setting one corner keeps the other.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set => SetCorners(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1f - pivot.x), anchoredPosition.y + sizeDelta.y * (1f - pivot.y));
            set => SetCorners(offsetMin, value);
        }

        private void SetCorners(Vector2 min, Vector2 max)
        {
            sizeDelta = new Vector2(max.x - min.x, max.y - min.y);
            anchoredPosition = new Vector2(min.x + sizeDelta.x * pivot.x, min.y + sizeDelta.y * pivot.y);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    /// <summary>
    /// A script. The engine finds its Awake, Start and Update, public or private, by name (see
    /// Engine).
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;

        public Coroutine StartCoroutine(IEnumerator routine) => Engine.StartCoroutine(this, routine);
    }

    /// <summary>A running coroutine; yielding it waits until it ends.</summary>
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal readonly List<Coroutine> waiters = new List<Coroutine>();
        internal object waitingFor;
        internal double resumeAt;
        internal bool done;
        internal int lastStepFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitUntil
    {
        internal readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
    }
}
