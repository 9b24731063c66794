/*
 * Drives the Game scene with simulated mouse, touch, keyboard and wheel input and checks how the
 * board, cube rotator, camera and hint system respond. Each test starts a game through Host and
 * lets frames pass so the cube is framed. Where needed it lays a known gem pattern, then feeds
 * input and advances time before asserting. Screen points come from Host.ScreenOf, so clicks and
 * drags follow the cube's current orientation. Small helpers build two-finger touches, measure the
 * camera-to-cube distance and read the cube's yaw, which the camera tests use to check turns,
 * snaps, zoom and pan.
 */
using System.Linq;
using UnityEngine;
using Xunit;

// The player's own hands in the Game scene, built without the bot: board input, cube camera, hints (J15, J16, J17).
public class InputTests
{
    /// <summary>
    /// Local face normals compared with GetActiveFaceNormalLocal; NegZ is the face the hint test
    /// finds active before any turn, and PosX is the one a 90 degree yaw brings forward.
    /// </summary>
    static readonly Vector3Int PosX = new Vector3Int(1, 0, 0);
    static readonly Vector3Int NegZ = new Vector3Int(0, 0, -1);

    /// <summary>
    /// Returns the manager only after frames have run, so screen positions and camera distances
    /// read afterwards reflect the framed cube.
    /// </summary>
    static CubeGameManager Framed(string entry = "Start_Coreless_Drop_Casual")
    {
        var game = Host.StartGame(entry);
        Host.Frames(0.2f);                                                  // CubeRotator frames the cube in its Start
        return game;
    }

    /// <summary>Two fingers on a horizontal line, each moved sideways this frame by its own delta.</summary>
    static void TwoFingers(float dx0, float dx1) => Input.SetTouches(
        new Touch { fingerId = 0, position = new Vector2(800f, 540f), deltaPosition = new Vector2(dx0, 0f), phase = TouchPhase.Moved },
        new Touch { fingerId = 1, position = new Vector2(1120f, 540f), deltaPosition = new Vector2(dx1, 0f), phase = TouchPhase.Moved });

    /// <summary>
    /// Camera-to-cube-root distance; zoom assertions compare it with the value captured right after
    /// framing.
    /// </summary>
    static float Distance => (Host.Scene.camera.transform.position - Host.Scene.game.cubeRoot.position).magnitude;

    /// <summary>
    /// Covers the click rules: a first click selects, a click on a neighbour swaps and counts a
    /// move, a click on a far gem only moves the selection, a second click on the selected gem
    /// clears it, and a click on empty screen selects nothing.
    /// </summary>
    [Fact]
    public void Clicks_SelectAGemSwapWithANeighbourAndReselectAFarOne()
    {
        var game = Framed();
        Host.Lay(game, Host.Pattern);
        game.TryGetView(new Vector3Int(4, 4, 0), out var gem);

        Host.ClickAt(Host.ScreenOf(game, new Vector3Int(4, 4, 0)));
        Assert.Same(gem, Host.Selected(game));

        Host.ClickAt(Host.ScreenOf(game, new Vector3Int(3, 4, 0)));         // its neighbour along u
        Host.Settle(game);
        // Settle runs before Moves and the gem's Cell are read, so the swap has resolved; the gem
        // object itself now reports the neighbour's cell.
        Assert.Equal(1, game.Moves);
        Assert.Equal(new Vector3Int(3, 4, 0), gem.Cell);

        // A gem away from (5,5,0) is selected first, so the next click tests reselection rather
        // than a swap.
        Host.ClickAt(Host.ScreenOf(game, new Vector3Int(0, 0, 0)));
        Host.ClickAt(Host.ScreenOf(game, new Vector3Int(5, 5, 0)));         // not a neighbour: just selected
        Assert.Equal(new Vector3Int(5, 5, 0), Host.Selected(game).Cell);
        Assert.Equal(1, game.Moves);
        Host.ClickAt(Host.ScreenOf(game, new Vector3Int(5, 5, 0)));         // again: deselected
        Assert.Null(Host.Selected(game));

        Host.ClickAt(new Vector2(5f, 5f));                                   // nothing under the pointer
        Assert.Null(Host.Selected(game));
    }

