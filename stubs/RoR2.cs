// Stand-in for the game Risk of Rain 2 (namespace RoR2: characters, health and damage, teams, global events,
// players and users, the run and its stages, scenes, the camera rig, layers and utilities), which can't be had
// here. Game rules are plain and written from what the mod's calls need: TakeDamage lowers health and a body at
// zero dies (the death events fire, an Extra Life brings its master back), Heal adds health, stats follow the
// base values and a few items. Methods the mod hooks run their On.* hook chain around their plain body.
using System.Collections.Generic;
using MonoMod.RuntimeDetour;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    public static partial class TeamManager
    {
        public static bool IsTeamEnemy(TeamIndex teamA, TeamIndex teamB) => teamA != teamB;
    }

    public partial class TeamComponent : MonoBehaviour
    {
        public TeamIndex teamIndex { get; set; } = TeamIndex.Neutral;
    }

    [System.Flags] public enum DamageType : uint { Generic = 0 }

    public partial struct DamageTypeCombo
    {
        public DamageType damageType;
        public static implicit operator DamageTypeCombo(DamageType damageType) => new DamageTypeCombo { damageType = damageType };
    }

    public partial struct ProcChainMask { }

    public partial class DamageInfo
    {
        public GameObject attacker, inflictor;
        public float damage, procCoefficient = 1f;
        public bool crit, rejected;
        public Vector3 position;
        public DamageTypeCombo damageType;
    }

    public partial class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody, victimBody;
        public readonly CharacterMaster victimMaster;
        public DamageReport(DamageInfo damageInfo, HealthComponent victim)
        {
            this.damageInfo = damageInfo;
            attacker = damageInfo.attacker; attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            victimBody = victim ? victim.body : null; victimMaster = victimBody ? victimBody.master : null;
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent => GetComponentInParent<HealthComponent>();
    }

    /// <summary>A body's health. Damage takes barrier, then shield, then health; a body at zero health dies.</summary>
    public partial class HealthComponent : NetworkBehaviour
    {
        public float health, shield, barrier;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public bool alive => health > 0f;
        public float fullHealth => body ? body.maxHealth : 0f;
        public float fullShield => body ? body.maxShield : 0f;
        public float fullCombinedHealth => fullHealth + fullShield;
        public float combinedHealth => health + shield + barrier;

        public void TakeDamage(DamageInfo damageInfo) => On.RoR2.HealthComponent.takeDamage.Run((self, info) => self.ApplyDamage(info))(this, damageInfo);
        void ApplyDamage(DamageInfo damageInfo)
        {
            if (!alive || godMode || damageInfo.rejected) return;
            float left = damageInfo.damage * (damageInfo.crit ? 2f : 1f);
            void Take(ref float pool) { var t = Mathf.Min(pool, left); pool -= t; left -= t; }
            Take(ref barrier); Take(ref shield); Take(ref health);
            var report = new DamageReport(damageInfo, this);
            var ai = report.victimMaster ? report.victimMaster.GetComponent<CharacterAI.BaseAI>() : null;
            if (ai) ai.OnBodyDamaged(report);
            if (health <= 0f) Die(report);
        }
        void Die(DamageReport report)
        {
            health = shield = barrier = 0f;
            GlobalEventManager.instance.OnCharacterDeath(report);
            var b = body;
            if (b && b.master) b.master.OnBodyDeath(b);
            if (b) Destroy(b.gameObject);
        }

        /// <summary>Adds up to the missing health (nothing while the body has HealingDisabled); returns what it added.</summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true) => On.RoR2.HealthComponent.heal.Run((self, a, m, n) => self.AddHealth(a))(this, amount, procChainMask, nonRegen);
        float AddHealth(float amount)
        {
            if (!alive || amount <= 0f || body && body.HasBuff(RoR2Content.Buffs.HealingDisabled)) return 0f;
            var added = Mathf.Min(amount, Mathf.Max(0f, fullHealth - health)); health += added; return added;
        }
        public void RechargeShieldFull() => shield = Mathf.Max(shield, fullShield);
        public void AddBarrier(float value) { if (alive) barrier = Mathf.Min(barrier + value, fullCombinedHealth); }
        /// <summary>Kills the body with damage equal to all it has left (godMode still refuses it).</summary>
        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var b = body;
            TakeDamage(new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = combinedHealth, procCoefficient = 0f, position = b ? b.corePosition : transform.position, damageType = damageType });
        }
        internal void RestoreFull() { health = fullHealth; shield = fullShield; }
    }

    /// <summary>A character in the world. Stats come from the base values, the level and a few items
    /// (Hoof: move speed, SprintBonus: sprint speed, Feather: jumps, CritGlasses: crit).</summary>
    [RequireComponent(typeof(HealthComponent), typeof(TeamComponent))]
    public partial class CharacterBody : NetworkBehaviour
    {
        static readonly List<CharacterBody> instances = new List<CharacterBody>();
        public static ReadOnlyCollection<CharacterBody> readOnlyInstancesList => instances.AsReadOnly();
        public string baseNameToken = "", subtitleNameToken = "";
        public Texture portraitIcon;
        public GameObject preferredPodPrefab;
        public bool hideCrosshair, isChampion;
        public BodyIndex bodyIndex = BodyIndex.None;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f, baseRegen, levelRegen, baseMaxShield, baseMoveSpeed = 7f, baseJumpPower = 15f, baseDamage = 12f, levelDamage = 2.4f, baseCrit = 1f, mainRootSpeed;
        public int baseJumpCount = 1;
        public float level { get; private set; } = 1f;
        public float maxHealth { get; private set; }
        public float maxShield { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float crit { get; private set; }
        public int maxJumpCount { get; private set; }
        bool sprinting;
        public bool isSprinting { get => sprinting; set { if (sprinting == value) return; sprinting = value; RecalculateStats(); } }
        CharacterMaster masterValue;
        EquipmentIndex shownEquipment = EquipmentIndex.None;
        readonly Dictionary<BuffIndex, int> buffs = new Dictionary<BuffIndex, int>();

        public CharacterMaster master
        {
            get => masterValue ? masterValue : null;
            internal set
            {
                if (masterValue && masterValue.inventory) masterValue.inventory.onInventoryChanged -= OnInventoryChanged;
                masterValue = value;
                if (value && value.inventory) value.inventory.onInventoryChanged += OnInventoryChanged;
                OnInventoryChanged();
            }
        }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public bool isPlayerControlled => master && master.GetComponent<PlayerCharacterMasterController>();
        public bool isBoss => master && master.isBoss;
        public bool isElite => buffs.Any(b => b.Value > 0 && BuffCatalog.GetBuffDef(b.Key) is BuffDef d && d.isElite);
        public Vector3 corePosition => transform.position;
        public Vector3 footPosition => transform.position;

        void Awake() { RecalculateStats(); healthComponent.RestoreFull(); }
        void OnEnable() => instances.Add(this);
        void OnDisable() => instances.Remove(this);
        void OnDestroy() { if (masterValue && masterValue.inventory) masterValue.inventory.onInventoryChanged -= OnInventoryChanged; }

        public int GetBuffCount(BuffDef buffDef) => buffDef && buffs.TryGetValue(buffDef.buffIndex, out var n) ? n : 0;
        public bool HasBuff(BuffDef buffDef) => GetBuffCount(buffDef) > 0;
        public void AddBuff(BuffDef buffDef) { if (buffDef && (buffDef.canStack || !HasBuff(buffDef))) { buffs[buffDef.buffIndex] = GetBuffCount(buffDef) + 1; RecalculateStats(); } }

        public void RecalculateStats() => On.RoR2.CharacterBody.recalculateStats.Run(self => self.ComputeStats())(this);
        void ComputeStats()
        {
            var items = inventory;
            int Count(ItemDef item) => items ? items.GetItemCountEffective(item) : 0;
            level = teamComponent.teamIndex != TeamIndex.Player && Run.instance ? Mathf.Floor(Run.instance.ambientLevel) : 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * (level - 1f); maxShield = baseMaxShield;
            regen = baseRegen + levelRegen * (level - 1f); damage = baseDamage + levelDamage * (level - 1f);
            crit = baseCrit + 10f * Count(RoR2Content.Items.CritGlasses);
            moveSpeed = baseMoveSpeed * (1f + 0.14f * Count(RoR2Content.Items.Hoof)) * (sprinting ? 1.45f + 0.25f * Count(RoR2Content.Items.SprintBonus) : 1f);
            jumpPower = baseJumpPower; maxJumpCount = baseJumpCount + Count(RoR2Content.Items.Feather);
            var health = GetComponent<HealthComponent>();
            if (health) { health.health = Mathf.Min(health.health, maxHealth); health.shield = Mathf.Min(health.shield, maxShield); }
        }

        /// <summary>Runs when the master's inventory changes: a newly held equipment is gained, and the stats follow.</summary>
        void OnInventoryChanged()
        {
            var held = inventory ? inventory.currentEquipmentIndex : EquipmentIndex.None;
            if (held != shownEquipment) { shownEquipment = held; var def = EquipmentCatalog.GetEquipmentDef(held); if (def) OnEquipmentGained(def); }
            RecalculateStats();
        }
        /// <summary>A gained equipment charges the body's equipment slot.</summary>
        void OnEquipmentGained(EquipmentDef equipmentDef) => On.RoR2.CharacterBody.onEquipmentGained.Run((self, def) => { var slot = self.GetComponent<EquipmentSlot>(); if (slot) slot.stock = 1; })(this, equipmentDef);
    }

    public partial class EquipmentSlot : MonoBehaviour { public int stock; }
    public partial class CharacterMotor : MonoBehaviour { public Vector3 velocity; }
    public partial class CharacterNetworkTransform : MonoBehaviour { }
    public partial class InteractionDriver : MonoBehaviour { }
    public partial class ModelLocator : MonoBehaviour { public Transform modelTransform; }
    /// <summary>A body's model: its renderers with their default materials.</summary>
    public partial class CharacterModel : MonoBehaviour
    {
        [System.Serializable] public partial struct RendererInfo { public Renderer renderer; public Material defaultMaterial; }
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
    }
    /// <summary>Turns a model's animator toward the aim, within its pitch and yaw ranges (degrees).</summary>
    public partial class AimAnimator : MonoBehaviour { public float pitchRangeMin = -70f, pitchRangeMax = 70f, yawRangeMin = -90f, yawRangeMax = 90f; }

    /// <summary>A character's controller: its team, money, inventory and body; it outlives its bodies.</summary>
    [RequireComponent(typeof(Inventory))]
    public partial class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Monster;
        public uint money, voidCoins;
        public bool isBoss { get; set; }
        public float luck { get; set; }
        public Vector3 deathFootPosition { get; private set; }
        CharacterBody body;
        bool lostBodyToDeath;
        public Inventory inventory => GetComponent<Inventory>();
        public CharacterBody GetBody() => body ? body : null;

        /// <summary>Instantiates the body prefab here as this master's body (a player's body under its client's
        /// authority), with full health.</summary>
        public CharacterBody SpawnBody(Vector3 position, Quaternion rotation)
        {
            if (!bodyPrefab) return null;
            var b = Instantiate(bodyPrefab, position, rotation).GetComponent<CharacterBody>();
            b.teamComponent.teamIndex = teamIndex; body = b; lostBodyToDeath = false; b.master = this;
            var user = GetComponent<PlayerCharacterMasterController>() is PlayerCharacterMasterController pc && pc ? pc.networkUser : null;
            if (user) NetworkServer.SpawnWithClientAuthority(b.gameObject, user.connectionToClient);
            b.healthComponent.RestoreFull();
            return b;
        }
        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            if (body) Destroy(body.gameObject);
            return SpawnBody(footPosition, rotation);
        }
        public bool IsDeadAndOutOfLivesServer() => lostBodyToDeath && !(body && body.healthComponent.alive);

        /// <summary>The body died: an Extra Life (or its void kind) is spent to bring the master back where it fell.</summary>
        internal void OnBodyDeath(CharacterBody dead)
        {
            deathFootPosition = dead.footPosition; lostBodyToDeath = true; body = null;
            foreach (var life in new[] { RoR2Content.Items.ExtraLife, DLC1Content.Items.ExtraLifeVoid })
                if (inventory.GetItemCountEffective(life) > 0) { inventory.RemoveItemPermanent(life.itemIndex, 1); Respawn(deathFootPosition, dead.transform.rotation, true); return; }
        }
        void FixedUpdate() => TryPageRegen();
        static readonly MethodInfo pageRegen = typeof(CharacterMaster).GetMethod(nameof(TryPageRegen), BindingFlags.Instance | BindingFlags.NonPublic);
        /// <summary>The game's per-step page regeneration; the stand-in game has no pages, so nothing regenerates.</summary>
        void TryPageRegen() => Hook.Invoke<System.Action<CharacterMaster>>(pageRegen, self => { })(this);
    }

    /// <summary>Summons a master from a prefab: on the summoner's team unless overridden, with its body spawned.</summary>
    public partial class MasterSummon
    {
        public GameObject masterPrefab, summonerBodyObject;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public TeamIndex? teamIndexOverride;
        public bool useAmbientLevel, ignoreTeamMemberLimit;
        public CharacterMaster Perform()
        {
            if (!masterPrefab) return null;
            var summoner = summonerBodyObject ? summonerBodyObject.GetComponent<CharacterBody>() : null;
            var master = Object.Instantiate(masterPrefab, position, rotation).GetComponent<CharacterMaster>();
            master.teamIndex = teamIndexOverride ?? (summoner ? summoner.teamComponent.teamIndex : master.teamIndex);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public partial class PlayerCharacterMasterController : NetworkBehaviour
    {
        static readonly List<PlayerCharacterMasterController> list = new List<PlayerCharacterMasterController>();
        public static ReadOnlyCollection<PlayerCharacterMasterController> instances => list.AsReadOnly();
        public NetworkUser networkUser { get; set; }
        public CharacterMaster master => GetComponent<CharacterMaster>();
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
    }

    public partial class UserProfile { public string fileName = ""; }

    /// <summary>A player at this machine (the host's own player).</summary>
    public partial class LocalUser
    {
        public UserProfile userProfile { get; set; } = new UserProfile();
        public NetworkUser currentNetworkUser { get; internal set; }
        public RoR2.UI.MPEventSystem eventSystem { get; set; }
        public Rewired.Player inputPlayer { get; set; } = new Rewired.Player();
        public CharacterBody cachedBody => currentNetworkUser ? currentNetworkUser.GetCurrentBody() : null;
        /// <summary>The open pause screen, if any.</summary>
        public RoR2.UI.PauseScreenController pauseScreenController => Object.FindObjectOfType<RoR2.UI.PauseScreenController>();
    }

    /// <summary>A connected player: owned by its client's connection; a local player also has its LocalUser.</summary>
    public partial class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> list = new List<NetworkUser>();
        public static ReadOnlyCollection<NetworkUser> readOnlyLocalPlayersList => list.Where(u => u.localUser != null).ToList().AsReadOnly();
        public string userName = "";
        public uint lunarCoins;
        public LocalUser localUser { get; private set; }
        public PlayerCharacterMasterController masterController => PlayerCharacterMasterController.instances.FirstOrDefault(c => c.networkUser == this);
        public CharacterMaster master => masterController ? masterController.master : null;
        public CharacterBody GetCurrentBody() => master ? master.GetBody() : null;
        void OnEnable() => list.Add(this);
        void OnDisable() => list.Remove(this);
        internal static NetworkUser Create(NetworkConnection connection, string userName, LocalUser localUser)
        {
            var go = new GameObject("NetworkUser " + userName); DontDestroyOnLoad(go);
            var user = go.AddComponent<NetworkUser>(); user.userName = userName; user.localUser = localUser;
            if (connection != null) NetworkServer.SpawnWithClientAuthority(go, connection);
            if (localUser != null) localUser.currentNetworkUser = user;
            return user;
        }
    }

    public partial class GlobalEventManager : MonoBehaviour
    {
        static GlobalEventManager current;
        public static GlobalEventManager instance => Managers.Get(ref current);
        public static event System.Action<DamageReport> onCharacterDeathGlobal;

        /// <summary>On-hit item effects of the attacker: Missile fires a missile from it at the victim,
        /// ChainLightning sends a lightning orb from it to the victim.</summary>
        public void OnHitEnemy(DamageInfo damageInfo, GameObject victim) => On.RoR2.GlobalEventManager.onHitEnemy.Run((self, info, v) => self.HitEnemy(info, v))(this, damageInfo, victim);
        void HitEnemy(DamageInfo damageInfo, GameObject victim)
        {
            var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (!attacker || !attacker.inventory || !victim || damageInfo.procCoefficient <= 0f) return;
            int missiles = attacker.inventory.GetItemCountEffective(RoR2Content.Items.Missile), lightning = attacker.inventory.GetItemCountEffective(RoR2Content.Items.ChainLightning);
            if (missiles > 0) Projectile.ProjectileManager.instance.FireProjectile(new Projectile.FireProjectileInfo { owner = attacker.gameObject, target = victim, position = attacker.corePosition, rotation = Quaternion.LookRotation(victim.transform.position - attacker.corePosition), damage = 3f * damageInfo.damage * missiles, crit = damageInfo.crit });
            if (lightning > 0) Orbs.OrbManager.instance.AddOrb(new Orbs.LightningOrb { attacker = attacker.gameObject, origin = attacker.corePosition, target = victim.GetComponentInChildren<HurtBox>(), damageValue = 0.8f * damageInfo.damage * lightning });
        }
        /// <summary>Effects of any hit: Behemoth blasts the hit point, hurting the attacker's enemies around it.</summary>
        public void OnHitAll(DamageInfo damageInfo, GameObject hitObject) => On.RoR2.GlobalEventManager.onHitAll.Run((self, info, h) => self.HitAll(info))(this, damageInfo, hitObject);
        void HitAll(DamageInfo damageInfo)
        {
            var attacker = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            int count = attacker && attacker.inventory && damageInfo.procCoefficient > 0f ? attacker.inventory.GetItemCountEffective(RoR2Content.Items.Behemoth) : 0;
            if (count == 0) return;
            float radius = 4f * count;
            EffectManager.SpawnEffect(EffectManager.explosionPrefab, new EffectData { origin = damageInfo.position, scale = radius }, true);
            foreach (var b in CharacterBody.readOnlyInstancesList.ToList())
                if (b.healthComponent.alive && TeamManager.IsTeamEnemy(attacker.teamComponent.teamIndex, b.teamComponent.teamIndex) && (b.corePosition - damageInfo.position).sqrMagnitude <= radius * radius)
                    b.healthComponent.TakeDamage(new DamageInfo { attacker = attacker.gameObject, damage = 0.6f * damageInfo.damage, procCoefficient = 0f, position = b.corePosition, crit = damageInfo.crit });
        }
        /// <summary>Raises onCharacterDeathGlobal; the killer's BarrierOnKill gives it barrier, its HeadHunter takes
        /// an elite victim's elite buffs.</summary>
        public void OnCharacterDeath(DamageReport damageReport) => On.RoR2.GlobalEventManager.onCharacterDeath.Run((self, report) => self.CharacterDeath(report))(this, damageReport);
        void CharacterDeath(DamageReport report)
        {
            onCharacterDeathGlobal?.Invoke(report);
            var killer = report.attackerBody; var items = killer ? killer.inventory : null;
            if (!items) return;
            int brooches = items.GetItemCountEffective(RoR2Content.Items.BarrierOnKill), vultures = items.GetItemCountEffective(RoR2Content.Items.HeadHunter);
            if (brooches > 0) killer.healthComponent.AddBarrier(15f * brooches);
            if (vultures > 0 && report.victimBody && report.victimBody.isElite)
                foreach (var def in BuffCatalog.buffDefs) if (def.isElite && report.victimBody.HasBuff(def)) killer.AddBuff(def);
        }
    }

    public partial class EffectData
    {
        public Vector3 origin;
        public Quaternion rotation = Quaternion.identity;
        public float scale = 1f;
        public GameObject rootObject;
    }

    /// <summary>Effects are objects made from an effect prefab at the effect's origin (under its root object).</summary>
    public static partial class EffectManager
    {
        static GameObject explosion;
        internal static GameObject explosionPrefab => explosion ? explosion : explosion = Catalogs.Prefab("OmniExplosionVFX");
        public static void SpawnEffect(GameObject effectPrefab, EffectData effectData, bool transmit) => On.RoR2.EffectManager.spawnEffect.Run((prefab, data, t) =>
        {
            if (!prefab) return;
            var effect = Object.Instantiate(prefab, data.origin, data.rotation);
            effect.transform.localScale = Vector3.one * data.scale; effect.SetActive(true);
            if (data.rootObject) effect.transform.SetParent(data.rootObject.transform, true);
            Object.Destroy(effect, 2f);
        })(effectPrefab, effectData, transmit);
        /// <summary>An effect at the named child (the muzzle) of the object, rooted on it.</summary>
        public static void SimpleMuzzleFlash(GameObject effectPrefab, GameObject obj, string muzzleName, bool transmit) => On.RoR2.EffectManager.simpleMuzzleFlash.Run((prefab, o, muzzle, t) =>
        {
            if (!o) return;
            var at = o.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.gameObject.name == muzzle) ?? o.transform;
            SpawnEffect(prefab, new EffectData { origin = at.position, rotation = at.rotation, rootObject = o }, t);
        })(effectPrefab, obj, muzzleName, transmit);
    }

    public partial struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    /// <summary>A local user's view: each frame the user's mouse-look actions (Rewired axes 2 and 3, 90 degrees a
    /// second at 1) turn its own yaw and pitch, and it frames the user's body from behind at that rotation and sets
    /// that state (SetCameraState) on its scene camera. It makes its scene camera and HUD.</summary>
    public partial class CameraRigController : MonoBehaviour
    {
        public LocalUser localUserViewer { get; set; }
        public Camera sceneCam;
        public RoR2.UI.HUD hud;
        float yaw, pitch;
        public GameObject target => localUserViewer?.cachedBody ? localUserViewer.cachedBody.gameObject : null;
        void Awake()
        {
            var cam = new GameObject("Scene Camera") { tag = "MainCamera" }; cam.transform.SetParent(transform, false);
            sceneCam = cam.AddComponent<Camera>();
            var hudObject = new GameObject("HUD"); hudObject.transform.SetParent(transform, false);
            hud = hudObject.AddComponent<RoR2.UI.HUD>(); hud.cameraRigController = this;
        }
        void LateUpdate()
        {
            var look = localUserViewer?.inputPlayer;
            if (look != null) { yaw += look.GetAxis(2) * 90f * Time.deltaTime; pitch = Mathf.Clamp(pitch - look.GetAxis(3) * 90f * Time.deltaTime, -70f, 70f); }
            var state = new CameraState { position = sceneCam.transform.position, rotation = Quaternion.Euler(pitch, yaw, 0f), fov = sceneCam.fieldOfView };
            var t = target;
            if (t) state.position = t.transform.position + Vector3.up * 2f - state.rotation * Vector3.forward * 10f;
            SetCameraState(state);
        }
        public void SetCameraState(CameraState cameraState) => On.RoR2.CameraRigController.setCameraState.Run((self, state) =>
        {
            self.sceneCam.transform.SetPositionAndRotation(state.position, state.rotation);
            self.sceneCam.fieldOfView = state.fov;
        })(this, cameraState);
    }

    public enum DifficultyIndex { Normal = 0 }

    /// <summary>A run: its difficulty grows with time and with cleared stages; prices scale with it. It keeps the
    /// drop lists of the catalog's items. The host starts it (new GameObject with Run), adds players and moves
    /// it from stage to stage.</summary>
    public partial class Run : NetworkBehaviour
    {
        public static Run instance { get; private set; }
        public DifficultyIndex selectedDifficulty = DifficultyIndex.Normal;
        public int stageClearCount { get; internal set; }
        public float fixedTime { get; private set; }
        public readonly List<PickupIndex> availableTier1DropList = new List<PickupIndex>(), availableTier2DropList = new List<PickupIndex>(),
            availableTier3DropList = new List<PickupIndex>(), availableBossDropList = new List<PickupIndex>(), availableLunarItemDropList = new List<PickupIndex>();
        public float difficultyCoefficient => (1f + 0.05f * ((int)selectedDifficulty + 1) * fixedTime / 60f) * Mathf.Pow(1.15f, stageClearCount);
        public float ambientLevel => 1f + (difficultyCoefficient - 1f) * 3f;
        public bool isGameOverServer => PlayerCharacterMasterController.instances.Count > 0 && PlayerCharacterMasterController.instances.All(p => !p.master || p.master.IsDeadAndOutOfLivesServer());
        public int GetDifficultyScaledCost(int baseCost, float difficultyCoefficient) => (int)(baseCost * Mathf.Pow(difficultyCoefficient, 1.25f));
        public int GetDifficultyScaledCost(int baseCost) => GetDifficultyScaledCost(baseCost, difficultyCoefficient);

        void Awake()
        {
            instance = this; DontDestroyOnLoad(gameObject);
            foreach (var def in ItemCatalog.itemDefs.Where(d => !d.hidden))
            {
                var list = def.tier == ItemTier.Tier1 ? availableTier1DropList : def.tier == ItemTier.Tier2 ? availableTier2DropList : def.tier == ItemTier.Tier3 ? availableTier3DropList
                    : def.tier == ItemTier.Boss ? availableBossDropList : def.tier == ItemTier.Lunar ? availableLunarItemDropList : null;
                list?.Add(PickupCatalog.FindPickupIndex(def.itemIndex));
            }
        }
        void OnDestroy() { if (instance == this) instance = null; }
        void FixedUpdate() => fixedTime += Time.fixedDeltaTime;

        /// <summary>A random pickup of the tier from the drop lists (none if the list is empty).</summary>
        public PickupIndex RollPickup(ItemTier tier)
        {
            var list = tier == ItemTier.Tier2 ? availableTier2DropList : tier == ItemTier.Tier3 ? availableTier3DropList : tier == ItemTier.Boss ? availableBossDropList : tier == ItemTier.Lunar ? availableLunarItemDropList : availableTier1DropList;
            return list.Count == 0 ? PickupIndex.none : list[Random.Range(0, list.Count)];
        }

        /// <summary>The host's part of a player joining the run: its master (player team, kept across stages) with
        /// the body prefab, and its body spawned at the position.</summary>
        public CharacterMaster AddPlayer(NetworkUser user, GameObject bodyPrefab, Vector3 position)
        {
            var go = new GameObject(user.userName + " Master"); DontDestroyOnLoad(go);
            var master = go.AddComponent<CharacterMaster>(); master.teamIndex = TeamIndex.Player; master.bodyPrefab = bodyPrefab;
            go.AddComponent<PlayerCharacterMasterController>().networkUser = user;
            master.SpawnBody(position, Quaternion.identity);
            return master;
        }

        /// <summary>Loads the scene of the next stage (bodies and the old world go; the run, masters and users stay),
        /// starts its Stage and respawns each player two metres apart from the origin.</summary>
        public Stage AdvanceStage(SceneDef nextScene)
        {
            SceneManager.LoadScene(nextScene.cachedName);
            var stage = new GameObject("Stage").AddComponent<Stage>(); stage.sceneDef = nextScene;
            int i = 0;
            foreach (var player in PlayerCharacterMasterController.instances.ToList()) if (player.master) player.master.Respawn(Vector3.right * 2f * i++, Quaternion.identity);
            return stage;
        }
        /// <summary>The next stage scene in catalog order after the current one (wrapping).</summary>
        public SceneDef nextStageScene
        {
            get
            {
                var stages = SceneCatalog.allSceneDefs.Where(s => s.sceneType == SceneType.Stage).ToList();
                return stages.Count == 0 ? null : stages[(stages.IndexOf(SceneCatalog.mostRecentSceneDef) + 1) % stages.Count];
            }
        }
    }

    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public static event System.Action<Stage> onServerStageBegin, onServerStageComplete;
        public SceneDef sceneDef;
        public float entryDifficultyCoefficient { get; private set; } = 1f;
        void Awake() { instance = this; if (Run.instance) entryDifficultyCoefficient = Run.instance.difficultyCoefficient; }
        /// <summary>The stage begins: onServerStageBegin fires (on the server).</summary>
        void Start() { if (NetworkServer.active) onServerStageBegin?.Invoke(this); }
        void OnDestroy() { if (instance == this) instance = null; }
        /// <summary>The stage is complete: onServerStageComplete fires (on the server), the run counts the cleared
        /// stage and moves on to the destination (if any).</summary>
        public void BeginAdvanceStage(SceneDef destinationStage)
        {
            if (NetworkServer.active) onServerStageComplete?.Invoke(this);
            if (!Run.instance) return;
            Run.instance.stageClearCount++;
            if (destinationStage) Run.instance.AdvanceStage(destinationStage);
        }
    }

    public enum SceneType { Invalid = -1, Menu = 0, Stage = 1, Cutscene = 2, Intermission = 3 }

    public partial class SceneDef : ScriptableObject
    {
        public string cachedName = "", nameToken = "";
        public SceneType sceneType = SceneType.Stage;
        public bool isFinalStage;
    }

    public partial struct LayerIndex
    {
        public int intVal { get; private set; }
        public int mask => 1 << intVal;
        public static readonly LayerIndex defaultLayer = new LayerIndex { intVal = 0 }, world = new LayerIndex { intVal = 8 }, entityPrecise = new LayerIndex { intVal = 9 };
    }

    public static partial class Util
    {
        /// <summary>A percent roll; a master's luck rolls again that many times, keeping the best (bad luck: the worst).</summary>
        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, effectOriginMaster ? effectOriginMaster.luck : 0f);
        public static bool CheckRoll(float percentChance, float luck = 0f)
        {
            if (percentChance <= 0f) return false;
            bool result = Random.value * 100f < percentChance;
            for (int i = 0; i < Mathf.Abs(Mathf.RoundToInt(luck)); i++) { bool again = Random.value * 100f < percentChance; result = luck > 0 ? result || again : result && again; }
            return result;
        }
        public static GameObject FindNetworkObject(NetworkInstanceId networkInstanceId) => NetworkServer.FindLocalObject(networkInstanceId);
        public static string GetBestBodyName(GameObject bodyObject)
        {
            var body = bodyObject ? bodyObject.GetComponent<CharacterBody>() : null;
            return body ? Language.GetString(body.baseNameToken) : "???";
        }
    }

    /// <summary>A usable world object.</summary>
    public interface IInteractable
    {
        string GetContextString(Interactor activator);
        Interactability GetInteractability(Interactor activator);
        void OnInteractionBegin(Interactor activator);
    }
    public enum Interactability { Disabled = 0, ConditionsNotMet = 1, Available = 2 }

    /// <summary>What lets a body use world objects.</summary>
    public partial class Interactor : MonoBehaviour { }
}
