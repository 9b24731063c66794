/*
 * Serializable string-keyed entries: one holds a count, one a mode's stats.
 */
using System;

[Serializable]
public struct StringIntPair
{
    public string key;
    public int value;
}

[Serializable]
public class ModeEntry
{
    public string key;
    public ModeStats stats;
}
