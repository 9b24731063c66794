/*
 * Serializable best results for one mode, stored with the move and time limits they were set
 * under, plus a serializable list wrapper of entries.
 */
using System;
using System.Collections.Generic;

[Serializable]
public class BestRecord
{
    public int bestScore;
    public int bestMovesUsed;
    public int bestMovesRemaining;
    public float bestTimeSeconds;
    public float bestTimeRemaining;
    public int moveLimit;
    public float timeLimit;
}

[Serializable]
internal class BestRecordContainer
{
    public List<BestRecordEntry> entries;
}