    /// <summary>
    /// The same screen direction maps to different cube axes depending on which face is active, so
    /// the drag is repeated after a yaw turn.
    /// </summary>
    [Fact]
    public void Drag_MovesThePressedGemAlongTheScreenDirectionOfTheFaceAxes()
    {
        var game = Framed();
        Host.Lay(game, Host.Pattern);

        var from = Host.ScreenOf(game, new Vector3Int(4, 4, 0));
        Host.Drag(from, from + new Vector2(-40f, 5f));                       // left on screen: -u (-X) on the -Z face
        Host.Settle(game);
        // Pattern(4,4,0) is the gem type laid at the pressed cell; finding that type at (3,4,0)
        // shows the gem moved one cell along -X.
        Assert.Equal(Host.Pattern(4, 4, 0), Host.Cell(game, 3, 4, 0));

        var small = Host.ScreenOf(game, new Vector3Int(1, 1, 0));
        Host.Drag(small, small + new Vector2(10f, 0f));                      // under dragThresholdPixels: a tap
        // Still one move: the 10 pixel drag neither swapped nor counted.
        Assert.Equal(1, game.Moves);

        // After the turn, screen-right maps to +Z, so the gem pressed at (6,4,3) ends at (6,4,4).
        Host.Scene.rotator.StepRotateYaw(90f);                                // the +X face turns to the camera
        Host.Frames(0.3f);
        Assert.Equal(PosX, game.GetActiveFaceNormalLocal());
        from = Host.ScreenOf(game, new Vector3Int(6, 4, 3));
        Host.Drag(from, from + new Vector2(40f, 0f));                        // right on screen: +u, which is +Z on +X
        Host.Settle(game);
        Assert.Equal(Host.Pattern(6, 4, 3), Host.Cell(game, 6, 4, 4));
        Assert.Equal(2, game.Moves);
    }

    /// <summary>
    /// A touch is checked against the UI per finger id: finger 3 is flagged as over UI and its
    /// Began changes nothing.
    /// </summary>
    [Fact]
    public void Touch_OneFingerTapSelectsAndATouchOverUIIsIgnored()
    {
        var game = Framed();
        var at = Host.ScreenOf(game, new Vector3Int(2, 2, 0));
        Host.Scene.eventSystem.SetPointerOverUI(3, true);
        Input.SetTouches(new Touch { fingerId = 3, position = at, phase = TouchPhase.Began });
        Host.Frame();
        Assert.Null(Host.Selected(game));

        // A tap is a Began frame followed by an Ended frame at the same position; the selection is
        // read after the Ended frame.
        Input.SetTouches(new Touch { fingerId = 1, position = at, phase = TouchPhase.Began });
        Host.Frame();
        Input.SetTouches(new Touch { fingerId = 1, position = at, phase = TouchPhase.Ended });
        Host.Frame();
        Assert.Equal(new Vector3Int(2, 2, 0), Host.Selected(game).Cell);
    }

