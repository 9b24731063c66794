/*
 * Menu entry points that pick a game mode and load the gameplay scene. The twelve argument-free
 * Start_* methods cover each combination of Core or Coreless, DropOnly or GlobalSettle gravity,
 * and Casual, Timed or Moves, all at Normal difficulty. Each funnels into the four-key StartMode,
 * which builds a CubeGameModeKey and gets settings from CubeGameModeSettings.ForMode. The settings
 * overload, which GameModeButton also calls, stores the settings in CubeGameRuntimeConfig and then
 * loads the scene by name.
 */
using UnityEngine;
using UnityEngine.SceneManagement;


public class MainMenuModeSelector : MonoBehaviour
{
    [Header("Scene Loading")]
    [Tooltip("Name of the scene that contains CubeGameManager (must be in Build Settings).")]
    public string gameplaySceneName = "Game";

    // ---------- Explicit button entry points ----------

    public void Start_Core_Drop_Casual() =>
        StartMode(CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Casual, CubeDifficulty.Normal);

    public void Start_Core_Global_Casual() =>
        StartMode(CubeMainMode.Core, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Casual, CubeDifficulty.Normal);

    public void Start_Coreless_Drop_Casual() =>
        StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Casual, CubeDifficulty.Normal);

    public void Start_Coreless_Global_Casual() =>
        StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Casual, CubeDifficulty.Normal);

    // ---------- TIMED ----------
    public void Start_Core_Drop_Timed() =>
        StartMode(CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Timed, CubeDifficulty.Normal);

    public void Start_Core_Global_Timed() =>
        StartMode(CubeMainMode.Core, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Timed, CubeDifficulty.Normal);

    public void Start_Coreless_Drop_Timed() =>
        StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Timed, CubeDifficulty.Normal);

    public void Start_Coreless_Global_Timed() =>
        StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Timed, CubeDifficulty.Normal);

    // ---------- MOVES ----------
    public void Start_Core_Drop_Moves() =>
        StartMode(CubeMainMode.Core, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Moves, CubeDifficulty.Normal);

    public void Start_Coreless_Drop_Moves() =>
        StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.DropOnly, CubeVariantMode.Moves, CubeDifficulty.Normal);

    public void Start_Core_Global_Moves() =>
        StartMode(CubeMainMode.Core, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Moves, CubeDifficulty.Normal);

    public void Start_Coreless_Global_Moves() =>
        StartMode(CubeMainMode.Coreless, CubeGameManager.GravityMode.GlobalSettle, CubeVariantMode.Moves, CubeDifficulty.Normal);   

    /// <summary>
    /// No overrides are applied here, so time and move limits come straight from ForMode for the
    /// key. Use the settings overload to pass custom limits.
    /// </summary>
    public void StartMode(CubeMainMode main, CubeGameManager.GravityMode gravity, CubeVariantMode variant, CubeDifficulty difficulty)
    {
        // Look up from your central table
        var key = new CubeGameModeKey { main = main, gravity = gravity, variant = variant, difficulty = difficulty };
        var settings = CubeGameModeSettings.ForMode(key);

        StartMode(settings);
    }

    public void StartMode(CubeGameModeSettings settings)
    {
        // The settings are stored before LoadScene is called, so they are set before the scene
        // switch begins. LoadScene without a mode argument replaces the current scene.
        CubeGameRuntimeConfig.Set(settings);
        SceneManager.LoadScene(gameplaySceneName);
    }

    /// <summary>
    /// Application.Quit has no effect while running in the Unity editor.
    /// </summary>
    public void QuitGame() => Application.Quit();
}
