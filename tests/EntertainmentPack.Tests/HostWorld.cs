using System;
using System.IO;
using Host;
using Xunit;

// The engine and the game are process-wide, so the tests share one booted host and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

static class HostWorld
{
    static readonly Lazy<Game> game = new Lazy<Game>(() =>
    {
        string data = Path.Combine(Path.GetTempPath(), "ep-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(data, "BepInEx", "config"));
        File.WriteAllText(Path.Combine(data, "BepInEx", "config", EntertainmentPack.Plugin.Guid + ".cfg"), "[Prototype]\nMicrogameSeconds = 20\n");
        var booted = new Game(data, TextWriter.Null); booted.Boot(); return booted;
    });
    internal static Game Game => game.Value;
}
