/*
 * Simulates one wall on a 20 by 12 field. Two balls move in straight lines and reflect off the
 * edges as a pure function of elapsed time. The player places a single cut, and Advance scores it
 * once the wall finishes growing. The cut fails if a ball touched it while growing, if it
 * separates the balls, or if the side without balls is too small.
 */
namespace EntertainmentPack;

public sealed class JezzBoard
{
    public const int Width = 20, Height = 12;
    public readonly float[] StartX = new float[2], StartY = new float[2], VX = new float[2], VY = new float[2];
    /// <summary>Horizontal cuts are coded as 240..479.</summary>
    public int CutCode = -1;
    public float CutAt;
    public const float BuildSeconds = .9f;
    /// <summary>
    /// Latches true once any ball touches the growing wall and is never cleared afterwards.
    /// </summary>
    bool collision;

    public JezzBoard(int seed)
    {
        var r = new System.Random(seed);
        for (int i = 0; i < 2; i++)
        {
            StartX[i] = 8 + i * 4; StartY[i] = 4 + i * 4;
            VX[i] = (r.Next(2) == 0 ? -1 : 1) * .3f; VY[i] = (r.Next(2) == 0 ? -1 : 1) * .3f;
        }
    }
    static float Bounce(float value, float max)
    {
        // Folds a position into a triangle wave of period 2·max. For example, max 19.2 and value
        // 20 give 18.4.
        value %= max * 2; if (value < 0) value += max * 2; return value > max ? max * 2 - value : value;
    }
    /// <summary>Positions derive from elapsed time.</summary>
    public float X(int ball, float elapsed) => .4f + Bounce(StartX[ball] - .4f + VX[ball] * elapsed, 19.2f);
    public float Y(int ball, float elapsed) => .4f + Bounce(StartY[ball] - .4f + VY[ball] * elapsed, 11.2f);
    /// <summary>
    /// Codes 0..239 are vertical cuts. The cell is code mod 240, with column = cell mod 20 and row
    /// = cell / 20.
    /// </summary>
    public bool Horizontal => CutCode >= Width * Height;
    public int Column => CutCode % (Width * Height) % Width;
    public int Row => CutCode % (Width * Height) / Width;
    public float Progress(float elapsed) => System.Math.Max(0, System.Math.Min(1, (elapsed - CutAt) / BuildSeconds));

    public int Cut(int code, float elapsed)
    {
        if (CutCode >= 0 || code is < 0 or >= Width * Height * 2) return 0;
        int column = code % (Width * Height) % Width, row = code % (Width * Height) / Width;
        // Border cells are refused. Cut always returns 0, and only Advance reports the outcome.
        if (column == 0 || row == 0 || column == Width - 1 || row == Height - 1) return 0;
        CutCode = code;
        CutAt = elapsed;
        return 0;
    }

    public int Advance(float elapsed)
    {
        if (CutCode < 0) return 0;
        var progress = Progress(elapsed);
        for (int i = 0; i < 2; i++)
        {
            var moving = Horizontal ? X(i, elapsed) : Y(i, elapsed);
            var other = Horizontal ? Y(i, elapsed) : X(i, elapsed);
            var start = Horizontal ? Column : Row;
            var end = Horizontal ? Width : Height;
            var line = Horizontal ? Row : Column;
            // The wall grows both ways from the clicked cell toward 0 and the far edge, each end
            // padded by .3. A ball within .42 of the line inside that span counts as a collision.
            if (System.Math.Abs(other - line) < .42f && moving >= start * (1 - progress) - .3f && moving <= start + (end - start) * progress + .3f) collision = true;
        }
        if (progress < 1) return 0;
        float a = Horizontal ? Y(0, elapsed) : X(0, elapsed), b = Horizontal ? Y(1, elapsed) : X(1, elapsed);
        float cutLine = Horizontal ? Row : Column, max = Horizontal ? Height : Width;
        // This is the fraction on the side away from ball 0. A vertical cut at column 2 with ball
        // 0 at x 10 gives 2/20 = .1, below .145, so it fails; column 3 gives .15 and passes.
        float proportion = a > cutLine ? cutLine / max : (max - cutLine) / max;
        return collision || (a > cutLine) != (b > cutLine) || proportion < .145f ? -1 : 1;
    }
}
