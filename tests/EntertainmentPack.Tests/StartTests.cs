using System.Linq;
using EntertainmentPack;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootLoadsTheSurvivorInstallsOnceAndTheBodyRejectsDamage()
    {
        var game = HostWorld.Game;
        var packs = ContentManager.allLoadedContentPacks;
        var body = packs.SelectMany(p => p.bodyPrefabs).Single(b => b.name == "EntertainmentPackBody");
        Assert.True(body.GetComponent<InvisibleAvatar>() && body.GetComponent<ArcadeActor>());
        Assert.Equal(4, packs.SelectMany(p => p.skillDefs).Count(s => s.activationState.stateType == typeof(CursorSkill)));
        Assert.Contains(packs.SelectMany(p => p.survivorDefs), s => s.cachedName == "EntertainmentPack");
        Assert.NotEqual(ItemIndex.None, ItemCatalog.FindItemIndex("EP_PaperClip"));
        Assert.Equal(15f, Plugin.GameSeconds);
        RoR2Application.RaiseLoad();
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ArcadeGUI>());
        // God mode (set in Start) is off for the hit, so that only the mod's hook can turn it away.
        var health = game.Actor.Body.healthComponent; float before = health.health; health.godMode = false;
        try { health.TakeDamage(new DamageInfo { damage = 50 }); } finally { health.godMode = true; }
        Assert.Equal(before, health.health);
    }
}
