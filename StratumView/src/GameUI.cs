/*
 * Builds the game's whole HUD in code when the game starts, then on every frame reads the board's
 * GameController to refresh the score panel, the ability buttons, the new-stone-type banner and
 * the end-of-game screens. The Build methods create every panel and store its labels in fields,
 * and the Update methods overwrite those labels from Scorer and AbilitySystem data. One frame
 * after Start, once the board has been laid out, the score and ability panels are moved into the
 * margins beside the board, and the ability buttons are sized to one tile's height on screen.
 * After game over, _hsScreen is a small state machine that decides which overlay is shown and what
 * keyboard input means. That input drives name entry, the HighScoreManager table, a restart or
 * loading the title scene. _gameOverShown makes the game-over branch run once per game.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;
using Stratum.Core;
using Stratum.Data;

namespace Stratum.View
{
    /// <summary>
    /// Manages all HUD / UI overlay elements for the game:
    ///   - Depth counter (top left)
    ///   - Score and tiles-remaining (below depth)
    ///   - Ability buttons with power cost labels (right edge)
    ///   - New-type notification banner
    ///   - Game Over overlay with restart prompt
    /// </summary>
    public class GameUI : MonoBehaviour
    {
        /// <summary>
        /// Source of the GameController, the tile spacing, restarts and ability arming. While it or
        /// its controller is null, Update returns early and nothing on screen is refreshed.
        /// </summary>
        [SerializeField] private BoardView boardView;

        // ── Score panel (top-left) ───────────────────────────────────────────
        private TextMeshProUGUI _depthHeader;
        /// <summary>
        /// The value labels are rewritten on every frame by UpdateScorePanel. The header labels
        /// keep the text set at build time.
        /// </summary>
        private TextMeshProUGUI _depthValue;
        private TextMeshProUGUI _scoreHeader;
        private TextMeshProUGUI _scoreValue;
        private TextMeshProUGUI _tilesHeader;
        private TextMeshProUGUI _tilesValue;

        // ── Ability power header ────────────────────────────────────────────
        private TextMeshProUGUI _abilityPowerHeader;
        /// <summary>
        /// Shows Scorer.PowerScore. Its parent RectTransform is the header block that
        /// PositionPanels moves above the ability buttons.
        /// </summary>
        private TextMeshProUGUI _abilityPowerValue;

        // ── Tooltip ─────────────────────────────────────────────────────────
        private AbilityTooltip _tooltip;

        // ── Panels (for dynamic positioning) ────────────────────────────────
        private GameObject _scorePanel;
        /// <summary>
        /// Its anchors and width are replaced by PositionPanels, and its height by
        /// ResizeAbilityButtons, one frame after Start.
        /// </summary>
        private GameObject _abilityPanel;

        // ── Notification ────────────────────────────────────────────────────
        private TextMeshProUGUI _notificationLabel;
        /// <summary>
        /// Seconds left before the banner hides. It only counts down while it is above zero.
        /// </summary>
        private float           _notificationTimer;
        /// <summary>
        /// The tile-type count last seen. The banner fires when the controller's count rises above
        /// it, and the value is retaken on restart.
        /// </summary>
        private int             _lastActiveTileTypes;

        // ── Ability buttons ──────────────────────────────────────────────────
        private static readonly AbilityType[] AbilityOrder =
        {
            AbilityType.Dynamite, AbilityType.Fracking, AbilityType.Drill,
            AbilityType.Tremor,   AbilityType.LuckyStrike, AbilityType.Earthquake,
            AbilityType.Metamorphism,
        };

        /// <summary>
        /// Matched to AbilityOrder by index, so both arrays must keep the same length and order.
        /// These strings name the button objects and label buttons that have no icon.
        /// </summary>
        private static readonly string[] AbilityShortNames =
            { "DYNMT", "FRACK", "DRILL", "TREMR", "LUCKY", "QUAKE", "META" };

        /// <summary>
        /// Parallel arrays indexed by position in AbilityOrder. An _abilityIcons slot stays null
        /// when the ability has no icon name, and the update code checks for this.
        /// </summary>
        private Image[]           _abilityBGs;
        private TextMeshProUGUI[] _abilityLabels;
        private Image[]           _abilityIcons;
        private LayoutElement[]   _abilityButtonLEs;
        private Image[]            _abilityBorders;

        /// <summary>Maps ability type → icon filename (without extension) in Resources/AbilityIcons/.</summary>
        private static readonly Dictionary<AbilityType, string> _iconNames = new()
        {
            { AbilityType.Dynamite,      "dynamite" },
            { AbilityType.Fracking,      "fracking" },
            { AbilityType.Drill,         "drill" },
            { AbilityType.Tremor,        "tremor" },
            { AbilityType.LuckyStrike,   "lucky_strike" },
            { AbilityType.Earthquake,    "quake" },
            { AbilityType.Metamorphism,  "metamorphism" },
        };

        // Full names and descriptions for tooltips
        private static readonly Dictionary<AbilityType, string> AbilityFullNames = new()
        {
            { AbilityType.Dynamite,     "Dynamite" },
            { AbilityType.Fracking,     "Fracking" },
            { AbilityType.Drill,        "Drill" },
            { AbilityType.Tremor,       "Tremor" },
            { AbilityType.LuckyStrike,  "Lucky Strike" },
            { AbilityType.Earthquake,   "Earthquake" },
            { AbilityType.Metamorphism, "Metamorphism" },
        };

        /// <summary>
        /// Shown in the hover tooltip under the bold full name. An ability with no entry gets an
        /// empty description line.
        /// </summary>
        private static readonly Dictionary<AbilityType, string> AbilityDescriptions = new()
        {
            { AbilityType.Dynamite,     "Click a tile to blast it and all 8 surrounding tiles." },
            { AbilityType.Fracking,     "Click a tile to clear its entire row." },
            { AbilityType.Drill,        "Click a tile to clear its entire column." },
            { AbilityType.Tremor,       "Shakes the board, shifting tiles into new positions." },
            { AbilityType.LuckyStrike,  "Click two tiles to force a swap — even if no match exists." },
            { AbilityType.Earthquake,   "Scrambles all tiles randomly across the board." },
            { AbilityType.Metamorphism, "Click a source tile type, then a target — converts all source tiles." },
        };

        /// <summary>
        /// Button fill colours for the three states UpdateAbilityPanel picks from: affordable,
        /// unaffordable, and armed, which is the base for the pulsing colour.
        /// </summary>
        private static readonly Color ColorAffordable   = new Color(0.25f, 0.25f, 0.25f);
        private static readonly Color ColorUnaffordable = new Color(0.12f, 0.12f, 0.12f);
        private static readonly Color ColorArmedBase    = new Color(0.9f,  0.6f,  0.1f);
        private static readonly Color ColorGold          = new Color(1f,   0.84f, 0f);
        private static readonly Color ColorBorder        = new Color(0.7f, 0.7f, 0.7f, 1f);

        // ── Game Over overlay / Hall of Fame ─────────────────────────────────
        private HighScoreManager _hsm;
        /// <summary>
        /// Captured once, when the game ends. Name entry and the high-score insert use these
        /// values, not the live Scorer.
        /// </summary>
        private int              _finalScore;
        private int              _finalDepth;
        /// <summary>
        /// Latch that makes UpdateGameOver set up the end screens only once per game-over. It is
        /// cleared by DoRestart or when the controller reports play again.
        /// </summary>
        private bool             _gameOverShown;

        /// <summary>
        /// None covers both normal play and the plain game-over panel. Update switches its input
        /// handling on this value.
        /// </summary>
        private enum HsScreen { None, NameEntry, HallOfFame }
        private HsScreen         _hsScreen = HsScreen.None;
        private GameObject       _nameEntryPanel;
        private TextMeshProUGUI  _nameEntryScoreLabel;
        private TextMeshProUGUI  _nameEntryNameLabel;
        /// <summary>
        /// Holds up to three uppercase letters A to Z. Name entry accepts nothing else.
        /// </summary>
        private string           _entryName = "";
        private GameObject       _hofPanel;
        private TextMeshProUGUI[] _hofRows;
        /// <summary>
        /// Index of the Hall of Fame row drawn in gold. -1 means no row is highlighted.
        /// </summary>
        private int              _highlightIndex = -1;

        private GameObject _gameOverPanel;
        private TextMeshProUGUI _gameOverScore;
        private TextMeshProUGUI _gameOverDepth;

        // ── Lifecycle ────────────────────────────────────────────────────────

        private void Start()
        {
            // Every panel is built here, before the first Update, because Update and the input
            // handlers use these fields without null checks.
            _hsm = new HighScoreManager();
            BuildScorePanel();
            BuildAbilityPanel();
            _tooltip = gameObject.AddComponent<AbilityTooltip>();
            BuildNotificationBanner();
            BuildGameOverPanel();
            BuildNameEntryPanel();
            BuildHallOfFamePanel();

            // Takes the tile-type baseline from the current game. If the controller is not ready
            // yet, the baseline stays 0, and the first frame that has a controller shows the
            // banner if any tile types are active.
            if (boardView != null && boardView.Controller != null)
                _lastActiveTileTypes = boardView.Controller.ActiveTileTypes;

            // Position panels after board has been laid out (next frame)
            StartCoroutine(PositionPanelsNextFrame());
        }

        /// <summary>
        /// Refreshes every panel from the controller on every frame, then routes input. While
        /// playing, input only disarms abilities; after game over, it depends on _hsScreen.
        /// </summary>
        private void Update()
        {
            if (boardView == null) return;
            GameController ctrl = boardView.Controller;
            if (ctrl == null) return;

            UpdateScorePanel(ctrl);
            UpdateAbilityPanel(ctrl);
            UpdateNotification(ctrl);
            UpdateGameOver(ctrl);

            // Disarming is only offered during play. Once the game is over, Escape and right-click
            // fall through to the branches below.
            if (!ctrl.IsGameOver)
            {
                // Right-click or Escape cancels the armed ability.
                if (Input.GetMouseButtonDown(1))
                    ctrl.DisarmAbility();
                if (Input.GetKeyDown(KeyCode.Escape))
                    ctrl.DisarmAbility();
            }
            else
            {
                // Input is applied before the display is redrawn, so a letter typed this frame
                // shows up in the same frame.
                if (_hsScreen == HsScreen.NameEntry)
                {
                    HandleNameEntryInput();
                    UpdateNameEntryDisplay();
                }
                else if (_hsScreen == HsScreen.HallOfFame)
                {
                    // Any key or a left click leaves for the title scene. The Enter press that
                    // opened this screen was handled in the name-entry branch, so it does not also
                    // trigger this one.
                    if (Input.anyKeyDown || Input.GetMouseButtonDown(0))
                        SceneManager.LoadScene("TitleScene");
                }
                else
                {
                    // This branch is the plain game-over panel, where R restarts and H opens the
                    // table with no row highlighted.
                    if (Input.GetKeyDown(KeyCode.R))
                        DoRestart();

                    if (Input.GetKeyDown(KeyCode.H))
                    {
                        _highlightIndex = -1;
                        _hsScreen       = HsScreen.HallOfFame;
                        _gameOverPanel.SetActive(false);
                        ShowHallOfFame();
                    }
                }
            }
        }

        /// <summary>
        /// Resets every end-screen state and hides the overlays before restarting the board.
        /// UpdateGameOver therefore sees a fresh game and does not run its own reset branch.
        /// </summary>
        private void DoRestart()
        {
            _hsScreen       = HsScreen.None;
            _highlightIndex = -1;
            _gameOverShown  = false;
            _gameOverPanel.SetActive(false);
            _nameEntryPanel.SetActive(false);
            _hofPanel.SetActive(false);
            boardView.Restart();
            // The baseline is retaken after the restart, so a higher tile-type count in the new
            // game shows the banner again.
            _lastActiveTileTypes = boardView.Controller.ActiveTileTypes;
        }

        // ── Score panel ──────────────────────────────────────────────────────

        private void BuildScorePanel()
        {
            // Panel is top-left — no stagger, fixed size, pivot at left
            GameObject panel = CreatePanel("ScorePanel", TextAnchor.UpperLeft, new Vector2(0, 1), new Vector2(0, 1),
                new Vector2(10, -10), new Vector2(220, 340));
            // Fixed 220 by 340 size. The labels need about 290: three 36-unit headers, three
            // 52-unit values, five 2-unit gaps and 16 units of padding.
            SetPanelBG(panel, new Color(0, 0, 0, 0.5f));
            _scorePanel = panel;

            var layout = panel.AddComponent<VerticalLayoutGroup>();
            layout.padding = new RectOffset(12, 12, 8, 8);
            layout.spacing = 2;
            layout.childForceExpandWidth  = true;
            layout.childForceExpandHeight = false;

            // Each header and value pair gets its height from CreateLabel's fontSize + 8, so 28
            // gives 36 and 44 gives 52.
            _depthHeader = CreateLabel(panel.transform, "DepthHeader", "DEPTH", 28);
            _depthHeader.color = new Color(0.7f, 0.7f, 0.7f);
            _depthValue  = CreateLabel(panel.transform, "DepthValue",  "0",     44);

            _scoreHeader = CreateLabel(panel.transform, "ScoreHeader", "SCORE", 28);
            _scoreHeader.color = new Color(0.7f, 0.7f, 0.7f);
            _scoreValue  = CreateLabel(panel.transform, "ScoreValue",  "0",     44);

            _tilesHeader      = CreateLabel(panel.transform, "TilesHeader",      "TILES", 28);
            _tilesHeader.color = new Color(0.7f, 0.7f, 0.7f);
            _tilesValue       = CreateLabel(panel.transform, "TilesValue",       "0",     44);
        }

        private void UpdateScorePanel(GameController ctrl)
        {
            Scorer s = ctrl.Scorer;
            _depthValue.text   = $"{s.DepthScore}";
            // SCORE shows TotalPowerAcquired and POWER shows PowerScore. N0 adds group separators,
            // so 12345 shows as "12,345" in cultures that use a comma.
            _scoreValue.text   = $"{s.TotalPowerAcquired:N0}";
            _tilesValue.text   = $"{s.TilesCleared}";
            // Null-checked because this label belongs to the ability header, which is built after
            // the score panel.
            if (_abilityPowerValue != null)
                _abilityPowerValue.text = $"{s.PowerScore:N0}";
        }

        // ── Ability panel (right edge) ───────────────────────────────────────

        private void BuildAbilityPanel()
        {
            // Power header — separate RectTransform sibling of panel (not child of layout group)
            var headerGO = new GameObject("AbilityPowerHeader", typeof(RectTransform));
            // The header is a direct child of this canvas, not of the layout panel, so the
            // VerticalLayoutGroup cannot resize or restack it.
            headerGO.transform.SetParent(transform, false);
            headerGO.transform.SetAsLastSibling();
            var headerRT = headerGO.GetComponent<RectTransform>();
            headerRT.anchorMin        = new Vector2(1, 1);
            headerRT.anchorMax        = new Vector2(1, 1);
            headerRT.pivot            = new Vector2(1, 0);
            headerRT.sizeDelta        = new Vector2(170, 80);
            headerRT.anchoredPosition = new Vector2(-10, -10);

            var powerLabelGO = new GameObject("PowerLabel", typeof(RectTransform));
            powerLabelGO.transform.SetParent(headerGO.transform, false);
            var plRT = powerLabelGO.GetComponent<RectTransform>();
            // The label fills the top 48% of the header and the value the bottom 48%, with a 4%
            // gap between them.
            plRT.anchorMin = new Vector2(0f, 0.52f);
            plRT.anchorMax = new Vector2(1f, 1f);
            plRT.offsetMin = Vector2.zero;
            plRT.offsetMax = Vector2.zero;
            var ph = powerLabelGO.AddComponent<TextMeshProUGUI>();
            ph.text = "POWER"; ph.fontSize = 28; ph.color = new Color(0.7f, 0.7f, 0.7f);
            ph.alignment = TextAlignmentOptions.Center;
            ph.richText = true;
            _abilityPowerHeader = ph;

            var powerValueGO = new GameObject("PowerValue", typeof(RectTransform));
            powerValueGO.transform.SetParent(headerGO.transform, false);
            var pvRT = powerValueGO.GetComponent<RectTransform>();
            pvRT.anchorMin = new Vector2(0f, 0f);
            pvRT.anchorMax = new Vector2(1f, 0.48f);
            pvRT.offsetMin = Vector2.zero;
            pvRT.offsetMax = Vector2.zero;
            var pv = powerValueGO.AddComponent<TextMeshProUGUI>();
            pv.text = "0"; pv.fontSize = 44; pv.color = ColorGold;
            pv.alignment = TextAlignmentOptions.Center;
            pv.richText = true;
            _abilityPowerValue = pv;

            // Panel — fixed initial size, resized to the buttons once the board is laid out
            GameObject panel = CreatePanel("AbilityPanel", TextAnchor.UpperRight, new Vector2(1, 1), new Vector2(1, 1),
                new Vector2(-10, -10), new Vector2(170, 720));
            // The panel's padding of 8 and spacing of 8 must match the constants in
            // ResizeAbilityButtons, which works out the panel height from them.
            SetPanelBG(panel, new Color(0, 0, 0, 0.3f));
            _abilityPanel = panel;

            var layout = panel.AddComponent<VerticalLayoutGroup>();
            layout.padding            = new RectOffset(8, 8, 8, 8);
            layout.spacing            = 8;
            layout.childForceExpandWidth  = true;
            layout.childForceExpandHeight = false;

            // One slot per ability, in AbilityOrder order. Each button's index links it to its
            // fill, label, icon, layout element and border.
            _abilityBGs      = new Image[AbilityOrder.Length];
            _abilityLabels   = new TextMeshProUGUI[AbilityOrder.Length];
            _abilityIcons    = new Image[AbilityOrder.Length];
            _abilityButtonLEs = new LayoutElement[AbilityOrder.Length];
            _abilityBorders  = new Image[AbilityOrder.Length];
            for (int i = 0; i < AbilityOrder.Length; i++)
            {
                AbilityType ability  = AbilityOrder[i];
                string      shortName = AbilityShortNames[i];

                var btnGO = new GameObject($"Btn_{shortName}", typeof(RectTransform));
                btnGO.transform.SetParent(panel.transform, false);
                // 80 is only the starting height. ResizeAbilityButtons replaces it with one tile's
                // on-screen height.
                btnGO.GetComponent<RectTransform>().sizeDelta = new Vector2(0, 80);
                var le = btnGO.AddComponent<LayoutElement>();
                le.minHeight = 80; le.preferredHeight = 80;
                _abilityButtonLEs[i] = le;

                var btnBG = btnGO.AddComponent<Image>();
                btnBG.color = ColorAffordable;
                _abilityBGs[i] = btnBG;

                // Border — child sized 2px larger than parent, shown when affordable
                var borderGO  = new GameObject("Border", typeof(RectTransform));
                borderGO.transform.SetParent(btnGO.transform, false);
                // Stretched to the button plus 1 unit on each side. UpdateAbilityPanel sets its
                // colour each frame to show or hide it.
                borderGO.transform.SetAsFirstSibling();
                var borderRT  = borderGO.GetComponent<RectTransform>();
                borderRT.anchorMin  = Vector2.zero;
                borderRT.anchorMax  = Vector2.one;
                borderRT.offsetMin  = new Vector2(-1, -1);
                borderRT.offsetMax  = new Vector2( 1,  1);
                var borderImg = borderGO.AddComponent<Image>();
                borderImg.color     = new Color(0.7f, 0.7f, 0.7f, 0f); // hidden initially
                _abilityBorders[i]  = borderImg;

                var btn = btnGO.AddComponent<Button>();
                // A C# for loop shares one variable i across all iterations. Copying it here gives
                // each listener its own index, so each button arms its own ability.
                int captured = i;
                btn.onClick.AddListener(() => HandleAbilityClick(AbilityOrder[captured]));

                // Hover tooltip via EventTrigger
                var trigger    = btnGO.AddComponent<EventTrigger>();
                var ability_captured = ability;

                var enterEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                enterEntry.callback.AddListener(data =>
                {
                    if (_tooltip == null) return;
                    // Falls back to the enum name when no full name is listed.
                    string name = AbilityFullNames.TryGetValue(ability_captured, out var n) ? n : ability_captured.ToString();
                    string desc = AbilityDescriptions.TryGetValue(ability_captured, out var d) ? d : "";
                    Camera cam = Camera.main;
                    // The tooltip is placed at the screen point of the world origin when there is
                    // a main camera, otherwise at the screen centre. It does not follow the
                    // hovered button.
                    Vector2 screenPos = cam != null
                        ? (Vector2)cam.WorldToScreenPoint(Vector3.zero)
                        : new Vector2(Screen.width * 0.5f, Screen.height * 0.5f);
                    _tooltip.Show($"<b>{name}</b>\n{desc}", screenPos);
                });
                trigger.triggers.Add(enterEntry);

                var exitEntry = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
                exitEntry.callback.AddListener(data =>
                {
                    if (_tooltip != null) _tooltip.Hide();
                });
                trigger.triggers.Add(exitEntry);

                // Every ability in AbilityOrder has a name here, so every button currently takes
                // the icon branch. If Resources.Load finds no sprite, the Image is still created,
                // just without a sprite.
                _iconNames.TryGetValue(ability, out var iconName);
                bool hasIcon = iconName != null;

                if (hasIcon)
                {
                    var iconGO = new GameObject("Icon", typeof(RectTransform));
                    iconGO.transform.SetParent(btnGO.transform, false);
                    var iconRT = iconGO.GetComponent<RectTransform>();
                    iconRT.anchorMin = new Vector2(0.05f, 0.1f);
                    iconRT.anchorMax = new Vector2(0.6f, 0.95f);
                    iconRT.offsetMin = Vector2.zero;
                    iconRT.offsetMax = Vector2.zero;
                    var iconImage = iconGO.AddComponent<Image>();
                    iconImage.preserveAspect = true;
                    var icon = Resources.Load<Sprite>("AbilityIcons/" + iconName);
                    if (icon != null) iconImage.sprite = icon;
                    _abilityIcons[i] = iconImage;
                }

                // "---" is a placeholder that the first UpdateAbilityPanel call replaces with the
                // cost.
                var lbl = CreateLabel(btnGO.transform, "Label", hasIcon ? "---" : $"{shortName}\n---", 28);
                lbl.alignment = TextAlignmentOptions.Center;
                if (hasIcon)
                {
                    // With an icon, the label takes the right 40% of the button and the icon takes
                    // roughly 5% to 60% of the width.
                    lbl.rectTransform.anchorMin = new Vector2(0.6f, 0f);
                    lbl.rectTransform.anchorMax = new Vector2(1f, 1f);
                    lbl.rectTransform.offsetMin = Vector2.zero;
                    lbl.rectTransform.offsetMax = Vector2.zero;
                }
                else
                {
                    lbl.rectTransform.anchorMin = Vector2.zero;
                    lbl.rectTransform.anchorMax = Vector2.one;
                    lbl.rectTransform.offsetMin = Vector2.zero;
                    lbl.rectTransform.offsetMax = Vector2.zero;
                }
                _abilityLabels[i] = lbl;
            }
        }

        private void UpdateAbilityPanel(GameController ctrl)
        {
            // Runs every frame and rebuilds each button's text, fill, border and icon alpha from
            // the AbilitySystem. No state is kept between frames.
            AbilitySystem abs = ctrl.AbilitySystem;
            for (int i = 0; i < AbilityOrder.Length; i++)
            {
                AbilityType ability = AbilityOrder[i];
                int         cost    = abs.GetCost(ability);

                // Show a source-set checkmark on the Metamorphism button after the first tile is chosen.
                // Buttons with an icon show only the label text, without the short name.
                bool hasIcon = _abilityIcons[i] != null;
                // MetamorphismSourceType is non-null only after the first of the two clicks. Until
                // then the button shows its cost like the others.
                if (ability == AbilityType.Metamorphism &&
                    abs.ArmedAbility == AbilityType.Metamorphism &&
                    abs.MetamorphismSourceType != null)
                {
                    _abilityLabels[i].text = hasIcon ? "SRC✓" : $"META\nSRC✓";
                }
                else
                {
                    _abilityLabels[i].text = hasIcon ? $"{cost}" : $"{AbilityShortNames[i]}\n{cost}";
                }

                // Armed: pulse between amber and gold with a distinct accent border
                if (abs.ArmedAbility == ability)
                {
                    // The flash ranges over ±0.15 with a period of about 1.05 seconds (2π / 6).
                    // The border alpha therefore swings between 0.65 and 0.95.
                    float flash = Mathf.Sin(Time.time * 6f) * 0.15f;
                    _abilityBGs[i].color = new Color(
                        ColorArmedBase.r + flash,
                        ColorArmedBase.g + flash,
                        ColorArmedBase.b + flash);
                    if (_abilityBorders[i] != null)
                        _abilityBorders[i].color = new Color(ColorGold.r, ColorGold.g, ColorGold.b, 0.8f + flash);
                }
                // Affordable: grey fill with light grey border
                else if (abs.CanAfford(ability))
                {
                    // Armed is checked first, so an armed ability keeps its pulse whether or not
                    // it is still affordable.
                    _abilityBGs[i].color = ColorAffordable;
                    if (_abilityBorders[i] != null)
                        _abilityBorders[i].color = ColorBorder;
                }
                // Unaffordable: dark fill, no border
                else
                {
                    _abilityBGs[i].color = ColorUnaffordable;
                    if (_abilityBorders[i] != null)
                        _abilityBorders[i].color = new Color(0.7f, 0.7f, 0.7f, 0f);
                }

                // Dim icon when unaffordable
                if (_abilityIcons[i] != null)
                {
                    // Only the alpha is changed; the tint channels are kept. An armed ability
                    // stays at full opacity even if it is no longer affordable.
                    float iconAlpha = (abs.ArmedAbility == ability || abs.CanAfford(ability)) ? 1f : 0.25f;
                    var c = _abilityIcons[i].color;
                    c.a = iconAlpha;
                    _abilityIcons[i].color = c;
                }
            }
        }

        private void HandleAbilityClick(AbilityType ability)
        {
            // Arming goes through the BoardView, not straight to the controller.
            boardView.ArmAbility(ability);
        }

        // ── Notification banner ──────────────────────────────────────────────

        private void BuildNotificationBanner()
        {
            var go = new GameObject("NotificationBanner", typeof(RectTransform));
            go.transform.SetParent(transform, false);
            var rt = go.GetComponent<RectTransform>();
            // The banner covers the middle 60% of the screen width and the band from 85% to 95% of
            // the height.
            rt.anchorMin = new Vector2(0.2f, 0.85f);
            rt.anchorMax = new Vector2(0.8f, 0.95f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var img = go.AddComponent<Image>();
            img.color = new Color(0.1f, 0.4f, 0.1f, 0.85f);

            _notificationLabel = CreateLabel(go.transform, "NotifText", "", 24);
            _notificationLabel.alignment = TextAlignmentOptions.Center;
            _notificationLabel.rectTransform.anchorMin = Vector2.zero;
            _notificationLabel.rectTransform.anchorMax = Vector2.one;
            _notificationLabel.rectTransform.offsetMin = Vector2.zero;
            _notificationLabel.rectTransform.offsetMax = Vector2.zero;

            // Hidden until UpdateNotification shows the parent of _notificationLabel, which is
            // this object.
            go.SetActive(false);
        }

        private void UpdateNotification(GameController ctrl)
        {
            // The count is compared with the baseline every frame.
            int current = ctrl.ActiveTileTypes;
            // This only triggers on an increase. The baseline is taken again on restart, so the
            // next game's new stone types show the notice too.
            if (current > _lastActiveTileTypes)
            {
                _notificationLabel.text = "NEW DEPTH — NEW STONE TYPE DETECTED";
                _notificationLabel.transform.parent.gameObject.SetActive(true);
                // A further increase while the banner is up resets the timer to a full 3 seconds.
                _notificationTimer = 3f;
                _lastActiveTileTypes = current;
            }

            if (_notificationTimer > 0f)
            {
                _notificationTimer -= Time.deltaTime;
                // Hides the banner once the timer reaches zero or below.
                if (_notificationTimer <= 0f)
                    _notificationLabel.transform.parent.gameObject.SetActive(false);
            }
        }

        // ── Game Over overlay ────────────────────────────────────────────────

        private void BuildGameOverPanel()
        {
            // Full-screen dimmed overlay whose labels are stacked and centred by a
            // VerticalLayoutGroup.
            _gameOverPanel = new GameObject("GameOverPanel", typeof(RectTransform));
            _gameOverPanel.transform.SetParent(transform, false);
            var rt = _gameOverPanel.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var img = _gameOverPanel.AddComponent<Image>();
            img.color = new Color(0, 0, 0, 0.75f);

            var layout = _gameOverPanel.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment         = TextAnchor.MiddleCenter;
            layout.spacing                = 12;
            layout.childForceExpandWidth  = true;
            layout.childForceExpandHeight = false;

            // The heading, restart prompt and hint are fixed text. Only the score and depth labels
            // are kept, so UpdateGameOver can fill them in.
            CreateLabel(_gameOverPanel.transform, "Heading", "GAME OVER",         96);
            _gameOverScore = CreateLabel(_gameOverPanel.transform, "Score", "SCORE: 0", 56);
            _gameOverDepth = CreateLabel(_gameOverPanel.transform, "Depth", "DEPTH: 0", 56);
            CreateLabel(_gameOverPanel.transform, "Restart", "PRESS R TO RESTART", 44);
            {
                var hsHint = CreateLabel(_gameOverPanel.transform, "HsHint", "H = HIGH SCORES", 40);
                hsHint.alignment = TextAlignmentOptions.Center;
            }

            _gameOverPanel.SetActive(false);
        }

        private void UpdateGameOver(GameController ctrl)
        {
            // Runs once per game-over. The final values are copied before HighScoreManager decides
            // which overlay to show.
            if (ctrl.IsGameOver && !_gameOverShown)
            {
                _gameOverShown  = true;
                _finalScore     = ctrl.Scorer.TotalPowerAcquired;
                _finalDepth     = ctrl.Scorer.DepthScore;

                // A score that earns a place in the table goes to name entry, and the game-over
                // panel is skipped. Any other score shows the plain panel with R and H options.
                if (_hsm.Qualifies(_finalScore))
                {
                    _entryName  = "";
                    _hsScreen   = HsScreen.NameEntry;
                    _nameEntryScoreLabel.text = $"SCORE: {_finalScore:N0}    DEPTH: {_finalDepth}";
                    _nameEntryPanel.SetActive(true);
                }
                else
                {
                    _gameOverScore.text = $"SCORE: {_finalScore:N0}";
                    _gameOverDepth.text = $"DEPTH: {_finalDepth}";
                    _gameOverPanel.SetActive(true);
                }
            }
            else if (!ctrl.IsGameOver && _gameOverShown)
            {
                // Reset for next game.
                _gameOverShown  = false;
                // Covers a restart that does not go through DoRestart: when the controller is
                // playing again, every end screen is hidden and the state machine goes back to
                // None.
                _hsScreen       = HsScreen.None;
                _highlightIndex = -1;
                _gameOverPanel.SetActive(false);
                _nameEntryPanel.SetActive(false);
                _hofPanel.SetActive(false);
            }
        }

        // ── Name Entry panel ─────────────────────────────────────────────────

        private void BuildNameEntryPanel()
        {
            // Built the same way as the game-over overlay but darker. The player types a name into
            // it.
            _nameEntryPanel = new GameObject("NameEntryPanel", typeof(RectTransform));
            _nameEntryPanel.transform.SetParent(transform, false);
            var rt = _nameEntryPanel.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var img = _nameEntryPanel.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.85f);

            var layout = _nameEntryPanel.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment         = TextAnchor.MiddleCenter;
            layout.spacing                = 10;
            layout.childForceExpandWidth  = true;
            layout.childForceExpandHeight = false;

            var heading = CreateLabel(_nameEntryPanel.transform, "Heading", "NEW HIGH SCORE!", 96);
            heading.alignment = TextAlignmentOptions.Center;
            heading.color = ColorGold;

            _nameEntryScoreLabel = CreateLabel(_nameEntryPanel.transform, "ScoreDepth", "", 56);
            _nameEntryScoreLabel.alignment = TextAlignmentOptions.Center;

            // The empty spacer labels add height through CreateLabel: font size 8 gives a 16-unit
            // gap.
            CreateLabel(_nameEntryPanel.transform, "Spacer1", "", 8);

            var prompt = CreateLabel(_nameEntryPanel.transform, "Prompt", "ENTER YOUR NAME:", 48);
            prompt.alignment = TextAlignmentOptions.Center;

            // Placeholder text. UpdateNameEntryDisplay overwrites it on every frame while this
            // screen is active.
            _nameEntryNameLabel = CreateLabel(_nameEntryPanel.transform, "NameSlots", "_ _ _", 72);
            _nameEntryNameLabel.alignment = TextAlignmentOptions.Center;

            CreateLabel(_nameEntryPanel.transform, "Spacer2", "", 8);

            var hint = CreateLabel(_nameEntryPanel.transform, "Hint",
                "[BACKSPACE] DELETE   [ENTER] CONFIRM", 36);
            hint.alignment = TextAlignmentOptions.Center;
            hint.color = new Color(0.6f, 0.6f, 0.6f);

            _nameEntryPanel.SetActive(false);
        }

        private void HandleNameEntryInput()
        {
            // Input.inputString holds the characters typed this frame. Only ASCII letters are
            // kept, uppercased, and anything after the third letter is dropped.
            foreach (char c in Input.inputString)
            {
                if (((c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z')) && _entryName.Length < 3)
                    _entryName += char.ToUpper(c);
            }

            // Backspace is read as a key press, separate from inputString. Its character there is
            // not a letter, so the loop above ignores it.
            if (Input.GetKeyDown(KeyCode.Backspace) && _entryName.Length > 0)
                _entryName = _entryName.Substring(0, _entryName.Length - 1);

            // Enter only confirms when all three letters are filled. The score is then stored, and
            // the screen moves to the Hall of Fame.
            if ((Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) &&
                _entryName.Length == 3)
            {
                _hsm.Insert(_entryName, _finalScore, _finalDepth);

                // Find the just-inserted entry to highlight it.
                var all = _hsm.GetAll();
                // Highlights the first entry that matches on name, score and depth. An identical
                // earlier entry would take the highlight, and no match leaves -1.
                _highlightIndex = -1;
                for (int i = 0; i < all.Count; i++)
                {
                    if (all[i].name == _entryName && all[i].score == _finalScore && all[i].depth == _finalDepth)
                    {
                        _highlightIndex = i;
                        break;
                    }
                }

                _hsScreen = HsScreen.HallOfFame;
                _nameEntryPanel.SetActive(false);
                ShowHallOfFame();
            }
        }

        private void UpdateNameEntryDisplay()
        {
            string display = "";
            // Draws three slots separated by two spaces. The slot just after the last letter
            // blinks a block cursor, shown 0.4 s out of every 0.8 s. For example, "AB" shows "A  B
            // █" or "A  B  _", and a full name shows no cursor.
            for (int i = 0; i < 3; i++)
            {
                if (i > 0) display += "  ";
                if (i < _entryName.Length)
                    display += _entryName[i];
                else if (i == _entryName.Length && Time.time % 0.8f < 0.4f)
                    display += "█";
                else
                    display += "_";
            }
            _nameEntryNameLabel.text = display;
        }

        // ── Hall of Fame panel ───────────────────────────────────────────────

        private void BuildHallOfFamePanel()
        {
            _hofPanel = new GameObject("HallOfFamePanel", typeof(RectTransform));
            _hofPanel.transform.SetParent(transform, false);
            var rt = _hofPanel.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;

            var img = _hofPanel.AddComponent<Image>();
            img.color = new Color(0f, 0f, 0f, 0.85f);

            var layout = _hofPanel.AddComponent<VerticalLayoutGroup>();
            layout.childAlignment         = TextAnchor.MiddleCenter;
            layout.spacing                = 4;
            layout.childForceExpandWidth  = true;
            layout.childForceExpandHeight = false;

            var heading = CreateLabel(_hofPanel.transform, "Heading", "*  HALL OF FAME  *", 84);
            heading.alignment = TextAlignmentOptions.Center;
            heading.color     = ColorGold;

            CreateLabel(_hofPanel.transform, "Spacer", "", 4);

            var header = CreateLabel(_hofPanel.transform, "Header",
                "<mspace=0.6em>RANK   NAME      SCORE   DEPTH</mspace>", 40);
            header.alignment = TextAlignmentOptions.Center;
            header.color     = new Color(0.7f, 0.7f, 0.7f);

            var sep = CreateLabel(_hofPanel.transform, "Sep", "────────────────────────────────", 32);
            sep.alignment = TextAlignmentOptions.Center;
            sep.color     = new Color(0.5f, 0.5f, 0.5f);

            // Always exactly ten rows. ShowHallOfFame fills them from the table, and entries past
            // the tenth are not shown.
            _hofRows = new TextMeshProUGUI[10];
            for (int i = 0; i < 10; i++)
            {
                // The mspace tag makes every character the same width, so the padded columns line
                // up.
                var row = CreateLabel(_hofPanel.transform, $"Row{i}",
                    $"<mspace=0.6em>{i + 1,2}     ---        ---     ---</mspace>", 40);
                row.alignment = TextAlignmentOptions.Center;
                _hofRows[i] = row;
            }

            _hofPanel.SetActive(false);
        }

        private void ShowHallOfFame()
        {
            // Rewrites every row each time it runs. Rows that have an entry show it, and the rest
            // go back to grey placeholders.
            var entries = _hsm.GetAll();
            for (int i = 0; i < 10; i++)
            {
                if (i < entries.Count)
                {
                    var e = entries[i];
                    // Rank is right-aligned in 2 characters, name left-aligned in 3, score
                    // right-aligned in 8 with grouping, and depth in 5. A score of 12345 becomes "
                    // 12,345".
                    _hofRows[i].text  = $"<mspace=0.6em>{i + 1,2}     {e.name,-3}     {e.score,8:N0}   {e.depth,5}</mspace>";
                    _hofRows[i].color = i == _highlightIndex ? ColorGold : Color.white;
                }
                else
                {
                    _hofRows[i].text  = $"<mspace=0.6em>{i + 1,2}     ---        ---     ---</mspace>";
                    _hofRows[i].color = new Color(0.4f, 0.4f, 0.4f);
                }
            }
            _hofPanel.SetActive(true);
        }

        // ── Dynamic panel positioning ─────────────────────────────────────────

        private IEnumerator PositionPanelsNextFrame()
        {
            // Waits one frame so the board has been laid out. The resize then works from the
            // header-adjusted panel.
            yield return null;
            PositionPanels();
            ResizeAbilityButtons();
        }

        private void PositionPanels()
        {
            Camera cam = Camera.main;
            if (cam == null || _scorePanel == null || _abilityPanel == null) return;

            // The board's half-width in world units: 4 × 1.1 = 4.4 when there is no board.
            float tileSpacing = boardView != null ? boardView.TileSpacing : 1.1f;
            float boardHalfW  = 4f * tileSpacing; // half of 8 columns × tileSpacing

            // Measure UI space from board edges to screen edges in viewport space
            float leftEdge  = cam.WorldToViewportPoint(new Vector3(-boardHalfW, 0, 0)).x;
            float rightEdge = cam.WorldToViewportPoint(new Vector3( boardHalfW, 0, 0)).x;
            // Each panel is centred in its margin. For example, board edges at viewport 0.2 and
            // 0.8 give 0.1 for the score panel and 0.9 for the ability panel.
            float leftFrac  = leftEdge / 2f;          // left panel center (0→0.5 range)
            float rightFrac = (rightEdge + 1f) / 2f;  // right panel center (0.5→1 range)

            // The left margin in screen pixels is divided by the canvas scale factor to give
            // canvas units. Both panels use this same width, and it is never less than 200. At
            // 1920 pixels wide, edge 0.2 and scale 1, the width is 384 × 0.85 = 326.4.
            float scale = GetComponent<Canvas>().scaleFactor;
            float availPixW  = leftEdge * Screen.width;
            float panelWidth = Mathf.Max(200f, availPixW * 0.85f / scale);

            SetPanelAtFrac(_scorePanel,   leftFrac,  panelWidth);
            SetPanelAtFrac(_abilityPanel, rightFrac, panelWidth);

            // Place the power header at the ability panel's position and push the buttons below it
            if (_abilityPowerValue != null)
            {
                // The header takes the ability panel's anchor point and top position, and the
                // buttons move down by the header height plus a 6-unit gap. From y = -10 with the
                // 80-unit header, the buttons land at -96.
                var abilityRT   = _abilityPanel.GetComponent<RectTransform>();
                var headerLabelRT = _abilityPowerValue.transform.parent.GetComponent<RectTransform>();
                float headerH  = headerLabelRT.sizeDelta.y;
                float gap      = 6f;

                headerLabelRT.anchorMin = abilityRT.anchorMin;
                headerLabelRT.anchorMax = abilityRT.anchorMax;
                headerLabelRT.pivot     = new Vector2(0.5f, 1f);
                headerLabelRT.sizeDelta = new Vector2(abilityRT.sizeDelta.x, headerH);
                headerLabelRT.anchoredPosition = new Vector2(abilityRT.anchoredPosition.x,
                                                             abilityRT.anchoredPosition.y);
                // SetPanelAtFrac has just reset y to -10, so running this again gives the same
                // result instead of pushing the panel further down.
                float buttonsY = abilityRT.anchoredPosition.y - headerH - gap;
                abilityRT.anchoredPosition = new Vector2(abilityRT.anchoredPosition.x, buttonsY);
            }
        }

        private void ResizeAbilityButtons()
        {
            if (_abilityButtonLEs == null) return;
            Camera cam = Camera.main;
            if (cam == null) return;

            float tileSpacing  = boardView != null ? boardView.TileSpacing : 1.1f;
            // Measures the screen height of one tile centred on the world origin and converts it
            // to canvas units. A tile spanning 0.1 of the viewport on a 1080-pixel screen at scale
            // 1.5 gives 72.
            float topFrac      = cam.WorldToViewportPoint(new Vector3(0,  tileSpacing / 2f, 0)).y;
            float bottomFrac   = cam.WorldToViewportPoint(new Vector3(0, -tileSpacing / 2f, 0)).y;
            float tileHeightPx = (topFrac - bottomFrac) * Screen.height;
            float buttonHeight = tileHeightPx / GetComponent<Canvas>().scaleFactor;

            foreach (var le in _abilityButtonLEs)
            {
                if (le == null) continue;
                le.minHeight = buttonHeight;
                le.preferredHeight = buttonHeight;
                var rt = le.GetComponent<RectTransform>();
                if (rt != null)
                    rt.sizeDelta = new Vector2(rt.sizeDelta.x, buttonHeight);
            }

            // Resize the panel to fit buttons + padding + spacing
            if (_abilityPanel != null)
            {
                // Uses the panel layout's padding of 8 at top and bottom and its spacing of 8
                // between buttons. With 7 buttons of 72, the height is 504 + 16 + 48 = 568.
                float padding = 8f * 2;
                float spacing = 8f * (AbilityOrder.Length - 1);
                float panelH  = AbilityOrder.Length * buttonHeight + padding + spacing;
                var panelRT   = _abilityPanel.GetComponent<RectTransform>();
                panelRT.sizeDelta = new Vector2(panelRT.sizeDelta.x, panelH);
            }
        }

        /// <summary>
        /// Anchors the panel's top-centre at a fraction of the canvas width, 10 units below the top
        /// edge. The width is replaced and the current height is kept.
        /// </summary>
        private static void SetPanelAtFrac(GameObject panel, float xFrac, float width)
        {
            var rt = panel.GetComponent<RectTransform>();
            rt.anchorMin        = new Vector2(xFrac, 1f);
            rt.anchorMax        = new Vector2(xFrac, 1f);
            rt.pivot            = new Vector2(0.5f,  1f);
            rt.anchoredPosition = new Vector2(0, -10);
            rt.sizeDelta        = new Vector2(width, rt.sizeDelta.y);
        }

        // ── Panel / label helpers ────────────────────────────────────────────

        private GameObject CreatePanel(string name, TextAnchor alignment,
                                       Vector2 anchorMin, Vector2 anchorMax,
                                       Vector2 anchoredPos, Vector2 size)
        {
            var panel = new GameObject(name, typeof(RectTransform));
            panel.transform.SetParent(transform, false);

            var rt = panel.GetComponent<RectTransform>();
            rt.anchorMin        = anchorMin;
            rt.anchorMax        = anchorMax;
            // Setting the pivot to the anchor corner makes anchoredPos an offset from that corner.
            // The score panel's (10, -10) puts it 10 units in from the top-left.
            rt.pivot            = anchorMin; // pivot at anchor corner
            rt.anchoredPosition = anchoredPos;
            rt.sizeDelta        = size;

            return panel;
        }

        private static void SetPanelBG(GameObject panel, Color color)
        {
            var img = panel.AddComponent<Image>();
            img.color = color;
        }

        private static TextMeshProUGUI CreateLabel(Transform parent, string name,
                                                   string text, float fontSize)
        {
            var go        = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);

            var tmp       = go.AddComponent<TextMeshProUGUI>();
            tmp.text      = text;
            tmp.fontSize  = fontSize;
            tmp.color     = Color.white;
            tmp.alignment = TextAlignmentOptions.Left;
            tmp.richText  = true;

            var le            = go.AddComponent<LayoutElement>();
            // Layout groups size each label from this value. Font size 44 gives a 52-unit row, and
            // 96 gives 104.
            le.preferredHeight = fontSize + 8;

            return tmp;
        }
    }
}
