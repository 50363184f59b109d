/*
 * Registers builders for the title, main menu and game scenes under fixed names. Each builder
 * creates the objects its script looks up. The title scene has a logo, a "PRESS ANY KEY" label and
 * IntroSceneController. The main menu has a logo and one Image, Button and label per MenuButtons
 * entry, all wired into MainMenuController. The game scene has a camera, a tile prefab, a
 * BoardView and a canvas whose GameUI holds that BoardView. Serialize writes fields by name
 * through reflection.
 */
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Lornelin;
using Stratum.View;

namespace Stratum.Host
{
    /// <summary>
    /// Builds the scenes the scripts load, with the objects and serialized fields they expect. A
    /// script with serialized fields is added to an inactive object, its fields are set, then the
    /// object is activated, so Awake sees them, as Unity's loader does.
    /// </summary>
    public static class Scenes
    {
        /// <summary>
        /// These names are used both to register the builders and, through Title, as the first
        /// scene that CommandRunner loads.
        /// </summary>
        public const string Title = "TitleScene", MainMenu = "MainMenuScene", Game = "GameScene";

        /// <summary>The main menu's buttons, in the order of MainMenuController's arrays.</summary>
        public static readonly string[] MenuButtons = { "NEW GAME", "CONTINUE", "SETTINGS", "EXIT" };

        public static void Register()
        {
            Engine.AddScene(Title, BuildTitle);
            Engine.AddScene(MainMenu, BuildMainMenu);
            Engine.AddScene(Game, BuildGame);
        }

        static void BuildTitle()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var logo = Ui("Logo", canvas.transform);
            logo.AddComponent<Image>();
            var prompt = Label("PressAnyKey", canvas.transform, "PRESS ANY KEY");

            var intro = new GameObject("IntroSceneController");
            intro.SetActive(false);
            Serialize(intro.AddComponent<IntroSceneController>(),
                ("logoTransform", logo.GetComponent<RectTransform>()), ("pressAnyKeyText", prompt));
            intro.SetActive(true);
        }

        static void BuildMainMenu()
        {
            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            var logo = Ui("Logo", canvas.transform);
            logo.AddComponent<Image>();

            int n = MenuButtons.Length;
            var buttons = new Button[n];
            var backgrounds = new Image[n];
            var texts = new TextMeshProUGUI[n];
            for (int i = 0; i < n; i++)
            {
                var go = Ui(MenuButtons[i], canvas.transform);
                backgrounds[i] = go.AddComponent<Image>();
                buttons[i] = go.AddComponent<Button>();
                // Every button's text child is named "Label", so a lookup by that name finds only
                // the first active one.
                texts[i] = Label("Label", go.transform, MenuButtons[i]);
            }

            var menu = new GameObject("MainMenuController");
            menu.SetActive(false);
            Serialize(menu.AddComponent<MainMenuController>(),
                ("logoTransform", logo.GetComponent<RectTransform>()),
                ("buttons", buttons), ("buttonBackgrounds", backgrounds), ("buttonTexts", texts));
            menu.SetActive(true);
        }

        static void BuildGame()
        {
            // GameSceneController has no fields to set, so it is added directly to an active
            // object.
            new GameObject("GameSceneController", typeof(GameSceneController));

            // The board is 8 × 1.1 = 8.8 units high, centred on the origin; 5 units above and
            // below the centre leave a margin.
            var camera = new GameObject("Main Camera", typeof(Camera));
            camera.transform.position = new Vector3(0f, 0f, -10f);
            camera.GetComponent<Camera>().orthographicSize = 5f;

            // TileView.SetType reads its SpriteRenderer, so the prefab needs both components.
            var tilePrefab = Engine.NewPrefab("Tile");
            tilePrefab.AddComponent<SpriteRenderer>();
            tilePrefab.AddComponent<TileView>();

            var boardObject = new GameObject("Board");
            boardObject.SetActive(false);
            var board = Serialize(boardObject.AddComponent<BoardView>(),
                ("tilePrefab", tilePrefab), ("tileSpacing", 1.1f));
            boardObject.SetActive(true);

            var canvas = new GameObject("Canvas", typeof(RectTransform), typeof(Canvas));
            canvas.SetActive(false);
            // With scaleFactor 1, one canvas unit equals one screen pixel.
            canvas.GetComponent<Canvas>().scaleFactor = 1f;
            // GameUI is given the BoardView that Serialize returned, so the canvas has to be built
            // after the board.
            Serialize(canvas.AddComponent<GameUI>(), ("boardView", board));
            canvas.SetActive(true);
        }

        static GameObject Ui(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go;
        }

        static TextMeshProUGUI Label(string name, Transform parent, string text)
        {
            var label = Ui(name, parent).AddComponent<TextMeshProUGUI>();
            label.text = text;
            return label;
        }

        static T Serialize<T>(T script, params (string field, object value)[] fields)
        {
            foreach (var (field, value) in fields)
                typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .SetValue(script, value);
            return script;
        }
    }
}
