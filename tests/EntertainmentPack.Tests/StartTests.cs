using System.Linq;
using System.Reflection;
using EntertainmentPack;
using RoR2;
using RoR2.Skills;
using Xunit;

public class StartTests
{
    [Fact]
    public void BootLoadsTheSurvivorInstallsOnceAndTheBodyRejectsDamage()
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
        // God mode (set in Start) is off for the hit, so that only the mod's hook can turn it away.
        var health = game.Actor.Body.healthComponent; float before = health.health; health.godMode = false;
        try { health.TakeDamage(new DamageInfo { damage = 50 }); } finally { health.godMode = true; }
        Assert.Equal(before, health.health);
    }
}