    /// <summary>
    /// Camera checks run in sequence on one cube, so each step starts from the orientation and zoom
    /// the previous step left.
    /// </summary>
    [Fact]
    public void Camera_KeysTurnRightDragSnapsWheelZoomsSliderAndResetFollow()
    {
        var game = Framed();
        var cube = game.cubeRoot;
        var rotator = Host.Scene.rotator;
        var slider = rotator.zoomSlider;

        // The whole cube is in view.
        foreach (var corner in new[] { 0, 6 }.SelectMany(x => new[] { 0, 6 }.SelectMany(y => new[] { 0, 6 }.Select(z => new Vector3Int(x, y, z)))))
        {
            Vector3 p = Host.ScreenOf(game, corner);
            Assert.InRange(p.x, 0f, Screen.width);
            Assert.InRange(p.y, 0f, Screen.height);
        }
        float framed = Distance;

        // Keys turn the cube; letting go snaps it to the nearest of the 24 orientations and tells the game.
        game.TryGetView(new Vector3Int(3, 3, 0), out var gem);
        // A gem is selected before turning so the test can confirm that a key turn clears the
        // selection.
        game.SelectGem(gem);
        Input.SetKey(KeyCode.A, true);
        Host.Frames(0.7f);
        // After 0.7 s of holding A the cube is still mid-turn, between -70 and -60 degrees; only
        // the release snaps it to -90.
        Assert.InRange(SignedYaw(cube.rotation), -70f, -60f);
        Input.SetKey(KeyCode.A, false);
        Host.Frames(0.3f);
        Assert.Equal(-90f, SignedYaw(cube.rotation), 1);
        Assert.Null(Host.Selected(game));

        // So does a two-finger drag once the fingers lift.
        for (int i = 0; i < 10; i++)
        {
            // Ten frames of both fingers moving 40 px right turn the cube from -90 to roughly -40;
            // the following frames snap it to 0, the nearest orientation.
            TwoFingers(40f, 40f);
            Host.Frame();
        }
        Assert.InRange(SignedYaw(cube.rotation), -45f, -35f);
        Host.Frames(0.3f);
        Assert.Equal(0f, SignedYaw(cube.rotation), 1);

        // Right-drag turns the cube; the release snaps it.
        var mid = new Vector2(960f, 540f);
        // Button 1 is the right mouse button; a 280 px drag left turns the cube to -90, which
        // brings the local -X face to the camera.
        Host.Drag(mid, mid + new Vector2(-280f, 10f), 1);
        Host.Frames(0.3f);
        Assert.Equal(-90f, SignedYaw(cube.rotation), 1);
        Assert.Equal(Vector3Int.left, game.GetActiveFaceNormalLocal());

        Input.mouseScrollDelta = new Vector2(0f, -1f);                       // zoom out
        Host.Frame();
        // One wheel notch out adds exactly zoomSpeed to the distance, and the slider value tracks
        // the distance itself rather than a 0..1 fraction.
        Assert.Equal(framed + rotator.zoomSpeed, Distance, 2);
        Assert.Equal(Distance, slider.value, 2);
        // Zoom is clamped to the range from framed to framed * maxZoomMultiplier for this cube
        // size; large wheel steps in either direction land on the bounds.
        Input.mouseScrollDelta = new Vector2(0f, 10f);                       // in: no closer than the fit for size 7
        Host.Frame();
        Assert.Equal(framed, Distance, 2);
        Input.mouseScrollDelta = new Vector2(0f, -100f);
        Host.Frame();
        Assert.Equal(framed * rotator.maxZoomMultiplier, Distance, 2);

        // Writing the slider value moves the camera to that distance on the next frame.
        slider.value = framed * 1.5f;                                        // the slider drives the zoom
        Host.Frame();
        Assert.Equal(framed * 1.5f, Distance, 2);

        Assert.False(Host.Scene.hud.resetCameraButton.gameObject.activeSelf);   // shown only above size 12
        // Reset returns the distance to the framed value even though the reset button is hidden at
        // this size.
        rotator.ResetCameraView();
        Host.Frame();
        Assert.Equal(framed, Distance, 2);
    }

    /// <summary>
    /// Turns the forward axis by q and measures its heading around Y in degrees, range -180 to 180.
    /// Example: a 90 degree turn about Y gives forward (1,0,0) and Atan2(1,0) = 90; -90 means
    /// forward points to -X.
    /// </summary>
    static float SignedYaw(Quaternion q)
    {
        Vector3 f = q * Vector3.forward;
        return (float)(System.Math.Atan2(f.x, f.z) * 180.0 / System.Math.PI);
    }

    /// <summary>
    /// An Insane start gives size 15, which unlocks zooming closer than the framed distance and
    /// panning with the middle button or two fingers.
    /// </summary>
    [Fact]
    public void Camera_BigCubeZoomsInPansWithinItsLimitAndPinches()
    {
        Host.StartMenu();
        Host.Menu.selector.StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Casual, CubeDifficulty.Insane);
        Host.Frames(0.3f);
        var rotator = Host.Scene.rotator;
        Assert.Equal(15, Host.Scene.game.size);
        Assert.True(Host.Scene.hud.resetCameraButton.gameObject.activeSelf);
        float framed = Distance;

