using System;
using System.IO;
using System.Reflection;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;

/// <summary>Starts the scenes exactly as examples/Play builds them, on a fresh engine and a fresh data folder.</summary>
static class Host
{
    /// <summary>
    /// One frame of simulated time; Frames(1f) runs about 30 of them.
    /// </summary>
    public const float Dt = 1f / 30f;

    /// <summary>
    /// Folder of the last fresh start, deleted at the next one so no test reads another test's
    /// saved files.
    /// </summary>
    static string _dataDir;

    public static GemCoreScenes.MainMenuScene Menu => GemCoreScenes.Menu;
    public static GemCoreScenes.GameScene Scene => GemCoreScenes.Game;

    /// <summary>A fresh engine showing the main menu; keepData keeps the saved files (a restart).</summary>
    public static GemCoreScenes.MainMenuScene StartMenu(bool withBot = false, bool keepData = false)
    {
        EngineHost.Reset();
        if (!keepData)
        {
            if (_dataDir != null) Directory.Delete(_dataDir, true);
            // A new temp folder for each fresh start; keepData leaves the old one in place, so a
            // restart reads what the last run wrote.
            Application.persistentDataPath = _dataDir = Directory.CreateTempSubdirectory("gemcore").FullName;
        }
        // A restart: the static bests cache starts empty, as in a new process.
        typeof(PlayerBestsManager).GetField("_records", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        // Drops the mode chosen by an earlier test, so each start goes through the menu entry.
        CubeGameRuntimeConfig.Clear();
        GemCoreScenes.WithBot = withBot;
        GemCoreScenes.Register();
        SceneManager.LoadScene("MainMenu");
        // One frame so the menu's objects exist before Menu is read.
        Frame();
        return Menu;
    }

    /// <summary>Presses a Start_* menu entry and runs until the board is built.</summary>
    public static CubeGameManager StartGame(string entry = "Start_Coreless_Drop_Casual", bool withBot = false)
    {
        StartMenu(withBot);
        Click(Menu.modeButtons[entry]);
        // Two frames after the click before Scene.game is read; the board is expected to exist by
        // then.
        Frame();
        Frame();
        return Scene.game;
    }

    /// <summary>
    /// Calls the handler directly, with no raycast, so an element is pressed wherever it sits on
    /// screen.
    /// </summary>
    public static void Click(IPointerClickHandler handler) => handler.OnPointerClick(new PointerEventData(EventSystem.current));

    public static void Enter(Component target) =>
        ExecuteEvents.Execute(target.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerEnterHandler);

    public static void Exit(Component target) =>
        ExecuteEvents.Execute(target.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerExitHandler);

    public static void Frame() => EngineHost.Step(Dt);

    public static void Frames(float seconds)
    {
        // Loops on Time.time, so it may run up to one frame past the span.
        float end = Time.time + seconds;
        while (Time.time < end) Frame();
    }

    /// <summary>Runs frames until the condition holds; false if maxSeconds of simulated time pass first.</summary>
    public static bool RunUntil(Func<bool> condition, float maxSeconds = 30f)
    {
        float end = Time.time + maxSeconds;
        // The condition is checked before each frame, so one that already holds returns at once
        // without stepping.
        while (!condition())
        {
            if (Time.time > end) return false;
            Frame();
        }
        return true;
    }

    /// <summary>Runs until the game is no longer busy.</summary>
    public static void Settle(CubeGameManager game)
    {
        // One frame first, so whatever the last call started has begun before IsBusy is read.
        Frame();
        Assert(RunUntil(() => !game.IsBusy), "the game stayed busy");
    }

    static void Assert(bool ok, string what)
    {
        if (!ok) throw new Exception(what);
    }

    // ---------------- boards laid out by a test ----------------

    static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);

    /// <summary>
    /// Looks up a non-public instance field of the runtime type; a wrong name fails with a
    /// NullReferenceException.
    /// </summary>
    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

    public static void Set(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(target, value);

    /// <summary>No three in a row along any axis: neighbours differ by 1, 2 and 4 types along X, Y, Z.</summary>
    public static GemType? Pattern(int x, int y, int z) => (GemType)((x + 2 * y + 4 * z) % 6);

    /// <summary>The pattern with reds at (1,0,0) and (3,0,0): moving (3,0,0) left lines up three.</summary>
    public static GemType? RedsApart(int x, int y, int z) =>
        (x, y, z) == (1, 0, 0) || (x, y, z) == (3, 0, 0) ? GemType.Red : Pattern(x, y, z);

    /// <summary>Lays the board out cell by cell (blocked cells stay blocked) and rebuilds its gems.</summary>
    public static void Lay(CubeGameManager game, Func<int, int, int, GemType?> cell)
    {
        int n = game.size;
        var blocked = Get<bool[,,]>(game, "_blocked");
        var cells = new GemType?[n, n, n];
        // Blocked cells are always null, whatever the function returns for them.
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                for (int z = 0; z < n; z++)
                    cells[x, y, z] = blocked[x, y, z] ? null : cell(x, y, z);
        Set(game, "_cells", cells);
        // The views, colliders and remaining count are rebuilt after the swap so they read the new
        // layout.
        Call(game, "RebuildAllViews");
        Call(game, "UpdateExposedColliders");
        Call(game, "UpdateRemainingGems");
        Frame();
    }

    public static GemType? Cell(CubeGameManager game, int x, int y, int z) => Get<GemType?[,,]>(game, "_cells")[x, y, z];

    public static bool HasValidMove(CubeGameManager game) => (bool)Call(game, "HasAnyValidMove");

    // ---------------- a player's hands ----------------

    public static Vector2 ScreenOf(CubeGameManager game, Vector3Int cell) =>
        Scene.camera.WorldToScreenPoint(game.GetWorldPositionOfCell(cell));

    /// <summary>Presses the mouse button at from, moves it to to, releases it there, a frame each.</summary>
    public static void Drag(Vector2 from, Vector2 to, int button = 0)
    {
        Input.mousePosition = from;
        Input.SetMouseButton(button, true);
        // Press, move and release each get a frame; ClickAt is a drag of zero length, which counts
        // as a tap.
        Frame();
        Input.mousePosition = to;
        Frame();
        Input.SetMouseButton(button, false);
        Frame();
    }

    public static void ClickAt(Vector2 at) => Drag(at, at);

    public static GemView Selected(CubeGameManager game) => Get<GemView>(game, "_selected");

    /// <summary>Selects the gem at from and moves it along the active face's u/v axes, then waits.</summary>
    public static void Move(CubeGameManager game, Vector3Int from, int du, int dv)
    {
        // The TryGetView result is not checked, so from must hold a gem.
        game.TryGetView(from, out var view);
        game.SelectGem(view);
        game.TryMoveSelected(du, dv);
        Settle(game);
    }
}
