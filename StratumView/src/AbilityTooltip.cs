/*
 * Shows a rich-text tooltip on a dark panel at a given screen position. The panel and its label
 * are built on the first Show and then reused. Hide only deactivates the panel, so a Hide before
 * any Show does nothing.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace Stratum.View
{
    /// <summary>
    /// A panel on the canvas that shows an ability's name and description at a screen position.
    /// </summary>
    public class AbilityTooltip : MonoBehaviour
    {
        private GameObject _panel;
        private TextMeshProUGUI _label;

        public void Show(string richText, Vector2 screenPos)
        {
            // _panel stays null until the first Show, so Build runs once and every later call
            // reuses the same objects.
            if (_panel == null) Build();
            _label.text = richText;
            _panel.transform.position = screenPos;
            // Moving the panel to last sibling makes it draw above the other children of the same
            // parent.
            _panel.transform.SetAsLastSibling();
            _panel.SetActive(true);
        }

        public void Hide()
        {
            if (_panel != null) _panel.SetActive(false);
        }

        void Build()
        {
            _panel = new GameObject("AbilityTooltip", typeof(RectTransform));
            // Passing false keeps the panel's local position and size rather than its world
            // position.
            _panel.transform.SetParent(transform, false);
            var rt = _panel.GetComponent<RectTransform>();
            rt.pivot     = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(420, 140);
            var img = _panel.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.85f);

            var textGO = new GameObject("Text", typeof(RectTransform));
            textGO.transform.SetParent(_panel.transform, false);
            _label = textGO.AddComponent<TextMeshProUGUI>();
            _label.fontSize  = 26;
            _label.color     = Color.white;
            _label.alignment = TextAlignmentOptions.Center;
            _label.richText  = true;
            // The label stretches over the whole panel, inset 10 at the sides and 8 at top and
            // bottom, which leaves 400 by 124 of the 420 by 140 panel for text.
            _label.rectTransform.anchorMin = Vector2.zero;
            _label.rectTransform.anchorMax = Vector2.one;
            _label.rectTransform.offsetMin = new Vector2(10, 8);
            _label.rectTransform.offsetMax = new Vector2(-10, -8);
        }
    }
}
