using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>
/// Input for any gameplay board:
/// - Single mouse click selects, then click a neighbor to swap (tap‑select works)
/// - Drag from a gem moves along the camera‑aligned grid axes for the current face
/// - Multi‑touch safe: only follows the finger that started on a gem
/// - Optional UI-blocking so touches over HUD/buttons don't steal board input
/// </summary>
public class CubeInputController : MonoBehaviour
{
    public Camera cam;
    public CubeGameManager game;

    /// <summary>
    /// ~0 sets every bit, so all layers are raycast unless narrowed in the inspector.
    /// </summary>
    public LayerMask gemLayerMask = ~0;

    [Header("Input")]
    public bool blockTouchesOverUI = true;

    [Header("Drag")]
    public float dragThresholdPixels = 18f;

    // ---- internal state ----
    private GemView _pressedGem = null;
    private Vector2 _pressPos;
    private int _activeFingerId = -1; // -1 = mouse
    private GemView _tapSelected = null; // selected by the last tap, for a tap-tap swap

    void Awake()
    {
        if (cam == null)
            cam = (game != null && game.gameplayCamera != null)
                ? game.gameplayCamera
                : Camera.main;
    }

    void Update()
    {
        if (game == null || cam == null) return;
        // Input is ignored entirely while the board is busy.
        if (game.IsBusy) return;

        // Prefer touch if present, else mouse.
        if (Input.touchCount > 0)
        {
            // Touches take priority: on any frame with a touch, mouse buttons are not read.
            HandleTouchInput();
            return;
        }

        HandleMouseInput();
    }

    // -------------------- Mouse (editor + desktop) --------------------

    void HandleMouseInput()
    {
        if (Input.GetMouseButtonDown(0))
        {
            _pressPos = Input.mousePosition;
            _pressedGem = RaycastGem(_pressPos);

            // Pressing the gem that is already tap-selected does not select it again here; the
            // release decides whether to re-select it.
            if (_pressedGem != null && _pressedGem != _tapSelected)
            {
                // Tap-select: click a gem to select it.
                // Then click another gem to swap (handled in HandleRelease via tap-swap).
                game.SelectGem(_pressedGem);
            }
        }

        if (Input.GetMouseButtonUp(0))
        {
            // A release is ignored when the press did not hit a gem.
            if (_pressedGem == null) return;
            HandleRelease(Input.mousePosition);
        }
    }

    // -------------------- Touch (mobile) --------------------

    void HandleTouchInput()
    {
        for (int i = 0; i < Input.touchCount; i++)
        {
            var t = Input.GetTouch(i);

            // Track only one finger at a time.
            if (_activeFingerId == -1)
            {
                if (t.phase == TouchPhase.Began)
                {
                    // A touch that starts over UI is never tracked, so a later finger can still
                    // claim the board.
                    if (IsPointerOverUI(t.fingerId)) continue;

                    _activeFingerId = t.fingerId;
                    _pressPos = t.position;
                    _pressedGem = RaycastGem(_pressPos);

                    if (_pressedGem != null && _pressedGem != _tapSelected)
                    {
                        game.SelectGem(_pressedGem);
                    }
                }
            }
            else if (t.fingerId == _activeFingerId)
            {
                // Canceled is handled like Ended, so an interrupted drag past the threshold still
                // moves.
                if (t.phase == TouchPhase.Ended || t.phase == TouchPhase.Canceled)
                {
                    if (_pressedGem != null)
                    {
                        HandleRelease(t.position);
                    }

                    // Tracking is released even when no gem was pressed, so the next Began touch
                    // can start fresh.
                    _activeFingerId = -1;
                }
            }
        }
    }

    // -------------------- Release handling --------------------

