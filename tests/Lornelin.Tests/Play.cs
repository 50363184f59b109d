using System.IO;
using System.Text.RegularExpressions;
using Stratum.Host;
using UnityEngine;
using Xunit;

// The scripts run on the engine stand-in's static state, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lornelin.Tests
{
    /// <summary>Starts the game on the host, as the program does, and reads its screen.</summary>
    static class Play
    {
        public static CommandRunner Start() => new CommandRunner(Path.Combine(Path.GetTempPath(), "lornelin-tests"));

        // The prompt is in and input enabled a little after 6 s.
        public static CommandRunner ToMenu()
        {
            var game = Start();
            game.Run("wait 6.1");
            Assert.StartsWith("[MainMenuScene]", game.Run("key a"));
            return game;
        }

        public static CommandRunner ToGame()
        {
            var game = ToMenu();
            game.Run("key enter");
            Assert.StartsWith("[GameScene]", game.Run("wait 2.5"));
            return game;
        }

        public static float LogoAngle() => Find("Logo").transform.localEulerAngles.z;

        public static float Alpha(string label) => Find(label).transform.GetComponent<TMPro.TextMeshProUGUI>().color.a;

        /// <summary>The menu label drawn in the highlight colour.</summary>
        public static string Highlighted(string screen) => Regex.Match(screen, "\"([^\"]+)\" #F0C040").Groups[1].Value;

        static GameObject Find(string name) => Engine.SceneObjects().Find(go => go.name == name);
    }
}
