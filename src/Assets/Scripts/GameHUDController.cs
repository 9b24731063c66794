/*
 * Drives the in-game HUD for the cube match game. It keeps labels, buttons, challenge slots and
 * endgame panels in step with the game manager through its events, and turns button clicks into
 * calls on the game manager or the cube rotator. Some state is polled every frame instead: shuffle
 * button state, camera-reset visibility, the face label and chisel targeting input. Chisel
 * targeting is a small mode. It starts from the chisel button, swaps in a custom cursor, and ends
 * either when a cell is chiselled, or when the player cancels, pauses or wins or loses. Bests are
 * read and written through PlayerBestsManager, keyed by the current mode settings.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using TMPro;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

public class GameHUDController : MonoBehaviour
{
    [Header("References")]
    public CubeGameManager game;
    public CubeRotator rotator;

    [Header("Pause")]
    public GameObject pausePanel;
    public bool pauseWithTimeScale = true;

    [Header("Buttons Panel")]
    public Button hintButton;
    public Button shuffleButton;
    public Button endgameChiselButton;
    /// <summary>
    /// Used as the cursor hotspot only when chiselCursorAutoCenter is false.
    /// </summary>
    public Vector2 chiselCursorHotspot = Vector2.zero;
    public bool chiselCursorAutoCenter = true;
    [Tooltip("Optional scale factor for the chisel cursor; 1 = original size.")]
    [Range(0.1f, 2f)] public float chiselCursorScale = 1f;

    [Header("Info Panel")]
    public TMP_Text scoreText;
    public TMP_Text movesText;
    public TMP_Text matchesText;
    public TMP_Text timerText;
    public TMP_Text coreChargesText;
    public TMP_Text remainingText;
    public TMP_Text faceText;
    public Texture2D chiselCursor;

    [Header("Rotate Panel")]
    public Button resetCameraButton;
    public Button rotateUpButton;
    public Button rotateDownButton;
    public Button rotateLeftButton;
    public Button rotateRightButton;

    [Header("Challenges Panel")]
    public TMP_Text challengeText1;
    public TMP_Text challengeText2;
    public TMP_Text challengeText3;
    public Toggle challengeToggle1;
    public Toggle challengeToggle2;
    public Toggle challengeToggle3;

    [Header("Challenge Styles")]
    public Color challengeCompleteColor = new Color(0.3f, 1f, 0.3f, 1f);
    public bool challengeCompleteGlow = true;
    public Color challengeCompleteGlowColor = Color.white;
    public float challengeCompleteGlowOffset = 0f;
    public float challengeCompleteGlowInner = 0.05f;
    public float challengeCompleteGlowOuter = 0.2f;
    public float challengeCompleteGlowPower = 0.75f;

    [Header("Endgame")]
    public GameObject winPanel;
    public GameObject deadlockPanel;
    /// <summary>
    /// Seconds of scaled time before the win panel appears; zero or less shows it on the first
    /// coroutine step.
    /// </summary>
    public float winPanelDelay = 2.4f;
    /// <summary>
    /// Seconds the shuffle notice stays fully opaque before its fade of shuffleNoticeFade seconds
    /// begins.
    /// </summary>
    public float shuffleNoticeDuration = 3f;
    public float shuffleNoticeFade = 0.5f;

    [Header("Endgame Stats (Win/Lose Panels)")]
    public TMP_Text winMovesText;
    public TMP_Text winTimeText;
    public TMP_Text winScoreText;
    public TMP_Text loseMovesText;
    public TMP_Text loseTimeText;
    public TMP_Text loseScoreText;

    [Header("Bests (Split)")]
    public TMP_Text bestHudScoreText;
    public TMP_Text bestHudMovesText;
    public TMP_Text bestHudTimeText;

    public TMP_Text bestWinScoreText;
    public TMP_Text bestWinMovesText;
    public TMP_Text bestWinTimeText;

    public TMP_Text bestLoseScoreText;
    public TMP_Text bestLoseMovesText;
    public TMP_Text bestLoseTimeText;

    [Header("Shuffle Notice Settings")]
    public GameObject shuffleNoticePanel;
    public TMP_Text shuffleNoticeText;

    /// <summary>
    /// Looked up lazily from shuffleNoticePanel the first time a notice is shown; if the panel has
    /// no CanvasGroup, the notice is shown and hidden with no fade.
    /// </summary>
    private CanvasGroup _shuffleNoticeGroup;
    /// <summary>
    /// Handle of the notice coroutine now running, kept so a new shuffle can stop it before
    /// starting a fresh one.
    /// </summary>
    private Coroutine _shuffleNoticeRoutine;

    [Tooltip("Scene name for your main menu (must be in Build Settings).")]
    public string mainMenuSceneName = "MainMenu";

    [Header("Pause Related Buttons")]
    public Button pauseButton;
    public Button restartButton;
    public Button mainMenuButton;

    [Tooltip("If true, clears the selected runtime mode when returning to main menu.")]
    public bool clearModeConfigOnMainMenu = false;

    [Header("Hint Visuals (optional)")]
    public GameObject hintTargetMarkerPrefab;
    public float hintPulseDuration = 0.9f;
    public float hintPulseScale = 1.25f;
    public float hintMarkerDuration = 0.9f;

    [Header("Timer")]
    public bool startTimerOnStart = true;
    public bool useLocalTimer;

    /// <summary>
    /// Last timer value pushed by the game's OnTimerChanged event, in seconds; it counts up, and
    /// UpdateTimerText turns it into a countdown for timed runs.
    /// </summary>
    private float _elapsed;
    /// <summary>
    /// Blocks a second hint from starting while HintRoutine is still pulsing.
    /// </summary>
    private bool _hintRunning;

    /// <summary>
    /// Last state written to the shuffle button, so UpdateShuffleButton can skip redundant writes
    /// each frame. The initial pair (visible, not interactable) does not match any real write,
    /// which is why the first call is forced.
    /// </summary>
    private bool _lastShuffleVisible = true;
    private bool _lastShuffleInteractable = false;
    private bool _timerPaused;
    /// <summary>
    /// True from a successful chisel button click until a cell is chiselled or targeting is
    /// cancelled; while set, Update reads clicks and touches as chisel targets.
    /// </summary>
    private bool _chiselTargeting;
    /// <summary>
    /// Runtime-scaled copy of chiselCursor, built once on first use and destroyed in OnDisable.
    /// </summary>
    private Texture2D _chiselCursorScaled;

    /// <summary>
    /// Wires the HUD to the game and the buttons, then syncs every label to the game's current
    /// values so nothing stays blank until the first event fires.
    /// </summary>
    void OnEnable()
    {
        // Challenge toggles only display completion, so they are locked against player clicks;
        // SetChallengeSlot locks them again on every refresh.
        if (challengeToggle1 != null)
        {
            challengeToggle1.interactable = false;
        }

        if (challengeToggle2 != null)
        {
            challengeToggle2.interactable = false;
        }

        if (challengeToggle3 != null)
        {
            challengeToggle3.interactable = false;
        }

        if (game != null)
        {
            game.OnMovesChanged += HandleMovesChanged;
            game.OnScoreChanged += HandleScoreChanged;
            game.OnCoreChargesChanged += HandleCoreChargesChanged;
            game.OnMatchesMadeChanged += HandleMatchesChanged;
            game.OnChallengesChanged += HandleChallengesChanged;
            game.OnRemainingGemsChanged += HandleRemainingGemsChanged;
            game.OnDeadlockDetected += HandleDeadlockDetected;
            game.OnShuffled += HandleShuffled;
            game.OnWin += HandleWin;
            game.OnWinSequenceComplete += HandleWinSequenceComplete;
            game.OnLose += HandleLose;
            game.OnTimerChanged += HandleTimerChanged;

            // These direct calls push the current state once, because the subscriptions above only
            // report later changes.
            HandleMovesChanged(game.Moves);
            HandleScoreChanged(game.Score);
            HandleCoreChargesChanged(game.CoreCharges);
            HandleChallengesChanged();
            HandleRemainingGemsChanged(game.RemainingGems);
            HandleTimerChanged(game.ElapsedTime);
            UpdateBestDisplays();
        }

        if (hintButton != null)
        {
            hintButton.onClick.AddListener(OnHintClicked);
        }

        if (endgameChiselButton != null)
        {
            endgameChiselButton.onClick.AddListener(OnEndgameChiselClicked);
        }

        if (shuffleButton != null)
        {
            shuffleButton.onClick.AddListener(OnShuffleClicked);
        }

        if (resetCameraButton != null)
        {
            resetCameraButton.onClick.AddListener(OnResetCameraClicked);
        }

        if (rotateUpButton != null)
        {
            rotateUpButton.onClick.AddListener(OnRotateUpClicked);
        }
        if (rotateDownButton != null)
        {
            rotateDownButton.onClick.AddListener(OnRotateDownClicked);
        }
        if (rotateLeftButton != null)
        {
            rotateLeftButton.onClick.AddListener(OnRotateLeftClicked);
        }
        if (rotateRightButton != null)
        {
            rotateRightButton.onClick.AddListener(OnRotateRightClicked);
        }

        if (restartButton != null)
        {
            restartButton.onClick.AddListener(OnRestartClicked);
        }
        if (mainMenuButton != null)
        {
            mainMenuButton.onClick.AddListener(OnMainMenuClicked);
        }

        // The shuffle update is forced: with the initial cache (visible, not interactable), a
        // non-forced call would skip when the game starts with no charges, and the button would
        // keep its scene-authored state.
        UpdateChiselButton();
        UpdateShuffleButton(true);
        UpdateResetCameraButtonVisibility();
    }

    /// <summary>
    /// Mirrors OnEnable, removing each subscription and listener so a disabled HUD neither reacts
    /// to game events nor gets subscribed twice when enabled again.
    /// </summary>
    void OnDisable()
    {
        if (game != null)
        {
            game.OnMovesChanged -= HandleMovesChanged;
            game.OnScoreChanged -= HandleScoreChanged;
            game.OnCoreChargesChanged -= HandleCoreChargesChanged;
            game.OnMatchesMadeChanged -= HandleMatchesChanged;
            game.OnChallengesChanged -= HandleChallengesChanged;
            game.OnRemainingGemsChanged -= HandleRemainingGemsChanged;
            game.OnDeadlockDetected -= HandleDeadlockDetected;
            game.OnShuffled -= HandleShuffled;
            game.OnWin -= HandleWin;
            game.OnWinSequenceComplete -= HandleWinSequenceComplete;
            game.OnLose -= HandleLose;
            game.OnTimerChanged -= HandleTimerChanged;
        }

        if (hintButton != null)
        {
            hintButton.onClick.RemoveListener(OnHintClicked);
        }
        if (endgameChiselButton != null)
        {
            endgameChiselButton.onClick.RemoveListener(OnEndgameChiselClicked);
        }
        if (shuffleButton != null)
        {
            shuffleButton.onClick.RemoveListener(OnShuffleClicked);
        }
        if (resetCameraButton != null)
        {
            resetCameraButton.onClick.RemoveListener(OnResetCameraClicked);
        }
        if (rotateUpButton != null)
        {
            rotateUpButton.onClick.RemoveListener(OnRotateUpClicked);
        }
        if (rotateDownButton != null)
        {
            rotateDownButton.onClick.RemoveListener(OnRotateDownClicked);
        }
        if (rotateLeftButton != null)
        {
            rotateLeftButton.onClick.RemoveListener(OnRotateLeftClicked);
        }
        if (rotateRightButton != null)
        {
            rotateRightButton.onClick.RemoveListener(OnRotateRightClicked);
        }

        if (restartButton != null)
        {
            restartButton.onClick.RemoveListener(OnRestartClicked);
        }
        if (mainMenuButton != null)
        {
            mainMenuButton.onClick.RemoveListener(OnMainMenuClicked);
        }
        // The scaled cursor is a Texture2D created at runtime, so it has to be destroyed
        // explicitly; clearing the field lets GetChiselCursorTexture rebuild it next time.
        if (_chiselCursorScaled != null)
        {
            Destroy(_chiselCursorScaled);
            _chiselCursorScaled = null;
        }
    }

    /// <summary>
    /// Resets the local elapsed value only when both local-timer flags are set, then draws the
    /// timer once so the label starts at the right value.
    /// </summary>
    void Start()
    {
        if (useLocalTimer && startTimerOnStart)
        {
            _elapsed = 0f;
        }

        UpdateTimerText();
    }

    /// <summary>
    /// These checks read state that has no change event here (IsBusy, cube size, active face, raw
    /// input), so they run every frame.
    /// </summary>
    void Update()
    {
        UpdateShuffleButton();
        UpdateResetCameraButtonVisibility();
        UpdateFaceLabel();
        HandleChiselTargetingInput();
    }

    /// <summary>
    /// Shows elapsed time as mm:ss, or the time left when the game is a Timed variant with a
    /// positive limit. Example: limit 90 and elapsed 75.4 gives 14.6, which floors to 14 and shows
    /// "00:14".
    /// </summary>
    void UpdateTimerText()
    {
        if (timerText == null)
        {
            return;
        }

        float shown = _elapsed;
        if (game != null && game.variant == CubeVariantMode.Timed && game.timeLimitSeconds > 0f)
        {
            // Clamped at zero so an overrun shows 00:00, not a negative countdown.
            shown = Mathf.Max(0f, game.timeLimitSeconds - _elapsed);
        }

        // Flooring drops fractions, so 125.9 seconds becomes 125, that is 2 minutes 5 seconds,
        // "02:05".
        int total = Mathf.FloorToInt(shown);
        int minutes = total / 60;
        int seconds = total % 60;
        timerText.text = string.Format("{0:00}:{1:00}\nTime", minutes, seconds);
    }

    void HandleTimerChanged(float seconds)
    {
        _elapsed = seconds;
        UpdateTimerText();
    }

    /// <summary>
    /// In the Moves variant with a positive limit, the label shows used over limit, e.g. 12 of 30
    /// as "12/30"; otherwise it shows just the count.
    /// </summary>
    void HandleMovesChanged(int moves)
    {
        if (movesText != null)
        {
            if (game != null && game.variant == CubeVariantMode.Moves && game.moveLimit > 0)
            {
                movesText.text = string.Format("{0}/{1}\nMoves Made", moves, game.moveLimit);
            }
            else
            {
                movesText.text = string.Format("{0}\nMoves Made", moves);
            }
        }
    }

    void HandleScoreChanged(int score)
    {
        if (scoreText != null)
        {
            scoreText.text = string.Format("{0}\nScore", score);
        }
    }

    /// <summary>
    /// Charges gate both the chisel and shuffle buttons, so both are refreshed whenever the count
    /// changes.
    /// </summary>
    void HandleCoreChargesChanged(int charges)
    {
        if (coreChargesText != null)
        {
            coreChargesText.text = string.Format("{0}\nCore Charges", charges);
        }

        UpdateChiselButton();
        UpdateShuffleButton();
    }

    void HandleMatchesChanged(int matches)
    {
        if (matchesText != null)
        {
            matchesText.text = string.Format("{0}\nMatches Made", matches);
        }
    }

    /// <summary>
    /// Fills the HUD, win and lose best labels from the record stored for the current mode. A
    /// missing record, or zero values, shows "--".
    /// </summary>
    void UpdateBestDisplays()
    {
        if (game == null)
        {
            return;
        }

        // The key combines core use, gravity, variant and difficulty, so each combination keeps
        // its own bests.
        var key = new ModeKey
        {
            useCore = game.useCore,
            gravity = game.gravityMode,
            variant = game.variant,
            difficulty = game.difficulty
        };

        var best = PlayerBestsManager.GetBest(key);
        string bestScore = (best != null && best.bestScore > 0) ? best.bestScore.ToString() : "--";
        string bestMoves = "--";
        // A record with 18 moves used and limit 25 reads "18/25". With no moves recorded but a
        // limit of 25 it reads "--/25", and with neither it stays "--".
        if (best != null && best.bestMovesUsed > 0)
        {
            bestMoves = best.moveLimit > 0
                ? string.Format("{0}/{1}", best.bestMovesUsed, best.moveLimit)
                : string.Format("{0}", best.bestMovesUsed);
        }
        else if (best != null && best.moveLimit > 0)
        {
            bestMoves = string.Format("--/{0}", best.moveLimit);
        }

        string bestTime = "--";
        // Same pattern for time. 95 seconds with a 120 second limit reads "01:35 / 02:00"; a limit
        // with no recorded time reads "-- / 02:00".
        if (best != null && best.bestTimeSeconds > 0f)
        {
            bestTime = best.timeLimit > 0f
                ? FormatTime(best.bestTimeSeconds) + " / " + FormatTime(best.timeLimit)
                : FormatTime(best.bestTimeSeconds);
        }
        else if (best != null && best.timeLimit > 0f)
        {
            bestTime = "-- / " + FormatTime(best.timeLimit);
        }

        // The same three strings go to all three panels, so the HUD, win and lose views always
        // agree.
        if (bestHudScoreText != null)
        {
            bestHudScoreText.text = "Best Score: " + bestScore;
        }

        if (bestHudMovesText != null)
        {
            bestHudMovesText.text = "Best Moves: " + bestMoves;
        }

        if (bestHudTimeText != null)
        {
            bestHudTimeText.text = "Best Time: " + bestTime;
        }

        if (bestWinScoreText != null)
        {
            bestWinScoreText.text = "Best Score: " + bestScore;
        }
        if (bestWinMovesText != null)
        {
            bestWinMovesText.text = "Best Moves: " + bestMoves;
        }
        if (bestWinTimeText != null)
        {
            bestWinTimeText.text = "Best Time: " + bestTime;
        }

        if (bestLoseScoreText != null)
        {
            bestLoseScoreText.text = "Best Score: " + bestScore;
        }
        if (bestLoseMovesText != null)
        {
            bestLoseMovesText.text = "Best Moves: " + bestMoves;
        }
        if (bestLoseTimeText != null)
        {
            bestLoseTimeText.text = "Best Time: " + bestTime;
        }
    }

    void HandleChallengesChanged()
    {
        RefreshChallengesUI();
    }

    /// <summary>
    /// Remaining gems decide whether the chisel button is shown and can feed the shuffle state, so
    /// both buttons refresh here.
    /// </summary>
    void HandleRemainingGemsChanged(int remaining)
    {
        if (remainingText != null)
        {
            remainingText.text = string.Format("{0}\nCubes Remaining", remaining);
        }

        UpdateChiselButton();
        UpdateShuffleButton();
    }

    /// <summary>
    /// Forcing the shuffle refresh makes sure the button is written before the deadlock panel
    /// offers a way out.
    /// </summary>
    void HandleDeadlockDetected()
    {
        UpdateShuffleButton(true);

        if (deadlockPanel != null)
        {
            deadlockPanel.SetActive(true);
        }
    }

    /// <summary>
    /// Targeting is cancelled first so the custom cursor is restored before any panel appears.
    /// Stats and bests are written at this point, before the delayed win panel shows.
    /// </summary>
    void HandleWin()
    {
        CancelChiselTargeting();
        PopulateEndgameStats(true);
        UpdateBestsAfterRun(true);

        if (winPanel != null)
        {
            StartCoroutine(ShowWinPanelDelayed());
        }
    }

    /// <summary>
    /// Starts another delayed show of the win panel when the game signals that its win sequence has
    /// finished.
    /// </summary>
    void HandleWinSequenceComplete()
    {
        if (winPanel != null)
        {
            StartCoroutine(ShowWinPanelDelayed());
        }
    }

    /// <summary>
    /// A shuffle resolves a deadlock, so the deadlock panel is hidden and the notice is shown.
    /// </summary>
    void HandleShuffled()
    {
        if (deadlockPanel != null)
        {
            deadlockPanel.SetActive(false);
        }

        if (shuffleNoticePanel != null)
        {
            // The previous notice coroutine is stopped first so two routines never fight over the
            // panel's alpha and active state.
            if (_shuffleNoticeRoutine != null)
            {
                StopCoroutine(_shuffleNoticeRoutine);
            }
            _shuffleNoticeRoutine = StartCoroutine(ShowShuffleNotice());
        }
    }

    /// <summary>
    /// A loss reuses deadlockPanel as its end panel; stats are filled into the lose labels and
    /// bests are only redisplayed, not updated.
    /// </summary>
    void HandleLose()
    {
        CancelChiselTargeting();
        PopulateEndgameStats(false);
        UpdateBestsAfterRun(false);

        if (deadlockPanel != null)
        {
            deadlockPanel.SetActive(true);
        }
    }

    /// <summary>
    /// The chisel button is shown while any gems remain and is clickable only with at least one
    /// core charge. With no game, both counts read as zero, so it is hidden.
    /// </summary>
    void UpdateChiselButton()
    {
        if (endgameChiselButton == null)
        {
            return;
        }

        int remaining = game != null ? game.RemainingGems : 0;
        int charges = game != null ? game.CoreCharges : 0;
        bool showChisel = remaining > 0;
        endgameChiselButton.gameObject.SetActive(showChisel);
        endgameChiselButton.interactable = showChisel && charges > 0;
    }

    /// <summary>
    /// Visibility is always true; interactability needs a game, at least one core charge, and a
    /// game that is not busy. Unless forced, the button is touched only when that result differs
    /// from the cached one.
    /// </summary>
    void UpdateShuffleButton(bool force = false)
    {
        if (shuffleButton == null)
        {
            return;
        }

        bool shouldBeActive = true;
        bool shouldBeInteractable = game != null && game.CoreCharges > 0 && !game.IsBusy;

        if (!force && shouldBeActive == _lastShuffleVisible && shouldBeInteractable == _lastShuffleInteractable)
        {
            return;
        }

        shuffleButton.gameObject.SetActive(shouldBeActive);
        shuffleButton.interactable = shouldBeInteractable;
        _lastShuffleVisible = shouldBeActive;
        _lastShuffleInteractable = shouldBeInteractable;
    }

    /// <summary>
    /// Shown only when the rotator's game is larger than rotator.relaxMinZoomAboveSize; with no
    /// rotator or no game, the button is hidden.
    /// </summary>
    void UpdateResetCameraButtonVisibility()
    {
        if (resetCameraButton == null)
        {
            return;
        }

        bool shouldBeActive = rotator != null && rotator.game != null && rotator.game.size > rotator.relaxMinZoomAboveSize;
        resetCameraButton.gameObject.SetActive(shouldBeActive);
    }

    /// <summary>
    /// Three fixed slots map to active challenges 0, 1 and 2; slots beyond the list's length are
    /// cleared.
    /// </summary>
    void RefreshChallengesUI()
    {
        SetChallengeSlot(challengeText1, challengeToggle1, GetChallenge(0));
        SetChallengeSlot(challengeText2, challengeToggle2, GetChallenge(1));
        SetChallengeSlot(challengeText3, challengeToggle3, GetChallenge(2));
    }

    /// <summary>
    /// Returns null for a missing game, a missing list, or an index outside the list, so callers
    /// can treat all of them as an empty slot.
    /// </summary>
    GameChallenge GetChallenge(int index)
    {
        if (game == null || game.ActiveChallenges == null)
        {
            return null;
        }

        if (index < 0 || index >= game.ActiveChallenges.Count)
        {
            return null;
        }

        return game.ActiveChallenges[index];
    }

    /// <summary>
    /// Writes one challenge slot. An empty slot gets blank text with no strikethrough; a completed
    /// challenge gets strikethrough, the complete color and optional glow; an open one drops the
    /// strikethrough and the glow.
    /// </summary>
    void SetChallengeSlot(TMP_Text text, Toggle toggle, GameChallenge challenge)
    {
        if (text != null)
        {
            if (challenge == null)
            {
                text.text = string.Empty;
                // Bitwise clear and set change only the strikethrough flag, leaving any other font
                // styles from the prefab in place.
                text.fontStyle &= ~FontStyles.Strikethrough;
            }
            else
            {
                text.text = challenge.Title + ": " + challenge.GetProgressText();
                if (challenge.IsComplete)
                {
                    text.fontStyle |= FontStyles.Strikethrough;
                    text.color = challengeCompleteColor;
                    ApplyGlow(text, challengeCompleteGlow);
                }
                else
                {
                    text.fontStyle &= ~FontStyles.Strikethrough;
                    ApplyGlow(text, false);
                }
            }
        }

        // The toggle mirrors completion only; it stays non-interactable, and an empty slot reads
        // as off.
        if (toggle != null)
        {
            toggle.interactable = false;
            toggle.isOn = challenge != null && challenge.IsComplete;
        }
    }

    /// <summary>
    /// Glow is applied only when both the argument and challengeCompleteGlow are true. Otherwise
    /// glow power is set to zero, and the other glow values are left as they were.
    /// </summary>
    void ApplyGlow(TMP_Text text, bool enabled)
    {
        if (text == null)
        {
            return;
        }

        var mat = text.fontMaterial;
        if (enabled && challengeCompleteGlow)
        {
            mat.SetColor(ShaderUtilities.ID_GlowColor, challengeCompleteGlowColor);
            mat.SetFloat(ShaderUtilities.ID_GlowOffset, challengeCompleteGlowOffset);
            mat.SetFloat(ShaderUtilities.ID_GlowInner, challengeCompleteGlowInner);
            mat.SetFloat(ShaderUtilities.ID_GlowOuter, challengeCompleteGlowOuter);
            mat.SetFloat(ShaderUtilities.ID_GlowPower, challengeCompleteGlowPower);
        }
        else
        {
            mat.SetFloat(ShaderUtilities.ID_GlowPower, 0f);
        }
        // The edited material is assigned back to the text's fontMaterial.
        text.fontMaterial = mat;
    }

    /// <summary>
    /// Ignored while a hint is already running, without a game or rotator, or while the game is
    /// busy.
    /// </summary>
    public void OnHintClicked()
    {
        if (_hintRunning)
        {
            return;
        }

        if (game == null || rotator == null)
        {
            return;
        }

        if (game.IsBusy)
        {
            return;
        }

        // The game is notified before the search, so the use is reported even when HintRoutine
        // then finds no hint.
        game.NotifyHintUsed();
        StartCoroutine(HintRoutine());
    }

    /// <summary>
    /// The game manager decides whether a charge is available; the button's interactable state is
    /// kept separately by UpdateShuffleButton.
    /// </summary>
    private void OnShuffleClicked()
    {
        if (game == null)
        {
            return;
        }

        game.TryShuffleUsingCoreCharge();
    }

    void OnResetCameraClicked()
    {
        if (rotator != null)
        {
            rotator.ResetCameraView();
        }
    }

    /// <summary>
    /// Only enters targeting mode and swaps the cursor; no charge is spent here. The chisel itself
    /// happens later through TryChiselFromScreenPoint.
    /// </summary>
    void OnEndgameChiselClicked()
    {
        if (game == null || game.IsBusy)
        {
            return;
        }

        if (game.CoreCharges <= 0)
        {
            return;
        }

        _chiselTargeting = true;
        ApplyChiselCursor(true);
    }

    /// <summary>
    /// Up and down step the pitch by plus and minus 90 degrees; left and right step the yaw by
    /// minus and plus 90.
    /// </summary>
    void OnRotateUpClicked()
    {
        RotateCubePitch(90f);
    }

    void OnRotateDownClicked()
    {
        RotateCubePitch(-90f);
    }

    void OnRotateLeftClicked()
    {
        RotateCubeYaw(-90f);
    }

    void OnRotateRightClicked()
    {
        RotateCubeYaw(90f);
    }

    void RotateCubeYaw(float degrees)
    {
        if (rotator == null)
        {
            return;
        }

        rotator.StepRotateYaw(degrees);
    }

    void RotateCubePitch(float degrees)
    {
        if (rotator == null)
        {
            return;
        }

        rotator.StepRotatePitch(degrees);
    }

    /// <summary>
    /// Finds a hinted move, turns the cube to its face, then pulses the source and target gems
    /// three times. The hint button stays locked throughout, and it is unlocked on both the early
    /// exit and the normal end.
    /// </summary>
    IEnumerator HintRoutine()
    {
        _hintRunning = true;
        if (hintButton != null)
        {
            hintButton.interactable = false;
        }

        Vector3Int from;
        Vector3Int to;
        if (!game.TryFindHint(out Vector3Int face, out from, out to))
        {
            if (hintButton != null)
            {
                hintButton.interactable = true;
            }
            _hintRunning = false;
            yield break;
        }

        // Waits for the rotation to the hinted face to finish, then a short pause, before any
        // pulses start.
        yield return rotator.RotateToFaceLocal(face);
        yield return new WaitForSeconds(0.08f);

        int pulseCount = 3;
        bool pulsedSomething = false;

        GemView fromView = null;
        GemView toView = null;
        // Either cell may have no view. Each check needs both a successful lookup and a non-null
        // view before that gem is pulsed.
        bool hasFrom = game.TryGetView(from, out fromView) && fromView != null;
        bool hasTo = game.TryGetView(to, out toView) && toView != null;

        GameObject marker = null;
        // When the target cell has no gem view, a marker prefab is placed at the cell's world
        // position instead.
        if (!hasTo && hintTargetMarkerPrefab != null)
        {
            Vector3 targetWorld = game.GetWorldPositionOfCell(to);
            marker = Instantiate(hintTargetMarkerPrefab, targetWorld, Quaternion.identity);
        }

        // Each pass starts the pulses without waiting for them, then waits one hintPulseDuration
        // if anything was pulsed. With 0.9 seconds that is about 2.7 seconds over three passes;
        // with nothing to pulse, the loop finishes at once.
        for (int i = 0; i < pulseCount; i++)
        {
            if (hasFrom)
            {
                pulsedSomething = true;
                StartCoroutine(fromView.Pulse(hintPulseDuration, hintPulseScale));
            }

            if (hasTo)
            {
                pulsedSomething = true;
                StartCoroutine(toView.Pulse(hintPulseDuration, hintPulseScale));
            }

            if (marker != null)
            {
                pulsedSomething = true;
            }

            if (pulsedSomething)
            {
                yield return new WaitForSeconds(hintPulseDuration);
            }
        }

        // The marker stays for hintMarkerDuration after the last pulse and is then destroyed.
        if (marker != null)
        {
            yield return new WaitForSeconds(hintMarkerDuration);
            if (marker != null)
            {
                Destroy(marker);
            }
        }

        if (hintButton != null)
        {
            hintButton.interactable = true;
        }
        _hintRunning = false;
    }

    /// <summary>
    /// Shows the shuffle notice fully opaque with the remaining charge count, holds it, fades the
    /// CanvasGroup alpha to zero over shuffleNoticeFade, then deactivates the panel.
    /// </summary>
    private IEnumerator ShowShuffleNotice()
    {
        if (shuffleNoticePanel == null)
        {
            yield break;
        }

        if (_shuffleNoticeGroup == null)
        {
            _shuffleNoticeGroup = shuffleNoticePanel.GetComponent<CanvasGroup>();
        }

        shuffleNoticePanel.SetActive(true);
        if (_shuffleNoticeGroup != null)
        {
            _shuffleNoticeGroup.alpha = 1f;
        }

        float t = 0f;
        // Keeps the fade length above zero, since it is used as a divisor below; the inspector
        // field itself is overwritten.
        if (shuffleNoticeFade <= 0.001f)
        {
            shuffleNoticeFade = 0.001f;
        }

        if (shuffleNoticeText != null && game != null)
        {
            shuffleNoticeText.text = string.Format("Cube Shuffled\n[{0}] Shuffles remaining", game.CoreCharges);
        }

        // Negative durations are clamped so the wait is never given a negative time.
        yield return new WaitForSeconds(Mathf.Max(0f, shuffleNoticeDuration));

        if (_shuffleNoticeGroup != null)
        {
            // Alpha falls linearly with scaled frame time. With a 0.5 second fade and 0.1 second
            // frames it steps 0.8, 0.6, 0.4, and so on. The final assignment pins it to exactly
            // zero after the loop.
            while (t < shuffleNoticeFade)
            {
                t += Time.deltaTime;
                float a = Mathf.Clamp01(1f - (t / shuffleNoticeFade));
                _shuffleNoticeGroup.alpha = a;
                yield return null;
            }
            _shuffleNoticeGroup.alpha = 0f;
        }

        // The panel is turned off even without a CanvasGroup, in which case it simply disappears
        // after the hold.
        shuffleNoticePanel.SetActive(false);
    }

    IEnumerator ShowWinPanelDelayed()
    {
        if (winPanelDelay > 0f)
        {
            yield return new WaitForSeconds(winPanelDelay);
        }

        winPanel.SetActive(true);
    }

    /// <summary>
    /// Time scale is reset first because it is global and carries over a scene load, so a restart
    /// from the pause menu would otherwise start frozen. HintRoutine's cleanup never runs once its
    /// coroutine is stopped, so the hint flag is cleared by hand.
    /// </summary>
    public void OnRestartClicked()
    {
        Time.timeScale = 1f;
        StopAllCoroutines();
        _hintRunning = false;

        SceneManager.LoadScene(SceneManager.GetActiveScene().buildIndex);
    }
    /// <summary>
    /// Same reset as restart, then loads the scene named in mainMenuSceneName, optionally clearing
    /// the runtime mode config first.
    /// </summary>
    public void OnMainMenuClicked()
    {
        Time.timeScale = 1f;
        StopAllCoroutines();
        _hintRunning = false;

        if (clearModeConfigOnMainMenu)
        {
            CubeGameRuntimeConfig.Clear();
        }

        SceneManager.LoadScene(mainMenuSceneName);
    }

    /// <summary>
    /// Pauses when the pause panel exists and is hidden. Without a panel, shouldPause is false, so
    /// this always unpauses.
    /// </summary>
    public void TogglePause()
    {
        bool shouldPause = pausePanel != null && !pausePanel.activeSelf;
        SetPaused(shouldPause);
    }

    public void SetPaused(bool paused)
    {
        if (pausePanel != null)
        {
            pausePanel.SetActive(paused);
        }

        // Be careful: Time.timeScale = 0 stops coroutines like WaitForSeconds.
        // If you still need timing-based effects while paused, set pauseWithTimeScale = false.
        if (pauseWithTimeScale)
        {
            Time.timeScale = paused ? 0f : 1f;
        }

        // Entering pause also ends chisel targeting, so the custom cursor does not stay up over
        // the pause menu.
        _timerPaused = paused;
        if (paused && _chiselTargeting)
        {
            CancelChiselTargeting();
        }
    }

    /// <summary>
    /// Labels the active face by its local normal. The four X and Y unit vectors are matched
    /// exactly; anything else falls to the sign of z, so a zero vector reads "-Z".
    /// </summary>
    void UpdateFaceLabel()
    {
        if (faceText == null || game == null)
        {
            return;
        }

        Vector3Int n = game.GetActiveFaceNormalLocal();
        string label = n == Vector3Int.right
            ? "+X"
            : (n == Vector3Int.left
                ? "-X"
                : (n == Vector3Int.up
                    ? "+Y"
                    : (n == Vector3Int.down
                        ? "-Y"
                        : (n.z > 0 ? "+Z" : "-Z"))));

        faceText.text = label;
    }

    /// <summary>
    /// Builds moves, time and score lines from the game's current values and writes them to the win
    /// or lose labels. Limits are shown only when the variant matches: moves limit in the Moves
    /// variant, time limit in the Timed variant.
    /// </summary>
    void PopulateEndgameStats(bool win)
    {
        if (game == null)
        {
            return;
        }

        int moves = game.Moves;
        int moveLimit = game.moveLimit;
        float time = game.ElapsedTime;
        float timeLimit = game.timeLimitSeconds;
        int score = game.Score;

        bool hasMoveLimit = game.variant == CubeVariantMode.Moves && moveLimit > 0;
        bool hasTimeLimit = game.variant == CubeVariantMode.Timed && timeLimit > 0f;

        string movesLine = hasMoveLimit
            ? string.Format("Moves: {0}/{1}", moves, moveLimit)
            : string.Format("Moves: {0}", moves);

        string timeLine = hasTimeLimit
            ? "Time: " + FormatTime(time) + " / " + FormatTime(timeLimit)
            : "Time: " + FormatTime(time);

        string scoreLine = string.Format("Score: {0}", score);

        if (win)
        {
            if (winMovesText != null)
            {
                winMovesText.text = movesLine;
            }
            if (winTimeText != null)
            {
                winTimeText.text = timeLine;
            }
            if (winScoreText != null)
            {
                winScoreText.text = scoreLine;
            }
        }
        else
        {
            if (loseMovesText != null)
            {
                loseMovesText.text = movesLine;
            }
            if (loseTimeText != null)
            {
                loseTimeText.text = timeLine;
            }
            if (loseScoreText != null)
            {
                loseScoreText.text = scoreLine;
            }
        }
    }

    /// <summary>
    /// Negative input is clamped to zero, and fractions are floored, so 125.9 gives "02:05".
    /// Minutes are not capped, so 6000 seconds gives "100:00".
    /// </summary>
    string FormatTime(float seconds)
    {
        int total = Mathf.Max(0, Mathf.FloorToInt(seconds));
        int minutes = total / 60;
        int secs = total % 60;
        return string.Format("{0:00}:{1:00}", minutes, secs);
    }

    /// <summary>
    /// Formats a whole record as three lines, with the same "--" rules as UpdateBestDisplays. A
    /// null record gives a single "Best: --" line.
    /// </summary>
    string FormatBest(BestRecord best)
    {
        if (best == null)
        {
            return "Best: --";
        }

        string moves = "--";
        if (best.bestMovesUsed > 0)
        {
            moves = best.moveLimit > 0
                ? string.Format("{0}/{1}", best.bestMovesUsed, best.moveLimit)
                : string.Format("{0}", best.bestMovesUsed);
        }

        string time = "--";
        if (best.bestTimeSeconds > 0f)
        {
            time = best.timeLimit > 0f
                ? FormatTime(best.bestTimeSeconds) + " / " + FormatTime(best.timeLimit)
                : FormatTime(best.bestTimeSeconds);
        }
        else if (best.timeLimit > 0f)
        {
            time = "-- / " + FormatTime(best.timeLimit);
        }

        string score = best.bestScore > 0 ? best.bestScore.ToString() : "--";

        return "Score: " + score + "\nMoves: " + moves + "\nTime: " + time;
    }

    /// <summary>
    /// Only a win writes a record. Both outcomes then refresh the best labels, so a lose panel
    /// still shows the stored bests.
    /// </summary>
    void UpdateBestsAfterRun(bool win)
    {
        if (game == null)
        {
            return;
        }

        var key = new ModeKey
        {
            useCore = game.useCore,
            gravity = game.gravityMode,
            variant = game.variant,
            difficulty = game.difficulty
        };

        if (win)
        {
            int movesUsed = game.Moves;
            // Leftovers use the game's limits whatever the variant. A move limit of 30 with 22
            // moves used gives 8 left; zero limits give zero leftovers, and overruns clamp to
            // zero.
            int movesLeft = game.moveLimit > 0 ? Mathf.Max(0, game.moveLimit - game.Moves) : 0;
            float timeUsed = game.ElapsedTime;
            float timeLeft = game.timeLimitSeconds > 0f
                ? Mathf.Max(0f, game.timeLimitSeconds - game.ElapsedTime)
                : 0f;

            PlayerBestsManager.UpdateBest(
                key,
                game.Score,
                movesUsed,
                movesLeft,
                timeUsed,
                timeLeft,
                game.moveLimit,
                game.timeLimitSeconds);
        }

        UpdateBestDisplays();
    }

    /// <summary>
    /// While targeting is active and the game is idle: right click or Escape cancels, and a left
    /// click or first-touch begin that is not over UI attempts a chisel. A busy game makes input
    /// wait without ending the mode.
    /// </summary>
    void HandleChiselTargetingInput()
    {
        if (!_chiselTargeting)
        {
            return;
        }

        if (game == null || game.IsBusy)
        {
            return;
        }

        if (Input.GetMouseButtonDown(1) || Input.GetKeyDown(KeyCode.Escape))
        {
            CancelChiselTargeting();
            return;
        }

        // Pointer id -1 is the mouse in Unity's event system; clicks that land on UI are ignored,
        // so HUD buttons can still be pressed during targeting.
        if (Input.GetMouseButtonDown(0) && (EventSystem.current == null || !EventSystem.current.IsPointerOverGameObject(-1)))
        {
            TryChiselFromScreenPoint(Input.mousePosition);
        }

        // Only the first touch is read, and only in its Began phase, so holding a finger down does
        // not repeat the chisel.
        if (Input.touchCount > 0)
        {
            Touch t = Input.GetTouch(0);
            if (EventSystem.current != null && EventSystem.current.IsPointerOverGameObject(t.fingerId))
            {
                return;
            }

            if (t.phase == TouchPhase.Began)
            {
                TryChiselFromScreenPoint(t.position);
            }
        }
    }

    /// <summary>
    /// Clears the mode and restores the default cursor; called on cancel input, pause, win, lose
    /// and after a successful chisel.
    /// </summary>
    void CancelChiselTargeting()
    {
        _chiselTargeting = false;
        ApplyChiselCursor(false);
    }

    /// <summary>
    /// Sets the chisel cursor, scaled if needed, or restores the system cursor. ForceSoftware makes
    /// Unity draw the cursor itself instead of handing it to the operating system.
    /// </summary>
    void ApplyChiselCursor(bool on)
    {
        if (on && chiselCursor != null)
        {
            var cursorTex = GetChiselCursorTexture();
            // With auto-centering on, the hotspot is put at x 0 and y equal to the texture height;
            // otherwise the inspector value is used.
            var hotspot = chiselCursorAutoCenter
                ? new Vector2(0f, cursorTex.height)
                : chiselCursorHotspot;
            Cursor.SetCursor(cursorTex, hotspot, CursorMode.ForceSoftware);
        }
        else
        {
            Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
        }
    }

    /// <summary>
    /// Returns the original texture at scale 1 or when it cannot be read. Otherwise it returns a
    /// resampled copy, built once and reused until OnDisable destroys it.
    /// </summary>
    Texture2D GetChiselCursorTexture()
    {
        if (chiselCursor == null)
        {
            return null;
        }

        if (Mathf.Approximately(chiselCursorScale, 1f))
        {
            return chiselCursor;
        }

        // GetPixelBilinear needs CPU-readable pixel data, so an unreadable texture falls back to
        // its original size.
        if (!chiselCursor.isReadable)
        {
            Debug.LogWarning("Chisel cursor texture is not readable; using unscaled texture. Enable Read/Write in import settings to allow scaling.");
            return chiselCursor;
        }

        if (_chiselCursorScaled != null)
        {
            return _chiselCursorScaled;
        }

        // Sizes are rounded and kept at least one pixel; a 64 by 64 texture at scale 0.5 becomes
        // 32 by 32.
        int targetWidth = Mathf.Max(1, Mathf.RoundToInt(chiselCursor.width * chiselCursorScale));
        int targetHeight = Mathf.Max(1, Mathf.RoundToInt(chiselCursor.height * chiselCursorScale));

        var src = chiselCursor;
        var dst = new Texture2D(targetWidth, targetHeight, src.format, false);
        var scaled = new Color[targetWidth * targetHeight];

        for (int y = 0; y < targetHeight; y++)
        {
            // Dividing by size minus one maps the first and last rows and columns exactly onto the
            // source edges; a single-pixel dimension samples at 0.
            float v = targetHeight == 1 ? 0f : (float)y / (targetHeight - 1);
            for (int x = 0; x < targetWidth; x++)
            {
                float u = targetWidth == 1 ? 0f : (float)x / (targetWidth - 1);
                scaled[y * targetWidth + x] = src.GetPixelBilinear(u, v);
            }
        }

        // The copy keeps the source format with no mipmaps; Apply uploads the new pixels to the
        // GPU.
        dst.SetPixels(scaled);
        dst.Apply();

        _chiselCursorScaled = dst;
        return _chiselCursorScaled;
    }

    /// <summary>
    /// Uses the game's gameplay camera, or the main camera when none is set. It casts a ray up to
    /// 1000 units and, when the ray hits a gem, asks the game to chisel that gem's cell.
    /// </summary>
    void TryChiselFromScreenPoint(Vector3 screenPos)
    {
        Camera cam = (game != null && game.gameplayCamera != null) ? game.gameplayCamera : Camera.main;

        if (cam == null)
        {
            return;
        }

        Ray ray = cam.ScreenPointToRay(screenPos);

        // GetComponentInParent lets a hit on a gem's child collider still resolve to its GemView.
        if (Physics.Raycast(ray, out RaycastHit hit, 1000f))
        {
            var gv = hit.collider != null ? hit.collider.GetComponentInParent<GemView>() : null;
            if (gv != null)
            {
                // Targeting ends only when the chisel succeeds; a miss or a refused cell leaves
                // the mode active for another try.
                if (game.TryChiselSpecificCell(gv.Cell))
                {
                    CancelChiselTargeting();
                }
            }
        }
    }
}
