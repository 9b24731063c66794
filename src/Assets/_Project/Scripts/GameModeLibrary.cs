/*
 * Stores a list of mode presets as an editable asset and turns one of them into game settings.
 * TryFindIndex scans for the first preset whose main mode, gravity, variant and difficulty all
 * match. TryGetSettings rebuilds that four-field key, asks CubeGameModeSettings.ForMode for the
 * mode's settings, and then applies only the overrides that are above zero.
 */
using System.Collections.Generic;
using UnityEngine;

[CreateAssetMenu(fileName = "GameModeLibrary", menuName = "GemCore/Game Mode Library")]
public class GameModeLibrary : ScriptableObject
{
    [System.Serializable]
    public struct GameModePreset
    {
        public string displayName;

        public CubeMainMode main;
        public CubeGameManager.GravityMode gravity;
        public CubeVariantMode variant;
        public CubeDifficulty difficulty;

        [Tooltip("Optional override; 0 = use variant default.")]
        public float timeLimitSeconds;

        [Tooltip("Optional override; 0 = use variant default.")]
        public int moveLimit;
    }

    public List<GameModePreset> presets = new();

    public bool TryGetSettings(int index, out CubeGameModeSettings settings)
    {
        settings = default;
        // A negative or too-large index returns false and leaves settings at default.
        if (index < 0 || index >= presets.Count) return false;

        var p = presets[index];
        var key = new CubeGameModeKey
        {
            main = p.main,
            gravity = p.gravity,
            variant = p.variant,
            difficulty = p.difficulty
        };

        settings = CubeGameModeSettings.ForMode(key);

        // Zero or negative overrides keep the value from ForMode. For example, timeLimitSeconds 90
        // replaces it, while 0 leaves it unchanged.
        if (p.timeLimitSeconds > 0f) settings.TimeLimitSeconds = p.timeLimitSeconds;
        if (p.moveLimit > 0) settings.MoveLimit = p.moveLimit;

        return true;
    }

    public bool TryFindIndex(
        CubeMainMode main,
        CubeGameManager.GravityMode gravity,
        CubeVariantMode variant,
        CubeDifficulty difficulty,
        out int index)
    {
        // The first match wins, so a later preset with the same key can only be reached by its
        // index.
        for (int i = 0; i < presets.Count; i++)
        {
            var p = presets[i];
            if (p.main == main && p.gravity == gravity && p.variant == variant && p.difficulty == difficulty)
            {
                index = i;
                return true;
            }
        }
        index = -1;
        return false;
    }
}
