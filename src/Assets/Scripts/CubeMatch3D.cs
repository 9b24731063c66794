/*
 * Finds runs of three or more equal gem types along the straight lines of an n×n×n grid of
 * nullable cells, where null marks an empty cell that breaks any run. Each public method walks
 * every line parallel to X, then Y, then Z. It hands one line at a time to a helper that scans it
 * once, from index 0 upward. The methods differ only in what they collect: HasAnyMatch stops at
 * the first run, FindAllMatches gathers the covered cells, and FindMatchRuns records each run.
 * Every array dimension must be at least n.
 */
using System.Collections.Generic;
using UnityEngine;

public static class CubeMatch3D
{
    // Quick check (boolean only)
    public static bool HasAnyMatch(GemType?[,,] cells, int n)
    {
        // X lines
        for (int y = 0; y < n; y++)
            for (int z = 0; z < n; z++)
                if (LineHasAnyMatchX(cells, n, y, z)) return true;

        // Y lines
        for (int x = 0; x < n; x++)
            for (int z = 0; z < n; z++)
                if (LineHasAnyMatchY(cells, n, x, z)) return true;

        // Z lines
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                if (LineHasAnyMatchZ(cells, n, x, y)) return true;

        // Reached only when no line on any axis holds a run of three. An empty or all-null grid
        // lands here.
        return false;
    }

    /// <summary>
    /// A cell that lies in both an X run and a Y run is added once, because the set ignores
    /// duplicates. An empty set means there is no match.
    /// </summary>
    public static HashSet<Vector3Int> FindAllMatches(GemType?[,,] cells, int n)
    {
        var hits = new HashSet<Vector3Int>();

        // X lines
        for (int y = 0; y < n; y++)
            for (int z = 0; z < n; z++)
                AddMatchesX(cells, n, y, z, hits);

        // Y lines
        for (int x = 0; x < n; x++)
            for (int z = 0; z < n; z++)
                AddMatchesY(cells, n, x, z, hits);

        // Z lines
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                AddMatchesZ(cells, n, x, y, hits);

        return hits;
    }

    /// <summary>
    /// One maximal run: five equal gems in a row form a single run of Length 5, not three
    /// overlapping triples.
    /// </summary>
    public struct MatchRun
    {
        public GemType Type;
        public Axis Axis;
        public int Length;
        /// <summary>
        /// Start is the run's lowest-index cell. The remaining cells follow it along Axis up to
        /// Start plus Length minus 1.
        /// </summary>
        public Vector3Int Start;

        public MatchRun(GemType type, Axis axis, int length, Vector3Int start)
        {
            Type = type;
            Axis = axis;
            Length = length;
            Start = start;
        }
    }

    /// <summary>
    /// Unlike FindAllMatches, a cell where an X run crosses a Y run belongs to two entries, so the
    /// run count and the count of distinct cells can differ. Runs come out grouped by axis in X, Y,
    /// Z order.
    /// </summary>
    public static List<MatchRun> FindMatchRuns(GemType?[,,] cells, int n)
    {
        var runs = new List<MatchRun>();

        // X-axis
        for (int y = 0; y < n; y++)
            for (int z = 0; z < n; z++)
                AddRunsX(cells, n, y, z, runs);

        // Y-axis
        for (int x = 0; x < n; x++)
            for (int z = 0; z < n; z++)
                AddRunsY(cells, n, x, z, runs);

        // Z-axis
        for (int x = 0; x < n; x++)
            for (int y = 0; y < n; y++)
                AddRunsZ(cells, n, x, y, runs);

        return runs;
    }

    // ---------- Internal helpers ----------

    private static bool LineHasAnyMatchX(GemType?[,,] c, int n, int y, int z)
    {
        int i = 0;
        // Trace for a line A, A, null, B, B, B, A with n 7: the A run stops at i 2 with length 2,
        // the null is skipped, and the B run covers 3 to 5 with length 3, so the method returns
        // true.
        while (i < n)
        {
            // An empty cell never starts or extends a run, so a gap splits equal gems into
            // separate runs.
            if (!c[i, y, z].HasValue) { i++; continue; }
            var t = c[i, y, z].Value;
            int start = i;
            while (i < n && c[i, y, z].HasValue && c[i, y, z].Value == t) i++;
            // The inner loop always advances i at least once, because the cell at start matches
            // itself, so the outer loop cannot stall. i now sits on the first cell that differs.
            int len = i - start;
            if (len >= 3) return true;
        }
        return false;
    }

