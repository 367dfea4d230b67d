using System.Linq;
using System.Reflection;
using EntertainmentPack;
using RoR2;
using RoR2.Skills;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootLoadsTheSurvivorInstallsOnceAndReachesTheActionMenu()
    {
        var game = HostWorld.Game;
        // The catalogs are made from the loaded packs; the slots hold their families where the mod put them.
        var body = SurvivorCatalog.allSurvivorDefs.Single(s => s.cachedName == "EntertainmentPack").bodyPrefab;
        Assert.True(body.name == "EntertainmentPackBody" && body.GetComponent<InvisibleAvatar>() && body.GetComponent<ArcadeActor>());
        var family = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic);
        Assert.Equal(4, body.GetComponents<GenericSkill>().Count(s => family.GetValue(s) is SkillFamily f && f.variants[0].skillDef.activationState.stateType == typeof(CursorSkill)));
        Assert.Contains(ItemCatalog.allItems, i => ItemCatalog.GetItemDef(i).name == "EP_PaperClip");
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
