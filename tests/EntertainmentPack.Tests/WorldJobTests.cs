using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntertainmentPack;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>J8-J11, J21-J23 and WorldInteraction (issue 5), on the host's world through the actor's tile codes.</summary>
public class WorldJobTests
{
    static Host.Game G => HostWorld.Game;
    static readonly FieldInfo deck = typeof(ArcadeActor).GetField("deck", BindingFlags.Instance | BindingFlags.NonPublic);

    /// <summary>A fresh stage whose new body has reached the action menu at normal speed, with the money set.</summary>
    static ArcadeActor Fresh(uint money = 1000)
    {
        G.Run("stage"); G.Run("wait 3.2"); G.Master.money = money;
        if (G.Actor.FastForward) Tap(G.Actor, -41);
        Assert.Equal(ArcadePhase.Menu, G.Actor.Phase); return G.Actor;
    }
    static void Tap(ArcadeActor a, int tile) { ArcadeNetwork.Send(a, tile); G.Frames(1); }
    static void Pick(ArcadeActor a, string label)
    {
        int i = Array.FindIndex(a.OfferLabels, l => l.StartsWith(label)); Assert.True(i >= 0 && a.OfferEnabled[i], label); Tap(a, -100 - i);
    }
    static void Open(ArcadeActor a, ActionPage page) { Pick(a, "INTERACT"); Tap(a, -100 - (page - ActionPage.Chest)); Assert.Equal(page, a.MenuPage); }
    static int Items(Inventory inventory) => ItemCatalog.allItems.Sum(inventory.GetItemCountPermanent);
    static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().Single(c => c.name.Replace("(Clone)", "") == name);
    static int Drones() => CharacterBody.readOnlyInstancesList.Count(b => b.name.StartsWith("Drone1Body") && b.teamComponent.teamIndex == TeamIndex.Player);

    /// <summary>Returns what puts the player's items and attack wins (the E-SHOP count) back as they were.</summary>
    static Action Keep(ArcadeActor a)
    {
        var inventory = a.Body.inventory; var attacks = ArcadeProgress.Attacks(a); int wins = attacks.Successes;
        var items = ItemCatalog.allItems.ToDictionary(i => i, inventory.GetItemCountPermanent);
        return () =>
        {
            foreach (var (item, count) in items)
                if (inventory.GetItemCountPermanent(item) != count) { inventory.RemoveItemPermanent(item, 999); inventory.GiveItemPermanent(item, count); }
            while (!attacks.ShopReady) attacks.Succeed();
            attacks.Visit(); for (int i = 0; i < wins; i++) attacks.Succeed();
        };
    }
    /// <summary>The next game dealt is one the test can read: Blackjack or Taipei.</summary>
    static void Stack(ArcadeActor a)
    {
        var hidden = ArcadeProgress.State(a).HiddenGames;
        for (int seed = 0; ; seed++)
            if (new MicrogameDeck(seed).NextHidden(hidden) is MicrogameKind.Blackjack or MicrogameKind.Taipei) { deck.SetValue(a, new MicrogameDeck(seed)); return; }
    }
    /// <summary>Wins the dealt game by its clicks and steps until the result shows.</summary>
    static void Win(ArcadeActor a)
    {
        Assert.Equal(ArcadePhase.Playing, a.Phase); int[] free = { 0, 2, 3, 5 };
        if (a.Kind == MicrogameKind.Blackjack) Tap(a, a.Blackjack.Click(0) > 0 ? 0 : 1);
        else foreach (int tile in free.Where(i => free.Count(j => a.Tiles[j] == a.Tiles[i]) == 2)) Tap(a, tile);
        for (int i = 0; i < 60 && a.Phase == ArcadePhase.Playing; i++) G.Frames(1);
        Assert.Equal(ArcadePhase.Won, a.Phase);
    }

