/*
 * Runs a match-three puzzle on a size×size×size grid of gems, with an optional blocked core cell
 * at the center. State lives in three parallel arrays: _cells holds gem types, _views holds the
 * scene objects and _blocked marks the core, and every move, clear, settle and shuffle must keep
 * _cells and _views in step. The player selects a gem and steps it along the face the camera looks
 * at. MoveRoutine then moves or swaps gems, drops them toward the cube's inside (opposite that
 * face's normal) and lets ResolveRoutine clear matches, before the lose, win, auto-clear and
 * deadlock checks run. Hint, best-move and deadlock searches try moves either on a cloned type
 * grid or on _cells, which they restore afterwards. Score, core charges and challenge progress
 * change through small helpers that raise events for the UI. While a routine runs, IsBusy makes
 * the selection, move, chisel and shuffle entry points return early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public class CubeGameManager : MonoBehaviour
{
    // ----------------------------
    // Gravity
    // ----------------------------
    public enum GravityMode
    {
        /// <summary>
        /// Only the gems that were moved or swapped fall toward gravity, and cleared cells stay
        /// empty.
        /// </summary>
        DropOnly = 0,
        /// <summary>
        /// When a move finds no match, every line along gravity is packed once. Lines are also
        /// packed after each clear, so cascades can form.
        /// </summary>
        GlobalSettle = 1
    }

    [Header("Rules")]
    public GravityMode gravityMode = GravityMode.DropOnly;
    public int autoShufflesOnDeadlock = 3;
    public bool enableDeadlocks = true;
    public bool enableShuffles = true;
    /// <summary>
    /// When true, a move that clears nothing is rolled back to a snapshot and is not counted. It is
    /// also required before a deadlock is reported.
    /// </summary>
    public bool requireMatchForMove = false;
    public GameObject corePrefab;

    // ----------------------------
    // Game flow / winning
    // ----------------------------
    public CubeVariantMode variant = CubeVariantMode.Casual;
    public CubeDifficulty difficulty = CubeDifficulty.Normal;

    [Header("Solvability Helpers")]
    [Tooltip("If enabled, any remaining gem types with only 1 or 2 instances will be recolored into other types so the level can't end with an unmatchable leftover.")]
    public bool preventSingletonRemainders = true;

    [Tooltip("If enabled, when fewer than 3 gems remain total (core excluded), the game will auto-clear them and count it as a win.")]
    public bool autoClearFinalRemainders = true;

    [Header("Board")]
    [Range(3, 15)] public int size = 5;
    /// <summary>
    /// Used as the exclusive upper bound for random type picks and as the length of the per-type
    /// count arrays, so GemType values are treated as integer indices 0..gemTypeCount-1.
    /// </summary>
    [Range(3, 6)] public int gemTypeCount = 6;
    /// <summary>
    /// Distance between neighbouring cell centers in cubeRoot's local space; LocalPositionFromCell
    /// multiplies the centered grid coordinates by it.
    /// </summary>
    public float cellSpacing = 1.05f;

    [Header("Core")]
    public bool useCore = true;
    /// <summary>
    /// Name of the trigger set on the core's Animator when the win sequence opens the core, after
    /// coreOpenDelay seconds.
    /// </summary>
    public string coreOpenAnimatorTrigger = "Open";
    public float coreOpenDelay = 0.25f;

    [Header("References")]
    public Transform cubeRoot;
    public Camera gameplayCamera;
    public GemView gemPrefab;
    public Material[] gemMaterials;

    [Header("Timings")]
    public float clearAnimDuration = 0.15f;
    /// <summary>
    /// Pause after a committed move or a shuffle before IsBusy is cleared and input is accepted
    /// again.
    /// </summary>
    public float busyCooldown = 0.05f;

    [Header("Challenges & Score")]
    public bool enableChallengesAndCharges = true;
    public int scorePerGemCleared = 10;
    public int scoreBonusPerChallenge = 250;
    public int scorePerRemainingChargeOnWin = 50;

    [Header("Charges From Big Matches")]
    public bool gainChargesOnBigMatch = true;

    /// <summary>
    /// A single match run at least this long grants chargesPerBigMatch charges. With a threshold of
    /// 5, runs of length 5 and 3 in one clear step give one grant.
    /// </summary>
    public int bigMatchLengthThreshold = 5;

    public int chargesPerBigMatch = 1;

    [Header("Mode Limits")]
    public float timeLimitSeconds = 0f;
    /// <summary>
    /// Zero or less disables the move limit. Moves counts only committed moves, so moves that are
    /// rolled back do not use it up.
    /// </summary>
    public int moveLimit = 0;

    // ----------------------------
    // Events
    // ----------------------------
    public event Action<int> OnMovesChanged;
    public event Action<int> OnShufflesChanged;

    public event Action<int> OnScoreChanged;
    public event Action<int> OnCoreChargesChanged;
    public event Action OnChallengesChanged;
    public event Action OnChallengeCompleted;
    public event Action<int> OnRemainingGemsChanged;

    public event Action OnDeadlockDetected;
    public event Action OnWin;
    public event Action OnWinSequenceComplete;
    public event Action OnLose;
    public event Action<int> OnMatchesMadeChanged;
    public event Action OnShuffled;
    public event Action<float> OnTimerChanged;
    /// <summary>
    /// Passes the per-type count of gems in one clear step and the total cleared. It and
    /// OnMatchesByType are raised only when challenges and charges are enabled.
    /// </summary>
    public event Action<Dictionary<GemType, int>, int> OnGemsCleared;
    public event Action<Dictionary<GemType, int>> OnMatchesByType;

    // ----------------------------
    // SFX broadcasts
    // ----------------------------
    public event Action OnChiselUsed;
    public event Action OnAutoClearRemainders;
    public event Action OnHintUsed;
    public event Action<bool> OnMoveCleared; // true = cleared any gem

    // ---- SFX sources (assign in Inspector or auto-create) ----
    [Header("Audio")]
    public AudioSfxController sfx;
    public AudioSource victorySource;
    public AudioClip victoryClip;

    /// <summary>
    /// Clamped to at least zero at Start, and ignored (charges start at zero) when challenges and
    /// charges are disabled.
    /// </summary>
    public int startingCoreCharges;
    public bool loseIfStrandedWithNoCharges;

    // ----------------------------
    // Active challenges getter for UI
    // ----------------------------
    public IReadOnlyList<GameChallenge> ActiveChallenges => _activeChallenges;

    // PUBLIC for UI:
    public bool IsBusy { get; private set; } = false;
    public int ShufflesRemaining { get; private set; } = 0;

    public int Moves { get; private set; }

    // Public state
    public int Score { get; private set; }
    public int CoreCharges { get; private set; }
    public int RemainingGems { get; private set; }
    /// <summary>
    /// Counts match runs reported by CubeMatch3D.FindMatchRuns, not gems, so one clear step that
    /// forms two runs adds two.
    /// </summary>
    public int MatchesMade { get; private set; } = 0;
    public bool IsInitialized { get; private set; } = false;
    /// <summary>
    /// Seconds of play, counted only while the timer runs; it stops advancing once the game has
    /// ended.
    /// </summary>
    public float ElapsedTime { get; private set; } = 0f;

    // Internal state
    private bool _hasEnded = false;
    /// <summary>
    /// Set at Start and cleared on any win or loss.
    /// </summary>
    private bool _timerRunning = false;

    /// <summary>
    /// The six outward face directions in cubeRoot's local space. Hint and move searches walk them
    /// in this order, so earlier faces win ties.
    /// </summary>
    static readonly Vector3Int[] AllFaceNormals = new Vector3Int[]
    {
        Vector3Int.right,   // E (+X)
        Vector3Int.left,    // W (-X)
        Vector3Int.up,      // U (+Y)
        Vector3Int.down,    // D (-Y)
        new Vector3Int(0,0,1),  // (+Z)
        new Vector3Int(0,0,-1)  // (-Z)
    };

    /// <summary>
    /// A null entry is an empty slot. The core cell is also null, so emptiness checks must consult
    /// _blocked as well.
    /// </summary>
    private GemType?[,,] _cells;
    /// <summary>
    /// Holds the scene object for each filled cell, or null; it must mirror _cells cell for cell.
    /// </summary>
    private GemView[,,] _views;
    /// <summary>
    /// Only the core cell is ever set. Blocked cells stop gravity, visibility rays and settle
    /// lines, and count as solid for exposure.
    /// </summary>
    private bool[,,] _blocked;
    /// <summary>
    /// Set only when useCore is on; InitBoard stores the center cell here.
    /// </summary>
    private Vector3Int _coreCell;
    /// <summary>
    /// Spawned from corePrefab, if one is assigned, as a child of cubeRoot.
    /// </summary>
    private GameObject _coreInstance;
    /// <summary>
    /// First Animator found under the core instance; it may stay null, in which case the open
    /// trigger is skipped.
    /// </summary>
    private Animator _coreAnimator;

    /// <summary>
    /// Currently selected gem view. ClearSelection deselects it before any board change.
    /// </summary>
    private GemView _selected;
    /// <summary>
    /// Created once in Awake and shared by board filling, challenge picking, shuffles and type
    /// balancing.
    /// </summary>
    private System.Random _rng;

    // Internal systems
    private CoreChallengeSystem _challengeSystem;
    private List<GameChallenge> _activeChallenges = new();

    /// <summary>
    /// Runs before Start, so the fallbacks for root and camera and the random generator exist
    /// before InitBoard uses them.
    /// </summary>
    private void Awake()
    {
        // Falls back to this object's transform and the main camera when the inspector references
        // are empty.
        if (cubeRoot == null) cubeRoot = this.transform;
        if (gameplayCamera == null) gameplayCamera = Camera.main;

        ShufflesRemaining = 0;
        _rng = new System.Random();

        // For an even size no single cell sits at the center, so the core is offset toward the
        // high corner. Only a warning is logged; play continues.
        if (size % 2 == 0 && useCore)
        {
            Debug.LogWarning($"Cube size {size} is even. A single center cell is ambiguous; " +
                             $"core will be placed at ({size / 2},{size / 2},{size / 2}). " +
                             $"Consider odd sizes (5,7,9...).");
        }
    }

    /// <summary>
    /// InitBoard must run first because it creates the arrays that exposure and gem counting read.
    /// </summary>
    private void Start()
    {
        // Any shuffle started inside InitBoard runs to completion within that call, because
        // ShuffleUntilPlayableRoutine never yields a wait, so the board is final before gems are
        // counted.
        InitBoard();
        UpdateExposedColliders();

        Score = 0;
        CoreCharges = enableChallengesAndCharges ? Mathf.Max(0, startingCoreCharges) : 0;
        RemainingGems = CountRemainingGems();
        MatchesMade = 0;

        ElapsedTime = 0f;
        _hasEnded = false;
        _timerRunning = true;

        if (enableChallengesAndCharges)
        {
            // Builds the challenge system for this board and picks three challenges. When
            // challenges are disabled the list is emptied, so the UI getter returns nothing.
            _challengeSystem = new CoreChallengeSystem(size, useCore);

            // Pick 3 challenges at game start for placeholder UI
            _activeChallenges = _challengeSystem.PickRandomChallenges(_rng, 3);
        }
        else
        {
            _activeChallenges.Clear();
        }

        // Broadcasts every starting value so listeners subscribed earlier show the initial state.
        OnMovesChanged?.Invoke(Moves);
        OnShufflesChanged?.Invoke(ShufflesRemaining);
        OnScoreChanged?.Invoke(Score);
        OnCoreChargesChanged?.Invoke(CoreCharges);
        OnRemainingGemsChanged?.Invoke(RemainingGems);
        OnMatchesMadeChanged?.Invoke(MatchesMade);
        OnChallengesChanged?.Invoke();
        OnTimerChanged?.Invoke(ElapsedTime);

        // Set last, after all state and events are ready.
        IsInitialized = true;
    }

    /// <summary>
    /// Advances the timer each frame and reports it. Once _hasEnded is set, nothing here runs
    /// again.
    /// </summary>
    private void Update()
    {
        if (_hasEnded) return;

        if (_timerRunning)
        {
            ElapsedTime += Time.deltaTime;
            OnTimerChanged?.Invoke(ElapsedTime);

            // The time loss needs gems left on the board, so a board that has just been cleared
            // never turns into a loss.
            if (timeLimitSeconds > 0f && ElapsedTime >= timeLimitSeconds && RemainingGems > 0)
            {
                Debug.Log("LOSE: Time expired.");
                _timerRunning = false;
                _hasEnded = true;
                OnLose?.Invoke();
            }
        }
    }

    /// <summary>
    /// Called when the cube's orientation settles. Exposure does not depend on orientation, but
    /// refreshing it here is harmless. Clearing the selection stops a later TryMoveSelected from
    /// moving a gem picked on another face, since MoveRoutine reads the active face at move time.
    /// </summary>
    public void NotifyRotationSnappedOrChanged()
    {
        if (IsBusy) return;

        UpdateExposedColliders();
        ClearSelection();
    }

    /// <summary>
    /// Returns the local face normal most aligned with the direction from cube to camera, by taking
    /// the axis with the largest absolute component. Ties favour X, then Y. For example, a local
    /// direction of (0.2, -0.9, 0.3) gives down.
    /// </summary>
    public Vector3Int GetActiveFaceNormalLocal()
    {
        Vector3 camDirWorld = (gameplayCamera.transform.position - cubeRoot.position).normalized;
        Vector3 camDirLocal = cubeRoot.InverseTransformDirection(camDirWorld);

        Vector3 a = new Vector3(Mathf.Abs(camDirLocal.x), Mathf.Abs(camDirLocal.y), Mathf.Abs(camDirLocal.z));
        if (a.x >= a.y && a.x >= a.z) return camDirLocal.x >= 0 ? Vector3Int.right : Vector3Int.left;
        if (a.y >= a.x && a.y >= a.z) return camDirLocal.y >= 0 ? Vector3Int.up : Vector3Int.down;
        return camDirLocal.z >= 0 ? new Vector3Int(0, 0, 1) : new Vector3Int(0, 0, -1);
    }

    /// <summary>
    /// Tapping the selected gem again deselects it. Tapping another gem moves the highlight to it.
    /// </summary>
    public void SelectGem(GemView gem)
    {
        if (IsBusy || gem == null) return;

        if (_selected == gem)
        {
            ClearSelection();
            return;
        }

        ClearSelection();
        _selected = gem;
        _selected.SetSelected(true);
    }

    /// <summary>
    /// Only a move along exactly one face axis is accepted: (1,0) passes, while (0,0) and (1,-1)
    /// are ignored.
    /// </summary>
    public void TryMoveSelected(int uStep, int vStep)
    {
        if (IsBusy) return;
        if (_selected == null) return;
        if ((uStep == 0 && vStep == 0) || (uStep != 0 && vStep != 0)) return; // strict cardinal only
        StartCoroutine(MoveRoutine(uStep, vStep));
    }

    /// <summary>
    /// Returns false both for out-of-range cells and for in-range cells that have no view.
    /// </summary>
    public bool TryGetView(Vector3Int cell, out GemView view)
    {
        view = null;
        if (!InBounds(cell)) return false;
        view = _views[cell.x, cell.y, cell.z];
        return view != null;
    }

    /// <summary>
    /// Converts a grid cell to world space using the same centered layout as gem placement.
    /// </summary>
    public Vector3 GetWorldPositionOfCell(Vector3Int cell)
    {
        return cubeRoot.TransformPoint(LocalPositionFromCell(cell));
    }

    // =========================================================
    // NotifyHintUsed
    // =========================================================
    public void NotifyHintUsed() => OnHintUsed?.Invoke();

    // =========================================================
    // TryChiselSpecificCell  (for tap-to-target chisel)
    // =========================================================
    public bool TryChiselSpecificCell(Vector3Int cell)
    {
        if (IsBusy) return false;
        if (CoreCharges <= 0) return false;
        if (!InBounds(cell) || IsBlocked(cell) || !_cells[cell.x, cell.y, cell.z].HasValue) return false;
        StartCoroutine(ChiselRoutine(cell));
        return true;
    }

    // =========================================================
    // TryFindHint  (returns top-1 move from best scoring path)
    // =========================================================
    public bool TryFindHint(
        out Vector3Int faceNormalLocal,
        out Vector3Int from,
        out Vector3Int to)
    {
        // These defaults are what callers receive when no hint exists.
        faceNormalLocal = Vector3Int.right;
        from = Vector3Int.zero;
        to = Vector3Int.zero;

        // The arrays are null until Start has run InitBoard.
        if (_cells == null || _views == null || _blocked == null) return false;

        // There are four passes. First the active face, then the other faces, each accepting only
        // moves whose resulting match includes a moved gem. Then the same two scopes accept any
        // match. The first pass that finds something returns its best move and its face.
        Vector3Int activeFace = GetActiveFaceNormalLocal();

        // Pass 1 — active face, prefer moves that include a just-moved gem
        if (TryFindBestHint(activeFace, true, out from, out to))
        {
            faceNormalLocal = activeFace;
            return true;
        }

        // Pass 2 — all faces, prefer moves that include a just-moved gem
        for (int fi = 0; fi < AllFaceNormals.Length; fi++)
        {
            Vector3Int fn = AllFaceNormals[fi];
            if (fn == activeFace) continue;
            if (TryFindBestHint(fn, true, out from, out to))
            {
                faceNormalLocal = fn;
                return true;
            }
        }

        // Pass 3 — active face, any match
        if (TryFindBestHint(activeFace, false, out from, out to))
        {
            faceNormalLocal = activeFace;
            return true;
        }

        // Pass 4 — all faces, any match
        for (int fi = 0; fi < AllFaceNormals.Length; fi++)
        {
            Vector3Int fn = AllFaceNormals[fi];
            if (fn == activeFace) continue;
            if (TryFindBestHint(fn, false, out from, out to))
            {
                faceNormalLocal = fn;
                return true;
            }
        }

        return false;
    }

    // =========================================================
    // TryFindBestScoringMove
    // Searches ALL faces, returns the move whose preview
    // yields the highest match score.
    // =========================================================
    public struct MoveCandidate
    {
        /// <summary>
        /// Face whose axes define the step and whose opposite gives the gravity used in the
        /// preview.
        /// </summary>
        public Vector3Int FaceNormal;
        public Vector3Int From;
        public Vector3Int To;
        public int Score;   // preview match score
    }

    /// <summary>
    /// Scores every legal move on every face and keeps the highest. Unlike TryFindBestHint, it does
    /// not require the destination to be visible on that face. On a tie the first candidate found,
    /// in face, u, v and step order, is kept.
    /// </summary>
    public bool TryFindBestScoringMove(out MoveCandidate best)
    {
        best = default;
        if (_cells == null || _views == null || _blocked == null) return false;

        // Starting from the lowest int means the first move that evaluates successfully always
        // becomes the current best.
        int bestScore = int.MinValue;
        bool found = false;

        for (int fi = 0; fi < AllFaceNormals.Length; fi++)
        {
            Vector3Int fn = AllFaceNormals[fi];
            CubeFaceMapping map0 = new CubeFaceMapping(fn, size);
            Vector3Int gravity = -fn;

            // The four cardinal steps on this face, plus and minus along its U and V axes.
            Vector3Int[] steps = new Vector3Int[]
            {
                AxisToVec(map0.UAxis), -AxisToVec(map0.UAxis),
                AxisToVec(map0.VAxis), -AxisToVec(map0.VAxis)
            };

            for (int u = 0; u < size; u++)
            {
                for (int v = 0; v < size; v++)
                {
                    // The source must be the front-most gem seen through face slot (u,v), and it
                    // must touch an empty or outside neighbour.
                    if (!TryGetVisibleGemOnFace(fn, u, v, out Vector3Int src)) continue;
                    if (!IsExposedToAir(src.x, src.y, src.z)) continue;

                    foreach (var st in steps)
                    {
                        Vector3Int dst = src + st;
                        if (!InBounds(dst) || IsBlocked(dst)) continue;
                        // A destination is usable if it is empty or holds a gem that is itself
                        // exposed. Buried neighbours can't be swapped into.
                        if (!IsTrulyEmpty(dst) && !IsExposedToAir(dst.x, dst.y, dst.z)) continue;

                        // Passing false here accepts any match the move produces, whether or not
                        // it includes a moved gem.
                        if (!EvaluateMoveForHint(src, dst, gravity, false, out int sc)) continue;

                        if (sc > bestScore)
                        {
                            bestScore = sc;
                            best = new MoveCandidate
                            {
                                FaceNormal = fn,
                                From = src,
                                To = dst,
                                Score = sc
                            };
                            found = true;
                        }
                    }
                }
            }
        }

        return found;
    }

    /// <summary>
    /// Returns the first move that is legal by the same geometric rules as MoveRoutine, without
    /// checking whether it makes a match.
    /// </summary>
    public bool TryFindAnyMove(
    out Vector3Int faceNormalLocal,
    out Vector3Int from,
    out Vector3Int to)
    {
        faceNormalLocal = Vector3Int.right;
        from = Vector3Int.zero;
        to = Vector3Int.zero;

        // Scan order is face, then u, then v, then step, so the result is deterministic for a
        // given board.
        for (int fi = 0; fi < AllFaceNormals.Length; fi++)
        {
            Vector3Int fn = AllFaceNormals[fi];

            CubeFaceMapping map = new CubeFaceMapping(fn, size);

            Vector3Int[] steps = new Vector3Int[]
            {
            AxisToVec(map.UAxis),
            -AxisToVec(map.UAxis),
            AxisToVec(map.VAxis),
            -AxisToVec(map.VAxis)
            };

            for (int u = 0; u < size; u++)
            {
                for (int v = 0; v < size; v++)
                {
                    if (!TryGetVisibleGemOnFace(fn, u, v, out Vector3Int src))
                        continue;

                    if (!IsExposedToAir(src.x, src.y, src.z))
                        continue;

                    foreach (var st in steps)
                    {
                        Vector3Int dst = src + st;

                        if (!InBounds(dst))
                            continue;

                        if (IsBlocked(dst))
                            continue;

                        bool dstEmpty = IsTrulyEmpty(dst);

                        if (!dstEmpty && !IsExposedToAir(dst.x, dst.y, dst.z))
                            continue;

                        faceNormalLocal = fn;
                        from = src;
                        to = dst;
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Finds the highest-scoring move on one face. Besides the exposure checks, both the source and
    /// the destination must be visible through that face.
    /// </summary>
    private bool TryFindBestHint(
        Vector3Int faceNormal,
        bool requireMovedInMatch,
        out Vector3Int bestFrom,
        out Vector3Int bestTo)
    {
        bestFrom = Vector3Int.zero;
        bestTo = Vector3Int.zero;

        CubeFaceMapping map = new CubeFaceMapping(faceNormal, size);

        Vector3Int n = faceNormal;
        Vector3Int gravity = -n;

        // Steps follow this face's U and V axes, matching the deltas MoveRoutine builds from
        // player input on the same face.
        Vector3Int[] steps = new Vector3Int[]
        {
        AxisToVec(map.UAxis),
        -AxisToVec(map.UAxis),
        AxisToVec(map.VAxis),
        -AxisToVec(map.VAxis)
        };

        int bestScore = int.MinValue;
        bool found = false;

        for (int u = 0; u < size; u++)
        {
            for (int v = 0; v < size; v++)
            {
                if (!TryGetVisibleGemOnFace(faceNormal, u, v, out Vector3Int src))
                    continue;

                if (!IsExposedToAir(src.x, src.y, src.z))
                    continue;

                foreach (var st in steps)
                {
                    Vector3Int dst = src + st;

                    if (!InBounds(dst)) continue;
                    if (IsBlocked(dst)) continue;

                    bool dstEmpty = IsTrulyEmpty(dst);

                    // An empty destination counts only if nothing (gem or core) lies in front of
                    // it along its face ray. An occupied destination must be the front-most gem
                    // there.
                    if (dstEmpty)
                    {
                        if (!IsVisibleEmptySlotOnFace(faceNormal, dst))
                            continue;
                    }
                    else
                    {
                        if (!IsExposedToAir(dst.x, dst.y, dst.z))
                            continue;

                        if (!IsVisibleGemOnFace(faceNormal, dst))
                            continue;
                    }

                    // Scores with gravity pointing away from this face, the same direction
                    // MoveRoutine would use if this face were active.
                    if (!EvaluateMoveForHint(
                        src,
                        dst,
                        gravity,
                        requireMovedInMatch,
                        out int score))
                    {
                        continue;
                    }

                    // Scores containing a moved gem carry a 10,000 bonus, so on the passes that
                    // accept any match those moves still rank above ones that only re-count
                    // existing matches.
                    if (score > bestScore)
                    {
                        bestScore = score;
                        bestFrom = src;
                        bestTo = dst;
                        found = true;
                    }
                }
            }
        }

        return found;
    }

    // ---------------------------------------------------------
    // Visibility helpers
    // ---------------------------------------------------------

    private bool TryGetVisibleGemOnFace(
        Vector3Int faceNormal,
        int u,
        int v,
        out Vector3Int cell)
    {
        // Walks the cells that map.RaySurfaceToInside lists for face slot (u,v), in list order,
        // and returns the first filled cell found before any blocked cell.
        CubeFaceMapping map = new CubeFaceMapping(faceNormal, size);
        var ray = map.RaySurfaceToInside(u, v, size);

        for (int i = 0; i < ray.Count; i++)
        {
            Vector3Int p = ray[i];

            // blocked blocks the ray — core hides whatever is behind it
            if (_blocked[p.x, p.y, p.z])
            {
                cell = default;
                return false;
            }

            // first filled cell wins, empty slots are skipped
            if (_cells[p.x, p.y, p.z].HasValue)
            {
                cell = p;
                return true;
            }
        }

        cell = default;
        return false;
    }

    /// <summary>
    /// True only when the given cell is exactly the front gem of the face slot it maps to. A filled
    /// cell behind another gem returns false.
    /// </summary>
    private bool IsVisibleGemOnFace(
        Vector3Int faceNormal,
        Vector3Int cell)
    {
        CubeFaceMapping map = new CubeFaceMapping(faceNormal, size);
        Vector2Int uv = map.ToUV(cell);

        if (!TryGetVisibleGemOnFace(faceNormal, uv.x, uv.y, out Vector3Int visibleCell))
            return false;

        return visibleCell == cell;
    }

    /// <summary>
    /// Walks the ray of the cell's face slot. It fails as soon as a gem or the core comes first,
    /// and also fails if the cell never appears on the ray.
    /// </summary>
    private bool IsVisibleEmptySlotOnFace(
        Vector3Int faceNormal,
        Vector3Int cell)
    {
        CubeFaceMapping map = new CubeFaceMapping(faceNormal, size);
        Vector2Int uv = map.ToUV(cell);
        var ray = map.RaySurfaceToInside(uv.x, uv.y, size);

        for (int i = 0; i < ray.Count; i++)
        {
            Vector3Int p = ray[i];

            // core blocks what's behind — slot is hidden if we hit it before reaching cell
            if (_blocked[p.x, p.y, p.z]) return false;

            // a gem sits in front of this slot — slot is hidden
            if (_cells[p.x, p.y, p.z].HasValue) return false;

            // reached our cell with nothing in front — slot is visible
            if (p == cell) return true;
        }

        return false;
    }

    /// <summary>
    /// Previews a move on a clone of _cells; the live board is untouched. Every gem gets an integer
    /// id so that, after drops and an optional settle, the moved gems can still be found. The score
    /// is the number of matched cells plus 10,000 if any moved gem is among them. A 3-match
    /// including the moved gem scores 10,003, while a 4-match elsewhere scores 4.
    /// </summary>
    private bool EvaluateMoveForHint(
        Vector3Int from,
        Vector3Int to,
        Vector3Int gravity,
        bool requireMovedInMatch,
        out int score)
    {
        score = int.MinValue;

        GemType?[,,] temp = (GemType?[,,])_cells.Clone();
        // Ids follow gems as they move: -1 marks blocked cells, -2 marks empty ones and
        // non-negative values mark individual gems.
        int[,,] ids = new int[size, size, size];

        // Uses the live _blocked array but the preview's types, so cells emptied earlier in the
        // preview count as empty.
        bool IsEmpty(Vector3Int p)
        {
            return InBounds(p)
                && !_blocked[p.x, p.y, p.z]
                && !temp[p.x, p.y, p.z].HasValue;
        }

        void Move(Vector3Int a, Vector3Int b)
        {
            temp[b.x, b.y, b.z] = temp[a.x, a.y, a.z];
            temp[a.x, a.y, a.z] = null;

            ids[b.x, b.y, b.z] = ids[a.x, a.y, a.z];
            // The source becomes empty, so its id is reset to the empty marker, just as its type
            // becomes null.
            ids[a.x, a.y, a.z] = -2;
        }

        void Swap(Vector3Int a, Vector3Int b)
        {
            var type = temp[a.x, a.y, a.z];
            temp[a.x, a.y, a.z] = temp[b.x, b.y, b.z];
            temp[b.x, b.y, b.z] = type;

            int id = ids[a.x, a.y, a.z];
            ids[a.x, a.y, a.z] = ids[b.x, b.y, b.z];
            ids[b.x, b.y, b.z] = id;
        }

        // Slides a gem along gravity until the next cell is out of range, blocked or filled. The
        // landing cell is returned so its id can be recorded.
        Vector3Int Drop(Vector3Int start)
        {
            if (!temp[start.x, start.y, start.z].HasValue)
                return start;

            Vector3Int cur = start;

            while (InBounds(cur + gravity) && IsEmpty(cur + gravity))
            {
                cur += gravity;
            }

            if (cur != start)
            {
                Move(start, cur);
            }

            return cur;
        }

        int nextId = 0;

        for (int x = 0; x < size; x++)
        {
            for (int y = 0; y < size; y++)
            {
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z])
                    {
                        ids[x, y, z] = -1;
                        continue;
                    }

                    ids[x, y, z] = temp[x, y, z].HasValue ? nextId++ : -2;
                }
            }
        }

        HashSet<int> movedIds = new HashSet<int>();

        // Follows MoveRoutine: a gem moving into an empty cell falls from there, while a swap lets
        // both gems fall from their new cells.
        if (IsEmpty(to))
        {
            Move(from, to);

            Vector3Int landed = Drop(to);
            movedIds.Add(ids[landed.x, landed.y, landed.z]);
        }
        else
        {
            Swap(from, to);

            Vector3Int a = Drop(from);
            Vector3Int b = Drop(to);

            movedIds.Add(ids[a.x, a.y, a.z]);
            movedIds.Add(ids[b.x, b.y, b.z]);
        }

        // Collects every match on the previewed grid, not only those touching the move.
        HashSet<Vector3Int> matches = CubeMatch3D.FindAllMatches(temp, size);

        // Optional GlobalSettle support for the preview.
        if (matches.Count == 0 && gravityMode == GravityMode.GlobalSettle)
        {
            SettleTypesAndIdsOnly(temp, ids, gravity);
            matches = CubeMatch3D.FindAllMatches(temp, size);
        }

        if (matches.Count == 0)
            return false;

        // Any matched cell whose id belongs to a moved gem marks the match as caused by the move.
        bool containsMoved = false;

        foreach (var c in matches)
        {
            int id = ids[c.x, c.y, c.z];

            if (movedIds.Contains(id))
            {
                containsMoved = true;
                break;
            }
        }

        if (requireMovedInMatch && !containsMoved)
            return false;

        score = matches.Count + (containsMoved ? 10_000 : 0);
        return true;
    }

    /// <summary>
    /// Does what SettleAll does, but on the preview's types and ids, leaving views and _cells
    /// alone.
    /// </summary>
    private void SettleTypesAndIdsOnly(
        GemType?[,,] t,
        int[,,] ids,
        Vector3Int gravityDir)
    {
        Axis gravityAxis =
            gravityDir.x != 0 ? Axis.X :
            gravityDir.y != 0 ? Axis.Y :
            Axis.Z;

        // Index of the cell at the far end in the gravity direction. For gravity (0,-1,0) it is 0;
        // for (0,0,1) it is size-1.
        int axisBottomIndex = GetAxisBottomIndex(gravityDir);

        Vector3Int forward = -gravityDir;

        for (int a = 0; a < size; a++)
        {
            for (int b = 0; b < size; b++)
            {
                // Builds one line of cells from the gravity end, stepping against gravity. The
                // pair (a,b) picks which line is processed.
                List<Vector3Int> line = new List<Vector3Int>(size);

                Vector3Int start = MakePos(
                    gravityAxis,
                    axisBottomIndex,
                    a,
                    b);

                Vector3Int p = start;

                for (int i = 0; i < size; i++)
                {
                    line.Add(p);
                    p += forward;
                }

                int segStart = 0;

                // The loop runs one index past the end so the final segment is also packed.
                // Blocked cells split a line: with size 5 and the core at index 2, segments 0–1
                // and 3–4 are packed separately.
                for (int i = 0; i <= line.Count; i++)
                {
                    bool lineEnded = (i == line.Count);
                    bool blockedHere = !lineEnded && _blocked[line[i].x, line[i].y, line[i].z];

                    if (lineEnded || blockedHere)
                    {
                        int segEnd = i - 1;

                        PackSegmentTypesAndIdsOnly(
                            t,
                            ids,
                            line,
                            segStart,
                            segEnd);

                        segStart = i + 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compacts one segment toward its start, the gravity end, keeping the gems' order and carrying
    /// their ids along. An empty range (start &gt; end) does nothing.
    /// </summary>
    private void PackSegmentTypesAndIdsOnly(
        GemType?[,,] t,
        int[,,] ids,
        List<Vector3Int> line,
        int start,
        int end)
    {
        if (start > end) return;

        List<GemType> existing = new List<GemType>(end - start + 1);
        List<int> existingIds = new List<int>(end - start + 1);

        for (int i = start; i <= end; i++)
        {
            Vector3Int p = line[i];

            var v = t[p.x, p.y, p.z];

            if (v.HasValue)
            {
                existing.Add(v.Value);
                existingIds.Add(ids[p.x, p.y, p.z]);
            }
        }

        for (int i = start; i <= end; i++)
        {
            Vector3Int p = line[i];

            t[p.x, p.y, p.z] = null;
            ids[p.x, p.y, p.z] = -2;
        }

        for (int i = 0; i < existing.Count; i++)
        {
            Vector3Int p = line[start + i];

            t[p.x, p.y, p.z] = existing[i];
            ids[p.x, p.y, p.z] = existingIds[i];
        }
    }

    // =========================================================
    // MOVE ROUTINE
    // =========================================================
    private IEnumerator MoveRoutine(int uStep, int vStep)
    {
        // IsBusy is raised before any check, so every early exit below must clear it again.
        IsBusy = true;

        if (_hasEnded) { IsBusy = false; yield break; }

        // Gravity points from the visible face into the cube, so dropped gems move away from the
        // viewer.
        Vector3Int faceN = GetActiveFaceNormalLocal();
        Vector3Int gravity = -faceN;

        // The snapshot is taken before anything changes, so a move that clears nothing can restore
        // the exact types.
        GemType?[,,] snapshot = null;
        if (requireMatchForMove)
            snapshot = (GemType?[,,])_cells.Clone();

        // Read before ClearSelection nulls the reference. TryMoveSelected checked it was set, and
        // the coroutine reaches this point without yielding.
        Vector3Int from = _selected.Cell;

        CubeFaceMapping map = new CubeFaceMapping(faceN, size);
        // Turns the face-space step into a grid delta. If UAxis is X and uStep is -1, the delta is
        // (-1,0,0).
        Vector3Int delta = AxisToVec(map.UAxis) * uStep + AxisToVec(map.VAxis) * vStep;
        Vector3Int to = from + delta;

        if (!InBounds(to) || IsBlocked(to)) { IsBusy = false; yield break; }

        bool toEmpty = IsTrulyEmpty(to);

        // A filled destination can only be swapped with if it touches empty space or the outside.
        if (!toEmpty && !IsExposedToAir(to.x, to.y, to.z))
        {
            IsBusy = false;
            yield break;
        }

        ClearSelection();

        bool movedAnything = false;

        // A gem moving into an empty cell falls from there. A swap drops both gems from their new
        // positions. The drop result picks the sound effect.
        if (toEmpty)
        {
            MoveGem(from, to);
            movedAnything |= DropGem(to, gravity);
        }
        else
        {
            SwapGems(from, to);
            bool a = DropGem(from, gravity);
            bool b = DropGem(to, gravity);
            movedAnything = a || b;
        }

        if (sfx != null) { if (movedAnything) sfx.PlayMoveWithDrop(); else sfx.PlayMove(); }

        bool clearedAny = false;
        // The callback receives whether any gem was cleared during resolution.
        yield return ResolveRoutine(gravity, (v) => clearedAny = v);

        // Rolling back replaces _cells with the snapshot. MoveGem and SwapGems have already moved
        // the view objects, so all views are rebuilt. No score or charges were awarded, because
        // nothing cleared.
        if (requireMatchForMove && !clearedAny)
        {
            _cells = snapshot;
            RebuildAllViews();
            UpdateExposedColliders();

            // Move did not commit, so challenges should not advance
            NotifyChallengesMoveFinished(false);

            IsBusy = false;
            yield break;
        }

        // Optional safety: normalize lone/couple leftovers into existing triples.
        if (preventSingletonRemainders)
            ApplySingletonRemainderMerge();

        // Only committed moves are counted and broadcast.
        Moves++;
        OnMovesChanged?.Invoke(Moves);

        // Only now do challenges see that a real move finished
        NotifyChallengesMoveFinished(clearedAny);

        // Cleared flag for SFX (true if any gem was cleared this move)
        OnMoveCleared?.Invoke(clearedAny);

        UpdateRemainingGems();

        // move limit lose (unless the endgame auto-clear below wins)
        if (moveLimit > 0 && Moves >= moveLimit && RemainingGems > 0 && !(autoClearFinalRemainders && RemainingGems < 3))
        {
            Debug.Log("LOSE: Move limit reached.");
            _hasEnded = true;
            _timerRunning = false;
            OnLose?.Invoke();
            IsBusy = false;
            yield break;
        }

        if (RemainingGems == 0)
        {
            yield return CompleteWinRoutine();
            IsBusy = false;
            yield break;
        }

        // Endgame: with <3 gems left, do NOT require match; auto-clear remainder compatible with "Prevent lone gems".
        if (autoClearFinalRemainders && RemainingGems < 3)
        {
            Debug.Log($"WIN: Only {RemainingGems} gem(s) left; auto-clearing remainders.");
            OnAutoClearRemainders?.Invoke();
            yield return ClearAllRemainingGemsRoutine();
            UpdateRemainingGems();

            if (RemainingGems == 0)
            {
                yield return CompleteWinRoutine();
                IsBusy = false;
                yield break;
            }
        }

        // if endgame stuck and out of charges, LOSE
        if (RemainingGems < 3)
        {
            if (enableDeadlocks && enableChallengesAndCharges && CoreCharges <= 0 && !HasAnyValidMove())
            {
                Debug.Log("LOSE: Stranded with no charges and no clearing moves.");
                _hasEnded = true;
                _timerRunning = false;
                OnLose?.Invoke();
                IsBusy = false;
                yield break;
            }

            UpdateExposedColliders();
            yield return new WaitForSeconds(busyCooldown);
            IsBusy = false;
            yield break;
        }

        // A deadlock is only announced here. Nothing is shuffled automatically, and a shuffle must
        // be requested through TryShuffleUntilPlayable's charged entry point.
        if (enableDeadlocks && requireMatchForMove && RemainingGems >= 3 && !HasAnyValidMove())
        {
            Debug.Log("DEADLOCK: No matches; player can shuffle (costs core charge).");
            OnDeadlockDetected?.Invoke();
        }

        UpdateExposedColliders();
        yield return new WaitForSeconds(busyCooldown);
        IsBusy = false;
    }

    // =========================================================
    // RESOLVE ROUTINE
    // =========================================================
    private IEnumerator ResolveRoutine(Vector3Int gravity, System.Action<bool> onDone)
    {
        // Loops until no match remains. In DropOnly mode cleared cells are never refilled, so the
        // loop usually ends after one clear. In GlobalSettle mode, one settle is tried when no
        // match exists, and a settle follows every clear, allowing cascades.
        bool clearedAny = false;
        bool didAnySettleThisMove = false;

        while (true)
        {
            HashSet<Vector3Int> matches = CubeMatch3D.FindAllMatches(_cells, size);

            if (matches.Count == 0)
            {
                // In GlobalSettle mode, once any settle has happened during this resolution,
                // finding no match ends the loop, so a board that cannot match is settled at most
                // once before the loop stops.
                if (gravityMode != GravityMode.GlobalSettle) break;
                if (didAnySettleThisMove) break;

                SettleAll(gravity);
                didAnySettleThisMove = true;
                continue;
            }

            clearedAny = true;
            var runs = CubeMatch3D.FindMatchRuns(_cells, size);
            // Adds the number of match runs, with zero if no run list is returned.
            AddMatchesMade(runs != null ? runs.Count : 0);
            // score + challenges before removal (need runs + types)
            ProcessMatchesForScoreAndChallenges(matches, runs);
            if (sfx != null) sfx.PlayClear(matches.Count);

            foreach (var c in matches)
            {
                // Matched cells are emptied in both arrays. The view is detached first and then
                // animated out, so later code sees the cell as empty at once.
                if (IsBlocked(c)) continue;

                _cells[c.x, c.y, c.z] = null;

                var view = _views[c.x, c.y, c.z];
                _views[c.x, c.y, c.z] = null;

                if (view != null)
                {
                    view.SetExposed(false);
                    view.SetEmpty(true);
                    StartCoroutine(view.PlayClear(clearAnimDuration));
                }
            }

            // Gems settle only after the clear animation time has passed.
            yield return new WaitForSeconds(clearAnimDuration);

            if (gravityMode == GravityMode.GlobalSettle)
            {
                SettleAll(gravity);
                didAnySettleThisMove = true;
            }
        }

        onDone?.Invoke(clearedAny);
    }

    // =========================================================
    // ProcessMatchesForScoreAndChallenges
    // =========================================================
    private void ProcessMatchesForScoreAndChallenges(HashSet<Vector3Int> matches, List<CubeMatch3D.MatchRun> runs)
    {
        // Every cleared gem scores, even with challenges off. For example, a 4-cell clear with
        // scorePerGemCleared 10 adds 40.
        if (matches == null || matches.Count == 0) return;

        AddScore(matches.Count * scorePerGemCleared);

        if (!enableChallengesAndCharges) return;

        // charge bonus for big single match-runs
        if (gainChargesOnBigMatch && runs != null)
        {
            // Each qualifying run grants charges separately. Two runs of 5 with chargesPerBigMatch
            // 1 give 2 charges.
            int bonus = 0;
            for (int i = 0; i < runs.Count; i++)
            {
                if (runs[i].Length >= bigMatchLengthThreshold)
                    bonus += chargesPerBigMatch;
            }

            if (bonus > 0)
                AddCoreCharges(bonus);
        }

        // Counts the cleared gems per type from the still-filled cells.
        Dictionary<GemType, int> clearedByType = new Dictionary<GemType, int>();

        foreach (var cell in matches)
        {
            var typeNullable = _cells[cell.x, cell.y, cell.z];
            if (!typeNullable.HasValue) continue;

            GemType type = typeNullable.Value;

            if (clearedByType.TryGetValue(type, out int count))
                clearedByType[type] = count + 1;
            else
                clearedByType[type] = 1;
        }

        OnGemsCleared?.Invoke(clearedByType, matches.Count);
        OnMatchesByType?.Invoke(clearedByType);

        if (_activeChallenges == null || _activeChallenges.Count == 0) return;

        // Bundles this clear step's runs, per-type counts, cells and board size for the challenges
        // to evaluate.
        ClearStepInfo step = new ClearStepInfo
        {
            runs = runs,
            clearedByType = clearedByType,
            totalCleared = matches.Count,
            clearedCells = new List<Vector3Int>(matches),
            boardSize = size
        };

        bool challengeChanged = false;

        for (int i = 0; i < _activeChallenges.Count; i++)
        {
            var challenge = _activeChallenges[i];

            // Progress text and completion are compared before and after each challenge update, so
            // the UI event fires only when something visible changed.
            string beforeText = challenge.GetProgressText();
            bool beforeComplete = challenge.IsComplete;

            challenge.OnResolveStep(step);

            bool justCompleted = !beforeComplete && challenge.IsComplete;
            string afterText = challenge.GetProgressText();
            
            if (justCompleted)
            {
                // Each newly completed challenge gives one charge and the challenge score bonus.
                AddCoreCharges(1);
                AddScore(scoreBonusPerChallenge);
                OnChallengeCompleted?.Invoke();
            }

            if (justCompleted || beforeComplete != challenge.IsComplete || beforeText != afterText)
                challengeChanged = true;
        }

        if (challengeChanged)
            OnChallengesChanged?.Invoke();
    }

    // =========================================================
    // WIN
    // =========================================================
    private IEnumerator CompleteWinRoutine()
    {
        // Leftover charges become score. With 3 charges and 50 per charge, 150 is added and
        // charges drop to 0.
        if (enableChallengesAndCharges && CoreCharges > 0)
        {
            int bonus = CoreCharges * scorePerRemainingChargeOnWin;
            if (bonus > 0) AddScore(bonus);
            CoreCharges = 0;
            OnCoreChargesChanged?.Invoke(CoreCharges);
        }

        Debug.Log("WIN: All gems cleared!");
        // Ending the game stops the timer and makes later move, challenge and timer logic return
        // early.
        _hasEnded = true;
        _timerRunning = false;

        OnWin?.Invoke();

        // Play victory sound immediately when win state is entered.
        PlayVictorySfx();

        // The sequence waits for the core to open, then one more second, before it reports
        // completion.
        yield return OpenCoreRoutine();
        yield return new WaitForSeconds(1f); // let victory sound ring
        OnWinSequenceComplete?.Invoke();
    }

    private void PlayVictorySfx()
    {
        if (victorySource != null && victoryClip != null)
            victorySource.PlayOneShot(victoryClip);
    }

    // =========================================================
    // CHISEL (uses specific cells from challenges)
    // =========================================================
    public void TryChiselOneRemainingGem()
    {
        // Targets the first filled cell in x, y, z scan order, whether or not that gem is visible
        // or exposed.
        if (IsBusy) return;
        if (RemainingGems <= 0) return;
        if (CoreCharges <= 0) return;

        if (TryFindRemainingGem(out Vector3Int target))
            StartCoroutine(ChiselRoutine(target));
    }

    private IEnumerator ChiselRoutine(Vector3Int target)
    {
        // Spends one charge and removes a single gem with no match, gravity or resolve step. It
        // does not count as a move and does not notify challenges.
        IsBusy = true;
        AddCoreCharges(-1);
        OnChiselUsed?.Invoke();
        ClearSelection();

        var view = _views[target.x, target.y, target.z];
        _cells[target.x, target.y, target.z] = null;

        _views[target.x, target.y, target.z] = null;
        if (view != null)
        {
            view.SetExposed(false);
            view.SetEmpty(true);
            StartCoroutine(view.PlayClear(clearAnimDuration));
        }

        // A chiseled gem scores the same as one gem cleared by a match.
        AddScore(scorePerGemCleared);
        yield return new WaitForSeconds(clearAnimDuration);

        UpdateExposedColliders();
        UpdateRemainingGems();

        // Checks only for a win. No loss or remainder auto-clear runs after a chisel.
        if (RemainingGems == 0)
        {
            yield return CompleteWinRoutine();
            IsBusy = false;
            yield break;
        }

        IsBusy = false;
    }

    // =========================================================
    // SHUFFLE (called by challenges/deadlock)
    // =========================================================
    public void TryShuffleUsingCoreCharge()
    {
        // Needs at least one charge. The charge is taken inside the routine.
        if (IsBusy) return;
        if (CoreCharges <= 0) return;

        StartCoroutine(ShuffleUsingChargeRoutine());
    }

    private IEnumerator ShuffleUsingChargeRoutine()
    {
        IsBusy = true;
        ClearSelection();

        // The charge is deducted before shuffling and is not refunded, even if no playable
        // arrangement is found.
        AddCoreCharges(-1);

        yield return ShuffleUntilPlayableRoutine(true);

        UpdateExposedColliders();
        UpdateRemainingGems();

        yield return new WaitForSeconds(busyCooldown);
        IsBusy = false;
    }

    // =========================================================
    // CORE OPEN
    // =========================================================
    private IEnumerator OpenCoreRoutine()
    {
        // Does nothing without a core. Without an Animator, only the delay passes.
        if (!useCore) yield break;
        yield return new WaitForSeconds(coreOpenDelay);

        if (_coreAnimator != null)
            _coreAnimator.SetTrigger(coreOpenAnimatorTrigger);
    }

    // =========================================================
    // Helpers
    // =========================================================

    /// <summary>
    /// Mutates _cells so no remaining GemType appears only 1-2 times at the end of a move.
    /// Any type with 1 or 2 instances is recolored to another type that has >= 3 remaining.
    /// </summary>
    private void NormalizeSingletonRemainders()
    {
        // Clamping to at least one keeps the count arrays non-empty. Types whose index is out of
        // range are left uncounted and unchanged.
        int typeCount = Mathf.Max(1, gemTypeCount);

        int[] typeCounts = new int[typeCount];
        List<Vector3Int>[] typeCells = new List<Vector3Int>[typeCount];
        for (int i = 0; i < typeCount; i++) typeCells[i] = new List<Vector3Int>();

        // Build current counts + where each type is.
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue;
                    if (!_cells[x, y, z].HasValue) continue;

                    int idx = (int)_cells[x, y, z].Value;
                    if (idx < 0 || idx >= typeCount) continue;

                    typeCounts[idx]++;
                    typeCells[idx].Add(new Vector3Int(x, y, z));
                }

        // Which types still have a triple (>= 3)?
        List<int> safeTypes = new List<int>(typeCount);
        for (int i = 0; i < typeCount; i++)
            if (typeCounts[i] >= 3) safeTypes.Add(i);

        if (safeTypes.Count == 0) return; // nothing we can safely merge into

        // For each rare type (1 or 2), recolor all its cells to a common safe type.
        for (int rareIdx = 0; rareIdx < typeCount; rareIdx++)
        {
            int c = typeCounts[rareIdx];
            if (c != 1 && c != 2) continue;

            // target = safe type with max remaining count (keeps it from becoming rare next)
            int targetIdx = safeTypes[0];
            int best = typeCounts[targetIdx];
            for (int i = 1; i < safeTypes.Count; i++)
            {
                int t = safeTypes[i];
                if (typeCounts[t] > best) { best = typeCounts[t]; targetIdx = t; }
            }

            GemType newType = (GemType)targetIdx;

            // Apply to both logical cells + visible gems
            foreach (var p in typeCells[rareIdx])
            {
                _cells[p.x, p.y, p.z] = newType;

                var view = _views[p.x, p.y, p.z];
                if (view != null) view.SetType(newType, gemMaterials);
            }

            // Counts are updated so later rare types see the grown target. For example, red 2 and
            // blue 5 make blue 7, and blue stays the preferred target.
            typeCounts[targetIdx] += typeCounts[rareIdx];
            typeCounts[rareIdx] = 0;
        }
    }

    /// <summary>
    /// Empties every remaining gem cell first, then starts all clear animations together and waits
    /// for one animation's duration.
    /// </summary>
    private IEnumerator ClearAllRemainingGemsRoutine()
    {
        // Build a list of remaining gem views first
        List<GemView> clearedViews = new List<GemView>();

        // Clear all logical cells and remember remaining views
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue;
                    if (!_cells[x, y, z].HasValue) continue;

                    _cells[x, y, z] = null;

                    var view = _views[x, y, z];
                    _views[x, y, z] = null;

                    if (view != null)
                    {
                        view.SetExposed(false);
                        view.SetEmpty(true);
                        clearedViews.Add(view);
                    }
                }

        // Now play the clear animation on the remaining gems
        foreach (var view in clearedViews)
        {
            StartCoroutine(view.PlayClear(clearAnimDuration));
        }

        yield return new WaitForSeconds(clearAnimDuration);
    }

    /// <summary> Blocked cells (core) are never empty; they're already occupied by the monolith piece. </summary>
    private bool IsBlocked(Vector3Int p) => _blocked[p.x, p.y, p.z];

    /// <summary> A cell is "truly empty" only if in-bounds, NOT blocked, and has no gem. </summary>
    private bool IsTrulyEmpty(Vector3Int p) => InBounds(p) && !_blocked[p.x, p.y, p.z] && !_cells[p.x, p.y, p.z].HasValue;

    /// <summary>
    /// Slides a gem along gravityDir until the next cell is out of range, blocked or filled, and
    /// reports whether it moved. With gravity (0,-1,0), a gem at y=3 with y=2 and y=1 empty and y=0
    /// filled lands at y=1.
    /// </summary>
    private bool DropGem(Vector3Int start, Vector3Int gravityDir)
    {
        if (!_cells[start.x, start.y, start.z].HasValue) return false;

        Vector3Int current = start;

        while (InBounds(current + gravityDir) && IsTrulyEmpty(current + gravityDir))
            current += gravityDir;

        if (current != start)
        {
            MoveGem(start, current);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Overwrites the destination, so callers must make sure it is empty. The view's logical cell
    /// and its local position are both updated.
    /// </summary>
    private void MoveGem(Vector3Int from, Vector3Int to)
    {
        _cells[to.x, to.y, to.z] = _cells[from.x, from.y, from.z];
        _cells[from.x, from.y, from.z] = null;

        GemView view = _views[from.x, from.y, from.z];
        _views[from.x, from.y, from.z] = null;
        _views[to.x, to.y, to.z] = view;

        if (view != null)
        {
            view.SetCell(to);
            view.transform.localPosition = LocalPositionFromCell(to);
        }
    }

    /// <summary>
    /// Exchanges types and views between two cells, then re-seats each view at its new cell. Either
    /// cell may be empty.
    /// </summary>
    private void SwapGems(Vector3Int a, Vector3Int b)
    {
        var tA = _cells[a.x, a.y, a.z];
        var tB = _cells[b.x, b.y, b.z];
        _cells[a.x, a.y, a.z] = tB;
        _cells[b.x, b.y, b.z] = tA;

        var vA = _views[a.x, a.y, a.z];
        var vB = _views[b.x, b.y, b.z];
        _views[a.x, a.y, a.z] = vB;
        _views[b.x, b.y, b.z] = vA;

        if (_views[a.x, a.y, a.z] != null)
        {
            _views[a.x, a.y, a.z].SetCell(a);
            _views[a.x, a.y, a.z].transform.localPosition = LocalPositionFromCell(a);
        }
        if (_views[b.x, b.y, b.z] != null)
        {
            _views[b.x, b.y, b.z].SetCell(b);
            _views[b.x, b.y, b.z].transform.localPosition = LocalPositionFromCell(b);
        }
    }

    /// <summary>
    /// Packs every line along gravity, treating the core as a wall. It moves both types and views,
    /// and is the live version of SettleTypesAndIdsOnly.
    /// </summary>
    private void SettleAll(Vector3Int gravityDir)
    {
        Axis gravityAxis =
            gravityDir.x != 0 ? Axis.X :
            gravityDir.y != 0 ? Axis.Y :
                                Axis.Z;

        int axisBottomIndex = GetAxisBottomIndex(gravityDir);
        Vector3Int forward = -gravityDir;

        for (int a = 0; a < size; a++)
        {
            for (int b = 0; b < size; b++)
            {
                List<Vector3Int> line = new List<Vector3Int>(size);
                Vector3Int start = MakePos(gravityAxis, axisBottomIndex, a, b);

                Vector3Int p = start;
                for (int i = 0; i < size; i++)
                {
                    line.Add(p);
                    p += forward;
                }

                int segStart = 0;
                for (int i = 0; i <= line.Count; i++)
                {
                    bool lineEnded = (i == line.Count);
                    bool blockedHere = !lineEnded && IsBlocked(line[i]);

                    if (lineEnded || blockedHere)
                    {
                        int segEnd = i - 1;
                        PackSegment(line, segStart, segEnd);
                        segStart = i + 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compacts the gems in one segment toward its start, the gravity end, keeping their order. For
    /// example, [empty, A, empty, B] becomes [A, B, empty, empty], and each moved view is
    /// re-seated.
    /// </summary>
    private void PackSegment(List<Vector3Int> line, int start, int end)
    {
        if (start > end) return;

        List<GemType> existing = new List<GemType>(end - start + 1);
        List<GemView> existingViews = new List<GemView>(end - start + 1);

        for (int i = start; i <= end; i++)
        {
            Vector3Int p = line[i];
            var v = _cells[p.x, p.y, p.z];
            if (v.HasValue)
            {
                existing.Add(v.Value);
                existingViews.Add(_views[p.x, p.y, p.z]);
            }
        }

        for (int i = start; i <= end; i++)
        {
            Vector3Int p = line[i];
            _cells[p.x, p.y, p.z] = null;
            _views[p.x, p.y, p.z] = null;
        }

        for (int i = 0; i < existing.Count; i++)
        {
            Vector3Int p = line[start + i];
            _cells[p.x, p.y, p.z] = existing[i];
            _views[p.x, p.y, p.z] = existingViews[i];

            if (existingViews[i] != null)
            {
                existingViews[i].SetCell(p);
                existingViews[i].transform.localPosition = LocalPositionFromCell(p);
            }
        }
    }

    /// <summary>
    /// First disables exposure on every view, then enables it for each filled cell that touches
    /// empty space or the outside. The result does not depend on camera orientation.
    /// </summary>
    private void UpdateExposedColliders()
    {
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    var view = _views[x, y, z];
                    if (view != null) view.SetExposed(false);
                }

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    // Blocked cells don't get collider-exposed; rays handle core hits directly
                    if (_blocked[x, y, z]) continue;
                    if (!_cells[x, y, z].HasValue) continue;

                    if (IsExposedToAir(x, y, z))
                        _views[x, y, z]?.SetExposed(true);
                }
    }

    /// <summary>
    /// A cell is exposed if any of its six neighbours is empty or outside the grid; gem and core
    /// neighbours don't count.
    /// </summary>
    private bool IsExposedToAir(int x, int y, int z)
    {
        return IsAirOrOut(x + 1, y, z) || IsAirOrOut(x - 1, y, z)
            || IsAirOrOut(x, y + 1, z) || IsAirOrOut(x, y - 1, z)
            || IsAirOrOut(x, y, z + 1) || IsAirOrOut(x, y, z - 1);
    }

    /// <summary>
    /// A neighbor counts as "air" (exposed-triggering) if it's out of bounds
    /// or an empty slot. Gem cells and blocked cells (core) block exposure.
    /// </summary>
    private bool IsAirOrOut(int x, int y, int z)
    {
        if (x < 0 || x >= size || y < 0 || y >= size || z < 0 || z >= size) return true;
        if (_blocked[x, y, z]) return false;   // blocked cell is ``solid'' looking outward
        return !_cells[x, y, z].HasValue;      // empty slot = air
    }

    /// <summary>
    /// True if some exposed gem can step, along some face's U or V axis with that face's gravity,
    /// into a move that leaves at least one match on the board.
    /// </summary>
    private bool HasAnyValidMove()
    {
        for (int i = 0; i < AllFaceNormals.Length; i++)
        {
            Vector3Int n = AllFaceNormals[i];
            if (FaceHasValidMove(n)) return true;
        }
        return false;
    }

    /// <summary>
    /// Scans every filled, exposed cell, not only those visible through this face. The face
    /// supplies only the step axes and the gravity.
    /// </summary>
    private bool FaceHasValidMove(Vector3Int faceNormal)
    {
        CubeFaceMapping map = new CubeFaceMapping(faceNormal, size);
        Vector3Int gravity = -faceNormal;

        Vector3Int[] steps = new Vector3Int[]
        {
            AxisToVec(map.UAxis), -AxisToVec(map.UAxis),
            AxisToVec(map.VAxis), -AxisToVec(map.VAxis)
        };

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue;
                    if (!_cells[x, y, z].HasValue) continue;
                    if (!IsExposedToAir(x, y, z)) continue;

                    Vector3Int from = new Vector3Int(x, y, z);

                    foreach (var st in steps)
                    {
                        Vector3Int to = from + st;
                        if (!InBounds(to)) continue;
                        if (IsBlocked(to)) continue;

                        bool toEmpty = IsTrulyEmpty(to);

                        if (!toEmpty && !IsExposedToAir(to.x, to.y, to.z))
                            continue;

                        if (WouldMoveCreateMatch(from, to, gravity))
                            return true;
                    }
                }

        return false;
    }

    /// <summary>
    /// Applies the move directly to _cells, checks for a match, then puts the pre-move clone back.
    /// _cells is replaced by that clone object, and views are never touched.
    /// </summary>
    private bool WouldMoveCreateMatch(Vector3Int from, Vector3Int to, Vector3Int gravity)
    {
        GemType?[,,] snapshot = (GemType?[,,])_cells.Clone();

        // Mirrors MoveRoutine: a gem moving into an empty cell falls from there, while a swap
        // drops both gems.
        if (IsTrulyEmpty(to))
        {
            _cells[to.x, to.y, to.z] = _cells[from.x, from.y, from.z];
            _cells[from.x, from.y, from.z] = null;

            Vector3Int cur = to;
            while (InBounds(cur + gravity) && IsTrulyEmpty(cur + gravity))
                cur += gravity;

            if (cur != to)
            {
                _cells[cur.x, cur.y, cur.z] = _cells[to.x, to.y, to.z];
                _cells[to.x, to.y, to.z] = null;
            }
        }
        else
        {
            var a = _cells[from.x, from.y, from.z];
            _cells[from.x, from.y, from.z] = _cells[to.x, to.y, to.z];
            _cells[to.x, to.y, to.z] = a;

            DropTypeOnly(from, gravity);
            DropTypeOnly(to, gravity);
        }

        bool has = CubeMatch3D.HasAnyMatch(_cells, size);

        // Gets the same single settle that ResolveRoutine would apply in GlobalSettle mode.
        if (!has && gravityMode == GravityMode.GlobalSettle)
        {
            SettleTypesOnly(gravity);
            has = CubeMatch3D.HasAnyMatch(_cells, size);
        }

        _cells = snapshot;
        return has;
    }

    /// <summary>
    /// Does what DropGem does for types only. It is used while previewing on _cells.
    /// </summary>
    private void DropTypeOnly(Vector3Int start, Vector3Int gravity)
    {
        if (!_cells[start.x, start.y, start.z].HasValue) return;

        Vector3Int cur = start;
        while (InBounds(cur + gravity) && IsTrulyEmpty(cur + gravity))
            cur += gravity;

        if (cur != start)
        {
            _cells[cur.x, cur.y, cur.z] = _cells[start.x, start.y, start.z];
            _cells[start.x, start.y, start.z] = null;
        }
    }

    /// <summary>
    /// Does what SettleAll does, but moves only types, for the match preview.
    /// </summary>
    private void SettleTypesOnly(Vector3Int gravityDir)
    {
        Axis gravityAxis =
            gravityDir.x != 0 ? Axis.X : gravityDir.y != 0 ? Axis.Y : Axis.Z;

        int axisBottomIndex = GetAxisBottomIndex(gravityDir);
        Vector3Int forward = -gravityDir;

        for (int a = 0; a < size; a++)
        {
            for (int b = 0; b < size; b++)
            {
                List<Vector3Int> line = new List<Vector3Int>(size);
                Vector3Int start = MakePos(gravityAxis, axisBottomIndex, a, b);

                Vector3Int p = start;
                for (int i = 0; i < size; i++) { line.Add(p); p += forward; }

                int segStart = 0;
                for (int i = 0; i <= line.Count; i++)
                {
                    bool lineEnded = (i == line.Count);
                    bool blockedHere = !lineEnded && IsBlocked(line[i]);

                    if (lineEnded || blockedHere)
                    {
                        int segEnd = i - 1;
                        PackSegmentTypesOnly(line, segStart, segEnd);
                        segStart = i + 1;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Compacts the types in a segment toward its start, keeping their order.
    /// </summary>
    private void PackSegmentTypesOnly(List<Vector3Int> line, int start, int end)
    {
        if (start > end) return;

        List<GemType> existing = new List<GemType>(end - start + 1);

        for (int i = start; i <= end; i++)
        {
            Vector3Int p = line[i];
            var v = _cells[p.x, p.y, p.z];
            if (v.HasValue) existing.Add(v.Value);
        }

        for (int i = start; i <= end; i++)
        {
            Vector3Int p = line[i];
            _cells[p.x, p.y, p.z] = null;
        }

        for (int i = 0; i < existing.Count; i++)
        {
            Vector3Int p = line[start + i];
            _cells[p.x, p.y, p.z] = existing[i];
        }
    }

    /// <summary>
    /// Keeps the set of filled cells and permutes the types over them. Up to 80 attempts are made,
    /// and an arrangement is accepted when it has no ready-made match but does have a matching
    /// move. If none succeeds, the last arrangement is kept. The routine never yields a wait, so it
    /// finishes within the StartCoroutine call.
    /// </summary>
    private IEnumerator ShuffleUntilPlayableRoutine(bool broadcast = false)
    {
        List<Vector3Int> positions = new List<Vector3Int>(size * size * size);
        List<GemType> existingTypes = new List<GemType>(size * size * size);

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue;
                    if (!_cells[x, y, z].HasValue) continue;

                    positions.Add(new Vector3Int(x, y, z));
                    existingTypes.Add(_cells[x, y, z].Value);
                }

        // An empty board has nothing to shuffle, so the views are left as they are.
        if (existingTypes.Count == 0) yield break;

        for (int attempt = 0; attempt < 80; attempt++)
        {
            FisherYates(existingTypes);
            // Balancing rewrites existingTypes in place, so its recolouring carries over into
            // later attempts.
            BalanceShuffleTypeCounts(existingTypes);

            for (int i = 0; i < positions.Count; i++)
            {
                Vector3Int p = positions[i];
                _cells[p.x, p.y, p.z] = existingTypes[i];
            }

            if (!CubeMatch3D.HasAnyMatch(_cells, size) && HasAnyValidMove())
            {
                RebuildAllViews();
                UpdateExposedColliders();
                if (broadcast) OnShuffled?.Invoke();
                yield break;
            }
        }

        RebuildAllViews();
        UpdateExposedColliders();
        if (broadcast) OnShuffled?.Invoke();
    }

    /// <summary>
    /// Operates on the types-only list (before views are rebuilt), so this is callable
    /// from inside ShuffleUntilPlayableRoutine, which doesn't have views yet.
    /// </summary>
    private void BalanceShuffleTypeCounts(List<GemType> types)
    {
        // Does nothing unless singleton prevention is enabled, or when no type has three or more
        // gems.
        if (!preventSingletonRemainders) return;

        int typeCount = Mathf.Max(1, gemTypeCount);
        int[] counts = new int[typeCount];

        for (int i = 0; i < types.Count; i++)
        {
            int idx = (int)types[i];
            if (idx >= 0 && idx < typeCount) counts[idx]++;
        }

        List<int> safeTypes = new List<int>(typeCount);
        for (int i = 0; i < typeCount; i++)
            if (counts[i] >= 3) safeTypes.Add(i);

        if (safeTypes.Count == 0) return;

        for (int rareIdx = 0; rareIdx < typeCount; rareIdx++)
        {
            int c = counts[rareIdx];
            if (c != 1 && c != 2) continue;

            int targetIdx = safeTypes[0];
            int best = counts[targetIdx];
            for (int i = 1; i < safeTypes.Count; i++)
            {
                int t = safeTypes[i];
                if (counts[t] > best) { best = counts[t]; targetIdx = t; }
            }

            // Replaces the first matching entries in list order. Because the list was just
            // shuffled, these sit at random cells.
            int keep = counts[rareIdx];
            int replaced = 0;
            for (int i = 0; i < types.Count && replaced < keep; i++)
            {
                if ((int)types[i] == rareIdx)
                {
                    types[i] = (GemType)targetIdx;
                    replaced++;
                }
            }

            counts[targetIdx] += counts[rareIdx];
            counts[rareIdx] = 0;
        }
    }

    /// <summary>
    /// Standard Fisher–Yates shuffle: each position swaps with a uniformly chosen index at or below
    /// it.
    /// </summary>
    private void FisherYates(List<GemType> list)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            int j = _rng.Next(i + 1);
            var tmp = list[i]; list[i] = list[j]; list[j] = tmp;
        }
    }

    private void InitBoard()
    {
        // Fresh arrays are created here, so everything that reads the board depends on InitBoard
        // having run.
        _cells = new GemType?[size, size, size];
        _views = new GemView[size, size, size];
        _blocked = new bool[size, size, size];
        Moves = 0;

        // Place the core at the geometric center BEFORE filling gems, so the fill loop can skip it.
        if (useCore)
        {
            // The core is marked blocked before filling, so the fill loop skips the center cell.
            _coreCell = new Vector3Int(size / 2, size / 2, size / 2);
            _blocked[_coreCell.x, _coreCell.y, _coreCell.z] = true;
            _cells[_coreCell.x, _coreCell.y, _coreCell.z] = null;

            if (corePrefab != null)
            {
                _coreInstance = Instantiate(corePrefab, cubeRoot);
                _coreInstance.transform.localPosition = LocalPositionFromCell(_coreCell);
                _coreInstance.transform.localRotation = Quaternion.identity;
                _coreInstance.name = "CORE";

                _coreAnimator = _coreInstance.GetComponentInChildren<Animator>();
            }
        }

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue; // core cell is empty-but-blocked; no gem here

                    Vector3Int cell = new Vector3Int(x, y, z);
                    // Gems are filled in x, y, z order, so the two lower-index neighbours along
                    // each axis are already set when a cell is filled.
                    GemType t = PickTypeAvoidImmediateTriples(x, y, z);
                    _cells[x, y, z] = t;

                    GemView gv = Instantiate(gemPrefab, cubeRoot);
                    gv.transform.localPosition = LocalPositionFromCell(cell);
                    gv.transform.localRotation = Quaternion.identity;
                    gv.name = $"Gem_{x}_{y}_{z}";

                    gv.Init(cell, t, gemMaterials);
                    _views[x, y, z] = gv;
                }

        // A board that starts with a match, or with no matching move, is reshuffled at once, and
        // the shuffle is broadcast.
        if (CubeMatch3D.HasAnyMatch(_cells, size) || !HasAnyValidMove())
            StartCoroutine(ShuffleUntilPlayableRoutine(true));
    }

    /// <summary>
    /// Destroys every view and creates a fresh one for each filled cell from _cells. Selection and
    /// exposure are lost, so callers refresh colliders afterwards.
    /// </summary>
    private void RebuildAllViews()
    {
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_views[x, y, z] != null)
                        Destroy(_views[x, y, z].gameObject);

                    _views[x, y, z] = null;
                }

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z] || !_cells[x, y, z].HasValue) continue;

                    Vector3Int cell = new Vector3Int(x, y, z);
                    var type = _cells[x, y, z].Value;

                    GemView gv = Instantiate(gemPrefab, cubeRoot);
                    gv.transform.localPosition = LocalPositionFromCell(cell);
                    gv.transform.localRotation = Quaternion.identity;
                    gv.name = $"Gem_{x}_{y}_{z}";
                    gv.Init(cell, type, gemMaterials);

                    _views[x, y, z] = gv;
                }
    }

    /// <summary>
    /// Draws random types until one does not complete a run of three with the two preceding cells
    /// on any axis. After 50 failures any random type is returned. The null core cell never counts
    /// as a match.
    /// </summary>
    private GemType PickTypeAvoidImmediateTriples(int x, int y, int z)
    {
        int tries = 50;

        while (tries-- > 0)
        {
            GemType t = (GemType)_rng.Next(gemTypeCount);

            bool makesTriple =
                (x >= 2 && _cells[x - 1, y, z].HasValue && _cells[x - 2, y, z].HasValue &&
                 _cells[x - 1, y, z].Value == t && _cells[x - 2, y, z].Value == t) ||

                (y >= 2 && _cells[x, y - 1, z].HasValue && _cells[x, y - 2, z].HasValue &&
                 _cells[x, y - 1, z].Value == t && _cells[x, y - 2, z].Value == t) ||

                (z >= 2 && _cells[x, y, z - 1].HasValue && _cells[x, y, z - 2].HasValue &&
                 _cells[x, y, z - 1].Value == t && _cells[x, y, z - 2].Value == t);

            if (!makesTriple) return t;
        }

        return (GemType)_rng.Next(gemTypeCount);
    }

    private void ClearSelection()
    {
        if (_selected != null) _selected.SetSelected(false);
        _selected = null;
    }

    /// <summary>
    /// Score is floored at zero, and a zero amount raises no event.
    /// </summary>
    private void AddScore(int amount)
    {
        if (amount == 0) return;
        Score = Mathf.Max(0, Score + amount);
        OnScoreChanged?.Invoke(Score);
    }

    /// <summary>
    /// Charges are floored at zero, so taking a charge at zero leaves zero but still raises the
    /// event.
    /// </summary>
    private void AddCoreCharges(int amount)
    {
        if (amount == 0) return;
        CoreCharges = Mathf.Max(0, CoreCharges + amount);
        OnCoreChargesChanged?.Invoke(CoreCharges);
    }

    /// <summary>
    /// Non-positive amounts are ignored, so MatchesMade never decreases.
    /// </summary>
    private void AddMatchesMade(int amount)
    {
        if (amount <= 0) return;
        MatchesMade += amount;
        OnMatchesMadeChanged?.Invoke(MatchesMade);
    }

    /// <summary>
    /// After a committed move, recolours each type that has exactly 1 or 2 gems left into the type
    /// with the most gems, among those with three or more. Example: red 2, blue 5, green 4 turns
    /// both reds blue, giving blue 7. Nothing changes if no type has three.
    /// </summary>
    private void ApplySingletonRemainderMerge()
    {
        int typeCount = Mathf.Max(1, gemTypeCount);
        int[] typeCounts = new int[typeCount];
        List<Vector3Int>[] typeCells = new List<Vector3Int>[typeCount];
        for (int i = 0; i < typeCount; i++) typeCells[i] = new List<Vector3Int>();

        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue;
                    if (!_cells[x, y, z].HasValue) continue;

                    int idx = (int)_cells[x, y, z].Value;
                    if (idx < 0 || idx >= typeCount) continue;

                    typeCounts[idx]++;
                    typeCells[idx].Add(new Vector3Int(x, y, z));
                }

        List<int> safeTypes = new List<int>(typeCount);
        for (int i = 0; i < typeCount; i++)
            if (typeCounts[i] >= 3) safeTypes.Add(i);
        if (safeTypes.Count == 0) return;

        // The active face decides which rare gems count as visible. Hidden ones are converted
        // first, then visible ones, in both _cells and their views.
        Vector3Int visFacing = GetActiveFaceNormalLocal();

        for (int rareIdx = 0; rareIdx < typeCount; rareIdx++)
        {
            int c = typeCounts[rareIdx];
            if (c != 1 && c != 2) continue;

            int targetIdx = safeTypes[0];
            int best = typeCounts[targetIdx];
            for (int i = 1; i < safeTypes.Count; i++)
            {
                int t = safeTypes[i];
                if (typeCounts[t] > best) { best = typeCounts[t]; targetIdx = t; }
            }

            GemType newType = (GemType)targetIdx;

            void Convert(List<Vector3Int> list)
            {
                foreach (var p in list)
                {
                    _cells[p.x, p.y, p.z] = newType;
                    if (_views[p.x, p.y, p.z] != null)
                        _views[p.x, p.y, p.z].SetType(newType, gemMaterials);
                }
            }

            List<Vector3Int> hidden = new List<Vector3Int>(typeCells[rareIdx].Count);
            List<Vector3Int> visible = new List<Vector3Int>(typeCells[rareIdx].Count);

            foreach (var p in typeCells[rareIdx])
            {
                if (!IsExposedToAir(p.x, p.y, p.z) || !IsVisibleGemOnFace(visFacing, p))
                    hidden.Add(p);
                else
                    visible.Add(p);
            }

            Convert(hidden);
            Convert(visible);

            typeCounts[targetIdx] += typeCounts[rareIdx];
            typeCounts[rareIdx] = 0;
        }
    }

    /// <summary>
    /// Advances per-move challenges and pays completion rewards as in
    /// ProcessMatchesForScoreAndChallenges. It is skipped once the game has ended or when no
    /// challenges are active.
    /// </summary>
    private void NotifyChallengesMoveFinished(bool clearedAny)
    {
        if (!enableChallengesAndCharges) return;
        if (_activeChallenges == null || _activeChallenges.Count == 0) return;
        if (_hasEnded) return;

        bool challengeChanged = false;

        for (int i = 0; i < _activeChallenges.Count; i++)
        {
            var challenge = _activeChallenges[i];

            string beforeText = challenge.GetProgressText();
            bool beforeComplete = challenge.IsComplete;

            challenge.OnMoveFinished(clearedAny);

            bool justCompleted = !beforeComplete && challenge.IsComplete;
            string afterText = challenge.GetProgressText();

            if (justCompleted)
            {
                AddCoreCharges(1);
                AddScore(scoreBonusPerChallenge);
                OnChallengeCompleted?.Invoke();
            }

            if (justCompleted || beforeComplete != challenge.IsComplete || beforeText != afterText)
                challengeChanged = true;
        }

        if (challengeChanged)
            OnChallengesChanged?.Invoke();
    }

    /// <summary>
    /// Recounts gems and raises the event only when the count changed.
    /// </summary>
    private void UpdateRemainingGems()
    {
        int now = CountRemainingGems();
        if (now != RemainingGems)
        {
            RemainingGems = now;
            OnRemainingGemsChanged?.Invoke(RemainingGems);
        }
    }

    private bool TryFindRemainingGem(out Vector3Int cell)
    {
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                {
                    if (_blocked[x, y, z]) continue;
                    if (_cells[x, y, z].HasValue)
                    {
                        cell = new Vector3Int(x, y, z);
                        return true;
                    }
                }

        cell = default;
        return false;
    }

    /// <summary>
    /// Counts filled, unblocked cells; the core is never included.
    /// </summary>
    private int CountRemainingGems()
    {
        int count = 0;
        for (int x = 0; x < size; x++)
            for (int y = 0; y < size; y++)
                for (int z = 0; z < size; z++)
                    if (!_blocked[x, y, z] && _cells[x, y, z].HasValue) count++;
        return count;
    }

    private bool InBounds(Vector3Int p)
    {
        return p.x >= 0 && p.x < size && p.y >= 0 && p.y < size && p.z >= 0 && p.z < size;
    }

    /// <summary>
    /// Centers the grid on cubeRoot's origin. With size 5 the offset is 2, so cell (0,2,4) maps to
    /// (-2,0,2)×1.05 = (-2.1, 0, 2.1).
    /// </summary>
    private Vector3 LocalPositionFromCell(Vector3Int c)
    {
        float offset = (size - 1) * 0.5f;
        Vector3 p = new Vector3(c.x - offset, c.y - offset, c.z - offset);
        return p * cellSpacing;
    }

    /// <summary>
    /// Any axis other than X or Y maps to the Z unit vector.
    /// </summary>
    static Vector3Int AxisToVec(Axis a)
    {
        switch (a)
        {
            case Axis.X: return new Vector3Int(1, 0, 0);
            case Axis.Y: return new Vector3Int(0, 1, 0);
            default: return new Vector3Int(0, 0, 1);
        }
    }

    /// <summary>
    /// Returns the index at the gravity end of the axis. With gravity (0,0,1) it returns size-1,
    /// and the settle lines then run from z=size-1 down to 0.
    /// </summary>
    private int GetAxisBottomIndex(Vector3Int gravityDir)
    {
        return (gravityDir.x > 0 || gravityDir.y > 0 || gravityDir.z > 0) ? (size - 1) : 0;
    }

    /// <summary>
    /// Places axisValue on the gravity axis and fills the other two axes with a and b, in x, y, z
    /// order.
    /// </summary>
    private Vector3Int MakePos(Axis axis, int axisValue, int a, int b)
    {
        switch (axis)
        {
            case Axis.X: return new Vector3Int(axisValue, a, b);
            case Axis.Y: return new Vector3Int(a, axisValue, b);
            default: return new Vector3Int(a, b, axisValue);
        }
    }
}
