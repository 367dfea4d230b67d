/*
 * Models the boards of several seeded microgames: a falling block, a three-lane ski run, a pipe
 * with one missing piece, a box pushed against a cat, and a row of mines to probe. Each board
 * builds its layout from a Random seeded in its constructor, so the same seed gives the same
 * board. Input methods mostly return 1 for a win, -1 for a loss and 0 while play continues.
 * FallingBlock instead passes on whatever BlockBoard.Evaluate returns when the piece lands.
 */
using System;

namespace EntertainmentPack
{
    public sealed class FallingBlock
    {
        public int Column = 3;
        public int Rotation;
        public int Row;
        private double accumulated;
        private double elapsed;

        public bool Move(BlockBoard board, int dx, int rotation)
        {
            // Adding 4 turns a -1 turn from 0 into 3. The shift or turn is applied only if the
            // resulting piece fits.
            int next = (Rotation + rotation + 4) % 4;
            if (!board.Fits(board.Piece(next), Column + dx, Row)) return false;
            Column += dx; Rotation = next;
            return true;
        }

        public int Step(BlockBoard board, float seconds, bool soft = false, float speed = 1f)
        {
            if (soft)
            {
                // A soft drop moves down one row per call regardless of time, and settles the
                // piece through Evaluate once it cannot go lower.
                if (!board.Fits(board.Piece(Rotation), Column, Row + 1)) return board.Evaluate(Column, Rotation, Row);
                Row++;
                return 0;
            }
            // Gravity waits until 1.2 seconds have elapsed in total, then turns later time, scaled
            // by speed, into one row per 0.30. Example: elapsed 1.0 plus 0.5 gives (1.5 - 1.2) * 1
            // = 0.3, which is one row.
            double before = elapsed;
            elapsed += seconds;
            if (elapsed <= 1.2) return 0;
            accumulated += (elapsed - Math.Max(before, 1.2)) * speed;
            // A long time step can move several rows at once, and it stops at the first row the
            // piece cannot enter.
            while (accumulated >= 0.30)
            {
                accumulated -= 0.30;
                if (!board.Fits(board.Piece(Rotation), Column, Row + 1)) return board.Evaluate(Column, Rotation, Row);
                Row++;
            }
            return 0;
        }

        public int Drop(BlockBoard board)
        {
            while (board.Fits(board.Piece(Rotation), Column, Row + 1)) Row++;
            return board.Evaluate(Column, Rotation, Row);
        }
    }

    public sealed class SkiBoard
    {
        public int Lane = 1;
        public int Passed;
        public readonly int[] Blocked = new int[5];

        public SkiBoard(int seed)
        {
            Random random = new Random(seed);
            for (int index = 0; index < Blocked.Length; index++) Blocked[index] = random.Next(3);
            // The first gate is moved to an outer lane so that the starting middle lane is open
            // there.
            Blocked[0] = random.Next(2) == 0 ? 0 : 2;
        }

        /// <summary>
        /// Gates are crossed at progress 0.35, 0.48, 0.61, 0.74 and 0.87.
        /// </summary>
        public static float CrossingProgress(int gate) => 0.35f + gate * 0.13f;

        public void Move(int direction) => Lane = Math.Max(0, Math.Min(2, Lane + direction));

        /// <summary>
        /// Resolves every gate that progress has reached since the last call. Returns -1 at the
        /// first gate whose blocked lane is the current lane, 1 once all five gates are passed, and
        /// 0 otherwise.
        /// </summary>
        public int Advance(float progress)
        {
            while (Passed < Blocked.Length && progress >= CrossingProgress(Passed))
                if (Lane == Blocked[Passed++]) return -1;
            return Passed == Blocked.Length ? 1 : 0;
        }
    }

    public sealed class PipeBoard
    {
        public const int Width = 7, Height = 7;
        /// <summary>
        /// Cells hold bitmasks of openings: 1 is the row above, 2 right, 4 the row below, 8 left.
        /// The palette holds the six two-opening pieces; for example, 10 is left plus right and 3
        /// is up plus right.
        /// </summary>
        public static readonly int[] Pieces = { 10, 5, 3, 6, 12, 9 };
        public readonly int[] Cells = new int[Width * Height];
        public readonly bool[] Path = new bool[Width * Height];
        public readonly int Start, End, Required, Missing;

