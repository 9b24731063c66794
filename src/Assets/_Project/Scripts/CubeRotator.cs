using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Rotates the cube itself and places the camera every frame on an orbit around cubeRoot plus the
/// pan offset. Every manual or stepped turn ends in one of the 24 axis-aligned orientations, except
/// StepRotateRoutine, which lands wherever its degrees take it.
/// </summary>
public class CubeRotator : MonoBehaviour
{
    [Header("References")]
    public Transform cubeRoot;
    public Camera cam;

    [Header("Rotation")]
    public float rotateSpeed = 0.25f;
    public float snapDuration = 0.15f;

    [Header("Zoom")]
    public float zoomSpeed = 6.0f;
    public float fitPadding = 1.15f;
    public bool clampMinToFit = true;
    public float minZoomMultiplier = 0.70f;
    public float maxZoomMultiplier = 2.20f;

    [Tooltip("Allow tighter zoom for large cubes (size > threshold).")]
    public int relaxMinZoomAboveSize = 12;
    public float largeCubeMinZoomMultiplier = 0.40f;      // allow closer for big cubes

    [Header("Pan (MMB drag)")]
    public float panSpeed = 0.01f;          // world units per pixel
    public float maxPanDistance = 5f;       // clamp so you don't slide off
    public float panEnableBelowDistanceFactor = 0.98f; // only allow pan when close enough

    [Header("Touch")]
    public bool touchRotateEnabled = true;     // drag rotates
    public bool touchPinchZoomEnabled = true;  // pinch zooms
    public bool touchPanEnabled = true;        // two-finger pan

    [Header("Keyboard Rotation")]
    public float keyboardRotateSpeed = 90.0f;  // degrees per second when holding keys

    public CubeGameManager game;
    public bool enableTouchControls;

    [Header("Zoom Slider (optional)")]
    public Slider zoomSlider;          // assign in Inspector
    public bool sliderControlsZoom = true;

    bool _dragging;
    Vector2 _lastMouse;
    bool _panning;
    Vector2 _lastPanMouse;

    float _lastPinchDistance;
    // Cleaner single-axis snap rotations to avoid weird tilts
    static List<Quaternion> _snapRotations;

    // Maintain an orbit radius for zoom
    Vector3 _cameraDir;        // direction from cube center to camera
    float _baseDistance;       // distance that just fits
    float _currentDistance;    // current zoom distance
    float _minDistance;
    float _maxDistance;
    // Runtime pan offset applied to look/orbit target
    Vector3 _panOffset = Vector3.zero;

    // --- Public-easy reset snapshot (captured after framing) ---
    Vector3 _resetCamPos;
    Quaternion _resetCamRot;
    bool _hasResetSnapshot;
    float _resetDistance;
    Vector3 _resetPanOffset;
    bool _autoRotating;   // true while we're driving rotation (tutorial/step)
    bool _updatingSlider;  // guard against feedback loops
    bool _awaitingSnap;    // turned by keys or two fingers: snaps once they let go


    void Awake()
    {
        if (cubeRoot == null) cubeRoot = transform;

        // Prefer explicit gameplayCamera from the game manager, fallback to Camera.main
        if (cam == null)
            cam = (game != null && game.gameplayCamera != null) ? game.gameplayCamera : Camera.main;

        // The snap list is static and built once for all instances. FindClosestSnap and
        // FindBestSnapForFace read it, so an Awake must have run before either is called.
        if (_snapRotations == null)
            _snapRotations = BuildCubeSnapRotations();

        if (cam != null && cubeRoot != null)
        {
            var v = (cam.transform.position - cubeRoot.position);
            // If the camera sits on the cube centre there is no direction to normalize, so it
            // falls back to looking from -Z.
            _cameraDir = (v.sqrMagnitude > 0.0001f) ? v.normalized : new Vector3(0, 0, -1);
        }
    }

    IEnumerator Start()
    {
        // Let the rest of the scene initialize first
        yield return null;
        // The order matters: the snapshot needs the fitted distance, and the slider needs the min
        // and max range that the fit computes.
        FitCameraToCube();
        SnapshotResetPose();

        SetupZoomSlider();
    }

