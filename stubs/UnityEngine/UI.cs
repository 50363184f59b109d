// Stand-in for the Unity engine: the UI components, pointer event triggers and text labels the
// scripts use. They hold their settings as data; nothing is drawn or laid out.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Button : MonoBehaviour
    {
        /// <summary>A click on a button that is not interactable does nothing; the host checks.</summary>
        public bool interactable { get; set; } = true;
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public class ButtonClickedEvent
        {
            private readonly List<Action> _listeners = new List<Action>();

            public void AddListener(Action call) => _listeners.Add(call);

            public void Invoke()
            {
                foreach (var listener in _listeners.ToArray()) listener();
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public float minHeight { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
    }

    public class VerticalLayoutGroup : MonoBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public float spacing { get; set; }
        public TextAnchor childAlignment { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public enum EventTriggerType { PointerEnter, PointerExit }

    /// <summary>Calls its entries' callbacks when the pointer enters or leaves its object; the
    /// host plays the pointer.</summary>
    public class EventTrigger : MonoBehaviour
    {
        public List<Entry> triggers { get; set; } = new List<Entry>();

        public class TriggerEvent
        {
            private readonly List<Action<BaseEventData>> _listeners = new List<Action<BaseEventData>>();

            public void AddListener(Action<BaseEventData> call) => _listeners.Add(call);

            public void Invoke(BaseEventData eventData)
            {
                foreach (var listener in _listeners.ToArray()) listener(eventData);
            }
        }

        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Left, Center }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; } = 36f;
        public Color color { get; set; } = Color.white;
        public TextAlignmentOptions alignment { get; set; }
        public bool richText { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}
