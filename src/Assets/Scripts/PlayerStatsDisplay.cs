/*
 * Shows lifetime player statistics, read from a JSON file under Application.persistentDataPath, in
 * a set of optional text fields, and offers a confirm-and-reset flow. LoadAndDisplay parses the
 * file into StatsData and writes one labelled line per stat from its lifetime ModeStats; Awake
 * doesn't call it, so the texts change only when something invokes it. The reset path deletes the
 * same file, asks a PlayerStatsManager found in the scene to ResetStats, and overwrites every text
 * with a "--" placeholder. Unassigned text fields are skipped throughout.
 */
using System.IO;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

public class PlayerStatsDisplay : MonoBehaviour
{
    [Header("Source")]
    [Tooltip("Stats JSON file name. Must match PlayerStatsManager.")]
    public string fileName = "player_stats.json";

    [Header("Gameplay TMPs")]
    public TMP_Text runsText;
    public TMP_Text coresClearedText;
    public TMP_Text totalTimeText;
    public TMP_Text winsText;
    public TMP_Text lossesText;

    [Header("General TMPs")]
    public TMP_Text movesText;
    public TMP_Text matchesText;
    public TMP_Text bestStreakText;
    public TMP_Text challengesText;
    public TMP_Text chargesGainedText;
    public TMP_Text chargesSpentText;

    [Header("Assists TMPs")]
    public TMP_Text chiselsText;
    public TMP_Text hintsText;
    public TMP_Text shufflesText;

    [Header("Gems By Type")]
    public TMP_Text gemsText;
    public TMP_Text redGemsText;
    public TMP_Text blueGemsText;
    public TMP_Text greenGemsText;
    public TMP_Text yellowGemsText;
    public TMP_Text purpleGemsText;
    public TMP_Text orangeGemsText;

    [Header("Reset UI (optional)")]
    public GameObject resetConfirmPanel;
    public Button resetYesButton;
    public Button resetNoButton;

    void Awake()
    {
        // Buttons are wired in code, so they need no onClick entries in the inspector.
        if (resetYesButton != null)
            resetYesButton.onClick.AddListener(ConfirmReset);
        if (resetNoButton != null)
            resetNoButton.onClick.AddListener(CancelReset);
        if (resetConfirmPanel != null)
            resetConfirmPanel.SetActive(false);
    }

    public void LoadAndDisplay()
    {
        string path = Path.Combine(Application.persistentDataPath, fileName);
        StatsData data = null;
        if (File.Exists(path))
        {
            // Read or parse errors are swallowed and leave data null, which the next check treats
            // like a missing file.
            try { data = JsonUtility.FromJson<StatsData>(File.ReadAllText(path)); }
            catch { /* keep null */ }
        }
        // A file without a lifetime block also falls back to a new StatsData.
        if (data == null || data.lifetime == null)
        {
            data = new StatsData(); // empty fallback
        }

        ModeStats s = data.lifetime;

        // Unity's object bool check skips fields that are unassigned or destroyed.
        if (totalTimeText) totalTimeText.text = "Total Played Time: " + FormatTime(s.totalTimeSeconds);
        if (runsText) runsText.text = $"Games Played: {s.runsStarted}";
        if (winsText) winsText.text = $"Wins: {s.wins}";
        if (lossesText) lossesText.text = $"Losses: {s.losses}";

        if (movesText) movesText.text = $"Total Moves Made: {s.totalMoves}";
        if (matchesText) matchesText.text = $"Total Matches Made: {s.totalMatches}";
        if (gemsText) gemsText.text = $"Total Gems Cleared: {s.totalGemsCleared}";

        if (coresClearedText) coresClearedText.text = $"Cores Cleared: {s.coresCleared}";
        if (shufflesText) shufflesText.text = $"Shuffles Used: {s.totalShuffles}";
        if (hintsText) hintsText.text = $"Hints Used: {s.hintsUsed}";
        if (chiselsText) chiselsText.text = $"Chisels Used: {s.chiselsUsed}";
        if (chargesGainedText) chargesGainedText.text = $"Core Charges Gained: {s.coreChargesGained}";
        if (chargesSpentText) chargesSpentText.text = $"Core Charges Spent: {s.coreChargesSpent}";
        if (challengesText) challengesText.text = $"Challenges Completed: {s.challengesCompleted}";
        if (bestStreakText) bestStreakText.text = $"Longest Match Streak: {s.bestClearingStreak}";

        // When gemsByType is null the per-colour texts keep whatever they showed before.
        if (s.gemsByType != null)
        {
            int red = 0;
            int blue = 0;
            int green = 0;
            int yellow = 0;
            int purple = 0;
            int orange = 0;

            for (int i = 0; i < s.gemsByType.Count; i++)
            {
                var entry = s.gemsByType[i];
                string key = entry.key;

                // Keys match case-sensitively; other keys are ignored and repeated keys add up,
                // e.g. two "Red" entries of 3 and 4 show 7.
                if (key == "Red") red += entry.value;
                else if (key == "Blue") blue += entry.value;
                else if (key == "Green") green += entry.value;
                else if (key == "Yellow") yellow += entry.value;
                else if (key == "Purple") purple += entry.value;
                else if (key == "Orange") orange += entry.value;
            }

            if (redGemsText) redGemsText.text = $"Red Gems Cleared: {red}";
            if (blueGemsText) blueGemsText.text = $"Blue Gems Cleared: {blue}";
            if (greenGemsText) greenGemsText.text = $"Green Gems Cleared: {green}";
            if (yellowGemsText) yellowGemsText.text = $"Yellow Gems Cleared: {yellow}";
            if (purpleGemsText) purpleGemsText.text = $"Purple Gems Cleared: {purple}";
            if (orangeGemsText) orangeGemsText.text = $"Orange Gems Cleared: {orange}";
        }
    }

