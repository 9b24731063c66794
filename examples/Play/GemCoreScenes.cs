/*
 * Builds the MainMenu and Game scenes out of code whenever the engine loads them. Register hands
 * each builder to EngineHost.AddScene, and the engine runs that builder at the end of the frame in
 * which the scene is requested. The builder stores its result in Menu or Game. Each builder hangs
 * every object under its root through Child and sets references directly or by reflection: Wire
 * sets one named field, private ones included, and FillSlots gives an object to every public text,
 * button, toggle and slider field. Because the root is activated only after all of this, every
 * component's Awake and OnEnable run with its references already set. The menu derives one mode
 * card per Start_ method of MainMenuModeSelector, while the game scene points its camera, cube
 * manager, rotator, input, audio, stats, HUD, challenge rows and optional bot at each other.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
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

    /// <summary>
    /// Reassigned by each build of its scene and null before the first one; after another scene
    /// loads it still points at the destroyed objects.
    /// </summary>
    public static MainMenuScene Menu { get; private set; }
    public static GameScene Game { get; private set; }

    public static void Register()
    {
        // AddScene returns the count minus one, so with nothing registered earlier MainMenu gets
        // build index 0 and Game gets 1.
        EngineHost.AddScene("MainMenu", () => Menu = BuildMainMenu());
        EngineHost.AddScene("Game", () => Game = BuildGame());
    }

    /// <summary>
    /// References into a built menu, filled by BuildMainMenu and BuildMenuUi; modeButtons is keyed
    /// by the name of the Start_ method each button invokes.
    /// </summary>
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
        public DifficultyHoverManager hoverManager;
        public TooltipController tooltip;
        public UIAnimToggler settingsToggler;
        public Button settingsButton;
        public AudioSettingsPanelController audioSettings;
        public AudioMixer mixer;
        public AudioSource uiSource;
        public MusicPlaylistController playlist;
        public TMPMarquee marquee;
        public TMPVertexColorPhase titlePhase;
    }

    /// <summary>
    /// References into a built game scene, filled by BuildGame and BuildHud; bot stays null when
    /// WithBot was false at build time.
    /// </summary>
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

        // Created at run time and shared by the preset button and every mode card's hover
        // component.
        scene.library = ScriptableObject.CreateInstance<GameModeLibrary>();
        // Presets keep this order in library.presets; only Sprint (40 moves) and Blitz (120 s)
        // pass a limit, the rest keep Preset's 0 defaults.
        scene.library.presets.Add(Preset("Quick Core", CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Casual, CubeDifficulty.Easy));
        scene.library.presets.Add(Preset("Sprint", CubeMainMode.Coreless, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Moves, CubeDifficulty.Easy, moveLimit: 40));
        scene.library.presets.Add(Preset("Blitz", CubeMainMode.Core, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Timed, CubeDifficulty.Easy, timeLimit: 120f));
        scene.library.presets.Add(Preset("Settle", CubeMainMode.Coreless, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Casual, CubeDifficulty.Normal));
        scene.library.presets.Add(Preset("Core Moves", CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Moves, CubeDifficulty.Normal));
        scene.library.presets.Add(Preset("Core Timed", CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Timed, CubeDifficulty.Normal));

        var canvas = Child(root, "Canvas", typeof(RectTransform));
        BuildMenuUi(canvas, scene);
        var stylers = new List<ButtonHoverStyler>();
        // One button per public method of MainMenuModeSelector whose name starts with Start_, so
        // adding such a method adds a card; each name must split into at least four parts for
        // ModeCard.
        foreach (var m in typeof(MainMenuModeSelector).GetMethods().Where(m => m.Name.StartsWith("Start_")))
        {
            var method = m;
            var button = Child(canvas, m.Name, typeof(Image), typeof(Button)).GetComponent<Button>();
            // Invoked by reflection with no arguments, so every Start_ method must be
            // parameterless or the click throws.
            button.onClick.AddListener(() => method.Invoke(scene.selector, null));
            scene.modeButtons[m.Name] = button;
            // ModeCard also adds the TooltipOnHover that the suppress loop further down fetches
            // from each mode button.
            stylers.Add(ModeCard(button.gameObject, m.Name.Split('_'), scene));
        }
        // Runs after the loop so every styler receives the complete array, itself included.
        foreach (var styler in stylers) styler.deselectOthers = stylers.ToArray();
        scene.quitButton = Child(canvas, "Quit", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.quitButton.onClick.AddListener(scene.selector.QuitGame);

        var presetGo = Child(canvas, "PresetButton", typeof(Image), typeof(Button), typeof(GameModeButton));
        scene.presetButton = presetGo.GetComponent<GameModeButton>();
        scene.presetButton.library = scene.library;
        scene.presetButton.selector = scene.selector;
        presetGo.GetComponent<Button>().onClick.AddListener(scene.presetButton.StartPreset);

        var stats = Child(canvas, "StatsScreen", typeof(PlayerStatsDisplay));
        scene.statsDisplay = stats.GetComponent<PlayerStatsDisplay>();
        // Creates a child of StatsScreen for each public text, button, toggle and slider field of
        // the display; the reset panel is a GameObject field, so it is assigned separately.
        FillSlots(scene.statsDisplay, stats);
        scene.statsDisplay.resetConfirmPanel = Child(stats, "ResetConfirmPanel", typeof(Image));
        scene.statsButton = Child(canvas, "StatsButton", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.statsButton.onClick.AddListener(scene.statsDisplay.LoadAndDisplay);
        scene.resetStatsButton = Child(stats, "ResetStatsButton", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.resetStatsButton.onClick.AddListener(scene.statsDisplay.ShowResetConfirm);
        // Mode-card tooltips are suppressed while the reset confirmation panel is active;
        // GetComponent finds the TooltipOnHover only because ModeCard added one to every mode
        // button.
        foreach (var button in scene.modeButtons.Values)
            button.GetComponent<TooltipOnHover>().suppressIfActive = new[] { scene.statsDisplay.resetConfirmPanel };

        root.SetActive(true);
        return scene;
    }

    /// <summary>The menu's hover cards, tooltip, settings panel with audio settings, music playlist and title.</summary>
    static void BuildMenuUi(GameObject canvas, MainMenuScene scene)
    {
        // One shared source that every mode card's styler uses for its hover clips.
        scene.uiSource = Child(canvas, "UiAudio", typeof(AudioSource)).GetComponent<AudioSource>();

        var cards = Child(canvas, "Cards", typeof(RectTransform), typeof(DifficultyHoverManager));
        scene.hoverManager = cards.GetComponent<DifficultyHoverManager>();
        // Every public field of type TargetTMP gets its own text object, named after the field,
        // with the same default text.
        foreach (var f in typeof(DifficultyHoverManager).GetFields().Where(f => f.FieldType == typeof(DifficultyHoverManager.TargetTMP)))
            f.SetValue(scene.hoverManager, new DifficultyHoverManager.TargetTMP
            {
                text = Child(cards, f.Name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>(),
                defaultText = "Choose a size"
            });

        var tooltip = Child(canvas, "Tooltip", typeof(TooltipController));
        scene.tooltip = tooltip.GetComponent<TooltipController>();
        var tooltipRoot = Child(tooltip, "TooltipRoot", typeof(RectTransform));
        // Field names must match exactly; an unknown name makes the build throw inside Wire.
        Wire(scene.tooltip, "tooltipRoot", tooltipRoot.GetComponent<RectTransform>());
        Wire(scene.tooltip, "tooltipBackground", Child(tooltipRoot, "Background", typeof(Image)).GetComponent<Image>());
        Wire(scene.tooltip, "tooltipFrame", Child(tooltipRoot, "Frame", typeof(Image)).GetComponent<Image>());
        Wire(scene.tooltip, "tooltipText", Child(tooltipRoot, "Text", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());

        var settings = Child(canvas, "SettingsPanel", typeof(Animator), typeof(UIAnimToggler));
        scene.settingsToggler = settings.GetComponent<UIAnimToggler>();
        scene.settingsToggler.animator = settings.GetComponent<Animator>();
        scene.settingsButton = Child(canvas, "SettingsButton", typeof(Image), typeof(Button)).GetComponent<Button>();
        scene.settingsButton.onClick.AddListener(() => scene.settingsToggler.ToggleBool("Open"));

        scene.mixer = new AudioMixer { name = "MainMixer" };
        foreach (var param in new[] { "Master", "Music", "Sfx" }) scene.mixer.ExposeParameter(param, 0f);
        var audioPanel = Child(settings, "AudioSettings", typeof(AudioSettingsPanelController));
        scene.audioSettings = audioPanel.GetComponent<AudioSettingsPanelController>();
        scene.audioSettings.mixer = scene.mixer;
        // FillSlots creates the panel's sliders among its other slots, which the loop below relies
        // on; the mixer set above stays because FillSlots only touches text, button, toggle and
        // slider fields.
        FillSlots(scene.audioSettings, audioPanel);
        foreach (var slider in new[] { scene.audioSettings.masterSlider, scene.audioSettings.musicSlider, scene.audioSettings.sfxSlider })
            slider.value = 1f;

        var music = Child(canvas, "Music", typeof(MusicPlaylistController));
        var playlist = scene.playlist = music.GetComponent<MusicPlaylistController>();
        playlist.musicSource = Child(music, "MusicSource", typeof(AudioSource)).GetComponent<AudioSource>();
        playlist.previewSource = Child(music, "PreviewSource", typeof(AudioSource)).GetComponent<AudioSource>();
        var mask = Child(music, "TitleMask", typeof(RectTransform));
        // The track title sits inside this 300 by 40 area and carries the marquee.
        mask.GetComponent<RectTransform>().sizeDelta = new Vector2(300f, 40f);
        var title = Child(mask, "trackTitleText", typeof(TextMeshProUGUI));
        title.GetComponent<TMP_Text>().fontSize = 24f;
        scene.marquee = title.AddComponent<TMPMarquee>();
        FillSlots(playlist, music);
        // Assigned after FillSlots so that an object made by FillSlots cannot take the place of
        // the masked title.
        playlist.trackTitleText = title.GetComponent<TMP_Text>();
        // Each tuple is title, artist and clip length in seconds; Clip turns 3 s into 132300
        // samples at 44100 Hz.
        var names = new[] { ("Core Drift", "Ana Lys", 3f), ("Facets", "The Cubes", 2f), ("Gravity Well", "Ana Lys", 4f), ("Long Shimmering Nights Over the Crystal Lattice", "Prism", 5f) };
        var labels = new List<TMP_Text>();
        // tracks and trackLabels are filled in the same order, so index i of one matches index i
        // of the other.
        foreach (var (name, artist, seconds) in names)
        {
            var row = Child(music, name, typeof(Toggle));
            labels.Add(Child(row, "Label", typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());
            playlist.tracks.Add(new MusicPlaylistController.Track
            {
                displayName = name, artist = artist, clip = Clip(name, seconds), toggle = row.GetComponent<Toggle>()
            });
        }
        playlist.trackLabels = labels.ToArray();

        var heading = Child(canvas, "Title", typeof(TextMeshProUGUI));
        var headingText = heading.GetComponent<TMP_Text>();
        headingText.text = "GemCore";
        // A new material per build with a black underlay at half alpha and a white glow at 0.8
        // alpha.
        headingText.fontSharedMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Title SDF" };
        headingText.fontSharedMaterial.SetColor(Shader.PropertyToID("_UnderlayColor"), new Color(0f, 0f, 0f, 0.5f));
        headingText.fontSharedMaterial.SetColor(Shader.PropertyToID("_GlowColor"), new Color(1f, 1f, 1f, 0.8f));
        scene.titlePhase = heading.AddComponent<TMPVertexColorPhase>();
    }

    /// <summary>A mode button as a card: hover text, tooltip with its hover image, and hover styling.</summary>
    static ButtonHoverStyler ModeCard(GameObject button, string[] parts, MainMenuScene scene)
    {
        // The parts come from a Start_ method name split at '_': for Start_A_B_C the mode parses
        // "AB", the card parses "C" and the tooltip title reads "A · B · C"; a missing part or a
        // name that matches no enum value makes this throw.
        var hover = button.AddComponent<DifficultyHoverButton>();
        hover.library = scene.library;
        hover.mode = Enum.Parse<DifficultyHoverManager.GameMode>(parts[1] + parts[2]);
        hover.card = Enum.Parse<DifficultyHoverManager.CardType>(parts[3]);
        hover.difficulty = DifficultyHoverManager.Difficulty.D7;

        var tip = button.AddComponent<TooltipOnHover>();
        tip.title = $"{parts[1]} · {parts[2]} · {parts[3]}";
        // Only the third part chooses the text: exactly "Drop" gives the drop description,
        // anything else the settle one.
        tip.description = parts[2] == "Drop" ? "Moved gems drop away from you. Clear runs of <3+>." : "The whole cube settles after each clear. Clear runs of <3+>.";
        tip.hoverImage = Child(button, "HoverImage", typeof(Image)).GetComponent<Image>();

        var styler = button.AddComponent<ButtonHoverStyler>();
        styler.targetImage = button.GetComponent<Image>();
        styler.hoverColor = new Color(0.8f, 0.9f, 1f);
        styler.selectedColor = new Color(1f, 0.85f, 0.3f);
        // Each state gets its own material instance, all from UI/Default and told apart by name.
        styler.normalMaterial = new Material(Shader.Find("UI/Default")) { name = "Normal" };
        styler.hoverMaterial = new Material(Shader.Find("UI/Default")) { name = "Hover" };
        styler.selectedMaterial = new Material(Shader.Find("UI/Default")) { name = "Selected" };
        styler.extraImages = new[] { Child(button, "Frame", typeof(Image)).GetComponent<Image>() };
        styler.audioSource = scene.uiSource;
        // 0.1 s clips, 4410 samples each at 44100 Hz.
        styler.hoverEnterClip = Clip("hover_enter", 0.1f);
        styler.hoverExitClip = Clip("hover_exit", 0.1f);
        styler.isSelectable = true;
        return styler;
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
        // Tagged so Camera.main finds it; it sits 10 units back on -z, facing +z towards the Cube
        // object at the origin.
        camGo.tag = "MainCamera";
        camGo.transform.position = new Vector3(0f, 0f, -10f);
        scene.camera = camGo.GetComponent<Camera>();

        // Prefabs are assets: kept under an inactive holder so that only their clones take part.
        var prefabs = Child(root, "Prefabs");
        prefabs.SetActive(false);
        var gem = Child(prefabs, "Gem", typeof(BoxCollider), typeof(GemView));
        var mesh = Child(gem, "Mesh", typeof(MeshRenderer));
        // GemView's renderer and collider fields are private, hence Wire; when a clone is made,
        // references into the copied tree are remapped to the clone's own parts.
        Wire(gem.GetComponent<GemView>(), "_renderer", mesh.GetComponent<MeshRenderer>());
        Wire(gem.GetComponent<GemView>(), "_collider", gem.GetComponent<BoxCollider>());
        var core = Child(prefabs, "Core", typeof(Animator));
        var marker = Child(prefabs, "HintMarker", typeof(HintMarkerBillboard));

        // Manager, mode applier and rotator share the Cube object, and the applier and rotator are
        // pointed at that same manager.
        var cube = Child(root, "Cube", typeof(CubeGameManager), typeof(CubeGameModeApplier), typeof(CubeRotator));
        var game = scene.game = cube.GetComponent<CubeGameManager>();
        game.cubeRoot = cube.transform;
        game.gameplayCamera = scene.camera;
        game.gemPrefab = gem.GetComponent<GemView>();
        game.corePrefab = core;
        // One material per GemType in enum value order, so index (int)type gives the material: six
        // in all, Red at 0 to Orange at 5.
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
        // The manager holds the same controller the scene exposes as sfx, plus its own victory
        // source and clip.
        game.sfx = scene.sfx;
        game.victorySource = Child(audio, "VictorySource", typeof(AudioSource)).GetComponent<AudioSource>();
        game.victoryClip = Clip("victory", 2f);

        scene.stats = Child(root, "Stats", typeof(PlayerStatsManager)).GetComponent<PlayerStatsManager>();
        Wire(scene.stats, "game", game);

        scene.hud = BuildHud(root, scene, marker);

        var rows = Child(root, "ChallengeRows", typeof(RectTransform));
        scene.challengeRows = rows.AddComponent<ChallengeRowUI>();
        // Three rows, Toggle1 to Toggle3 and Label1 to Label3, each with its own Incomplete and
        // Complete materials; the array is built in full before Wire stores it in the rows field.
        Wire(scene.challengeRows, "rows", Enumerable.Range(1, 3).Select(i => new ChallengeRowUI.Row
        {
            toggle = Child(rows, "Toggle" + i, typeof(Toggle)).GetComponent<Toggle>(),
            label = Child(rows, "Label" + i, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>(),
            incompleteMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Incomplete" },
            completeMaterial = new Material(Shader.Find("TextMeshPro/Distance Field")) { name = "Complete" }
        }).ToArray());

        // Read at each build, so changing WithBot takes effect the next time Game is loaded.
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

        // Creates pauseButton together with every other public text, button, toggle and slider
        // field of the HUD, so it must come before the listener below.
        FillSlots(hud, canvas);

        // All four panels start inactive.
        hud.pausePanel = Panel(canvas, "PausePanel");
        hud.winPanel = Panel(canvas, "WinPanel");
        hud.deadlockPanel = Panel(canvas, "DeadlockPanel");
        hud.shuffleNoticePanel = Panel(canvas, "ShuffleNoticePanel");
        hud.shuffleNoticePanel.AddComponent<CanvasGroup>();
        hud.pauseButton.onClick.AddListener(hud.TogglePause);
        // The rotator's zoom slider lives on the HUD canvas, so it is set here rather than where
        // BuildGame wires the rotator.
        scene.rotator.zoomSlider = Child(canvas, "ZoomSlider", typeof(Slider)).GetComponent<Slider>();

        hud.chiselCursor = new Texture2D(32, 32) { name = "ChiselCursor" };
        return hud;
    }

    // ---------------- helpers ----------------

    /// <summary>Every public TMP_Text, Button, Toggle and Slider slot gets an object of its own, named after the slot.</summary>
    static void FillSlots(MonoBehaviour target, GameObject parent)
    {
        // Only public instance fields are considered, inherited ones included; types must match
        // exactly, so a field declared as TextMeshProUGUI or Selectable is skipped, and a slot
        // that already holds a value is replaced.
        foreach (var f in target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
        {
            if (f.FieldType == typeof(TMP_Text))
                f.SetValue(target, Child(parent, f.Name, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>());
            else if (f.FieldType == typeof(Button))
                f.SetValue(target, Child(parent, f.Name, typeof(Image), typeof(Button)).GetComponent<Button>());
            else if (f.FieldType == typeof(Toggle))
                f.SetValue(target, Child(parent, f.Name, typeof(Toggle)).GetComponent<Toggle>());
            else if (f.FieldType == typeof(Slider))
                f.SetValue(target, Child(parent, f.Name, typeof(Slider)).GetComponent<Slider>());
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
        // With worldPositionStays false the child keeps an identity local transform under its
        // parent; components are added after parenting, so they join the parent's hierarchy, which
        // is inactive during the builds here.
        go.transform.SetParent(parent.transform, false);
        foreach (var t in components) go.AddComponent(t);
        return go;
    }

    static GameObject Panel(GameObject parent, string name)
    {
        var go = Child(parent, name, typeof(Image));
        // Starts inactive.
        go.SetActive(false);
        return go;
    }

    /// <summary>
    /// Mono, 44100 Hz and not streamed; the sample count truncates seconds times 44100, so 0.3 s
    /// gives 13230 samples.
    /// </summary>
    static AudioClip Clip(string name, float seconds) => AudioClip.Create(name, (int)(seconds * 44100), 1, 44100, false);

    /// <summary>Sets a serialized field as the Inspector would, private ones included.</summary>
    public static void Wire(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(target, value);

}
