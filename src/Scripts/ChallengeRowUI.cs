using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Binds up to 3 GameChallenges to UI rows (Toggle + TMP_Text).
/// Toggles are non-interactable and show completion visually.
/// </summary>
public class ChallengeRowUI : MonoBehaviour
{
    [System.Serializable]
    public class Row
    {
        public Toggle  toggle;
        public TMP_Text label;

        public Material incompleteMaterial;
        public Material completeMaterial;

        [HideInInspector] public GameChallenge challenge;
    }

    [SerializeField] Row[] rows = new Row[3];

    void Awake()
    {
        // make sure toggles are visual-only
        foreach (var r in rows)
        {
            if (r?.toggle) r.toggle.interactable = false;
        }
    }

    /// <summary>Bind any number of challenges in order. Unused rows are cleared.</summary>
    public void BindChallenges(IReadOnlyList<GameChallenge> challenges)
    {
        for (int i = 0; i < rows.Length; i++)
        {
            // A null list clears every row. Rows beyond the list are cleared, and challenges
            // beyond rows.Length are never shown.
            rows[i].challenge = (challenges != null && i < challenges.Count) ? challenges[i] : null;
            ApplyStyle(rows[i]);
        }
    }

    /// <summary>Re-apply styles for currently bound challenges.</summary>
    public void RefreshStyles()
    {
        for (int i = 0; i < rows.Length; i++)
            ApplyStyle(rows[i]);
    }

    void ApplyStyle(Row r)
    {
        if (r == null || r.label == null) return;

        if (r.challenge == null)
        {
            r.label.text = string.Empty;
            // Sets the toggle without notifying, so listeners do not fire when a row is refreshed.
            if (r.toggle) r.toggle.SetIsOnWithoutNotify(false);
            // Strikethrough is cleared so a reused row does not keep a previous completed look.
            r.label.fontStyle &= ~FontStyles.Strikethrough;
            return;
        }

        bool complete = r.challenge.IsComplete;

        string title = r.challenge.Title;
        string progress = r.challenge.GetProgressText();
        // The progress text is dimmed with a TMP alpha tag.
        r.label.text = $"{title}  <alpha=#AA>{progress}</alpha>";

        if (r.toggle) r.toggle.SetIsOnWithoutNotify(complete);

        // Apply material per row
        if (r.incompleteMaterial && r.completeMaterial)
            r.label.fontSharedMaterial = complete ? r.completeMaterial : r.incompleteMaterial;

        if (complete) r.label.fontStyle |= FontStyles.Strikethrough;
        else r.label.fontStyle &= ~FontStyles.Strikethrough;
    }
}
