/*
 * Decides which items count for characters whose body prefab carries an ArcadeActor by hooking
 * inventory lookups, stat recalculation, hit and death events, and effect spawning. Install
 * registers the hooks. Stats sets statsInventory while a body recalculates, and InCombat sets
 * procActor and procPoint while on-hit and on-death logic runs, so Effective can pass damage or
 * proc items through only inside those scopes. The same proc context moves projectiles, orbs and
 * effects from the body to the hit point. LocalBankClient loads and saves a per-profile bank
 * record and reports through ArcadeNetwork.BankSync, LocalFeedback plays embedded result sounds,
 * and ArcadeMarket builds buy and sell listings once per active scene with MarketRules.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using MonoMod.RuntimeDetour;
using RoR2;
using RoR2.Projectile;
using RoR2.Orbs;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.SceneManagement;

namespace EntertainmentPack;

/// <summary>
/// Static scope state is saved and restored around each hooked call, so nested calls unwind to the
/// outer value instead of clearing it.
/// </summary>
internal static class ItemPolicy
{
    /// <summary>
    /// Non-null only while RecalculateStats runs for an arcade body; Effective and Permanent
    /// compare inventories against it.
    /// </summary>
    private static Inventory statsInventory;
    /// <summary>
    /// Set by InCombat to the acting actor and hit point, and read by Origin, Orb and Effect to
    /// relocate spawned objects.
    /// </summary>
    private static ArcadeActor procActor;
    private static Vector3 procPoint;
    private static Hook pageHook;
    /// <summary>
    /// Reflection lookups run once; each may be null when the member is absent, and every use
    /// checks for that before calling.
    /// </summary>
    private static readonly FieldInfo displayInventory = typeof(RoR2.UI.ItemInventoryDisplay).GetField("inventory",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// When null, Raw and Display fall back to GetItemCountPermanent.
    /// </summary>
    private static readonly MethodInfo total = typeof(Inventory).GetMethod("GetItemCountTotal", new[] { typeof(ItemIndex) });
    /// <summary>
    /// The compiler-generated backing field is written directly so luck can be overridden for the
    /// duration of InCombat.
    /// </summary>
    private static readonly FieldInfo luck = typeof(CharacterMaster).GetField("<luck>k__BackingField",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo disabled = typeof(Inventory).GetMethod("IsItemDisabled", new[] { typeof(ItemIndex) });
    private static readonly MethodInfo bodyInventoryChanged = typeof(CharacterBody).GetMethod("OnInventoryChanged",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private static readonly MethodInfo rebuild = typeof(Inventory).GetMethod("UpdateAllEffectiveItemStacks",
        BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
    /// <summary>
    /// Resolved by name; when the enum has no such value, only the item names listed in
    /// MovementActive count as movement items.
    /// </summary>
    private static readonly ItemTag? mobility =
        Enum.TryParse<ItemTag>("MobilityRelated", out var tag) ? tag : (ItemTag?)null;

    /// <summary>
    /// Effective stacks are rebuilt first so the body's inventory-changed handler reads the new
    /// counts, for example after Deployed changes.
    /// </summary>
    internal static void RefreshMovement(CharacterBody body) {
        if (body.inventory) Refresh(body.inventory);
        bodyInventoryChanged?.Invoke(body, null);
    }

    /// <summary>
    /// Ownership comes from the master's bodyPrefab rather than the live body, so it already holds
    /// before a body spawns.
    /// </summary>
    private static bool Own(Inventory inventory) {
        var master = inventory.GetComponent<CharacterMaster>();
        return master && master.bodyPrefab && master.bodyPrefab.GetComponent<ArcadeActor>() != null;
    }

    /// <summary>
    /// These items are never filtered, so Bear keeps its effective count for BlocksFailure.
    /// </summary>
    private static bool Allowed(ItemIndex item) =>
        item == RoR2Content.Items.ExtraLife.itemIndex ||
        item == DLC1Content.Items.ExtraLifeVoid.itemIndex ||
        item == RoR2Content.Items.Bear.itemIndex;

    /// <summary>
    /// Movement items count only while the live body's actor is Deployed; an item qualifies by the
    /// mobility tag or by one of the listed names.
    /// </summary>
    private static bool MovementActive(Inventory inventory, ItemIndex item) {
        var master = inventory.GetComponent<CharacterMaster>();
        var body = master ? master.GetBody() : null;
        var actor = body ? body.GetComponent<ArcadeActor>() : null;
        if (!actor || !actor.Deployed) return false;
        var def = ItemCatalog.GetItemDef(item);
        return def && (mobility.HasValue && def.ContainsTag(mobility.Value) ||
            def.name == "Hoof" || def.name == "SprintBonus" ||
            def.name == "SprintOutOfCombat" || def.name == "Feather" || def.name == "JumpBoost");
    }

    /// <summary>
    /// Stricter filter used during stat recalculation: the item needs the Damage tag and must not
    /// carry Healing.
    /// </summary>
    private static bool CombatAllowed(ItemIndex item) {
        var def = ItemCatalog.GetItemDef(item);
        return def && !def.ContainsTag(ItemTag.Healing) && def.ContainsTag(ItemTag.Damage);
    }

    /// <summary>
    /// Looser filter used during hit and death handling: anything not tagged Healing, apart from
    /// the two excluded items.
    /// </summary>
    private static bool ProcAllowed(ItemIndex item) {
        var def = ItemCatalog.GetItemDef(item);
        return def && !def.ContainsTag(ItemTag.Healing) &&
               item != RoR2Content.Items.BarrierOnKill.itemIndex &&
               item != RoR2Content.Items.HeadHunter.itemIndex;
    }

    /// <summary>
    /// Reads the unfiltered count through GetItemCountTotal, which has no hook here; the fallback
    /// goes through the Permanent hook.
    /// </summary>
    private static int Raw(Inventory inventory, ItemIndex item) =>
        total == null ? inventory.GetItemCountPermanent(item) : (int)total.Invoke(inventory, new object[] { item });

    /// <summary>
    /// Yields 0 when the whole inventory is disabled or the item itself is reported disabled.
    /// </summary>
    private static int ActiveRaw(Inventory inventory, ItemIndex item) =>
        inventory.inventoryDisabled || disabled?.Invoke(inventory, new object[] { item }) is true ? 0 :
        Raw(inventory, item);

    /// <summary>
    /// True for the inventory being recalculated, or for the acting actor's inventory inside
    /// InCombat.
    /// </summary>
    private static bool CombatScope(Inventory inventory) =>
        inventory == statsInventory || (procActor && procActor.Body.inventory == inventory);

    /// <summary>
    /// Swaps in the proc context and sets luck to Clover minus LunarBadLuck (3 Clover and 1
    /// LunarBadLuck give luck 2). The nested finally restores the proc context even if restoring
    /// luck throws.
    /// </summary>
    internal static void InCombat(ArcadeActor actor, Vector3 point, Action action) {
        var oldActor = procActor;
        var oldPoint = procPoint;
        procActor = actor;
        procPoint = point;
        var master = actor ? actor.Body.master : null;
        var oldLuck = master ? master.luck : 0f;
        try {
            if (master && luck != null)
                luck.SetValue(master, (float)(ActiveRaw(master.inventory, RoR2Content.Items.Clover.itemIndex) -
                    ActiveRaw(master.inventory, RoR2Content.Items.LunarBadLuck.itemIndex)));
            action();
        } finally {
            try { if (master && luck != null) luck.SetValue(master, oldLuck); }
            finally { procActor = oldActor; procPoint = oldPoint; }
        }
    }

	/// <summary>
	/// TryPageRegen is looked up by name and detoured with a MonoMod Hook; when it is absent, page
	/// regeneration is simply left alone.
	/// </summary>
	internal static void Install() {
        On.RoR2.GlobalEventManager.OnHitEnemy += Hit;
        On.RoR2.GlobalEventManager.OnHitAll += HitAll;
        On.RoR2.GlobalEventManager.OnCharacterDeath += Death;
        On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo += Projectile;
        On.RoR2.Orbs.OrbManager.AddOrb += Orb;
        On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool += Effect;
        On.RoR2.EffectManager.SimpleMuzzleFlash += Muzzle;
		On.RoR2.Inventory.CalculateEffectiveItemStacks += Calculate;
		On.RoR2.Inventory.GetItemCountEffective_ItemIndex += Effective;
		On.RoR2.Inventory.GetItemCountPermanent_ItemIndex += Permanent;
		On.RoR2.CharacterBody.RecalculateStats += Stats;
		On.RoR2.CharacterBody.OnEquipmentGained += Equipment;
		On.RoR2.UI.ItemInventoryDisplay.OnInventoryChanged += Display;
        var tryPageRegen = typeof(CharacterMaster).GetMethod("TryPageRegen",
            BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
        if (tryPageRegen != null)
            pageHook = new Hook(tryPageRegen, new Action<Action<CharacterMaster>, CharacterMaster>(PageRegen));
    }

    /// <summary>
    /// Mirrors Install and clears the static scope so no stale inventory or actor survives.
    /// </summary>
    internal static void Uninstall() {
        On.RoR2.GlobalEventManager.OnHitEnemy -= Hit;
        On.RoR2.GlobalEventManager.OnHitAll -= HitAll;
        On.RoR2.GlobalEventManager.OnCharacterDeath -= Death;
        On.RoR2.Projectile.ProjectileManager.FireProjectile_FireProjectileInfo -= Projectile;
        On.RoR2.Orbs.OrbManager.AddOrb -= Orb;
        On.RoR2.EffectManager.SpawnEffect_GameObject_EffectData_bool -= Effect;
        On.RoR2.EffectManager.SimpleMuzzleFlash -= Muzzle;
		On.RoR2.Inventory.CalculateEffectiveItemStacks -= Calculate;
		On.RoR2.Inventory.GetItemCountEffective_ItemIndex -= Effective;
		On.RoR2.Inventory.GetItemCountPermanent_ItemIndex -= Permanent;
		On.RoR2.CharacterBody.RecalculateStats -= Stats;
		On.RoR2.CharacterBody.OnEquipmentGained -= Equipment;
		On.RoR2.UI.ItemInventoryDisplay.OnInventoryChanged -= Display;
        pageHook?.Dispose();     
        pageHook = null;
        statsInventory = null;
        procActor = null;
    }

	/// <summary>
	/// Triggers UpdateAllEffectiveItemStacks so Calculate reruns for every item; it does nothing
	/// when the method was not found.
	/// </summary>
	internal static void Refresh(Inventory inventory) =>
		rebuild?.Invoke(inventory, null);

	/// <summary>
	/// Baseline outside combat: the cached effective stack is 0 for arcade inventories unless the
	/// item is allowed or movement is active.
	/// </summary>
	private static int Calculate(On.RoR2.Inventory.orig_CalculateEffectiveItemStacks orig,
		Inventory self, ItemIndex item) =>
		Own(self) && !Allowed(item) && !MovementActive(self, item) ? 0 : orig(self, item);

	/// <summary>
	/// Checks run in order: allowed items go to orig, movement items to ActiveRaw, and in-scope
	/// items that pass the scope's filter and are not disabled get Raw. Everything else is 0, so a
	/// Damage item reads 0 outside Stats and InCombat but its full count during Stats.
	/// </summary>
	private static int Effective(On.RoR2.Inventory.orig_GetItemCountEffective_ItemIndex orig,
		Inventory self, ItemIndex item) {
		if (!Own(self) || Allowed(item)) return orig(self, item);
        if (MovementActive(self, item)) return ActiveRaw(self, item);
        if (CombatScope(self) && (self == statsInventory ? CombatAllowed(item) : ProcAllowed(item)) &&
            !self.inventoryDisabled &&
            !(disabled?.Invoke(self, new object[] { item }) is true)) return Raw(self, item);
        return 0;
	}

	/// <summary>
	/// Filters only during stat recalculation; every other caller sees the real permanent count.
	/// </summary>
	private static int Permanent(On.RoR2.Inventory.orig_GetItemCountPermanent_ItemIndex orig,
		Inventory self, ItemIndex item) =>
		self == statsInventory && !Allowed(item) && !CombatAllowed(item) &&
        !MovementActive(self, item) ? 0 : orig(self, item);

	/// <summary>
	/// Non-arcade bodies leave the current value in place; the finally restores the outer value
	/// even if orig throws.
	/// </summary>
	private static void Stats(On.RoR2.CharacterBody.orig_RecalculateStats orig, CharacterBody self) {
		var oldInventory = statsInventory;
		if (self.GetComponent<ArcadeActor>()) statsInventory = self.inventory;
		try { orig(self); } finally { statsInventory = oldInventory; }
	}

	/// <summary>
	/// Arcade bodies skip equipment-gain processing entirely.
	/// </summary>
	private static void Equipment(On.RoR2.CharacterBody.orig_OnEquipmentGained orig,
		CharacterBody self, EquipmentDef definition) {
		if (!self.GetComponent<ArcadeActor>()) orig(self, definition);
	}

	/// <summary>
	/// Arcade masters skip page regeneration.
	/// </summary>
	private static void PageRegen(Action<CharacterMaster> orig, CharacterMaster self) {
		if (!self.bodyPrefab || !self.bodyPrefab.GetComponent<ArcadeActor>()) orig(self);
	}

	/// <summary>
	/// After the normal refresh, the shown counts are replaced with unfiltered totals, so arcade
	/// players see every item they hold even though the effective counts are zero. The counts array
	/// is indexed by ItemIndex.
	/// </summary>
	private static void Display(On.RoR2.UI.ItemInventoryDisplay.orig_OnInventoryChanged orig,
		RoR2.UI.ItemInventoryDisplay self) {
		orig(self);
		if (!self.isActiveAndEnabled) return;
		var inventory = displayInventory?.GetValue(self) as Inventory;
		if (!inventory || !Own(inventory)) return;
		var counts = new int[ItemCatalog.itemCount];
		foreach (var item in ItemCatalog.allItems) counts[(int)item] = total != null ?
			(int)total.Invoke(inventory, new object[] { item }) : inventory.GetItemCountPermanent(item);
		self.SetItems(inventory.itemAcquisitionOrder, counts);
	}

	private static ArcadeActor Actor(GameObject source) =>
		source ? source.GetComponent<ArcadeActor>() : null;

	/// <summary>
	/// Runs on-hit logic inside the attacker's proc context at the damage position.
	/// </summary>
	private static void Hit(On.RoR2.GlobalEventManager.orig_OnHitEnemy orig,
		GlobalEventManager self, DamageInfo damage, GameObject victim) =>
		InCombat(Actor(damage.attacker), damage.position, () => orig(self, damage, victim));

	private static void HitAll(On.RoR2.GlobalEventManager.orig_OnHitAll orig,
		GlobalEventManager self, DamageInfo damage, GameObject victim) =>
		InCombat(Actor(damage.attacker), damage.position, () => orig(self, damage, victim));

	/// <summary>
	/// Uses the victim's core position, falling back to the damage position when the victim body is
	/// gone.
	/// </summary>
	private static void Death(On.RoR2.GlobalEventManager.orig_OnCharacterDeath orig,
		GlobalEventManager self, DamageReport report) =>
		InCombat(report.attackerBody ? report.attackerBody.GetComponent<ArcadeActor>() : null,
			report.victimBody ? report.victimBody.corePosition : report.damageInfo.position,
			() => orig(self, report));

	/// <summary>
	/// The hit point applies only to the actor currently inside InCombat; other actors use their
	/// Focus.
	/// </summary>
	private static Vector3 Origin(ArcadeActor actor) => procActor == actor ? procPoint : actor.Focus;

	/// <summary>
	/// Only spawns within 4 units of the body core (16 is 4 squared) are moved, so projectiles
	/// fired from elsewhere keep their position.
	/// </summary>
	private static void Projectile(On.RoR2.Projectile.ProjectileManager.orig_FireProjectile_FireProjectileInfo orig,
		ProjectileManager self, FireProjectileInfo info) {
		var actor = Actor(info.owner);
		if (actor && (info.position - actor.Body.corePosition).sqrMagnitude < 16f) info.position = Origin(actor);
		orig(self, info);
	}

	/// <summary>
	/// Not every Orb subclass declares a public attacker field, so it is read by reflection,
	/// falling back to procActor when none is found.
	/// </summary>
	private static void Orb(On.RoR2.Orbs.OrbManager.orig_AddOrb orig, OrbManager self, Orb orb) {
		var attacker = orb.GetType().GetField("attacker", BindingFlags.Instance | BindingFlags.Public)
			?.GetValue(orb) as GameObject;
		var actor = Actor(attacker) ?? procActor;
		if (actor && (orb.origin - actor.Body.corePosition).sqrMagnitude < 16f) orb.origin = Origin(actor);
		orig(self, orb);
	}

	/// <summary>
	/// Effects rooted under an arcade actor are dropped; others near the proc actor's body are
	/// moved to the hit point.
	/// </summary>
	private static void Effect(On.RoR2.EffectManager.orig_SpawnEffect_GameObject_EffectData_bool orig,
		GameObject prefab, EffectData data, bool transmit) {
        if (data.rootObject && data.rootObject.GetComponentInParent<ArcadeActor>()) return;
		if (procActor && (data.origin - procActor.Body.corePosition).sqrMagnitude < 16f)
			data.origin = procPoint;
		orig(prefab, data, transmit);
	}

	/// <summary>
	/// Muzzle flashes on any arcade hierarchy are suppressed.
	/// </summary>
	private static void Muzzle(On.RoR2.EffectManager.orig_SimpleMuzzleFlash orig,
		GameObject prefab, GameObject parent, string muzzle, bool transmit) {
		if (parent && parent.GetComponentInParent<ArcadeActor>()) return;
		orig(prefab, parent, muzzle, transmit);
	}

	/// <summary>
	/// Random.value times 100 gives a roll from 0 to 100, which succeeds when it falls below
	/// BlockChance for the Bear count.
	/// </summary>
	internal static bool BlocksFailure(ArcadeActor actor) {
		var count = actor.Body.inventory.GetItemCountEffective(RoR2Content.Items.Bear);
		return UnityEngine.Random.value * 100f < IntegrityRules.BlockChance(count);
	}
}

/// <summary>
/// Each access to Store builds a new BankStore over persistentDataPath/MicroGamer/Bank.
/// </summary>
internal static class LocalBankClient
{
    /// <summary>
    /// Maps an actor's instance ID to the unscaled time before which no new load is sent.
    /// </summary>
    private static readonly Dictionary<int, float> sent = new();
    private static BankStore Store =>
        new(Path.Combine(Application.persistentDataPath, "MicroGamer", "Bank"));

    /// <summary>
    /// Throws IOException when no profile file name is available; Tick catches it and retries on a
    /// later tick.
    /// </summary>
    private static string Owner(ArcadeActor actor) {
        var user = PlayerSupport.User(actor.Body);
        var profile = user ? user.localUser?.userProfile : null;
        if (profile == null || string.IsNullOrEmpty(profile.fileName))
            throw new IOException("Local bank profile is not ready.");
        return "profile:" + profile.fileName;
    }

    internal static void Clear() => sent.Clear();

    /// <summary>
    /// For each local arcade actor whose bank is not initialized, a load is sent at most every 2
    /// seconds. If loading fails, the message is still sent without Success being set.
    /// </summary>
    internal static void Tick() {
        foreach (var local in NetworkUser.readOnlyLocalPlayersList) {
            var body = local.localUser?.cachedBody;
            var actor = body ? body.GetComponent<ArcadeActor>() : null;
            if (actor && !actor.BankInitialized) {
                var id = actor.GetInstanceID();
                if (sent.TryGetValue(id, out var next) && Time.unscaledTime < next) continue;
                // The retry time is stamped before Owner runs, so an unready profile also waits
                // the full 2 seconds.
                sent[id] = Time.unscaledTime + 2f;
                string owner;
                try { owner = Owner(actor); } catch (IOException) { continue; }
                var message = new FinanceMessage { BodyId = actor.netId, Operation = 200 };
                try {
                    var record = Store.LoadRecord(owner);
                    message.Amount = record.Balance;
                    message.Generation = record.Generation;
                    message.Success = true;
                } catch (Exception e) {
                    Debug.LogWarning("MICRO-GAMER local bank: " + e.Message);
                }
                ArcadeNetwork.BankSync(actor, message);
            }
        }
        // Throttle entries are dropped whenever no run exists, so a new run starts without
        // waiting.
        if (!Run.instance) sent.Clear();
    }

    /// <summary>
    /// The response starts with Operation 203 and becomes OffshoreCommitted only when Apply returns
    /// true. Any exception, including an unready profile, keeps 203, and the response is always
    /// sent with the request's Transaction echoed.
    /// </summary>
    internal static void Save(ArcadeActor actor, FinanceMessage request) {
        var response = new FinanceMessage { BodyId = actor.netId, Operation = 203, Transaction = request.Transaction };
        try {
            if (Store.Apply(Owner(actor), request.Before, request.Amount,
                    request.Transaction, request.Generation))
                response.Operation = (byte)FinanceResponse.OffshoreCommitted;
        } catch (Exception exception) {
            Debug.LogError("MICRO-GAMER local bank write: " + exception.Message);
        }
        ArcadeNetwork.BankSync(actor, response);
    }
}

/// <summary>
/// Plays result and notice sounds for the local actor on two separate outputs; after the first
/// exception it sets failed and stops for good.
/// </summary>
internal sealed class LocalFeedback : MonoBehaviour
{
    private ArcadeActor actor;
    private bool failed;
    private readonly Channel result = new();
    private readonly Channel clippy = new();
    /// <summary>
    /// uint.MaxValue marks that nothing has been played yet.
    /// </summary>
    private uint resultRound = uint.MaxValue;
    private uint notice = uint.MaxValue;

    private sealed class Channel : IDisposable
    {
        private readonly WaveOutput output = new();

        /// <summary>
        /// A missing resource throws, which Tick turns into a permanent failure. The stream is
        /// buffered because WaveAudio.Decode takes a byte array.
        /// </summary>
        internal void Play(string key) {
            using var source = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("EntertainmentPack.Audio." + key + ".wav")
                ?? throw new InvalidDataException("Missing feedback sound: " + key);
            using var buffered = new MemoryStream();
            source.CopyTo(buffered);
            output.Play(WaveAudio.Decode(buffered.ToArray()), Plugin.FeedbackVolume);
            Debug.Log("Micro-gamer: playing local feedback " + key);
        }

        /// <summary>
        /// Output is polled before the pause state is applied.
        /// </summary>
        internal void Tick(bool paused) {
            output.Poll();
            output.Pause(paused);
        }

        public void Dispose() => output.Dispose();
    }

    /// <summary>
    /// Switching actors disposes both outputs and resets the markers so the new actor's state can
    /// play. A missing or dead actor stops sound, and while blocked nothing new starts.
    /// </summary>
    internal void Tick(ArcadeActor current, bool blocked) {
        if (failed) return;
        try {
            if (actor != current) { result.Dispose(); clippy.Dispose(); actor = current; resultRound = notice = uint.MaxValue; }
            if (!current || !current.Body.healthComponent.alive) { result.Dispose(); clippy.Dispose(); return; }
            result.Tick(blocked);
            clippy.Tick(blocked);
            // Markers stay unchanged while blocked, so a pending result still plays once unblocked
            // if the phase is still Won or Lost.
            if (blocked) return;
            // Plays at most once per round.
            if ((current.Phase == ArcadePhase.Won || current.Phase == ArcadePhase.Lost) && current.Round != resultRound) {
                resultRound = current.Round;
                result.Play(current.Phase == ArcadePhase.Won ? "Success" : "Failure");
            }
            // Plays at most once per NoticeId.
            if (current.ClippyNotice && current.NoticeId != notice) {
                notice = current.NoticeId;
                clippy.Play("ClippySummon");
            }
        } catch (Exception exception) {
            failed = true;
            Debug.LogWarning("Micro-gamer feedback audio: " + exception.Message);
            Cleanup();
        }
    }

    private void Cleanup() {
        try { result.Dispose(); clippy.Dispose(); }
        catch (Exception exception) { Debug.LogWarning("Micro-gamer feedback cleanup: " + exception.Message); }
    }

    private void OnDestroy() => Cleanup();
}

/// <summary>
/// Listings are rebuilt when the active scene handle changes, and Revision increments on each
/// rebuild.
/// </summary>
internal sealed class ArcadeMarket : MonoBehaviour
{
    private int scene = -1;
    internal uint Revision;
    internal uint ChestPrice;
    internal MarketListing[] Buying = Array.Empty<MarketListing>();
    internal MarketListing[] Selling = Array.Empty<MarketListing>();

    /// <summary>
    /// Adds the component to the master on first use, then makes sure the listings match the
    /// current scene.
    /// </summary>
    internal static ArcadeMarket For(ArcadeActor actor) {
        var master = actor.Body.master;
        var market = master.GetComponent<ArcadeMarket>();
        if (!market) market = master.gameObject.AddComponent<ArcadeMarket>();
        market.EnsureStage();
        return market;
    }

    /// <summary>
    /// Without a run the pool is empty and both lists come back empty. Buying is generated before
    /// Selling from the same Random, whose seed mixes tick count, instance ID and scene handle.
    /// </summary>
    private void EnsureStage() {
        var handle = SceneManager.GetActiveScene().handle;
        if (scene == handle) return;
        scene = handle;
        Revision++;
        ChestPrice = RunDifficulty.NormalChestCost;
        var pool = new List<MarketItem>();
        var seen = new HashSet<int>();
        if (Run.instance) {
            Collect(Run.instance.availableTier1DropList, MarketRarity.White, pool, seen);
            Collect(Run.instance.availableTier2DropList, MarketRarity.Green, pool, seen);
            Collect(Run.instance.availableTier3DropList, MarketRarity.Legendary, pool, seen);
            Collect(Run.instance.availableBossDropList, MarketRarity.Yellow, pool, seen);
        }
        var random = new System.Random(Environment.TickCount ^ GetInstanceID() ^ handle * 7919);
        // random.Next(11) yields 0 to 10, giving 10 to 20 buyers; Next(5) yields 0 to 4, giving 1
        // to 5 sellers.
        Buying = MarketRules.Generate(pool, MarketRules.BuyerCount(random.Next(11)), ChestPrice, random);
        Selling = MarketRules.Generate(pool, MarketRules.SellerCount(random.Next(5)), ChestPrice, random);
    }

    /// <summary>
    /// Because seen is shared across calls, an item listed in several tiers keeps the rarity of the
    /// first list collected. Non-item pickups and hidden items are skipped.
    /// </summary>
    private static void Collect(List<PickupIndex> pickups, MarketRarity rarity,
        List<MarketItem> pool, HashSet<int> seen) {
        foreach (var pickup in pickups) {
            var definition = PickupCatalog.GetPickupDef(pickup);
            if (definition == null || definition.itemIndex == ItemIndex.None || !seen.Add((int)definition.itemIndex)) continue;
            var item = ItemCatalog.GetItemDef(definition.itemIndex);
            if (item && !item.hidden) pool.Add(new MarketItem((int)definition.itemIndex, rarity));
        }
    }
}

public readonly struct MarketItem(int item, MarketRarity rarity)
{
    public readonly int Item = item;
    public readonly MarketRarity Rarity = rarity;
}

/// <summary>
/// A listing trades once; after that Completed blocks it.
/// </summary>
public sealed class MarketListing(int item, MarketRarity rarity, uint price, bool completed = false)
{
    public int Item { get; } = item;
    public MarketRarity Rarity { get; } = rarity;
    public uint Price { get; } = price;
    public bool Completed { get; private set; } = completed;

    /// <summary>
    /// balance stays at money on failure. When the market is buying, the player gains Price and
    /// must own the item; otherwise the player pays, so 100 money at price 30 leaves 70.
    /// </summary>
    public bool TryTrade(bool marketBuying, uint money, int owned,
        out uint balance) {
        balance = money;
        if (!CanTrade(marketBuying, money, owned)) return false;
        balance = marketBuying ? money + Price : money - Price;
        Completed = true;
        return true;
    }

    /// <summary>
    /// Price &lt;= MaxValue - money keeps money + Price from wrapping the uint.
    /// </summary>
    public bool CanTrade(bool marketBuying, uint money, int owned) =>
        !Completed && (marketBuying ? owned > 0 && Price <= uint.MaxValue - money : money >= Price);
}

public static class MarketRules
{
    /// <summary>
    /// A null rarity matches every rarity, and an empty query matches every name; otherwise the
    /// name must contain the query, ignoring case.
    /// </summary>
    public static bool Matches(MarketListing offer, MarketRarity? rarity, string query,
        string itemName) => (!rarity.HasValue || offer.Rarity == rarity.Value) &&
        (query.Length == 0 || itemName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0);

    public static int BuyerCount(int roll) => 10 + Math.Max(0, Math.Min(10, roll));
    public static int SellerCount(int roll) => 1 + Math.Max(0, Math.Min(4, roll));

    /// <summary>
    /// The roll is clamped to 0..1. White gives 0.5 to 3.0, Green 1.0 to 5.0, and every other
    /// rarity 1.5 to 20.0; Green at 0.5 gives 3.0.
    /// </summary>
    public static double Multiplier(MarketRarity rarity, double roll) {
        roll = Math.Max(0, Math.Min(1, roll));
        return rarity switch {
            MarketRarity.Green => 1.0 + 4.0 * roll,
            MarketRarity.White => 0.5 + 2.5 * roll,
            _ => 1.5 + 18.5 * roll,
        };
    }

    public static uint Price(uint chest, MarketRarity rarity, double roll) =>
        ShopRules.Scale(chest, Multiplier(rarity, roll));

    /// <summary>
    /// Draws without replacement from a bag that refills when empty, so no item repeats until the
    /// whole pool is used. A pool of 3 with count 10 gives counts of 4, 3 and 3. An empty pool
    /// returns an empty array whatever the count.
    /// </summary>
    public static MarketListing[] Generate(IReadOnlyList<MarketItem> pool, int count, uint chest,
        System.Random random) {
        if (pool.Count == 0) return Array.Empty<MarketListing>();
        var bag = new List<MarketItem>();
        var result = new MarketListing[count];
        for (var offer = 0; offer < count; offer++) {
            if (bag.Count == 0) foreach (var entry in pool) bag.Add(entry);
            var pick = random.Next(bag.Count);
            var item = bag[pick];
            bag.RemoveAt(pick);
            result[offer] = new MarketListing(item.Item, item.Rarity,
                Price(chest, item.Rarity, random.NextDouble()));
        }
        return result;
    }
}
