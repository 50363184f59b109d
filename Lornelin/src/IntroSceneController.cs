/*
 * Plays the intro screen. The logo turns clockwise every frame. Meanwhile a coroutine waits five
 * seconds, fades the prompt text from transparent to opaque over about one second, and then sets a
 * flag. Update listens for input only after that flag is set. The first keyboard key, mouse button
 * or listed gamepad button after that loads the main menu scene. Start must clear the prompt's
 * alpha before the coroutine begins, because the fade reuses that color's RGB.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using UnityEngine.InputSystem;

namespace Lornelin
{
    public class IntroSceneController : MonoBehaviour
    {
        [SerializeField] private RectTransform logoTransform;
        [SerializeField] private TextMeshProUGUI pressAnyKeyText;

        /// <summary>
        /// Stays false until the fade ends, so presses during roughly the first six seconds are
        /// ignored.
        /// </summary>
        private bool _inputEnabled;
        private const float SpinSpeed = 90f; // degrees per second

        void Start()
        {
            // Start PressAnyKey text fully transparent
            if (pressAnyKeyText != null)
            {
                Color c = pressAnyKeyText.color;
                pressAnyKeyText.color = new Color(c.r, c.g, c.b, 0f);
            }

            StartCoroutine(IntroSequence());
        }

        void Update()
        {
            // Continuous rotation
            if (logoTransform != null)
            {
                // A negative z angle turns the logo clockwise, and scaling by deltaTime keeps it
                // at 90 degrees per second at any frame rate; for example, a 0.02 s frame turns it
                // 1.8 degrees.
                logoTransform.Rotate(0f, 0f, -SpinSpeed * Time.deltaTime);
            }

            // Check input after delay + fade
            if (_inputEnabled && AnyButtonPressed())
            {
                SceneManager.LoadScene("MainMenuScene");
            }
        }

        System.Collections.IEnumerator IntroSequence()
        {
            // 5 second delay before the prompt appears
            yield return new WaitForSeconds(5f);

            // Fade PressAnyKey text in over 1 second
            float elapsed = 0f;
            // The RGB is captured once so that only alpha changes during the fade.
            Color c = pressAnyKeyText.color;
            while (elapsed < 1f)
            {
                elapsed += Time.deltaTime;
                // Clamp01 caps alpha at 1 when a long frame pushes elapsed past one second; for
                // example, 0.98 + 0.05 = 1.03 becomes 1.
                pressAnyKeyText.color = new Color(c.r, c.g, c.b, Mathf.Clamp01(elapsed));
                yield return null;
            }
            pressAnyKeyText.color = new Color(c.r, c.g, c.b, 1f);

            _inputEnabled = true;
        }

        // Detects any keyboard key, mouse button, or common button on the current gamepad
        static bool AnyButtonPressed()
        {
            // Keyboard — any key
            var kb = Keyboard.current;
            // wasPressedThisFrame is true only on the frame a press begins, so a key already held
            // when input was enabled does not count.
            if (kb != null && kb.anyKey.wasPressedThisFrame)
                return true;

            // Mouse — any button
            var mouse = Mouse.current;
            if (mouse != null)
            {
                if (mouse.leftButton.wasPressedThisFrame || mouse.rightButton.wasPressedThisFrame
                    || mouse.middleButton.wasPressedThisFrame)
                    return true;
            }

            // Gamepad — check all common buttons
            var gp = Gamepad.current;
            if (gp != null)
            {
                // Only these six buttons count, so shoulders, triggers and sticks are ignored.
                if (gp.buttonSouth.wasPressedThisFrame || gp.buttonNorth.wasPressedThisFrame
                    || gp.buttonEast.wasPressedThisFrame || gp.buttonWest.wasPressedThisFrame
                    || gp.startButton.wasPressedThisFrame || gp.selectButton.wasPressedThisFrame)
                    return true;
            }

            return false;
        }
    }
}
