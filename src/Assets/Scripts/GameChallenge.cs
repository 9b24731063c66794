/*
 * Defines level challenges and the pool they are drawn from. Each GameChallenge subclass keeps its
 * own counters. OnResolveStep updates them from each ClearStepInfo, and OnMoveFinished is told
 * once per move whether it cleared anything. IsComplete and GetProgressText read those counters,
 * and the progress shown is capped at the target. CoreChallengeSystem builds factories for a fixed
 * list, drops the ones a board of the given size cannot satisfy, and PickRandomChallenges creates
 * a random subset without repeats, each as a fresh instance. Progress depends entirely on the game
 * feeding steps and move ends to each active challenge.
 */
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Abstract base for a level-specific challenge. OnResolveStep receives
/// each clear step, OnMoveFinished is told whether a move cleared anything.
/// </summary>
public abstract class GameChallenge
{
    /// <summary>
    /// Each subclass constructor sets this from its own parameters.
    /// </summary>
    public string Title { get; protected set; }
    public abstract bool IsComplete { get; }
    public abstract string GetProgressText();
    public abstract void OnResolveStep(ClearStepInfo info);
    /// <summary>
    /// By default move ends are ignored; the streak and move-window challenges override this
    /// because they count moves rather than clear steps.
    /// </summary>
    public virtual void OnMoveFinished(bool moveCleared) { }
}

public class CoreChallengeSystem
{
    /// <summary>
    /// The pool stores factories rather than instances, so every pick gets its own zeroed counters.
    /// </summary>
    private readonly List<System.Func<GameChallenge>> _pool;

    // boardSize lets us filter impossible challenges (e.g. matching 5 on a
    // 3×3×3). useCore => one cell is the blocked center.
    public CoreChallengeSystem(int boardSize, bool useCore)
    {
        // For example, boardSize 3 with the core gives maxCells = 27 - 1 = 26 and faceCells = 9.
        int maxCells = boardSize * boardSize * boardSize - (useCore ? 1 : 0);
        int faceCells = boardSize * boardSize;

        _pool = new List<System.Func<GameChallenge>>
        {
            () => new MatchFourPlusTimesChallenge(),
            () => new ClearColorChallenge(GemType.Red, 12),
            () => new ClearColorChallenge(GemType.Blue, 12),
            () => new ClearColorChallenge(GemType.Green, 12),
            () => new ClearColorChallenge(GemType.Yellow, 12),
            () => new ClearColorChallenge(GemType.Purple, 12),
            () => new ClearColorChallenge(GemType.Orange, 12),
            () => new ClearTotalChallenge(30),
            () => new ClearTotalChallenge(50),
            () => new MatchFivePlusOnceChallenge(),
            () => new RunCountChallenge(4, 3),
            () => new RunCountChallenge(5, 2),
            () => new AxisVarietyChallenge(),
            () => new EdgeClearChallenge(10),
            () => new MatchStreakChallenge(3),
            () => new MatchStreakChallenge(5),
            () => new MatchStreakChallenge(7),
            () => new MatchStreakChallenge(10),
            () => new FaceClearChallenge(FaceDirection.PosX, FaceTarget(boardSize)),
            () => new FaceClearChallenge(FaceDirection.NegX, FaceTarget(boardSize)),
            () => new FaceClearChallenge(FaceDirection.PosY, FaceTarget(boardSize)),
            () => new FaceClearChallenge(FaceDirection.NegY, FaceTarget(boardSize)),
            () => new FaceClearChallenge(FaceDirection.PosZ, FaceTarget(boardSize)),
            () => new FaceClearChallenge(FaceDirection.NegZ, FaceTarget(boardSize)),
            () => new MoveWindowClearChallenge(15, 10),
            () => new DualColorChallenge(GemType.Red, GemType.Blue, 10),
            () => new DualColorChallenge(GemType.Green, GemType.Yellow, 10),
            () => new DualColorChallenge(GemType.Purple, GemType.Orange, 10)
        };

        // Drop any challenge that's impossible on boards too small to satisfy
        // its length / target requirement.
        _pool.RemoveAll(factory =>
        {
            // Each factory is called once here only to read its parameters; the instance is thrown
            // away.
            var c = factory();
            switch (c)
            {
                // On a size-3 board this removes both fixed match challenges, both RunCount
                // entries, and ClearTotal 30 and 50 (26 < 30). It keeps FaceClear (target 6 ≤ 9),
                // MoveWindow (15 ≤ 26) and DualColor (20 ≤ 26).
                case MatchFourPlusTimesChallenge: return boardSize < 4;
                case MatchFivePlusOnceChallenge: return boardSize < 5;
                case RunCountChallenge rc:
                    if (rc.MinLength >= 5) return boardSize < 5;
                    if (rc.MinLength >= 4) return boardSize < 4;
                    return false;
                // The comparison is strict, so a target equal to maxCells is kept.
                case ClearTotalChallenge ct: return maxCells < ct.Target;
                case FaceClearChallenge fc: return fc.Target > faceCells;       // a face only has boardSize²
                case MoveWindowClearChallenge mw: return mw.Target > maxCells;  // can't clear more than the board
                case DualColorChallenge dc: return dc.CombinedTarget > maxCells; // both targets can't exceed the board
                // Color, axis-variety, edge and streak challenges are never filtered out.
                default: return false;
            }
        });
    }

