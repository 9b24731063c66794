using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>
/// The host's part of Unity's scene files: builds the "MainMenu" and "Game" scenes in code, wires the
/// references the Inspector would, and registers both scenes with the engine stand-in.
/// Each scene is built under one inactive root, wired, then activated.
/// </summary>
public static class GemCoreScenes
{
    /// <summary>When false, the Game scene is built without its bot (only input moves gems).</summary>
    public static bool WithBot = true;

    public static MainMenuScene Menu { get; private set; }
    public static GameScene Game { get; private set; }

    public static void Register()
    {
        EngineHost.AddScene("MainMenu", () => Menu = BuildMainMenu());
        EngineHost.AddScene("Game", () => Game = BuildGame());
    }

    public class MainMenuScene
    {
        public MainMenuModeSelector selector;
        public GameModeLibrary library;
        public GameModeButton presetButton;
        public Dictionary<string, Button> modeButtons = new Dictionary<string, Button>();
        public Button quitButton;
        public PlayerStatsDisplay statsDisplay;
        public Button statsButton;
        public Button resetStatsButton;
    }

    public class GameScene
    {
        public Camera camera;
        public CubeGameManager game;
        public CubeGameModeApplier applier;
        public CubeRotator rotator;
        public CubeInputController input;
        public AudioSfxController sfx;
        public PlayerStatsManager stats;
        public GameHUDController hud;
        public AIPlayerController bot;
        public EventSystem eventSystem;
        public ChallengeRowUI challengeRows;
    }

    // ---------------- MainMenu ----------------

