/*
 * Drives one shared host game through its text commands (stage, wait, click, key, hold, release,
 * button) and checks how the mod presents its invisible MICRO-GAMER body. It covers when the
 * action menu opens and which options it enables, exploring with world clicks, fast-forward, the
 * lobby display, the camera, HUD and cursor, and how monsters, healing and searches treat the
 * body. Every test reads state from the one Game held by HostWorld. A test that changes a lasting
 * setting, such as fast-forward, puts it back in a finally block. Clicks are given in a 960 by 540
 * canvas space, and ClickAt turns a world point into that space so a test can click an object it
 * has placed.
 */
using System.Globalization;
using System.Linq;
using EntertainmentPack;
using RoR2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// J3, J19, J20, J25, J27, J28: the menu, explore, fast-forward, lobby display, camera/HUD/cursor and world presence.
public class PresenceJobTests
{
    /// <summary>
    /// Every test shares this one host game, and a new stage gives it a new actor, so tests read
    /// Game.Actor again after a "stage" command.
    /// </summary>
    static Host.Game Game => HostWorld.Game;

    /// <summary>A fresh stage whose new MICRO-GAMER body has reached the action menu.</summary>
    static ArcadeActor AtMenu() => HostWorld.Fresh();

    /// <summary>Clicks the canvas point under which the scene camera sees a world point.</summary>
    static void ClickAt(Vector3 world)
    {
        // Unity screen points are in pixels, with their origin at the bottom-left of the screen.
        Vector3 p = Game.Rig.sceneCam.WorldToScreenPoint(world);
        // The 960x540 canvas is scaled evenly to fit the screen and centred, leaving bars on the
        // longer side; for a 1920x1200 screen the scale is min(2, 2.22) = 2, left is 0 and top is
        // (1200 - 1080) / 2 = 60.
        float scale = Mathf.Min(Screen.width / 960f, Screen.height / 540f), left = (Screen.width - 960f * scale) * .5f, top = (Screen.height - 540f * scale) * .5f;
        // The y value is flipped because the canvas counts from the top: in the example above,
        // screen point (960, 600) becomes canvas (480, 270). Invariant culture keeps "." as the
        // decimal mark so the command parses the same in any locale.
        Game.Run(string.Format(CultureInfo.InvariantCulture, "click {0} {1}", (p.x - left) / scale, (Screen.height - p.y - top) / scale));
    }

    /// <summary>
    /// Builds a minimal chest: the BoxCollider gives a world click something to hit, and the 25
    /// cost makes a purchase show as a fall in money.
    /// </summary>
    static GameObject Chest(string name, Vector3 at)
    {
        var chest = new GameObject(name); chest.transform.position = at; chest.AddComponent<BoxCollider>();
        chest.AddComponent<PurchaseInteraction>().cost = 25; chest.AddComponent<ChestBehavior>(); return chest;
    }

