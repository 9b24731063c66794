/*
 * Checks the HUD, challenge rows, personal bests, lifetime and per-mode stats and the stats
 * screen, each test on a fresh engine and data folder from Host. Games start by menu entry, boards
 * are laid and moves made through Host, and the HUD's texts, panels, buttons and cursor are read
 * back. Stats are checked by parsing player_stats.json, so each check sees the last save; bests go
 * through PlayerBestsManager, also across a restart that keeps the folder.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// HUD, personal bests, lifetime stats, the stats screen and challenge rows (J9, J18, J19, J20, J23).
public class HudTests
{
    static GameHUDController Hud => Host.Scene.hud;

    static void NoChallenges(CubeGameManager game) => Host.Set(game, "_activeChallenges", new List<GameChallenge>());

    /// <summary>
    /// Seeded Random(0) over 100 picks is repeatable; Single fails unless exactly one challenge
    /// bears the title.
    /// </summary>
    static GameChallenge Challenge(string title) =>
        new CoreChallengeSystem(7, false).PickRandomChallenges(new System.Random(0), 100).Single(c => c.Title == title);

    /// <summary>
    /// Only three reds, on the back layer at x = 0, 1, 3 of row y = 0: moving (3,0,6) left clears
    /// them and empties the board.
    /// </summary>
    static GemType? ThreeRedsBack(int x, int y, int z) =>
        y == 0 && z == 6 && (x == 0 || x == 1 || x == 3) ? GemType.Red : (GemType?)null;

    /// <summary>
    /// Pattern with reds at x = 0, 1, 3, 4 of row y = 0 and at (2,1,0): moving that one down makes
    /// a run of five.
    /// </summary>
    static GemType? RunOfFive(int x, int y, int z) =>
        y == 0 && z == 0 && (x == 0 || x == 1 || x == 3 || x == 4) || (x, y, z) == (2, 1, 0) ? GemType.Red : Host.Pattern(x, y, z);

    static string StatsFile => Path.Combine(Application.persistentDataPath, "player_stats.json");

    /// <summary>
    /// Reads the file anew on each call, so it reflects the latest save.
    /// </summary>
    static StatsData SavedStats() => JsonUtility.FromJson<StatsData>(File.ReadAllText(StatsFile));

    [Fact]
    public void Hud_TextsFollowTheGameAndPauseStopsTheTimer()
    {
        var game = Host.StartGame("Start_Coreless_Drop_Moves");
        // A coreless 7-board starts with all 343 cells filled, moves shown against 60, and the -Z
        // face active.
        Assert.Equal("0/60\nMoves Made", Hud.movesText.text);
        Assert.Equal("343\nCubes Remaining", Hud.remainingText.text);
        Assert.Equal("-Z", Hud.faceText.text);

        NoChallenges(game);
        Host.Lay(game, Host.RedsApart);
        Host.Move(game, new Vector3Int(3, 0, 0), -1, 0);
        // The run of three scores 30 and leaves 343 − 3 = 340; charges stay 0.
        Assert.Equal("30\nScore", Hud.scoreText.text);
        Assert.Equal("1/60\nMoves Made", Hud.movesText.text);
        Assert.Equal("1\nMatches Made", Hud.matchesText.text);
        Assert.Equal("340\nCubes Remaining", Hud.remainingText.text);
        Assert.Equal("0\nCore Charges", Hud.coreChargesText.text);

        game = Host.StartGame("Start_Core_Drop_Timed");
        Host.Frames(2f);
        Assert.InRange(game.ElapsedTime, 2f, 2.2f);
        Assert.Equal("04:57\nTime", Hud.timerText.text);                    // counting down from 05:00
        Host.Click(Hud.pauseButton);
        Assert.True(Hud.pausePanel.activeSelf);
        // Pausing sets timeScale to 0: sixty frames change neither ElapsedTime nor the timer, and
        // a second after resuming it reads 04:56.
        Assert.Equal(0f, Time.timeScale);
        float elapsed = game.ElapsedTime;
        for (int i = 0; i < 60; i++) Host.Frame();
        Assert.Equal(elapsed, game.ElapsedTime);
        Assert.Equal("04:57\nTime", Hud.timerText.text);
        Host.Click(Hud.pauseButton);
        Host.Frames(1f);
        Assert.Equal("04:56\nTime", Hud.timerText.text);
    }

    [Fact]
    public void Hud_ChallengeLinesAndChallengeRowsShowCompletion()
    {
        var game = Host.StartGame();
        var five = Challenge("Make a 5+ match once");
        var red = Challenge("Clear 12 Red");
        Host.Set(game, "_activeChallenges", new List<GameChallenge> { five, red });
        var rows = Host.Scene.challengeRows;
        // Two challenges fill two rows: progress dimmed with alpha #AA, the incomplete material,
        // an off and non-interactable toggle; the third row is blank.
        rows.BindChallenges(game.ActiveChallenges);
        var row = Host.Get<ChallengeRowUI.Row[]>(rows, "rows");
        Assert.Equal("Make a 5+ match once  <alpha=#AA>0/1</alpha>", row[0].label.text);
        Assert.Same(row[0].incompleteMaterial, row[0].label.fontSharedMaterial);
        Assert.False(row[0].toggle.isOn);
        Assert.False(row[0].toggle.interactable);
        Assert.Equal("", row[2].label.text);

        Host.Lay(game, RunOfFive);
        Host.Move(game, new Vector3Int(2, 1, 0), 0, -1);
        // The run of five completes the first challenge and counts 5 of the 12 reds for the
        // second.
        rows.RefreshStyles();

        Assert.True(row[0].toggle.isOn);
        Assert.Same(row[0].completeMaterial, row[0].label.fontSharedMaterial);
        Assert.True(row[0].label.fontStyle.HasFlag(FontStyles.Strikethrough));
        Assert.Equal("Clear 12 Red  <alpha=#AA>5/12</alpha>", row[1].label.text);
        Assert.False(row[1].label.fontStyle.HasFlag(FontStyles.Strikethrough));

        // HUD lines read "title: p/t"; a complete one gets strikethrough, challengeCompleteColor,
        // the complete glow and an on toggle, an unfinished one glow 0, and the unused third line
        // stays empty.
        Assert.Equal("Make a 5+ match once: 1/1", Hud.challengeText1.text);
        Assert.True(Hud.challengeText1.fontStyle.HasFlag(FontStyles.Strikethrough));
        Assert.Equal(Hud.challengeCompleteColor, Hud.challengeText1.color);
        Assert.Equal(Hud.challengeCompleteGlowPower, Hud.challengeText1.fontMaterial.GetFloat(ShaderUtilities.ID_GlowPower));
        Assert.True(Hud.challengeToggle1.isOn);
        Assert.Equal("Clear 12 Red: 5/12", Hud.challengeText2.text);
        Assert.False(Hud.challengeText2.fontStyle.HasFlag(FontStyles.Strikethrough));
        Assert.Equal(0f, Hud.challengeText2.fontMaterial.GetFloat(ShaderUtilities.ID_GlowPower));
        Assert.False(Hud.challengeToggle2.isOn);
        Assert.Equal("", Hud.challengeText3.text);
    }

    [Fact]
    public void Hud_ShuffleAndChiselButtonsAndChiselTargeting()
    {
        var game = Host.StartGame();
        Host.Frames(0.2f);
        Host.Frame();
        // With no charges both buttons are disabled, yet the chisel button stays shown.
        Assert.False(Hud.shuffleButton.interactable);
        Assert.False(Hud.endgameChiselButton.interactable);
        Assert.True(Hud.endgameChiselButton.gameObject.activeSelf);

        NoChallenges(game);
        Host.Lay(game, RunOfFive);
        Host.Move(game, new Vector3Int(2, 1, 0), 0, -1);                  // a run of five: one charge
        Host.Frame();
        // The run of five grants one charge, which enables both buttons after a frame.
        Assert.True(Hud.shuffleButton.interactable);
        Assert.True(Hud.endgameChiselButton.interactable);

        // Arming the chisel sets its cursor with the hotspot at (0,32); a right mouse press
        // cancels and clears it.
        Host.Click(Hud.endgameChiselButton);
        Assert.Same(Hud.chiselCursor, Cursor.currentTexture);
        Assert.Equal(new Vector2(0f, 32f), Cursor.currentHotspot);
        Input.SetMouseButton(1, true);                                      // right-click cancels
        Host.Frame();
        Input.SetMouseButton(1, false);
        Assert.Null(Cursor.currentTexture);

        // At scale 0.5 the cursor is a resized copy 16 wide; Escape also cancels, and cancelling
        // spends no charge.
        Hud.chiselCursorScale = 0.5f;
        Host.Click(Hud.endgameChiselButton);
        Assert.Equal(16, Cursor.currentTexture.width);                      // a scaled copy
        Input.SetKey(KeyCode.Escape, true);
        Host.Frame();
        Input.SetKey(KeyCode.Escape, false);
        Assert.Null(Cursor.currentTexture);
        Assert.Equal(1, game.CoreCharges);

        // Clicking the gem's screen point chisels (6,6,0), spends the charge and resets the
        // cursor; a frame later both buttons are disabled.
        Host.Click(Hud.endgameChiselButton);
        Host.ClickAt(Host.ScreenOf(game, new Vector3Int(6, 6, 0)));          // click a gem: chiselled
        Host.Settle(game);
        Assert.Null(Host.Cell(game, 6, 6, 0));
        Assert.Equal(0, game.CoreCharges);
        Assert.Null(Cursor.currentTexture);
        Host.Frame();
        Assert.False(Hud.endgameChiselButton.interactable);
        Assert.False(Hud.shuffleButton.interactable);
    }

    [Fact]
    public void Hud_DeadlockNoticeShuffleNoticeAndLosePanel()
    {
        var game = Host.StartGame("Start_Coreless_Drop_Moves");
        NoChallenges(game);
        game.requireMatchForMove = true;
        // Reds plus blues at x = 0, 3, 6 of row 4: once the reds clear, the spaced blues with
        // requireMatchForMove leave no allowed move.
        Host.Lay(game, (x, y, z) => ThreeRedsBack(x, y, z) ?? (y == 4 && z == 6 && x % 3 == 0 ? GemType.Blue : (GemType?)null));
        Host.Move(game, new Vector3Int(3, 0, 6), -1, 0);                   // clears the reds; the blues can't match
        Assert.True(Hud.deadlockPanel.activeSelf);

        // Two charges and a frame enable the shuffle; shuffling hides the deadlock panel and the
        // notice reports the one charge left.
        typeof(CubeGameManager).GetProperty("CoreCharges").SetValue(game, 2);
        Host.Frame();
        Host.Click(Hud.shuffleButton);
        Host.Settle(game);
        Assert.False(Hud.deadlockPanel.activeSelf);
        Assert.True(Hud.shuffleNoticePanel.activeSelf);
        Assert.Equal("Cube Shuffled\n[1] Shuffles remaining", Hud.shuffleNoticeText.text);
        var group = Hud.shuffleNoticePanel.GetComponent<CanvasGroup>();
        // At 3.2 s the notice is still fading, alpha strictly between 0 and 1; by 3.7 s it is
        // hidden.
        Host.Frames(3.2f);
        Assert.InRange(group.alpha, 0.01f, 0.99f);
        Host.Frames(0.5f);
        Assert.False(Hud.shuffleNoticePanel.activeSelf);

        // The red move was move 1 and the shuffle counted none, so with a limit of 2 the next move
        // ends the run in a loss.
        Host.Lay(game, (x, y, z) => z == 6 && y == 0 && x < 2 || z == 6 && y == 4 && x % 3 == 0 ? GemType.Blue : (GemType?)null);
        game.requireMatchForMove = false;
        game.moveLimit = 2;
        Host.Move(game, new Vector3Int(0, 4, 6), 0, 1);
        Assert.True(Hud.deadlockPanel.activeSelf);
        Assert.Equal("Moves: 2/2", Hud.loseMovesText.text);
        // Score 30 comes from the red run earlier in this game.
        Assert.Equal("Score: 30", Hud.loseScoreText.text);
        Assert.Equal("Best Score: --", Hud.bestLoseScoreText.text);         // a loss sets no best
    }

    [Fact]
    public void Hud_WinShowsItsPanelAfterTheDelayWithEndStatsAndBests()
    {
        var game = Host.StartGame("Start_Core_Drop_Casual");
        NoChallenges(game);
        Host.Lay(game, ThreeRedsBack);
        float wonAt = -1f;
        game.OnWin += () => wonAt = Time.time;
        Host.Move(game, new Vector3Int(3, 0, 6), -1, 0);
        // End texts and bests are set as the win happens, before the panel: one move, 30 points, a
        // time under ten seconds.
        Assert.Equal("Moves: 1", Hud.winMovesText.text);
        Assert.Equal("Score: 30", Hud.winScoreText.text);
        Assert.StartsWith("Time: 00:0", Hud.winTimeText.text);
        Assert.Equal("Best Score: 30", Hud.bestHudScoreText.text);
        Assert.Equal("Best Moves: 1", Hud.bestWinMovesText.text);
        Assert.Equal("Best Time: 00:00", Hud.bestWinTimeText.text);

        // The panel appears winPanelDelay after OnWin, within a 0.1 s allowance.
        Assert.True(Host.RunUntil(() => Hud.winPanel.activeSelf, 5f));
        Assert.InRange(Time.time - wonAt, Hud.winPanelDelay, Hud.winPanelDelay + 0.1f);
    }

    [Fact]
    public void Hud_RestartKeepsTheModeAndMainMenuClearsIt()
    {
        var game = Host.StartGame("Start_Coreless_Global_Moves");
        // Restarting while paused gives a new manager, destroys the old one, resets timeScale to 1
        // and keeps the mode: 60 moves, global settling.
        Hud.SetPaused(true);
        Host.Click(Hud.restartButton);
        Host.Frame();
        Host.Frame();
        Assert.NotSame(game, Host.Scene.game);
        Assert.True(game == null);
        Assert.Equal(1f, Time.timeScale);
        Assert.Equal(60, Host.Scene.game.moveLimit);
        Assert.Equal(CubeGameManager.GravityMode.GlobalSettle, Host.Scene.game.gravityMode);

        // With this flag set, going to the menu leaves no runtime config.
        Hud.clearModeConfigOnMainMenu = true;
        Host.Click(Hud.mainMenuButton);
        Host.Frame();
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(CubeGameRuntimeConfig.HasConfig);
    }

    /// <summary>
    /// Bests are stored per key; these keys differ only in variant.
    /// </summary>
    static ModeKey Key(CubeVariantMode variant) => new ModeKey
    {
        useCore = true, gravity = CubeGameManager.GravityMode.DropOnly, variant = variant, difficulty = CubeDifficulty.Easy
    };

    [Fact]
    public void Bests_EachFieldKeepsItsBetterValueAndSurvivesARestart()
    {
        Host.StartMenu();
        var moves = Key(CubeVariantMode.Moves);
        Assert.Null(PlayerBestsManager.GetBest(moves));

        // UpdateBest takes score, moves used, moves left, time taken, time left, move limit and
        // time limit, keeping each field's better value on its own. Traced: (100, 40, 20, 90) then
        // (80, 30, 30, 120) gives (100, 30, 30, 90); adding (150, 50, 10, 60) gives (150, 30, 30,
        // 60).
        PlayerBestsManager.UpdateBest(moves, 100, 40, 20, 90f, 0f, 60, 0f);
        var best = PlayerBestsManager.UpdateBest(moves, 80, 30, 30, 120f, 0f, 60, 0f);
        Assert.Equal((100, 30, 30, 90f), (best.bestScore, best.bestMovesUsed, best.bestMovesRemaining, best.bestTimeSeconds));
        best = PlayerBestsManager.UpdateBest(moves, 150, 50, 10, 60f, 0f, 60, 0f);
        Assert.Equal((150, 30, 30, 60f), (best.bestScore, best.bestMovesUsed, best.bestMovesRemaining, best.bestTimeSeconds));

        var timed = Key(CubeVariantMode.Timed);
        // Time taken keeps the lower 80, time left the higher 200.
        best = PlayerBestsManager.UpdateBest(timed, 10, 5, 0, 100f, 200f, 0, 300f);
        best = PlayerBestsManager.UpdateBest(timed, 10, 5, 7, 80f, 150f, 0, 300f);
        Assert.Equal(0, best.bestMovesRemaining);                            // no move limit: moves left not kept
        Assert.Equal((80f, 200f, 300f), (best.bestTimeSeconds, best.bestTimeRemaining, best.timeLimit));

        // The cleared static cache forces GetBest to read the file: the moves key comes back
        // whole, the never-set Casual key is absent.
        Host.StartMenu(keepData: true);                                       // a restart reads the file
        best = PlayerBestsManager.GetBest(moves);
        Assert.Equal((150, 30, 30, 60f, 60), (best.bestScore, best.bestMovesUsed, best.bestMovesRemaining, best.bestTimeSeconds, best.moveLimit));
        Assert.Null(PlayerBestsManager.GetBest(Key(CubeVariantMode.Casual)));
    }

    [Fact]
    public void Stats_CountTheGamesEventsLifetimeAndPerModeWithStreaks()
    {
        var game = Host.StartGame("Start_Coreless_Drop_Moves");
        NoChallenges(game);
        Host.Lay(game, Host.RedsApart);
        // Move 1 clears nothing; the streak challenge has seen two clearing moves, so move 2,
        // clearing three reds, completes it; move 3 clears nothing and hits the limit of 3.
        Host.Move(game, new Vector3Int(4, 4, 0), -1, 0);
        var streak = Challenge("Make 3 clearing moves in a row");
        streak.OnMoveFinished(true);
        streak.OnMoveFinished(true);
        Host.Set(game, "_activeChallenges", new List<GameChallenge> { streak });
        Host.Move(game, new Vector3Int(3, 0, 0), -1, 0);                    // clears, and completes the streak as the move finishes
        game.moveLimit = 3;
        Host.Move(game, new Vector3Int(4, 4, 0), -1, 0);                    // no clear, and the run is lost
        Host.Click(Hud.hintButton);

        var s = SavedStats();
        var l = s.lifetime;
        // Three moves, one match of three red gems, one hint; the clearing streak peaked at 1 and
        // the last move broke it.
        Assert.Equal((3L, 1L, 3L, 1L), (l.totalMoves, l.totalMatches, l.totalGemsCleared, l.hintsUsed));
        Assert.Equal(new[] { ("Red", 3) }, l.gemsByType.Select(p => (p.key, p.value)));
        Assert.Equal(new[] { ("Red", 3) }, l.matchesByType.Select(p => (p.key, p.value)));
        Assert.Equal((1L, 0L), (l.bestClearingStreak, l.currentClearingStreak));
        Assert.Equal((1L, 0L, 1L, 1L), (l.losses, l.wins, l.currentLossStreak, l.runsStarted));
        Assert.Equal((1L, 1L), (l.challengesCompleted, s.modeEntries.Single().stats.challengesCompleted));

        Host.Click(Hud.mainMenuButton);
        Host.Frame();
        Host.Click(Host.Menu.modeButtons["Start_Core_Drop_Casual"]);
        Host.Frame();
        Host.Frame();
        game = Host.Scene.game;
        Assert.Equal(2L, SavedStats().lifetime.runsStarted);                // counted as it starts, before it ends
        NoChallenges(game);
        Host.Lay(game, ThreeRedsBack);
        Host.Move(game, new Vector3Int(3, 0, 6), -1, 0);

        s = SavedStats();
        l = s.lifetime;
        // The win ends the loss streak, kept as best at 1, and starts a win streak; totals add one
        // move, three gems and a core.
        Assert.Equal((1L, 1L, 1L, 0L, 1L, 2L), (l.wins, l.losses, l.currentWinStreak, l.currentLossStreak, l.bestLossStreak, l.runsStarted));
        Assert.Equal((4L, 6L, 1L), (l.totalMoves, l.totalGemsCleared, l.coresCleared));
        Assert.Equal(2, s.modeEntries.Count);
        // Keys join core, gravity, variant and difficulty; these menu entries give Normal, and
        // each mode keeps only its own run.
        var coreless = s.modeEntries.Single(e => e.key == "Coreless_DropOnly_Moves_Normal").stats;
        var core = s.modeEntries.Single(e => e.key == "Core_DropOnly_Casual_Normal").stats;
        Assert.Equal((3L, 1L, 0L, 0L), (coreless.totalMoves, coreless.losses, coreless.wins, coreless.coresCleared));
        Assert.Equal((1L, 0L, 1L, 1L), (core.totalMoves, core.losses, core.wins, core.coresCleared));

        // ResetStats saves an empty record: no wins, no mode entries.
        Host.Scene.stats.ResetStats();
        Assert.Equal(0L, SavedStats().lifetime.wins);
        Assert.Empty(SavedStats().modeEntries);
    }

    [Fact]
    public void StatsScreen_ShowsTheFileZerosForABrokenOneAndResets()
    {
        var menu = Host.StartMenu();
        var data = new StatsData();
        // 3725 s is 1 h 2 min 5 s, shown 01:02:05; at 125 s, under an hour, the hours are dropped:
        // 02:05.
        data.lifetime.totalTimeSeconds = 3725f;
        data.lifetime.runsStarted = 4;
        data.lifetime.wins = 3;
        data.lifetime.bestClearingStreak = 6;
        data.lifetime.gemsByType.Add(new StringIntPair { key = "Red", value = 5 });
        data.lifetime.gemsByType.Add(new StringIntPair { key = "Orange", value = 2 });
        File.WriteAllText(StatsFile, JsonUtility.ToJson(data, true));
        var d = menu.statsDisplay;

        Host.Click(menu.statsButton);
        Assert.Equal("Total Played Time: 01:02:05", d.totalTimeText.text);
        Assert.Equal("Games Played: 4", d.runsText.text);
        Assert.Equal("Wins: 3", d.winsText.text);
        Assert.Equal("Longest Match Streak: 6", d.bestStreakText.text);
        Assert.Equal("Red Gems Cleared: 5", d.redGemsText.text);
        Assert.Equal("Orange Gems Cleared: 2", d.orangeGemsText.text);
        // Types absent from the file show 0.
        Assert.Equal("Blue Gems Cleared: 0", d.blueGemsText.text);

        data.lifetime.totalTimeSeconds = 125f;
        File.WriteAllText(StatsFile, JsonUtility.ToJson(data, true));
        d.LoadAndDisplay();
        Assert.Equal("Total Played Time: 02:05", d.totalTimeText.text);

        // Unreadable JSON shows as a fresh record of zeros.
        File.WriteAllText(StatsFile, "{ not json");
        d.LoadAndDisplay();
        Assert.Equal("Games Played: 0", d.runsText.text);
        Assert.Equal("Total Played Time: 00:00", d.totalTimeText.text);

        Host.Click(menu.resetStatsButton);
        Assert.True(d.resetConfirmPanel.activeSelf);
        // No closes the confirm panel and keeps the file.
        Host.Click(d.resetNoButton);
        Assert.False(d.resetConfirmPanel.activeSelf);
        Assert.True(File.Exists(StatsFile));

        // With a manager running, Yes resets it too and blanks the screen to --; once it is
        // destroyed and a frame has passed, Yes removes the file.
        var manager = new GameObject("Stats").AddComponent<PlayerStatsManager>();   // a running manager is reset too
        Host.Click(menu.resetStatsButton);
        Host.Click(d.resetYesButton);
        Assert.False(d.resetConfirmPanel.activeSelf);
        Assert.Equal("Wins: --", d.winsText.text);
        Assert.Equal("Red Gems Cleared: --", d.redGemsText.text);
        Assert.Equal(0L, SavedStats().lifetime.runsStarted);                  // the manager saved its fresh data
        Object.Destroy(manager.gameObject);
        Host.Frame();
        Host.Click(d.resetYesButton);
        Assert.False(File.Exists(StatsFile));
    }
}