    /// <summary>
    /// For example, size 3 gives RoundToInt(5.4) = 5, clamped up to 6; size 4 gives 10; size 5
    /// gives 15; size 7 gives 29, clamped down to 24.
    /// </summary>
    private static int FaceTarget(int boardSize) =>
        // Roughly 60% of a face, capped to something achievable on 7.
        Mathf.Clamp(Mathf.RoundToInt(boardSize * boardSize * 0.6f), 6, 24);

    public List<GameChallenge> PickRandomChallenges(System.Random rng, int count)
    {
        // Asking for more than the pool holds returns every challenge; a negative count returns
        // none.
        count = Mathf.Clamp(count, 0, _pool.Count);
        var indices = new List<int>(_pool.Count);
        for (int i = 0; i < _pool.Count; i++) indices.Add(i);

        var picked = new List<GameChallenge>(count);
        for (int i = 0; i < count; i++)
        {
            // Each draw removes its index, so no factory is picked twice, and the order of the
            // result is random.
            int ri = rng.Next(indices.Count);
            int poolIndex = indices[ri];
            indices.RemoveAt(ri);
            // The factory runs here, so every call to PickRandomChallenges returns new,
            // independent challenge objects.
            picked.Add(_pool[poolIndex]());
        }

        return picked;
    }
}

// "Make a 4+ match three times." Count is incremented per MatchRun of length >= 4
// per cascade resolver pass.
class MatchFourPlusTimesChallenge : GameChallenge
{
    /// <summary>
    /// This counts each run of length 4 or more in every step, so a step with two such runs adds 2.
    /// </summary>
    private int _count;
    private const int Target = 3;

    public MatchFourPlusTimesChallenge() { Title = "Match 4+ three times"; }
    public override bool IsComplete => _count >= Target;
    public override string GetProgressText() => $"{Mathf.Min(_count, Target)}/{Target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        // A step without run data contributes nothing.
        if (info.runs == null) return;
        for (int i = 0; i < info.runs.Count; i++)
            if (info.runs[i].Length >= 4) _count++;
    }
}

// "Make a 5+ match once."
class MatchFivePlusOnceChallenge : GameChallenge
{
    /// <summary>
    /// Once set, OnResolveStep returns at once and the challenge stays complete.
    /// </summary>
    private bool _hit;
    public MatchFivePlusOnceChallenge() { Title = "Make a 5+ match once"; }
    public override bool IsComplete => _hit;
    public override string GetProgressText() => _hit ? "1/1" : "0/1";

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (_hit || info.runs == null) return;
        for (int i = 0; i < info.runs.Count; i++)
        {
            if (info.runs[i].Length >= 5) { _hit = true; return; }
        }
    }
}

// "Clear 12 Red gems."
class ClearColorChallenge : GameChallenge
{
    private readonly GemType _type;
    private readonly int _target;
    private int _cleared;

    public ClearColorChallenge(GemType type, int target)
    {
        _type = type;
        // The target is at least 1, and the title uses the enum's name for the color.
        _target = Mathf.Max(1, target);
        Title = $"Clear {_target} {_type}";
    }
    public override bool IsComplete => _cleared >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_cleared, _target)}/{_target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (info.clearedByType == null) return;
        // A color missing from the dictionary means none of it was cleared in that step.
        if (info.clearedByType.TryGetValue(_type, out int n)) _cleared += n;
    }
}

class ClearTotalChallenge : GameChallenge
{
    private readonly int _target;
    private int _cleared;

