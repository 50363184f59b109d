/*
 * Draws the game board as a grid of tile views and turns mouse clicks and ability requests into
 * calls on a GameController that it creates. While no animation runs, each frame reads one click,
 * repaints every view from the board and pulses the selection border. A move or ability that
 * changes the board starts a coroutine that sets _animating, plays its visual effect, then repeats
 * popping matches, clearing them, applying gravity and injecting new rows until no match is left,
 * and finally checks for game over and clears the flag. Cells are laid out centred on this object,
 * with row 0 at the top and neighbouring centres tileSpacing world units apart.
 */
using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using Stratum.Core;

namespace Stratum.View
{
    public class BoardView : MonoBehaviour
    {
        /// <summary>
        /// BuildGrid instantiates one copy per cell and keeps the TileView component it finds on
        /// that copy.
        /// </summary>
        [SerializeField] private GameObject tilePrefab;
        /// <summary>
        /// Distance in world units between neighbouring cell centres. It is used for layout, for
        /// mapping clicks back to cells and for initialising the scroller.
        /// </summary>
        [SerializeField] private float tileSpacing = 1.1f;

        private GameController _controller;
        /// <summary>
        /// Indexed [col, row]. PlaySwap exchanges two entries after its animation, so each view
        /// stays in the slot that matches where it is drawn.
        /// </summary>
        private TileView[,] _tileViews;
        private (int, int)? _lastHighlighted;
        /// <summary>
        /// Created on first use by GetOrCreateSelectionBorder. It is hidden when nothing is
        /// selected and as soon as a swap or targeted ability starts.
        /// </summary>
        private GameObject _selectionBorder;
        /// <summary>
        /// While true, Update skips all input and repainting and ArmAbility ignores requests.
        /// Coroutines set it before their first yield, and it is cleared at the end of
        /// AnimatedResolve or when a targeted ability returns no result.
        /// </summary>
        private bool _animating = false;
        private BackgroundScroller _scroller;
        /// <summary>
        /// Running count of whole rows injected since the last Restart. It is passed to the
        /// scroller's AnimateSlide.
        /// </summary>
        private int _totalRowsInjected = 0;

        public GameController Controller => _controller;
        public float TileSpacing => tileSpacing;

        /// <summary>
        /// Replaces the scroller that Awake creates for itself.
        /// </summary>
        public void SetScroller(BackgroundScroller s) { _scroller = s; }

        void Awake()
        {
            // The controller must exist before the first Update, because every step of Update
            // reads its board.
            _controller = new GameController();
            BuildGrid();

            // The scroller gets its own root GameObject and is not parented to the board.
            var scrollerObj = new GameObject("BackgroundScroller");
            _scroller = scrollerObj.AddComponent<BackgroundScroller>();
            _scroller.Init(tileSpacing);
        }

        void Update()
        {
            // Each step rechecks the flag because HandleClick may start a coroutine that sets
            // _animating before its first yield. When that happens, repainting and highlighting
            // are skipped in the same frame.
            if (!_animating) HandleClick();
            if (!_animating) SyncVisuals();
            if (!_animating) UpdateSelectionHighlight();
        }

        /// <summary>
        /// Creates one view per cell, centred on the origin. For example, with 7 columns and
        /// spacing 1.1, column 0 is at x = (0 - 3) * 1.1 = -3.3 and column 6 is at 3.3. Larger row
        /// numbers get lower y values.
        /// </summary>
        void BuildGrid()
        {
            int rows = GameConfig.GridRows;
            int cols = GameConfig.GridCols;

            _tileViews = new TileView[rows, cols];

            for (int col = 0; col < cols; col++)
            {
                for (int row = 0; row < rows; row++)
                {
                    float x = (col - (cols - 1) / 2f) * tileSpacing;
                    float y = ((rows - 1) / 2f - row) * tileSpacing;

                    var go = Instantiate(tilePrefab, new Vector3(x, y, 0), Quaternion.identity, transform);
                    go.name = $"Tile_{col}_{row}";

                    var view = go.GetComponent<TileView>();
                    _tileViews[col, row] = view;
                }
            }
        }

