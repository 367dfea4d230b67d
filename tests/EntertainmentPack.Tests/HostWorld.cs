using System;
using System.IO;
using EntertainmentPack;
using Host;
using RoR2;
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

    /// <summary>The player as a new run would have it (no progress, bank, items or drones; the run's first stages), on a new
    /// stage whose new body has reached the action menu: what other tests did to the shared world doesn't show.</summary>
    internal static ArcadeActor Fresh(uint money = 1_000_000)
    {
        var master = Game.Master;
        UnityEngine.Object.Destroy(master.GetComponent<ArcadeProgress>()); UnityEngine.Object.Destroy(master.GetComponent<ArcadeBank>());
        foreach (var item in ItemCatalog.allItems) master.inventory.RemoveItemPermanent(item, 999);
        foreach (var other in UnityEngine.Object.FindObjectsOfType<CharacterMaster>()) if (!other.GetComponent<PlayerCharacterMasterController>()) UnityEngine.Object.Destroy(other.gameObject);
        UnityEngine.Object.Destroy(Run.instance.gameObject); Game.Frames(1); new UnityEngine.GameObject("Run").AddComponent<Run>();
        Game.Run("stage"); Game.Run("wait 3.2"); master.money = money;
        Assert.Equal(ArcadePhase.Menu, Game.Actor.Phase); return Game.Actor;
    }
}
