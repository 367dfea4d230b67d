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

/// <summary>J8-J11, J21-J23 and WorldInteraction, driven through the host's world and the actor's tile codes.</summary>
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
    static string[] Names(ArcadeActor a) => a.OfferLabels.Select(l => l.Split('\n')[0]).ToArray();
    static int Items(Inventory inventory) => ItemCatalog.allItems.Sum(inventory.GetItemCountPermanent);
    static T Named<T>(string name) where T : Component => Object.FindObjectsOfType<T>().Single(c => c.name.Replace("(Clone)", "") == name);

    /// <summary>Puts the attack wins back (the E-SHOP count other tests read).</summary>
    static void Restore(ArcadeActor a, int wins)
    {
        var attacks = ArcadeProgress.Attacks(a); while (!attacks.ShopReady) attacks.Succeed(); attacks.Visit();
        for (int i = 0; i < wins; i++) attacks.Succeed();
    }
    /// <summary>The next game dealt is one the test can read and win: Blackjack or Taipei.</summary>
    static void Stack(ArcadeActor a)
    {
        var hidden = ArcadeProgress.State(a).HiddenGames;
        for (int seed = 0; ; seed++)
            if (new MicrogameDeck(seed).NextHidden(hidden) is MicrogameKind.Blackjack or MicrogameKind.Taipei) { deck.SetValue(a, new MicrogameDeck(seed)); return; }
    }
    static void Win(ArcadeActor a)
    {
        Assert.Equal(ArcadePhase.Playing, a.Phase);
        int[] free = { 0, 2, 3, 5 };
        if (a.Kind == MicrogameKind.Blackjack) Tap(a, a.Blackjack.Click(0) > 0 ? 0 : 1);
        else foreach (int tile in free.Where(i => free.Count(j => a.Tiles[j] == a.Tiles[i]) == 2)) Tap(a, tile);
        G.Run("wait 0.6"); Assert.Equal(ArcadePhase.Won, a.Phase);
    }

    [Fact]
    public void SupportHealsAfterAWinGivesOneStackAndRebootsAFallenAlly()
    {
        var a = Fresh(); var ally = G.Ally; ItemIndex hoof = RoR2Content.Items.Hoof.itemIndex;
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
        a.Body.inventory.RemoveItemPermanent(hoof, 1);
        // A fallen ally is rebooted while a third player still stands (with no one standing the cursor goes too).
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
    public void SupportRefusesAGiftToAFallenAllyAndARebootThatWouldEmptyIntegrity()
    {
        var a = Fresh(); ItemIndex hoof = RoR2Content.Items.Hoof.itemIndex; a.Body.inventory.GiveItemPermanent(hoof, 1); int mine = a.Body.inventory.GetItemCountPermanent(hoof);
        Pick(a, "SUPPORT"); Pick(a, "Ally"); G.Run("wait 1.9"); Tap(a, -101);
        // The ally falls while the gift list is open: the transfer is refused and nothing moves.
        var body = G.Ally.GetBody(); a.Target = body; body.healthComponent.health = 0;
        Assert.False(PlayerSupport.Give(a, hoof));
        Assert.Equal(mine, a.Body.inventory.GetItemCountPermanent(hoof));
        body.healthComponent.health = body.healthComponent.fullHealth; a.Body.inventory.RemoveItemPermanent(hoof, 1);
        Assert.False(PlayerSupport.Eligible(a, a.Body));
    }

    [Fact]
    public void InteractUsesChestsRouletteMultishopShrineAndDroneFromTheWorld()
    {
        var a = Fresh(); var inventory = a.Body.inventory;
        Open(a, ActionPage.Chest);
        Assert.Equal(new[] { "Chest1", "Chest2", "CasinoChest", "ShrineChance" }, Names(a));
        uint money = G.Master.money; int items = Items(inventory);
        Pick(a, "Chest1");
        Assert.Equal((money - 25, items + 1), (G.Master.money, Items(inventory)));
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
        int drones = CharacterBody.readOnlyInstancesList.Count(b => b.name.StartsWith("Drone1Body") && b.teamComponent.teamIndex == TeamIndex.Player);
        money = G.Master.money; Tap(a, -10);
        Assert.Equal(drones + 1, CharacterBody.readOnlyInstancesList.Count(b => b.name.StartsWith("Drone1Body") && b.teamComponent.teamIndex == TeamIndex.Player));
        Assert.True(G.Master.money < money);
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
        var zone = Named<MultiBodyTrigger>("CheckpointZone");
        Assert.DoesNotContain(WorldInteraction.List(a, ActionPage.Shrine), o => o is ProgressZoneOffer);
        Assert.False(ProgressZones.Accept(a, zone));
    }

    [Fact]
    public void IdleTeleporterRefusesUntilTenStageFightsThenChargesWithTheCursorInside()
    {
        var a = Fresh(); var teleporter = TeleporterInteraction.instance; int wins = ArcadeProgress.Attacks(a).Successes;
        for (int i = 0; i < 9; i++) ArcadeProgress.WonFight(a);
        Pick(a, "INTERACT"); Assert.Contains("TELEPORT\n9 / 10 FIGHTS", a.OfferLabels);
        Tap(a, -102); Pick(a, "Teleporter"); G.Run("wait 1.9"); Tap(a, -10);
        Assert.True(teleporter.isIdle); Assert.Equal(ArcadePhase.Offer, a.Phase);
        ArcadeProgress.WonFight(a); Tap(a, -10);
        Assert.True(teleporter.isCharging); Assert.Equal(ArcadePhase.Interlude, a.Phase);
        var zone = teleporter.holdoutZoneController; Vector3 far = teleporter.transform.position + Vector3.up * 500;
        Assert.True(HoldoutZoneController.IsBodyInChargingRadius(zone, far, 1f, a.Body));
        Assert.False(HoldoutZoneController.IsBodyInChargingRadius(zone, far, 1f, G.Ally.GetBody()));
        G.Run("wait 0.5"); Assert.True(zone.charge > 0f); Restore(a, wins);
    }

    [Fact]
    public void CompletedStageRaisesMaximumAndIntegrityOnceAndNotAfterALoss()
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
        var a = Fresh(); var inventory = a.Body.inventory;
        var given = new[] { RoR2Content.Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid, RoR2Content.Items.Bear, RoR2Content.Items.Hoof, RoR2Content.Items.Behemoth, Plugin.PaperClip };
        int capacity = a.HideCapacity, wins = ArcadeProgress.Attacks(a).Successes;
        foreach (var item in given) inventory.GiveItemPermanent(item.itemIndex, 2);
        try
        {
            Assert.Equal(new[] { 2, 2, 2, 0, 0, 0 }, given.Select(i => inventory.GetItemCountEffective(i)));
            G.Run("wait 0.2"); Assert.Equal(capacity + 2, a.HideCapacity);
            var slot = a.GetComponent<EquipmentSlot>();
            Assert.False(slot.enabled);
            inventory.SetEquipmentIndex(DLC1Content.Equipment.MultiShopCard.equipmentIndex); G.Run("wait 0.1"); Assert.True(slot.enabled);
            inventory.SetEquipmentIndex(EquipmentIndex.None); G.Run("wait 0.1"); Assert.False(slot.enabled);
            // Two Behemoths blast 8 m around the target: the other lemurian, 5 m away, is hurt, while the
            // cursor's own body is nowhere near it.
            var lemurians = CharacterBody.readOnlyInstancesList.Where(b => b.teamComponent.teamIndex == TeamIndex.Monster).ToList();
            Stack(a); Pick(a, "ATTACK"); G.Run("wait 3.1");
            var target = a.Target; var other = lemurians.Single(b => b != target);
            a.MoveWorld(new Vector3(0, 100, 0));
            Win(a);
            Assert.False(target);
            Assert.True(other.healthComponent.health < other.healthComponent.fullHealth);
        }
        finally { foreach (var item in given) inventory.RemoveItemPermanent(item.itemIndex, 2); Restore(a, wins); }
    }

    [Fact]
    public void DropsOfUsedObjectsGoToTheUserAndBossDropsGoToPlayersInTurn()
    {
        var a = Fresh(); G.Ally.money = 1000; var inventory = a.Body.inventory;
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
        var a = Fresh(40); var made = new List<GameObject>();
        T Make<T>(string name, int cost = 0) where T : Component
        {
            var o = new GameObject(name); made.Add(o); o.AddComponent<BoxCollider>();
            if (typeof(T) != typeof(Recorder)) o.AddComponent<PurchaseInteraction>().cost = cost;
            return o.GetComponent<T>() ?? o.AddComponent<T>();
        }
        GenericPickupController Drop(ItemIndex item, EquipmentIndex equipment = EquipmentIndex.None, float decay = 0)
        {
            var info = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(item != ItemIndex.None ? PickupCatalog.FindPickupIndex(item) : PickupCatalog.FindPickupIndex(equipment)) { decayValue = decay } };
            var pickup = GenericPickupController.CreatePickup(ref info); made.Add(pickup.gameObject); return pickup;
        }
        try
        {
            var hoof = Object.FindObjectsOfType<GenericPickupController>().Single();
            var large = Make<ChestBehavior>("LargeChest", 1000); var barrel = Make<ChestBehavior>("Barrel1");
            var gold = Make<PurchaseInteraction>("GoldBarrel"); var turret = Make<PurchaseInteraction>("Turret1Broken", 30); var portal = Make<PurchaseInteraction>("PortalShop");
            var recorder = Make<Recorder>("Recorder");
            var knurl = Drop(RoR2Content.Items.Knurl.itemIndex); var temp = Drop(RoR2Content.Items.Missile.itemIndex, decay: 1);
            var card = Drop(ItemIndex.None, DLC1Content.Equipment.MultiShopCard.equipmentIndex); var life = Drop(RoR2Content.Items.ExtraLife.itemIndex);
            MonoBehaviour P(string name) => Named<PurchaseInteraction>(name);
            Assert.Equal(new MonoBehaviour[] { barrel.GetComponent<PurchaseInteraction>(), P("Chest1"), P("Chest2"), large.GetComponent<PurchaseInteraction>(), P("CasinoChest"), P("ShrineChance") },
                WorldInteraction.List(a, ActionPage.Chest));
            Assert.Equal(new MonoBehaviour[] { knurl, life, hoof, card, temp }, WorldInteraction.List(a, ActionPage.Item));
            var shrine = WorldInteraction.List(a, ActionPage.Shrine);
            Assert.Equal(new object[] { gold, Named<MultiShopController>("TripleShop"), recorder }, shrine.Where(o => !(o is ProgressZoneOffer)));
            Assert.Equal(new MonoBehaviour[] { P("Drone1Broken"), turret }, WorldInteraction.List(a, ActionPage.Drone));
            Assert.Equal(new MonoBehaviour[] { TeleporterInteraction.instance, portal }, WorldInteraction.List(a, ActionPage.Teleport));
            Assert.Empty(WorldInteraction.List(a, ActionPage.Main));
            // $40: the large chest and Chest2 are out of reach, the free barrel and Chest1 are not.
            Assert.Equal(new[] { true, true, false, false }, new[] { barrel.GetComponent<PurchaseInteraction>(), P("Chest1"), P("Chest2"), large.GetComponent<PurchaseInteraction>() }.Select(o => WorldInteraction.Available(a, o)));
            Assert.False(WorldInteraction.Use(a, large.GetComponent<PurchaseInteraction>())); Assert.Equal(40u, G.Master.money);
            int items = Items(a.Body.inventory);
            Assert.True(WorldInteraction.Use(a, P("Chest1"))); G.Frames(1);
            Assert.Equal((15u, items + 1), (G.Master.money, Items(a.Body.inventory)));
            Assert.False(WorldInteraction.Available(a, P("Chest1"))); Assert.False(WorldInteraction.Use(a, P("Chest1")));
            Assert.True(WorldInteraction.Use(a, recorder)); Assert.Same(a.Body.GetComponent<Interactor>(), recorder.By);
            Assert.False(WorldInteraction.Use(a, TeleporterInteraction.instance)); Assert.True(TeleporterInteraction.instance.isIdle);
        }
        finally { foreach (var o in made) Object.Destroy(o); G.Frames(1); }
    }
}