        public PipeBoard(int seed)
        {
            Random random = new Random(seed);
            int turns = random.Next(4);
            bool mirror = random.Next(2) == 0;
            // A fixed winding route of 19 cells from one edge to the opposite edge, given as
            // column and row pairs. Transform mirrors and turns it according to the seed.
            int[,] pathSource = {
                {0,4}, {1,4}, {1,3}, {1,2}, {1,1}, {2,1}, {3,1}, {4,1}, {5,1}, {5,2}, {4,2}, {3,2},
                {3,3}, {3,4}, {4,4}, {4,3}, {5,3}, {5,4}, {6,4} };
            int[] path = new int[pathSource.GetLength(0)];
            for (int index = 0; index < path.Length; index++) path[index] = Transform(pathSource[index, 0], pathSource[index, 1]);
            Start = path[0]; End = path[path.Length - 1];
            foreach (int cell in path) Path[cell] = true;
            // Each route cell opens toward its neighbours on the route, and External opens both
            // ends through their board edge. Before transforming, the first cell (0, 4) becomes 2
            // | 8 = 10.
            for (int step = 0; step < path.Length; step++)
            {
                if (step > 0) Cells[path[step]] |= Direction(path[step], path[step - 1]);
                if (step + 1 < path.Length) Cells[path[step]] |= Direction(path[step], path[step + 1]);
            }
            Cells[Start] |= External(Start); Cells[End] |= External(End);
            Required = Pieces[random.Next(Pieces.Length)];
            var candidates = new System.Collections.Generic.List<int>();
            // The gap must be an inner route cell whose shape equals Required and that opens
            // toward no border lying within three cells.
            for (int step = 1; step < path.Length - 1; step++)
                if (Cells[path[step]] == Required && !FacesNearbyBoundary(path[step], Required)) candidates.Add(path[step]);
            Missing = candidates[random.Next(candidates.Count)];
            Cells[Missing] = 0;
            for (int row = 0; row < Height; row++)
                for (int column = 0; column < Width; column++)
                {
                    int index = column + row * Width;
                    if (Path[index]) continue;
                    // Each filler cell gets the piece that forms the fewest connections with the
                    // filler cells to its left and above. Among tied pieces, the n-th one replaces
                    // the choice with chance 1/n, so ties are broken uniformly.
                    int bestConflicts = int.MaxValue, chosen = Pieces[0], ties = 0;
                    foreach (int piece in Pieces)
                    {
                        int conflicts = 0;
                        if (column > 0 && !Path[index - 1] && (piece & 8) != 0 && (Cells[index - 1] & 2) != 0) conflicts++;
                        if (row > 0 && !Path[index - Width] && (piece & 1) != 0 && (Cells[index - Width] & 4) != 0) conflicts++;
                        if (conflicts < bestConflicts) { bestConflicts = conflicts; ties = 0; }
                        if (conflicts == bestConflicts && random.Next(++ties) == 0) chosen = piece;
                    }
                    Cells[index] = chosen;
                }

            int Transform(int x, int y)
            {
                if (mirror) x = (Width - 1) - x;
                // Each turn rotates the point a quarter: (x, y) becomes (6 - y, x), so (0, 4)
                // becomes (2, 0).
                for (int turn = 0; turn < turns; turn++) { int old = (Width - 1) - y; y = x; x = old; }
                return x + y * Width;
            }
        }

