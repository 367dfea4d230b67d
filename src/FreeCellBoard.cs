/*
 * Builds a seeded FreeCell position in which one column has an ace tucked under its bottom card. A
 * win needs that column selected and then an empty free cell clicked.
 */
namespace EntertainmentPack;

public sealed class FreeCellBoard
{
    public readonly int Target, EmptyCell, Suit;
    public readonly int[][] Columns = new int[8][];
    public readonly int[] Cells = new int[4];
    public int Selected = -1;

    public FreeCellBoard(int seed)
    {
        var r = new System.Random(seed);
        Target = r.Next(8);
        EmptyCell = r.Next(4);
        Suit = r.Next(4);
        var deck = new System.Collections.Generic.List<int>();
        // Aces are left out, so the only ace on the board is the inserted one. The 48 cards
        // exactly fill three cells and columns of 6,6,6,6,6,5,5,5.
        for (int s = 0; s < 4; ++s) for (int rank = 2; rank <= 13; ++rank) deck.Add(s * 13 + rank);
        for (int i = deck.Count - 1; i > 0; --i) { int j = r.Next(i + 1); (deck[i], deck[j]) = (deck[j], deck[i]); }
        int card = 0;
        for (int i = 0; i < 4; ++i) if (i != EmptyCell) Cells[i] = deck[card++];
        for (int i = 0; i < 8; ++i)
        {
            int height = i < 5 ? 6 : 5;
            var column = new System.Collections.Generic.List<int>();
            for (int j = 0; j < height; ++j) column.Add(deck[card++]);
            if (i == Target) column.Insert(column.Count - 1, Suit * 13 + 1);
            Columns[i] = column.ToArray();
        }
    }

    public int Click(int code)
    {
        if (code is >= 0 and < 8) { Selected = Selected == code ? -1 : code; return 0; }
        // Codes 8..11 are free cells, and a zero entry marks the empty one. Without a selected
        // column, such a click does nothing.
        if (code < 8 || code >= 12 || Selected < 0 || Cells[code - 8] != 0) return 0;
        return Selected == Target ? 1 : -1;
    }
}
