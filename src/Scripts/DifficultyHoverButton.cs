/*
 * Reports this button's hover to a DifficultyHoverManager, passing its mode, card type and
 * difficulty with itself as owner, and asks for a restore on exit. When a GameModeLibrary is
 * assigned, the move limit, time limit and difficulty come from a library preset. That preset is
 * chosen by presetIndex, or, when presetIndex is negative, by mapping the component's enum fields
 * onto the library's key types. Without a preset, the limits stay zero and the manager shows only
 * the size text.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class DifficultyHoverButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    [SerializeField] private DifficultyHoverManager manager;

    [Header("Optional: drive text from library preset")]
    public GameModeLibrary library;
    public int presetIndex = -1; // if >=0 and library set, override the explicit values below

    public DifficultyHoverManager.GameMode mode;
    public DifficultyHoverManager.CardType card;
    public DifficultyHoverManager.Difficulty difficulty;

    void Awake()
    {
        // Falls back to the first manager in the scene; if there is none, both pointer handlers
        // return early.
        if (manager == null)
            manager = FindFirstObjectByType<DifficultyHoverManager>();
    }

    public void OnPointerEnter(PointerEventData eventData)
    {
        if (manager == null) return;

        // Defaults if no library
        int moveLimit = 0;
        float timeLimit = 0f;
        // The Inspector difficulty is used unless a preset is found, in which case the preset's
        // difficulty replaces it.
        var diff = difficulty;

        if (library != null)
        {
            int idx = presetIndex;
            // This lookup runs on every pointer enter rather than being cached.
            if (idx < 0) idx = FindPresetIndexFromEnums();
            CubeGameModeSettings s;
            // A failed lookup keeps zero limits and the Inspector difficulty, so the manager shows
            // size text only.
            if (idx >= 0 && library.TryGetSettings(idx, out s))
            {
                moveLimit = s.MoveLimit;
                timeLimit = s.TimeLimitSeconds;
                // Only the difficulty comes from the preset; mode and card type still select the
                // label from this component's own fields.
                diff = MapDifficulty(s.Key.difficulty, diff);
            }
        }

        manager.Set(mode, card, diff, this, moveLimit, timeLimit);
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        if (manager == null) return;
        manager.Restore(mode, card, this);
    }

    /// <summary>
    /// This is the inverse of the switch in FindPresetIndexFromEnums; any unlisted CubeDifficulty
    /// returns the caller's fallback.
    /// </summary>
    private DifficultyHoverManager.Difficulty MapDifficulty(CubeDifficulty cd, DifficultyHoverManager.Difficulty fallback)
    {
        switch (cd)
        {
            case CubeDifficulty.Easy: return DifficultyHoverManager.Difficulty.D5;
            case CubeDifficulty.Normal: return DifficultyHoverManager.Difficulty.D7;
            case CubeDifficulty.Hard: return DifficultyHoverManager.Difficulty.D9;
            case CubeDifficulty.Extreme: return DifficultyHoverManager.Difficulty.D11;
            case CubeDifficulty.Insane: return DifficultyHoverManager.Difficulty.D15;
            default: return fallback;
        }
    }

    /// <summary>Find preset index from enum values of this component.</summary>
    private int FindPresetIndexFromEnums()
    {
        if (library == null) return -1;
        // The Core prefix maps to CubeMainMode.Core and the Drop suffix maps to DropOnly gravity.
        // For example, CorelessDrop gives Coreless with DropOnly.
        var main = (mode == DifficultyHoverManager.GameMode.CoreDrop || mode == DifficultyHoverManager.GameMode.CoreGlobal)
            ? CubeMainMode.Core
            : CubeMainMode.Coreless;

        var gravity = (mode == DifficultyHoverManager.GameMode.CoreDrop || mode == DifficultyHoverManager.GameMode.CorelessDrop)
            ? CubeGameManager.GravityMode.DropOnly
            : CubeGameManager.GravityMode.GlobalSettle;

        var variant = (card == DifficultyHoverManager.CardType.Casual) ? CubeVariantMode.Casual
                     : (card == DifficultyHoverManager.CardType.Moves) ? CubeVariantMode.Moves
                     : (card == DifficultyHoverManager.CardType.Timed) ? CubeVariantMode.Timed
                     : CubeVariantMode.Casual;

        CubeDifficulty diff;
        switch (difficulty)
        {
            case DifficultyHoverManager.Difficulty.D5: diff = CubeDifficulty.Easy;    break;
            case DifficultyHoverManager.Difficulty.D7: diff = CubeDifficulty.Normal;  break;
            case DifficultyHoverManager.Difficulty.D9: diff = CubeDifficulty.Hard;    break;
            case DifficultyHoverManager.Difficulty.D11: diff = CubeDifficulty.Extreme; break;
            case DifficultyHoverManager.Difficulty.D15: diff = CubeDifficulty.Insane;  break;
            // Unlisted difficulty values search for the Normal preset.
            default: diff = CubeDifficulty.Normal; break;
        }

        int idx;
        if (library.TryFindIndex(main, gravity, variant, diff, out idx))
            return idx;

        // A result of -1 tells OnPointerEnter that no preset exists, so the explicit field values
        // are used.
        return -1;
    }
}
