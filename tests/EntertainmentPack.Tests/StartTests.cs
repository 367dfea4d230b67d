using System.Linq;
using EntertainmentPack;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootLoadsTheSurvivorInstallsOnceAndReachesTheActionMenu()
    {
        var game = HostWorld.Game;
        var packs = ContentManager.allLoadedContentPacks;
        var body = packs.SelectMany(p => p.bodyPrefabs).Single(b => b.name == "EntertainmentPackBody");
        Assert.True(body.GetComponent<InvisibleAvatar>() && body.GetComponent<ArcadeActor>());
        Assert.Equal(4, packs.SelectMany(p => p.skillDefs).Count(s => s.activationState.stateType == typeof(CursorSkill)));
        Assert.Contains(packs.SelectMany(p => p.survivorDefs), s => s.cachedName == "EntertainmentPack");
        Assert.Contains(packs.SelectMany(p => p.itemDefs), i => i.name == "EP_PaperClip");
        Assert.Equal(15f, Plugin.GameSeconds);
        RoR2Application.RaiseLoad();
        Assert.Single(UnityEngine.Object.FindObjectsOfType<ArcadeGUI>());
        var actor = game.Actor; float health = actor.Body.healthComponent.health;
        actor.Body.healthComponent.TakeDamage(new DamageInfo { damage = 50 });
        Assert.Equal(health, actor.Body.healthComponent.health);
        game.Run("stage"); game.Run("wait 3.2"); actor = game.Actor;
        Assert.Equal(ArcadePhase.Menu, actor.Phase);
        Assert.Equal(new[] { "ATTACK", "SUPPORT", "INTERACT", "E-SHOP\n" + actor.AttackWins + " / 5", "DEPLOY", "BROWSE" }, actor.OfferLabels);
        Assert.Equal(new[] { true, true, true, actor.AttackWins == 5, true, true }, actor.OfferEnabled);
    }
}
