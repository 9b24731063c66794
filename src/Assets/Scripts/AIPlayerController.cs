/*
 * Runs a bot that plays a CubeGameManager level by itself in a coroutine. Each pass of the loop
 * waits until the game is initialized and not busy. It then takes one action in priority order:
 * chisel a last gem, play a best-scoring move in smart mode, play the hint move, play a setup move
 * from TryFindAnyMove, or spend a core charge on a shuffle. ExecuteMove can turn the cube with
 * CubeRotator first, then selects the source gem and turns the target cell into a one-step U/V
 * direction on that face. A repeat guard records every move that reaches TryMoveSelected, so the
 * loop can turn away from one move played too many times in a row. The loop ends through StopAI,
 * which win, lose and OnDisable all call.
 */
using System.Collections;
using TMPro;
using UnityEngine;

/// <summary>
/// Lightweight bot: uses CubeGameManager's existing path planner and
/// shuffle internals to solve levels on its own.
///
/// Add to any GameObject in the scene, wire the references, and either
/// let it auto-start in Play Mode or call StartAI() from a debug button.
/// </summary>
public class AIPlayerController : MonoBehaviour
{
    /// <summary>
    /// Both references may be left empty in the Inspector, because Awake and StartAI look them up
    /// in the scene, inactive objects included.
    /// </summary>
    [Header("References")]
    public CubeGameManager game;
    public CubeRotator rotator;

    [Header("Toggles")]
    public bool autoStart = true;
    /// <summary>
    /// This only gates the bot's own shuffle choices; every shuffle also needs game.enableShuffles
    /// and a core charge, and the idle fallback in the loop shuffles even when this is off.
    /// </summary>
    public bool allowShuffles = true;
    public bool allowEndgameChisel = true;
    public bool allowSetupMoves = true;
    /// <summary>
    /// When TryFindBestScoringMove succeeds, that pass skips the hint path and the repeat check.
    /// </summary>
    public bool smartMode = false;   // opt-in: uses TryFindBestScoringMove to find
                                     // large-combo moves before falling back to TryFindHint.
    public bool rotateForMoves = true;

    [Header("Timing")]
    public float moveDelay = 0.2f;
    public float retryDelay = 0.4f;
    public float afterShuffleDelay = 0.4f;
    public float afterChiselDelay = 0.3f;
    /// <summary>
    /// This is the number of identical consecutive moves (same from and to) after which
    /// IsRepeatMove reports true; with 4, the fifth attempt at the same move is turned aside.
    /// </summary>
    public int maxRepeatMoves = 4;
    /// <summary>
    /// This is the number of consecutive do-nothing passes before a forced shuffle; with 40 and
    /// retryDelay 0.4, that is 39 waits of 0.4 s, about 15.6 s, before the shuffle.
    /// </summary>
    public int idleShuffleThreshold = 40;

    /// <summary>
    /// This holds the running coroutine, or null when none runs; StartAI checks it so that only one
    /// loop can exist at a time.
    /// </summary>
    private Coroutine _loop;
    /// <summary>
    /// The loop tests this at the top of each pass, so setting it ends the loop at its next pass.
    /// </summary>
    private bool      _stopped;

    // Simple loop guard
    private Vector3Int _lastFrom;
    /// <summary>
    /// Together with _lastFrom, this is the last move handed to TryMoveSelected, compared by cell
    /// positions only.
    /// </summary>
    private Vector3Int _lastTo;
    /// <summary>
    /// This counts how many times in a row _lastFrom→_lastTo has been executed; it is 1 after the
    /// first execution.
    /// </summary>
    private int        _repeatCount;
    /// <summary>
    /// This counts consecutive passes that neither moved nor shuffled; every action resets it.
    /// </summary>
    private int        _idleTicks;

    // ── Unity lifecycle ─────────────────────────────────────────────────

    private void Awake()
    {
        if (game    == null) game    = FindObjectOfType<CubeGameManager>(true);
        if (rotator == null) rotator = FindObjectOfType<CubeRotator>(true);
    }

    private void Start()
    {
        // On the first activation OnEnable runs before Start, so this null check keeps Start from
        // launching a second loop.
        if (autoStart && _loop == null)
            StartAI();
    }

    private void OnEnable()
    {
        if (game != null)
        {
            // Subscribing here and unsubscribing in OnDisable keeps one registration per enable,
            // so a win or a loss halts the bot.
            game.OnWin  += StopAI;
            game.OnLose += StopAI;
        }

        if (autoStart && _loop == null)
            StartAI();
    }