    public void StepRotateYaw(float degrees)
    {
        StartCoroutine(StepRotateRoutine(Vector3.up, degrees));
    }

    public void StepRotatePitch(float degrees)
    {
        StartCoroutine(StepRotateRoutine(Vector3.right, degrees));
    }

    IEnumerator StepRotateRoutine(Vector3 axis, float degrees)
    {
        // A step requested while another auto-rotation is running is dropped, not queued.
        if (_autoRotating) yield break;
        _autoRotating = true;

        var start = cubeRoot.rotation;
        // Pre-multiplying turns the cube about a world axis, whatever its current orientation.
        var target = Quaternion.AngleAxis(degrees, axis) * start;

        float t = 0f;
        while (t < snapDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / snapDuration);
            cubeRoot.rotation = Quaternion.Slerp(start, target, k);
            yield return null;
        }
        // With snapDuration of 0 or less the loop never runs and the cube jumps straight to the
        // target.
        cubeRoot.rotation = target;

        // Tell the game manager only after the step completes (no mid-animation wrong colors)
        if (game != null)
            game.NotifyRotationSnappedOrChanged();

        _autoRotating = false;
    }


    void Update()
    {
        if (cubeRoot == null || cam == null) return;

        // If game says busy, ignore input (animations, win state, etc.)
        if (game != null && game.IsBusy)
            return;
        // --- Touch controls first (critical for mobile) ---
        if (enableTouchControls && Input.touchCount > 0)
        {
            // On touch devices, skip mouse/keyboard handling entirely
            HandleTouchInput();
            // This return skips scroll, keyboard and mouse handling for any frame with a touch
            // down.
            return;
        }

        // --- Zoom (mouse/keyboard path when not on touch) ---
        float scroll = Input.mouseScrollDelta.y;
        if (Mathf.Abs(scroll) > 0.0001f)
        {
            // Positive scroll moves the camera closer. With zoomSpeed 6, one notch changes the
            // distance by 6 units.
            _currentDistance -= scroll * zoomSpeed;
            _currentDistance = Mathf.Clamp(_currentDistance, _minDistance, _maxDistance);
            UpdateZoomSlider();
        }

        // Zoom still works during an auto-rotation; rotation and pan input do not.
        if (_autoRotating)
            return;

        // --- Keyboard Rotation ---
        float kx = 0f;
        float ky = 0f;

        if (Input.GetKey(KeyCode.A)) kx -= 1f;
        if (Input.GetKey(KeyCode.D)) kx += 1f;
        if (Input.GetKey(KeyCode.W)) ky += 1f;
        if (Input.GetKey(KeyCode.S)) ky -= 1f;

        if (Mathf.Abs(kx) > 0.001f || Mathf.Abs(ky) > 0.001f)
        {
            float dt = Time.deltaTime;
            var qx = Quaternion.AngleAxis(kx * keyboardRotateSpeed * dt, Vector3.up);
            // Yaw is about world up and pitch about the camera's right, so keys turn the cube
            // relative to the screen.
            var qy = Quaternion.AngleAxis(ky * keyboardRotateSpeed * dt, cam.transform.right);
            cubeRoot.rotation = qx * qy * cubeRoot.rotation;
            // Holding keys never snaps mid-turn. The snap starts on the first frame with no key
            // held.
            _awaitingSnap = true;
        }
        else if (_awaitingSnap)
        {
            _awaitingSnap = false;
            StartCoroutine(SnapRoutine());
        }

        // --- Right-drag: rotate cube (mouse) ---
        if (Input.GetMouseButtonDown(1))
        {
            _dragging = true;
            _lastMouse = Input.mousePosition;
        }

        if (Input.GetMouseButton(1) && _dragging)
        {
            var m = (Vector2)Input.mousePosition;
            var delta = m - _lastMouse;
            _lastMouse = m;

            var qx = Quaternion.AngleAxis(delta.x * rotateSpeed, Vector3.up);
            var qy = Quaternion.AngleAxis(-delta.y * rotateSpeed, cam.transform.right);
            cubeRoot.rotation = (qx * qy) * cubeRoot.rotation;
        }

        if (Input.GetMouseButtonUp(1) && _dragging)
        {
            _dragging = false;
            StartCoroutine(SnapRoutine());
        }

        // --- Pan control (mouse only; touch two-finger pan is separate) ---
        bool canPanByZoom = _currentDistance < (_baseDistance * panEnableBelowDistanceFactor);

        if (Input.GetMouseButtonDown(2) && canPanByZoom)
        {
            _panning = true;
            _lastPanMouse = Input.mousePosition;
        }

        if (Input.GetMouseButton(2) && _panning && canPanByZoom)
        {
            var m = (Vector2)Input.mousePosition;
            var delta = m - _lastPanMouse;
            _lastPanMouse = m;

            var camRight = cam.transform.right;
            var camUp = cam.transform.up;

            // Shift pan offset by moving along camera-plane axes
            _panOffset += (-camRight * delta.x + -camUp * delta.y) * panSpeed;

            // Clamp so we don't wander off too far
            if (_panOffset.magnitude > maxPanDistance)
                _panOffset = _panOffset.normalized * maxPanDistance;
        }

        // Zooming back out past the threshold ends a pan in progress but keeps the offset.
        if (Input.GetMouseButtonUp(2) || !canPanByZoom)
        {
            _panning = false;
        }
    }

    void LateUpdate()
    {
        if (cubeRoot == null || cam == null) return;

        // The camera pose is rebuilt here from pivot, direction and distance after all input. Any
        // other write to the camera position is overwritten the next frame.
        Vector3 pivot = cubeRoot.position + _panOffset;

        cam.transform.position = pivot + _cameraDir * _currentDistance;
        cam.transform.LookAt(pivot);

        // The near plane is 2% of the distance: at 10 units it is 0.2, with a floor of 0.01. The
        // far plane only ever grows.
        cam.nearClipPlane = Mathf.Max(0.01f, _currentDistance * 0.02f);
        cam.farClipPlane = Mathf.Max(cam.farClipPlane, _currentDistance + 500f);
    }

    void HandleTouchInput()
    {
        if (!touchRotateEnabled && !touchPinchZoomEnabled && !touchPanEnabled)
            return;

        // Need at least two touches for pinch / two-finger gestures
        if (Input.touchCount < 2)
        {
            // A single finger does nothing: Update has already skipped the mouse path for this
            // frame.
            _lastPinchDistance = 0f;
            return;
        }

        var t0 = Input.GetTouch(0);
        var t1 = Input.GetTouch(1);

        // Ignore if over UI (EventSystem)
        if (IsPointerOverUI(t0.fingerId) || IsPointerOverUI(t1.fingerId))
            return;

        // --- Pinch zoom: change orbit distance only ---
        var p0Prev = t0.position - t0.deltaPosition;
        var p1Prev = t1.position - t1.deltaPosition;

        // Previous finger positions come from deltaPosition, so no spread has to be stored between
        // frames.
        float prevDist = (p0Prev - p1Prev).magnitude;
        float currDist = (t0.position - t1.position).magnitude;
        float pinchDelta = currDist - prevDist;

        if (touchPinchZoomEnabled && Mathf.Abs(pinchDelta) > 0.01f)
        {
            // Touch zoom is scaled by 0.01. With zoomSpeed 6, spreading the fingers 100 pixels
            // moves the camera 6 units closer.
            _currentDistance -= (pinchDelta * (zoomSpeed * 0.01f));
            _currentDistance = Mathf.Clamp(_currentDistance, _minDistance, _maxDistance);
            UpdateZoomSlider();
        }

        // --- Two-finger drag: rotate cube (pans instead when zoomed in far enough) ---
        // Average deltas of both fingers
        var avgDelta = 0.5f * (t0.deltaPosition + t1.deltaPosition);
        bool canPanByZoom = _currentDistance < (_baseDistance * panEnableBelowDistanceFactor);

        // Rotation and pan are exclusive: once pan is allowed, two-finger drag pans instead of
        // rotating.
        if (!_autoRotating && touchRotateEnabled && !(touchPanEnabled && canPanByZoom) && avgDelta.sqrMagnitude > 0.0001f)
        {
            // Reuse the same basis as mouse drag: yaw around world-up, pitch around camera-right
            var qx = Quaternion.AngleAxis(avgDelta.x * rotateSpeed * 0.5f, Vector3.up);
            var qy = Quaternion.AngleAxis(-avgDelta.y * rotateSpeed * 0.5f, cam.transform.right);

            cubeRoot.rotation = qx * qy * cubeRoot.rotation;
            // The snap is taken up in Update's keyboard branch, which runs only after every finger
            // has lifted.
            _awaitingSnap = true;
        }

        // --- Two-finger pan only when zoomed in far enough ---
        if (touchPanEnabled && canPanByZoom && avgDelta.sqrMagnitude > 0.0001f)
        {
            var camRight = cam.transform.right;
            var camUp = cam.transform.up;

            // Separate, smaller scaling for touch pan
            _panOffset += (-camRight * avgDelta.x + -camUp * avgDelta.y) * panSpeed * 0.5f;

            if (_panOffset.magnitude > maxPanDistance)
                _panOffset = _panOffset.normalized * maxPanDistance;
        }
    }


    bool IsPointerOverUI(int fingerId)
    {
        var es = UnityEngine.EventSystems.EventSystem.current;
        return es != null && es.IsPointerOverGameObject(fingerId);
    }


    public void FitCameraToCube()
    {
        // Without game there is no size, so the distances stay at their previous values.
        if (cam == null || cubeRoot == null || game == null) return;

        float halfExtent = GetCubeHalfExtent();

        // Largest radius of a cube is its space diagonal: sqrt(3) * halfExtent
        float radius = Mathf.Sqrt(3f) * halfExtent;

        float vFov = cam.fieldOfView * Mathf.Deg2Rad;
        // The tighter axis sets the distance. Example: vertical FOV 60°, aspect 16:9, radius 3.46
        // gives distV 6.0 and distH 3.37, so 6.0 × 1.15 ≈ 6.9.
        float hFov = 2f * Mathf.Atan(Mathf.Tan(vFov * 0.5f) * cam.aspect);

        float distV = radius / Mathf.Tan(vFov * 0.5f);
        float distH = radius / Mathf.Tan(hFov * 0.5f);

        float neededDist = Mathf.Max(distV, distH) * fitPadding;

        bool extraZoom = game.size > relaxMinZoomAboveSize;
        float minMult = extraZoom ? largeCubeMinZoomMultiplier : minZoomMultiplier;

        _baseDistance = neededDist;
        // Cubes above relaxMinZoomAboveSize always use the large-cube multiplier. For smaller
        // cubes, clampMinToFit forbids zooming closer than the fit.
        _minDistance = (clampMinToFit && !extraZoom) ? _baseDistance : (_baseDistance * minMult);
        _maxDistance = _baseDistance * maxZoomMultiplier;

        // Only the first fit sets the zoom. Later refits keep the user's zoom, clamped to the new
        // range.
        if (_currentDistance <= 0.001f)
            _currentDistance = _baseDistance;
        _currentDistance = Mathf.Clamp(_currentDistance, _minDistance, _maxDistance);

        // Keep _cameraDir stable; just reposition
        var pivot = cubeRoot.position + _panOffset;
        var toCam = cam.transform.position - pivot;
        // The view angle is taken from wherever the camera is now.
        _cameraDir = (toCam.sqrMagnitude > 0.0001f) ? toCam.normalized : _cameraDir;

        cam.transform.position = pivot + _cameraDir * _currentDistance;
        cam.transform.LookAt(pivot);

        // Only the first fit takes the snapshot. Later refits leave it alone.
        if (!_hasResetSnapshot)
            SnapshotResetPose();

        SetupZoomSlider();
    }

    float GetCubeHalfExtent()
    {
        // cubeRoot is at cube center, children are at localPos = (x,y,z) * cellSpacing
        // So total cube spans (size-1) * cellSpacing on each axis, plus cell padding on both sides
        float span = (game.size - 1) * game.cellSpacing;
        float cellPad = 1f; // fallback
        if (game.gemPrefab != null)
        {
            var r = game.gemPrefab.GetComponentInChildren<Renderer>();
            if (r != null)
            {
                var s = r.localBounds.size;
                // Use the largest axis, and allow for scale used on gem root
                float sx = game.gemPrefab.transform.lossyScale.x;
                float sy = game.gemPrefab.transform.lossyScale.y;
                float sz = game.gemPrefab.transform.lossyScale.z;
                float maxCellExtent = Mathf.Max(s.x * sx, s.y * sy, s.z * sz);
                cellPad = maxCellExtent;
            }
        }

        // Example: span 2.2 and cellPad 1 give a half extent of 1.6.
        return (span + cellPad) * 0.5f;
    }
    IEnumerator SnapRoutine()
    {
        var start = cubeRoot.rotation;
        var target = FindClosestSnap(start);

        float t = 0f;
        while (t < snapDuration)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / snapDuration);
            cubeRoot.rotation = Quaternion.Slerp(start, target, k);
            yield return null;
        }
        cubeRoot.rotation = target;

        if (game != null)
            game.NotifyRotationSnappedOrChanged();
    }

    // --- Public: rotate cube so local face normal ("desiredFaceNormalLocal") 
    // points toward the camera (used for L/R/D/U/F/B actions).
    public IEnumerator RotateToFaceLocal(Vector3Int desiredFaceNormalLocal, float durationOverride = -1f)
    {
        if (cubeRoot == null || cam == null)
            yield break;

        _autoRotating = true;
        // Clearing this keeps the mouse-up branch in Update from starting a competing SnapRoutine.
        _dragging = false; // in case user was dragging

        // 1) What world direction do we want that face to point at?
        var toCamWorld = (cam.transform.position - cubeRoot.position).normalized;

        // 2) Find the best snap rotation so that local face normal "desiredFaceNormalLocal"
        //    ends up pointing like toCamWorld in world space.
        var target = FindBestSnapForFace(desiredFaceNormalLocal, toCamWorld);

        var start = cubeRoot.rotation;
        var dur = (durationOverride > 0f) ? durationOverride : snapDuration;

        float t = 0f;
        while (t < dur)
        {
            t += Time.deltaTime;
            float k = Mathf.Clamp01(t / dur);
            cubeRoot.rotation = Quaternion.Slerp(start, target, k);
            yield return null;
        }

        cubeRoot.rotation = target;

        if (game != null)
            game.NotifyRotationSnappedOrChanged();

        _autoRotating = false;
    }


    /// <summary>
    /// Reset camera pose back to the last “known good” framing (or current centered pose if none).
    /// </summary>
    public void ResetCameraView()
    {
        // Stop interactive stuff that can fight the reset
        _autoRotating = false;
        _dragging = false;
        _panning = false;

        // Put pan back to zero (or snapshot pan)
        _panOffset = _hasResetSnapshot ? _resetPanOffset : Vector3.zero;

        if (_hasResetSnapshot && cam != null)
        {
            cam.transform.position = _resetCamPos;
            cam.transform.rotation = _resetCamRot;
            // LateUpdate rebuilds the position from _cameraDir and the distance, so the direction
            // must be taken from the restored position.
            _currentDistance = _resetDistance;

            // Keep orbit direction in sync with snapshot position
            var pivot = cubeRoot.position + _panOffset;
            var toCam = cam.transform.position - pivot;
            _cameraDir = (toCam.sqrMagnitude > 0.0001f) ? toCam.normalized : _cameraDir;

            UpdateZoomSlider();
            return;
        }

        // If we don't have a snapshot (weird edge case), just refit cleanly
        if (cam != null && cubeRoot != null)
        {
            var pivot = cubeRoot.position;
            var v = cam.transform.position - pivot;
            _cameraDir = (v.sqrMagnitude > 0.0001f) ? v.normalized : _cameraDir;

            // Reapply framing math (zoom fit)
            FitCameraToCube();

            // Make the framed pose the new snapshot
            SnapshotResetPose();
        }
        else
        {
            FitCameraToCube();
        }
    }

    private void SnapshotResetPose()
    {
        if (cam == null) return;

        _resetCamPos = cam.transform.position;
        _resetCamRot = cam.transform.rotation;
        _resetDistance = _currentDistance;
        _resetPanOffset = _panOffset;

        _hasResetSnapshot = true;
    }


    // Pick the snap rotation where localNormal best aligns with toCam direction
    // Given:
    //  - desiredFaceNormalLocal: e.g. Vector3Int(0,0,1) means we want the local +Z face
    //  - toCamWorld: world direction from cube center to camera
    // We test all octahedral snap rotations (24) and pick the one where
    // (rot^-1 * toCamWorld) best aligns with desiredFaceNormalLocal.
    static Quaternion FindBestSnapForFace(Vector3Int desiredFaceNormalLocal, Vector3 toCamWorld)
    {
        // Any dot is at least -1, so the first rotation always replaces this value.
        float best = -999f;
        Quaternion bestRot = Quaternion.identity;

        // A zero vector normalizes to zero, every dot is 0, and the first list entry is returned.
        Vector3 targetLocalDir = ((Vector3)desiredFaceNormalLocal).normalized;

        foreach (var rot in _snapRotations)
        {
            // Where would world-space direction go in local space if we applied -rot?
            Vector3 localDir = Quaternion.Inverse(rot) * toCamWorld;
            float d = Vector3.Dot(localDir.normalized, targetLocalDir);
            // The strict > means the earliest rotation wins a tie.
            if (d > best)
            {
                best = d;
                bestRot = rot;
            }
        }

        return bestRot;
    }

    static Quaternion FindClosestSnap(Quaternion current)
    {
        float best = -1f; // abs dot
        Quaternion bestRot = Quaternion.identity;
        foreach (var r in _snapRotations)
        {
            // q and -q are the same rotation, so the absolute dot measures closeness.
            float d = Mathf.Abs(Quaternion.Dot(current, r));
            if (d > best)
            {
                best = d;
                bestRot = r;
            }
        }
        return bestRot;
    }

    // Build 24 cube-like axis-aligned rotations
    static List<Quaternion> BuildCubeSnapRotations()
    {
        // Six orthonormal bases (face normals)
        Vector3[] axes =
        {
            Vector3.right, Vector3.left,
            Vector3.up,    Vector3.down,
            Vector3.forward, Vector3.back
        };

        var list = new List<Quaternion>(24);
        for (int i = 0; i < axes.Length; i++)
        {
            Vector3 forward = axes[i];
            for (int j = 0; j < axes.Length; j++)
            {
                Vector3 up = axes[j];
                // Only perpendicular forward and up pairs form a basis for LookRotation.
                if (Vector3.Dot(forward, up) != 0) continue;
                if (Vector3.Cross(up, forward).sqrMagnitude < 0.9f) continue;
                var rot = Quaternion.LookRotation(forward, up);
                // de-dup
                bool dup = false;
                for (int k = 0; k < list.Count; k++)
                {
                    // The absolute dot catches a rotation already stored in its negated form.
                    if (Mathf.Abs(Quaternion.Dot(list[k], rot)) > 0.9999f) { dup = true; break; }
                }
                if (!dup) list.Add(rot);
            }
        }
        return list;
    }
    void SetupZoomSlider()
    {
        if (zoomSlider == null) return;

        // Setting min, max or value can fire onValueChanged. The guard stops that echo from
        // overwriting _currentDistance.
        _updatingSlider = true;
        zoomSlider.minValue = _minDistance;
        zoomSlider.maxValue = _maxDistance;
        zoomSlider.value = Mathf.Clamp(_currentDistance, _minDistance, _maxDistance);
        // Removing the listener first keeps repeated calls, from Start and every fit, from
        // stacking listeners.
        zoomSlider.onValueChanged.RemoveListener(OnZoomSliderChanged);
        zoomSlider.onValueChanged.AddListener(OnZoomSliderChanged);
        _updatingSlider = false;
    }

    void OnZoomSliderChanged(float value)
    {
        if (_updatingSlider || !sliderControlsZoom) return;
        _currentDistance = Mathf.Clamp(value, _minDistance, _maxDistance);
    }

    void UpdateZoomSlider()
    {
        if (zoomSlider == null) return;
        _updatingSlider = true;
        // This clamps to the slider's own range, which SetupZoomSlider keeps equal to the distance
        // limits.
        zoomSlider.value = Mathf.Clamp(_currentDistance, zoomSlider.minValue, zoomSlider.maxValue);
        _updatingSlider = false;
    }

}
