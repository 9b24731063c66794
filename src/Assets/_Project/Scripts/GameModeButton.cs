/*
 * Starts a game mode from a menu button. It takes presetIndex as is when it is not negative;
 * otherwise it looks up the first library preset matching the four key fields. The library turns
 * that index into settings, and the selector receives them.
 */
using UnityEngine;

public class GameModeButton : MonoBehaviour
{
    [Tooltip("If >=0, this index is used. If <0, the key fields below are used to look up the preset.")]
    public int presetIndex = -1;

    [Header("Key (used when presetIndex < 0)")]
    public CubeMainMode main;
    public CubeGameManager.GravityMode gravity;
    public CubeVariantMode variant = CubeVariantMode.Casual;
    public CubeDifficulty difficulty;

    public MainMenuModeSelector selector;
    public GameModeLibrary library;

    public void StartPreset()
    {
        if (library == null || selector == null) return;

        int idx = presetIndex;
        if (idx < 0)
        {
            // If no preset matches the key, the click does nothing.
            if (!library.TryFindIndex(main, gravity, variant, difficulty, out idx))
                return;
        }

        // A fixed presetIndex past the end of the list also fails here, so nothing starts.
        if (library.TryGetSettings(idx, out var settings))
            selector.StartMode(settings);
    }
}