        var mid = new Vector2(960f, 540f);
        // Button 2 is the middle button; at the framed zoom a pan drag leaves the camera at x = 0.
        Host.Drag(mid, mid + new Vector2(300f, 0f), 2);                      // not zoomed in: no pan
        Assert.Equal(0f, Host.Scene.camera.transform.position.x, 3);

        // A large wheel step in clamps at framed * largeCubeMinZoomMultiplier, which panning needs
        // before it has any effect.
        Input.mouseScrollDelta = new Vector2(0f, 100f);
        Host.Frame();
        Assert.Equal(framed * rotator.largeCubeMinZoomMultiplier, Distance, 2);

        // Panning moves the camera 0.01 units per pixel against the drag: -300 px gives x = 3,
        // while -3000 px would give 30 and is clamped to maxPanDistance.
        Host.Drag(mid, mid + new Vector2(-300f, 0f), 2);                     // drag left: the view pans right
        Assert.Equal(3f, Host.Scene.camera.transform.position.x, 2);
        Host.Drag(mid, mid + new Vector2(-3000f, 0f), 2);
        Assert.Equal(rotator.maxPanDistance, Host.Scene.camera.transform.position.x, 2);

        // The reset button clears the pan offset as well as the zoom.
        Host.Click(Host.Scene.hud.resetCameraButton);
        Host.Frame();
        Assert.Equal(0f, Host.Scene.camera.transform.position.x, 3);

        float before = Distance;                                             // two fingers moving apart zoom in
        TwoFingers(-50f, 50f);
        Host.Frame();
        // The fingers move 100 px further apart in total (from 320 to 420 px), so the distance
        // shrinks by 100 * zoomSpeed * 0.01.
        Assert.Equal(before - 100f * rotator.zoomSpeed * 0.01f, Distance, 2);