    /// <summary>
    /// Same scan as the X version, with the moving index in the second coordinate.
    /// </summary>
    private static bool LineHasAnyMatchY(GemType?[,,] c, int n, int x, int z)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[x, i, z].HasValue) { i++; continue; }
            var t = c[x, i, z].Value;
            int start = i;
            while (i < n && c[x, i, z].HasValue && c[x, i, z].Value == t) i++;
            int len = i - start;
            if (len >= 3) return true;
        }
        return false;
    }

    private static bool LineHasAnyMatchZ(GemType?[,,] c, int n, int x, int y)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[x, y, i].HasValue) { i++; continue; }
            var t = c[x, y, i].Value;
            int start = i;
            while (i < n && c[x, y, i].HasValue && c[x, y, i].Value == t) i++;
            int len = i - start;
            if (len >= 3) return true;
        }
        return false;
    }

    /// <summary>
    /// Adds every cell of each qualifying run. x varies along the run, while y and z are fixed by
    /// the caller.
    /// </summary>
    private static void AddMatchesX(GemType?[,,] c, int n, int y, int z, HashSet<Vector3Int> hits)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[i, y, z].HasValue) { i++; continue; }
            var t = c[i, y, z].Value;
            int start = i;
            while (i < n && c[i, y, z].HasValue && c[i, y, z].Value == t) i++;
            int len = i - start;
            // A run of one or two is skipped whole, and the scan resumes after it, so no cell is
            // read twice.
            if (len >= 3)
                for (int k = start; k < start + len; k++)
                    hits.Add(new Vector3Int(k, y, z));
        }
    }

    private static void AddRunsX(GemType?[,,] c, int n, int y, int z, List<MatchRun> runs)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[i, y, z].HasValue) { i++; continue; }
            var t = c[i, y, z].Value;
            int start = i;
            while (i < n && c[i, y, z].HasValue && c[i, y, z].Value == t) i++;
            int len = i - start;
            // The run is recorded once at its full length, after the inner loop has consumed it.
            if (len >= 3)
                runs.Add(new MatchRun(t, Axis.X, len, new Vector3Int(start, y, z)));
        }
    }

    private static void AddMatchesY(GemType?[,,] c, int n, int x, int z, HashSet<Vector3Int> hits)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[x, i, z].HasValue) { i++; continue; }
            var t = c[x, i, z].Value;
            int start = i;
            while (i < n && c[x, i, z].HasValue && c[x, i, z].Value == t) i++;
            int len = i - start;
            if (len >= 3)
                for (int k = start; k < start + len; k++)
                    hits.Add(new Vector3Int(x, k, z));
        }
    }

    /// <summary>
    /// The Y counterpart of AddRunsX: the start cell is (x, start, z).
    /// </summary>
    private static void AddRunsY(GemType?[,,] c, int n, int x, int z, List<MatchRun> runs)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[x, i, z].HasValue) { i++; continue; }
            var t = c[x, i, z].Value;
            int start = i;
            while (i < n && c[x, i, z].HasValue && c[x, i, z].Value == t) i++;
            int len = i - start;
            if (len >= 3)
                runs.Add(new MatchRun(t, Axis.Y, len, new Vector3Int(x, start, z)));
        }
    }

    private static void AddMatchesZ(GemType?[,,] c, int n, int x, int y, HashSet<Vector3Int> hits)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[x, y, i].HasValue) { i++; continue; }
            var t = c[x, y, i].Value;
            int start = i;
            while (i < n && c[x, y, i].HasValue && c[x, y, i].Value == t) i++;
            int len = i - start;
            if (len >= 3)
                for (int k = start; k < start + len; k++)
                    hits.Add(new Vector3Int(x, y, k));
        }
    }

    /// <summary>
    /// The Z counterpart: the start cell is (x, y, start). On this axis the run advances along the
    /// third index.
    /// </summary>
    private static void AddRunsZ(GemType?[,,] c, int n, int x, int y, List<MatchRun> runs)
    {
        int i = 0;
        while (i < n)
        {
            if (!c[x, y, i].HasValue) { i++; continue; }
            var t = c[x, y, i].Value;
            int start = i;
            while (i < n && c[x, y, i].HasValue && c[x, y, i].Value == t) i++;
            int len = i - start;
            if (len >= 3)
                runs.Add(new MatchRun(t, Axis.Z, len, new Vector3Int(x, y, start)));
        }
    }
}
