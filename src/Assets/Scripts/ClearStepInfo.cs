using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// One clear step of the resolver, handed to every GameChallenge.
/// </summary>
public class ClearStepInfo
{
    public List<CubeMatch3D.MatchRun> runs;
    public Dictionary<GemType, int> clearedByType;
    public int totalCleared;
    public List<Vector3Int> clearedCells;
    public int boardSize;
}
