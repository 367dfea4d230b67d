/*
 * Describes an arrow pointer as a seven-point polygon and classifies each pixel for drawing.
 * Inside uses an even-odd crossing test, and Pixel gives 2 when the point and its four neighbours
 * are all inside, or 1 when it is inside but some neighbour is not.
 */
namespace EntertainmentPack;

/// <summary>Arrow cursor polygon: 0 outside, 1 outline, 2 fill.</summary>
public static class DesktopCursor
{
    public const int Width = 24, Height = 30;
    private static readonly int[] X = { 1, 1, 7, 12, 16, 11, 21 };
    private static readonly int[] Y = { 1, 23, 17, 27, 25, 15, 15 };

    public static bool Inside(int x, int y)
    {
        bool inside = false;
        for (int point = 0, previous = X.Length - 1; point < X.Length; previous = point++)
            if ((Y[point] > y) != (Y[previous] > y) && x < (float)((X[previous] - X[point]) * (y - Y[point])) / (Y[previous] - Y[point]) + X[point]) inside = !inside;
        return inside;
    }

    public static int Pixel(int x, int y) => !Inside(x, y) ? 0 : Inside(x - 1, y) && Inside(x + 1, y) && Inside(x, y - 1) && Inside(x, y + 1) ? 2 : 1;
}
