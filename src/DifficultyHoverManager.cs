/*
 * Replaces the text of one of twelve TMP labels, picked by game mode and card type, with a
 * cube-size description while a button is hovered, and puts the designer default back afterwards.
 * Set finds the label through GetTarget, records the caller as the current owner and writes the
 * string built by BuildMessage. Restore writes the default back only when the caller still owns
 * the hover, so a late exit from one button cannot wipe text set by the next. RestoreAll runs in
 * Awake so labels start on their defaults, and size text comes from the shared messages array with
 * a generated fallback.
 */
using UnityEngine;
using TMPro;

public class DifficultyHoverManager : MonoBehaviour
{
    public enum GameMode { CoreDrop, CorelessDrop, CoreGlobal, CorelessGlobal }
    public enum CardType { Casual, Moves, Timed }
    /// <summary>
    /// The underlying values are the cube edge lengths; GetSizeMessage casts them to int for its
    /// fallback text, so D9 yields "9x9x9 Cube".
    /// </summary>
    public enum Difficulty { D5 = 5, D7 = 7, D9 = 9, D11 = 11, D15 = 15 }

    [System.Serializable]
    public class TargetTMP
    {
        public TMP_Text text;
        [TextArea] public string defaultText; // shown when not hovered
    }

    [Header("Core Drop")]
    public TargetTMP coreDropCasual;
    public TargetTMP coreDropMoves;
    public TargetTMP coreDropTimed;

    [Header("Coreless Drop")]
    public TargetTMP corelessDropCasual;
    public TargetTMP corelessDropMoves;
    public TargetTMP corelessDropTimed;

    [Header("Core Global")]
    public TargetTMP coreGlobalCasual;
    public TargetTMP coreGlobalMoves;
    public TargetTMP coreGlobalTimed;

    [Header("Coreless Global")]
    public TargetTMP corelessGlobalCasual;
    public TargetTMP corelessGlobalMoves;
    public TargetTMP corelessGlobalTimed;

    /// <summary>
    /// Searched in order by GetSizeMessage and the first entry with a matching difficulty wins, so
    /// a duplicate entry further down is never shown.
    /// </summary>
    [Header("Shared messages used by ALL buttons")]
    public DifficultyMessage[] messages = new DifficultyMessage[]
    {
        new DifficultyMessage{ difficulty = Difficulty.D5,  message = "5x5x5 Cube" },
        new DifficultyMessage{ difficulty = Difficulty.D7,  message = "7x7x7 Cube" },
        new DifficultyMessage{ difficulty = Difficulty.D9,  message = "9x9x9 Cube" },
        new DifficultyMessage{ difficulty = Difficulty.D11, message = "11x11x11 Cube" },
        new DifficultyMessage{ difficulty = Difficulty.D15, message = "15x15x15 Cube" }
    };

    [System.Serializable]
    public class DifficultyMessage
    {
        public Difficulty difficulty;
        [TextArea] public string message;
    }

    // Ensure only the owner can restore the text (prevents flicker when moving across buttons)
    private Object currentOwner;

    /// <summary>
    /// Runs RestoreAll so every label shows its default before any hover, replacing whatever text
    /// the TMP components held in the scene.
    /// </summary>
    private void Awake()
    {
        RestoreAll();
    }

    /// <summary>Called by the hovered button. General, limits, and time are independent of the owner.</summary>
    public void Set(GameMode mode, CardType card, Difficulty difficulty, Object owner,
                    int moveLimit = 0, float timeLimitSeconds = 0f)
    {
        var t = GetTarget(mode, card);
        // A missing label mapping or an unassigned text leaves the label alone and does not take
        // ownership.
        if (t?.text == null) return;

        // One owner is shared by all twelve labels; it is simply the last caller of Set, whichever
        // label that caller targets.
        currentOwner = owner;
        t.text.text = BuildMessage(difficulty, card, moveLimit, timeLimitSeconds);
    }

