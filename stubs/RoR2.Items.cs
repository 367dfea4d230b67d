// Stand-in for the game Risk of Rain 2 (namespace RoR2, continued: definitions and catalogs of items, buffs,
// equipment, bodies, survivors and scenes, the base game's content, inventories, pickups, world interactables,
// the teleporter, skills and entity state machines), which can't be had here. Plain rules: a purchase takes its
// cost from the interactor's master and runs its object's behaviour (a chest drops an item of its tier, a
// multishop terminal drops its item and closes the other terminals, a chance shrine may drop an item, a broken
// drone summons its master, a roulette chest cycles its items until stopped or timed out, then ejects one); a
// droplet becomes a pickup at once; a pickup gives its item to the interactor's inventory.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2.ContentManagement;
using MonoMod.RuntimeDetour;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using UnityEngine.Networking;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace RoR2
{
    public enum ItemIndex { None = -1 }
    public enum ItemTier { Tier1 = 0, Tier2 = 1, Tier3 = 2, Lunar = 3, Boss = 4, NoTier = 5, VoidTier1 = 6, VoidTier2 = 7, VoidTier3 = 8, VoidBoss = 9 }
    public enum ItemTag { Any = 0, Damage = 1, Healing = 2, Utility = 3 }
    public enum BuffIndex { None = -1 }
    public enum EquipmentIndex { None = -1 }
    public enum BodyIndex { None = -1 }

    public partial class ItemDef : ScriptableObject
    {
        public ItemIndex itemIndex { get; internal set; } = ItemIndex.None;
        public string nameToken = "", pickupToken = "", descriptionToken = "";
        ItemTier deprecatedTier = ItemTier.NoTier;
        public ItemTier tier { get => deprecatedTier; set => deprecatedTier = value; }
        public bool canRemove = true, hidden;
        public ItemTag[] tags = Array.Empty<ItemTag>();
        public Sprite pickupIconSprite;
        public AssetReferenceT<Sprite> pickupIconSpriteReference;
        public bool ContainsTag(ItemTag tag) => Array.IndexOf(tags, tag) >= 0;
    }
    public partial class BuffDef : ScriptableObject
    {
        public BuffIndex buffIndex { get; internal set; } = BuffIndex.None;
        public bool canStack, isElite;
    }
    public partial class EquipmentDef : ScriptableObject
    {
        public EquipmentIndex equipmentIndex { get; internal set; } = EquipmentIndex.None;
        public string nameToken = "";
    }
    public partial class SurvivorDef : ScriptableObject
    {
        public string cachedName = "", displayNameToken = "", descriptionToken = "", outroFlavorToken = "", mainEndingEscapeFailureFlavorToken = "";
        public GameObject bodyPrefab, displayPrefab;
        public Color primaryColor;
        public float desiredSortPosition;
    }

    /// <summary>The catalogs: each definition's index is its place in the loaded content.</summary>
    internal static class Catalogs
    {
        static GameObject holder;
        /// <summary>An object that acts as a prefab: under an inactive holder kept across scenes.</summary>
        internal static GameObject Prefab(string name)
        {
            if (!holder) { holder = new GameObject("Game prefabs"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
            var go = new GameObject(name); go.transform.SetParent(holder.transform, false); return go;
        }
        internal static T Def<T>(string name, Action<T> set = null) where T : ScriptableObject { var d = ScriptableObject.CreateInstance<T>(); d.name = name; set?.Invoke(d); return d; }
        internal static ItemDef Item(string name, ItemTier tier, params ItemTag[] tags) => Def<ItemDef>(name, d => { d.tier = tier; d.tags = tags; d.nameToken = "ITEM_" + name.ToUpperInvariant() + "_NAME"; });
        /// <summary>The definitions held in the static fields of the given classes, into the pack.</summary>
        internal static void Fill(ContentPack pack, params Type[] holders)
        {
            var defs = holders.SelectMany(h => h.GetFields()).Select(f => f.GetValue(null)).ToList();
            pack.itemDefs.Add(defs.OfType<ItemDef>().ToArray()); pack.buffDefs.Add(defs.OfType<BuffDef>().ToArray()); pack.equipmentDefs.Add(defs.OfType<EquipmentDef>().ToArray());
        }
        internal static void Set(IReadOnlyList<ContentPack> packs)
        {
            ItemCatalog.itemDefs = packs.SelectMany(p => p.itemDefs).ToArray(); for (int i = 0; i < ItemCatalog.itemDefs.Length; i++) ItemCatalog.itemDefs[i].itemIndex = (ItemIndex)i;
            BuffCatalog.buffDefs = packs.SelectMany(p => p.buffDefs).ToArray(); for (int i = 0; i < BuffCatalog.buffDefs.Length; i++) BuffCatalog.buffDefs[i].buffIndex = (BuffIndex)i;
            EquipmentCatalog.equipmentDefs = packs.SelectMany(p => p.equipmentDefs).ToArray(); for (int i = 0; i < EquipmentCatalog.equipmentDefs.Length; i++) EquipmentCatalog.equipmentDefs[i].equipmentIndex = (EquipmentIndex)i;
            BodyCatalog.bodyPrefabs = packs.SelectMany(p => p.bodyPrefabs).ToArray(); for (int i = 0; i < BodyCatalog.bodyPrefabs.Length; i++) BodyCatalog.bodyPrefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            SurvivorCatalog.survivorDefs = packs.SelectMany(p => p.survivorDefs).OrderBy(s => s.desiredSortPosition).ToArray();
            SceneCatalog.sceneDefs = packs.SelectMany(p => p.sceneDefs).ToArray();
            PickupCatalog.Build();
        }
    }

    public static partial class ItemCatalog
    {
        internal static ItemDef[] itemDefs = Array.Empty<ItemDef>();
        public static int itemCount => itemDefs.Length;
        public static IEnumerable<ItemIndex> allItems => Enumerable.Range(0, itemCount).Select(i => (ItemIndex)i);
        public static ItemDef GetItemDef(ItemIndex itemIndex) => itemIndex >= 0 && (int)itemIndex < itemCount ? itemDefs[(int)itemIndex] : null;
    }
    public static partial class BuffCatalog
    {
        internal static BuffDef[] buffDefs = Array.Empty<BuffDef>();
        public static BuffDef GetBuffDef(BuffIndex buffIndex) => buffIndex >= 0 && (int)buffIndex < buffDefs.Length ? buffDefs[(int)buffIndex] : null;
    }
    public static partial class EquipmentCatalog
    {
        internal static EquipmentDef[] equipmentDefs = Array.Empty<EquipmentDef>();
        public static EquipmentDef GetEquipmentDef(EquipmentIndex equipmentIndex) => equipmentIndex >= 0 && (int)equipmentIndex < equipmentDefs.Length ? equipmentDefs[(int)equipmentIndex] : null;
    }
    public static partial class BodyCatalog
    {
        internal static GameObject[] bodyPrefabs = Array.Empty<GameObject>();
        /// <summary>The index of a body prefab (or of an instance of one).</summary>
        public static BodyIndex FindBodyIndex(GameObject bodyObject) => bodyObject && bodyObject.GetComponent<CharacterBody>() is CharacterBody b && b ? b.bodyIndex : BodyIndex.None;
    }
    public static partial class SurvivorCatalog
    {
        internal static SurvivorDef[] survivorDefs = Array.Empty<SurvivorDef>();
        public static IEnumerable<SurvivorDef> allSurvivorDefs => survivorDefs;
    }
    public static partial class SceneCatalog
    {
        internal static SceneDef[] sceneDefs = Array.Empty<SceneDef>();
        static SceneCatalog() => UnityEngine.SceneManagement.SceneManager.sceneLoaded += (scene, mode) => mostRecentSceneDef = GetSceneDefFromSceneName(scene.name) ?? mostRecentSceneDef;
        public static IEnumerable<SceneDef> allSceneDefs => sceneDefs;
        /// <summary>The scene def of the last scene loaded that has one.</summary>
        public static SceneDef mostRecentSceneDef { get; private set; }
        public static SceneDef GetSceneDefFromSceneName(string sceneName) => sceneDefs.FirstOrDefault(s => s.cachedName == sceneName);
    }

    /// <summary>The base game's content the mod names, and a few ordinary items for chests to drop.</summary>
    public partial class RoR2Content : IContentPackProvider
    {
        public static partial class Items
        {
            public static ItemDef Bear = Catalogs.Item("Bear", ItemTier.Tier1, ItemTag.Utility), Hoof = Catalogs.Item("Hoof", ItemTier.Tier1, ItemTag.Utility),
                CritGlasses = Catalogs.Item("CritGlasses", ItemTier.Tier1, ItemTag.Damage), BarrierOnKill = Catalogs.Item("BarrierOnKill", ItemTier.Tier1, ItemTag.Utility),
                Medkit = Catalogs.Item("Medkit", ItemTier.Tier1, ItemTag.Healing), SprintBonus = Catalogs.Item("SprintBonus", ItemTier.Tier1, ItemTag.Utility),
                Feather = Catalogs.Item("Feather", ItemTier.Tier2, ItemTag.Utility), JumpBoost = Catalogs.Item("JumpBoost", ItemTier.Tier2, ItemTag.Utility),
                Missile = Catalogs.Item("Missile", ItemTier.Tier2, ItemTag.Damage), ChainLightning = Catalogs.Item("ChainLightning", ItemTier.Tier2, ItemTag.Damage),
                ExtraLife = Catalogs.Item("ExtraLife", ItemTier.Tier3, ItemTag.Utility), Clover = Catalogs.Item("Clover", ItemTier.Tier3, ItemTag.Utility),
                HeadHunter = Catalogs.Item("HeadHunter", ItemTier.Tier3, ItemTag.Damage), Behemoth = Catalogs.Item("Behemoth", ItemTier.Tier3, ItemTag.Damage),
                Knurl = Catalogs.Item("Knurl", ItemTier.Boss, ItemTag.Healing), LunarBadLuck = Catalogs.Item("LunarBadLuck", ItemTier.Lunar, ItemTag.Utility);
        }
        public static partial class Buffs
        {
            public static BuffDef HealingDisabled = Catalogs.Def<BuffDef>("bdHealingDisabled"), Cloak = Catalogs.Def<BuffDef>("bdCloak");
        }
        public string identifier => "RoR2.BaseContent";
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { Catalogs.Fill(args.output, typeof(Items), typeof(Buffs)); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    public partial class DLC1Content : IContentPackProvider
    {
        public static partial class Items { public static ItemDef ExtraLifeVoid = Catalogs.Item("ExtraLifeVoid", ItemTier.VoidTier3, ItemTag.Utility); }
        public static partial class Buffs { public static BuffDef EliteEarth = Catalogs.Def<BuffDef>("bdEliteEarth", d => d.isElite = true); }
        public static partial class Equipment { public static EquipmentDef MultiShopCard = Catalogs.Def<EquipmentDef>("MultiShopCard", d => d.nameToken = "EQUIPMENT_MULTISHOPCARD_NAME"); }
        public string identifier => "RoR2.DLC1";
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { Catalogs.Fill(args.output, typeof(Items), typeof(Buffs), typeof(Equipment)); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
    }

    /// <summary>A master's items: permanent and temporary stacks; the effective stacks (what items do) are
    /// computed from them whenever they change, and onInventoryChanged fires.</summary>
    public partial class Inventory : NetworkBehaviour
    {
        readonly Dictionary<ItemIndex, int> permanent = new Dictionary<ItemIndex, int>(), temporary = new Dictionary<ItemIndex, int>(), effective = new Dictionary<ItemIndex, int>();
        public readonly List<ItemIndex> itemAcquisitionOrder = new List<ItemIndex>();
        bool disabled;
        public bool inventoryDisabled { get => disabled; set { disabled = value; UpdateAllEffectiveItemStacks(); } }
        public EquipmentIndex currentEquipmentIndex { get; private set; } = EquipmentIndex.None;
        public event Action onInventoryChanged;
        static int Get(Dictionary<ItemIndex, int> stacks, ItemIndex item) => stacks.TryGetValue(item, out var n) ? n : 0;

        public int GetItemCountPermanent(ItemIndex itemIndex) => On.RoR2.Inventory.getItemCountPermanent.Run((self, i) => Get(self.permanent, i))(this, itemIndex);
        public int GetItemCountEffective(ItemIndex itemIndex) => On.RoR2.Inventory.getItemCountEffective.Run((self, i) => Get(self.effective, i))(this, itemIndex);
        public int GetItemCountEffective(ItemDef itemDef) => itemDef ? GetItemCountEffective(itemDef.itemIndex) : 0;
        public int GetItemCountTotal(ItemIndex itemIndex) => Get(permanent, itemIndex) + Get(temporary, itemIndex);
        /// <summary>A disabled inventory disables every item.</summary>
        public bool IsItemDisabled(ItemIndex itemIndex) => disabled;
        int CalculateEffectiveItemStacks(ItemIndex itemIndex) => On.RoR2.Inventory.calculateEffectiveItemStacks.Run((self, i) => self.disabled || self.IsItemDisabled(i) ? 0 : self.GetItemCountTotal(i))(this, itemIndex);
        void UpdateAllEffectiveItemStacks()
        {
            effective.Clear();
            foreach (var item in permanent.Keys.Union(temporary.Keys).ToList()) effective[item] = CalculateEffectiveItemStacks(item);
            onInventoryChanged?.Invoke();
        }
        void Change(Dictionary<ItemIndex, int> stacks, ItemIndex item, int delta)
        {
            if (item == ItemIndex.None || delta == 0) return;
            stacks[item] = Get(stacks, item) + delta;
            if (GetItemCountTotal(item) <= 0) itemAcquisitionOrder.Remove(item); else if (!itemAcquisitionOrder.Contains(item)) itemAcquisitionOrder.Add(item);
            UpdateAllEffectiveItemStacks();
        }
        public void GiveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, Math.Max(0, count));
        public void RemoveItemPermanent(ItemIndex itemIndex, int count = 1) => Change(permanent, itemIndex, -Math.Min(count, Get(permanent, itemIndex)));
        /// <summary>A temporary stack (it does not decay in the stand-in).</summary>
        public void GiveItemTemp(ItemIndex itemIndex, float decayValue) => Change(temporary, itemIndex, 1);
        public void SetEquipmentIndex(EquipmentIndex newEquipmentIndex) { if (currentEquipmentIndex == newEquipmentIndex) return; currentEquipmentIndex = newEquipmentIndex; onInventoryChanged?.Invoke(); }
    }

    public partial struct PickupIndex : IEquatable<PickupIndex>
    {
        public readonly int value;
        public PickupIndex(int value) { this.value = value; }
        public static readonly PickupIndex none = new PickupIndex(-1);
        public bool isValid => PickupCatalog.GetPickupDef(this) != null;
        public bool Equals(PickupIndex other) => value == other.value;
        public override bool Equals(object obj) => obj is PickupIndex p && p.value == value;
        public override int GetHashCode() => value;
    }
    public partial struct UniquePickup
    {
        public PickupIndex pickupIndex;
        /// <summary>Above zero for a temporary item.</summary>
        public float decayValue;
        public UniquePickup(PickupIndex pickupIndex) { this.pickupIndex = pickupIndex; decayValue = 0f; }
        public static readonly UniquePickup none = new UniquePickup(PickupIndex.none);
        public bool isTempItem => decayValue > 0f;
        public bool isValid => pickupIndex.isValid;
    }
    public partial class PickupDef
    {
        public PickupIndex pickupIndex;
        public ItemIndex itemIndex = ItemIndex.None;
        public EquipmentIndex equipmentIndex = EquipmentIndex.None;
        public string nameToken = "";
    }
    /// <summary>One pickup per item, then one per equipment.</summary>
    public static partial class PickupCatalog
    {
        static PickupDef[] pickupDefs = Array.Empty<PickupDef>();
        internal static void Build() => pickupDefs = ItemCatalog.itemDefs.Select(d => new PickupDef { itemIndex = d.itemIndex, nameToken = d.nameToken })
            .Concat(EquipmentCatalog.equipmentDefs.Select(d => new PickupDef { equipmentIndex = d.equipmentIndex, nameToken = d.nameToken }))
            .Select((d, i) => { d.pickupIndex = new PickupIndex(i); return d; }).ToArray();
        public static PickupDef GetPickupDef(PickupIndex pickupIndex) => pickupIndex.value >= 0 && pickupIndex.value < pickupDefs.Length ? pickupDefs[pickupIndex.value] : null;
        public static PickupIndex FindPickupIndex(ItemIndex itemIndex) => pickupDefs.FirstOrDefault(d => d.itemIndex == itemIndex && itemIndex != ItemIndex.None)?.pickupIndex ?? PickupIndex.none;
    }

    /// <summary>An item (or equipment) lying in the world; whoever interacts gets it. A pickup with options is
    /// a choice (its PickupPickerController does the interacting).</summary>
    public partial class GenericPickupController : NetworkBehaviour, IInteractable
    {
        public enum PickupArtifactFlag { NONE = 0, COMMAND = 1, DELUSION = 2 }
        public partial struct CreatePickupInfo
        {
            public UniquePickup pickup;
            public Vector3 position;
            public Quaternion rotation;
            public ChestBehavior chest;
            public PickupPickerController.Option[] pickerOptions;
            public PickupArtifactFlag artifactFlag;
        }
        public UniquePickup pickup;
        bool consumed;
        public static GenericPickupController CreatePickup(ref CreatePickupInfo createPickupInfo) => On.RoR2.GenericPickupController.createPickup.Run(Create)(ref createPickupInfo);
        static GenericPickupController Create(ref CreatePickupInfo info)
        {
            var go = new GameObject("GenericPickup"); go.transform.SetPositionAndRotation(info.position, info.rotation);
            var controller = go.AddComponent<GenericPickupController>(); controller.pickup = info.pickup;
            if (info.pickerOptions != null && info.pickerOptions.Length > 0) { controller.enabled = false; go.AddComponent<PickupPickerController>().options = info.pickerOptions; }
            return controller;
        }
        /// <summary>
        /// This stub always shows the fixed text "Pick up", whatever the pickup is; the game builds
        /// the prompt from the pickup's own name.
        /// </summary>
        public string GetContextString(Interactor activator) => "Pick up";
        public Interactability GetInteractability(Interactor activator) => consumed || !enabled ? Interactability.Disabled : Interactability.Available;
        /// <summary>Gives the item (a temporary one as such) or the equipment to the interactor's inventory.</summary>
        public void OnInteractionBegin(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null; var def = PickupCatalog.GetPickupDef(pickup.pickupIndex);
            if (consumed || !body || !body.inventory || def == null) return;
            consumed = true;
            if (def.itemIndex == ItemIndex.None) body.inventory.SetEquipmentIndex(def.equipmentIndex);
            else if (pickup.isTempItem) body.inventory.GiveItemTemp(def.itemIndex, pickup.decayValue);
            else body.inventory.GiveItemPermanent(def.itemIndex, 1);
            Destroy(gameObject);
        }
    }

    public partial class PickupDropletController : MonoBehaviour
    {
        /// <summary>The droplet lands at once: a pickup at the position.</summary>
        public static void CreatePickupDroplet(GenericPickupController.CreatePickupInfo pickupInfo, Vector3 position, Vector3 velocity) => On.RoR2.PickupDropletController.createPickupDroplet.Run((info, p, v) => { info.position = p; GenericPickupController.CreatePickup(ref info); })(pickupInfo, position, velocity);
    }

    public partial class NetworkUIPromptController : MonoBehaviour
    {
        public CharacterMaster currentParticipantMaster { get; private set; }
        public void SetParticipantMaster(CharacterMaster master) => currentParticipantMaster = master;
    }

    /// <summary>A choice of pickups: interacting opens the prompt for the interactor's master; CreatePickup creates
    /// the chosen pickup here and the choice goes.</summary>
    public partial class PickupPickerController : NetworkBehaviour, IInteractable
    {
        public partial struct Option { public UniquePickup pickup; public bool available; }
        public Option[] options = Array.Empty<Option>();
        public string GetContextString(Interactor activator) => "Choose";
        public Interactability GetInteractability(Interactor activator) => options.Any(o => o.available) ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null;
            var prompt = GetComponent<NetworkUIPromptController>() ?? gameObject.AddComponent<NetworkUIPromptController>();
            prompt.SetParticipantMaster(body ? body.master : null);
        }
        public void CreatePickup(UniquePickup pickup) => On.RoR2.PickupPickerController.createPickup.Run((self, p) =>
        {
            var info = new GenericPickupController.CreatePickupInfo { pickup = p, position = self.transform.position, rotation = Quaternion.identity };
            GenericPickupController.CreatePickup(ref info); Destroy(self.gameObject);
        })(this, pickup);
    }

    public enum CostTypeIndex { None = 0, Money = 1, LunarCoin = 3, VoidCoin = 14 }

    /// <summary>A purchasable world object: it takes its cost from the interactor's master (or its player's lunar
    /// coins) and runs the behaviours on its object. A money cost is scaled by the run's difficulty when the
    /// object is made during a run.</summary>
    public partial class PurchaseInteraction : NetworkBehaviour, IInteractable
    {
        public string displayNameToken = "", contextToken = "";
        public CostTypeIndex costType = CostTypeIndex.Money;
        public int cost;
        public bool available = true, automaticallyScaleCostWithDifficulty = true;
        void Awake() { if (Run.instance && costType == CostTypeIndex.Money && automaticallyScaleCostWithDifficulty) cost = Run.instance.GetDifficultyScaledCost(cost); }
        static CharacterMaster Payer(Interactor activator) => activator && activator.GetComponent<CharacterBody>() is CharacterBody b && b ? b.master : null;
        static NetworkUser User(CharacterMaster master) => master.GetComponent<PlayerCharacterMasterController>() is PlayerCharacterMasterController pc && pc ? pc.networkUser : null;
        public bool CanBeAffordedByInteractor(Interactor activator)
        {
            var master = Payer(activator); uint price = (uint)Mathf.Max(0, cost);
            if (costType == CostTypeIndex.None) return true;
            if (!master) return false;
            var user = User(master);
            return costType == CostTypeIndex.Money ? master.money >= price : costType == CostTypeIndex.VoidCoin ? master.voidCoins >= price : user && user.lunarCoins >= price;
        }
        /// <summary>
        /// This stub returns the token unchanged; the game passes it through Language.GetString, so
        /// players see the translated text and not the token.
        /// </summary>
        public string GetContextString(Interactor activator) => contextToken;
        public Interactability GetInteractability(Interactor activator) => !available ? Interactability.Disabled : CanBeAffordedByInteractor(activator) ? Interactability.Available : Interactability.ConditionsNotMet;
        public void OnInteractionBegin(Interactor activator) => On.RoR2.PurchaseInteraction.onInteractionBegin.Run((self, a) => self.Purchase(a))(this, activator);
        void Purchase(Interactor activator)
        {
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available) return;
            var master = Payer(activator); uint price = (uint)Mathf.Max(0, cost);
            if (costType == CostTypeIndex.Money) master.money -= price; else if (costType == CostTypeIndex.VoidCoin) master.voidCoins -= price; else if (costType == CostTypeIndex.LunarCoin) User(master).lunarCoins -= price;
            if (GetComponent<ChestBehavior>() is ChestBehavior chest && chest) chest.Open();
            if (GetComponent<OptionChestBehavior>() is OptionChestBehavior options && options) options.Open();
            if (GetComponent<RouletteChestController>() is RouletteChestController roulette && roulette) roulette.HandleInteractionServer(activator);
            if (GetComponent<ShopTerminalBehavior>() is ShopTerminalBehavior terminal && terminal) terminal.Purchased(activator);
            if (GetComponent<ShrineChanceBehavior>() is ShrineChanceBehavior shrine && shrine) shrine.AddShrineStack(activator);
            if (GetComponent<SummonMasterBehavior>() is SummonMasterBehavior summon && summon) summon.OpenSummon(activator);
        }
    }

    static class Drops
    {
        internal static void Drop(Component from, UniquePickup pickup, ChestBehavior chest = null, PickupPickerController.Option[] options = null)
        {
            var at = from.transform.position + Vector3.up;
            PickupDropletController.CreatePickupDroplet(new GenericPickupController.CreatePickupInfo { pickup = pickup, chest = chest, pickerOptions = options, position = at, rotation = Quaternion.identity }, at, Vector3.up * 20f);
        }
        internal static UniquePickup Roll(ItemTier tier) => new UniquePickup(Run.instance ? Run.instance.RollPickup(tier) : PickupIndex.none);
    }

    /// <summary>A chest: opening it (a purchase) drops one item of its tier.</summary>
    public partial class ChestBehavior : NetworkBehaviour
    {
        public ItemTier dropTier = ItemTier.Tier1;
        public UniquePickup dropPickup = UniquePickup.none;
        public bool isChestOpened { get; private set; }
        public void Open()
        {
            if (isChestOpened) return;
            isChestOpened = true; if (GetComponent<PurchaseInteraction>() is PurchaseInteraction p && p) p.available = false;
            if (!dropPickup.isValid) dropPickup = Drops.Roll(dropTier);
            ItemDrop();
        }
        public void ItemDrop() => On.RoR2.ChestBehavior.itemDrop.Run(self => { if (self.dropPickup.isValid) Drops.Drop(self, self.dropPickup, self); self.dropPickup = UniquePickup.none; })(this);
    }

    /// <summary>An option chest: opening it drops a choice of items of its tier.</summary>
    public partial class OptionChestBehavior : NetworkBehaviour
    {
        public ItemTier dropTier = ItemTier.Tier2;
        public int numOptions = 3;
        bool opened;
        public void Open() { if (opened) return; opened = true; if (GetComponent<PurchaseInteraction>() is PurchaseInteraction p && p) p.available = false; ItemDrop(); }
        public void ItemDrop() => On.RoR2.OptionChestBehavior.itemDrop.Run(self =>
        {
            var options = Enumerable.Range(0, self.numOptions).Select(i => new PickupPickerController.Option { pickup = Drops.Roll(self.dropTier), available = true }).Where(o => o.pickup.isValid).ToArray();
            if (options.Length > 0) Drops.Drop(self, options[0].pickup, null, options);
        })(this);
    }

    /// <summary>An adaptive chest: a purchase starts it cycling through its entries; using it again (or running out
    /// of time) stops it on the current entry, which it ejects.</summary>
    public partial class RouletteChestController : NetworkBehaviour
    {
        public int maxEntries = 8;
        public float bucketDuration = 0.5f, maxSpinDuration = 10f;
        readonly List<UniquePickup> entries = new List<UniquePickup>();
        float cycleStart;
        bool isCycling { get; set; }
        UniquePickup currentEntry => entries[(int)((Time.fixedTime - cycleStart) / bucketDuration) % entries.Count];
        public void HandleInteractionServer(Interactor activator)
        {
            if (isCycling) { EjectPickupServer(currentEntry); return; }
            entries.Clear();
            for (int i = 0; i < maxEntries; i++) { var p = Drops.Roll(i % 3 == 2 ? ItemTier.Tier2 : ItemTier.Tier1); if (p.isValid) entries.Add(p); }
            if (entries.Count == 0) return;
            if (GetComponent<PurchaseInteraction>() is PurchaseInteraction purchase && purchase) purchase.available = false;
            cycleStart = Time.fixedTime; isCycling = true;
        }
        void FixedUpdate() { if (isCycling && Time.fixedTime - cycleStart >= maxSpinDuration) EjectPickupServer(currentEntry); }
        static readonly MethodInfo eject = typeof(RouletteChestController).GetMethod(nameof(EjectPickupServer), BindingFlags.Instance | BindingFlags.NonPublic);
        void EjectPickupServer(UniquePickup pickup) => Hook.Invoke<Action<RouletteChestController, UniquePickup>>(eject, (self, p) => { self.isCycling = false; Drops.Drop(self, p); })(this, pickup);
    }

    /// <summary>A shop terminal: its item is rolled when it is made; a purchase drops it.</summary>
    public partial class ShopTerminalBehavior : NetworkBehaviour
    {
        public ItemTier itemTier = ItemTier.Tier1;
        public PickupIndex pickupIndex = PickupIndex.none;
        internal MultiShopController multiShop;
        void Awake() { if (!pickupIndex.isValid) pickupIndex = Drops.Roll(itemTier).pickupIndex; }
        public PickupIndex CurrentPickupIndex() => pickupIndex;
        internal void Purchased(Interactor activator)
        {
            if (GetComponent<PurchaseInteraction>() is PurchaseInteraction p && p) p.available = false;
            DropPickup(false);
            if (multiShop) multiShop.OnTerminalPurchased(this, activator);
        }
        public void DropPickup(bool isDuplicated) => On.RoR2.ShopTerminalBehavior.dropPickup.Run((self, d) => Drops.Drop(self, new UniquePickup(self.pickupIndex)))(this, isDuplicated);
    }

    /// <summary>A multishop: buying at one terminal closes the others, unless the buyer holds a Multishop Card in
    /// a working equipment slot.</summary>
    public partial class MultiShopController : NetworkBehaviour
    {
        public GameObject[] terminalGameObjects = Array.Empty<GameObject>();
        void Start() { foreach (var t in terminalGameObjects) if (t && t.GetComponent<ShopTerminalBehavior>() is ShopTerminalBehavior s && s) s.multiShop = this; }
        internal void OnTerminalPurchased(ShopTerminalBehavior bought, Interactor activator)
        {
            var body = activator ? activator.GetComponent<CharacterBody>() : null; var slot = body ? body.GetComponent<EquipmentSlot>() : null;
            if (slot && slot.enabled && body.inventory && body.inventory.currentEquipmentIndex == DLC1Content.Equipment.MultiShopCard.equipmentIndex) return;
            foreach (var t in terminalGameObjects) if (t && t != bought.gameObject && t.GetComponent<PurchaseInteraction>() is PurchaseInteraction p && p) p.available = false;
        }
    }

    /// <summary>A chance shrine: each use may fail or drop an item; its price rises with each use, and it closes
    /// after its successes.</summary>
    public partial class ShrineChanceBehavior : NetworkBehaviour
    {
        public float failureChance = 0.45f, costMultiplierPerPurchase = 1.4f;
        public int maxPurchaseCount = 2;
        public ItemTier dropTier = ItemTier.Tier1;
        public int successfulPurchaseCount { get; private set; }
        public void AddShrineStack(Interactor activator) => On.RoR2.ShrineChanceBehavior.addShrineStack.Run((self, a) => self.Roll())(this, activator);
        void Roll()
        {
            var purchase = GetComponent<PurchaseInteraction>();
            if (Random.value >= failureChance) { successfulPurchaseCount++; Drops.Drop(this, Drops.Roll(dropTier)); }
            if (!purchase) return;
            purchase.cost = (int)(purchase.cost * costMultiplierPerPurchase);
            if (successfulPurchaseCount >= maxPurchaseCount) purchase.available = false;
        }
    }

    /// <summary>A broken drone (or other summonable): a purchase summons its master on the buyer's team.</summary>
    public partial class SummonMasterBehavior : NetworkBehaviour
    {
        public GameObject masterPrefab;
        public bool destroyAfterSummoning = true;
        public CharacterMaster OpenSummon(Interactor activator)
        {
            var master = new MasterSummon { masterPrefab = masterPrefab, position = transform.position + Vector3.up, rotation = transform.rotation, summonerBodyObject = activator ? activator.gameObject : null, ignoreTeamMemberLimit = true }.Perform();
            if (destroyAfterSummoning) Destroy(gameObject);
            return master;
        }
    }

    /// <summary>The stage's teleporter: used while idle it starts charging its holdout zone; once charged (and its
    /// boss group beaten) using it again completes the stage.</summary>
    [RequireComponent(typeof(HoldoutZoneController), typeof(BossGroup))]
    public partial class TeleporterInteraction : NetworkBehaviour, IInteractable
    {
        public enum ActivationState { Idle = 0, Charging = 1, Charged = 2, Finished = 3 }
        public static TeleporterInteraction instance { get; private set; }
        public ActivationState activationState { get; private set; }
        public bool isIdle => activationState == ActivationState.Idle;
        public bool isCharging => activationState == ActivationState.Charging;
        public bool isCharged => activationState == ActivationState.Charged;
        public HoldoutZoneController holdoutZoneController => GetComponent<HoldoutZoneController>();
        public BossGroup bossGroup => GetComponent<BossGroup>();
        void Awake() => holdoutZoneController.enabled = false;
        void OnEnable() => instance = this;
        void OnDisable() { if (instance == this) instance = null; }
        void FixedUpdate() { if (isCharging && holdoutZoneController.charge >= 1f) { activationState = ActivationState.Charged; holdoutZoneController.enabled = false; } }
        public string GetContextString(Interactor activator) => isIdle ? "Activate the Teleporter" : "Leave";
        public Interactability GetInteractability(Interactor activator) => isIdle || isCharged && bossGroup.defeated ? Interactability.Available : Interactability.Disabled;
        public void OnInteractionBegin(Interactor activator) => On.RoR2.TeleporterInteraction.onInteractionBegin.Run((self, a) => self.Use(a))(this, activator);
        void Use(Interactor activator)
        {
            if (!NetworkServer.active || GetInteractability(activator) != Interactability.Available) return;
            if (isIdle) { activationState = ActivationState.Charging; holdoutZoneController.enabled = true; return; }
            activationState = ActivationState.Finished;
            if (Stage.instance) Stage.instance.BeginAdvanceStage(Run.instance ? Run.instance.nextStageScene : null);
        }
    }

    /// <summary>A zone that charges while living players' bodies are inside, at the share of them inside.</summary>
    public partial class HoldoutZoneController : MonoBehaviour
    {
        public float baseRadius = 60f, baseChargeDuration = 90f;
        public float charge { get; private set; }
        /// <summary>
        /// The radius is fixed at baseRadius in this stub; in the game, handlers of the zone's
        /// calcRadius event can change it.
        /// </summary>
        public float currentRadius => baseRadius;
        void FixedUpdate()
        {
            int inside = 0, alive = 0;
            foreach (var player in PlayerCharacterMasterController.instances)
            {
                var body = player.master ? player.master.GetBody() : null;
                if (!body || !body.healthComponent.alive) continue;
                alive++; if (IsBodyInChargingRadius(this, transform.position, currentRadius * currentRadius, body)) inside++;
            }
            if (inside > 0) charge = Mathf.Min(1f, charge + Time.fixedDeltaTime / baseChargeDuration * inside / alive);
        }
        public static bool IsBodyInChargingRadius(HoldoutZoneController holdoutZoneController, Vector3 origin, float chargingRadiusSqr, CharacterBody characterBody)
            => On.RoR2.HoldoutZoneController.isBodyInChargingRadius.Run((zone, o, r, b) => (b.corePosition - o).sqrMagnitude <= r)(holdoutZoneController, origin, chargingRadiusSqr, characterBody);
    }

    /// <summary>A stage's bosses: once every member's master is dead, it drops its rewards, one boss item (or a
    /// tier 2 item) per player.</summary>
    public partial class BossGroup : MonoBehaviour
    {
        readonly List<CharacterMaster> members = new List<CharacterMaster>();
        public Transform dropPosition;
        bool dropped;
        public bool defeated => members.All(m => !m || m.IsDeadAndOutOfLivesServer());
        public void AddBossMemory(CharacterMaster master) { members.Add(master); master.isBoss = true; }
        void FixedUpdate() { if (!dropped && members.Count > 0 && defeated && NetworkServer.active) { dropped = true; DropRewards(); } }
        public void DropRewards() => On.RoR2.BossGroup.dropRewards.Run(self =>
        {
            int count = Mathf.Max(1, PlayerCharacterMasterController.instances.Count);
            for (int i = 0; i < count; i++)
            {
                var pickup = Drops.Roll(Run.instance && Run.instance.availableBossDropList.Count > 0 ? ItemTier.Boss : ItemTier.Tier2);
                if (pickup.isValid) Drops.Drop(self.dropPosition ? self.dropPosition : self, pickup);
            }
        })(this);
    }

    /// <summary>Finds the living hurt boxes that the viewer's team is hostile to, nearest first.</summary>
    public partial class BullseyeSearch
    {
        public CharacterBody viewer;
        public Vector3 searchOrigin;
        public float maxDistanceFilter = float.PositiveInfinity;
        public IEnumerable<HurtBox> GetResults() => On.RoR2.BullseyeSearch.getResults.Run(self => self.Candidates())(this);
        IEnumerable<HurtBox> Candidates() => Object.FindObjectsOfType<HurtBox>()
            .Where(b => b.isActiveAndEnabled && b.healthComponent && b.healthComponent.alive && b.healthComponent.body != viewer && (!viewer || TeamManager.IsTeamEnemy(viewer.teamComponent.teamIndex, b.healthComponent.body.teamComponent.teamIndex)))
            .Select(b => (box: b, distance: (b.transform.position - searchOrigin).magnitude)).Where(x => x.distance <= maxDistanceFilter).OrderBy(x => x.distance).Select(x => x.box).ToList();
    }

    /// <summary>A gold siphon: each second it drains money from the masters of living bodies of its team nearby.</summary>
    public partial class GoldSiphonNearbyBodyController : NetworkBehaviour
    {
        public float radius = 15f;
        public uint goldDrainPerSecond = 5;
        TeamIndex siphonTeamIndex { get; set; } = TeamIndex.Player;
        public uint goldSiphoned { get; private set; }
        float drainAt;
        void FixedUpdate()
        {
            if (!NetworkServer.active || Time.fixedTime < drainAt) return;
            drainAt = Time.fixedTime + 1f;
            var targets = new List<CharacterBody>(); GetSiphonTargets(targets);
            foreach (var master in targets.Select(b => b.master).Where(m => m)) { var take = Math.Min(master.money, goldDrainPerSecond); master.money -= take; goldSiphoned += take; }
        }
        static readonly MethodInfo siphonTargets = typeof(GoldSiphonNearbyBodyController).GetMethod(nameof(GetSiphonTargets), BindingFlags.Instance | BindingFlags.NonPublic);
        void GetSiphonTargets(List<CharacterBody> dest) => Hook.Invoke<Action<GoldSiphonNearbyBodyController, List<CharacterBody>>>(siphonTargets, (self, d) =>
        {
            foreach (var b in CharacterBody.readOnlyInstancesList)
                if (b.healthComponent.alive && b.teamComponent.teamIndex == self.siphonTeamIndex && (b.corePosition - self.transform.position).sqrMagnitude <= self.radius * self.radius) d.Add(b);
        })(this, dest);
    }

    /// <summary>A scripted fight: BeginEncounter summons its masters here, once.</summary>
    public partial class ScriptedCombatEncounter : NetworkBehaviour
    {
        public GameObject[] spawnMasterPrefabs = Array.Empty<GameObject>();
        public TeamIndex teamIndex = TeamIndex.Monster;
        public bool hasSpawnedServer { get; private set; }
        public void BeginEncounter()
        {
            if (hasSpawnedServer || !NetworkServer.active) return;
            hasSpawnedServer = true;
            foreach (var prefab in spawnMasterPrefabs) new MasterSummon { masterPrefab = prefab, position = transform.position, teamIndexOverride = teamIndex, ignoreTeamMemberLimit = true }.Perform();
        }
    }

    /// <summary>A zone that starts (onTriggerStart) once every living player's body is in it: the colliders that
    /// stay in its volume are queued and counted each fixed step.</summary>
    public partial class AllPlayersTrigger : MonoBehaviour
    {
        public UnityEvent onTriggerStart = new UnityEvent();
        readonly Queue<Collider> collisionQueueServer = new Queue<Collider>();
        bool triggerActiveServer;
        void FixedUpdate() => On.RoR2.AllPlayersTrigger.fixedUpdate.Run(self => self.Count())(this);
        void Count()
        {
            if (!NetworkServer.active) return;
            var inside = Triggers.Bodies(collisionQueueServer);
            var players = Triggers.LivingPlayers();
            bool all = players.Count > 0 && players.All(inside.Contains);
            if (all && !triggerActiveServer) onTriggerStart.Invoke();
            triggerActiveServer = all;
        }
    }

    /// <summary>A zone that records the player bodies entering it: the first fires onFirstQualifyingBodyEnter, each
    /// fires onAnyQualifyingBodyEnter, and once all living players have entered, onAllQualifyingBodiesEnter.</summary>
    public partial class MultiBodyTrigger : MonoBehaviour
    {
        public UnityEvent onFirstQualifyingBodyEnter = new UnityEvent(), onAllQualifyingBodiesEnter = new UnityEvent();
        public UnityEvent<CharacterBody> onAnyQualifyingBodyEnter = new UnityEvent<CharacterBody>();
        readonly Queue<Collider> collisionsQueue = new Queue<Collider>();
        readonly List<CharacterBody> encounteredBodies = new List<CharacterBody>();
        bool allCandidatesPreviouslyTriggering;
        void FixedUpdate() => On.RoR2.MultiBodyTrigger.fixedUpdate.Run(self => self.Count())(this);
        void Count()
        {
            if (!NetworkServer.active) return;
            foreach (var body in Triggers.Bodies(collisionsQueue).Where(b => b.isPlayerControlled && !encounteredBodies.Contains(b)))
            {
                encounteredBodies.Add(body);
                if (encounteredBodies.Count == 1) onFirstQualifyingBodyEnter.Invoke();
                onAnyQualifyingBodyEnter.Invoke(body);
            }
            var players = Triggers.LivingPlayers();
            bool all = players.Count > 0 && players.All(encounteredBodies.Contains);
            if (all && !allCandidatesPreviouslyTriggering) onAllQualifyingBodiesEnter.Invoke();
            allCandidatesPreviouslyTriggering = all;
        }
    }

    static class Triggers
    {
        internal static HashSet<CharacterBody> Bodies(Queue<Collider> queue)
        {
            var bodies = new HashSet<CharacterBody>();
            while (queue.Count > 0) { var c = queue.Dequeue(); var b = c ? c.GetComponentInParent<CharacterBody>() : null; if (b && b.healthComponent.alive) bodies.Add(b); }
            return bodies;
        }
        internal static List<CharacterBody> LivingPlayers() => PlayerCharacterMasterController.instances.Select(p => p.master ? p.master.GetBody() : null).Where(b => b && b.healthComponent.alive).ToList();
    }

    /// <summary>A volume whose onTriggerEnter fires for each collider entering it.</summary>
    public partial class OnTriggerEvent : MonoBehaviour
    {
        public UnityEvent<Collider> onTriggerEnter = new UnityEvent<Collider>();
        /// <summary>The physics engine's message when a collider enters the volume.</summary>
        public void OnTriggerEnter(Collider collider) => On.RoR2.OnTriggerEvent.onTriggerEnter.Run((self, c) => self.onTriggerEnter.Invoke(c))(this, collider);
    }

    /// <summary>The Prime Meridian's event trigger: the first player body entering starts the event, the scripted
    /// combat encounter on its object.</summary>
    public partial class MeridianEventTriggerInteraction : NetworkBehaviour
    {
        bool isTriggered;
        void OnTriggerEnter(Collider other)
        {
            var body = other ? other.GetComponentInParent<CharacterBody>() : null;
            if (isTriggered || !NetworkServer.active || !body || !body.isPlayerControlled) return;
            isTriggered = true;
            if (GetComponent<ScriptedCombatEncounter>() is ScriptedCombatEncounter encounter && encounter) encounter.BeginEncounter();
        }
    }

    public partial class SkillLocator : MonoBehaviour
    {
        [Serializable] public partial struct PassiveSkill { public bool enabled; public string skillNameToken, skillDescriptionToken; public Sprite icon; }
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;
    }

    /// <summary>A skill slot: its skill is the first variant of its family.</summary>
    public partial class GenericSkill : MonoBehaviour
    {
        Skills.SkillFamily _skillFamily;
        public string skillName = "";
    }

    /// <summary>Runs one entity state at a time: it starts in its initial (else main) state; a next state set by
    /// SetNextState takes over at the next fixed step.</summary>
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName = "";
        public EntityStates.SerializableEntityStateType initialStateType, mainStateType;
        public EntityStates.EntityState state { get; private set; }
        EntityStates.EntityState nextState;
        public NetworkIdentity networkIdentity => GetComponent<NetworkIdentity>();
        void Start() => SetState(EntityStates.EntityState.Instantiate(initialStateType.stateType ?? mainStateType.stateType));
        public void SetNextState(EntityStates.EntityState newNextState) => nextState = newNextState;
        public void SetNextStateToMain() => SetNextState(EntityStates.EntityState.Instantiate(mainStateType.stateType));
        public void SetState(EntityStates.EntityState newState)
        {
            state?.OnExit(); state = newState;
            if (newState != null) { newState.outer = this; newState.OnEnter(); }
        }
        void FixedUpdate() { if (nextState != null) { var next = nextState; nextState = null; SetState(next); } state?.FixedUpdate(); }
        void Update() => state?.Update();
        void OnDestroy() => state?.OnExit();
    }
}
