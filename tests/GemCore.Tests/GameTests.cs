/*
 * Drives the menu and the game through Host, each test on a freshly reset engine, and checks
 * cells, views, moves, score, sounds, events, charges and the bot. Most tests start a mode by its
 * menu entry, lay a known board into the game's private cell array by reflection, then call
 * Host.Move, which selects, moves and runs frames until the game is idle. Emptying the active
 * challenges first keeps score and charges down to what the laid board yields.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The menu and the game as examples/Play builds them (J1, J2, J12, J13, J14, J21, J22, J24).
public class GameTests
{
    static readonly Vector3Int Left = new Vector3Int(-1, 0, 0);

    /// <summary>
    /// Swaps in an empty challenge list so no challenge can complete and add score or a charge, as
    /// the Charges test shows one doing.
    /// </summary>
    static void NoChallenges(CubeGameManager game) => Host.Set(game, "_activeChallenges", new List<GameChallenge>());

    /// <summary>
    /// Sets CoreCharges by reflection, so a test can start with charges it never earned.
    /// </summary>
    static void SetCharges(CubeGameManager game, int charges) =>
        typeof(CubeGameManager).GetProperty("CoreCharges").SetValue(game, charges);

    /// <summary>
    /// Scans all size³ cells, 343 on a 7-board; empty and blocked cells are null and never counted.
    /// </summary>
    static int Count(CubeGameManager game, GemType type)
    {
        int count = 0;
        for (int x = 0; x < game.size; x++)
            for (int y = 0; y < game.size; y++)
                for (int z = 0; z < game.size; z++)
                    if (Host.Cell(game, x, y, z) == type) count++;
        return count;
    }

    [Fact]
    public void Menu_StartsAModeInTheGameSceneAndQuits()
    {
        // This entry gives a 7-board with the core, global settling and 60 moves; 7·7·7 − 1 = 342
        // gems, since the blocked centre cell holds none.
        var game = Host.StartGame("Start_Core_Global_Moves");
        Assert.Equal("Game", SceneManager.GetActiveScene().name);
        Assert.Equal(7, game.size);
        Assert.True(game.useCore);
        Assert.Equal(CubeGameManager.GravityMode.GlobalSettle, game.gravityMode);
        Assert.Equal(60, game.moveLimit);
        Assert.Equal(7 * 7 * 7 - 1, game.RemainingGems);

        Host.StartMenu();
        Host.Click(Host.Menu.quitButton);
        Assert.True(EngineHost.QuitRequested);
    }

    [Fact]
    public void Preset_ByIndexOrKeyWithOverrides_AndAMissingOneStartsNothing()
    {
        var menu = Host.StartMenu();
        // Preset index 1 gives a 5-board with 40 moves; two frames, as in Host.StartGame, let the
        // scene switch and the board build.
        menu.presetButton.presetIndex = 1;
        menu.presetButton.StartPreset();
        Host.Frame();
        Host.Frame();
        Assert.Equal(5, Host.Scene.game.size);
        Assert.Equal(40, Host.Scene.game.moveLimit);

        menu = Host.StartMenu();
        // Index -1 starts from the fields set below: core, global settling, timed and easy give a
        // 120-second limit.
        menu.presetButton.presetIndex = -1;
        menu.presetButton.main = CubeMainMode.Core;
        menu.presetButton.gravity = CubeGameManager.GravityMode.GlobalSettle;
        menu.presetButton.variant = CubeVariantMode.Timed;
        menu.presetButton.difficulty = CubeDifficulty.Easy;
        menu.presetButton.StartPreset();
        Host.Frame();
        Host.Frame();
        Assert.Equal(120f, Host.Scene.game.timeLimitSeconds);
        Assert.True(Host.Scene.game.useCore);

        menu = Host.StartMenu();
        // Neither index 9 nor the Insane key starts anything: after a frame the menu is still
        // active and no runtime config is left.
        menu.presetButton.presetIndex = 9;
        menu.presetButton.StartPreset();
        menu.presetButton.presetIndex = -1;
        menu.presetButton.difficulty = CubeDifficulty.Insane;
        menu.presetButton.StartPreset();
        Host.Frame();
        Assert.Equal("MainMenu", SceneManager.GetActiveScene().name);
        Assert.False(CubeGameRuntimeConfig.HasConfig);
    }

    [Fact]
    public void ModeState_KeepsTheModeIndex()
    {
        var state = new GameObject("State").AddComponent<GameModeState>();
        state.SetMode(3);
        Assert.Equal(3, state.CurrentModeIndex);
    }

    [Fact]
    public void Board_StartsWithNoMatchAValidMoveAndTheCoreCellBlocked()
    {
        // The centre (3,3,3) of a 7-board is the core: blocked, empty and without a view, while
        // the rest starts with no ready-made run yet a move that makes one.
        var game = Host.StartGame("Start_Core_Drop_Casual");
        var cells = Host.Get<GemType?[,,]>(game, "_cells");
        Assert.False(CubeMatch3D.HasAnyMatch(cells, 7));
        Assert.True(Host.HasValidMove(game));
        Assert.True(Host.Get<bool[,,]>(game, "_blocked")[3, 3, 3]);
        Assert.Null(cells[3, 3, 3]);
        Assert.False(game.TryGetView(new Vector3Int(3, 3, 3), out _));
        Assert.NotNull(Host.Get<Animator>(game, "_coreAnimator"));
    }

    [Fact]
    public void Game_SwapsMovesDropsAndClearsWithSounds_ThenLosesAtTheMoveLimit()
    {
        var game = Host.StartGame("Start_Coreless_Drop_Moves");
        NoChallenges(game);
        // Pattern has no run; reds at (1,0,0) and (3,0,0) wait for a swap, and (2,2,0), (2,2,1)
        // are emptied for a falling move.
        Host.Lay(game, (x, y, z) =>
            (x, y, z) == (1, 0, 0) || (x, y, z) == (3, 0, 0) ? GemType.Red :
            (x, y, z) == (2, 2, 0) || (x, y, z) == (2, 2, 1) ? null : Host.Pattern(x, y, z));
        var sfx = Host.Scene.sfx;
        int gems = game.RemainingGems;

        // A swap that makes no run: both gems trade places, nothing clears.
        var a = Host.Cell(game, 4, 4, 0);
        var b = Host.Cell(game, 3, 4, 0);
        // du −1 swaps (4,4,0) with (3,4,0); the swap counts as a move and plays the move clip.
        Host.Move(game, new Vector3Int(4, 4, 0), -1, 0);
        Assert.Equal(b, Host.Cell(game, 4, 4, 0));
        Assert.Equal(a, Host.Cell(game, 3, 4, 0));
        Assert.Equal(1, game.Moves);
        Assert.Equal(0, game.Score);
        Assert.Equal(sfx.moveClip, sfx.moveSource.played.Last());

        // A move into an empty cell: the gem falls away from the camera (+Z here) as far as it can.
        var moved = Host.Cell(game, 1, 2, 0);
        // The gem enters the empty (2,2,0), falls on to (2,2,1) and stops there because (2,2,2)
        // holds a gem; its view follows.
        Host.Move(game, new Vector3Int(1, 2, 0), 1, 0);
        Assert.Null(Host.Cell(game, 2, 2, 0));
        Assert.Equal(moved, Host.Cell(game, 2, 2, 1));
        Assert.True(game.TryGetView(new Vector3Int(2, 2, 1), out var view) && view.Cell == new Vector3Int(2, 2, 1));
        Assert.Equal(sfx.moveWithDropClip, sfx.moveSource.played.Last());

        // A swap that lines up three reds clears them.
        Host.Move(game, new Vector3Int(3, 0, 0), -1, 0);
        // The red now at (2,0,0) completes a run along X from (0,0,0); three gems score 30 and the
        // clear clip plays once.
        Assert.Null(Host.Cell(game, 0, 0, 0));
        Assert.Null(Host.Cell(game, 2, 0, 0));
        Assert.Equal(30, game.Score);
        Assert.Equal(1, game.MatchesMade);
        Assert.Equal(gems - 3, game.RemainingGems);
        Assert.Equal(new[] { sfx.clearClip }, sfx.clearSource.played);

        bool lost = false;
        game.OnLose += () => lost = true;
        // Three moves made, so a limit of 4 makes the next one last: it fires OnLose, and a
        // further move is refused.
        game.moveLimit = 4;
        Host.Move(game, new Vector3Int(3, 4, 0), 1, 0);
        Assert.True(lost);
        Host.Move(game, new Vector3Int(3, 4, 0), 1, 0);
        Assert.Equal(4, game.Moves);                                        // the run has ended
    }

    [Fact]
    public void Sfx_ClearIsNotPlayedTwiceWithinItsInterval()
    {
        Host.StartGame();
        var sfx = Host.Scene.sfx;
        // Two calls in one frame play once; after 0.1 s it plays again.
        sfx.PlayClear();
        sfx.PlayClear();
        Assert.Single(sfx.clearSource.played);
        Host.Frames(0.1f);
        sfx.PlayClear();
        Assert.Equal(2, sfx.clearSource.played.Count);
    }

    [Fact]
    public void Win_ClearingTheLastGemsScoresTheChargeBonusOpensTheCoreAndPlaysVictory()
    {
        var game = Host.StartGame("Start_Core_Drop_Casual");
        NoChallenges(game);
        // Only three reds remain, on the back layer, so the swap that lines them up empties the
        // board and wins.
        Host.Lay(game, (x, y, z) => y == 0 && z == 6 && (x == 0 || x == 1 || x == 3) ? GemType.Red : (GemType?)null);
        SetCharges(game, 2);
        bool won = false;
        game.OnWin += () => won = true;

        Host.Move(game, new Vector3Int(3, 0, 6), -1, 0);
        Assert.True(won);
        Assert.Equal(0, game.RemainingGems);
        // 30 for the run plus 50 for each of the two charges, which the win uses up: 30 + 2 × 50 =
        // 130.
        Assert.Equal(30 + 2 * 50, game.Score);
        Assert.Equal(0, game.CoreCharges);
        Assert.Contains(game.victoryClip, game.victorySource.played);
        Host.Frames(0.5f);
        Assert.True(Host.Get<Animator>(game, "_coreAnimator").GetBool("Open"));
    }

    [Fact]
    public void Endgame_TwoLoneGemsStrandTheRunOrAreAutoCleared()
    {
        foreach (bool autoClear in new[] { false, true })
        {
            var game = Host.StartGame();
            NoChallenges(game);
            game.autoClearFinalRemainders = autoClear;
            if (autoClear) game.moveLimit = 1;                               // and it is the last allowed move
            // Besides the reds only blues at (0,4,6) and (4,4,6) remain, and two of a type can
            // never make a run of three.
            Host.Lay(game, (x, y, z) =>
                y == 0 && z == 6 && (x == 0 || x == 1 || x == 3) ? GemType.Red :
                y == 4 && z == 6 && (x == 0 || x == 4) ? GemType.Blue : (GemType?)null);
            string end = null;
            bool autoCleared = false;
            game.OnWin += () => end = "win";
            game.OnLose += () => end = "loss";
            game.OnAutoClearRemainders += () => autoCleared = true;

            Host.Move(game, new Vector3Int(3, 0, 6), -1, 0);
            // Without auto-clear the stranded blues make a loss with 2 gems left; with it, the
            // last allowed move clears them and wins.
            Assert.Equal(autoClear ? "win" : "loss", end);
            Assert.Equal(autoClear, autoCleared);
            Assert.Equal(autoClear ? 0 : 2, game.RemainingGems);
        }
    }

    [Fact]
    public void TimeLimit_LosesWhenTheClockRunsOut()
    {
        var game = Host.StartGame("Start_Coreless_Drop_Timed");
        bool lost = false;
        game.OnLose += () => lost = true;
        game.timeLimitSeconds = 1f;
        Host.Frames(0.5f);
        Assert.False(lost);
        Host.Frames(1f);
        Assert.True(lost);
    }

    [Fact]
    public void RequireMatchForMove_UndoesAMoveThatClearsNothing()
    {
        var game = Host.StartGame();
        Host.Lay(game, Host.Pattern);
        // On the run-free Pattern board this swap clears nothing, so it is reverted: cell and view
        // keep their type and no move is counted.
        game.requireMatchForMove = true;
        Host.Move(game, new Vector3Int(4, 4, 0), -1, 0);
        Assert.Equal(Host.Pattern(4, 4, 0), Host.Cell(game, 4, 4, 0));
        Assert.Equal(0, game.Moves);
        Assert.True(game.TryGetView(new Vector3Int(4, 4, 0), out var view) && view.Type == Host.Pattern(4, 4, 0));
    }

    [Fact]
    public void GlobalSettle_SettlesTheBoardAndClearsTheRunItMakes()
    {
        var game = Host.StartGame("Start_Coreless_Global_Casual");
        NoChallenges(game);
        // A hole at the back of column (0,0,·) and blues at (0,0,2) and (2,0,3): settling fills
        // (0,0,6), empties (0,0,0), and the shifted gems make the run that clears.
        Host.Lay(game, (x, y, z) =>
            (x, y, z) == (0, 0, 6) ? null :
            (x, y, z) == (0, 0, 2) || (x, y, z) == (2, 0, 3) ? GemType.Blue : Host.Pattern(x, y, z));

        Host.Move(game, new Vector3Int(4, 4, 0), -1, 0);                 // the swap itself makes no run
        Assert.True(game.MatchesMade >= 1);
        Assert.True(game.Score >= 30);
        Assert.NotNull(Host.Cell(game, 0, 0, 6));                          // the gap at the back was filled
        Assert.Null(Host.Cell(game, 0, 0, 0));
        Assert.False(CubeMatch3D.HasAnyMatch(Host.Get<GemType?[,,]>(game, "_cells"), 7));
    }

    [Fact]
    public void Remainders_LoneAndPairedTypesAreRecolouredAfterAMove()
    {
        var game = Host.StartGame();
        // The first four types, neighbours differing by 1, 2 and 3 mod 4 along X, Y, Z, give no
        // run; one Purple, two Oranges and a hole at (6,0,0) are added.
        Host.Lay(game, (x, y, z) =>
            (x, y, z) == (6, 0, 0) ? null :
            (x, y, z) == (6, 6, 6) ? GemType.Purple :
            (x, y, z) == (0, 6, 6) || (x, y, z) == (3, 6, 6) ? GemType.Orange :
            (GemType)((x + 2 * y + 3 * z) % 4));
        Assert.Equal(1, Count(game, GemType.Purple));

        // After this move into the hole no Purple or Orange is left, and the view at (6,6,6) is
        // recoloured with its cell.
        Host.Move(game, new Vector3Int(5, 0, 0), 1, 0);
        Assert.Equal(0, Count(game, GemType.Purple));
        Assert.Equal(0, Count(game, GemType.Orange));
        Assert.True(game.TryGetView(new Vector3Int(6, 6, 6), out var view) && view.Type != GemType.Purple);
    }

    [Fact]
    public void Charges_FromABigRunAndACompletedChallenge()
    {
        var game = Host.StartGame();
        // Seeded Random(0) over 100 picks is repeatable; Single fails unless exactly one challenge
        // bears this title.
        var five = new CoreChallengeSystem(7, false).PickRandomChallenges(new System.Random(0), 100)
            .Single(c => c.Title == "Make a 5+ match once");
        Host.Set(game, "_activeChallenges", new List<GameChallenge> { five });
        // Reds at x = 0, 1, 3, 4 of row y = 0 and at (2,1,0): moving that one down (dv −1) to
        // (2,0,0) makes a run of five.
        Host.Lay(game, (x, y, z) =>
            y == 0 && z == 0 && (x == 0 || x == 1 || x == 3 || x == 4) || (x, y, z) == (2, 1, 0) ? GemType.Red : Host.Pattern(x, y, z));

        Host.Move(game, new Vector3Int(2, 1, 0), 0, -1);
        Assert.True(five.IsComplete);
        Assert.Equal(2, game.CoreCharges);                                 // one for the run of 5, one for the challenge
        // 50 for five gems and 250 more with the completed challenge.
        Assert.Equal(50 + 250, game.Score);
    }

    [Fact]
    public void ShuffleAndChisel_SpendAChargeAndRefuseWithout()
    {
        var game = Host.StartGame();
        Host.Lay(game, (x, y, z) => z == 6 ? Host.Pattern(x, y, z) : null);   // one layer: a shuffle can find a playable board
        int gems = game.RemainingGems;
        bool shuffled = false;
        game.OnShuffled += () => shuffled = true;

        // With no charges the shuffle leaves the game idle and both chisels refuse; the board
        // stays as laid and OnShuffled never fires.
        game.TryShuffleUsingCoreCharge();
        Assert.False(game.IsBusy);
        Assert.False(game.TryChiselSpecificCell(new Vector3Int(0, 0, 6)));
        game.TryChiselOneRemainingGem();
        Host.Settle(game);
        Assert.False(shuffled);
        Assert.Equal(gems, game.RemainingGems);

        // The shuffle spends one charge (3 → 2) and leaves no run but a valid move; each chisel
        // then spends one, 2 → 1 → 0, removing two gems.
        SetCharges(game, 3);
        game.TryShuffleUsingCoreCharge();
        Host.Settle(game);
        Assert.True(shuffled);
        Assert.Equal(2, game.CoreCharges);
        Assert.False(CubeMatch3D.HasAnyMatch(Host.Get<GemType?[,,]>(game, "_cells"), 7));
        Assert.True(Host.HasValidMove(game));

        Assert.True(game.TryChiselSpecificCell(new Vector3Int(2, 2, 6)));
        Host.Settle(game);
        Assert.Null(Host.Cell(game, 2, 2, 6));
        game.TryChiselOneRemainingGem();
        Host.Settle(game);
        Assert.Equal(0, game.CoreCharges);
        Assert.Equal(gems - 2, game.RemainingGems);
    }

    [Fact]
    public void Bot_PlaysALevelToItsEndAndStops()
    {
        var menu = Host.StartMenu(withBot: true);
        // A preset with a 3-move limit is appended and started by its index, so the bot's run ends
        // at that limit.
        menu.library.presets.Add(new GameModeLibrary.GameModePreset
        {
            main = CubeMainMode.Core, gravity = CubeGameManager.GravityMode.DropOnly,
            variant = CubeVariantMode.Moves, difficulty = CubeDifficulty.Easy, moveLimit = 3
        });
        menu.presetButton.presetIndex = menu.library.presets.Count - 1;
        menu.presetButton.StartPreset();
        Host.Frame();
        var game = Host.Scene.game;
        bool ended = false;
        game.OnWin += () => ended = true;
        game.OnLose += () => ended = true;

        // The run ends within 60 simulated seconds after exactly three moves, and three more
        // seconds add none: the bot stops with the run.
        Assert.True(Host.RunUntil(() => ended, 60f));
        Assert.Equal(3, game.Moves);
        Host.Frames(3f);
        Assert.Equal(3, game.Moves);
    }

    [Fact]
    public void GemView_MaterialSelectionVisibilityAndClear()
    {
        var game = Host.StartGame();
        game.TryGetView(new Vector3Int(0, 0, 0), out var gem);
        var renderer = gem.GetComponentInChildren<Renderer>();
        var collider = gem.GetComponent<Collider>();
        Assert.Same(game.gemMaterials[(int)gem.Type], renderer.sharedMaterial);

        Vector3 scale = gem.transform.localScale;
        // Selection scales by 1.1; deselecting restores the scale, which the pulse check below
        // compares against.
        gem.SetSelected(true);
        Assert.Equal(scale * 1.1f, gem.transform.localScale);
        gem.SetSelected(false);

        gem.SetType(GemType.Orange, game.gemMaterials);
        Assert.Same(game.gemMaterials[(int)GemType.Orange], renderer.sharedMaterial);
        // The renderer follows emptiness alone, while the collider stays off both for an exposed
        // empty gem and for a filled unexposed one.
        gem.SetEmpty(true);
        Assert.False(renderer.enabled);
        Assert.False(collider.enabled);
        gem.SetExposed(true);
        Assert.False(collider.enabled);                                      // a hidden gem takes no clicks
        gem.SetEmpty(false);
        gem.SetExposed(false);
        Assert.True(renderer.enabled);
        Assert.False(collider.enabled);

        // Pulse(0.4, 1.5): midway the gem is over 1.3 times its scale, and after the full 0.4 s it
        // is back to exactly its scale.
        gem.StartCoroutine(gem.Pulse(0.4f, 1.5f));
        Host.Frames(0.2f);
        Assert.True(gem.transform.localScale.x > scale.x * 1.3f);
        Host.Frames(0.3f);
        Assert.Equal(scale, gem.transform.localScale);

        // PlayClear(0.15) shrinks the gem, then destroys it by 0.2 s; gem == null uses the
        // engine's object equality, true for a destroyed object.
        gem.StartCoroutine(gem.PlayClear(0.15f));
        Host.Frames(0.1f);
        Assert.True(gem.transform.localScale.x < scale.x);
        Host.Frames(0.1f);
        Assert.True(gem == null);
    }
}