    /// <summary>Called only by the owner on exit. Restores that target’s default text.</summary>
    public void Restore(GameMode mode, CardType card, Object owner)
    {
        // If button B's Set arrives before button A's exit, A no longer owns the hover and its
        // exit does nothing. A null owner skips this check and restores unconditionally.
        if (owner != null && currentOwner != owner) return; // ignore if not the owner anymore

        var t = GetTarget(mode, card);
        if (t?.text == null) return;

        t.text.text = t.defaultText;
        // Only a matching owner clears ownership, so a null-owner restore leaves the current owner
        // in place.
        if (currentOwner == owner) currentOwner = null;
    }

    /// <summary>Force-restore all targets to their designer defaults.</summary>
    public void RestoreAll()
    {
        SetDefault(coreDropCasual);   SetDefault(coreDropMoves);   SetDefault(coreDropTimed);
        SetDefault(corelessDropCasual); SetDefault(corelessDropMoves); SetDefault(corelessDropTimed);
        SetDefault(coreGlobalCasual); SetDefault(coreGlobalMoves); SetDefault(coreGlobalTimed);
        SetDefault(corelessGlobalCasual); SetDefault(corelessGlobalMoves); SetDefault(corelessGlobalTimed);
    }

    /* ---------------- Helpers ---------------- */

    string BuildMessage(Difficulty d, CardType card, int moveLimit, float timeLimitSeconds)
    {
        string general = GetSizeMessage(d);
        string suffix = string.Empty;

        // A suffix is added only when the card type matches and its limit is positive; Casual
        // never gets one. For example, D7, Moves and 30 give "7x7x7 Cube · Moves: 30", while Moves
        // with 0 gives just the size.
        if (card == CardType.Moves && moveLimit > 0)
            suffix = $" · Moves: {moveLimit}";
        else if (card == CardType.Timed && timeLimitSeconds > 0f)
            suffix = $" · Time: {FormatTime(timeLimitSeconds)}";

        return general + suffix;
    }

    string GetSizeMessage(Difficulty d)
    {
        for (int i = 0; i < messages.Length; i++)
            if (messages[i].difficulty == d) return messages[i].message;
        // Used when no messages entry matches, for example after entries are removed in the
        // Inspector.
        int n = (int)d;
        return $"{n}x{n}x{n} Cube";
    }

    string FormatTime(float seconds)
    {
        // Rounds to the nearest whole second and clamps negatives to zero. For example, 125.6
        // becomes 126, which is 2 minutes and 6 seconds, giving "02:06". Minutes are not capped,
        // so 3600 shows "60:00".
        int total = Mathf.Max(0, Mathf.RoundToInt(seconds));
        int m = total / 60, s = total % 60;
        return $"{m:00}:{s:00}";
    }

    /// <summary>
    /// Tolerates a null entry or an unassigned text, so unfilled Inspector slots are skipped.
    /// </summary>
    static void SetDefault(TargetTMP t)
    {
        if (t?.text != null) t.text.text = t.defaultText;
    }

    /// <summary>
    /// Returns null for any combination without a mapping; both Set and Restore check for this
    /// before writing.
    /// </summary>
    TargetTMP GetTarget(GameMode mode, CardType card)
    {
        switch (mode)
        {
            case GameMode.CoreDrop:
                return card == CardType.Casual ? coreDropCasual
                     : card == CardType.Moves  ? coreDropMoves
                     : card == CardType.Timed  ? coreDropTimed : null;

            case GameMode.CorelessDrop:
                return card == CardType.Casual ? corelessDropCasual
                     : card == CardType.Moves  ? corelessDropMoves
                     : card == CardType.Timed  ? corelessDropTimed : null;

            case GameMode.CoreGlobal:
                return card == CardType.Casual ? coreGlobalCasual
                     : card == CardType.Moves  ? coreGlobalMoves
                     : card == CardType.Timed  ? coreGlobalTimed : null;

            case GameMode.CorelessGlobal:
                return card == CardType.Casual ? corelessGlobalCasual
                     : card == CardType.Moves  ? corelessGlobalMoves
                     : card == CardType.Timed  ? corelessGlobalTimed : null;
        }
        // Reached only for a mode value outside the four named ones, such as an out-of-range int
        // cast.
        return null;
    }
}
