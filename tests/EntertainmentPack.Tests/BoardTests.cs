using System;
using System.Collections.Generic;
using System.Linq;
using EntertainmentPack;
using Xunit;

/// <summary>
/// Each board is built, fed and judged as ArcadeActor does: new Board(GameSeed), its click or move
/// member per input, and a result where 1 wins, -1 loses and 0 plays on (a game left at 0 is lost
/// when its time runs out). Winning moves are found by replaying inputs on fresh boards of the same
/// seed, never by reading the board's answer.
/// </summary>
public class BoardTests
{
    /// <summary>
    /// Every sequence of up to depth inputs (0 to inputs-1), each replayed on a fresh board; a
    /// sequence ends at its first nonzero result, as ArcadeActor resolves the game there. With
    /// state, positions already seen are not explored again and a null state is not explored at
    /// all; reached collects the explored sequences.
    /// </summary>
    static List<(int[] Path, int Result)> Play<T>(Func<T> make, Func<T, int, int> input, int inputs, int depth, Func<T, object> state = null, List<int[]> reached = null)
    {
        var ends = new List<(int[], int)>(); var seen = new HashSet<object>(); var frontier = new List<int[]> { new int[0] };
        if (state != null) seen.Add(state(make()));
        for (int d = 0; d < depth && frontier.Count > 0; d++)
        {
            var next = new List<int[]>();
            foreach (var path in frontier)
                for (int i = 0; i < inputs; i++)
                {
                    var p = path.Append(i).ToArray(); var board = make(); int r = 0;
                    foreach (var x in p) r = input(board, x);
                    if (r != 0) ends.Add((p, r));
                    else if (state == null) next.Add(p);
                    else if (state(board) is { } key && seen.Add(key)) next.Add(p);
                }
            reached?.AddRange(next); frontier = next;
        }
        return ends;
    }
    static int Wins(List<(int[] Path, int Result)> ends) => ends.Count(e => e.Result > 0);
    static int Losses(List<(int[] Path, int Result)> ends) => ends.Count(e => e.Result < 0);

    [Fact]
    public void Taipei()
    {
        var ends = Play(() => new MatchBoard(7), (b, i) => b.Click(i), 6, 2);
        var tiles = new MatchBoard(7).Tiles;
        // Pairs of the four free tiles resolve: the matching pair in either order wins, the other 10 lose.
        Assert.Equal((2, 10), (Wins(ends), Losses(ends)));
        Assert.All(ends, e => Assert.Equal(e.Result > 0, tiles[e.Path[0]] == tiles[e.Path[1]]));
        Assert.All(ends, e => Assert.DoesNotContain(e.Path, i => i is 1 or 4));
    }

    [Fact]
    public void Tetris()
    {
        // ArcadeActor's tiles: 0/1 shift, 2/3 rotate, 4 soft drop, 5 hard drop.
        static int Tile((BlockBoard B, FallingBlock F) g, int tile)
        {
            switch (tile)
            {
                case 0: g.F.Move(g.B, -1, 0); break; case 1: g.F.Move(g.B, 1, 0); break;
                case 2: g.F.Move(g.B, 0, -1); break; case 3: g.F.Move(g.B, 0, 1); break;
                case 4: return g.F.Step(g.B, 0.07f, true, 1f); case 5: return g.F.Drop(g.B);
            }
            return 0;
        }
        int[] codes = { 0, 1, 2, 3, 5 };
        // Seeds 0-17 deal all seven shapes.
        for (int seed = 0; seed < 18; seed++)
        {
            (BlockBoard B, FallingBlock F) Make() => (new BlockBoard(seed), new FallingBlock());
            (BlockBoard B, FallingBlock F) Replay(IEnumerable<int> tiles) { var g = Make(); foreach (var t in tiles) Tile(g, t); return g; }
            var ends = Play(Make, (g, i) => Tile(g, codes[i]), codes.Length, 12, g => (g.F.Column, g.F.Rotation));
            Assert.True(Wins(ends) > 0 && Losses(ends) > 0);
            // Soft drops land every placement on the row and result of its hard drop.
            foreach (var (path, result) in ends)
            {
                var moves = path.SkipLast(1).Select(i => codes[i]).ToArray();
                var hard = Replay(moves); Tile(hard, 5);
                var soft = Replay(moves); int softened = 0;
                for (int i = 0; softened == 0 && i < 30; i++) softened = Tile(soft, 4);
                Assert.Equal((result, hard.F.Row), (softened, soft.F.Row));
            }
            // Gravity waits 1.2 s, then lands the unmoved piece as a hard drop does, within the 7 s game.
            var drop = Make(); int dropped = Tile(drop, 5);
            var fall = Make(); int ticks = 0, fell = 0;
            Assert.Equal((0, 0), (fall.F.Step(fall.B, 1.2f, false, 1f), fall.F.Row));
            while (fell == 0 && ticks++ < 400) fell = fall.F.Step(fall.B, 0.02f, false, 1f);
            Assert.Equal((dropped, drop.F.Row), (fell, fall.F.Row));
            Assert.True(ticks * 0.02f + 1.2f < 7f);
        }
    }