    /// <summary>
    /// Puts the same placeholder after every label; used after a reset, when there is no data to
    /// show.
    /// </summary>
    void Write(string placeholder)
    {
        if (totalTimeText) totalTimeText.text = "Total Played Time: " + placeholder;
        if (runsText) runsText.text = "Games Played: " + placeholder;
        if (winsText) winsText.text = "Wins: " + placeholder;
        if (lossesText) lossesText.text = "Losses: " + placeholder;

        if (movesText) movesText.text = "Total Moves Made: " + placeholder;
        if (matchesText) matchesText.text = "Total Matches Made: " + placeholder;
        if (gemsText) gemsText.text = "Total Gems Cleared: " + placeholder;

        if (coresClearedText) coresClearedText.text = "Cores Cleared: " + placeholder;
        if (shufflesText) shufflesText.text = "Shuffles Used: " + placeholder;
        if (hintsText) hintsText.text = "Hints Used: " + placeholder;
        if (chiselsText) chiselsText.text = "Chisels Used: " + placeholder;
        if (challengesText) challengesText.text = "Challenges: " + placeholder;
        if (bestStreakText) bestStreakText.text = "Longest Match Streak: " + placeholder;
        if (chargesGainedText) chargesGainedText.text = "Charges Gained: " + placeholder;
        if (chargesSpentText) chargesSpentText.text = "Charges Spent: " + placeholder;

        if (redGemsText) redGemsText.text = "Red Gems Cleared: " + placeholder;
        if (blueGemsText) blueGemsText.text = "Blue Gems Cleared: " + placeholder;
        if (greenGemsText) greenGemsText.text = "Green Gems Cleared: " + placeholder;
        if (yellowGemsText) yellowGemsText.text = "Yellow Gems Cleared: " + placeholder;
        if (purpleGemsText) purpleGemsText.text = "Purple Gems Cleared: " + placeholder;
        if (orangeGemsText) orangeGemsText.text = "Orange Gems Cleared: " + placeholder;
    }

    /// <summary>
    /// The hour field appears only from one hour up: 125 seconds gives "02:05", and 3725 seconds (1
    /// h 2 min 5 s) gives "01:02:05"; zero or negative gives "00:00".
    /// </summary>
    string FormatTime(float seconds)
    {
        if (seconds <= 0f)
            return "00:00";

        int totalSeconds = Mathf.FloorToInt(seconds);
        int mins = totalSeconds / 60;
        int secs = totalSeconds % 60;
        int hours = mins / 60;
        mins = mins % 60;

        if (hours <= 0)
            return $"{mins:00}:{secs:00}";
        else
            return $"{hours:00}:{mins:00}:{secs:00}";
    }

    // Button wiring
    public void ShowResetConfirm()
    {
        if (resetConfirmPanel != null) resetConfirmPanel.SetActive(true);
    }

    public void CancelReset()
    {
        if (resetConfirmPanel != null) resetConfirmPanel.SetActive(false);
    }

    /// <summary>
    /// Deletes the stats file, resets the runtime stats if a PlayerStatsManager exists, then blanks
    /// the texts and hides the panel.
    /// </summary>
    public void ConfirmReset()
    {
        // delete file
        string path = Path.Combine(Application.persistentDataPath, fileName);
        // Delete errors are caught and ignored; the reset continues either way.
        if (File.Exists(path)) { try { File.Delete(path); } catch { } }

        // reset runtime
        var psm = FindObjectOfType<PlayerStatsManager>();
        // FindObjectOfType only finds an active instance; without one, only the file and UI are
        // reset.
        if (psm != null) psm.ResetStats();

        // reset UI
        Write("--");
        CancelReset();
    }
}