        private static int Direction(int from, int to)
        {
            int dx = to % Width - from % Width, dy = to / Width - from / Width;
            return dx < 0 ? 8 : dx > 0 ? 2 : dy > 0 ? 4 : 1;
        }
        /// <summary>
        /// Gives the edge opening for a border cell. Columns are tested first, so a corner cell
        /// opens sideways.
        /// </summary>
        private static int External(int index) => index % Width == 0 ? 8 : index % Width == Width - 1 ? 2 : index / Width == 0 ? 1 : 4;
        public static bool FacesNearbyBoundary(int index, int piece)
        {
            int column = index % Width, row = index / Width;
            return (column <= 2 && (piece & 8) != 0) || (column >= Width - 3 && (piece & 2) != 0) ||
                (row <= 2 && (piece & 1) != 0) || (row >= Height - 3 && (piece & 4) != 0);
        }
        /// <summary>
        /// The index selects a palette piece, not a board cell.
        /// </summary>
        public int Click(int index)
        {
            if (index < 0 || index >= Pieces.Length) return 0;
            return Pieces[index] == Required ? 1 : -1;
        }
    }

    public sealed class RodentBoard
    {
        public const int Width = 6, Height = 5;
        public readonly bool[,] Walls = new bool[Width, Height];
        public readonly int[] Solution;
        public readonly int CatX, CatY = 2;
        public int X = 1, Y = 3, BoxX = 2, BoxY = 2;

        public RodentBoard(int seed)
        {
            Random random = new Random(seed);
            bool mirror = random.Next(2) == 0;
            // These three walls close every side of the cat except the side facing the board's
            // middle. Mirroring keeps that layout by swapping wall columns.
            Walls[5, 2] = Walls[4, 3] = Walls[4, 1] = true;
            CatX = 4;
            if (mirror)
            {
                CatX = (Width - 1) - CatX;
                for (int column = 0; column < Width / 2; column++)
                    for (int row = 0; row < Height; row++)
                    {
                        bool tmp = Walls[column, row]; Walls[column, row] = Walls[(Width - 1) - column, row]; Walls[(Width - 1) - column, row] = tmp;
                    }
            }
            // Keeps drawing an inner box position whose surrounding 3 by 3 block has no wall or
            // cat, plus a free start cell off the box, until a solution of at most ten moves
            // exists.
            while (true)
            {
                BoxX = random.Next(1, Width - 1); BoxY = random.Next(1, Height - 1);
                bool clearBoxRoom = Free(BoxX, BoxY);
                for (int dx = -1; dx <= 1 && clearBoxRoom; dx++)
                    for (int dy = -1; dy <= 1; dy++)
                        if (Walls[BoxX + dx, BoxY + dy] || (BoxX + dx == CatX && BoxY + dy == CatY)) { clearBoxRoom = false; break; }
                if (clearBoxRoom)
                {
                    X = random.Next(Width); Y = random.Next(Height);
                    if (Free(X, Y) && (X != BoxX || Y != BoxY))
                    {
                        int[] found = Solve();
                        if (found != null && found.Length <= 10) { Solution = found; break; }
                    }
                }
            }
        }

