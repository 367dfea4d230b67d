/*
 * Keeps the list of microgame kinds that get dealt, and supplies each kind's input mode, control
 * hint, command word and title. Each lookup first asks AuthoredCatalog for an authored game with
 * the kind's byte value and uses its data; built-in kinds fall back to fixed switches. Some kinds,
 * such as JezzBall and FreeCell, have text here without being in Active.
 */
namespace EntertainmentPack;

public static class Microgames
{
    /// <summary>Kinds that are dealt; authored microgames are appended.</summary>
    public static MicrogameKind[] Active =
    {
        MicrogameKind.Taipei, MicrogameKind.Tetris, MicrogameKind.Tut, MicrogameKind.TetraVex, MicrogameKind.SkiFree,
        MicrogameKind.PipeDream, MicrogameKind.Rodent, MicrogameKind.Minesweeper, MicrogameKind.Chips, MicrogameKind.Golf,
        MicrogameKind.Blackjack, MicrogameKind.Pinball, MicrogameKind.StartMenu, MicrogameKind.Paint,
    };

    /// <summary>
    /// Builds a new array rather than growing the old one, so any reference to the previous Active
    /// array keeps the earlier list.
    /// </summary>
    internal static void AddAuthored(MicrogameKind[] kinds)
    {
        var combined = new System.Collections.Generic.List<MicrogameKind>(Active);
        combined.AddRange(kinds);
        Active = combined.ToArray();
    }
    public static bool UsesMovementKeys(MicrogameKind kind)
    {
        var game = AuthoredCatalog.Game((byte)kind);
        // An authored game uses movement keys only when its mode is "move" or "survive"; any other
        // mode means cursor play.
        if (game != null) return game.mode is "move" or "survive";
        return kind is MicrogameKind.Tetris or MicrogameKind.SkiFree or MicrogameKind.Rodent or MicrogameKind.Chips or MicrogameKind.Pinball;
    }

    public static string Controls(MicrogameKind kind)
    {
        var game = AuthoredCatalog.Game((byte)kind);
        if (game != null) return game.mode is "move" or "survive" ? "WASD" : "Cursor";
        // Built-in kinds without an entry here, Taipei among them, get "Cursor".
        return kind switch
        {
            MicrogameKind.Tetris => "A/D move · S drop · W hard drop · Q/E rotate",
            MicrogameKind.Rodent => "WASD move · Q/E left/right",
            MicrogameKind.Chips => "WASD move · Q/E left/right",
            MicrogameKind.Pinball => "Tap A/D or Q/E flippers · Cursor flippers",
            MicrogameKind.JezzBall => "Cursor cut · Right-click rotates",
            MicrogameKind.SkiFree => "A/D or Q/E steer · Cursor lanes",
            _ => "Cursor",
        };
    }

    /// <summary>
    /// If an authored game exists but has no command, the built-in word is used; unlisted kinds get
    /// "MATCH!".
    /// </summary>
    public static string Command(MicrogameKind kind) => AuthoredCatalog.Game((byte)kind)?.command ?? kind switch
    {
        MicrogameKind.Pinball => "BOUNCE!", MicrogameKind.StartMenu => "LAUNCH!", MicrogameKind.Paint => "BUCKET!",
        MicrogameKind.Chips => "ESCAPE!", MicrogameKind.JezzBall => "SPLIT!", MicrogameKind.FreeCell => "FREE!",
        MicrogameKind.Golf => "CHAIN!", MicrogameKind.Blackjack => "BEAT!", MicrogameKind.SkiFree => "DODGE!",
        MicrogameKind.PipeDream => "CONNECT!", MicrogameKind.Rodent => "TRAP!", MicrogameKind.Minesweeper => "SWEEP!",
        MicrogameKind.Tetris => "CLEAR!", MicrogameKind.Tut => "THIRTEEN!", MicrogameKind.TetraVex => "FIT!", _ => "MATCH!"
    };

    /// <summary>Display title of each microgame.</summary>
    public static string Title(MicrogameKind kind) => AuthoredCatalog.Game((byte)kind)?.title ?? kind switch
    {
        MicrogameKind.Pinball => "3D Pinball: Space Cadet",
        MicrogameKind.StartMenu => "Windows 98",
        MicrogameKind.Paint => "Paint",
        MicrogameKind.Chips => "Chip's Challenge",
        MicrogameKind.JezzBall => "JezzBall",
        MicrogameKind.FreeCell => "FreeCell",
        MicrogameKind.Golf => "Golf",
        MicrogameKind.Blackjack => "Dr. Black Jack",
        MicrogameKind.SkiFree => "SkiFree",
        MicrogameKind.PipeDream => "Pipe Dream",
        MicrogameKind.Rodent => "Rodent's Revenge",
        MicrogameKind.Minesweeper => "Minesweeper",
        MicrogameKind.Tetris => "Tetris",
        MicrogameKind.Tut => "Tut's Tomb",
        MicrogameKind.TetraVex => "TetraVex",
        _ => "Taipei",
    };
}
