/*
 * Builds a one-move falling-block puzzle from a seed and judges the player's drop. The constructor
 * picks a shape, a hidden rotation and a hidden column, fills the bottom rows of the board, then
 * carves a slot into them so that one drop completes a row. Drop decodes a move, and Landing
 * slides the rotated piece down from above the board until Fits fails. Evaluate then places the
 * piece on a copy of the grid and reports 1 if any row is full, otherwise -1.
 */
namespace EntertainmentPack;
using System;

/// <summary>Tetris as play: drop one piece so that it completes a row.</summary>
public readonly struct BlockCell { public readonly int X, Y; public BlockCell(int x, int y) { X = x; Y = y; } }

public sealed class BlockBoard
{
    public const int Width = 10, Height = 20;
    /// <summary>
    /// Indexed [x, y] with y = 0 at the top; rows grow downward, so the bottom row is Height - 1.
    /// </summary>
    public readonly bool[,] Filled = new bool[Width, Height];
    public readonly int Shape;
    public readonly int SolutionColumn;
    public readonly int SolutionRotation;

    /// <summary>
    /// Seven shapes of four cells each, given as offsets from the top-left of their bounding box,
    /// with y growing downward.
    /// </summary>
    private static readonly BlockCell[][] Shapes =
    {
        new[] { new BlockCell(0,0), new BlockCell(1,0), new BlockCell(2,0), new BlockCell(3,0) },
        new[] { new BlockCell(0,0), new BlockCell(1,0), new BlockCell(0,1), new BlockCell(1,1) },
        new[] { new BlockCell(0,0), new BlockCell(1,0), new BlockCell(2,0), new BlockCell(1,1) },
        new[] { new BlockCell(0,0), new BlockCell(0,1), new BlockCell(0,2), new BlockCell(1,2) },
        new[] { new BlockCell(1,0), new BlockCell(1,1), new BlockCell(0,2), new BlockCell(1,2) },
        new[] { new BlockCell(1,0), new BlockCell(2,0), new BlockCell(0,1), new BlockCell(1,1) },
        new[] { new BlockCell(0,0), new BlockCell(1,0), new BlockCell(1,1), new BlockCell(2,1) },
    };

    public BlockBoard(int seed)
    {
        var random = new Random(seed);
        Shape = random.Next(Shapes.Length);
        SolutionRotation = random.Next(4);
        var solution = Piece(SolutionRotation);
        int solutionWidth = 0, solutionHeight = 0;
        // Bounding box of the rotated piece. For example, the first shape unrotated is 4 wide and
        // 1 tall, so the column is drawn from 0 to 6.
        foreach (var cell in solution) { solutionWidth = Math.Max(solutionWidth, cell.X + 1); solutionHeight = Math.Max(solutionHeight, cell.Y + 1); }
        SolutionColumn = random.Next(Width - solutionWidth + 1);
        for (int x = 0; x < Width; x++)
            for (int y = Height - solutionHeight; y < Height; y++) Filled[x, y] = true;
        // For each piece cell, clear its column from the top of the filled band down to that cell,
        // so nothing blocks the piece on its way into the slot.
        foreach (var cell in solution)
            for (int y = Height - solutionHeight; y <= Height - solutionHeight + cell.Y; y++) Filled[SolutionColumn + cell.X, y] = false;
    }

    public static BlockCell[] Preview(int shape) => (BlockCell[])Shapes[shape % Shapes.Length].Clone();

    public BlockCell[] Piece(int rotation)
    {
        var cells = (BlockCell[])Shapes[Shape].Clone();
        // rotation & 3 maps any int, negatives included, to 0..3 quarter turns; each turn maps (x,
        // y) to (maxY - y, x), which keeps all offsets non-negative.
        for (int turns = 0; turns < (rotation & 3); turns++)
        {
            int maxY = 0;
            foreach (var cell in cells) maxY = Math.Max(maxY, cell.Y);
            for (int i = 0; i < cells.Length; i++) cells[i] = new BlockCell(maxY - cells[i].Y, cells[i].X);
        }
        return cells;
    }

    public bool Fits(BlockCell[] piece, int column, int row)
    {
        foreach (var cell in piece)
        {
            int x = column + cell.X, y = row + cell.Y;
            if (x < 0 || x >= Width || y >= Height || (y >= 0 && Filled[x, y])) return false;
        }
        return true;
    }

    /// <summary>Row where the piece comes to rest in this column; -5 when it cannot spawn.</summary>
    public int Landing(int column, int rotation)
    {
        var piece = Piece(rotation);
        // Spawning at -4 lets a piece up to four cells tall start wholly above the board, because
        // Fits accepts cells with negative y.
        int row = -4;
        if (!Fits(piece, column, row)) return -5;
        while (Fits(piece, column, row + 1)) row++;
        return row;
    }

    /// <summary>Code: rotation * 10 + column. Out-of-range codes are ignored.</summary>
    public int Drop(int code)
    {
        if (code is < 0 or >= 40) return 0;
        // For example, code 23 gives column 3 and rotation 2.
        int column = code % Width, rotation = code / Width, row = Landing(column, rotation);
        return Evaluate(column, rotation, row);
    }

    public int Evaluate(int column, int rotation, int row)
    {
        // A negative row means the piece could not spawn or rests partly above the board; both
        // count as a miss. Filled is cloned, so judging a drop never changes the board.
        if (row < 0 || !Fits(Piece(rotation), column, row)) return -1;
        var placed = (bool[,])Filled.Clone();
        foreach (var cell in Piece(rotation)) placed[column + cell.X, row + cell.Y] = true;
        for (int y = 0; y < Height; y++)
        {
            bool full = true;
            for (int x = 0; x < Width; x++) { full &= placed[x, y]; }
            if (full) return 1;
        }
        return -1;
    }
}