    [Fact]
    public void SupportHealsAfterAWinGivesOneStackAndRebootsAFallenAlly()
    {
        var a = Fresh(); var ally = G.Ally; var restore = Keep(a); ItemIndex hoof = RoR2Content.Items.Hoof.itemIndex;
        a.Body.inventory.GiveItemPermanent(hoof, 2); int mine = a.Body.inventory.GetItemCountPermanent(hoof), allyHoof = ally.inventory.GetItemCountPermanent(hoof);
        G.Run("damage ally 50"); var health = ally.GetBody().healthComponent; Assert.True(health.health < health.fullHealth);
        Pick(a, "SUPPORT"); Assert.Equal(new[] { "Ally" }, a.OfferLabels); Pick(a, "Ally"); G.Run("wait 1.9");
        Assert.Equal(new[] { "FULL HEAL", "GIVE ITEM", "REBOOT\nCOST: 1 MAX INTEGRITY" }, a.OfferLabels);
        Assert.Equal(new[] { true, true, false }, a.OfferEnabled);
        Stack(a); Tap(a, -100); G.Run("wait 1.2"); Win(a);
        Assert.Equal(health.fullHealth, health.health);
        G.Run("wait 1.9"); Pick(a, "SUPPORT"); Pick(a, "Ally"); G.Run("wait 1.9"); Tap(a, -101);
        Assert.True(a.GiftMenu); Tap(a, -100 - Array.IndexOf(a.OfferIcons, (int)hoof));
        Assert.Equal((mine - 1, allyHoof + 1), (a.Body.inventory.GetItemCountPermanent(hoof), ally.inventory.GetItemCountPermanent(hoof)));
        ally.inventory.RemoveItemPermanent(hoof, 1); restore();
        // A fallen ally is rebooted while a third player stands (with no one standing the cursor goes too).
        var user = ((NetworkManagerSystem)NetworkManager.singleton).AddRemotePlayer("Third", out _);
        var third = Run.instance.AddPlayer(user, ally.bodyPrefab, new Vector3(-3, 0, 0));
        try
        {
            G.Run("wait 1.9"); G.Run("damage ally 1000"); Assert.True(ally.IsDeadAndOutOfLivesServer() && a);
            int max = a.MaxIntegrity; Pick(a, "SUPPORT"); Pick(a, "Ally (DOWN)"); G.Run("wait 1.9");
            Assert.Equal(new[] { false, false, true }, a.OfferEnabled); Tap(a, -102);
            Assert.True(ally.GetBody() && ally.GetBody().healthComponent.alive);
            Assert.Equal((max - 1, max - 1), (a.MaxIntegrity, ArcadeProgress.State(a).Maximum));
        }
        finally { Object.Destroy(third.GetBody()?.gameObject); Object.Destroy(third.gameObject); Object.Destroy(user.gameObject); G.Frames(1); }
    }

    [Fact]
    public void RefusedChoicesMoveNothing()
    {
        var a = Fresh(0); var ally = G.Ally; var restore = Keep(a); ItemIndex clip = Plugin.PaperClip.itemIndex;
        try
        {
            // REBOOT for a standing ally costs nothing and does nothing.
            Pick(a, "SUPPORT"); Pick(a, "Ally"); G.Run("wait 1.9"); int max = a.MaxIntegrity; var body = ally.GetBody();
            Tap(a, -102); Assert.Equal((ArcadePhase.Offer, max, body), (a.Phase, a.MaxIntegrity, ally.GetBody()));
            // A gift is rechecked at the click: the item left the inventory since the list was shown.
            a.Body.inventory.GiveItemPermanent(clip, 1); int allyClips = ally.inventory.GetItemCountPermanent(clip);
            Tap(a, -101); a.Body.inventory.RemoveItemPermanent(clip, 999); Tap(a, -100 - Array.IndexOf(a.OfferIcons, (int)clip));
            Assert.True(a.GiftMenu && a.Phase == ArcadePhase.Offer); Assert.Equal(allyClips, ally.inventory.GetItemCountPermanent(clip));
            // Without money every chest is listed but off, and a click on one takes nothing.
            Tap(a, -11); G.Run("wait 1.9"); Open(a, ActionPage.Chest); Assert.All(a.OfferEnabled, Assert.False);
            int items = Items(a.Body.inventory); Tap(a, -100);
            Assert.Equal((ActionPage.Chest, items), (a.MenuPage, Items(a.Body.inventory)));
            Tap(a, -11);
        }
        finally { restore(); }
    }