    private void OnDisable()
    {
        // This clears _loop, so a later OnEnable can start a fresh loop.
        StopAI();

        if (game != null)
        {
            game.OnWin  -= StopAI;
            game.OnLose -= StopAI;
        }
    }

    // ── Public API ──────────────────────────────────────────────────────

    public void StartAI()
    {
        if (game    == null) game    = FindObjectOfType<CubeGameManager>(true);
        if (rotator == null) rotator = FindObjectOfType<CubeRotator>(true);

        // StopAI leaves this flag true, so it is reset here; otherwise a restarted loop would exit
        // at once.
        _stopped = false;
        if (_loop == null && game != null)
            _loop = StartCoroutine(AILoop());
    }

    public void StopAI()
    {
        _stopped = true;
        if (_loop != null)
        {
            StopCoroutine(_loop);
            _loop = null;
        }
    }

    // ── Main loop ───────────────────────────────────────────────────────

    private IEnumerator AILoop()
    {
        // The loop also ends when game becomes null, for example when the manager is destroyed.
        while (!_stopped && game != null)
        {
            // Not initialized yet: wait one frame and re-check, with no delay and no idle
            // counting.
            if (!game.IsInitialized)
            {
                yield return null;
                continue;
            }

            // Wait if busy
            if (game.IsBusy)
            {
                // Waiting while busy does not count as idle, so the forced-shuffle threshold only
                // sees passes with no possible action.
                yield return null;
                continue;
            }

            // Keep board framed
            if (rotateForMoves && rotator != null && rotator.cam != null)
                rotator.FitCameraToCube();

            // Chisel endgame
            if (allowEndgameChisel
                && game.RemainingGems > 0
                && game.RemainingGems < 3
                && game.CoreCharges > 0)
            {
                // The chisel fires with 1 or 2 gems left and at least one charge, for example
                // RemainingGems 2 and CoreCharges 1. The pass then waits afterChiselDelay and
                // re-evaluates from the top.
                game.TryChiselOneRemainingGem();
                yield return new WaitForSeconds(afterChiselDelay);
                _idleTicks = 0;
                continue;
            }

            // This records whether a move was executed this pass; it decides between starting the
            // next pass and falling through to setup moves, shuffling or idling.
            bool acted = false;

            // Smart mode: prefer the highest-scoring move (longest run or
            // largest staircase combo), so AI actually exercises the
            // staircase mechanic and gets combo SFX moments.
            if (smartMode
                && game.TryFindBestScoringMove(out var bestCand))
            {
                // ExecuteMove is yielded as a nested coroutine, so moveDelay starts only after the
                // rotation and the move request finish.
                yield return ExecuteMove(bestCand.FaceNormal, bestCand.From, bestCand.To);
                yield return new WaitForSeconds(moveDelay);
                acted = true;
            }
            else if (game.TryFindHint(out var faceNormal, out var from, out var to))
            {
                // Break repetitive loops
                if (IsRepeatMove(from, to))
                {
                    // When the hint has repeated too often, the first fallback is a different
                    // legal move, taken only if it is not itself a repeat; the out variables are
                    // overwritten by this call.
                    if (allowSetupMoves && game.TryFindAnyMove(
                            out faceNormal, out from, out to)
                        && !IsRepeatMove(from, to))
                    {
                        yield return ExecuteMove(faceNormal, from, to);
                        yield return new WaitForSeconds(moveDelay);
                        _idleTicks = 0;
                        continue;
                    }

                    // The second fallback is a shuffle. Resetting the guard afterwards lets the
                    // same hint be played again on the new board.
                    if (allowShuffles && game.enableShuffles && game.CoreCharges > 0)
                    {
                        game.TryShuffleUsingCoreCharge();
                        yield return new WaitForSeconds(afterShuffleDelay);
                        ResetRepeat();
                        _idleTicks = 0;
                        continue;
                    }
                }

                // This is reached for a non-repeating hint, or when neither fallback continued.
                yield return ExecuteMove(faceNormal, from, to);
                yield return new WaitForSeconds(moveDelay);
                acted = true;
            }

            // Setup moves are tried only when nothing was executed this pass.
            if (!acted
                && allowSetupMoves
                && game.TryFindAnyMove(out var setupFace, out var setupFrom, out var setupTo))
            {
                // A repeated setup move is never executed: the bot shuffles if it can, otherwise
                // it waits retryDelay without touching _idleTicks.
                if (IsRepeatMove(setupFrom, setupTo))
                {
                    if (allowShuffles && game.enableShuffles && game.CoreCharges > 0)
                    {
                        game.TryShuffleUsingCoreCharge();
                        yield return new WaitForSeconds(afterShuffleDelay);
                        ResetRepeat();
                        _idleTicks = 0;
                        continue;
                    }
                    yield return new WaitForSeconds(retryDelay);
                    continue;
                }

                yield return ExecuteMove(setupFace, setupFrom, setupTo);
                yield return new WaitForSeconds(moveDelay);
                acted = true;
            }

            if (acted)
            {
                _idleTicks = 0;
                continue;
            }

            // Nothing could be played: shuffle if the bot's shuffles are allowed, otherwise count
            // an idle pass.
            if (allowShuffles && game.enableShuffles && game.CoreCharges > 0)
            {
                game.TryShuffleUsingCoreCharge();
                yield return new WaitForSeconds(afterShuffleDelay);
                _idleTicks = 0;
            }
            else
            {
                _idleTicks++;

                // Stuck for long: shuffle even when the bot's own shuffles are off
                if (_idleTicks >= idleShuffleThreshold
                    && game.enableShuffles
                    && game.CoreCharges > 0)
                {
                    game.TryShuffleUsingCoreCharge();
                    yield return new WaitForSeconds(afterShuffleDelay);
                    _idleTicks = 0;
                    ResetRepeat();
                }
                else
                {
                    yield return new WaitForSeconds(retryDelay);
                }
            }
        }

        // This clears the handle when the loop ends by itself, so StartAI can start it again.
        _loop = null;
    }