        private int[] Solve()
        {
            var queue = new System.Collections.Generic.Queue<(int, int, int, int, int[])>();
            var seen = new System.Collections.Generic.HashSet<int>();
            queue.Enqueue((X, Y, BoxX, BoxY, Array.Empty<int>()));
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                // Packs both positions into one distinct integer: mover x + 6 * y, plus 30 times
                // the box's x + 6 * y.
                int key = node.Item1 + Width * node.Item2 + Width * Height * (node.Item3 + Width * node.Item4);
                // States already seen are skipped, and nodes that are already ten moves long are
                // not expanded.
                if (!seen.Add(key) || node.Item5.Length >= 10) continue;
                for (int direction = 0; direction < 4; direction++)
                {
                    // Directions are 0 up (smaller y), 1 right, 2 down and 3 left.
                    int dx = direction == 3 ? -1 : direction == 1 ? 1 : 0;
                    int dy = direction == 2 ? 1 : direction == 0 ? -1 : 0;
                    int nextX = node.Item1 + dx, nextY = node.Item2 + dy, nextBoxX = node.Item3, nextBoxY = node.Item4;
                    if (!Free(nextX, nextY)) continue;
                    if (nextX == nextBoxX && nextY == nextBoxY)
                    {
                        nextBoxX += dx; nextBoxY += dy;
                        if (!Free(nextBoxX, nextBoxY)) continue;
                    }
                    var line = new int[node.Item5.Length + 1];
                    Array.Copy(node.Item5, line, node.Item5.Length);
                    line[line.Length - 1] = direction;
                    // Success is reached once the box sits beside the cat in the cat's row.
                    // Breadth-first order makes the returned line a shortest one.
                    if (Math.Abs(nextBoxX - CatX) == 1 && nextBoxY == CatY) return line;
                    queue.Enqueue((nextX, nextY, nextBoxX, nextBoxY, line));
                }
            }
            return null;
        }
        /// <summary>
        /// The box is not treated as blocking here; callers check it separately.
        /// </summary>
        private bool Free(int x, int y) => x >= 0 && y >= 0 && x < Width && y < Height && !Walls[x, y] && (x != CatX || y != CatY);
        public int Move(int direction)
        {
            if (direction < 0 || direction > 3) return 0;
            int dx = direction == 3 ? -1 : direction == 1 ? 1 : 0;
            int dy = direction == 2 ? 1 : direction == 0 ? -1 : 0;
            int nextX = X + dx, nextY = Y + dy;
            if (!Free(nextX, nextY)) return 0;
            if (nextX == BoxX && nextY == BoxY)
            {
                if (!Free(BoxX + dx, BoxY + dy)) return 0;
                BoxX += dx; BoxY += dy;
            }
            X = nextX; Y = nextY;
            // A move wins only if every cell next to the cat is blocked or holds the box
            // afterward. With the fixed walls, that means the box fills the cat's one open side.
            // Blocked moves and ordinary moves both return 0.
            for (int side = 0; side < 4; side++)
            {
                int catX = CatX + (side == 3 ? -1 : side == 1 ? 1 : 0);
                int catY = CatY + (side == 2 ? 1 : side == 0 ? -1 : 0);
                if (Free(catX, catY) && (catX != BoxX || catY != BoxY)) return 0;
            }
            return 1;
        }
    }

    public sealed class MineBoard
    {
        public const int Width = 8, Height = 8;
        public readonly bool[] Mines = new bool[Width * Height];
        public readonly bool[] Hidden = new bool[Width * Height];
        public readonly bool[] Flagged = new bool[Width * Height];
        public readonly int[] Clues = new int[Width * Height];

        public MineBoard(int seed)
        {
            Random random = new Random(seed);
            int safeSlot = random.Next(5);
            int turns = random.Next(4);
            bool mirror = random.Next(2) == 0;
            // Five hidden cells in a row, columns 1 to 5 of row 4 before transforming, are all
            // mines except the one at safeSlot.
            for (int order = 0; order < 5; order++)
            {
                int index = Transform(order + 1, 4);
                Hidden[index] = true;
                Mines[index] = order != safeSlot;
            }
            int[,] flags = { {0,0}, {2,0}, {4,0}, {6,0}, {7,1}, {7,7} };
            for (int index = 0; index < 6; index++)
            {
                int cell = Transform(flags[index, 0], flags[index, 1]);
                Mines[cell] = Flagged[cell] = true;
            }
            // Clues count mines among up to eight neighbours, clipped at the edges, so this loop
            // must run after every mine is placed.
            for (int y = 0; y < Height; y++)
                for (int x = 0; x < Width; x++)
                    for (int oy = Math.Max(0, y - 1); oy <= Math.Min(Height - 1, y + 1); oy++)
                        for (int ox = Math.Max(0, x - 1); ox <= Math.Min(Width - 1, x + 1); ox++)
                            if ((ox != x || oy != y) && Mines[ox + oy * Width]) Clues[x + y * Width]++;

            int Transform(int x, int y)
            {
                if (mirror) x = (Width - 1) - x;
                for (int turn = 0; turn < turns; turn++) { int old = (Width - 1) - y; y = x; x = old; }
                return x + y * Width;
            }
        }

        public int Click(int index)
        {
            // Only hidden cells are playable: a mine gives -1 and the safe cell gives 1.
            if (index < 0 || index >= Mines.Length || !Hidden[index]) return 0;
            return Mines[index] ? -1 : 1;
        }
    }
}