        /// <summary>
        /// Copies the board's tile types so the gravity animation can compare the board before and
        /// after RunGravityAndInject.
        /// </summary>
        TileType[,] SnapshotBoard()
        {
            int rows = GameConfig.GridRows;
            int cols = GameConfig.GridCols;
            var snap = new TileType[rows, cols];
            for (int r = 0; r < rows; r++)
                for (int c = 0; c < cols; c++)
                    snap[r, c] = _controller.Board.Get(c, r);
            return snap;
        }

        /// <summary>
        /// Converts a row index to a world y. Passing GridRows gives one step below the bottom row.
        /// With 8 rows and spacing 1.1, the bottom row 7 is at -3.85 and GridWorldY(8) is -4.95,
        /// where injected tiles start.
        /// </summary>
        float GridWorldY(int row) => ((GameConfig.GridRows - 1) / 2f - row) * tileSpacing;

        /// <summary>
        /// Uses the same formulas as BuildGrid, so a view placed here lines up with the initial
        /// layout.
        /// </summary>
        public Vector3 GridWorldPos(int col, int row)
        {
            float x = (col - (GameConfig.GridCols - 1) / 2f) * tileSpacing;
            float y = ((GameConfig.GridRows - 1) / 2f - row) * tileSpacing;
            return new Vector3(x, y, 0);
        }

        /// <summary>
        /// Pushes every board cell's type into its view. It runs each idle frame and after every
        /// board change inside the animations.
        /// </summary>
        void SyncVisuals()
        {
            int rows = GameConfig.GridRows;
            int cols = GameConfig.GridCols;

            for (int col = 0; col < cols; col++)
                for (int row = 0; row < rows; row++)
                {
                    var tile = _controller.Board.Get(row, col);
                    _tileViews[col, row].SetType(tile);
                }
        }

        /// <summary>
        /// Inverts the layout formula and rounds to the nearest cell centre. For example, with 7
        /// columns and spacing 1.1, a click at x = 1.2 gives 1.2 / 1.1 + 3 ≈ 4.09, which is column
        /// 4. A click more than half a step outside the grid rounds out of range and is ignored.
        /// </summary>
        void HandleClick()
        {
            if (!Input.GetMouseButtonDown(0)) return;
            if (_controller.IsGameOver) return;

            var cam = Camera.main;
            if (cam == null) return;

            Vector3 worldPos = cam.ScreenToWorldPoint(Input.mousePosition);
            int cols = GameConfig.GridCols;
            int rows = GameConfig.GridRows;

            int col = Mathf.RoundToInt(worldPos.x / tileSpacing + (cols - 1) / 2f);
            int row = Mathf.RoundToInt((rows - 1) / 2f - worldPos.y / tileSpacing);

            if (col < 0 || col >= cols || row < 0 || row >= rows) return;

            // An armed ability takes the click as its target before any selection logic runs.
            if (_controller.AbilitySystem.ArmedAbility.HasValue)
            {
                if (_selectionBorder != null) _selectionBorder.SetActive(false);
                StartCoroutine(AnimatedTargetedAbility(row, col));
                return;
            }

            // Clicking the selected cell again deselects it. An adjacent blank cell is swapped
            // with when AllowSwapWithBlank is on. Any other blank cell, or any filled cell that is
            // not adjacent, becomes the new selection. An adjacent filled cell is swapped with. If
            // a swap attempt does not start, the selection is left unchanged.
            if (_controller.Selected.HasValue)
            {
                var (selRow, selCol) = _controller.Selected.Value;

                if (row == selRow && col == selCol)
                {
                    _controller.Deselect();
                    return;
                }

                bool targetIsBlank = _controller.Board.Get(row, col) == TileType.Empty;
                // Adjacency means a Manhattan distance of exactly 1. For example, (2,3) and (2,4)
                // are adjacent, but the diagonal pair (2,3) and (3,4) has distance 2 and is not.
                bool isAdjacent = System.Math.Abs(selRow - row) + System.Math.Abs(selCol - col) == 1;

                if (targetIsBlank && GameConfig.AllowSwapWithBlank && isAdjacent)
                {
                    // The animation plays only when the controller reports that the swap started.
                    // The border is hidden before the views begin to move.
                    bool started = _controller.TrySwapWithBlankForAnimation(selRow, selCol, row, col);
                    if (started)
                    {
                        if (_selectionBorder != null) _selectionBorder.SetActive(false);
                        StartCoroutine(PlaySwapThenResolve(selRow, selCol, row, col));
                        return;
                    }
                }
                else if (targetIsBlank)
                {
                    _controller.Select(row, col);
                    return;
                }
                else if (isAdjacent)
                {
                    bool started = _controller.TrySwapForAnimation(selRow, selCol, row, col);
                    if (started)
                    {
                        if (_selectionBorder != null) _selectionBorder.SetActive(false);
                        StartCoroutine(PlaySwapThenResolve(selRow, selCol, row, col));
                        return;
                    }
                }
                else
                {
                    _controller.Select(row, col);
                    return;
                }
            }
            else
            {
                // With nothing selected, any in-range click becomes the selection, including a
                // click on a blank cell.
                _controller.Select(row, col);
            }
        }

