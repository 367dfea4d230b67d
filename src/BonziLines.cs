/*
 * Holds a fixed table of eight voice lines, each pairing an audio resource name with the text
 * shown for it. BonziVoice loads "EntertainmentPack.Audio.<Resource>.wav" from the assembly for an
 * entry and picks entries by index through Count and At.
 */
namespace EntertainmentPack
{
    public static class BonziLines
    {
        public readonly struct Line
        {
            public readonly string Resource, Text;
            public Line(string resource, string text) { Resource = resource; Text = text; }
        }
        private static readonly Line[] lines = {
            new Line("bonzi-expand", "Expand Dong!"),
            new Line("bonzi-soluswing", "The Collective, mutated by that anomalous planet, had birthed a monster. A monster that didn't want to be temporary."),
            new Line("bonzi-mythrix", "They knew to stay away from the wells. but they were just kids. And they just wanted to know."),
            new Line("bonzi-voidling", "We almost got rid of it. . ."),
            new Line("bonzi-taxijoke", "Who earns a living by driving his customers away? A taxi driver!"),
            new Line("bonzi-cowjoke", "What do you call a cow that can't give milk? An udder failure."),
            new Line("bonzi-dontforget", "Don't forget about me!"),
            new Line("bonzi-hello", "Well, hello there! I don't believe we have been properly introduced.")
        };
        public static int Count { get { return lines.Length; } }
        /// <summary>
        /// The index must be 0 to Count - 1, since the array access throws outside that range.
        /// </summary>
        public static Line At(int index) { return lines[index]; }
    }
}
