/*
 * Runs the main menu. Arrow keys or the gamepad d-pad move the selection, Enter or the gamepad
 * south button confirms it, and mouse hover and click work through listeners added in Start. Moves
 * wrap around and skip non-interactable buttons, and UpdateVisuals recolors every button after
 * each change. Choosing New Game starts a coroutine that sets a lock, spins the logo once over two
 * seconds and then loads the game scene. While the lock is set, Update, SelectButton and
 * ActivateButton ignore input.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using UnityEngine.InputSystem;

namespace Lornelin
{
    public class MainMenuController : MonoBehaviour
    {
        [SerializeField] private RectTransform logoTransform;
        [SerializeField] private Button[] buttons;
        /// <summary>
        /// The backgrounds and texts arrays are indexed in parallel with buttons by UpdateVisuals,
        /// so they must be at least as long as buttons.
        /// </summary>
        [SerializeField] private Image[] buttonBackgrounds;
        [SerializeField] private TextMeshProUGUI[] buttonTexts;

        // Color scheme
        static readonly Color ColorNormalBg     = new Color(0.086f, 0.129f, 0.243f);
        static readonly Color ColorHighlightBg  = new Color(0.059f, 0.204f, 0.376f);
        static readonly Color ColorDisabledBg   = new Color(0.051f, 0.051f, 0.051f);
        static readonly Color ColorNormalText   = Color.white;
        static readonly Color ColorHighlightText = new Color(0.941f, 0.753f, 0.251f);
        static readonly Color ColorDisabledText = new Color(0.333f, 0.333f, 0.333f);

        // Buttons: 0=New Game, 1=Continue, 2=Settings, 3=Exit
        private int _selectedIndex;
        private bool _locked; // true while New Game sequence plays

        void Start()
        {
            // Continue is disabled by default
            if (buttons != null && buttons.Length > 1)
            {
                // Continue is disabled before the first UpdateVisuals call, so it shows in the
                // disabled colors and navigation skips over it.
                buttons[1].interactable = false;
            }

            // Hook up hover events for mouse
            for (int i = 0; i < buttons.Length; i++)
            {
                // Copies the loop variable so each lambda captures its own index, because a for
                // loop shares a single variable across iterations.
                int idx = i;
                buttons[i].onClick.AddListener(() => ActivateButton(idx));

                // Hover → select
                var trigger = buttons[i].gameObject.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                entry.callback.AddListener((data) => SelectButton(idx));
                trigger.triggers.Add(entry);
            }

            _selectedIndex = 0;
            UpdateVisuals();
        }

        void Update()
        {
            if (_locked) return;

            // Navigation runs before confirm in the same frame, so a move and a confirm pressed
            // together activate the newly selected button.
            HandleNavigation();
            HandleConfirm();
        }

        void HandleNavigation()
        {
            int dir = 0;

            // Keyboard arrows
            var kb = Keyboard.current;
            if (kb != null)
            {
                // The keyboard takes priority, because the d-pad is read only when no arrow key
                // was pressed, and down wins over up.
                if (kb.downArrowKey.wasPressedThisFrame) dir = 1;
                else if (kb.upArrowKey.wasPressedThisFrame) dir = -1;
            }

            // DPad
            var gp = Gamepad.current;
            if (gp != null && dir == 0)
            {
                if (gp.dpad.down.wasPressedThisFrame) dir = 1;
                else if (gp.dpad.up.wasPressedThisFrame) dir = -1;
            }

            if (dir != 0)
            {
                int newIndex = _selectedIndex;
                // Skip disabled buttons
                do
                {
                    // Adding buttons.Length before the modulo keeps the index non-negative when
                    // stepping up from 0; with four buttons, (0 - 1 + 4) % 4 = 3.
                    newIndex = (newIndex + dir + buttons.Length) % buttons.Length;
                } while (!buttons[newIndex].interactable && newIndex != _selectedIndex);

                // The loop stops if it returns to the starting index, which happens when no other
                // button is interactable. For example, stepping down from 0 with Continue disabled
                // skips 1 and lands on 2.
                if (buttons[newIndex].interactable)
                {
                    _selectedIndex = newIndex;
                    UpdateVisuals();
                }
            }
        }

        void HandleConfirm()
        {
            bool confirm = false;

            var kb = Keyboard.current;
            if (kb != null && (kb.enterKey.wasPressedThisFrame || kb.numpadEnterKey.wasPressedThisFrame))
                confirm = true;

            var gp = Gamepad.current;
            if (gp != null && gp.buttonSouth.wasPressedThisFrame)
                confirm = true;

            if (confirm)
                ActivateButton(_selectedIndex);
        }

        public void SelectButton(int index)
        {
            if (_locked) return;
            // Out-of-range or disabled indices are ignored, so hovering over Continue leaves the
            // current selection in place.
            if (index >= 0 && index < buttons.Length && buttons[index].interactable)
            {
                _selectedIndex = index;
                UpdateVisuals();
            }
        }

        public void ActivateButton(int index)
        {
            if (_locked) return;
            // Both onClick and confirm input lead here, so the bounds and interactable checks
            // guard both paths.
            if (index < 0 || index >= buttons.Length || !buttons[index].interactable) return;

            switch (index)
            {
                case 0: // New Game
                    StartCoroutine(NewGameSequence());
                    break;
                case 1: // Continue — grayed out, does nothing
                    break;
                case 2: // Settings
                    SceneManager.LoadScene("InputSettingsScene");
                    break;
                case 3: // Exit
                    QuitGame();
                    break;
            }
        }

        System.Collections.IEnumerator NewGameSequence()
        {
            // Setting the lock first blocks navigation, hover and further activations, so a second
            // confirm cannot start another spin; nothing here clears the lock before the scene
            // loads.
            _locked = true;

            float duration = 2f;
            float elapsed = 0f;
            // The spin is relative to the logo's current angle; starting at 30 degrees, the angle
            // runs down to -330, which is one full clockwise turn.
            float startZ = logoTransform.localEulerAngles.z;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                // The clamp makes the last frame land on t = 1 even when elapsed overshoots two
                // seconds.
                float t = Mathf.Clamp01(elapsed / duration);
                float angle = startZ - (360f * t); // one full rotation
                logoTransform.localEulerAngles = new Vector3(0f, 0f, angle);
                yield return null;
            }

            SceneManager.LoadScene("GameScene");
        }

        void UpdateVisuals()
        {
            for (int i = 0; i < buttons.Length; i++)
            {
                // The disabled colors take precedence over highlighting; selection itself only
                // ever moves onto interactable buttons.
                if (!buttons[i].interactable)
                {
                    buttonBackgrounds[i].color = ColorDisabledBg;
                    buttonTexts[i].color = ColorDisabledText;
                }
                else if (i == _selectedIndex)
                {
                    buttonBackgrounds[i].color = ColorHighlightBg;
                    buttonTexts[i].color = ColorHighlightText;
                }
                else
                {
                    buttonBackgrounds[i].color = ColorNormalBg;
                    buttonTexts[i].color = ColorNormalText;
                }
            }
        }

        static void QuitGame()
        {
            // Closes a built player, but has no effect inside the Unity editor.
            Application.Quit();
        }
    }
}