        public void Restart()
        {
            _controller.Restart();
            // The injected-row count and the scroller are reset together with the controller, so
            // the scroll offset starts again from zero along with the board.
            _totalRowsInjected = 0;
            if (_scroller != null) _scroller.Reset();
            SyncVisuals();
        }

        /// <summary>
        /// Abilities whose target mode is None fire at once and animate. Other abilities are only
        /// armed here and fire on the next grid click in HandleClick. A null result from the
        /// immediate path plays nothing.
        /// </summary>
        public void ArmAbility(AbilityType ability)
        {
            if (_animating) return;

            if (GameConfig.AbilityTargets[ability] == TargetMode.None)
            {
                var result = _controller.ArmImmediateAbilityNoResolve(ability);
                if (result != null)
                    StartCoroutine(AnimatedImmediateAbilityWithEffect(ability, result));
            }
            else
            {
                _controller.ArmAbility(ability);
            }
        }

        /// <summary>
        /// There is no target cell, so null and -1 are passed as the target arguments.
        /// </summary>
        IEnumerator AnimatedImmediateAbilityWithEffect(AbilityType ability, AbilityResult result)
        {
            _animating = true;
            yield return StartCoroutine(
                PlayAbilityEffect(ability, result, null, -1, -1));
            yield return StartCoroutine(AnimatedAbilityResolve());
        }

        /// <summary>
        /// Shows the board as the ability left it, waits 80 ms, then runs one gravity and injection
        /// pass with its two animations running together. It then hands off to AnimatedResolve(1)
        /// so any matches the ability created are cleared, and AnimatedResolve is what finally
        /// clears _animating.
        /// </summary>
        IEnumerator AnimatedAbilityResolve()
        {
            _animating = true;
            SyncVisuals();
            yield return new WaitForSeconds(0.08f);

            var before = SnapshotBoard();
            var injected = _controller.RunGravityAndInject();
            var after = SnapshotBoard();

            // Integer division counts only whole rows. For example, with 7 columns, 14 injected
            // cells count as 2 rows and 12 cells count as 1.
            int injectedRowCount = injected.Count / GameConfig.GridCols;
            _totalRowsInjected += injectedRowCount;

            // Injected views are moved below the grid right away, so they are not drawn at their
            // final cells before the slide animation begins.
            float belowGrid = GridWorldY(GameConfig.GridRows);
            foreach (var (r, c) in injected)
                _tileViews[c, r].transform.position = new Vector3(
                    _tileViews[c, r].transform.position.x, belowGrid, 0);

            // A countdown started at 2; each RunThen wrapper decrements it when its animation
            // finishes, so the wait ends only after both are done.
            int animPending = 2;
            StartCoroutine(RunThen(PlayGravityFall(before, after), () => animPending--));
            StartCoroutine(RunThen(PlayRowSlideInAndScroll(injected), () => animPending--));
            yield return new WaitUntil(() => animPending == 0);

            SyncVisuals();
            yield return StartCoroutine(AnimatedResolve(1));
        }

        IEnumerator AnimatedTargetedAbility(int row, int col)
        {
            // Read before firing, so the effect uses the ability and Lucky Strike partner that
            // were in force when the click arrived.
            var ability = _controller.AbilitySystem.ArmedAbility!.Value;
            var luckyFirst = _controller.AbilitySystem.LuckyStrikeFirst;

            _animating = true;
            var result = _controller.FireTargetedAbilityNoResolve(row, col);
            // With no result, nothing animates and no resolve runs; the flag is cleared here
            // because AnimatedResolve will not run to clear it.
            if (result == null)
            {
                _animating = false;
                yield break;
            }

            yield return StartCoroutine(PlayAbilityEffect(ability, result, luckyFirst, row, col));
            yield return StartCoroutine(AnimatedAbilityResolve());
        }

