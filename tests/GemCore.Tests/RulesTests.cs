/*
 * Unit tests for the game rules that run without a frame loop: 3D run detection on a gem grid,
 * face-to-grid coordinate mapping, mode settings by difficulty and variant, preset lookup in a
 * mode library, and challenge picking and progress. Small static helpers build grids, mode
 * settings, challenge pools and fake resolve steps so each test states only its inputs and
 * expected results. Challenge tests feed OnResolveStep and OnMoveFinished in the order a move
 * would call them: each step's clears first, then the move's end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// The rules that need no frame loop: matching, face mapping, modes, presets and challenges.
public class RulesTests
{
    /// <summary>
    /// Builds an n-by-n-by-n grid indexed [x, y, z] where every cell starts null, which the matcher
    /// treats as empty.
    /// </summary>
    static GemType?[,,] Empty(int n) => new GemType?[n, n, n];

    [Fact]
    public void Match3D_FindsRunsOfThreeOrMoreAlongEachAxis()
    {
        // Three runs that share no cell: 3 Red along X, 4 Blue along Y from y = 1, and 3 Green
        // along Z from z = 2.
        var c = Empty(5);
        for (int x = 0; x < 3; x++) c[x, 0, 0] = GemType.Red;
        for (int y = 1; y < 5; y++) c[4, y, 4] = GemType.Blue;
        for (int z = 2; z < 5; z++) c[0, 4, z] = GemType.Green;

        var runs = CubeMatch3D.FindMatchRuns(c, 5);
        // Three runs, not more, so the length-4 Blue line must come back as one maximal run rather
        // than overlapping runs of three.
        Assert.Equal(3, runs.Count);
        Assert.Contains(runs, r => r.Axis == Axis.X && r.Length == 3 && r.Type == GemType.Red && r.Start == new Vector3Int(0, 0, 0));
        Assert.Contains(runs, r => r.Axis == Axis.Y && r.Length == 4 && r.Start == new Vector3Int(4, 1, 4));
        Assert.Contains(runs, r => r.Axis == Axis.Z && r.Length == 3 && r.Start == new Vector3Int(0, 4, 2));
        // The runs are disjoint, so the distinct matched cells are 3 + 4 + 3 = 10.
        Assert.Equal(10, CubeMatch3D.FindAllMatches(c, 5).Count);
        Assert.True(CubeMatch3D.HasAnyMatch(c, 5));
    }

    [Fact]
    public void Match3D_EmptyCellOrOtherTypeBreaksARun()
    {
        var c = Empty(5);
        // The gap leaves two pairs of two, and neither reaches three.
        c[0, 0, 0] = c[1, 0, 0] = c[3, 0, 0] = c[4, 0, 0] = GemType.Red;        // gap at x = 2
        c[0, 2, 0] = c[0, 2, 1] = c[0, 2, 3] = c[0, 2, 4] = GemType.Blue;
        c[0, 2, 2] = GemType.Yellow;                                            // other type in the middle
        c[2, 3, 2] = c[2, 4, 2] = GemType.Green;                                // only two

        Assert.False(CubeMatch3D.HasAnyMatch(c, 5));
        Assert.Empty(CubeMatch3D.FindAllMatches(c, 5));
        Assert.Empty(CubeMatch3D.FindMatchRuns(c, 5));
    }

    [Fact]
    public void FaceMapping_AxesDepthAndUVRoundTripForAllSixNormals()
    {
        const int n = 5;
        // Each entry holds a normal and the expected depth, U and V axes; a normal and its
        // opposite share axes, and depth is the axis of the nonzero component.
        var normals = new[]
        {
            (new Vector3Int(1, 0, 0), Axis.X, Axis.Z, Axis.Y), (new Vector3Int(-1, 0, 0), Axis.X, Axis.Z, Axis.Y),
            (new Vector3Int(0, 1, 0), Axis.Y, Axis.X, Axis.Z), (new Vector3Int(0, -1, 0), Axis.Y, Axis.X, Axis.Z),
            (new Vector3Int(0, 0, 1), Axis.Z, Axis.X, Axis.Y), (new Vector3Int(0, 0, -1), Axis.Z, Axis.X, Axis.Y)
        };
        foreach (var (normal, depth, u, v) in normals)
        {
            var map = new CubeFaceMapping(normal, n);
            Assert.Equal(depth, map.DepthAxis);
            Assert.Equal(u, map.UAxis);
            Assert.Equal(v, map.VAxis);

            // The ray at U = 1, V = 3 is expected to cross the whole board, one cell per depth.
            var ray = map.RaySurfaceToInside(1, 3, n);
            Assert.Equal(n, ray.Count);
            // The ray starts on the face the normal points out of and runs inward.
            Vector3Int first = ray[0], last = ray[n - 1];
            // The components hold a single +1 or -1, so the sum gives the normal's sign.
            int sum = normal.x + normal.y + normal.z;
            int firstDepth = depth == Axis.X ? first.x : depth == Axis.Y ? first.y : first.z;
            int lastDepth = depth == Axis.X ? last.x : depth == Axis.Y ? last.y : last.z;
            // For n = 5 and a positive normal the ray goes from depth 4 down to 0; for a negative
            // one it goes from 0 up to 4.
            Assert.Equal(sum > 0 ? n - 1 : 0, firstDepth);
            Assert.Equal(sum > 0 ? 0 : n - 1, lastDepth);

            // Every cell on the ray maps back to the same UV, so depth never changes the face
            // coordinates.
            for (int i = 0; i < n; i++)
                Assert.Equal(new Vector2Int(1, 3), map.ToUV(ray[i]));
            // Round trip: building a cell from U = 4, V = 2 at depth 1 and mapping it back returns
            // (4, 2).
            Assert.Equal(new Vector2Int(4, 2), map.ToUV(map.PosFromUVDepth(4, 2, 1)));
        }
    }

    /// <summary>
    /// Gravity is pinned to GlobalSettle so only main mode, variant and difficulty vary between
    /// calls.
    /// </summary>
    static CubeGameModeSettings Mode(CubeMainMode main, CubeVariantMode variant, CubeDifficulty difficulty) =>
        CubeGameModeSettings.ForMode(new CubeGameModeKey
        {
            main = main,
            gravity = CubeGameManager.GravityMode.GlobalSettle,
            variant = variant,
            difficulty = difficulty
        });

    [Fact]
    public void ForMode_SizeByDifficultyLimitsByVariantAndCore()
    {
        // Expected edge length per difficulty; the step is 2 up to Extreme and 4 from Extreme to
        // Insane.
        var sizes = new Dictionary<CubeDifficulty, int>
        {
            [CubeDifficulty.Easy] = 5, [CubeDifficulty.Normal] = 7, [CubeDifficulty.Hard] = 9,
            [CubeDifficulty.Extreme] = 11, [CubeDifficulty.Insane] = 15
        };
        foreach (var kv in sizes)
            Assert.Equal(kv.Value, Mode(CubeMainMode.Core, CubeVariantMode.Casual, kv.Key).Size);

        // Timed gets a 300-second limit and no move limit (0); the gravity from the key is
        // expected to come through unchanged.
        var timed = Mode(CubeMainMode.Core, CubeVariantMode.Timed, CubeDifficulty.Normal);
        Assert.Equal(300f, timed.TimeLimitSeconds);
        Assert.Equal(0, timed.MoveLimit);
        Assert.True(timed.UseCore);
        Assert.Equal(CubeGameManager.GravityMode.GlobalSettle, timed.GravityMode);

        // Moves gets 60 moves and no time limit, and a Coreless main mode turns UseCore off.
        var moves = Mode(CubeMainMode.Coreless, CubeVariantMode.Moves, CubeDifficulty.Normal);
        Assert.Equal(60, moves.MoveLimit);
        Assert.Equal(0f, moves.TimeLimitSeconds);
        Assert.False(moves.UseCore);

        var casual = Mode(CubeMainMode.Coreless, CubeVariantMode.Casual, CubeDifficulty.Easy);
        Assert.Equal(0, casual.MoveLimit);
        Assert.Equal(0f, casual.TimeLimitSeconds);
    }

    [Fact]
    public void Library_OverridesFindByKeyAndOutOfRange()
    {
        // GameModeLibrary is a ScriptableObject, so it is built with CreateInstance rather than
        // new.
        var lib = ScriptableObject.CreateInstance<GameModeLibrary>();
        lib.presets.Add(new GameModeLibrary.GameModePreset
        {
            main = CubeMainMode.Core, gravity = CubeGameManager.GravityMode.DropOnly,
            variant = CubeVariantMode.Moves, difficulty = CubeDifficulty.Hard, moveLimit = 25
        });
        lib.presets.Add(new GameModeLibrary.GameModePreset
        {
            main = CubeMainMode.Coreless, gravity = CubeGameManager.GravityMode.GlobalSettle,
            variant = CubeVariantMode.Timed, difficulty = CubeDifficulty.Easy, timeLimitSeconds = 90f
        });

        // Preset 0 is Hard, so its size is 9 as in the ForMode table, while its own moveLimit of
        // 25 is what the settings report.
        Assert.True(lib.TryGetSettings(0, out var moves));
        Assert.Equal(25, moves.MoveLimit);
        Assert.Equal(9, moves.Size);
        Assert.True(lib.TryGetSettings(1, out var timed));
        Assert.Equal(90f, timed.TimeLimitSeconds);
        Assert.False(timed.UseCore);

        // The lookup matches on all four key fields; the second query differs only in main mode,
        // fails, and is expected to set idx to -1.
        Assert.True(lib.TryFindIndex(CubeMainMode.Coreless, CubeGameManager.GravityMode.GlobalSettle,
            CubeVariantMode.Timed, CubeDifficulty.Easy, out int idx));
        Assert.Equal(1, idx);
        Assert.False(lib.TryFindIndex(CubeMainMode.Core, CubeGameManager.GravityMode.GlobalSettle,
            CubeVariantMode.Timed, CubeDifficulty.Easy, out idx));
        Assert.Equal(-1, idx);

        // With two presets, only indexes 0 and 1 are valid, so 2 and -1 both fail.
        Assert.False(lib.TryGetSettings(2, out _));
        Assert.False(lib.TryGetSettings(-1, out _));
    }

    /// <summary>
    /// Asking for 1000 is meant to exceed the pool, so the result is every challenge eligible for
    /// that size and core setting; the fixed seed keeps runs repeatable.
    /// </summary>
    static List<GameChallenge> All(int size, bool core) =>
        new CoreChallengeSystem(size, core).PickRandomChallenges(new System.Random(3), 1000);

    /// <summary>
    /// Single throws if the title is absent or appears twice, so each lookup also checks that
    /// titles are unique.
    /// </summary>
    static GameChallenge Named(string title) => All(7, true).Single(c => c.Title == title);

    [Fact]
    public void ChallengeSystem_LeavesOutWhatCannotFitAndPicksDistinct()
    {
        // A 3-wide board cannot hold a run longer than 3, so every challenge needing 4+ or 5+ runs
        // is expected to be left out.
        var small = All(3, true).Select(c => c.Title).ToList();
        Assert.DoesNotContain("Make a 5+ match once", small);
        Assert.DoesNotContain("Match 4+ three times", small);
        Assert.DoesNotContain("Make 3 match runs of 4+", small);
        Assert.DoesNotContain("Make 2 match runs of 5+", small);
        Assert.DoesNotContain("Clear 30 total gems", small);               // 26 cells
        Assert.Contains("Clear 6 gems on +X face", small);
        Assert.Contains("Clear 15 gems in first 10 moves", small);

        var full = All(7, true);
        // At size 7 with a core the full pool has 28 challenges, each with a distinct title.
        Assert.Equal(28, full.Count);
        Assert.Equal(full.Count, full.Select(c => c.Title).Distinct().Count());

        var three = new CoreChallengeSystem(7, false).PickRandomChallenges(new System.Random(1), 3);
        Assert.Equal(3, three.Select(c => c.Title).Distinct().Count());
    }

    /// <summary>
    /// One fake resolve step: a single run starting at the origin, all cleared gems of one type,
    /// the listed cells, and a board of size 7.
    /// </summary>
    static ClearStepInfo Step(GemType type, int count, Axis axis, int length, params Vector3Int[] cells) => new ClearStepInfo
    {
        runs = new List<CubeMatch3D.MatchRun> { new CubeMatch3D.MatchRun(type, axis, length, Vector3Int.zero) },
        clearedByType = new Dictionary<GemType, int> { [type] = count },
        totalCleared = count,
        clearedCells = cells.ToList(),
        boardSize = 7
    };

    [Fact]
    public void Challenges_ProgressTextAndCompletionPerKind()
    {
        var four = Named("Match 4+ three times");
        var five = Named("Make a 5+ match once");
        var red = Named("Clear 12 Red");
        var total = Named("Clear 30 total gems");
        var runs = Named("Make 2 match runs of 5+");
        var axes = Named("Match on X, Y, and Z axes");
        var dual = Named("Clear 10 Red and 10 Blue");
        var face = Named("Clear 24 gems on +X face");
        var edge = Named("Clear 10 edge-position gems");
        var all = new[] { four, five, red, total, runs, axes, dual, face, edge };

        // Seven cells at x = 6, the +X face of a size-7 board; the test expects all seven to count
        // as edge-position cells too.
        var edgeCells = Enumerable.Range(0, 7).Select(y => new Vector3Int(6, y, 3)).ToArray();
        foreach (var c in all) c.OnResolveStep(Step(GemType.Red, 7, Axis.X, 5, edgeCells));
        foreach (var c in all) c.OnResolveStep(Step(GemType.Blue, 6, Axis.Y, 4, new Vector3Int(3, 3, 3)));

        // Step one gave a length-5 X run and step two a length-4 Y run, so two of three 4+ runs,
        // and only the first counts toward 5+.
        Assert.Equal("2/3", four.GetProgressText());
        Assert.True(five.IsComplete);
        Assert.Equal("1/1", five.GetProgressText());
        Assert.Equal("7/12", red.GetProgressText());
        // 7 Red plus 6 Blue is 13 gems in total.
        Assert.Equal("13/30", total.GetProgressText());
        Assert.Equal("1/2", runs.GetProgressText());
        Assert.Equal("2/3 axes", axes.GetProgressText());
        Assert.Equal("7/10 Red, 6/10 Blue", dual.GetProgressText());
        Assert.Equal("7/24", face.GetProgressText());                      // the inner cell is on no face
        Assert.Equal("7/10", edge.GetProgressText());
        Assert.All(all.Where(c => c != five), c => Assert.False(c.IsComplete));

        // Third step: 6 more Red in a length-6 Z run over three of the edge cells.
        foreach (var c in all) c.OnResolveStep(Step(GemType.Red, 6, Axis.Z, 6, edgeCells.Take(3).ToArray()));
        Assert.True(four.IsComplete);
        Assert.Equal("3/3", four.GetProgressText());
        Assert.True(red.IsComplete);
        // Red reaches 7 + 6 = 13, yet the text reads 12/12, so progress is expected to be capped
        // at the target.
        Assert.Equal("12/12", red.GetProgressText());
        Assert.True(runs.IsComplete);
        Assert.True(axes.IsComplete);
        Assert.True(edge.IsComplete);
        Assert.Equal("10/10", edge.GetProgressText());
        // Blue is still at 6 of 10, so the dual challenge stays open even though Red is past 10.
        Assert.False(dual.IsComplete);
    }

    [Fact]
    public void Challenges_StreakResetsOnANonClearingMoveAndWindowClosesAfterItsMoves()
    {
        var streak = Named("Make 3 clearing moves in a row");
        streak.OnMoveFinished(true);
        streak.OnMoveFinished(true);
        streak.OnMoveFinished(false);
        // The non-clearing third move resets the streak, so the two earlier clears no longer
        // count.
        Assert.Equal("0/3", streak.GetProgressText());
        for (int i = 0; i < 3; i++) streak.OnMoveFinished(true);
        Assert.True(streak.IsComplete);
        streak.OnMoveFinished(false);
        Assert.True(streak.IsComplete);                                    // once done, it stays done

        var window = Named("Clear 15 gems in first 10 moves");
        for (int move = 1; move <= 10; move++)
        {
            // Clears happen only on move 2, and the step is fed before that move's OnMoveFinished.
            if (move == 2) window.OnResolveStep(Step(GemType.Green, 6, Axis.X, 3));
            window.OnMoveFinished(move == 2);
        }
        Assert.Equal("6/15", window.GetProgressText());
        // After ten finished moves the window is closed; these 12 would have taken the total to 18
        // of 15, but they are expected to be ignored.
        window.OnResolveStep(Step(GemType.Green, 12, Axis.X, 3));          // move 11: past the window
        window.OnMoveFinished(true);
        Assert.Equal("6/15", window.GetProgressText());
        Assert.False(window.IsComplete);
    }
}