    // ── Execute a single move ───────────────────────────────────────────

    private IEnumerator ExecuteMove(Vector3Int faceNormalLocal,
                                    Vector3Int from, Vector3Int to)
    {
        if (game == null) yield break;

        if (rotateForMoves && rotator != null)
            yield return rotator.RotateToFaceLocal(faceNormalLocal, 0.05f);

        if (game.IsBusy) yield break;

        // Without a view at the source cell the move is abandoned and the repeat guard is not
        // updated.
        if (game.TryGetView(from, out var fromView) && fromView != null)
            game.SelectGem(fromView);
        else
            yield break;

        // Convert the 'to' position into a direction on the gem's local surface
        var map = new CubeFaceMapping(faceNormalLocal, game.size);
        var delta = to - from;
        var uVec  = AxisToVec(map.UAxis);
        var vVec  = AxisToVec(map.VAxis);

        int du = 0, dv = 0;
        if      (delta == uVec)  du = +1;
        else if (delta == -uVec) du = -1;
        else if (delta == vVec)  dv = +1;
        else if (delta == -vVec) dv = -1;
        else yield break;

        // The result of TryMoveSelected is not read, so the repeat guard counts the attempt
        // whether or not the game accepted it.
        game.TryMoveSelected(du, dv);
        TrackRepeat(from, to);
    }

    // ── Helpers ─────────────────────────────────────────────────────────

    private static Vector3Int AxisToVec(Axis a)
    {
        // Any value other than X or Y maps to the Z unit vector.
        return a switch
        {
            Axis.X => new Vector3Int(1, 0, 0),
            Axis.Y => new Vector3Int(0, 1, 0),
            _      => new Vector3Int(0, 0, 1)
        };
    }

    private void TrackRepeat(Vector3Int from, Vector3Int to)
    {
        // The same pair as last time extends the count; any other pair restarts it at 1.
        if (from == _lastFrom && to == _lastTo)
            _repeatCount++;
        else
            _repeatCount = 1;

        _lastFrom = from;
        _lastTo   = to;
    }

    private bool IsRepeatMove(Vector3Int from, Vector3Int to)
    {
        // This is true only once this exact pair has been executed maxRepeatMoves times in a row.
        return from == _lastFrom && to == _lastTo && _repeatCount >= maxRepeatMoves;
    }

    private void ResetRepeat()
    {
        // A zero count keeps IsRepeatMove false until moves are tracked again.
        _repeatCount = 0;
        _lastFrom    = Vector3Int.zero;
        _lastTo      = Vector3Int.zero;
    }
}
