/*
 * Returns to the main menu scene on the frame Escape is pressed, skipping the check when no
 * keyboard is connected.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;

namespace Lornelin
{
    public class GameSceneController : MonoBehaviour
    {
        void Update()
        {
            if (Keyboard.current != null && Keyboard.current.escapeKey.wasPressedThisFrame)
                SceneManager.LoadScene("MainMenuScene");
        }
    }
}