        // Runs a coroutine and calls onComplete when it finishes.
        // Use instead of  yield return StartCoroutine(slow())  when you want
        // multiple coroutines running concurrently inside a `while` loop.
        IEnumerator RunThen(IEnumerator routine, System.Action onComplete)
        {
            yield return StartCoroutine(routine);
            onComplete?.Invoke();
        }

        /// <summary>
        /// Applies a 2D rotation matrix around the pivot; positive angles turn counter-clockwise.
        /// For example, pivot (0,0), point (1,0) and 90° give (0,1).
        /// </summary>
        Vector3 RotateAround2D(Vector3 pivot, Vector3 point, float angleDeg)
        {
            float rad = angleDeg * Mathf.Deg2Rad;
            float cos = Mathf.Cos(rad), sin = Mathf.Sin(rad);
            Vector3 d = point - pivot;
            return pivot + new Vector3(d.x * cos - d.y * sin, d.x * sin + d.y * cos, 0);
        }

        /// <summary>
        /// Turns both tiles 180° around their midpoint, so each travels along an arc to the other's
        /// cell. Their scale swells to 1.15 at the halfway point. Afterwards the two array entries
        /// are exchanged to match the new positions.
        /// </summary>
        IEnumerator PlaySwap(int r1, int c1, int r2, int c2)
        {
            var tvA = _tileViews[c1, r1];
            var tvB = _tileViews[c2, r2];
            Vector3 posA = GridWorldPos(c1, r1);
            Vector3 posB = GridWorldPos(c2, r2);
            Vector3 pivot = (posA + posB) * 0.5f;

            const float duration = 0.22f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // SmoothStep eases the rotation in and out, so the turn starts and ends slowly.
                float angle = Mathf.SmoothStep(0f, 180f, t);
                tvA.transform.position = RotateAround2D(pivot, posA, angle);
                tvB.transform.position = RotateAround2D(pivot, posB, angle);
                float s = 1f + 0.15f * Mathf.Sin(t * Mathf.PI);
                tvA.transform.localScale = tvB.transform.localScale = new Vector3(s, s, 1f);
                yield return null;
            }

            // Final positions are set exactly rather than left to the last rotated frame.
            tvA.transform.position = posB;
            tvB.transform.position = posA;
            _tileViews[c1, r1] = tvB;
            _tileViews[c2, r2] = tvA;
            tvA.transform.localScale = Vector3.one;
            tvB.transform.localScale = Vector3.one;
        }

        /// <summary>
        /// The flag is set before the first yield, so Update stops handling input in the same frame
        /// the swap starts.
        /// </summary>
        IEnumerator PlaySwapThenResolve(int r1, int c1, int r2, int c2)
        {
            _animating = true;
            yield return StartCoroutine(PlaySwap(r1, c1, r2, c2));
            yield return StartCoroutine(AnimatedResolve(1));
        }

        /// <summary>
        /// Each pass of the loop is one cascade. cascadeLevel starts at the given value and rises
        /// by one per pass before being handed to ClearMatches. The loop ends when
        /// FindCurrentMatches returns no matches, and game over is checked only after that.
        /// </summary>
        IEnumerator AnimatedResolve(int cascadeLevel)
        {
            _animating = true;

            while (true)
            {
                var matches = _controller.FindCurrentMatches();
                if (matches.Count == 0) break;

                // The union removes cells shared by overlapping matches, such as the corner cell
                // of an L shape. Each view therefore pops once, and pending equals the number of
                // PlayPop coroutines started.
                var allCells = new HashSet<(int, int)>();
                foreach (var set in matches) allCells.UnionWith(set);

                int pending = allCells.Count;
                foreach (var (r, c) in allCells)
                    StartCoroutine(_tileViews[c, r].PlayPop(() => pending--));
                yield return new WaitUntil(() => pending == 0);

                // Matches are cleared only after every pop animation has finished.
                _controller.ClearMatches(matches, cascadeLevel);
                SyncVisuals();

                var before   = SnapshotBoard();
                var injected = _controller.RunGravityAndInject();
                var after    = SnapshotBoard();

                int injectedRowCount = injected.Count / GameConfig.GridCols;
                _totalRowsInjected += injectedRowCount;

                float belowGrid = GridWorldY(GameConfig.GridRows);
                foreach (var (r, c) in injected)
                    _tileViews[c, r].transform.position = new Vector3(
                        _tileViews[c, r].transform.position.x, belowGrid, 0);

                int animPending = 2;
                StartCoroutine(RunThen(PlayGravityFall(before, after), () => animPending--));
                StartCoroutine(RunThen(PlayRowSlideInAndScroll(injected), () => animPending--));
                yield return new WaitUntil(() => animPending == 0);

                SyncVisuals();
                // A 50 ms pause comes before the board is searched for the next cascade.
                yield return new WaitForSeconds(0.05f);
                cascadeLevel++;
            }

            _controller.CheckGameOver();
            SyncVisuals();
            _animating = false;
        }

