/*
 * Serializable containers for the player stats: one ModeStats holds lifetime totals and one holds
 * the totals for each game mode. Per-mode stats and per-type counts are stored as lists of pairs
 * rather than dictionaries so that JsonUtility can write them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class ModeStats
{
    // Core run flow
    public long runsStarted;
    public long runsFinished;
    public long wins;
    public long losses;
    public long coresCleared;

    // Gameplay
    public long totalMoves;
    public long totalMatches;
    public long totalGemsCleared;

    public long totalShuffles;
    public float totalTimeSeconds;

    // Tools / assistance
    public long hintsUsed;
    public long autoClears;
    public long deadlocks;

    // Core/Chisel economy
    public long chiselsUsed;
    public long totalGemsChiseled;
    public long coreChargesGained;
    public long coreChargesSpent;

    public long challengesCompleted;

    // Streaks
    public long bestWinStreak;
    public long bestLossStreak;
    public long currentWinStreak;
    public long currentLossStreak;
    public long bestClearingStreak;
    public long currentClearingStreak;
    /// <summary>
    /// Keys are gem type names; a pair is appended the first time a type is counted.
    /// </summary>
    public List<StringIntPair> gemsByType = new();
    public List<StringIntPair> matchesByType = new();
}

[Serializable]
public class StatsData
{
    public ModeStats lifetime = new();
    /// <summary>
    /// Each entry's key is a ModeKey string; entries are added on first use during play.
    /// </summary>
    public List<ModeEntry> modeEntries = new();
}
