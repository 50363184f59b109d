/*
 * Drives the host game through a CommandRunner the way a player would, with waits, keys, clicks
 * and hovers. It checks the puzzle board, HUD labels, abilities, notices, game-over screen and
 * high-score table against the GameController behind the board. Each test gets its own temporary
 * data folder, and tests that drive the game call ToGame first, since it creates the runner and
 * reaches GameScene.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Stratum.Core;
using Stratum.Data;
using Stratum.Host;
using Stratum.View;
using TMPro;
using UnityEngine;
using Xunit;
using static Stratum.Core.Tests.BoardShaping;

// The scripts run on the engine stand-in's static state, so one test runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Stratum.View.Tests
{
    /// <summary>
    /// The puzzle board and its HUD in the host's GameScene, reached through the title and the
    /// menu as a player reaches it.
    /// </summary>
    public class GameSceneTests
    {
        /// <summary>
        /// A fresh folder per test keeps saved high scores from leaking between tests.
        /// </summary>
        private readonly string _data = Path.Combine(Path.GetTempPath(), "stratum-view-tests", Guid.NewGuid().ToString("N"));
        private CommandRunner _game;

        /// <summary>
        /// Waits out the title, presses a and enter, and requires the screen dump to begin with
        /// [GameScene].
        /// </summary>
        private GameController ToGame()
        {
            _game = new CommandRunner(_data);
            _game.Run("wait 6.1");
            _game.Run("key a");
            _game.Run("key enter");
            Assert.StartsWith("[GameScene]", _game.Run("wait 2.5"));
            return Controller;
        }

        /// <summary>
        /// The controller is read off the BoardView component of the object named Board.
        /// </summary>
        private static GameController Controller => Find("Board").GetComponent<BoardView>().Controller;

        private static GameObject Find(string name) => Engine.SceneObjects().Find(go => go.name == name);

        /// <summary>
        /// The parent argument narrows the search when several objects share a name, since each
        /// ability button holds a child called Label.
        /// </summary>
        private static string Label(string name, string parent = null)
            => Engine.SceneObjects().Find(go => go.name == name && (parent == null || go.transform.parent?.gameObject.name == parent))
                .GetComponent<TextMeshProUGUI>().text;

        private static TileType[,] Snap(Board b)
        {
            var s = new TileType[8, 8];
            foreach (var (r, c) in Cells()) s[r, c] = b.Get(r, c);
            return s;
        }

        /// <summary>
        /// Clears every cell Cells yields, so CheckGameOver judges an empty board and must then
        /// report the game as over.
        /// </summary>
        private static void EndGame(GameController ctrl)
        {
            ctrl.Board.RemoveTiles(Cells().Select(p => (p.R, p.C)).ToList());
            ctrl.CheckGameOver();
            Assert.True(ctrl.IsGameOver);
        }

        [Fact]
        public void MatchingSwap_AnimatesClearsFallsBringsARowIn_AndTheHudFollows()
        {
            var ctrl = ToGame();
            // Restart deals a new board until ShapeRowClearingSwap succeeds, for up to 100 tries.
            for (int i = 0; !ShapeRowClearingSwap(ctrl.Board); i++)
            {
                Assert.True(i < 100, "no board could be shaped");
                Find("Board").GetComponent<BoardView>().Restart();
            }
            _game.Run("wait 0.1");
            var view = Find("Tile_2_3").transform;   // the tile at row 3, column 2
            var start = view.position;

            // Selecting one tile and then its right neighbour starts the swap.
            _game.Run("tile 3 2");
            Assert.Equal((3, 2), ctrl.Selected);
            _game.Run("tile 3 3");
            _game.Run("wait 0.1");
            Assert.NotEqual(start, view.position);   // turning about the pair's midpoint
            Assert.True(view.position.x > start.x && view.position.y < start.y);

            // After three seconds the cascade has settled with no match left. Each HUD label must
            // then show the scorer's value, with power and total score in N0 format with group
            // separators.
            _game.Run("wait 3");
            var s = ctrl.Scorer;
            Assert.True(s.DepthScore >= 1);
            Assert.True(s.TilesCleared >= 3);
            Assert.False(Match.HasAnyMatch(ctrl.Board));
            AssertSettled(ctrl.Board);
            Assert.Equal($"{s.DepthScore}", Label("DepthValue"));
            Assert.Equal($"{s.TotalPowerAcquired:N0}", Label("ScoreValue"));
            Assert.Equal($"{s.TilesCleared}", Label("TilesValue"));
            Assert.Equal($"{s.PowerScore:N0}", Label("PowerValue"));
        }

        [Fact]
        public void SwapWithoutMatch_LeavesTheBoard()
        {
            var ctrl = ToGame();
            var before = Snap(ctrl.Board);
            // A swap that FindSwap reports as forming no match must leave the board as it was,
            // clear the selection and clear no tile.
            var (r1, c1, r2, c2) = FindSwap(ctrl.Board, false)!.Value;
            _game.Run($"tile {r1} {c1}");
            _game.Run($"tile {r2} {c2}");
            _game.Run("wait 1");
            Assert.Equal(before, Snap(ctrl.Board));
            Assert.Null(ctrl.Selected);
            Assert.Equal(0, ctrl.Scorer.TilesCleared);
        }

        [Fact]
        public void ClickingTheSelectedTileAgain_Deselects()
        {
            var ctrl = ToGame();
            _game.Run("tile 2 2");
            Assert.Equal((2, 2), ctrl.Selected);
            Assert.True(Find("SelectionBorder").activeSelf);
            _game.Run("tile 2 2");
            _game.Run("wait 0.1");
            Assert.Null(ctrl.Selected);
            Assert.False(Find("SelectionBorder").activeSelf);
        }

        [Fact]
        public void AffordableAbilities_ArmAndFireOnACell_OrFireAtOnce()
        {
            var ctrl = ToGame();
            // Dynamite costs 60 here, since power falls from 1000 to 940. Its button reads 120
            // once the use is over.
            ctrl.Scorer.AddPower(1000);
            _game.Run("button Btn_DYNMT");
            Assert.Equal(AbilityType.Dynamite, ctrl.AbilitySystem.ArmedAbility);
            var blasted = Find("Tile_4_4").GetComponent<SpriteRenderer>();
            _game.Run("tile 4 4");
            Assert.Equal(new Color(1f, 0.85f, 0.1f), blasted.color);   // the flash
            Assert.Equal(TileType.Empty, ctrl.Board.Get(4, 4));
            Assert.Equal(940, ctrl.Scorer.PowerScore);
            _game.Run("wait 3");
            Assert.Null(ctrl.AbilitySystem.ArmedAbility);
            Assert.Equal("120", Label("Label", "Btn_DYNMT"));

            // The earthquake fires at once with no target and adds EarthquakeDepth to depth. It
            // shakes the camera and brings it back home within three seconds, and its button then
            // reads 240.
            int depth = ctrl.Scorer.DepthScore;
            var camera = Camera.main.transform;
            var home = camera.position;
            _game.Run("button Btn_QUAKE");
            Assert.Equal(depth + GameConfig.EarthquakeDepth, ctrl.Scorer.DepthScore);
            _game.Run("wait 0.1");
            Assert.NotEqual(home, camera.position);   // the shake
            _game.Run("wait 3");
            Assert.Equal(home, camera.position);
            Assert.Equal("240", Label("Label", "Btn_QUAKE"));
        }

        [Fact]
        public void RightClickAndEscape_Disarm()
        {
            var ctrl = ToGame();
            ctrl.Scorer.AddPower(1000);
            _game.Run("button Btn_DRILL");
            Assert.Equal(AbilityType.Drill, ctrl.AbilitySystem.ArmedAbility);
            // A right click anywhere and the escape key both disarm. Power stays at 1000, so
            // arming alone costs nothing.
            _game.Run("rclick 10 10");
            Assert.Null(ctrl.AbilitySystem.ArmedAbility);
            _game.Run("button Btn_LUCKY");
            _game.Run("key escape");
            Assert.Null(ctrl.AbilitySystem.ArmedAbility);
            Assert.Equal(1000, ctrl.Scorer.PowerScore);
        }

        [Fact]
        public void UnaffordableAbility_DoesNothing()
        {
            var ctrl = ToGame();
            var before = Snap(ctrl.Board);
            // With no power, neither button arms or fires, so the later tile click does nothing.
            _game.Run("button Btn_DYNMT");
            _game.Run("button Btn_QUAKE");
            _game.Run("tile 4 4");
            _game.Run("wait 1");
            Assert.Null(ctrl.AbilitySystem.ArmedAbility);
            Assert.Equal(0, ctrl.Scorer.DepthScore);
            Assert.Equal(before, Snap(ctrl.Board));
        }

        [Fact]
        public void HoveringAnAbility_ShowsItsNameAndDescription_AndLeavingHidesThem()
        {
            ToGame();
            // The hover text must carry the drill's name and description, and leaving the button
            // must drop it.
            const string tip = "\"Drill / Click a tile to clear its entire column.\"";
            Assert.Contains(tip, _game.Run("hover Btn_DRILL"));
            Assert.DoesNotContain(tip, _game.Run("leave Btn_DRILL"));
        }

        [Fact]
        public void Notice_ShowsWhenANewKindUnlocks_AndHidesAfterThreeSeconds()
        {
            const string notice = "NEW DEPTH — NEW STONE TYPE DETECTED";
            var ctrl = ToGame();
            ctrl.Scorer.AddPower(1000);
            // Depth stops one short of the first expansion depth, so the quake pushes it over.
            ctrl.Scorer.AddDepth(GameConfig.TileExpansionDepths[0] - 1);
            Assert.DoesNotContain(notice, _game.Run("button Btn_QUAKE"));
            // The notice must appear within 120 frames of about 1/60 s, with a sixth tile kind
            // active. It stays through 2.9 s more and is gone 0.2 s later.
            int frames = 0;
            while (!_game.Run("wait 0.0167").Contains(notice)) Assert.True(++frames < 120);
            Assert.Equal(6, ctrl.ActiveTileTypes);
            Assert.Contains(notice, _game.Run("wait 2.9"));
            Assert.DoesNotContain(notice, _game.Run("wait 0.2"));
        }

        [Fact]
        public void GameOver_ShowsScoreAndDepth_RRestarts_HOpensTheHallOfFame()
        {
            // Ten better scores are on file, so this game's score does not qualify.
            Engine.DataPath = _data;
            // The manager is made while the engine's data path points at this test's folder, so
            // the game sees the same ten scores.
            var hsm = new HighScoreManager();
            // Scores of 1000 to 10000 fill the table, and this game ends with 0.
            for (int i = 1; i <= 10; i++) hsm.Insert("AAA", i * 1000, i);

            var ctrl = ToGame();
            ctrl.Scorer.AddDepth(4);
            EndGame(ctrl);
            var screen = _game.Run("wait 0.1");
            Assert.Contains("\"GAME OVER\"", screen);
            Assert.Contains("\"SCORE: 0\"", screen);
            Assert.Contains("\"DEPTH: 4\"", screen);

            // R starts a new game with every cell filled.
            screen = _game.Run("key r");
            Assert.False(ctrl.IsGameOver);
            Assert.DoesNotContain("GAME OVER", screen);
            Assert.DoesNotContain(TileType.Empty, Cells().Select(p => ctrl.Board.Get(p.R, p.C)));

            EndGame(ctrl);
            _game.Run("wait 0.1");
            screen = _game.Run("key h");
            Assert.Contains("HALL OF FAME", screen);
            // The hall of fame lists the top entry unhighlighted, in #FFFFFF.
            Assert.Contains("\" 1     AAA       10,000      10\" #FFFFFF", screen);
            Assert.DoesNotContain("GAME OVER", screen);
        }

        [Fact]
        public void QualifyingScore_TakesThreeLetters_SavesAndHighlightsTheRow_ThenAnyKeyGoesToTheTitle()
        {
            var ctrl = ToGame();
            // Spending the power keeps the score at 1,234, so the score counts power gained, not
            // power held.
            ctrl.Scorer.AddPower(1234);
            ctrl.Scorer.SpendPower(1234);
            EndGame(ctrl);
            var screen = _game.Run("wait 0.1");
            Assert.Contains("\"NEW HIGH SCORE!\"", screen);
            Assert.Contains("\"SCORE: 1,234    DEPTH: 0\"", screen);

            // The digit is skipped and letters come out upper case. Of cde, only c fits the three
            // slots.
            _game.Run("type a1b");
            Assert.StartsWith("A  B  ", Label("NameSlots"));
            _game.Run("type cde");
            Assert.Equal("A  B  C", Label("NameSlots"));
            _game.Run("key backspace");
            Assert.StartsWith("A  B  ", Label("NameSlots"));
            Assert.NotEqual("A  B  C", Label("NameSlots"));
            _game.Run("key enter");   // two letters are not enough
            Assert.Contains("NEW HIGH SCORE!", _game.Show());
            _game.Run("type z");
            screen = _game.Run("key enter");
            // The saved row is highlighted in #FFD600, and a fresh manager reads it back first.
            Assert.Contains("\" 1     ABZ        1,234       0\" #FFD600", screen);
            Assert.Equal("ABZ", new HighScoreManager().GetAll()[0].name);

            // Any key, here x, returns to the title.
            Assert.StartsWith("[TitleScene]", _game.Run("key x"));
        }

        [Fact]
        public void HighScoreManager_KeepsTheTenBestAcrossInstances()
        {
            Engine.DataPath = _data;
            var hsm = new HighScoreManager();
            Assert.True(hsm.Qualifies(0));
            // Twelve inserts and the tie leave the ten best, 120 down to 40, with 30, 20 and 10
            // dropped.
            for (int i = 1; i <= 12; i++) hsm.Insert($"P{i:00}", i * 10, i);
            hsm.Insert("TIE", 50, 0);   // an equal score ranks below the one already there

            var again = new HighScoreManager().GetAll();
            Assert.Equal(new[] { 120, 110, 100, 90, 80, 70, 60, 50, 50, 40 }, again.Select(e => e.score));
            Assert.Equal(("P05", "TIE"), (again[7].name, again[8].name));
            Assert.Equal(12, again[0].depth);
            // With 40 as the lowest kept score, Qualifies needs strictly more: 40 fails and 41
            // passes. On an empty table, even 0 qualifies.
            Assert.False(new HighScoreManager().Qualifies(40));
            Assert.True(new HighScoreManager().Qualifies(41));
        }
    }
}
