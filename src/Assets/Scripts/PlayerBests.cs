/*
 * Keeps one best record per game mode in memory, keyed by the string form of a ModeKey, and loads
 * them from a JSON file under the persistent data path on the first GetBest or UpdateBest call.
 * UpdateBest merges a finished run into the stored record field by field. It rewrites the whole
 * file from the in-memory dictionary only when at least one best improved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

[Serializable]
public struct ModeKey
{
    public bool useCore;
    public CubeGameManager.GravityMode gravity;
    public CubeVariantMode variant;
    public CubeDifficulty difficulty;

    /// <summary>
    /// Joins all four fields with underscores, so two keys share a record only when every field
    /// matches. Saved entries are found by this exact string, so changing the format leaves earlier
    /// entries unreachable.
    /// </summary>
    public override string ToString() =>
        $"{(useCore ? "Core" : "Coreless")}_{gravity}_{variant}_{difficulty}";
}

/// <summary>
/// Key/record pair used because JsonUtility cannot serialize a Dictionary directly; the dictionary
/// is flattened into a list of these for the file.
/// </summary>
[Serializable]
internal class BestRecordEntry
{
    public string key;
    public BestRecord record;
}

public static class PlayerBestsManager
{
    /// <summary>
    /// Null means not loaded yet; EnsureLoaded fills it once and every later call reuses it.
    /// </summary>
    private static Dictionary<string, BestRecord> _records;
    private static string SavePath => Path.Combine(Application.persistentDataPath, "player_bests.json");

    private static void EnsureLoaded()
    {
        if (_records != null) return;
        // Assigned before the file is read, so a failed read still leaves a usable empty
        // dictionary and is not retried on later calls.
        _records = new Dictionary<string, BestRecord>();

        try
        {
            if (File.Exists(SavePath))
            {
                var container = JsonUtility.FromJson<BestRecordContainer>(File.ReadAllText(SavePath));
                if (container != null && container.entries != null)
                {
                    foreach (var e in container.entries)
                    {
                        // Entries with an empty key or a null record are skipped; if a key appears
                        // twice, the later entry wins.
                        if (!string.IsNullOrEmpty(e.key) && e.record != null)
                            _records[e.key] = e.record;
                    }
                }
            }
        }
        catch (Exception e)
        {
            // Entries added before the exception are kept.
            Debug.LogWarning("[PlayerBests] Failed to load bests: " + e.Message);
        }
    }

    private static void Save()
    {
        try
        {
            // The whole file is rebuilt from memory on every save.
            var container = new BestRecordContainer { entries = new List<BestRecordEntry>(_records.Count) };
            foreach (var kv in _records)
                container.entries.Add(new BestRecordEntry { key = kv.Key, record = kv.Value });

            string json = JsonUtility.ToJson(container, true);
            File.WriteAllText(SavePath, json);
        }
        catch (Exception e)
        {
            Debug.LogWarning("[PlayerBests] Failed to save bests: " + e.Message);
        }
    }

    public static BestRecord GetBest(ModeKey key)
    {
        EnsureLoaded();
        string id = key.ToString();
        // Returns null for a mode that has never been recorded.
        return _records.TryGetValue(id, out var rec) ? rec : null;
    }

    public static BestRecord UpdateBest(ModeKey key,
        int score,
        int movesUsed,
        int movesRemaining,
        float timeSeconds,
        float timeRemaining,
        int moveLimit,
        float timeLimit)
    {
        EnsureLoaded();
        string id = key.ToString();

        // A missing or null stored record starts from a fresh BestRecord, which the comparisons
        // below then fill in.
        if (!_records.TryGetValue(id, out var rec) || rec == null)
            rec = new BestRecord();

        bool changed = false;

        // Score: higher is better
        if (score > rec.bestScore)
        {
            rec.bestScore = score;
            changed = true;
        }

        // Moves used: lower is better; an unset (zero) best is always replaced
        if (rec.bestMovesUsed == 0 || movesUsed < rec.bestMovesUsed)
        {
            rec.bestMovesUsed = movesUsed;
            changed = true;
        }

        // Moves remaining: higher is better (only really meaningful in Moves mode)
        if (moveLimit > 0 && movesRemaining > rec.bestMovesRemaining)
        {
            rec.bestMovesRemaining = movesRemaining;
            changed = true;
        }

        // Time elapsed: lower is better; ignore non-positive initial value
        if (rec.bestTimeSeconds <= 0f || timeSeconds < rec.bestTimeSeconds)
        {
            rec.bestTimeSeconds = timeSeconds;
            changed = true;
        }

        // Time remaining: higher is better (only in Timed mode)
        if (timeLimit > 0f && timeRemaining > rec.bestTimeRemaining)
        {
            rec.bestTimeRemaining = timeRemaining;
            changed = true;
        }

        // Stamp mode parameters (for UI / debugging / invalidation)
        rec.moveLimit = moveLimit;
        rec.timeLimit = timeLimit;

        _records[id] = rec;

        // The file is written only when some best improved.
        if (changed) Save();
        return rec;
    }
}
