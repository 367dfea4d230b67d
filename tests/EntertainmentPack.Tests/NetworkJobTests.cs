using System.Linq;
using EntertainmentPack;
using Host;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class NetworkJobTests
{
    const short Click = 29123, Control = 29124, Finance = 29125;

    /// <summary>A fresh stage; DEPLOY clicked on the menu; the walker's aim ray (the scene camera's, as SendWalkerInput sends it).</summary>
    static ArcadeActor Deploy(Game g, out Ray aim)
    {
        g.Run("stage"); g.Run("wait 3.2"); g.Run("click 315 490"); g.Run("wait 0.3");
        var cam = g.Rig.sceneCam.transform; aim = new Ray(cam.position, cam.forward);
        Assert.Equal(ArcadePhase.Deployed, g.Actor.Phase); Assert.True(g.Actor.Deployed);
        return g.Actor;
    }

    /// <summary>The point of the aim ray at the height.</summary>
    static Vector3 OnAim(Ray aim, float height) => aim.GetPoint((aim.origin.y - height) / -aim.direction.y);

    static float Forward(Ray aim, Vector3 from, Vector3 to) => Vector3.Dot(to - from, new Vector3(aim.direction.x, 0, aim.direction.z).normalized);

    [Fact]
    public void DeployedWalkerMovesSprintsJumpsUsesObjectsAttacksAndRecalls()
    {
        var g = HostWorld.Game; var a = Deploy(g, out var aim);
        Vector3 start = a.transform.position;
        g.Run("axis 1 1"); g.Run("wait 1"); Vector3 walked = a.transform.position;
        g.Run("button 18"); g.Run("wait 1"); Vector3 sprinted = a.transform.position;
        g.Run("axis 1 0"); g.Run("wait 0.2");
        float walk = Forward(aim, start, walked), sprint = Forward(aim, walked, sprinted);
        Assert.InRange(walk, 6f, 7.5f); Assert.InRange(sprint / walk, 1.35f, 1.6f);
        float ground = a.transform.position.y;
        g.Run("button 4"); g.Run("wait 0.3"); Assert.True(a.transform.position.y > ground + 2f);
        g.Run("wait 4"); Assert.Equal(ground, a.transform.position.y, 2); Assert.True(a.DeployGrounded);
        // Interact: the pickup lying two metres ahead of the walker (not near the camera) is taken.
        var hoof = RoR2Content.Items.Hoof.itemIndex; int hooves = g.Master.inventory.GetItemCountPermanent(hoof);
        Object.FindObjectOfType<GenericPickupController>().transform.position = new Vector3(a.transform.position.x, 0, a.transform.position.z) + (aim.direction with { y = 0 }).normalized * 2f;
        g.Run("button 5"); g.Run("wait 0.3");
        Assert.Equal(hooves + 1, g.Master.inventory.GetItemCountPermanent(hoof));
        // Attack on an aimed chest opens it; the walker stays deployed.
        var chest = Object.FindObjectsOfType<PurchaseInteraction>().First(p => p.name == "Chest1");
        chest.transform.position = OnAim(aim = new Ray(g.Rig.sceneCam.transform.position, aim.direction), 0.2f) with { y = 0 };
        g.Master.money = 500; g.Run("button 7"); g.Run("wait 0.3");
        Assert.Equal(500u - (uint)chest.cost, g.Master.money); Assert.False(chest.available); Assert.Equal(ArcadePhase.Deployed, a.Phase);
        chest.transform.position = new Vector3(0, 0, -300);
        g.Run("button 10"); g.Run("wait 0.3");
        Assert.Equal(ArcadePhase.Menu, a.Phase); Assert.False(a.Deployed);
        // Deployed again, an attack on the aimed enemy pans to it and plays a microgame on it.
        g.Run("click 315 490"); g.Run("wait 0.3"); aim = new Ray(g.Rig.sceneCam.transform.position, g.Rig.sceneCam.transform.forward);
        var enemy = CharacterBody.readOnlyInstancesList.First(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
        enemy.transform.position = OnAim(aim, 0.5f);
        g.Run("button 7"); g.Run("wait 0.1");
        Assert.Equal(ArcadePhase.Pan, a.Phase); Assert.Same(enemy, a.Target);
        g.Run("wait 4"); Assert.Equal(ArcadePhase.Playing, a.Phase); Assert.Same(enemy, a.Target); Assert.True(a.Deployed);
    }
}
