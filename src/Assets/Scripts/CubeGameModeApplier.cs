/*
 * Copies a mode's settings from the shared runtime config onto the scene's CubeGameManager during
 * Awake, so the manager starts in the chosen mode instead of with its inspector values.
 * DefaultExecutionOrder(-1000) makes this Awake run before scripts at the default order, so their
 * own Awake already sees the copied values. If no manager is found or no config has been set, it
 * logs a message and changes nothing.
 */
using UnityEngine;

/// <summary>
/// Reads CubeGameRuntimeConfig and applies values to a scene's CubeGameManager.
/// Attach this once to a mode scene.
/// </summary>
[DefaultExecutionOrder(-1000)]
public class CubeGameModeApplier : MonoBehaviour
{
    [Tooltip("If empty, will FindObjectOfType<CubeGameManager>().")]
    public CubeGameManager game;

    void Awake()
    {
        // Passing true lets the search also find a manager on an inactive object.
        if (game == null)
            game = FindObjectOfType<CubeGameManager>(true);

        if (game == null)
        {
            Debug.LogWarning("[CubeGameModeApplier] No CubeGameManager found in scene.");
            return;
        }

        // Without a config, the manager keeps whatever values were set in the inspector.
        if (!CubeGameRuntimeConfig.HasConfig)
        {
            Debug.Log("[CubeGameModeApplier] No runtime config found; using CubeGameManager inspector values.");
            return;
        }

        // Current is a struct, so s is a snapshot, and a later Set does not reach this manager.
        var s = CubeGameRuntimeConfig.Current;

        // Apply to CubeGameManager (all fields are public)
        game.size = s.Size;
        game.gemTypeCount = s.GemTypeCount;
        game.autoShufflesOnDeadlock = s.AutoShufflesOnDeadlock;

        game.gravityMode = s.GravityMode;
        game.requireMatchForMove = s.RequireMatchForMove;

        game.useCore = s.UseCore;
        game.variant = s.Variant;
        game.difficulty = s.Difficulty;

        game.preventSingletonRemainders = s.PreventSingletonRemainders;
        game.autoClearFinalRemainders = s.AutoClearFinalRemainders;

        game.enableDeadlocks = s.EnableDeadlocks;
        game.enableShuffles = s.EnableShuffles;

        game.startingCoreCharges = s.StartingCoreCharges;
        game.gainChargesOnBigMatch = s.GainChargesOnBigMatch;
        game.bigMatchLengthThreshold = s.BigMatchLengthThreshold;
        game.chargesPerBigMatch = s.ChargesPerBigMatch;

        game.timeLimitSeconds = s.TimeLimitSeconds;
        game.moveLimit = s.MoveLimit;

        // Debug log
        Debug.Log($"[CubeGameModeApplier] Applied mode: " +
                  $"main={s.Key.main}, gravity={s.GravityMode}, variant={s.Variant}, difficulty={s.Difficulty}, " +
                  $"size={s.Size}, timeLimit={s.TimeLimitSeconds}, moveLimit={s.MoveLimit}");
    }
}