    [Fact]
    public void TutsTomb()
    {
        var ends = Play(() => new TombBoard(3), (b, i) => b.Click(i), 6, 2);
        // Only the last three cards play; of their six ordered pairs, the two orders of the 13-pair win.
        Assert.Equal((2, 4), (Wins(ends), Losses(ends)));
        Assert.All(ends, e => Assert.True(e.Path.Min() >= 3));
    }

    [Fact]
    public void TetraVex()
    {
        // Seeds vary the missing tile over corners, edges and centre; index 3 is no choice.
        for (int seed = 0; seed < 30; seed++)
        {
            var ends = Play(() => new VexBoard(seed), (b, i) => b.Click(i), 4, 1);
            Assert.Equal((1, 2), (Wins(ends), Losses(ends)));
        }
    }

    [Fact]
    public void SkiFree()
    {
        // Every plan of one lane per gate, steered with tiles 0/1 and advanced by elapsed time as in
        // ArcadeActor, over the shortest game (7 s) at the slowest speed.
        int won = 0, lost = 0;
        for (int plan = 0; plan < 243; plan++)
        {
            var ski = new SkiBoard(5); int r = 0;
            for (int tick = 1; r == 0 && tick <= 350; tick++)
            {
                int lane = plan / (int)Math.Pow(3, Math.Min(ski.Passed, 4)) % 3;
                while (ski.Lane != lane) ski.Move(lane < ski.Lane ? -1 : 1);
                r = ski.Advance(DifficultyRules.SkiProgress(tick * 0.02f, 7f, 1f));
            }
            if (r > 0) won++; else if (r < 0) lost++;
        }
        // One lane of three is blocked at each of the five gates: 2^5 plans dodge all, the rest crash.
        Assert.Equal((32, 243 - 32), (won, lost));
    }

    [Fact]
    public void PipeDream()
    {
        for (int seed = 0; seed < 16; seed++)
        {
            var ends = Play(() => new PipeBoard(seed), (b, i) => b.Click(i), 7, 1);
            Assert.Equal((1, 5), (Wins(ends), Losses(ends)));
        }
    }

    [Fact]
    public void RodentsRevenge()
    {
        for (int seed = 0; seed < 6; seed++)
        {
            RodentBoard Replay(int[] moves) { var b = new RodentBoard(seed); foreach (var m in moves) b.Move(m); return b; }
            object State(RodentBoard b) => (b.X, b.Y, b.BoxX, b.BoxY);
            var reached = new List<int[]>();
            var ends = Play(() => new RodentBoard(seed), (b, d) => b.Move(d), 5, 10, State, reached);
            Assert.All(reached, p => { var b = Replay(p); Assert.True(b.BoxX is >= 0 and < 6 && b.BoxY is >= 0 and < 5); });
            // Some push trap the cat within ten moves; no move ever loses by itself.
            Assert.True(Wins(ends) > 0); Assert.Equal(0, Losses(ends));
            // A box pushed onto the edge never leaves it, so the game can only run out of time.
            var stuck = reached.First(p => { var b = Replay(p); return b.BoxX % 5 == 0 || b.BoxY % 4 == 0; });
            Assert.Empty(Play(() => Replay(stuck), (b, d) => b.Move(d), 4, 40, State));
        }
    }

    [Fact]
    public void Minesweeper()
    {
        for (int seed = 0; seed < 16; seed++)
        {
            var ends = Play(() => new MineBoard(seed), (b, i) => b.Click(i), 65, 1);
            Assert.Equal((1, 4), (Wins(ends), Losses(ends)));
        }
    }