        /// <summary>
        /// In each column, pairs the k-th non-empty cell before gravity with the k-th non-empty
        /// cell after it. For example, tiles at rows 1 and 4 before and at rows 3 and 4 after give
        /// one faller moving from row 1 to row 3, while the 4-to-4 pair is skipped. Cells beyond
        /// the shorter list are not animated here.
        /// </summary>
        IEnumerator PlayGravityFall(TileType[,] before, TileType[,] after)
        {
            int rows = GameConfig.GridRows;
            int cols = GameConfig.GridCols;

            var fallers = new List<(TileView view, float startY, float endY)>();

            for (int c = 0; c < cols; c++)
            {
                var tilesBefore = new List<int>();
                for (int r = 0; r < rows; r++)
                    if (before[c, r] != TileType.Empty) tilesBefore.Add(r);

                var tilesAfter = new List<int>();
                for (int r = 0; r < rows; r++)
                    if (after[c, r] != TileType.Empty) tilesAfter.Add(r);

                int count = Mathf.Min(tilesBefore.Count, tilesAfter.Count);
                for (int i = 0; i < count; i++)
                {
                    int oldRow = tilesBefore[i];
                    int newRow = tilesAfter[i];
                    if (oldRow == newRow) continue;

                    float startY = GridWorldY(oldRow);
                    float endY = GridWorldY(newRow);

                    // The board has already changed, so the view at the destination cell is the
                    // one animated. It is moved up to the old height first and then tweened down.
                    var tv = _tileViews[c, newRow];
                    tv.transform.position = new Vector3(
                        tv.transform.position.x, startY, 0);
                    fallers.Add((tv, startY, endY));
                }
            }

            // When nothing moves, the coroutine returns without repainting.
            if (fallers.Count == 0) yield break;

            // Paints the new types onto views that are still sitting at their old heights, so each
            // tile is shown falling from where it was.
            SyncVisuals();

            const float duration = 0.20f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Quadratic ease-out. For example, at t = 0.5 the tile has covered 0.75 of its
                // path.
                float eased = 1f - Mathf.Pow(1f - t, 2f);
                foreach (var (tv, startY, endY) in fallers)
                {
                    float y = Mathf.Lerp(startY, endY, eased);
                    tv.transform.position = new Vector3(
                        tv.transform.position.x, y, 0);
                }
                yield return null;
            }