        // Both fingers moving -100 px pan the camera to x = 0.5, half the per-pixel rate of a
        // mouse pan, and the yaw stays 0.
        TwoFingers(-100f, -100f);                                            // zoomed in, a two-finger drag pans and does not turn
        Host.Frame();
        Assert.Equal(0.5f, Host.Scene.camera.transform.position.x, 2);
        Assert.Equal(0f, SignedYaw(Host.Scene.game.cubeRoot.rotation), 1);
    }

    /// <summary>
    /// The step buttons and RotateToFaceLocal both end with the requested local face reported as
    /// active; the loop visits each of the other four faces.
    /// </summary>
    [Fact]
    public void Rotator_StepsAndRotateToFaceBringTheAskedFaceToTheCamera()
    {
        var game = Framed();
        var rotator = Host.Scene.rotator;
        Host.Click(Host.Scene.hud.rotateRightButton);
        Host.Frames(0.3f);
        Assert.Equal(PosX, game.GetActiveFaceNormalLocal());
        Host.Click(Host.Scene.hud.rotateUpButton);
        Host.Frames(0.3f);
        Assert.Equal(Vector3Int.down, game.GetActiveFaceNormalLocal());

        foreach (var face in new[] { Vector3Int.up, new Vector3Int(0, 0, 1), Vector3Int.left, NegZ })
        {
            rotator.StartCoroutine(rotator.RotateToFaceLocal(face));
            Host.Frames(0.3f);
            Assert.Equal(face, game.GetActiveFaceNormalLocal());
        }
    }

    // Three reds on the back layer: moving (2,1,6) down into the gap lines them up.
    static GemType? ThreeReds(int x, int y, int z) =>
        z == 6 && ((x, y) == (0, 0) || (x, y) == (1, 0) || (x, y) == (2, 1)) ? GemType.Red : (GemType?)null;

    /// <summary>
    /// The red match needs the move (2,1,6) to (2,0,6) along -Y. Y is an axis of the -Z face and of
    /// the +X face, so either face can offer it.
    /// </summary>
    [Fact]
    public void Hints_PreferTheActiveFaceThenAnyFace()
    {
        var game = Framed();
        Host.Lay(game, ThreeReds);
        var to = new Vector3Int(2, 0, 6);

        // Before any turn the active face is -Z and the hint is reported there, with the exact
        // source and empty target cells.
        Assert.True(game.TryFindHint(out var face, out var from, out var target));
        Assert.Equal(NegZ, face);
        Assert.Equal((new Vector3Int(2, 1, 6), to), (from, target));

        Host.Scene.rotator.StepRotateYaw(90f);
        Host.Frames(0.3f);
        Assert.True(game.TryFindHint(out face, out _, out target));
        Assert.Equal(PosX, face);

        // After the pitch the active face no longer has Y as an in-plane axis, so the search falls
        // back to other faces and reports +X with the same target.
        Host.Scene.rotator.StepRotatePitch(90f);                             // a face the move can't be made from
        Host.Frames(0.3f);
        Assert.NotEqual(PosX, game.GetActiveFaceNormalLocal());
        Assert.True(game.TryFindHint(out face, out _, out target));
        Assert.Equal(PosX, face);
        Assert.Equal(to, target);

        Assert.True(game.TryFindBestScoringMove(out var best));
        Assert.Equal(to, best.To);
        Assert.True(best.Score > 10_000);                                     // the moved gem is in the match

        // Two blues cannot form a run of three, so no hint or scoring move exists, yet
        // TryFindAnyMove still finds a legal move.
        Host.Lay(game, (x, y, z) => z == 6 && x == 0 && y < 2 ? GemType.Blue : (GemType?)null);
        Assert.False(game.TryFindHint(out _, out _, out _));
        Assert.False(game.TryFindBestScoringMove(out _));
        Assert.True(game.TryFindAnyMove(out _, out _, out _));
    }

    /// <summary>
    /// The cube is pitched away first, so the hint button must turn it back to +X before marking
    /// the target.
    /// </summary>
    [Fact]
    public void HintButton_TurnsToTheFaceAndMarksAnEmptyTargetOrPulsesTheGems()
    {
        var game = Framed();
        Host.Lay(game, ThreeReds);
        Host.Scene.rotator.StepRotatePitch(90f);
        Host.Frames(0.3f);
        bool hinted = false;
        game.OnHintUsed += () => hinted = true;

        Host.Click(Host.Scene.hud.hintButton);
        Host.Frames(0.4f);
        Assert.True(hinted);
        Assert.Equal(PosX, game.GetActiveFaceNormalLocal());
        // The ThreeReds target (2,0,6) is an empty cell, so the hint shows a billboard marker
        // there rather than pulsing gems.
        var marker = Object.FindObjectOfType<HintMarkerBillboard>();
        Assert.NotNull(marker);
        Assert.Equal(game.GetWorldPositionOfCell(new Vector3Int(2, 0, 6)), marker.transform.position);
        Vector3 toCamera = Host.Scene.camera.transform.position - marker.transform.position;
        Assert.True(Vector3.Dot(marker.transform.forward, toCamera.normalized) > 0.99f);   // it faces the camera
        Vector3 up = marker.transform.up;
        // The up vector is sampled and compared 0.25 s later; a dot below 0.95 means the marker
        // has spun by more than about 18 degrees.
        Host.Frames(0.25f);
        Assert.True(Vector3.Dot(up, marker.transform.up) < 0.95f);                       // and spins
        Assert.False(Host.Scene.hud.hintButton.interactable);
        Host.Frames(4f);
        // Unity's overloaded == is used because a destroyed marker compares equal to null while
        // the C# reference is still set; the hint button becomes usable again only after the
        // marker is gone.
        Assert.True(marker == null);
        Assert.True(Host.Scene.hud.hintButton.interactable);

        // A swap hint: both gems pulse.
        Host.Lay(game, Host.RedsApart);
        Assert.True(game.TryFindHint(out _, out var from, out var to));
        game.TryGetView(from, out var fromGem);
        Vector3 scale = fromGem.transform.localScale;
        Host.Click(Host.Scene.hud.hintButton);
        Host.Frames(0.6f);
        Assert.True(fromGem.transform.localScale.x > scale.x * 1.05f);
    }
}