    [Fact]
    public void ChipsChallenge()
    {
        for (int seed = 0; seed < 12; seed++)
        {
            var ends = Play(() => new ChipsBoard(seed), (b, d) => b.Move(d), 5, 40, b => (b.X, b.Y, b.HasKey));
            Assert.True(Wins(ends) > 0); Assert.Equal(0, Losses(ends));
            var won = new ChipsBoard(seed); foreach (var d in ends[0].Path) won.Move(d);
            Assert.True(won.HasKey && won.DoorOpen);
            // Without the key the door stays shut: no route wins, and the clock decides the loss.
            // The key is picked up on a single cell, wherever the route comes from.
            var pickups = new HashSet<(int, int)>();
            object Keyless(ChipsBoard b) { if (!b.HasKey) return (b.X, b.Y); pickups.Add((b.X, b.Y)); return null; }
            Assert.Empty(Play(() => new ChipsBoard(seed), (b, d) => b.Move(d), 4, 40, Keyless));
            Assert.Single(pickups);
        }
    }

    [Fact]
    public void Golf()
    {
        for (int seed = 0; seed < 6; seed++)
        {
            var ends = Play(() => new GolfBoard(seed), (b, i) => b.Click(i), 8, 3);
            // Only the planted run, in order, chains three cards; six of seven first picks don't follow.
            Assert.Equal(1, Wins(ends));
            Assert.Equal(3, ends.Single(e => e.Result > 0).Path.Length);
            Assert.Equal(6, ends.Count(e => e.Path.Length == 1 && e.Result < 0));
        }
    }

    [Fact]
    public void Blackjack()
    {
        // Seeds cover both deals: hit to 21, or stand on a lead the next card would bust.
        for (int seed = 0; seed < 16; seed++)
        {
            var ends = Play(() => new BlackjackBoard(seed), (b, i) => b.Click(i), 3, 1);
            Assert.Equal((1, 1), (Wins(ends), Losses(ends)));
        }
    }

    [Fact]
    public void Pinball()
    {
        // A flipper is pressed once, at the given 20 ms tick of the 9 s game, while Step runs the
        // ball; the result is signed by the outcome and sized by the tick that decided it.
        int Run(int seed, int mask, int press, float speed)
        {
            var p = new PinballBoard(seed);
            for (int tick = 1; tick <= 450; tick++)
            {
                if (tick == press && p.Flippers(mask) != 0) return tick;
                if (p.Step(0.02f, speed) is var r && r != 0) return r * tick;
            }
            return 0;
        }
        var needed = new HashSet<int>();
        for (int seed = 0; seed < 6; seed++)
        {
            float speed = seed % 2 == 0 ? 1f : 2f, contact = 1.2f + 3.1f / speed;
            // Unanswered, the ball drains 0.3 s after contact.
            Assert.InRange(-Run(seed, 1, 0, speed) * 0.02f - contact, 0.28f, 0.34f);
            var wins = new[] { 1, 2 }.Select(mask => (mask, hits: Enumerable.Range(1, 450).Where(t => Run(seed, mask, t, speed) > 0).ToList())).Where(m => m.hits.Count > 0).ToList();
            // One flipper wins, pressed within 0.3 s either side of contact; other presses drain.
            var (win, hits) = Assert.Single(wins); needed.Add(win);
            Assert.Equal(hits.Count - 1, hits[^1] - hits[0]);
            Assert.InRange((hits[0] - 1) * 0.02f - contact, -0.33f, -0.27f);
            Assert.InRange((hits[^1] - 1) * 0.02f - contact, 0.27f, 0.33f);
            Assert.All(Enumerable.Range(1, 450).Except(hits), t => Assert.True(Run(seed, win, t, speed) < 0));
        }
        Assert.Equal(new[] { 1, 2 }, needed.OrderBy(m => m));
    }

    [Fact]
    public void StartMenu()
    {
        var ends = Play(() => new StartMenuBoard(9), (b, i) => b.Click(i), 8, 2);
        // Slots count only with the launcher open (code 0): one of six launches, five don't.
        Assert.Equal((1, 5), (Wins(ends), Losses(ends)));
        Assert.All(ends, e => Assert.Equal(0, e.Path[0]));
    }

    [Fact]
    public void Paint()
    {
        int[] codes = { 0, 1, 2, 10, 11, 12, 13, 14, 15, 16 };
        var ends = Play(() => new PaintBoard(4), (b, i) => b.Click(codes[i]), codes.Length, 3);
        // A fill needs the bucket open and a colour picked, in either order: the target colour wins.
        Assert.Equal((2, 10), (Wins(ends), Losses(ends)));
        Assert.All(ends, e => Assert.Equal(2, codes[e.Path[2]]));
    }
}