            foreach (var (tv, _, endY) in fallers)
                tv.transform.position = new Vector3(
                    tv.transform.position.x, endY, 0);
        }

        // Slides injected tiles up from below the grid into their final positions.
        IEnumerator PlayRowSlideIn(List<(int row, int col)> injected)
        {
            if (injected == null || injected.Count == 0) yield break;

            float belowGrid = GridWorldY(GameConfig.GridRows);

            foreach (var (row, col) in injected)
            {
                var tv = _tileViews[col, row];
                tv.SetType(_controller.Board.Get(row, col));
                tv.transform.position = new Vector3(
                    tv.transform.position.x, belowGrid, 0);
            }

            const float duration = 0.18f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                float eased = 1f - Mathf.Pow(1f - t, 2f);
                foreach (var (row, col) in injected)
                {
                    float targetY = GridWorldY(row);
                    float y = Mathf.Lerp(belowGrid, targetY, eased);
                    _tileViews[col, row].transform.position = new Vector3(
                        _tileViews[col, row].transform.position.x, y, 0);
                }
                yield return null;
            }

            foreach (var (row, col) in injected)
            {
                float targetY = GridWorldY(row);
                _tileViews[col, row].transform.position = new Vector3(
                    _tileViews[col, row].transform.position.x, targetY, 0);
            }
        }

        // Slides injected tiles in while the background scrolls at the same time.
        IEnumerator PlayRowSlideInAndScroll(List<(int row, int col)> injected)
        {
            if (injected == null || injected.Count == 0) yield break;

            int pending = 2;
            StartCoroutine(RunThen(PlayRowSlideIn(injected), () => pending--));

            if (_scroller != null)
            {
                StartCoroutine(RunThen(_scroller.AnimateSlide(_totalRowsInjected), () => pending--));
            }
            else
            {
                pending--;
            }

            yield return new WaitUntil(() => pending == 0);
        }

        /// <summary>
        /// Plays visuals only and does not change the board. Lucky Strike animates only when a
        /// partner cell is given, and immediate abilities pass null for it. Abilities without a
        /// case here play nothing.
        /// </summary>
        IEnumerator PlayAbilityEffect(AbilityType ability, AbilityResult result,
            (int, int)? luckyFirst, int targetRow, int targetCol)
        {
            switch (ability)
            {
                case AbilityType.LuckyStrike:
                    // Spin the random partner tile together with the target
                    if (luckyFirst.HasValue)
                        yield return StartCoroutine(PlayLuckyStrikeEffect(
                            luckyFirst.Value.Item1, luckyFirst.Value.Item2, targetRow, targetCol));
                    break;

                case AbilityType.Earthquake:
                    {
                        // Flash the affected cells and shake the camera together
                        int pending = 2;
                        StartCoroutine(RunThen(PlayCellFlash(result.AffectedCells, new Color(1f, 0.55f, 0.1f)), () => pending--));
                        StartCoroutine(RunThen(PlayCameraShake(0.4f, 0.12f), () => pending--));
                        yield return new WaitUntil(() => pending == 0);
                    }
                    break;

                case AbilityType.Drill:
                    yield return StartCoroutine(
                        PlayCellFlash(result.AffectedCells, new Color(1f, 0.2f, 0f)));
                    break;

                case AbilityType.Dynamite:
                    yield return StartCoroutine(
                        PlayCellFlash(result.AffectedCells, new Color(1f, 0.85f, 0.1f)));
                    break;

                case AbilityType.Fracking:
                    yield return StartCoroutine(
                        PlayCellFlash(result.AffectedCells, new Color(0.3f, 0.75f, 1f)));
                    break;

                case AbilityType.Metamorphism:
                    yield return StartCoroutine(
                        PlayCellFlash(result.AffectedCells, new Color(0.8f, 0.2f, 1f)));
                    break;

                case AbilityType.Tremor:
                    if (result.TremorMoves != null && result.TremorMoves.Count > 0)
                        yield return StartCoroutine(PlayTremorRoll(result.TremorMoves));
                    break;
            }
        }

        // Flashes affected cells with the given color while also scaling them bigger then back.
        IEnumerator PlayCellFlash(List<(int row, int col)> cells, Color flashColor, float duration = 0.25f)
        {
            int rows = GameConfig.GridRows;
            int cols = GameConfig.GridCols;

            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = elapsed / duration;

                // Scale pulse: grow to 1.3x then shrink back using a sine curve
                float scale = 1f + 0.3f * Mathf.Sin(t * Mathf.PI);

                foreach (var (r, c) in cells)
                {
                    if (r < 0 || r >= rows || c < 0 || c >= cols) continue;
                    var view = _tileViews[c, r];
                    view.GetComponent<SpriteRenderer>().color = flashColor;
                    view.transform.localScale = new Vector3(scale, scale, 1f);
                }
                yield return null;
            }

            foreach (var (r, c) in cells)
            {
                if (r < 0 || r >= rows || c < 0 || c >= cols) continue;
                _tileViews[c, r].transform.localScale = Vector3.one;
            }
        }

        /// <summary>
        /// The random offset shrinks linearly to zero. For example, with a duration of 0.4 and a
        /// magnitude of 0.12, offsets at 0.2 s stay within ±0.06. The camera is returned to its
        /// starting position at the end.
        /// </summary>
        IEnumerator PlayCameraShake(float duration, float magnitude)
        {
            var cam = Camera.main;
            if (cam == null) yield break;

            Vector3 origin = cam.transform.position;
            float elapsed = 0f;

            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float damper = 1f - (elapsed / duration);
                float x = UnityEngine.Random.Range(-magnitude, magnitude) * damper;
                float y = UnityEngine.Random.Range(-magnitude, magnitude) * damper;
                cam.transform.position = origin + new Vector3(x, y, 0f);
                yield return null;
            }

            cam.transform.position = origin;
        }

        /// <summary>
        /// A full 360° turn around the midpoint brings both tiles back to their own cells, so
        /// unlike PlaySwap the array is not changed. The scale follows |sin(2πt)|, so it swells
        /// twice, peaking at t = 0.25 and t = 0.75.
        /// </summary>
        IEnumerator PlayLuckyStrikeEffect(int r1, int c1, int r2, int c2)
        {
            var tvA = _tileViews[c1, r1];
            var tvB = _tileViews[c2, r2];
            Vector3 posA = GridWorldPos(c1, r1);
            Vector3 posB = GridWorldPos(c2, r2);
            Vector3 pivot = (posA + posB) * 0.5f;

            // Flash both tiles gold to show the link
            var gold = new Color(1f, 0.8f, 0.1f);
            tvA.GetComponent<SpriteRenderer>().color = gold;
            tvB.GetComponent<SpriteRenderer>().color = gold;

            const float duration = 0.45f;
            float elapsed = 0f;
            while (elapsed < duration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / duration);
                // Full 360-degree spin with a pop scale
                float angle = Mathf.SmoothStep(0f, 360f, t);
                tvA.transform.position = RotateAround2D(pivot, posA, angle);
                tvB.transform.position = RotateAround2D(pivot, posB, angle);

                float s = 1f + 0.2f * Mathf.Abs(Mathf.Sin(t * 2f * Mathf.PI));
                tvA.transform.localScale = tvB.transform.localScale = new Vector3(s, s, 1f);
                yield return null;
            }

            // Snap back to original positions
            tvA.transform.position = posA;
            tvB.transform.position = posB;
            tvA.transform.localScale = Vector3.one;
            tvB.transform.localScale = Vector3.one;
        }

        // Each tile rolls 90° over its lower corner to the side,
        // then falls to its final destination.
        IEnumerator PlayTremorRoll(List<TremorMove> moves)
        {
            if (moves == null || moves.Count == 0) yield break;

            // Bring rolling tiles to front so they roll in front
            foreach (var m in moves)
            {
                // Raised to 10 for the roll and set back to 0 at the end.
                var sr = _tileViews[m.FromCol, m.FromRow].GetComponent<SpriteRenderer>();
                if (sr != null) sr.sortingOrder = 10;
            }

            const float rollDuration = 0.22f;
            const float fallDuration = 0.18f;

            // Phase 1: roll over the lower corner
            float elapsed = 0f;
            while (elapsed < rollDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / rollDuration);
                // Ease in so the roll speeds up
                float ease = t * t;
                float totalAngle = ease * 90f;

                foreach (var m in moves)
                {
                    var tv = _tileViews[m.FromCol, m.FromRow];
                    Vector3 pos = GridWorldPos(m.FromCol, m.FromRow);

                    Vector3 pivot = m.DirectionLeft
                        ? new Vector3(pos.x - tileSpacing * 0.5f, pos.y - tileSpacing * 0.5f, 0f)
                        : new Vector3(pos.x + tileSpacing * 0.5f, pos.y - tileSpacing * 0.5f, 0f);

                    float angle = m.DirectionLeft ? totalAngle : -totalAngle;
                    tv.transform.position = RotateAround2D(pivot, pos, angle);
                    tv.transform.localEulerAngles = new Vector3(0, 0, angle);
                }
                yield return null;
            }

            // Snap into the neighbouring column
            foreach (var m in moves)
            {
                var tv = _tileViews[m.FromCol, m.FromRow];
                // After the roll, each tile is placed at its target column but still at its
                // starting row's height, ready for the fall.
                tv.transform.position = GridWorldPos(m.ToCol, m.FromRow);
                tv.transform.localEulerAngles = Vector3.zero;
            }

            // Phase 2: fall to the destination row
            elapsed = 0f;
            while (elapsed < fallDuration)
            {
                elapsed += Time.deltaTime;
                float t = Mathf.Clamp01(elapsed / fallDuration);
                // ease out so it decelerates at the end
                float eased = 1f - Mathf.Pow(1f - t, 2f);

                foreach (var m in moves)
                {
                    var tv = _tileViews[m.FromCol, m.FromRow];
                    float startY = GridWorldY(m.FromRow);
                    float endY = GridWorldY(m.ToRow);
                    // During the fall, x stays fixed at the destination column and only y is
                    // tweened.
                    float x = GridWorldPos(m.ToCol, m.ToRow).x;
                    float y = Mathf.Lerp(startY, endY, eased);
                    tv.transform.position = new Vector3(x, y, 0);
                }
                yield return null;
            }

            // Settle at the destination
            foreach (var m in moves)
            {
                var tv = _tileViews[m.FromCol, m.FromRow];
                tv.transform.position = GridWorldPos(m.ToCol, m.ToRow);
                tv.transform.localScale = Vector3.one;
                tv.transform.localEulerAngles = Vector3.zero;
            }

            // Return the views to their grid slots and reset the sorting order
            foreach (var m in moves)
            {
                var tv = _tileViews[m.FromCol, m.FromRow];
                tv.transform.position = GridWorldPos(m.FromCol, m.FromRow);
                var sr = tv.GetComponent<SpriteRenderer>();
                if (sr != null) sr.sortingOrder = 0;
            }
        }

        /// <summary>
        /// Created once and reused. It starts fully transparent at sorting order 10.
        /// UpdateSelectionHighlight sets its position, scale and alpha every frame.
        /// </summary>
        GameObject GetOrCreateSelectionBorder()
        {
            if (_selectionBorder != null) return _selectionBorder;

            _selectionBorder = new GameObject("SelectionBorder");

            var sr = _selectionBorder.AddComponent<SpriteRenderer>();
            sr.sprite = CreateBorderSprite();
            sr.color = new Color(1f, 0.9f, 0.2f, 0f);
            sr.sortingOrder = 10;

            float borderScale = 1f + 0.12f;
            _selectionBorder.transform.localScale = Vector3.one * borderScale;
            return _selectionBorder;
        }

        /// <summary>
        /// Builds a 32×32 texture with a 3-pixel white frame and a clear interior. Because
        /// pixelsPerUnit equals the texture size, the sprite is one world unit wide. The white
        /// pixels take on the SpriteRenderer's colour tint, and point filtering keeps the edges
        /// sharp.
        /// </summary>
        static Sprite CreateBorderSprite()
        {
            int size = 32, border = 3;
            var tex = new Texture2D(size, size);
            tex.filterMode = FilterMode.Point;
            var pixels = new Color[size * size];
            for (int y = 0; y < size; y++)
                for (int x = 0; x < size; x++)
                {
                    bool isBorder = x < border || x >= size - border ||
                                    y < border || y >= size - border;
                    // Pixels are stored row by row as y * size + x, which is the layout SetPixels
                    // expects.
                    pixels[y * size + x] = isBorder ? Color.white : Color.clear;
                }
            tex.SetPixels(pixels);
            tex.Apply();
            return Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size, 0, SpriteMeshType.FullRect);
        }

        /// <summary>
        /// The border follows the selected view's current transform position. It is scaled to
        /// tileSpacing × 1.05, for example 1.155 units at spacing 1.1. Its alpha pulses between 0
        /// and 1 with sin(8t), a period of about 0.79 s.
        /// </summary>
        void UpdateSelectionHighlight()
        {
            if (_controller.Selected.HasValue)
            {
                var (row, col) = _controller.Selected.Value;
                var view = _tileViews[col, row];
                var border = GetOrCreateSelectionBorder();
                border.transform.position = view.transform.position;
                border.transform.localScale = Vector3.one * (tileSpacing * 1.05f);
                float pulse = 0.5f + 0.5f * Mathf.Sin(Time.time * 8f);
                border.GetComponent<SpriteRenderer>().color = new Color(1f, 0.9f, 0.2f, pulse);
                border.SetActive(true);
            }
            else if (_selectionBorder != null)
            {
                _selectionBorder.SetActive(false);
            }

            if (_lastHighlighted.HasValue)
            {
                var (r, c) = _lastHighlighted.Value;
                var tile = _controller.Board.Get(r, c);
                _tileViews[c, r].SetType(tile);
                _lastHighlighted = null;
            }
        }
    }
}