    /// <summary>
    /// After a new stage the actor stays in Ready with no offers for between 2.8 and 3.2 s, then
    /// opens the menu; ATTACK is on only while monsters live, and a disabled option is refused both
    /// as a click and as a tile.
    /// </summary>
    [Fact]
    public void MenuOptionsFollowTheWorldAndADisabledOptionIsIgnored()
    {
        Game.Run("stage");
        var actor = Game.Actor;
        Assert.Equal((ArcadePhase.Ready, 0), (actor.Phase, actor.OfferLabels.Length));
        Game.Run("wait 2.8"); Assert.Equal(ArcadePhase.Ready, actor.Phase);
        Game.Run("wait 0.4"); Assert.Equal(ArcadePhase.Menu, actor.Phase);
        // With monsters still alive, the first option (ATTACK) is enabled.
        Assert.True(actor.OfferEnabled[0]);
        // Every monster takes a million damage, so none is left to attack.
        foreach (var enemy in CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex == TeamIndex.Monster).ToList())
            enemy.healthComponent.TakeDamage(new DamageInfo { damage = 1e6f });
        Game.Run("wait 0.6");
        // The E-SHOP label carries the current attack-win count out of 5 on its second line.
        Assert.Equal(new[] { "ATTACK", "SUPPORT", "INTERACT", "E-SHOP\n" + actor.AttackWins + " / 5", "DEPLOY", "BROWSE" }, actor.OfferLabels);
        // The E-SHOP entry (index 3) is left out because whether it is enabled depends on the win
        // count; ATTACK is now off.
        Assert.Equal(new[] { false, true, true, true, true }, actor.OfferEnabled.Where((_, i) => i != 3));
        uint round = actor.Round;
        // A click on the menu and tile -100, which the world tests' Pick helper sends for the
        // first offer, are both refused: phase, page and round stay as they were.
        Game.Run("click 315 386");
        ArcadeNetwork.Send(actor, -100);
        Assert.Equal((ArcadePhase.Menu, ActionPage.Main, round), (actor.Phase, actor.MenuPage, actor.Round));
        Game.Run("click 315 438");
        Assert.Equal(ActionPage.Interact, actor.MenuPage);
        // On the Interact page all five options are enabled in this world.
        Assert.Equal(new[] { true, true, true, true, true }, actor.OfferEnabled);
    }

    /// <summary>
    /// With 300 money, F2 switches to exploring, where holding W walks the body and a click uses a
    /// chest placed 40 m from the camera but not one placed 75 m away.
    /// </summary>
    [Fact]
    public void ExploreClickUsesAnObjectWithin60MetresOnly()
    {
        HostWorld.Fresh(300); Game.Run("stage");
        Game.Run("wait 1"); Game.Run("key F2"); Game.Run("wait 2.5");
        var actor = Game.Actor;
        // Exploring puts the arcade in its Waiting phase.
        Assert.True(actor.Exploring); Assert.Equal(ArcadePhase.Waiting, actor.Phase);
        Vector3 start = actor.transform.position;
        Game.Run("hold W"); Game.Run("wait 0.4"); Game.Run("release W"); Game.Run("wait 1.5");
        // 0.4 s of W, plus time to settle, moves the body between 8 and 12 metres.
        Assert.InRange((actor.transform.position - start).magnitude, 8f, 12f);
        Transform cam = Game.Rig.sceneCam.transform;
        // Placed 75 m from the camera along the direction halfway between its forward axis and
        // world up.
        var far = Chest("FarChest", cam.position + (cam.forward + Vector3.up).normalized * 75f);
        Game.Run("wait 0.5"); ClickAt(far.transform.position); Game.Run("wait 0.5");
        // The refused click leaves the 300 money untouched and the chest still purchasable.
        Assert.Equal(300u, Game.Master.money);
        Assert.True(far.GetComponent<PurchaseInteraction>().available);
        // Same direction, but only 40 m away.
        var chest = Chest("NearChest", cam.position + (cam.forward + Vector3.up).normalized * 40f);
        // Sums the permanent counts of the items in acquisition order, so a chest's drop raises
        // the total by one.
        int Items() => Game.Master.inventory.itemAcquisitionOrder.Sum(i => Game.Master.inventory.GetItemCountPermanent(i));
        int items = Items();
        ClickAt(chest.transform.position); Game.Run("wait 0.5");
        // Money falls by the chest's 25 cost: 300 becomes 275.
        Assert.Equal(300u - (uint)chest.GetComponent<PurchaseInteraction>().cost, Game.Master.money);
        Assert.Equal(items + 1, Items());
        // A second F2 returns to the menu; a third enters exploring again at once, with no wait.
        Game.Run("key F2"); Game.Run("wait 0.5");
        Assert.False(actor.Exploring); Assert.Equal(ArcadePhase.Menu, actor.Phase);
        Game.Run("key F2"); Assert.Equal((true, ArcadePhase.Waiting), (actor.Exploring, actor.Phase));
    }

    /// <summary>
    /// Fast-forward cuts the waits between phases to a quarter but not the microgame itself, and it
    /// stays on across a new stage.
    /// </summary>
    [Fact]
    public void FastForwardQuartersTransitionsOnlyAndStaysWithTheMaster()
    {
        // Turns off any fast-forward left on by an earlier test; tile -41 switches it.
        if (Game.Actor.FastForward) ArcadeNetwork.Send(Game.Actor, -41);
        Game.Run("stage"); Game.Run("wait 0.5");
        var actor = Game.Actor;
        try
        {
            // A click stamped with a round later than the actor's current one is ignored, so
            // fast-forward stays off.
            actor.AcceptClick(actor.Round + 1, -41);
            Assert.False(actor.FastForward);
            float before = actor.Remaining;
            Game.Run("click 330 35");
            Assert.True(actor.FastForward);
            // The current wait is cut to a quarter at once; the 0.05 s slack covers time that
            // passes after the click.
            Assert.InRange(actor.Remaining, before / 4 - .05f, before / 4);
            Game.Run("stage");
            actor = Game.Actor;
            Assert.True(actor.FastForward);
            // On the new stage, with fast-forward still on, the wait before the menu starts
            // between 0.65 and 0.75 s, so 0.8 s reaches the menu.
            Assert.InRange(actor.Remaining, .65f, .75f);
            Game.Run("wait 0.8");
            Assert.Equal(ArcadePhase.Menu, actor.Phase);
            Game.Run("click 315 386"); Game.Run("wait 0.85");
            // The microgame is not shortened: 0.85 s after the click, Remaining is still within
            // 0.2 s of the full Duration.
            Assert.Equal(ArcadePhase.Playing, actor.Phase);
            Assert.InRange(actor.Remaining, actor.Duration - .2f, actor.Duration);
        }
        finally
        {
            // Runs even after a failed assertion, so later tests start with fast-forward off on a
            // clean stage.
            if (Game.Actor.FastForward) ArcadeNetwork.Send(Game.Actor, -41);
            Game.Run("stage");
        }
        Assert.False(Game.Actor.FastForward);
    }

    /// <summary>
    /// Spawns the survivor's lobby display far from the stage, with its own camera, and checks that
    /// the body mesh stays hidden and the desktop icon keeps facing that camera.
    /// </summary>
    [Fact]
    public void LobbyDisplayIsInvisibleWithItsIconFacingTheCamera()
    {
        var survivor = SurvivorCatalog.allSurvivorDefs.First(s => s.cachedName == "EntertainmentPack");
        // At x = 5000 the lobby is well away from the stage's objects.
        var lobby = new GameObject("Test Lobby"); lobby.transform.position = new Vector3(5000, 0, 0);
        var camera = new GameObject("Test Lobby Camera", typeof(Camera)).transform; camera.SetParent(lobby.transform, false);
        camera.localPosition = new Vector3(1, 2, -4); camera.rotation = Quaternion.Euler(12, -20, 0);
        var display = Object.Instantiate(survivor.displayPrefab, lobby.transform); display.transform.localPosition = Vector3.zero;
        try
        {
            // Two frames let the display's components start and run an update.
            Game.Frames(2);
            Assert.True(display.GetComponent<InvisibleAvatar>());
            // Single also requires the display to hold exactly one mesh renderer, inactive ones
            // included.
            var model = display.GetComponentsInChildren<MeshRenderer>(true).Single();
            Assert.False(model.enabled);
            var icon = display.transform.Find("Desktop").GetComponent<SpriteRenderer>();
            Assert.True(icon.enabled && !icon.forceRenderingOff);
            Assert.Same(Plugin.Icon, icon.sprite);
            // q and -q are the same rotation, so an absolute dot product this close to 1 means the
            // icon has the camera's rotation.
            Assert.True(Mathf.Abs(Quaternion.Dot(camera.rotation, icon.transform.rotation)) > 0.999999f);
            // The camera turns and the model is switched back on, to check that the display
            // re-applies both within one frame.
            camera.rotation = Quaternion.Euler(-5, -25, 0); model.enabled = true;
            Game.Frames(1);
            Assert.True(Mathf.Abs(Quaternion.Dot(camera.rotation, icon.transform.rotation)) > 0.999999f);
            Assert.False(model.enabled);
        }
        finally { Object.Destroy(lobby); Game.Frames(1); }
    }

    /// <summary>
    /// While the menu is up, the camera looks at the actor's Focus from about 12 m, the HUD is
    /// hidden and the event system's cursor replaces the system one; deploying moves the camera to
    /// a shoulder offset and locks the cursor.
    /// </summary>
    [Fact]
    public void CameraFramesTheFocusAndTheModHidesTheHudAndOwnsTheCursor()
    {
        var actor = AtMenu();
        Transform cam = Game.Rig.sceneCam.transform;
        Vector3 toFocus = actor.Focus - cam.position;
        Assert.InRange(toFocus.magnitude, 11.5f, 12.5f);
        // Mathf.Cos(Mathf.Deg2Rad) is the cosine of one degree, so the camera's forward axis must
        // lie within 1° of the direction to the focus.
        Assert.True(Vector3.Dot(cam.forward, toFocus.normalized) > Mathf.Cos(Mathf.Deg2Rad));
        var hud = Game.Rig.hud.GetComponent<CanvasGroup>();
        // HUD alpha 0, system cursor hidden, UI cursor shown, and the cursor not locked.
        Assert.Equal((0f, false, true, false), (hud.alpha, Cursor.visible, Game.User.eventSystem.isCursorVisible, Cursor.lockState == CursorLockMode.Locked));
        // Holding Tab shows the HUD and the cursor only while the key is held.
        Game.Run("hold Tab");
        Assert.Equal(1f, hud.alpha); Assert.True(Cursor.visible);
        Game.Run("release Tab");
        Assert.Equal(0f, hud.alpha); Assert.False(Cursor.visible);
        Game.Run("click 315 490"); Game.Run("wait 1");
        Assert.Equal(ArcadePhase.Deployed, actor.Phase);
        // The camera's position relative to a point 1.2 m above the body, expressed in the
        // camera's own axes.
        Vector3 shoulder = Quaternion.Inverse(cam.rotation) * (cam.position - (actor.transform.position + Vector3.up * 1.2f));
        // 1 m to the right, level, and 7 m behind, within 1 cm; the vector is printed if the check
        // fails.
        Assert.True((shoulder - new Vector3(1, 0, -7)).magnitude < .01f, shoulder.ToString());
        Assert.Equal((false, CursorLockMode.Locked, false), (Cursor.visible, Cursor.lockState, Game.User.eventSystem.isCursorVisible));
        // After button 10 and 2 s the actor is back in the menu, with the cursor unlocked but
        // still hidden.
        Game.Run("button 10"); Game.Run("wait 2");
        Assert.Equal(ArcadePhase.Menu, actor.Phase);
        Assert.Equal((false, CursorLockMode.None), (Cursor.visible, Cursor.lockState));
    }

    /// <summary>
    /// A game panel carrying a CursorOpener under the HUD brings back the cursor, stays visible
    /// through the transparent HUD, and blocks menu clicks until it closes.
    /// </summary>
    [Fact]
    public void AnOpenGameMenuGetsTheCursorBackAndShowsThroughTheHiddenHud()
    {
        var actor = AtMenu();
        var panel = new GameObject("Shop Panel"); panel.transform.SetParent(Game.Rig.hud.mainContainer.transform, false);
        var opener = new GameObject("Opener"); opener.transform.SetParent(panel.transform, false); opener.AddComponent<RoR2.UI.CursorOpener>();
        Game.Run("wait 0.2");
        Assert.Equal((true, CursorLockMode.None), (Cursor.visible, Cursor.lockState));
        // ignoreParentGroups lets the panel render even though the HUD's group alpha stays 0.
        Assert.True(panel.GetComponent<CanvasGroup>().ignoreParentGroups);
        Assert.Equal(0f, Game.Rig.hud.GetComponent<CanvasGroup>().alpha);
        uint round = actor.Round;
        Game.Run("click 315 386");
        // The menu click is refused while the panel is open: same phase and same round.
        Assert.Equal((ArcadePhase.Menu, round), (actor.Phase, actor.Round));
        // Destroying the panel hides the cursor again, and the same click then moves on to Pan.
        Object.Destroy(panel); Game.Run("wait 0.2");
        Assert.False(Cursor.visible);
        Game.Run("click 315 386");
        Assert.Equal(ArcadePhase.Pan, actor.Phase);
    }

    /// <summary>
    /// Monster targeting, healing and bullseye searches all pass over the invisible body.
    /// </summary>
    [Fact]
    public void EnemiesHealingAndSearchesPassOverTheInvisibleBody()
    {
        var actor = AtMenu();
        var lemurian = CharacterBody.readOnlyInstancesList.First(b => b.teamComponent.teamIndex == TeamIndex.Monster);
        var ai = lemurian.master.GetComponent<RoR2.CharacterAI.BaseAI>();
        // A hit credited to the actor's body still does not make the actor the lemurian's enemy.
        lemurian.healthComponent.TakeDamage(new DamageInfo { damage = 1, attacker = actor.Body.gameObject });
        Assert.NotSame(actor.gameObject, ai.currentEnemy.gameObject);
        Game.Run("wait 0.6");
        // After 0.6 s the AI has picked one of the two allies instead.
        Assert.Contains(ai.currentEnemy.gameObject, new[] { Game.Ally, Game.SecondAlly }.Select(m => m.GetBody().gameObject));
        // The hurt box is normally off; it is switched on only for the two searches and switched
        // off again in finally.
        var box = actor.gameObject.GetComponentInChildren<HurtBox>(true);
        box.enabled = true;
        try
        {
            // A search with the lemurian as viewer leaves the box out, while one with no viewer
            // finds it, so the exclusion depends on who is searching.
            Assert.DoesNotContain(box, new BullseyeSearch { viewer = lemurian, searchOrigin = actor.transform.position }.GetResults());
            Assert.Contains(box, new BullseyeSearch { searchOrigin = actor.transform.position }.GetResults());
        }
        finally { box.enabled = false; }
        var health = actor.Body.healthComponent; health.health = .5f;
        // Heal on the actor's body returns 0 and leaves health at 0.5; the ally check below shows
        // that healing still works elsewhere.
        Assert.Equal(0f, health.Heal(10f, default));
        Assert.Equal(.5f, health.health);
        // Health goes back to 1 for later tests.
        health.health = 1f;
        var ally = Game.Ally.GetBody().healthComponent; ally.health -= 10f;
        Assert.Equal(10f, ally.Heal(10f, default));
    }
}
