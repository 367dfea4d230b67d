/*
 * Runs the mod's world jobs on the host's stage by sending the actor tile codes, then checks
 * money, items, allies, progress and the stage itself. The helpers build on one another: Tap sends
 * a tile and steps a frame, and Pick finds an enabled offer by label and taps -100 minus its
 * index. Open and Reach walk the menu down to a page or an entry, and Win swaps in a seeded deck
 * so the dealt microgame is one the test can solve. Keep snapshots items and attack wins so they
 * can be put back, often in finally, because all tests share one game.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntertainmentPack;
using RoR2;
using UnityEngine;
using Xunit;
using static EntertainmentPack.ActionPage;
using static EntertainmentPack.ArcadePhase;
using Items = RoR2.RoR2Content.Items;
using Object = UnityEngine.Object;

// J8-J11, J21-J23 and WorldInteraction on the host's world, through the actor's tile codes.
public class WorldJobTests
{
    static Host.Game G => HostWorld.Game;
    /// <summary>
    /// The actor's private deck field, which Win replaces to choose which microgame is dealt.
    /// </summary>
    static readonly FieldInfo deck = typeof(ArcadeActor).GetField("deck", BindingFlags.Instance | BindingFlags.NonPublic);

    // A fresh stage whose new body has reached the action menu at normal speed, with the money set.
    static ArcadeActor Fresh(uint money = 1_000_000)
    {
        // Fast-forward survives new stages, so it is switched off with tile -41 whenever a fresh
        // actor has it on.
        var a = HostWorld.Fresh(money); if (a.FastForward) Tap(a, -41); return a;
    }
    static void Wait(string seconds) => G.Run("wait " + seconds);
    /// <summary>
    /// One frame lets the actor act on the tile before the test reads its state.
    /// </summary>
    static void Tap(ArcadeActor a, int tile) { ArcadeNetwork.Send(a, tile); G.Frames(1); }
    static void Pick(ArcadeActor a, string label)
    {
        // Labels are matched by prefix, so entries with a second line (a cost or a count) still
        // match; the offer must exist and be enabled, and the label is the failure message.
        int i = Array.FindIndex(a.OfferLabels, l => l.StartsWith(label)); Assert.True(i >= 0 && a.OfferEnabled[i], label); Tap(a, -100 - i);
    }
    /// <summary>
    /// INTERACT's sub-pages are offered in ActionPage order starting at Chest, so Chest is offer 0;
    /// the opened page is asserted.
    /// </summary>
    static void Open(ArcadeActor a, ActionPage page) { Pick(a, "INTERACT"); Tap(a, -100 - (page - Chest)); Assert.Equal(page, a.MenuPage); }
    /// <summary>
    /// Player entries sit under SUPPORT and the rest under INTERACT; the 1.9 s wait comes before
    /// the chosen entry's offers are read.
    /// </summary>
    static void Reach(ArcadeActor a, ActionPage page, string label) { if (page == Players) Pick(a, "SUPPORT"); else Open(a, page); Pick(a, label); Wait("1.9"); }
    /// <summary>
    /// Sums permanent counts over every item in the catalog.
    /// </summary>
    static int Count(Inventory inv) => ItemCatalog.allItems.Sum(inv.GetItemCountPermanent);
    /// <summary>
    /// Counts live objects of a type that pass the filter; with no filter, every one counts.
    /// </summary>
    static int Count<T>(Func<T, bool> which = null) where T : Object => Object.FindObjectsOfType<T>().Count(which ?? (_ => true));
    /// <summary>
    /// Compares names with "(Clone)" removed, so spawned copies are found by their prefab name;
    /// Single demands exactly one match.
    /// </summary>
    static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().Single(c => c.name.Replace("(Clone)", "") == name);

    // Returns what puts the player's items and attack wins (the E-SHOP count) back as they were.
    static Action Keep(ArcadeActor a)
    {
        // The win count is read now, at snapshot time, not when the returned action runs.
        var inv = a.Body.inventory; var attacks = ArcadeProgress.Attacks(a); int wins = attacks.Successes;
        var items = ItemCatalog.allItems.ToDictionary(i => i, inv.GetItemCountPermanent);
        return () =>
        {
            // Only changed counts are touched: up to 999 are removed, then the saved count is
            // given back.
            foreach (var (item, count) in items)
                if (inv.GetItemCountPermanent(item) != count) { inv.RemoveItemPermanent(item, 999); inv.GiveItemPermanent(item, count); }
            while (!attacks.ShopReady) attacks.Succeed();
            // The loop first fills wins until the shop is ready; Visit then runs, and the saved
            // number of wins is added back.
            attacks.Visit(); for (int i = 0; i < wins; i++) attacks.Succeed();
        };
    }
    // Stacks the deck so that the game begin deals is one the test can read (Blackjack or Taipei), and wins it.
    static void Win(ArcadeActor a, Action begin)
    {
        // Tries seeds from 0 until a fresh deck's first deal, given the current hidden games, is
        // Blackjack or Taipei.
        var hidden = ArcadeProgress.State(a).HiddenGames; int seed = 0;
        while (!(new MicrogameDeck(seed).NextHidden(hidden) is MicrogameKind.Blackjack or MicrogameKind.Taipei)) seed++;
        // With that deck in place, the first game begin deals is the chosen one.
        deck.SetValue(a, new MicrogameDeck(seed)); begin();
        // Tiles 0, 2, 3 and 5 are the ones the Taipei branch treats as free.
        Assert.Equal(Playing, a.Phase); int[] free = { 0, 2, 3, 5 };
        // For Blackjack, Click(0) decides between tiles 0 and 1; for Taipei, the free tiles whose
        // value appears exactly twice among them are tapped, clearing that pair.
        if (a.Kind == MicrogameKind.Blackjack) Tap(a, a.Blackjack.Click(0) > 0 ? 0 : 1);
        else foreach (int t in free.Where(i => free.Count(j => a.Tiles[j] == a.Tiles[i]) == 2)) Tap(a, t);
        // Allows up to 60 frames for the game to finish before checking for Won.
        for (int i = 0; i < 60 && a.Phase == Playing; i++) G.Frames(1);
        Assert.Equal(Won, a.Phase);
    }

    [Fact]
    public void SupportHealsAfterAWinGivesOneStackAndRebootsAFallenAlly()
    {
        // Two extra hooves are given so that one can be handed over.
        var a = Fresh(); var ally = G.Ally; var restore = Keep(a); var inv = a.Body.inventory; ItemIndex hoof = Items.Hoof.itemIndex;
        inv.GiveItemPermanent(hoof, 2); int mine = inv.GetItemCountPermanent(hoof), theirs = ally.inventory.GetItemCountPermanent(hoof);
        // The ally is hurt first so that a heal can be seen.
        G.Run("damage ally 50"); var health = ally.GetBody().healthComponent; Assert.True(health.health < health.fullHealth);
        Pick(a, "SUPPORT"); Assert.Equal(new[] { "Ally", "Ally 2" }, a.OfferLabels); Pick(a, "Ally"); Wait("1.9");
        Assert.Equal(new[] { "FULL HEAL", "GIVE ITEM", "REBOOT\nCOST: 1 MAX INTEGRITY" }, a.OfferLabels);
        // REBOOT is off while the ally is still standing.
        Assert.Equal(new[] { true, true, false }, a.OfferEnabled);
        // Winning the microgame behind FULL HEAL (tile -100) brings the ally to full health.
        Win(a, () => { Tap(a, -100); Wait("1.2"); }); Assert.Equal(health.fullHealth, health.health);
        // GIVE ITEM (tile -101) opens the gift list, and the hoof is chosen by its position in
        // OfferIcons.
        Wait("1.9"); Reach(a, Players, "Ally"); Tap(a, -101); Assert.True(a.GiftMenu); Tap(a, -100 - Array.IndexOf(a.OfferIcons, (int)hoof));
        // Exactly one hoof moves from the player to the ally.
        Assert.Equal((mine - 1, theirs + 1), (inv.GetItemCountPermanent(hoof), ally.inventory.GetItemCountPermanent(hoof)));
        // The ally's gift is removed before the player's items are put back.
        ally.inventory.RemoveItemPermanent(hoof, 1); restore();
        // A fallen ally is rebooted while the second ally stands (with no one standing the cursor goes too).
        Wait("1.9"); G.Run("damage ally 1000"); Assert.True(ally.IsDeadAndOutOfLivesServer() && a && G.SecondAlly.GetBody());
        // The fallen ally is listed as "Ally (DOWN)", and only REBOOT is enabled.
        int max = a.MaxIntegrity; Reach(a, Players, "Ally (DOWN)"); Assert.Equal(new[] { false, false, true }, a.OfferEnabled);
        Tap(a, -102); Assert.True(ally.GetBody() && ally.GetBody().healthComponent.alive);
        // The reboot costs one point of maximum integrity, both on the actor and in its saved
        // progress.
        Assert.Equal((max - 1, max - 1), (a.MaxIntegrity, ArcadeProgress.State(a).Maximum));
    }

    [Fact]
    public void RefusedChoicesMoveNothing()
    {
        // With no money, every chest is out of reach.
        var a = Fresh(0); var ally = G.Ally; var restore = Keep(a); ItemIndex clip = Plugin.PaperClip.itemIndex;
        try
        {
            // REBOOT for a standing ally costs nothing and does nothing.
            Reach(a, Players, "Ally"); int max = a.MaxIntegrity; var body = ally.GetBody();
            // The phase stays Offer, and the ally keeps the same body.
            Tap(a, -102); Assert.Equal((Offer, max, body), (a.Phase, a.MaxIntegrity, ally.GetBody()));
            // A gift is rechecked at the click: the item left the inventory since the list was shown.
            a.Body.inventory.GiveItemPermanent(clip, 1); int theirs = ally.inventory.GetItemCountPermanent(clip);
            // The clip leaves the inventory between showing the gift list and clicking the clip.
            Tap(a, -101); a.Body.inventory.RemoveItemPermanent(clip, 999); Tap(a, -100 - Array.IndexOf(a.OfferIcons, (int)clip));
            Assert.True(a.GiftMenu && a.Phase == Offer); Assert.Equal(theirs, ally.inventory.GetItemCountPermanent(clip));
            // Without money every chest is listed but off, and a click on one takes nothing.
            Tap(a, -11); Wait("1.9"); Open(a, Chest); Assert.All(a.OfferEnabled, Assert.False);
            // A click on the first chest leaves the page and the inventory as they were.
            int items = Count(a.Body.inventory); Tap(a, -100);
            Assert.Equal((Chest, items), (a.MenuPage, Count(a.Body.inventory)));
            Tap(a, -11);
        }
        finally { restore(); }
    }

    [Fact]
    public void InteractUsesChestsRouletteMultishopShrineAndDroneFromTheWorld()
    {
        var a = Fresh(); var inv = a.Body.inventory; var restore = Keep(a);
        uint money = G.Master.money; int items = Count(inv);
        // Checks that money fell by cost and items rose by gained, then takes the new values as
        // the base for the next purchase.
        void Paid(int cost, int gained) { Assert.Equal((money - (uint)cost, items + gained), (G.Master.money, Count(inv))); money = G.Master.money; items = Count(inv); }
        try
        {
            // Only each label's first line is compared, which drops the cost line.
            Open(a, Chest); Assert.Equal(new[] { "Chest1", "Multi-shop", "Chest2", "CasinoChest", "ShrineChance" }, a.OfferLabels.Select(l => l.Split('\n')[0]));
            Pick(a, "Chest1"); Paid(Named<PurchaseInteraction>("Chest1").cost, 1);
            // The casino chest starts the Roulette phase; after 0.5 s, tile -42 completes the
            // purchase.
            Wait("1.9"); Open(a, Chest); Pick(a, "CasinoChest"); Assert.Equal(Roulette, a.Phase); Wait("0.5");
            Tap(a, -42); Paid(Named<PurchaseInteraction>("CasinoChest").cost, 1);
            // The price is read before the shrine is used.
            int price = Named<PurchaseInteraction>("ShrineChance").cost;
            Wait("1.9"); Open(a, Chest); Pick(a, "ShrineChance");
            // Only the shrine's money cost is checked, not any item, and the base values are taken
            // afresh.
            Assert.Equal(money - (uint)price, G.Master.money); money = G.Master.money; items = Count(inv);
            // All three terminals are enabled.
            Wait("1.9"); Reach(a, Chest, "Multi-shop"); Assert.Equal(new[] { true, true, true }, a.OfferEnabled);
            var terminals = Named<MultiShopController>("TripleShop").terminalGameObjects.Select(t => t.GetComponent<PurchaseInteraction>()).ToArray();
            // Tile -101 buys the second terminal, at that terminal's own price.
            Tap(a, -101); Paid(terminals[1].cost, 1);
            Wait("1.9"); Reach(a, Drone, "Drone1Broken");
            Func<CharacterBody, bool> drone = b => b.name.StartsWith("Drone1Body") && b.teamComponent.teamIndex == TeamIndex.Player;
            int drones = Count(drone), cost = Named<PurchaseInteraction>("Drone1Broken").cost;
            // The drone costs its price, gives no item, and adds one player-team Drone1 body.
            Tap(a, -10); Paid(cost, 0); Assert.Equal(drones + 1, Count(drone));
        }
        finally { restore(); }
    }

    [Fact]
    public void AcceptedProgressZoneStartsItsEventOnce()
    {
        var a = Fresh(); var encounter = Object.FindObjectsOfType<ScriptedCombatEncounter>().Single();
        Func<CharacterBody, bool> monster = b => b.teamComponent.teamIndex == TeamIndex.Monster; int monsters = Count(monster);
        // The zone is offered as progress, and the actor can interact with it.
        Reach(a, Shrine, "CheckpointZone"); Assert.True(a.IsProgress && a.Phase == Offer && a.CanInteract);
        Tap(a, -10); Wait("0.1");
        // Accepting starts the encounter, which adds one monster within 0.1 s.
        Assert.True(encounter.hasSpawnedServer); Assert.Equal(monsters + 1, Count(monster));
        // Once accepted, the zone leaves the Shrine list and cannot be accepted again.
        Assert.DoesNotContain(WorldInteraction.List(a, Shrine), o => o is ProgressZoneOffer);
        Assert.False(ProgressZones.Accept(a, Named<MultiBodyTrigger>("CheckpointZone")));
    }

    [Fact]
    public void IdleTeleporterRefusesUntilTenStageFightsThenChargesWithTheCursorInside()
    {
        var a = Fresh(); var teleporter = TeleporterInteraction.instance; var restore = Keep(a);
        // Nine won fights, one short of the ten needed.
        for (int i = 0; i < 9; i++) ArcadeProgress.WonFight(a);
        Pick(a, "INTERACT"); Assert.Contains("TELEPORT\n9 / 10 FIGHTS", a.OfferLabels);
        Tap(a, -102); Pick(a, "Teleporter"); Wait("1.9"); Tap(a, -10);
        // At 9 fights the teleporter stays idle, and the actor stays on the offer.
        Assert.True(teleporter.isIdle); Assert.Equal(Offer, a.Phase);
        ArcadeProgress.WonFight(a); Tap(a, -10);
        // The tenth fight lets the teleporter charge, and the actor moves to Interlude.
        Assert.True(teleporter.isCharging); Assert.Equal(Interlude, a.Phase);
        var zone = teleporter.holdoutZoneController; Vector3 far = teleporter.transform.position + Vector3.up * 500;
        // The actor's body counts as inside the charging radius even 500 m above the teleporter;
        // the ally's body at the same point does not.
        Assert.True(HoldoutZoneController.IsBodyInChargingRadius(zone, far, 1f, a.Body));
        Assert.False(HoldoutZoneController.IsBodyInChargingRadius(zone, far, 1f, G.Ally.GetBody()));
        // Half a second later the zone has gained some charge.
        Wait("0.5"); Assert.True(zone.charge > 0f);
        // Charged and its boss fallen, it takes the cursor to the next stage, which gets its own world.
        CharacterBody.readOnlyInstancesList.Single(b => b.isChampion).healthComponent.TakeDamage(new DamageInfo { damage = 1e6f }); Wait("10");
        // With the boss dead and 10 s passed, the Teleport entry moves everyone to the next stage.
        Reach(a, Teleport, "Teleporter"); Tap(a, -10); Wait("0.1");
        // The new stage has a different teleporter instance and its own chests.
        Assert.True(TeleporterInteraction.instance && TeleporterInteraction.instance != teleporter && Count<ChestBehavior>() > 0); restore();
    }

    [Fact]
    public void CompletedStageRaisesMaximumAndIntegrityOnceAndNotAfterALossOrOnTheFinalStage()
    {
        // Spending brings the maximum down to 8, so the stage raise is not blocked by the cap of
        // 10.
        var a = Fresh(); var state = ArcadeProgress.State(a);
        while (state.Maximum > 8) state.SpendMaximum();
        // Integrity is set one below the maximum so that its rise can be seen.
        a.MaxIntegrity = state.Maximum; a.Integrity = a.MaxIntegrity - 1; int max = a.MaxIntegrity;
        // Advancing raises the maximum and integrity by one each.
        Stage.instance.BeginAdvanceStage(null); Assert.Equal((max + 1, max), (a.MaxIntegrity, a.Integrity));
        // A second advance on the same stage gives nothing more.
        Stage.instance.BeginAdvanceStage(null); Assert.Equal((max + 1, max), (a.MaxIntegrity, a.Integrity));
        // Losing integrity on a stage blocks the raise.
        a = Fresh(); max = a.MaxIntegrity; ArcadeProgress.State(a).LoseIntegrity();
        Stage.instance.BeginAdvanceStage(null); Assert.Equal(max, a.MaxIntegrity);
        // The final-stage flag is set only for this one advance and cleared again in finally.
        a = Fresh(); max = a.MaxIntegrity; Stage.instance.sceneDef.isFinalStage = true;
        try { Stage.instance.BeginAdvanceStage(null); } finally { Stage.instance.sceneDef.isFinalStage = false; }
        Assert.Equal(max, a.MaxIntegrity);
    }

    [Fact]
    public void OnlyLivesBearAndClipsCountWinProcsLandAtTheTargetAndOnlyTheCardEnablesEquipment()
    {
        var a = Fresh(); var inv = a.Body.inventory; var restore = Keep(a);
        var given = new[] { Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid, Items.Bear, Items.Hoof, Items.Missile, Items.Behemoth, Plugin.PaperClip };
        // Any existing counts are removed first, so each item holds exactly two.
        foreach (var item in given) { inv.RemoveItemPermanent(item.itemIndex, 999); inv.GiveItemPermanent(item.itemIndex, 2); }
        try
        {
            // Only ExtraLife, ExtraLifeVoid and Bear count as effective; the others read 0.
            Assert.Equal(new[] { 2, 2, 2, 0, 0, 0, 0 }, given.Select(i => inv.GetItemCountEffective(i)));
            // Paper clips still raise HideCapacity even though their effective count is 0: the
            // base of 1 plus two clips gives 3.
            Wait("0.2"); Assert.Equal(1 + 2, a.HideCapacity);
            // The equipment slot is enabled only while MultiShopCard is held.
            var slot = a.GetComponent<EquipmentSlot>(); Assert.False(slot.enabled);
            inv.SetEquipmentIndex(DLC1Content.Equipment.MultiShopCard.equipmentIndex); Wait("0.1"); Assert.True(slot.enabled);
            inv.SetEquipmentIndex(EquipmentIndex.None); Wait("0.1"); Assert.False(slot.enabled);
            // The cursor is lifted far from its target before the win: the missile still starts at the target,
            // and two Behemoths blast 8 m around it, reaching the other lemurian 5 m away.
            var lemurians = CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex == TeamIndex.Monster).ToList();
            CharacterBody target = null; Vector3 at = default;
            // The target and its position are captured before the cursor is lifted 100 m.
            Win(a, () => { Pick(a, "ATTACK"); Wait("1.9"); target = a.Target; at = target.corePosition; a.MoveWorld(Vector3.up * 100); Wait("1.2"); });
            // Exactly one missile projectile is owned by the actor.
            var missile = Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Single(p => p.owner == a.gameObject);
            // The target is gone, and the missile starts within 1 m of where the target stood.
            Assert.False(target); Assert.InRange(Vector3.Distance(missile.transform.position, at), 0f, 1f);
            var other = lemurians.Single(b => b != target); Assert.True(other.healthComponent.health < other.healthComponent.fullHealth);
        }
        finally { restore(); }
    }

    [Fact]
    public void AnotherPlayersDropStaysInTheWorldAndBossDropsGoToPlayersInTurn()
    {
        var a = Fresh(); G.Ally.money = 1_000_000; var inv = a.Body.inventory; var restore = Keep(a); int pickups = Count<GenericPickupController>(), items = Count(inv);
        // The ally opens Chest2 itself, not through the actor.
        Named<PurchaseInteraction>("Chest2").OnInteractionBegin(G.Ally.GetBody().GetComponent<Interactor>()); G.Frames(1);
        // Its drop stays in the world as a pickup.
        Assert.Equal(pickups + 1, Count<GenericPickupController>());
        int theirs = Count(G.Ally.inventory); TeleporterInteraction.instance.bossGroup.DropRewards(); G.Frames(1);
        // Of the boss rewards, the player receives one item directly, the ally's inventory is
        // unchanged, and two more pickups appear in the world.
        Assert.Equal((items + 1, theirs, pickups + 3), (Count(inv), Count(G.Ally.inventory), Count<GenericPickupController>()));
        restore();
    }

    [Fact]
    public void WorldInteractionListsPagesInRankOrderAndJudgesAvailability()
    {
        // $40 is enough for the free barrel and Chest1, which the availability check below relies
        // on.
        var a = Fresh(40); var made = new List<GameObject>(); var restore = Keep(a);
        // Makes a bare purchasable object, with a ChestBehavior if asked; every made object is
        // destroyed in finally.
        PurchaseInteraction Make(string name, int cost = 0, bool chest = false)
        { var o = new GameObject(name); made.Add(o); var p = o.AddComponent<PurchaseInteraction>(); p.cost = cost; if (chest) o.AddComponent<ChestBehavior>(); return p; }
        // Creates a world pickup; a decay value marks it as temporary.
        GenericPickupController Drop(PickupIndex index, float decay = 0)
        { var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(index) { decayValue = decay } }; var p = GenericPickupController.CreatePickup(ref info); made.Add(p.gameObject); return p; }
        PurchaseInteraction P(string name) => Named<PurchaseInteraction>(name);
        try
        {
            // The stage holds exactly one pickup to begin with.
            var hoof = Object.FindObjectsOfType<GenericPickupController>().Single();
            var large = Make("LargeChest", 1000, true); var barrel = Make("Barrel1", 0, true); var gold = Make("GoldBarrel");
            var turret = Make("Turret1Broken", 30); var portal = Make("PortalShop"); var altar = Make("Altar");
            PickupIndex I(ItemDef item) => PickupCatalog.FindPickupIndex(item.itemIndex);
            // The missile with decay 1 is the temporary drop.
            var knurl = Drop(I(Items.Knurl)); var temp = Drop(I(Items.Missile), 1); var life = Drop(I(Items.ExtraLife));
            // Searches the first 1000 pickup indices for the MultiShopCard equipment.
            var card = Drop(Enumerable.Range(0, 1000).Select(i => new PickupIndex(i)).First(p => PickupCatalog.GetPickupDef(p)?.equipmentIndex == DLC1Content.Equipment.MultiShopCard.equipmentIndex));
            // Chest page: barrels, small chests, multishops, large chests, the rest (ActionRules.ChestRank); items: boss, tier 3,
            // tier 1, equipment, temporary (ItemRank); ties in the order the objects were made.
            Assert.Equal(new MonoBehaviour[] { barrel, P("Chest1"), Named<MultiShopController>("TripleShop"), P("Chest2"), large, P("CasinoChest"), P("ShrineChance") }, WorldInteraction.List(a, Chest));
            // Items are ranked boss, tier 3, tier 1, equipment, then temporary.
            Assert.Equal(new MonoBehaviour[] { knurl, life, hoof, card, temp }, WorldInteraction.List(a, Item));
            // Progress-zone offers are left out of this comparison.
            Assert.Equal(new MonoBehaviour[] { gold, altar }, WorldInteraction.List(a, Shrine).Where(o => !(o is ProgressZoneOffer)));
            Assert.Equal(new MonoBehaviour[] { P("Drone1Broken"), turret }, WorldInteraction.List(a, Drone));
            // The teleporter is listed before the portal.
            Assert.Equal(new MonoBehaviour[] { TeleporterInteraction.instance, portal }, WorldInteraction.List(a, Teleport));
            // With $40 the large chest and Chest2 are out of reach, the free barrel and Chest1 are not.
            Assert.Equal(new[] { true, true, false, false }, new[] { barrel, P("Chest1"), P("Chest2"), large }.Select(o => WorldInteraction.Available(a, o)));
            // Using the unaffordable large chest fails, and money stays at 40.
            Assert.False(WorldInteraction.Use(a, large)); Assert.Equal(40u, G.Master.money);
        }
        finally { foreach (var o in made) Object.Destroy(o); G.Frames(1); restore(); }
    }
}