    static MainMenuScene BuildMainMenu()
    {
        var scene = new MainMenuScene();
        var root = Root("MainMenu");
        Child(root, "EventSystem", typeof(EventSystem));

        scene.selector = Child(root, "ModeSelector", typeof(MainMenuModeSelector)).GetComponent<MainMenuModeSelector>();
        scene.selector.gameplaySceneName = "Game";

        scene.library = ScriptableObject.CreateInstance<GameModeLibrary>();
        scene.library.presets.Add(Preset("Quick Core", CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Casual, CubeDifficulty.Easy));
        scene.library.presets.Add(Preset("Sprint", CubeMainMode.Coreless, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Moves, CubeDifficulty.Easy, moveLimit: 40));
        scene.library.presets.Add(Preset("Blitz", CubeMainMode.Core, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Timed, CubeDifficulty.Easy, timeLimit: 120f));
        scene.library.presets.Add(Preset("Settle", CubeMainMode.Coreless, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Casual, CubeDifficulty.Normal));

        var canvas = Child(root, "Canvas");
        foreach (var m in typeof(MainMenuModeSelector).GetMethods().Where(m => m.Name.StartsWith("Start_")))
        {
            var method = m;
            var button = Child(canvas, m.Name, typeof(Image), typeof(Button)).GetComponent<Button>();
            button.onClick.AddListener(() => method.Invoke(scene.selector, null));
            scene.modeButtons[m.Name] = button;
        }
        scene.quitButton = Child(canvas, "Quit", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.quitButton.onClick.AddListener(scene.selector.QuitGame);

        var presetGo = Child(canvas, "PresetButton", typeof(Image), typeof(Button), typeof(GameModeButton));
        scene.presetButton = presetGo.GetComponent<GameModeButton>();
        scene.presetButton.library = scene.library;
        scene.presetButton.selector = scene.selector;
        presetGo.GetComponent<Button>().onClick.AddListener(scene.presetButton.StartPreset);

        var stats = Child(canvas, "StatsScreen", typeof(PlayerStatsDisplay));
        scene.statsDisplay = stats.GetComponent<PlayerStatsDisplay>();
        FillSlots(scene.statsDisplay, stats);
        scene.statsDisplay.resetConfirmPanel = Child(stats, "ResetConfirmPanel", typeof(Image));
        scene.statsButton = Child(canvas, "StatsButton", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.statsButton.onClick.AddListener(scene.statsDisplay.LoadAndDisplay);
        scene.resetStatsButton = Child(stats, "ResetStatsButton", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.resetStatsButton.onClick.AddListener(scene.statsDisplay.ShowResetConfirm);

        root.SetActive(true);
        return scene;
    }

    static GameModeLibrary.GameModePreset Preset(string name, CubeMainMode main, CubeGameManager.GravityMode gravity,
        CubeVariantMode variant, CubeDifficulty difficulty, float timeLimit = 0f, int moveLimit = 0) =>
        new GameModeLibrary.GameModePreset
        {
            displayName = name, main = main, gravity = gravity, variant = variant, difficulty = difficulty,
            timeLimitSeconds = timeLimit, moveLimit = moveLimit
        };

    // ---------------- Game ----------------

    static GameScene BuildGame()
    {
        var scene = new GameScene();
        var root = Root("Game");
        scene.eventSystem = Child(root, "EventSystem", typeof(EventSystem)).GetComponent<EventSystem>();

        var camGo = Child(root, "Main Camera", typeof(Camera));
        camGo.tag = "MainCamera";
        camGo.transform.position = new Vector3(0f, 0f, -10f);
        scene.camera = camGo.GetComponent<Camera>();

        // Prefabs are assets: kept under an inactive holder so that only their clones take part.
        var prefabs = Child(root, "Prefabs");
        prefabs.SetActive(false);
        var gem = Child(prefabs, "Gem", typeof(BoxCollider), typeof(GemView));
        var mesh = Child(gem, "Mesh", typeof(MeshRenderer));
        Wire(gem.GetComponent<GemView>(), "_renderer", mesh.GetComponent<MeshRenderer>());
        Wire(gem.GetComponent<GemView>(), "_collider", gem.GetComponent<BoxCollider>());
        var core = Child(prefabs, "Core", typeof(Animator));
        var marker = Child(prefabs, "HintMarker", typeof(HintMarkerBillboard));

        var cube = Child(root, "Cube", typeof(CubeGameManager), typeof(CubeGameModeApplier), typeof(CubeRotator));
        var game = scene.game = cube.GetComponent<CubeGameManager>();
        game.cubeRoot = cube.transform;
        game.gameplayCamera = scene.camera;
        game.gemPrefab = gem.GetComponent<GemView>();
        game.corePrefab = core;
        game.gemMaterials = Enum.GetNames(typeof(GemType)).Select(n => new Material(Shader.Find("Standard")) { name = n }).ToArray();
        scene.applier = cube.GetComponent<CubeGameModeApplier>();
        scene.applier.game = game;

        scene.rotator = cube.GetComponent<CubeRotator>();
        scene.rotator.cubeRoot = cube.transform;
        scene.rotator.cam = scene.camera;
        scene.rotator.game = game;
        scene.rotator.enableTouchControls = true;

        scene.input = Child(root, "BoardInput", typeof(CubeInputController)).GetComponent<CubeInputController>();
        scene.input.cam = scene.camera;
        scene.input.game = game;

        var audio = Child(root, "Audio", typeof(AudioSfxController));
        scene.sfx = audio.GetComponent<AudioSfxController>();
        scene.sfx.moveSource = Child(audio, "MoveSource", typeof(AudioSource)).GetComponent<AudioSource>();
        scene.sfx.clearSource = Child(audio, "ClearSource", typeof(AudioSource)).GetComponent<AudioSource>();
        scene.sfx.moveClip = Clip("move", 0.2f);
        scene.sfx.moveWithDropClip = Clip("move_drop", 0.3f);
        scene.sfx.clearClip = Clip("clear", 0.4f);
        game.sfx = scene.sfx;
        game.victorySource = Child(audio, "VictorySource", typeof(AudioSource)).GetComponent<AudioSource>();
        game.victoryClip = Clip("victory", 2f);

        scene.stats = Child(root, "Stats", typeof(PlayerStatsManager)).GetComponent<PlayerStatsManager>();
        Wire(scene.stats, "game", game);

        scene.hud = BuildHud(root, scene, marker);

        var rows = Child(root, "ChallengeRows", typeof(RectTransform));
        scene.challengeRows = rows.AddComponent<ChallengeRowUI>();
        Wire(scene.challengeRows, "rows", Enumerable.Range(1, 3).Select(i => new ChallengeRowUI.Row
        {
            toggle = Child(rows, "Toggle" + i, typeof(Toggle)).GetComponent<Toggle>(),
            label = Child(rows, "Label" + i, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>(),
            incompleteMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Incomplete" },
            completeMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Complete" }
        }).ToArray());

        if (WithBot)
        {
            scene.bot = Child(root, "Bot", typeof(AIPlayerController)).GetComponent<AIPlayerController>();
            scene.bot.game = game;
            scene.bot.rotator = scene.rotator;
        }

        root.SetActive(true);
        return scene;
    }

    static GameHUDController BuildHud(GameObject root, GameScene scene, GameObject marker)
    {
        var canvas = Child(root, "HUD", typeof(RectTransform));
        var hud = canvas.AddComponent<GameHUDController>();
        hud.game = scene.game;
        hud.rotator = scene.rotator;
        hud.hintTargetMarkerPrefab = marker;

        FillSlots(hud, canvas);

        hud.pausePanel = Panel(canvas, "PausePanel");
        hud.winPanel = Panel(canvas, "WinPanel");
        hud.deadlockPanel = Panel(canvas, "DeadlockPanel");
        hud.shuffleNoticePanel = Panel(canvas, "ShuffleNoticePanel");
        hud.shuffleNoticePanel.AddComponent<CanvasGroup>();
        hud.pauseButton.onClick.AddListener(hud.TogglePause);
        scene.rotator.zoomSlider = Child(canvas, "ZoomSlider", typeof(Slider)).GetComponent<Slider>();

        hud.chiselCursor = new Texture2D(32, 32) { name = "ChiselCursor" };
        return hud;
    }

    // ---------------- helpers ----------------

    /// <summary>Every public TMP_Text, Button and Toggle slot gets an object of its own, named after the slot.</summary>
    static void FillSlots(MonoBehaviour target, GameObject parent)
    {
        foreach (var f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (f.FieldType == typeof(TMP_Text))
                f.SetValue(target, Child(parent, f.Name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());
            else if (f.FieldType == typeof(Button))
                f.SetValue(target, Child(parent, f.Name, typeof(Image), typeof(Button)).GetComponent<Button>());
            else if (f.FieldType == typeof(Toggle))
                f.SetValue(target, Child(parent, f.Name, typeof(Toggle)).GetComponent<Toggle>());
        }
    }

    static GameObject Root(string name)
    {
        var go = new GameObject(name);
        go.SetActive(false);
        return go;
    }

    /// <summary>A child object under parent, its components added after it is parented.</summary>
    public static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Panel(GameObject parent, string name)
    {
        var go = Child(parent, name, typeof(Image));
        go.SetActive(false);
        return go;
    }

    static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    /// <summary>Sets a serialized field as the Inspector would, private ones included.</summary>
    public static void Wire(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

}
