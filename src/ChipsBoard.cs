namespace EntertainmentPack;

public sealed class ChipsBoard
{
    /// <summary>Seven by seven board. The actual route is rotated and mirrored by the seed.</summary>
    public const int Size = 7;
    public readonly bool[,] Walls = new bool[Size, Size];
    public readonly int KeyX, KeyY, DoorX, DoorY, ExitX, ExitY;
    public int X, Y;
    public int Facing = 2;
    public bool HasKey, DoorOpen;

    public ChipsBoard(int seed)
    {
        var r = new System.Random(seed);
        // The two draws come first and in this order, so one seed always yields the same rotation
        // and mirror for every coordinate below.
        int turns = r.Next(4), mirror = r.Next(2);
        (X, Y) = Transform(1, 3);
        (KeyX, KeyY) = Transform(2, 1);
        (DoorX, DoorY) = Transform(3, 3);
        (ExitX, ExitY) = Transform(5, 3);
        for (int y = 0; y < Size; y++)
            for (int x = 0; x < Size; x++)
            {
                var (tx, ty) = Transform(x, y);
                // Border plus a centre wall on column three with one gap at row three; the layout
                // is written in unrotated coordinates and then mapped through Transform.
                Walls[tx, ty] = x == 0 || x == 6 || y == 0 || y == 6 || (x == 3 && y != 3);
            }

        (int X, int Y) Transform(int x, int y)
        {
            if (mirror == 0) x = Size - 1 - x;
            // Each pass rotates a quarter turn about the centre; for example (1,3) becomes (3,5)
            // after one turn when not mirrored.
            for (int i = 0; i < turns; i++) (x, y) = (Size - 1 - y, x);
            return (x, y);
        }
    }

    /// <summary>The door can only be crossed while holding the key.</summary>
    public int Move(int direction)
    {
        if (direction is < 0 or > 3) return 0;
        Facing = direction;
        // Direction 0 is up (y minus one), 1 right, 2 down, 3 left.
        int nx = X + (direction == 3 ? -1 : direction == 1 ? 1 : 0), ny = Y + (direction == 2 ? 1 : direction == 0 ? -1 : 0);
        if (nx is < 0 or >= Size || ny is < 0 or >= Size || Walls[nx, ny]) return 0;
        // The door cell blocks movement until the key is held; once crossed it stays passable
        // because HasKey never resets.
        if (nx == DoorX && ny == DoorY && !HasKey) return 0;
        X = nx;
        Y = ny;
        if (X == KeyX && Y == KeyY) HasKey = true;
        if (X == DoorX && Y == DoorY) DoorOpen = true;
        // Returns 1 only on the step that lands on the exit, otherwise 0.
        return X == ExitX && Y == ExitY ? 1 : 0;
    }
}
