/*
 * Subscribes to a CubeGameManager's events and adds each one to two ModeStats: the lifetime totals
 * and the stats for the current mode, which is chosen from the game's current settings. Values the
 * game reports as running totals (moves, matches, timer, core charges) are turned into increments
 * by comparing them with the last value seen, seeded when attaching. Stats load from JSON in
 * Awake, and with saveOnChange most handlers rewrite the whole file. Attaching is retried from
 * Update until a game manager is found, and each successful attach counts as a started run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class PlayerStatsManager : MonoBehaviour
{
    /// <summary>
    /// May start empty; TryAttach fills it by searching the scene when autoFindGameManager is on.
    /// </summary>
    [SerializeField] private CubeGameManager game;

    [SerializeField] private string fileName = "player_stats.json";
    /// <summary>
    /// When false, counts stay in memory until Save or ResetStats is called.
    /// </summary>
    [SerializeField] private bool saveOnChange = true;

    /// <summary>
    /// Also controls whether Update keeps retrying the attach.
    /// </summary>
    [SerializeField] private bool autoFindGameManager = true;


    private StatsData _data;

    // “edge detector” state
    private int _lastMoves;
    private int _lastMatches;
    private float _lastTime;
    private int _lastCharges;
    /// <summary>
    /// Prevents subscribing twice; cleared in OnDisable, so re-enabling subscribes again and counts
    /// another started run.
    /// </summary>
    private bool _subscribed;
    /// <summary>
    /// True from attach until the first win or loss, so runsFinished rises once per run.
    /// </summary>
    private bool _runActive = false;
    private string SavePath => Path.Combine(Application.persistentDataPath, fileName);

    private void Awake()
    {
        // Must run before OnEnable's TryAttach, which increments counters in _data.
        Load();
    }

    private void OnEnable()
    {
        TryAttach();
    }

    private void OnDisable()
    {
        // Nothing was added if the attach never succeeded.
        if (!_subscribed || game == null) return;

        game.OnMovesChanged -= HandleMovesChanged;
        game.OnMatchesMadeChanged -= HandleMatchesChanged;
        game.OnShuffled -= HandleShuffled;
        game.OnWin -= HandleWin;
        game.OnLose -= HandleLose;
        game.OnTimerChanged -= HandleTimer;
        game.OnGemsCleared -= HandleGemsCleared;

        game.OnHintUsed -= HandleHintUsed;
        game.OnAutoClearRemainders -= HandleAutoClear;
        game.OnDeadlockDetected -= HandleDeadlock;
        game.OnChiselUsed -= HandleChiselUsed;
        game.OnCoreChargesChanged -= HandleChargesChanged;
        game.OnChallengeCompleted -= HandleChallengeCompleted;

        game.OnMatchesByType -= HandleMatchesByType;
        game.OnMoveCleared -= HandleMoveCleared;


        _subscribed = false;
    }

    private void Update()
    {
        // If you created CubeGameManager at runtime, OnEnable may run before it exists.
        // This makes it resilient.
        if (!_subscribed && autoFindGameManager)
            TryAttach();
    }

    private void HandleMovesChanged(int moves)
    {
        // A drop in the counter, such as a reset to 0, gives a delta of 0 but still reseeds the
        // last value. Example: last 14, event 0, nothing counted; then event 1 counts 1.
        int delta = Mathf.Max(0, moves - _lastMoves);
        _lastMoves = moves;
        if (delta == 0) return;

        _data.lifetime.totalMoves += delta;

        var mode = CurrentMode();
        mode.totalMoves += delta;

        SaveIfNeeded();
    }

    private void TryAttach()
    {
        // Runs a scene search every frame from Update while no manager is found.
        if (game == null && autoFindGameManager)
            game = UnityEngine.Object.FindObjectOfType<CubeGameManager>();

        if (game == null || _subscribed) return;

        // Subscribe
        game.OnMovesChanged += HandleMovesChanged;
        game.OnMatchesMadeChanged += HandleMatchesChanged;
        game.OnShuffled += HandleShuffled;
        game.OnWin += HandleWin;
        game.OnLose += HandleLose;
        game.OnTimerChanged += HandleTimer;
        game.OnGemsCleared += HandleGemsCleared;

        game.OnHintUsed += HandleHintUsed;
        game.OnAutoClearRemainders += HandleAutoClear;
        game.OnDeadlockDetected += HandleDeadlock;
        game.OnChiselUsed += HandleChiselUsed;
        game.OnCoreChargesChanged += HandleChargesChanged;
        game.OnChallengeCompleted += HandleChallengeCompleted;

        game.OnMatchesByType += HandleMatchesByType;
        game.OnMoveCleared += HandleMoveCleared;


        // Seed edge detection from current game state
        _lastMoves = game.Moves;
        _lastMatches = game.MatchesMade;
        _lastTime = game.ElapsedTime;
        _lastCharges = game.CoreCharges;

        // A run counts as started when it attaches, so abandoned runs are counted too
        _data.lifetime.runsStarted++;
        CurrentMode().runsStarted++;
        SaveIfNeeded();

        _runActive = true;
        _subscribed = true;
    }

    private void HandleMatchesChanged(int matches)
    {
        int delta = Mathf.Max(0, matches - _lastMatches);
        _lastMatches = matches;
        if (delta == 0) return;

        _data.lifetime.totalMatches += delta;
        CurrentMode().totalMatches += delta;

        // A match marks a run active again, so after a win or loss the next run's finish is
        // counted without a fresh attach.
        _runActive = true;
        SaveIfNeeded();
    }

    private void HandleTimer(float time)
    {
        float delta = Mathf.Max(0f, time - _lastTime);
        _lastTime = time;
        // Time is accumulated without saving; it reaches the file with the next save triggered by
        // another event.
        if (delta <= 0f) return;

        _data.lifetime.totalTimeSeconds += delta;
        CurrentMode().totalTimeSeconds += delta;
    }

    private void HandleShuffled()
    {
        _data.lifetime.totalShuffles++;
        CurrentMode().totalShuffles++;
        SaveIfNeeded();
    }

    private void HandleHintUsed()
    {
        _data.lifetime.hintsUsed++;
        CurrentMode().hintsUsed++;
        SaveIfNeeded();
    }

    private void HandleAutoClear()
    {
        _data.lifetime.autoClears++;
        CurrentMode().autoClears++;
        SaveIfNeeded();
    }

    private void HandleDeadlock()
    {
        _data.lifetime.deadlocks++;
        CurrentMode().deadlocks++;
        SaveIfNeeded();
    }

    private void HandleChiselUsed()
    {
        _data.lifetime.chiselsUsed++;
        CurrentMode().chiselsUsed++;

        // Each chisel use counts as exactly one gem chiseled.
        _data.lifetime.totalGemsChiseled++;
        CurrentMode().totalGemsChiseled++;

        SaveIfNeeded();
    }

    private void HandleChargesChanged(int charges)
    {
        // Signed difference: gains and spending are totalled separately. Example: last 3, event 1,
        // so spent rises by 2.
        int delta = charges - _lastCharges;
        _lastCharges = charges;
        if (delta == 0) return;

        if (delta > 0)
        {
            _data.lifetime.coreChargesGained += delta;
            CurrentMode().coreChargesGained += delta;
        }
        else
        {
            int spent = -delta;
            _data.lifetime.coreChargesSpent += spent;
            CurrentMode().coreChargesSpent += spent;
        }

        SaveIfNeeded();
    }

    private void HandleChallengeCompleted()
    {
        _data.lifetime.challengesCompleted++;
        CurrentMode().challengesCompleted++;
        SaveIfNeeded();
    }

    private void HandleWin()
    {
        // Resolve; if a core exists (only if useCore==true)
        if (game != null && game.useCore)
        {
            _data.lifetime.coresCleared++;
            CurrentMode().coresCleared++;
        }

        if (_runActive)
        {
            _data.lifetime.runsFinished++;
            CurrentMode().runsFinished++;
            _runActive = false;
        }

        // Wins and streaks update even when no run is marked active.
        _data.lifetime.wins++;
        _data.lifetime.currentWinStreak++;
        _data.lifetime.currentLossStreak = 0;

        if (_data.lifetime.currentWinStreak > _data.lifetime.bestWinStreak)
            _data.lifetime.bestWinStreak = _data.lifetime.currentWinStreak;

        // per-mode
        CurrentMode().wins++;
        CurrentMode().currentWinStreak++;
        CurrentMode().currentLossStreak = 0;

        if (CurrentMode().currentWinStreak > CurrentMode().bestWinStreak)
            CurrentMode().bestWinStreak = CurrentMode().currentWinStreak;

        SaveIfNeeded();
    }

    private void HandleLose()
    {
        _data.lifetime.losses++;

        if (_runActive)
        {
            _data.lifetime.runsFinished++;
            CurrentMode().runsFinished++;
            _runActive = false;
        }

        _data.lifetime.currentLossStreak++;
        _data.lifetime.currentWinStreak = 0;

        if (_data.lifetime.currentLossStreak > _data.lifetime.bestLossStreak)
            _data.lifetime.bestLossStreak = _data.lifetime.currentLossStreak;

        CurrentMode().losses++;
        CurrentMode().currentLossStreak++;
        CurrentMode().currentWinStreak = 0;

        if (CurrentMode().currentLossStreak > CurrentMode().bestLossStreak)
            CurrentMode().bestLossStreak = CurrentMode().currentLossStreak;

        SaveIfNeeded();
    }

    private void HandleGemsCleared(Dictionary<GemType, int> byType, int total)
    {
        // The total comes from the argument, not from summing byType.
        _data.lifetime.totalGemsCleared += total;
        CurrentMode().totalGemsCleared += total;

        if (byType != null)
        {
            foreach (var kvp in byType)
            {
                string k = kvp.Key.ToString();
                int v = kvp.Value;

                AddToMap(_data.lifetime.gemsByType, k, v);
                AddToMap(CurrentMode().gemsByType, k, v);
            }
        }

        SaveIfNeeded();
    }

    private void HandleMatchesByType(Dictionary<GemType, int> byType)
    {
        if (byType == null) return;

        foreach (var kvp in byType)
        {
            string k = kvp.Key.ToString();
            int v = kvp.Value;

            AddToMap(_data.lifetime.matchesByType, k, v);
            AddToMap(CurrentMode().matchesByType, k, v);
        }

        SaveIfNeeded();
    }

    private void HandleMoveCleared(bool cleared)
    {
        // Counts consecutive moves that cleared gems; any move that cleared nothing resets the
        // current streak in both the lifetime and mode stats.
        if (cleared)
        {
            // Lifetime clearing streak
            _data.lifetime.currentClearingStreak++;
            CurrentMode().currentClearingStreak++;

            if (_data.lifetime.currentClearingStreak > _data.lifetime.bestClearingStreak)
                _data.lifetime.bestClearingStreak = _data.lifetime.currentClearingStreak;

            if (CurrentMode().currentClearingStreak > CurrentMode().bestClearingStreak)
                CurrentMode().bestClearingStreak = CurrentMode().currentClearingStreak;
        }
        else
        {
            // Reset streaks
            _data.lifetime.currentClearingStreak = 0;
            CurrentMode().currentClearingStreak = 0;
        }

        SaveIfNeeded();
    }

    public void ResetStats()
    {
        // Replaces all lifetime and mode stats; the last-seen totals are kept, so later events
        // keep counting from the game's current values.
        _data = new StatsData();
        // mode stats are reset too by recreating StatsData
        Save();
    }

    /// <summary>
    /// Linear search by key: reads the matching pair, adds to its value and writes it back to the
    /// list; a new key is appended with the given value.
    /// </summary>
    private void AddToMap(List<StringIntPair> list, string key, int val)
    {
        for (int i = 0; i < list.Count; i++)
        {
            if (list[i].key == key)
            {
                var p = list[i];
                p.value += val;
                list[i] = p;
                return;
            }
        }
        list.Add(new StringIntPair { key = key, value = val });
    }

    private ModeStats CurrentMode()
    {
        // With no game, per-mode updates go to the lifetime stats.
        if (game == null)
            return _data.lifetime; // fallback; should not happen during play

        var key = new ModeKey
        {
            useCore = game.useCore,
            gravity = game.gravityMode,
            variant = game.variant,
            difficulty = game.difficulty
        };

        // Uses the same key format as the best-record store.
        string id = key.ToString();

        // The first entry whose key matches is returned.
        for (int i = 0; i < _data.modeEntries.Count; i++)
        {
            if (_data.modeEntries[i].key == id)
                return _data.modeEntries[i].stats;
        }

        var newStats = new ModeStats();
        _data.modeEntries.Add(new ModeEntry { key = id, stats = newStats });
        return _data.modeEntries[_data.modeEntries.Count - 1].stats;
    }

    private void Load()
    {
        _data = new StatsData();

        // A missing file leaves the fresh, empty StatsData.
        if (!File.Exists(SavePath)) return;

        try
        {
            string json = File.ReadAllText(SavePath);
            _data = JsonUtility.FromJson<StatsData>(json);
            if (_data == null) _data = new StatsData();
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[PlayerStats] Load failed: {e.Message}");
            // On a read or parse failure, stats start empty, and the next save overwrites the
            // file.
            _data = new StatsData();
        }
    }

    private void SaveIfNeeded()
    {
        if (!saveOnChange) return;
        Save();
    }

    /// <summary>
    /// Writes whatever the saveOnChange setting is.
    /// </summary>
    public void Save()
    {
        try
        {
            string json = JsonUtility.ToJson(_data, prettyPrint: true);
            File.WriteAllText(SavePath, json);
        }
        catch (Exception e)
        {
            Debug.LogWarning($"[PlayerStats] Save failed: {e.Message}");
        }
    }
}
