using UnityEngine;
using System.Collections.Generic;


// Maps a face of the cube grid, given by its normal, to cells of the grid.
// A cube face becomes a 2D (u,v) grid; the fixed dimension is the face depth.
public readonly struct CubeFaceMapping
{
    public readonly Axis DepthAxis;
    public readonly Axis UAxis;
    public readonly Axis VAxis;
    public readonly int DepthStart;
    public readonly int DepthStep;

    public CubeFaceMapping(Vector3Int normal, int n)
    {
        // Only the first nonzero component, checked x, then y, then z, picks the face; a zero
        // normal falls to the -z case.
        if (normal.x != 0)
        {
            DepthAxis = Axis.X; UAxis = Axis.Z; VAxis = Axis.Y;
            // A positive normal puts the visible layer at n - 1 and steps inward toward 0; for n =
            // 4 and normal +x, depths run 3, 2, 1, 0.
            DepthStart = normal.x > 0 ? n - 1 : 0;
            DepthStep = normal.x > 0 ? -1 : 1;
        }
        else if (normal.y != 0)
        {
            DepthAxis = Axis.Y; UAxis = Axis.X; VAxis = Axis.Z;
            DepthStart = normal.y > 0 ? n - 1 : 0;
            DepthStep = normal.y > 0 ? -1 : 1;
        }
        else
        {
            DepthAxis = Axis.Z; UAxis = Axis.X; VAxis = Axis.Y;
            DepthStart = normal.z > 0 ? n - 1 : 0;
            DepthStep = normal.z > 0 ? -1 : 1;
        }
    }
    private static void SetAxis(ref int x, ref int y, ref int z, Axis axis, int value)
    {
        switch (axis)
        {
            case Axis.X: x = value; break;
            case Axis.Y: y = value; break;
            case Axis.Z: z = value; break;
        }
    }

    public Vector3Int PosFromUVDepth(int u, int v, int depth)
    {
        int x = 0, y = 0, z = 0;
        SetAxis(ref x, ref y, ref z, UAxis, u);
        SetAxis(ref x, ref y, ref z, VAxis, v);
        SetAxis(ref x, ref y, ref z, DepthAxis, depth);
        return new Vector3Int(x, y, z);
    }
    // Iterates cells along the projected ray from visible surface to inside of the cube
    public List<Vector3Int> RaySurfaceToInside(int u, int v, int n)
    {
        var ray = new List<Vector3Int>(n);
        for (int i = 0; i < n; i++)
        {
            int depth = DepthStart + i * DepthStep;
            ray.Add(PosFromUVDepth(u, v, depth));
        }
        return ray;
    }
    /// <summary>
    /// Drops the depth coordinate, undoing the u and v placement of PosFromUVDepth.
    /// </summary>
    public Vector2Int ToUV(Vector3Int cell) => new Vector2Int(
        UAxis == Axis.X ? cell.x : UAxis == Axis.Y ? cell.y : cell.z,
        VAxis == Axis.X ? cell.x : VAxis == Axis.Y ? cell.y : cell.z);
}