    [Fact]
    public void InteractUsesChestsRouletteMultishopShrineAndDroneFromTheWorld()
    {
        var a = Fresh(); var inventory = a.Body.inventory; var restore = Keep(a);
        try
        {
            Open(a, ActionPage.Chest);
            Assert.Equal(new[] { "Chest1", "Chest2", "CasinoChest", "ShrineChance" }, a.OfferLabels.Select(l => l.Split('\n')[0]));
            uint money = G.Master.money; int items = Items(inventory);
            Pick(a, "Chest1"); Assert.Equal((money - (uint)Named<PurchaseInteraction>("Chest1").cost, items + 1), (G.Master.money, Items(inventory)));
            G.Run("wait 1.9"); Open(a, ActionPage.Chest); Assert.False(a.OfferEnabled[0]);
            var casino = Named<PurchaseInteraction>("CasinoChest"); money = G.Master.money;
            Pick(a, "CasinoChest"); Assert.Equal(ArcadePhase.Roulette, a.Phase); G.Run("wait 0.5");
            Tap(a, -42); Assert.Equal((money - (uint)casino.cost, items + 2), (G.Master.money, Items(inventory)));
            var shrine = Named<PurchaseInteraction>("ShrineChance"); int price = shrine.cost; money = G.Master.money;
            G.Run("wait 1.9"); Open(a, ActionPage.Chest); Pick(a, "ShrineChance");
            Assert.Equal(money - (uint)price, G.Master.money); Assert.True(shrine.cost > price);
            G.Run("wait 1.9"); Open(a, ActionPage.Shrine); Pick(a, "Multi-shop"); G.Run("wait 1.9");
            var terminals = Named<MultiShopController>("TripleShop").terminalGameObjects.Select(t => t.GetComponent<PurchaseInteraction>()).ToArray();
            Assert.Equal(3, a.OfferLabels.Length); Assert.All(a.OfferEnabled, Assert.True);
            money = G.Master.money; items = Items(inventory); Tap(a, -101);
            Assert.Equal((money - (uint)terminals[1].cost, items + 1), (G.Master.money, Items(inventory)));
            Assert.All(terminals, t => Assert.False(t.available));
            G.Run("wait 1.9"); Open(a, ActionPage.Drone); Pick(a, "Drone1Broken"); G.Run("wait 1.9");
            int drones = Drones(); money = G.Master.money; Tap(a, -10);
            Assert.Equal(drones + 1, Drones()); Assert.True(G.Master.money < money);
        }
        finally { restore(); }
    }

    [Fact]
    public void AcceptedProgressZoneStartsItsEventOnce()
    {
        var a = Fresh(); var encounter = Object.FindObjectsOfType<ScriptedCombatEncounter>().Single();
        int monsters = CharacterBody.readOnlyInstancesList.Count(b => b.teamComponent.teamIndex == TeamIndex.Monster);
        Open(a, ActionPage.Shrine); Pick(a, "CheckpointZone"); G.Run("wait 1.9");
        Assert.True(a.IsProgress && a.Phase == ArcadePhase.Offer && a.CanInteract);
        Tap(a, -10); G.Run("wait 0.1");
        Assert.True(encounter.hasSpawnedServer);
        Assert.Equal(monsters + 1, CharacterBody.readOnlyInstancesList.Count(b => b.teamComponent.teamIndex == TeamIndex.Monster));
        Assert.DoesNotContain(WorldInteraction.List(a, ActionPage.Shrine), o => o is ProgressZoneOffer);
        Assert.False(ProgressZones.Accept(a, Named<MultiBodyTrigger>("CheckpointZone")));
    }

    [Fact]
    public void IdleTeleporterRefusesUntilTenStageFightsThenChargesWithTheCursorInside()
    {
        var a = Fresh(); var teleporter = TeleporterInteraction.instance; var restore = Keep(a);
        for (int i = 0; i < 9; i++) ArcadeProgress.WonFight(a);
        Pick(a, "INTERACT"); Assert.Contains("TELEPORT\n9 / 10 FIGHTS", a.OfferLabels);
        Tap(a, -102); Pick(a, "Teleporter"); G.Run("wait 1.9"); Tap(a, -10);
        Assert.True(teleporter.isIdle); Assert.Equal(ArcadePhase.Offer, a.Phase);
        ArcadeProgress.WonFight(a); Tap(a, -10);
        Assert.True(teleporter.isCharging); Assert.Equal(ArcadePhase.Interlude, a.Phase);
        var zone = teleporter.holdoutZoneController; Vector3 far = teleporter.transform.position + Vector3.up * 500;
        Assert.True(HoldoutZoneController.IsBodyInChargingRadius(zone, far, 1f, a.Body));
        Assert.False(HoldoutZoneController.IsBodyInChargingRadius(zone, far, 1f, G.Ally.GetBody()));
        G.Run("wait 0.5"); Assert.True(zone.charge > 0f); restore();
    }

