/*
 * Describes one game mode as a plain bundle of fields and builds it from a CubeGameModeKey.
 * ForMode starts from fixed defaults. It then takes the core flag and gravity from the key, the
 * board size from the difficulty, and the time or move limit from the variant. Because this is a
 * struct, each assignment copies it, so editing a copy does not alter the value held in the
 * runtime config.
 */
using UnityEngine;

public struct CubeGameModeSettings
{
    public CubeGameModeKey Key;

    // gameplay
    public CubeGameManager.GravityMode GravityMode;
    public bool RequireMatchForMove;
    public bool PreventSingletonRemainders;
    public bool AutoClearFinalRemainders;
    public bool EnableDeadlocks;
    public bool EnableShuffles;

    // core
    public int StartingCoreCharges;

    // constraints
    public float TimeLimitSeconds;
    public int MoveLimit;

    // reward
    public bool GainChargesOnBigMatch;
    public int BigMatchLengthThreshold;
    public int ChargesPerBigMatch;

    // board
    public int Size;
    public int GemTypeCount;
    public int AutoShufflesOnDeadlock;

    // logic-only
    public bool UseCore;
    public CubeVariantMode Variant;
    public CubeDifficulty Difficulty;

    /// <summary>
    /// Fields the switches below leave alone keep their initializer values: six gem types, three
    /// auto shuffles, no starting charges, and one charge per big match at a length threshold of 5.
    /// </summary>
    public static CubeGameModeSettings ForMode(CubeGameModeKey key)
    {
        var s = new CubeGameModeSettings
        {
            Key = key,
            Variant = key.variant,
            Difficulty = key.difficulty,

            Size = 5,
            GemTypeCount = 6,
            AutoShufflesOnDeadlock = 3,

            PreventSingletonRemainders = true,
            AutoClearFinalRemainders = false,

            EnableDeadlocks = true,
            EnableShuffles = true,

            StartingCoreCharges = 0,

            RequireMatchForMove = false,

            GainChargesOnBigMatch = true,
            BigMatchLengthThreshold = 5,
            ChargesPerBigMatch = 1,

            TimeLimitSeconds = 0,
            MoveLimit = 0
        };

        // main
        s.UseCore = key.main == CubeMainMode.Core;

        // gravity
        s.GravityMode = key.gravity;

        // size
        switch (key.difficulty)
        {
            // Example: a Hard key gives Size 9. A difficulty outside these five cases keeps the
            // initializer's 5.
            case CubeDifficulty.Easy: s.Size = 5; break;
            case CubeDifficulty.Normal: s.Size = 7; break;
            case CubeDifficulty.Hard: s.Size = 9; break;
            case CubeDifficulty.Extreme: s.Size = 11; break;
            case CubeDifficulty.Insane: s.Size = 15; break;
        }

        // variant
        switch (key.variant)
        {
            // Each variant sets both limits, so at most one of them is nonzero. Timed gets 300
            // seconds and a move limit of 0.
            case CubeVariantMode.Timed:
                s.TimeLimitSeconds = 300f;
                s.MoveLimit = 0;
                break;

            case CubeVariantMode.Moves:
                s.MoveLimit = 60;
                s.TimeLimitSeconds = 0f;
                break;

            // Casual and any unlisted variant get neither a time limit nor a move limit.
            case CubeVariantMode.Casual:
            default:
                s.TimeLimitSeconds = 0f;
                s.MoveLimit = 0;
                break;
        }

        return s;
    }
}
