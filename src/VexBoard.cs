/*
 * Builds a 3x3 grid of edge-matched tiles from a seed, removes one tile, and offers three
 * candidates of which only one fits. Click checks a candidate against the missing tile's
 * neighbours.
 */
namespace EntertainmentPack;
using System;

/// <summary>TetraVex as play: one of three choices fits the neighbouring sides of the missing tile.</summary>
public sealed class VexBoard
{
    public readonly int[][] Fixed = new int[9][];
    public readonly int[][] Choices = { new int[4], new int[4], new int[4] };
    public readonly int Missing;

    public VexBoard(int seed)
    {
        var random = new Random(seed);
        Missing = random.Next(9);
        for (int i = 0; i < 9; i++)
        {
            Fixed[i] = new int[4];
            for (int side = 0; side < 4; side++) Fixed[i][side] = random.Next(1, 5);
            // In the row-major grid, side 3 copies side 1 of the left neighbour and side 0 copies
            // side 2 of the tile above, so adjacent edges agree.
            if (i % 3 > 0) Fixed[i][3] = Fixed[i - 1][1];
            if (i >= 3) Fixed[i][0] = Fixed[i - 3][2];
        }
        int answer = random.Next(3);
        var orientations = new System.Collections.Generic.List<int>();
        // Only sides that face a neighbour are collected, so a changed side is always checked by
        // Fits; for example, Missing 0 gives sides 1 and 2.
        if (Missing >= 3) orientations.Add(0);
        if (Missing % 3 < 2) orientations.Add(1);
        if (Missing < 6) orientations.Add(2);
        if (Missing % 3 > 0) orientations.Add(3);
        for (int choice = 0; choice < 3; choice++)
        {
            Array.Copy(Fixed[Missing], Choices[choice], 4);
            if (choice != answer)
            {
                int side = orientations[(choice + random.Next(orientations.Count)) % orientations.Count];
                // v % 4 + 1 maps 1, 2, 3, 4 to 2, 3, 4, 1, so the side always changes and stays in
                // 1..4.
                Choices[choice][side] = Choices[choice][side] % 4 + 1;
            }
        }
    }

    public bool Fits(int[] tile) =>
        (Missing < 3 || tile[0] == Fixed[Missing - 3][2]) &&
        (Missing % 3 == 2 || tile[1] == Fixed[Missing + 1][3]) &&
        (Missing >= 6 || tile[2] == Fixed[Missing + 3][0]) &&
        (Missing % 3 == 0 || tile[3] == Fixed[Missing - 1][1]);

    public int Click(int index)
    {
        if (index is < 0 or >= 3) return 0;
        return Fits(Choices[index]) ? 1 : -1;
    }
}