    [Fact]
    public void CompletedStageRaisesMaximumAndIntegrityOnceAndNotAfterALossOrOnTheFinalStage()
    {
        var a = Fresh(); var state = ArcadeProgress.State(a);
        while (state.Maximum > 8) state.SpendMaximum();
        a.MaxIntegrity = state.Maximum; a.Integrity = a.MaxIntegrity - 1; int max = a.MaxIntegrity;
        Stage.instance.BeginAdvanceStage(null);
        Assert.Equal((max + 1, max), (a.MaxIntegrity, a.Integrity));
        Stage.instance.BeginAdvanceStage(null);
        Assert.Equal((max + 1, max), (a.MaxIntegrity, a.Integrity));
        a = Fresh(); max = a.MaxIntegrity; ArcadeProgress.State(a).LoseIntegrity();
        Stage.instance.BeginAdvanceStage(null);
        Assert.Equal(max, a.MaxIntegrity);
        a = Fresh(); max = a.MaxIntegrity; Stage.instance.sceneDef.isFinalStage = true;
        try { Stage.instance.BeginAdvanceStage(null); } finally { Stage.instance.sceneDef.isFinalStage = false; }
        Assert.Equal(max, a.MaxIntegrity);
    }

    [Fact]
    public void OnlyLivesBearAndClipsCountWinProcsLandAtTheTargetAndOnlyTheCardEnablesEquipment()
    {
        var a = Fresh(); var inventory = a.Body.inventory; var restore = Keep(a); int capacity = a.HideCapacity;
        var given = new[] { RoR2Content.Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid, RoR2Content.Items.Bear, RoR2Content.Items.Hoof, RoR2Content.Items.Missile, RoR2Content.Items.Behemoth, Plugin.PaperClip };
        foreach (var item in given) { inventory.RemoveItemPermanent(item.itemIndex, 999); inventory.GiveItemPermanent(item.itemIndex, 2); }
        try
        {
            Assert.Equal(new[] { 2, 2, 2, 0, 0, 0, 0 }, given.Select(i => inventory.GetItemCountEffective(i)));
            G.Run("wait 0.2"); Assert.Equal(capacity + 2, a.HideCapacity);
            var slot = a.GetComponent<EquipmentSlot>(); Assert.False(slot.enabled);
            inventory.SetEquipmentIndex(DLC1Content.Equipment.MultiShopCard.equipmentIndex); G.Run("wait 0.1"); Assert.True(slot.enabled);
            inventory.SetEquipmentIndex(EquipmentIndex.None); G.Run("wait 0.1"); Assert.False(slot.enabled);
            // The cursor is lifted far from its target before the win: the missile still starts at the target,
            // and two Behemoths blast 8 m around it, reaching the other lemurian 5 m away.
            var lemurians = CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex == TeamIndex.Monster).ToList();
            Stack(a); Pick(a, "ATTACK"); G.Run("wait 3.1");
            var target = a.Target; var other = lemurians.Single(b => b != target); Vector3 at = target.corePosition;
            a.MoveWorld(new Vector3(0, 100, 0)); Win(a);
            Assert.False(target);
            Assert.InRange(Vector3.Distance(Object.FindObjectsOfType<RoR2.Projectile.ProjectileController>().Single(p => p.owner == a.gameObject).transform.position, at), 0f, 1f);
            Assert.True(other.healthComponent.health < other.healthComponent.fullHealth);
        }
        finally { restore(); }
    }

    [Fact]
    public void DropsOfUsedObjectsGoToTheUserAndBossDropsGoToPlayersInTurn()
    {
        var a = Fresh(); G.Ally.money = 1000; var inventory = a.Body.inventory; var restore = Keep(a);
        int pickups = Object.FindObjectsOfType<GenericPickupController>().Length;
        G.Ally.GetBody().GetComponent<Interactor>().AttemptInteraction(Named<PurchaseInteraction>("Chest2").gameObject); G.Frames(1);
        Assert.Equal(pickups + 1, Object.FindObjectsOfType<GenericPickupController>().Length);
        int items = Items(inventory); Open(a, ActionPage.Chest); Pick(a, "Chest1"); G.Frames(1);
        Assert.Equal(items + 1, Items(inventory));
        Assert.Equal(pickups + 1, Object.FindObjectsOfType<GenericPickupController>().Length);
        int allyItems = Items(G.Ally.inventory);
        TeleporterInteraction.instance.bossGroup.DropRewards(); G.Frames(1);
        Assert.Equal((items + 2, allyItems), (Items(inventory), Items(G.Ally.inventory)));
        Assert.Equal(pickups + 2, Object.FindObjectsOfType<GenericPickupController>().Length);
        restore();
    }

    sealed class Recorder : MonoBehaviour, IInteractable
    {
        internal Interactor By;
        public string GetContextString(Interactor activator) => "";
        public Interactability GetInteractability(Interactor activator) => Interactability.Available;
        public void OnInteractionBegin(Interactor activator) => By = activator;
    }

    [Fact]
    public void WorldInteractionListsPagesInRankOrderJudgesAvailabilityAndUsesAsTheActor()
    {
        var a = Fresh(40); var made = new List<GameObject>(); var restore = Keep(a);
        T Make<T>(string name, int cost = 0) where T : Component
        {
            var o = new GameObject(name); made.Add(o); o.AddComponent<BoxCollider>();
            if (typeof(T) != typeof(Recorder)) o.AddComponent<PurchaseInteraction>().cost = cost;
            return o.GetComponent<T>() ?? o.AddComponent<T>();
        }
        GenericPickupController Drop(PickupIndex index, float decay = 0)
        {
            var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(index) { decayValue = decay } };
            var pickup = GenericPickupController.CreatePickup(ref info); made.Add(pickup.gameObject); return pickup;
        }
        PurchaseInteraction P(string name) => Named<PurchaseInteraction>(name);
        try
        {
            var hoof = Object.FindObjectsOfType<GenericPickupController>().Single();
            var large = Make<PurchaseInteraction>("LargeChest", 1000); large.gameObject.AddComponent<ChestBehavior>();
            var barrel = Make<PurchaseInteraction>("Barrel1"); barrel.gameObject.AddComponent<ChestBehavior>();
            var gold = Make<PurchaseInteraction>("GoldBarrel"); var turret = Make<PurchaseInteraction>("Turret1Broken", 30);
            var portal = Make<PurchaseInteraction>("PortalShop"); var recorder = Make<Recorder>("Recorder");
            var knurl = Drop(PickupCatalog.FindPickupIndex(RoR2Content.Items.Knurl.itemIndex)); var temp = Drop(PickupCatalog.FindPickupIndex(RoR2Content.Items.Missile.itemIndex), 1);
            var card = Drop(PickupCatalog.FindPickupIndex(DLC1Content.Equipment.MultiShopCard.equipmentIndex)); var life = Drop(PickupCatalog.FindPickupIndex(RoR2Content.Items.ExtraLife.itemIndex));
            // Chest page: barrels, small chests, large chests, the rest (ActionRules.ChestRank); items: boss, tier 3,
            // tier 1, equipment, temporary (ItemRank); ties in the order the objects were made.
            Assert.Equal(new MonoBehaviour[] { barrel, P("Chest1"), P("Chest2"), large, P("CasinoChest"), P("ShrineChance") }, WorldInteraction.List(a, ActionPage.Chest));
            Assert.Equal(new MonoBehaviour[] { knurl, life, hoof, card, temp }, WorldInteraction.List(a, ActionPage.Item));
            Assert.Equal(new MonoBehaviour[] { gold, Named<MultiShopController>("TripleShop"), recorder }, WorldInteraction.List(a, ActionPage.Shrine).Where(o => !(o is ProgressZoneOffer)));
            Assert.Equal(new MonoBehaviour[] { P("Drone1Broken"), turret }, WorldInteraction.List(a, ActionPage.Drone));
            Assert.Equal(new MonoBehaviour[] { TeleporterInteraction.instance, portal }, WorldInteraction.List(a, ActionPage.Teleport));
            Assert.Empty(WorldInteraction.List(a, ActionPage.Main));
            // With $40 the large chest and Chest2 are out of reach, the free barrel and Chest1 are not.
            Assert.Equal(new[] { true, true, false, false }, new[] { barrel, P("Chest1"), P("Chest2"), large }.Select(o => WorldInteraction.Available(a, o)));
            Assert.False(WorldInteraction.Use(a, large)); Assert.Equal(40u, G.Master.money);
            int items = Items(a.Body.inventory);
            Assert.True(WorldInteraction.Use(a, P("Chest1"))); G.Frames(1);
            Assert.Equal((40u - (uint)P("Chest1").cost, items + 1), (G.Master.money, Items(a.Body.inventory)));
            Assert.False(WorldInteraction.Available(a, P("Chest1"))); Assert.False(WorldInteraction.Use(a, P("Chest1")));
            Assert.True(WorldInteraction.Use(a, recorder)); Assert.Same(a.Body.GetComponent<Interactor>(), recorder.By);
            Assert.False(WorldInteraction.Use(a, TeleporterInteraction.instance)); Assert.True(TeleporterInteraction.instance.isIdle);
        }
        finally { foreach (var o in made) Object.Destroy(o); G.Frames(1); restore(); }
    }
}
