/*
 * Sets up a seeded Golf round with seven face-up cards. Exactly three of them form a run leading
 * away from the waste rank, and four distractors never neighbour it. A click clears a card one
 * rank from the waste top, and clearing three wins.
 */
namespace EntertainmentPack;

public sealed class GolfBoard
{
    public readonly int Start, Direction;
    public readonly int[,] Tableau = new int[7, 5];
    public readonly int[] Cards = new int[7];
    public int Top, TopCard, Mask, Cleared;

    public GolfBoard(int seed)
    {
        var r = new System.Random(seed);
        Top = Start = r.Next(4, 11);
        Direction = r.Next(2) == 0 ? -1 : 1;
        var ranks = new System.Collections.Generic.List<int> { Start + Direction, Start + 2 * Direction, Start + 3 * Direction };
        var spread = new System.Collections.Generic.List<int>();
        // Excludes Start and every rank adjacent to Start or the run. For example, Start 6 with
        // Direction 1 leaves only 1..4 and 11..13 as distractors.
        for (int rank = 1; rank <= 13; ++rank) if (Direction > 0 ? rank < Start - 1 || rank > Start + 4 : rank < Start - 4 || rank > Start + 1) spread.Add(rank);
        for (int i = 0; i < 4; ++i) { int j = r.Next(spread.Count); ranks.Add(spread[j]); spread.RemoveAt(j); }
        for (int i = 6; i > 0; --i) { int j = r.Next(i + 1); (ranks[i], ranks[j]) = (ranks[j], ranks[i]); }
        for (int i = 0; i < 7; ++i) Cards[i] = ranks[i] + 13 * r.Next(4);
        TopCard = Start + 13 * r.Next(4);
        var deck = new System.Collections.Generic.List<int>();
        // The 44 remaining cards are shuffled, and 28 of them fill the buried rows 0..3.
        for (int i = 1; i <= 52; ++i) if (i != TopCard && System.Array.IndexOf(Cards, i) < 0) deck.Add(i);
        for (int i = deck.Count - 1; i > 0; --i) { int j = r.Next(i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
        int card = 0;
        for (int column = 0; column < 7; ++column)
            for (int row = 0; row < 5; ++row) Tableau[column, row] = row == 4 ? Cards[column] : deck[card++];
    }

    /// <summary>
    /// Cards are encoded as rank plus 13 times suit, from 1 to 52, so card 14 has rank 1.
    /// </summary>
    public static int Rank(int card) => (card - 1) % 13 + 1;
    public int Click(int index)
    {
        if (index is < 0 or >= 7 || (Mask & 1 << index) != 0) return 0;
        int rank = Rank(Cards[index]);
        // There is no wrap between king and ace, and a wrong click leaves the card uncleared.
        if (System.Math.Abs(rank - Top) != 1) return -1;
        Top = rank;
        TopCard = Cards[index];
        Mask |= 1 << index;
        return ++Cleared == 3 ? 1 : 0;
    }
}