    private void HandleRelease(Vector2 releasePos)
    {
        // Screen-pixel distance separates a drag from a tap. With the default of 18, a 10 px
        // release counts as a tap.
        Vector2 delta = releasePos - _pressPos;

        if (delta.magnitude >= dragThresholdPixels)
        {
            // Drag → move along the camera-aligned u/v axes on the face.
            Vector3Int faceNormal = game.GetActiveFaceNormalLocal();
            var map = new CubeFaceMapping(faceNormal, game.size);

            // The face's grid axes are projected to screen space, so a drag maps to the correct
            // cell step however the cube is rotated.
            Vector3 uWorld = game.cubeRoot.TransformDirection(AxisToLocal(map.UAxis));
            Vector3 vWorld = game.cubeRoot.TransformDirection(AxisToLocal(map.VAxis));

            Vector3 gemWorld = _pressedGem.transform.position;
            Vector2 gemScreen = cam.WorldToScreenPoint(gemWorld);

            Vector2 uScreen = (Vector2)cam.WorldToScreenPoint(gemWorld + uWorld) - gemScreen;
            Vector2 vScreen = (Vector2)cam.WorldToScreenPoint(gemWorld + vWorld) - gemScreen;

            // An axis pointing along the view ray projects to almost nothing, and normalizing it
            // would give a meaningless direction. It falls back to screen right or up instead.
            if (uScreen.sqrMagnitude < 0.001f) uScreen = Vector2.right;
            if (vScreen.sqrMagnitude < 0.001f) vScreen = Vector2.up;

            uScreen.Normalize();
            vScreen.Normalize();

            float dotU = Vector2.Dot(delta.normalized, uScreen);
            float dotV = Vector2.Dot(delta.normalized, vScreen);

            int du = 0;
            int dv = 0;

            // Only the dominant axis moves, and a tie goes to u. Example: delta (0.8, 0.6) with
            // u=right and v=up gives du=1, dv=0.
            if (Mathf.Abs(dotU) >= Mathf.Abs(dotV))
                du = dotU >= 0 ? 1 : -1;
            else
                dv = dotV >= 0 ? 1 : -1;

            // This moves whatever gem is currently selected; it relies on the press having
            // selected the dragged gem.
            game.TryMoveSelected(du, dv);
            // A drag clears any pending tap selection, so the next tap starts a new pair.
            _tapSelected = null;
        }
        else
        {
            // Tap → either re-select this gem, or second tap to do a swap with the previous selection.
            GemView gem = RaycastGem(releasePos);
            if (gem != null)
            {
                // The second tap on a different gem tries a swap. If it is not a valid neighbor,
                // the new gem becomes the tap selection instead.
                if (_tapSelected != null && gem != _tapSelected)
                {
                    if (TryTapSwap(_tapSelected, gem))
                    {
                        gem = null;
                    }
                }
                else if (gem == _tapSelected)
                {
                    game.SelectGem(gem);
                    gem = null;
                }
            }
            // A tap on empty space leaves gem null here, which clears the tap selection.
            _tapSelected = gem;
        }

        _pressedGem = null;
    }

    // -------------------- Helpers --------------------

    private GemView RaycastGem(Vector2 screenPos)
    {
        Ray ray = cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));

        // The ray reaches only 500 units. A hit collider without a GemView yields null, which is
        // treated like a miss.
        if (Physics.Raycast(ray, out RaycastHit hit, 500f, gemLayerMask))
            return hit.collider.GetComponent<GemView>();

        return null;
    }

    private bool IsPointerOverUI(int pointerId)
    {
        if (!blockTouchesOverUI) return false;
        var es = EventSystem.current;
        // With no EventSystem present, no touch is treated as over UI.
        return es != null && es.IsPointerOverGameObject(pointerId);
    }

    /// <summary>
    /// If 'to' is a neighbor of 'from', treat as a selection + move.
    /// This makes normal tap-select work, while still allowing true tap-tap swaps.
    /// </summary>
    private bool TryTapSwap(GemView from, GemView to)
    {
        if (from == null || to == null || game == null) return false;

        Vector3Int diff = to.Cell - from.Cell;
        int manhattan = Mathf.Abs(diff.x) + Mathf.Abs(diff.y) + Mathf.Abs(diff.z);
        // Manhattan distance 1 means the cells are grid neighbors. A neighbor along the face
        // normal passes this check but matches neither face axis below.
        if (manhattan != 1) return false;

        // Current face normal in LOCAL board space
        Vector3Int faceNormal = game.GetActiveFaceNormalLocal();
        var map = new CubeFaceMapping(faceNormal, game.size);

        // Local-space step vectors for the face’s u/v axes
        Vector3Int uStep = Vector3Int.RoundToInt(AxisToLocal(map.UAxis));
        Vector3Int vStep = Vector3Int.RoundToInt(AxisToLocal(map.VAxis));

        int dx = 0, dy = 0;

        // The 3D cell difference is translated into face-local move directions. Example: diff
        // equal to -vStep gives dy=-1.
        if (diff == uStep) dx = +1;
        else if (diff == -uStep) dx = -1;
        else if (diff == vStep) dy = +1;
        else if (diff == -vStep) dy = -1;
        else return false; // diagonal / weird neighbor, ignore

        // First ensure "from" is the selected gem, then move.
        game.SelectGem(from);
        // This returns true even if the move itself is refused, so the caller still clears the tap
        // selection.
        game.TryMoveSelected(dx, dy);
        return true;
    }

    /// <summary>
    /// Any axis other than X or Y maps to forward (Z).
    /// </summary>
    private static Vector3 AxisToLocal(Axis a)
    {
        return a == Axis.X ? Vector3.right :
               a == Axis.Y ? Vector3.up :
                             Vector3.forward;
    }
}