    public int Target => _target;
    public ClearTotalChallenge(int target)
    {
        _target = Mathf.Max(1, target);
        Title = $"Clear {_target} total gems";
    }
    public override bool IsComplete => _cleared >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_cleared, _target)}/{_target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        // Negative totals are clamped to 0, so the count never goes down.
        _cleared += Mathf.Max(0, info.totalCleared);
    }
}

// "Make 3 match runs of 4+."
class RunCountChallenge : GameChallenge
{
    public int MinLength => _minLength;
    private readonly int _minLength;
    private readonly int _target;
    private int _count;

    public RunCountChallenge(int minLength, int target)
    {
        // The minimum length is clamped to at least 3, so the title and the check never use
        // anything shorter.
        _minLength = Mathf.Max(3, minLength);
        _target = Mathf.Max(1, target);
        Title = $"Make {_target} match runs of {_minLength}+";
    }
    public override bool IsComplete => _count >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_count, _target)}/{_target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (info.runs == null) return;
        // Every qualifying run counts separately, including several in one step.
        for (int i = 0; i < info.runs.Count; i++)
            if (info.runs[i].Length >= _minLength) _count++;
    }
}

// "Make N moves in a row that clear at least one gem."
// This resets when a move clears NOTHING (so it really tests streak execution).
class MatchStreakChallenge : GameChallenge
{
    private readonly int _target;
    private int _streak;

    public MatchStreakChallenge(int target)
    {
        _target = Mathf.Max(1, target);
        Title = $"Make {_target} clearing moves in a row";
    }
    public override bool IsComplete => _streak >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_streak, _target)}/{_target}";

    // The streak counts MOVES, not resolver passes, so progress is
    // tracked in OnMoveFinished only.
    public override void OnResolveStep(ClearStepInfo info) { /* tracked by OnMoveFinished */ }

    public override void OnMoveFinished(bool moveCleared)
    {
        // Once complete, the streak freezes, so a later move that clears nothing cannot reset it
        // and un-complete the challenge.
        if (IsComplete) return;
        // For example, with target 3: a clearing move gives 1, another gives 2, and a non-clearing
        // move drops it back to 0.
        if (moveCleared) _streak++; else _streak = 0;
    }
}

// "Clear N gems on the +X face" (or any of the 6 faces).
public enum FaceDirection { PosX, NegX, PosY, NegY, PosZ, NegZ }

class FaceClearChallenge : GameChallenge
{
    private readonly FaceDirection _face;
    public int Target => _target;
    private readonly int _target;
    private int _count;

    public FaceClearChallenge(FaceDirection face, int target)
    {
        _face = face;
        _target = Mathf.Max(1, target);
        Title = $"Clear {_target} gems on {FaceLabel(face)}";
    }
    public override bool IsComplete => _count >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_count, _target)}/{_target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (info.clearedCells == null || info.boardSize <= 0) return;
        // last is the outer index; on a size-5 board, cells with x == 4 lie on the +X face and
        // cells with x == 0 on the -X face.
        int last = info.boardSize - 1;
        for (int i = 0; i < info.clearedCells.Count; i++)
        {
            var c = info.clearedCells[i];
            switch (_face)
            {
                // Only this challenge's face is checked, so an edge or corner cell counts once
                // here even though it touches several faces.
                case FaceDirection.PosX: if (c.x != last) continue; _count++; break;
                case FaceDirection.NegX: if (c.x != 0)  continue; _count++; break;
                case FaceDirection.PosY: if (c.y != last) continue; _count++; break;
                case FaceDirection.NegY: if (c.y != 0)  continue; _count++; break;
                case FaceDirection.PosZ: if (c.z != last) continue; _count++; break;
                case FaceDirection.NegZ: if (c.z != 0)  continue; _count++; break;
            }
        }
    }

    /// <summary>
    /// The fallback label only applies to values outside the six listed.
    /// </summary>
    private static string FaceLabel(FaceDirection f) => f switch
    {
        FaceDirection.PosX => "+X face",
        FaceDirection.NegX => "-X face",
        FaceDirection.PosY => "+Y face",
        FaceDirection.NegY => "-Y face",
        FaceDirection.PosZ => "+Z face",
        FaceDirection.NegZ => "-Z face",
        _ => "face"
    };
}

// "Clear N gems in the first M moves." Counts clears only on moves 1..maxMoves.
class MoveWindowClearChallenge : GameChallenge
{
    public int Target => _target;
    private readonly int _target;
    private readonly int _maxMoves;
    private int _clearedWithinWindow;
    /// <summary>
    /// Moves are numbered from 1, so with maxMoves 10, the clears of the 10th finished move still
    /// count and those of the 11th do not.
    /// </summary>
    private int _moveIndex = 1;

