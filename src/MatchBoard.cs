/*
 * Deals a six-tile matching round from a seed and judges clicks on it; only the four outer
 * positions are free.
 */
namespace EntertainmentPack;
using System;

/// <summary>Taipei as play: select the two free tiles that match.</summary>
public sealed class MatchBoard
{
    public readonly int[] Tiles = new int[6];
    public int Selected { get; private set; } = -1;

    public MatchBoard(int seed)
    {
        var random = new System.Random(seed);
        var outer = new[] { 0, 2, 3, 5 };
        for (int i = outer.Length - 1; i > 0; i--)
        {
            int swap = random.Next(i + 1);
            (outer[i], outer[swap]) = (outer[swap], outer[i]);
        }
        // The values (color + i + 1) % 7 for i in 0..5 are distinct and never equal color. Once
        // two shuffled free slots take color, there is exactly one matching pair.
        var color = random.Next(6);
        for (int i = 0; i < Tiles.Length; i++) Tiles[i] = (color + i + 1) % 7;
        Tiles[outer[0]] = Tiles[outer[1]] = color;
    }

    public static bool IsFree(int index) => index is 0 or 2 or 3 or 5;

    public int Click(int index)
    {
        if (!IsFree(index)) return 0;
        // A mismatch returns -1 and a match returns 1, and in both cases Selected stays as it was.
        if (Selected < 0) { Selected = index; return 0; }
        if (Selected == index) { Selected = -1; return 0; }
        if (Tiles[Selected] != Tiles[index]) return -1;
        return 1;
    }
}
