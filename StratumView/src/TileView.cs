using System;
using System.Collections;
using UnityEngine;
using Stratum.Core;

namespace Stratum.View
{
    /// <summary>
    /// One tile of the board. There is no tile art: each kind is a colour on a plain white square
    /// made at run time, and an empty cell shows nothing.
    /// </summary>
    public class TileView : MonoBehaviour
    {
        private static readonly Color[] KindColors =
        {
            new Color(0.55f, 0.55f, 0.55f),  // Type0
            new Color(0.60f, 0.38f, 0.20f),  // Type1
            new Color(0.85f, 0.75f, 0.35f),  // Type2
            new Color(0.25f, 0.55f, 0.85f),  // Type3
            new Color(0.80f, 0.25f, 0.25f),  // Type4
            new Color(0.30f, 0.75f, 0.40f),  // Type5
            new Color(0.65f, 0.35f, 0.80f),  // Type6
        };

        private static Sprite _square;

        /// <summary>
        /// Shows the kind and puts back the colour and scale that the flash and pop effects
        /// change.
        /// </summary>
        public void SetType(TileType type)
        {
            var sr = GetComponent<SpriteRenderer>();
            if (_square == null) _square = CreateSquareSprite();
            sr.sprite  = _square;
            sr.enabled = type != TileType.Empty;
            if (type != TileType.Empty) sr.color = KindColors[(int)type];
            transform.localScale = Vector3.one;
        }

        /// <summary>Grows the tile a little, shrinks it away, then calls onDone.</summary>
        public IEnumerator PlayPop(Action onDone)
        {
            const float growTime = 0.06f, shrinkTime = 0.12f;
            float elapsed = 0f;
            while (elapsed < growTime + shrinkTime)
            {
                elapsed += Time.deltaTime;
                float s = elapsed < growTime
                    ? Mathf.Lerp(1f, 1.2f, elapsed / growTime)
                    : Mathf.Lerp(1.2f, 0f, (elapsed - growTime) / shrinkTime);
                transform.localScale = new Vector3(s, s, 1f);
                yield return null;
            }
            transform.localScale = Vector3.zero;
            onDone?.Invoke();
        }

        static Sprite CreateSquareSprite()
        {
            // With pixelsPerUnit equal to size, the square spans one world unit.
            int size = 16;
            var tex = new Texture2D(size, size);
            var pixels = new Color[size * size];
            for (int i = 0; i < pixels.Length; i++) pixels[i] = Color.white;
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect);
        }
    }
}