    /// <summary>
    /// This holds the clears from the resolve steps of the current move until OnMoveFinished either
    /// commits them or drops them.
    /// </summary>
    private int _pendingMoveClears;

    public MoveWindowClearChallenge(int target, int maxMoves)
    {
        _target = Mathf.Max(1, target);
        _maxMoves = Mathf.Max(1, maxMoves);
        Title = $"Clear {_target} gems in first {_maxMoves} moves";
    }
    public override bool IsComplete => _clearedWithinWindow >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_clearedWithinWindow, _target)}/{_target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        // After completion, later steps are not accumulated.
        if (IsComplete) return;
        _pendingMoveClears += Mathf.Max(0, info.totalCleared);
    }

    public override void OnMoveFinished(bool moveCleared)
    {
        // If we're still inside the window, commit this move's clears.
        // After the window closes, ignore further clears.
        if (_moveIndex <= _maxMoves)
            _clearedWithinWindow += _pendingMoveClears;
        // The pending total is cleared on every move end, inside the window or not, so clears
        // never carry over into the next move.
        _pendingMoveClears = 0;
        _moveIndex++;
    }
}

// "Clear N Red and N Blue." Progress shows both.
class DualColorChallenge : GameChallenge
{
    private readonly GemType _a, _b;
    private readonly int _target;
    private int _countA, _countB;

    /// <summary>
    /// The pool filter uses this, for example 10 per color gives 20, which must fit within
    /// maxCells.
    /// </summary>
    public int CombinedTarget => _target * 2;
    public DualColorChallenge(GemType a, GemType b, int targetPerColor)
    {
        _a = a; _b = b;
        _target = Mathf.Max(1, targetPerColor);
        Title = $"Clear {_target} {_a} and {_target} {_b}";
    }
    /// <summary>
    /// Both colors must reach the target; overshooting one does not help the other.
    /// </summary>
    public override bool IsComplete => _countA >= _target && _countB >= _target;
    public override string GetProgressText()
        => $"{Mathf.Min(_countA, _target)}/{_target} {_a}, {Mathf.Min(_countB, _target)}/{_target} {_b}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (info.clearedByType == null) return;
        if (info.clearedByType.TryGetValue(_a, out int na)) _countA += na;
        if (info.clearedByType.TryGetValue(_b, out int nb)) _countB += nb;
    }
}

// "Make matching runs along X, Y, and Z in the same level."
class AxisVarietyChallenge : GameChallenge
{
    private bool _x, _y, _z;
    public AxisVarietyChallenge() { Title = "Match on X, Y, and Z axes"; }
    public override bool IsComplete => _x && _y && _z;
    public override string GetProgressText()
    {
        // This counts how many of the three axes have appeared, for example X and Z seen gives
        // "2/3 axes".
        int n = (_x ? 1 : 0) + (_y ? 1 : 0) + (_z ? 1 : 0);
        return $"{n}/3 axes";
    }

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (info.runs == null) return;
        for (int i = 0; i < info.runs.Count; i++)
        {
            // Axis values other than X, Y and Z are ignored.
            switch (info.runs[i].Axis)
            {
                case Axis.X: _x = true; break;
                case Axis.Y: _y = true; break;
                case Axis.Z: _z = true; break;
            }
        }
    }
}

// "Clear N gems that were on the outer edge of the cube."
class EdgeClearChallenge : GameChallenge
{
    private readonly int _target;
    private int _count;

    public EdgeClearChallenge(int target)
    {
        _target = Mathf.Max(1, target);
        Title = $"Clear {_target} edge-position gems";
    }
    public override bool IsComplete => _count >= _target;
    public override string GetProgressText() => $"{Mathf.Min(_count, _target)}/{_target}";

    public override void OnResolveStep(ClearStepInfo info)
    {
        if (info.clearedCells == null || info.boardSize <= 0) return;
        for (int i = 0; i < info.clearedCells.Count; i++)
        {
            var p = info.clearedCells[i];
            if (IsEdge(p, info.boardSize)) _count++;
        }
    }

    /// <summary>
    /// A cell is on the edge when any of its coordinates is 0 or size - 1; on a size-3 board every
    /// cell except (1,1,1) qualifies.
    /// </summary>
    private static bool IsEdge(Vector3Int p, int size)
    {
        int last = size - 1;
        return p.x == 0 || p.x == last || p.y == 0 || p.y == last || p.z == 0 || p.z == last;
    }
}
