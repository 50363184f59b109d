/*
 * Turns text commands into engine input and returns a text snapshot of the screen. The constructor
 * resets the Engine, registers the scenes, loads the title scene and runs one frame. Run splits a
 * line into a verb and its argument and hands it to a handler. The handler either injects input or
 * invokes a UI callback and then advances frames, or it returns a refusal message. Run returns any
 * refusal followed by Show's snapshot. Show reads the engine log from _logShown onward, so each
 * logged line is printed once across all calls.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;
using Stratum.Core;
using Stratum.View;

namespace Stratum.Host
{
    /// <summary>
    /// Does the engine's part: loads the title scene, then runs each command as frames at 60 a
    /// second and returns what the screen shows.
    /// </summary>
    public class CommandRunner
    {
        /// <summary>
        /// One frame is about 0.0167 seconds; Wait divides by it to turn seconds into a frame
        /// count.
        /// </summary>
        public const float FrameSeconds = 1f / 60f;
        /// <summary>
        /// Index of the first Engine.Log line not yet printed; Show moves it forward.
        /// </summary>
        private int _logShown;

        /// <summary>dataPath is where HighScoreManager keeps its file; null keeps the default.</summary>
        public CommandRunner(string dataPath = null)
        {
            Engine.Reset();
            if (dataPath != null) Engine.DataPath = dataPath;
            Scenes.Register();
            Engine.LoadFirstScene(Scenes.Title);
            // Running one frame here means the title scene's first frame has already run when the
            // first Show is taken.
            Frames(1);
        }

        /// <summary>True once a script has called Application.Quit.</summary>
        public bool Ended => Engine.QuitRequested;

        public string Run(string command)
        {
            // Splitting into at most two parts keeps everything after the first space as one
            // argument, so "type hello world" passes "hello world".
            var parts = command.Trim().Split(' ', 2);
            string arg = parts.Length > 1 ? parts[1].Trim() : "";
            string refusal = parts[0] switch
            {
                "wait" => Wait(arg),
                "key" => Key(arg),
                "type" => Press(() => Engine.TypeText(arg)),
                "click" => Click(0, arg),
                "rclick" => Click(1, arg),
                "button" => ClickButton(arg),
                "hover" => Point(arg, EventTriggerType.PointerEnter),
                "leave" => Point(arg, EventTriggerType.PointerExit),
                "pad" => Pad(arg),
                "tile" => Tile(arg),
                _ => $"unknown command: {command.Trim()}",
            };
            // Handlers return null when they go through, so a successful command prints only the
            // screen.
            return (refusal == null ? "" : refusal + "\n") + Show();
        }

        /// <summary>
        /// The scene's name, the logo's angle, every label that is active and not fully
        /// transparent with its colour, and in the game the board's tile kinds; first any new
        /// logged lines.
        /// </summary>
        public string Show()
        {
            var s = new StringBuilder();
            for (; _logShown < Engine.Log.Count; _logShown++) s.AppendLine("log: " + Engine.Log[_logShown]);
            s.AppendLine($"[{Engine.SceneName}]");
            var logo = Find("Logo");
            // The z angle is printed with one decimal in invariant culture, so 12.345 prints as
            // "12.3".
            if (logo != null) s.AppendLine($"logo {logo.transform.localEulerAngles.z.ToString("0.0", CultureInfo.InvariantCulture)} deg");
            foreach (var go in Engine.SceneObjects())
            {
                var label = go.GetComponent<TextMeshProUGUI>();
                // A label is skipped when it is missing, disabled, inactive in the hierarchy, or
                // has alpha of zero or less.
                if (label == null || !label.enabled || !go.activeInHierarchy || label.color.a <= 0f) continue;
                // When rich text is on, anything between angle brackets is stripped, so
                // "<b>GO</b>" prints as "GO".
                string text = label.richText ? Regex.Replace(label.text, "<[^>]*>", "") : label.text;
                if (text.Trim().Length == 0) continue;
                // Newlines become " / " so each label stays on a single output line.
                s.AppendLine($"  \"{text.Replace("\n", " / ")}\" {Hex(label.color)}");
            }
            // The grid is printed only when a BoardView exists in the scene.
            var board = Find<BoardView>();
            if (board != null)
                for (int r = 0; r < GameConfig.GridRows; r++)
                {
                    s.Append("  | ");
                    for (int c = 0; c < GameConfig.GridCols; c++)
                    {
                        var kind = board.Controller.Board.Get(r, c);
                        // An empty cell prints as '.', and any other kind prints as its enum value
                        // added to '0', so a kind with value 3 prints '3'.
                        s.Append(kind == TileType.Empty ? '.' : (char)('0' + (int)kind));
                    }
                    s.AppendLine();
                }
            return s.ToString();
        }

        string Wait(string arg)
        {
            if (!float.TryParse(arg, NumberStyles.Float, CultureInfo.InvariantCulture, out float seconds))
                return "usage: wait SECONDS";
            // Seconds are rounded to whole frames: 0.5 gives 30 frames, while 0.001 gives 0 frames
            // and runs nothing.
            Frames((int)System.Math.Round(seconds / FrameSeconds));
            return null;
        }

        string Key(string name)
        {
            // Three friendly names map to KeyCode names; any other name is passed on unchanged and
            // parsed without regard to case.
            name = name.ToLowerInvariant() switch { "enter" => "Return", "up" => "UpArrow", "down" => "DownArrow", _ => name };
            // Enum.TryParse also accepts numeric strings such as "13" as underlying values, so any
            // name that parses as an int is refused.
            if (!System.Enum.TryParse(name, true, out KeyCode key) || int.TryParse(name, out _)) return $"unknown key: {name}";
            return Press(() => Engine.PressKey(key));
        }

        string Click(int button, string arg)
        {
            var xy = arg.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (xy.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
                return "usage: click X Y";
            return Press(() => Engine.PressMouse(button, new Vector2(x, y)));
        }

        // A click on a UI button, as the event system delivers it.
        string ClickButton(string name)
        {
            var button = Find(name)?.GetComponent<Button>();
            if (button == null) return $"no button {name} here";
            // A button that is not interactable is refused before onClick runs, so its listeners
            // never fire.
            if (!button.interactable) return $"refused: {name} is not interactable";
            button.onClick.Invoke();
            Frames(1);
            return null;
        }

        // The pointer entering or leaving an object, as the event system delivers it.
        string Point(string name, EventTriggerType type)
        {
            var trigger = Find(name)?.GetComponent<EventTrigger>();
            if (trigger == null) return $"no pointer events on {name} here";
            // ToArray takes a copy, so a callback that changes the trigger list does not disturb
            // this loop.
            foreach (var entry in trigger.triggers.ToArray())
                if (entry.eventID == type) entry.callback.Invoke(new BaseEventData());
            Frames(1);
            return null;
        }

        string Pad(string name)
        {
            // As with keys, a plain number is refused even though Enum.TryParse would accept it.
            if (!System.Enum.TryParse(name, true, out Engine.PadButton button) || int.TryParse(name, out _))
                return $"unknown pad button: {name}";
            return Press(() => Engine.PressPad(button));
        }

        // Clicks the centre of a board cell, where the camera shows it.
        string Tile(string arg)
        {
            var rc = arg.Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (rc.Length != 2 || !int.TryParse(rc[0], out int row) || !int.TryParse(rc[1], out int col))
                return "usage: tile ROW COL";
            var board = Find<BoardView>();
            if (board == null || Camera.main == null) return "no board here";
            // GridWorldPos takes the column first, which is the reverse of the command's ROW COL
            // order.
            var screen = Camera.main.WorldToScreenPoint(board.GridWorldPos(col, row));
            return Press(() => Engine.PressMouse(0, new Vector2(screen.x, screen.y)));
        }

        string Press(System.Action press)
        {
            press();
            Frames(1);
            return null;
        }

        // After a scene change the new scene's first frame runs too, since that is the one shown.
        void Frames(int count)
        {
            bool loaded = false;
            // The loop stops early once the game asks to quit. Only the result of the last frame
            // that ran decides whether the extra frame runs.
            for (int i = 0; i < count && !Engine.QuitRequested; i++) loaded = Engine.RunFrame(FrameSeconds);
            if (loaded) Engine.RunFrame(FrameSeconds);
        }

        static GameObject Find(string name)
            => Engine.SceneObjects().Find(go => go.name == name && go.activeInHierarchy);

        static T Find<T>()
        {
            foreach (var go in Engine.SceneObjects())
            {
                // This returns the first match in SceneObjects order; when no object has a T, the
                // result is default, which is null for reference types.
                var found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        static string Hex(Color c)
        {
            // Each channel is clamped to 0–1 and scaled to 0–255, so 0.5 gives 127.5, which rounds
            // to 128 and prints as "80".
            int Byte(float v) => (int)System.Math.Round(Mathf.Clamp01(v) * 255f);
            // Alpha is added only when it is below 1, so 0.85 prints as " alpha 0.85".
            return $"#{Byte(c.r):X2}{Byte(c.g):X2}{Byte(c.b):X2}" + (c.a < 1f ? $" alpha {c.a.ToString("0.00", CultureInfo.InvariantCulture)}" : "");
        }
    }
}
