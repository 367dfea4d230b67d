/*
 * Deals a seeded two-card blackjack hand in which exactly one of hitting or standing wins, then
 * scores a single choice.
 */
namespace EntertainmentPack;

public sealed class BlackjackBoard
{
    public readonly int Dealer, Player, Next;
    public readonly int[] DealerCards, PlayerCards;
    public BlackjackBoard(int seed)
    {
        var r = new System.Random(seed);
        // When true, the player holds 12..16 and the next card makes exactly 21. Otherwise the
        // player already beats the dealer, and `needed` is at least 22 - Player, so any hit busts.
        bool improvable = r.Next(2) == 0;
        Dealer = improvable ? r.Next(17, 21) : r.Next(17, 20);
        Player = improvable ? r.Next(12, 17) : r.Next(Dealer + 1, 21);
        int needed = improvable ? 21 - Player : r.Next(22 - Player, 11);
        var used = new System.Collections.Generic.HashSet<int>();
        int Draw(int rank) { int card; do card = (rank == 10 ? r.Next(10, 14) : rank) + 13 * r.Next(4); while (!used.Add(card)); return card; }
        DealerCards = new[] { Draw(10), Draw(Dealer - 10) };
        PlayerCards = new[] { Draw(10), Draw(Player - 10) };
        Next = Draw(needed);
    }
    public int Click(int choice)
    {
        if (choice is < 0 or > 1) return 0;
        // Choice 0 hits, counting face cards as 10. Choice 1 stands.
        int value = Player + (choice == 0 ? System.Math.Min(10, GolfBoard.Rank(Next)) : 0);
        return value <= 21 && value > Dealer ? 1 : -1;
    }
}
