/*
 * Deals a six-card round from a seed and judges a pair chosen among the last three cards.
 */
namespace EntertainmentPack;
using System;

/// <summary>Tut's Tomb as play: among the last three cards, pick the pair that sums to 13.</summary>
public sealed class TombBoard
{
    public readonly int[] Cards = new int[6];
    public int Selected { get; private set; } = -1;

    public TombBoard(int seed)
    {
        var random = new Random(seed);
        for (int i = 0; i < 3; i++) Cards[i] = random.Next(1, 13);
        // Next(1, 13) gives 1..12, so partner is also 1..12. Rejecting a third card equal to
        // either value leaves exactly one pair that sums to 13, and the loop below shuffles only
        // cards 3..5.
        int value = random.Next(1, 13), partner = 13 - value, third;
        do { third = random.Next(1, 13); } while (third == value || third == partner);
        Cards[3] = value; Cards[4] = partner; Cards[5] = third;
        for (int i = 5; i > 3; i--) { int swap = random.Next(3, i + 1); (Cards[i], Cards[swap]) = (Cards[swap], Cards[i]); }
    }

    public int Click(int index)
    {
        if (index < 3 || index >= Cards.Length) return 0;
        if (Selected < 0) { Selected = index; return 0; }
        if (Selected == index) { Selected = -1; return 0; }
        return Cards[Selected] + Cards[index] == 13 ? 1 : -1;
    }
}
