/*
 * Exercises the host's deployed walker and the per-player network messages of ArcadeActor. Deploy
 * puts the host's actor into the Deployed phase with the camera tilted down and hands back the aim
 * ray, which OnAim and Forward turn into placement points and measured distances. The walker tests
 * drive input with "axis", "button" and "click" commands and move scene objects onto that ray. The
 * remote tests add a second player with its own NetworkClient, send TileClick, CursorControl and
 * FinanceMessage under the three ids, and check that only messages for the sender's own actor,
 * with a current revision, take effect.
 */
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
    /// <summary>
    /// Message ids the remote client sends clicks, cursor control and finance under; Finance is
    /// also the id the test registers to catch the server's save instruction.
    /// </summary>
    const short Click = 29123, Control = 29124, Finance = 29125;

    // Each test ends on a fresh stage, so the next one finds the host's player as it boots.

    /// <summary>A fresh stage; DEPLOY clicked on the menu; a clear way; the view turned (the game's mouse look) to
    /// look down ahead; the walker's aim ray (the scene camera's, as SendWalkerInput sends it).</summary>
    static ArcadeActor Deploy(Game g, out Ray aim)
    {
        // The click lands at a fixed screen point, so a change to the menu layout leaves the actor
        // in Menu and fails the phase assert below.
        HostWorld.Fresh(); g.Run("click 315 490"); g.Run("wait 1.5");
        // The stage's objects are moved aside, so that nothing stands in the walker's way, whichever way the camera faces.
        foreach (var thing in Object.FindObjectsOfType<PurchaseInteraction>()) thing.transform.position += new Vector3(0, 0, 300);
        // The look axis is held until the camera's forward drops below -0.3 in y (about 17 degrees
        // down), then released so the view stops turning before the ray is captured.
        var cam = g.Rig.sceneCam.transform; g.Run("axis 3 -1"); while (cam.forward.y > -.3f) g.Frames(1);
        g.Run("axis 3 0"); aim = new Ray(cam.position, cam.forward);
        Assert.Equal(ArcadePhase.Deployed, g.Actor.Phase); Assert.True(g.Actor.Deployed);
        return g.Actor;
    }

    /// <summary>The point of the aim ray at the height.</summary>
    static Vector3 OnAim(Ray aim, float height) => aim.origin + aim.direction * ((aim.origin.y - height) / -aim.direction.y);

    /// <summary>
    /// Distance gained along the aim's flat ground direction; e.g. aim (0,-0.5,0.87) flattens to
    /// (0,0,1), so from (0,0,0) to (1,0,3) gives 3.
    /// </summary>
    static float Forward(Ray aim, Vector3 from, Vector3 to) => Vector3.Dot(to - from, new Vector3(aim.direction.x, 0, aim.direction.z).normalized);

    [Fact]
    public void DeployedWalkerMovesSprintsJumpsUsesObjectsAttacksAndRecalls()
    {
        var g = HostWorld.Game; var a = Deploy(g, out var aim);
        // Half a second of walking first, so the timed second starts at full speed rather than
        // from standing.
        g.Run("axis 1 1"); g.Run("wait 0.5"); Vector3 start = a.transform.position;
        g.Run("wait 1"); Vector3 walked = a.transform.position;
        g.Run("button 18"); g.Run("wait 1"); Vector3 sprinted = a.transform.position;
        g.Run("axis 1 0"); g.Run("wait 0.2");
        // Heights are zeroed so only ground travel counts: one second must cover 6 to 7.5 m, and
        // sprinting (button 18) 1.35 to 1.6 times that.
        float walk = ((walked - start) with { y = 0 }).magnitude, sprint = ((sprinted - walked) with { y = 0 }).magnitude;
        Assert.InRange(walk, 6f, 7.5f); Assert.InRange(sprint / walk, 1.35f, 1.6f);
        float ground = a.transform.position.y;
        // Button 4 jumps; 0.3 s later the walker is over 2 m up, and after 4 s it is back at the
        // same height to two decimals and grounded.
        g.Run("button 4"); g.Run("wait 0.3"); Assert.True(a.transform.position.y > ground + 2f);
        g.Run("wait 4"); Assert.Equal(ground, a.transform.position.y, 2); Assert.True(a.DeployGrounded);
        // Interact: the pickup lying two metres ahead of the walker (not near the camera) is taken.
        var hoof = RoR2Content.Items.Hoof.itemIndex; int hooves = g.Master.inventory.GetItemCountPermanent(hoof);
        // The pickup is set on the ground 2 m ahead along the flat aim direction, well away from
        // the camera, before button 5 interacts.
        Object.FindObjectOfType<GenericPickupController>().transform.position = new Vector3(a.transform.position.x, 0, a.transform.position.z) + (aim.direction with { y = 0 }).normalized * 2f;
        g.Run("button 5"); g.Run("wait 0.3");
        Assert.Equal(hooves + 1, g.Master.inventory.GetItemCountPermanent(hoof));
        // Attack on an aimed chest opens it; the walker stays deployed.
        var chest = Object.FindObjectsOfType<PurchaseInteraction>().First(p => p.name == "Chest1");
        // The ray is rebuilt from the camera's current position, which moved with the walker,
        // keeping the old direction; the chest goes where it crosses height 0.2, set down to y 0.
        chest.transform.position = OnAim(aim = new Ray(g.Rig.sceneCam.transform.position, aim.direction), 0.2f) with { y = 0 };
        // With 500 money, button 7 on the chest must spend exactly its cost and leave the walker
        // deployed.
        g.Master.money = 500; g.Run("button 7"); g.Run("wait 0.3");
        Assert.Equal(500u - (uint)chest.cost, g.Master.money); Assert.False(chest.available); Assert.Equal(ArcadePhase.Deployed, a.Phase);
        // The opened chest is sent far behind so later aims cannot strike it; button 10 then
        // recalls to the menu.
        chest.transform.position = new Vector3(0, 0, -300);
        g.Run("button 10"); g.Run("wait 0.3");
        Assert.Equal(ArcadePhase.Menu, a.Phase); Assert.False(a.Deployed);
        // Deployed again, an attack on the aimed enemy pans to it and plays a microgame on it.
        g.Run("click 315 490"); g.Run("wait 0.3"); aim = new Ray(g.Rig.sceneCam.transform.position, g.Rig.sceneCam.transform.forward);
        var enemy = CharacterBody.readOnlyInstancesList.First(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
        // The enemy is placed on the fresh aim ray at height 0.5, so button 7 selects it and pans.
        enemy.transform.position = OnAim(aim, 0.5f);
        g.Run("button 7"); g.Run("wait 0.1");
        Assert.Equal(ArcadePhase.Pan, a.Phase); Assert.Same(enemy, a.Target);
        g.Run("wait 4"); Assert.Equal(ArcadePhase.Playing, a.Phase); Assert.Same(enemy, a.Target); Assert.True(a.Deployed);
        g.Run("stage");
    }

    [Fact]
    public void AnOpenMenuHaltsTheWalkerAndAttacksFromAfarOrAtNothingDoNothing()
    {
        var g = HostWorld.Game; var a = Deploy(g, out var aim);
        // A live PauseScreenController stands for an open menu; while it exists, held movement,
        // jump (4) and recall (10) leave the position and phase exactly unchanged.
        var pause = new GameObject("Pause").AddComponent<RoR2.UI.PauseScreenController>();
        g.Run("axis 1 1"); Vector3 at = a.transform.position;
        g.Run("wait 0.5"); g.Run("button 4"); g.Run("button 10"); g.Run("wait 0.2");
        Assert.Equal(at, a.transform.position); Assert.Equal(ArcadePhase.Deployed, a.Phase);
        Object.Destroy(pause.gameObject); g.Run("wait 0.5"); g.Run("axis 1 0");
        // Once the pause object is gone, the still-held axis must carry the walker over 2 m
        // forward in half a second.
        Assert.True(Forward(aim, at, a.transform.position) > 2f);
        var enemy = CharacterBody.readOnlyInstancesList.First(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
        enemy.transform.position = a.transform.position + (aim.direction with { y = 0 }).normalized * 10f;
        Vector3 eye = a.transform.position + Vector3.up * 0.5f, toEnemy = (enemy.transform.position + Vector3.up * 0.5f - eye).normalized;
        // The enemy is 10 m ahead; a ray aimed at it but starting 40 m behind the eye, then one
        // pointing straight up, must both leave the walker deployed.
        ArcadeNetwork.Control(a, new CursorControl { Origin = eye - toEnemy * 40f, Direction = toEnemy, Attack = true });
        g.Run("wait 0.3"); ArcadeNetwork.Control(a, new CursorControl { Origin = eye, Direction = Vector3.up, Attack = true });
        g.Run("wait 0.3"); Assert.Equal(ArcadePhase.Deployed, a.Phase);
        // From the eye the same attack pans at once, with no wait, so Control applies its result
        // synchronously.
        ArcadeNetwork.Control(a, new CursorControl { Origin = eye, Direction = toEnemy, Attack = true });
        Assert.Equal(ArcadePhase.Pan, a.Phase); Assert.Same(enemy, a.Target);
        g.Run("stage");
    }

    /// <summary>A remote MICRO-GAMER player, added the way the host adds the Ally; its actor reaches the menu.</summary>
    static ArcadeActor AddRemote(Game g, out NetworkClient client)
    {
        g.Run("stage");
        var body = SurvivorCatalog.allSurvivorDefs.First(s => s.cachedName == "EntertainmentPack").bodyPrefab;
        // AddRemotePlayer yields the connection's client, and AddPlayer spawns the survivor body
        // for that user 3 m to the side.
        var master = Run.instance.AddPlayer(((NetworkManagerSystem)NetworkManager.singleton).AddRemotePlayer("Remote", out client), body, new Vector3(-3, 0, 0));
        // 2000 money is the baseline that the finance asserts in both remote tests count from.
        g.Run("wait 3.2"); master.money = 2000;
        Assert.Equal(ArcadePhase.Menu, master.GetBody().GetComponent<ArcadeActor>().Phase);
        return master.GetBody().GetComponent<ArcadeActor>();
    }

    static void RemoveRemote(Game g, ArcadeActor remote)
    {
        var master = remote.Body.master; var user = master.GetComponent<PlayerCharacterMasterController>().networkUser;
        // Actor, master and network user are destroyed and a frame passes, so the next stage
        // starts with only the host's players.
        Object.Destroy(remote.gameObject); Object.Destroy(master.gameObject); Object.Destroy(user.gameObject); g.Frames(1); g.Run("stage");
    }

    /// <summary>
    /// Stamped with the actor's current net id, round and finance revision; the stale case lowers
    /// Revision by one from this.
    /// </summary>
    static FinanceMessage Money(ArcadeActor actor, BankTransfer transfer, uint amount) => new() { BodyId = actor.netId, Round = actor.Round, Revision = actor.FinanceRevision, Operation = (byte)transfer, Amount = amount };

    [Fact]
    public void RemotePlayersMessagesActOnItsActorAndItsClientSavesTheOffshoreBank()
    {
        var g = HostWorld.Game; var remote = AddRemote(g, out var client); var wallet = remote.Body.master;
        try
        {
            FinanceMessage saved = null;
            // The handler keeps the last finance message the server sends this client.
            client.RegisterHandler(Finance, m => saved = m.ReadMessage<FinanceMessage>());
            // Tile -105 moves only the remote actor to Browser; the host's actor stays on its
            // menu.
            client.Send(Click, new TileClick { BodyId = remote.netId, Round = remote.Round, Tile = -105 });
            Assert.Equal(ArcadePhase.Browser, remote.Phase); Assert.Equal(ArcadePhase.Menu, g.Actor.Phase);
            bool exploring = remote.Exploring;
            client.Send(Control, new CursorControl { BodyId = remote.netId, Direction = Vector3.forward, ToggleExplore = true });
            Assert.NotEqual(exploring, remote.Exploring);
            // The client's answer to the bank load, then a wallet move and an off-shore transfer.
            client.Send(Finance, new FinanceMessage { BodyId = remote.netId, Operation = 200, Success = true, Amount = 40 });
            Assert.True(remote.OffshoreReady); Assert.Equal(40u, remote.Offshore);
            client.Send(Finance, Money(remote, BankTransfer.WalletToDebit, 100));
            Assert.Equal(1900u, wallet.money); Assert.Equal(100u, remote.Debit);
            // Ten off-shore units take 1000 from the wallet (1900 to 900) and leave the transfer
            // pending instead of applying it.
            client.Send(Finance, Money(remote, BankTransfer.WalletToOffshore, 10));
            Assert.Equal(900u, wallet.money); Assert.True(remote.BankPending);
            g.Run("wait 0.1");
            // The server's save instruction reaches the owning client; its answer commits the transfer.
            Assert.NotNull(saved); Assert.Equal(201, saved.Operation); Assert.Equal(remote.netId, saved.BodyId); Assert.Equal((40u, 50u), (saved.Before, saved.Amount));
            // Operation 202 echoing that transaction commits it: off-shore becomes 50 and the
            // pending flag clears.
            client.Send(Finance, new FinanceMessage { BodyId = remote.netId, Operation = 202, Transaction = saved.Transaction });
            Assert.Equal(50u, remote.Offshore); Assert.False(remote.BankPending); Assert.Equal("TRANSFER COMPLETE", remote.BankStatus);
            // The state the server sends is the state a client copy shows.
            var writer = new NetworkWriter(); remote.OnSerialize(writer, true); byte[] sent = writer.ToArray();
            var copy = Object.Instantiate(SurvivorCatalog.allSurvivorDefs.First(s => s.cachedName == "EntertainmentPack").bodyPrefab).GetComponent<ArcadeActor>();
            copy.OnDeserialize(new NetworkReader(sent), true);
            var again = new NetworkWriter(); copy.OnSerialize(again, true); Object.Destroy(copy.gameObject);
            Assert.Equal(sent, again.ToArray());
            Assert.Equal((ArcadePhase.Browser, 100u, 50u, remote.Round, remote.Exploring), (copy.Phase, copy.Debit, copy.Offshore, copy.Round, copy.Exploring));
        }
        finally { RemoveRemote(g, remote); }
    }

    [Fact]
    public void MessagesForAnotherPlayersActorAndStaleOrReplayedFinanceAreRefused()
    {
        var g = HostWorld.Game; var remote = AddRemote(g, out var client); var host = g.Actor; var wallet = remote.Body.master;
        try
        {
            // Both actors are put in Browser first, so an accepted -11 from the wrong connection
            // would show as a phase change.
            client.Send(Click, new TileClick { BodyId = remote.netId, Round = remote.Round, Tile = -105 }); ArcadeNetwork.Send(host, -105);
            // The bank load with no Amount readies off-shore at 0, so the refused transfers below
            // are refused for ownership, not readiness.
            client.Send(Finance, new FinanceMessage { BodyId = remote.netId, Operation = 200, Success = true });
            // The Ally's connection can't click, steer or spend for the remote player, nor the remote client for the host's player.
            g.AllyClient.Send(Click, new TileClick { BodyId = remote.netId, Round = remote.Round, Tile = -11 });
            client.Send(Click, new TileClick { BodyId = host.netId, Round = host.Round, Tile = -11 });
            g.AllyClient.Send(Control, new CursorControl { BodyId = remote.netId, Direction = Vector3.forward, ToggleExplore = true });
            g.AllyClient.Send(Finance, Money(remote, BankTransfer.WalletToDebit, 100));
            client.Send(Finance, Money(host, BankTransfer.WalletToDebit, 100));
            // No cross-player message changed anything: both still in Browser, explore off, wallet
            // 2000, debit 0.
            Assert.Equal((ArcadePhase.Browser, ArcadePhase.Browser, false, 2000u, 0u), (remote.Phase, host.Phase, remote.Exploring, wallet.money, remote.Debit));
            // A stale revision and a second bank load change nothing.
            var stale = Money(remote, BankTransfer.WalletToDebit, 100); stale.Revision--;
            client.Send(Finance, stale);
            // A second load, even with a large amount, is ignored: off-shore stays 0.
            client.Send(Finance, new FinanceMessage { BodyId = remote.netId, Operation = 200, Success = true, Amount = 1000000 });
            Assert.Equal((2000u, 0u, 0u), (wallet.money, remote.Debit, remote.Offshore));
        }
        finally { RemoveRemote(g, remote); }
    }
}
