using System.Collections;
using UnityEngine;

namespace Stratum.View
{
    /// <summary>
    /// The background behind the board, a blank placeholder, scrolled up by one tile spacing for
    /// every row that comes in so the player sees the descent.
    /// </summary>
    public class BackgroundScroller : MonoBehaviour
    {
        private const float SlideDuration = 0.18f;  // the row slide-in's time
        private float _tileSpacing;

        public void Init(float tileSpacing)
        {
            _tileSpacing = tileSpacing;
            var sr = gameObject.AddComponent<SpriteRenderer>();
            var tex = new Texture2D(1, 1);
            tex.SetPixels(new[] { Color.white });
            tex.Apply();
            sr.sprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1, 0, SpriteMeshType.FullRect);
            sr.color = new Color(0.12f, 0.09f, 0.07f);
            sr.sortingOrder = -10;
            transform.localScale = new Vector3(40f, 40f, 1f);
            Reset();
        }

        /// <summary>Scrolls to the depth of totalRows rows, an absolute total.</summary>
        public IEnumerator AnimateSlide(int totalRows)
        {
            float fromY = transform.position.y;
            float toY = totalRows * _tileSpacing;
            float elapsed = 0f;
            while (elapsed < SlideDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / SlideDuration);
                transform.position = new Vector3(0f, Mathf.Lerp(fromY, toY, t), 1f);
                yield return null;
            }
            transform.position = new Vector3(0f, toY, 1f);
        }

        public void Reset()
        {
            transform.position = new Vector3(0f, 0f, 1f);
        }
    }
}
