// Stand-in for the game Risk of Rain 2's subsystems (RoR2.ContentManagement, RoR2.Skills, RoR2.Projectile,
// RoR2.Orbs, RoR2.CharacterAI, RoR2.Networking, RoR2.Artifacts), which can't be had here:
// content loading through the registered content pack providers into the catalogs, skill definitions,
// projectiles and orbs that fly to their target and hurt it, the monsters' targeting, and the host's side of
// players joining.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace RoR2
{
    static partial class Managers
    {
        /// <summary>The game's manager object of that kind, made (and kept across scenes) when first asked for.</summary>
        internal static T Get<T>(ref T current) where T : MonoBehaviour
        {
            if (!current) { var go = new GameObject(typeof(T).Name); Object.DontDestroyOnLoad(go); current = go.AddComponent<T>(); }
            return current;
        }
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }
    public partial class LoadStaticContentAsyncArgs { public void ReportProgress(float value) { } }
    public partial class GetContentPackAsyncArgs { public ContentPack output; public void ReportProgress(float value) { } }
    public partial class FinalizeAsyncArgs { public void ReportProgress(float value) { } }

    internal interface INamedAssetCollection { void CopyTo(object other); }
    public partial class NamedAssetCollection<T> : IEnumerable<T>, INamedAssetCollection
    {
        readonly List<T> assets = new List<T>();
        public void Add(T[] newAssets) => assets.AddRange(newAssets.Where(a => a != null));
        public IEnumerator<T> GetEnumerator() => assets.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        void INamedAssetCollection.CopyTo(object other) => ((NamedAssetCollection<T>)other).assets.AddRange(assets);
    }

    public partial class ContentPack
    {
        public string identifier = "";
        public NamedAssetCollection<GameObject> bodyPrefabs = new NamedAssetCollection<GameObject>();
        public NamedAssetCollection<ItemDef> itemDefs = new NamedAssetCollection<ItemDef>();
        public NamedAssetCollection<BuffDef> buffDefs = new NamedAssetCollection<BuffDef>();
        public NamedAssetCollection<EquipmentDef> equipmentDefs = new NamedAssetCollection<EquipmentDef>();
        public NamedAssetCollection<SurvivorDef> survivorDefs = new NamedAssetCollection<SurvivorDef>();
        public NamedAssetCollection<SceneDef> sceneDefs = new NamedAssetCollection<SceneDef>();
        public NamedAssetCollection<Skills.SkillDef> skillDefs = new NamedAssetCollection<Skills.SkillDef>();
        public NamedAssetCollection<Skills.SkillFamily> skillFamilies = new NamedAssetCollection<Skills.SkillFamily>();
        public NamedAssetCollection<Type> entityStateTypes = new NamedAssetCollection<Type>();
        IEnumerable<INamedAssetCollection> collections => typeof(ContentPack).GetFields().Select(f => f.GetValue(this)).OfType<INamedAssetCollection>();
        /// <summary>Adds every asset of src to dest.</summary>
        public static void Copy(ContentPack src, ContentPack dest) { foreach (var (from, to) in src.collections.Zip(dest.collections, (a, b) => (a, b))) from.CopyTo(to); }
    }

    public static partial class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;

        /// <summary>The game's content loading: the base content and every provider that collectContentPackProviders
        /// hands in load their static content, generate their packs and finalize, in turn (each step may take
        /// frames: the enumerator yields where a provider waits); then the catalogs are made from the packs.</summary>
        public static IEnumerator LoadContentPacks()
        {
            var providers = new List<IContentPackProvider> { new RoR2Content(), new DLC1Content() };
            collectContentPackProviders?.Invoke(providers.Add);
            var packs = providers.Select(p => new ContentPack { identifier = p.identifier }).ToList();
            for (int phase = 0; phase < 3; phase++)
                for (int i = 0; i < providers.Count; i++)
                {
                    var step = phase == 0 ? providers[i].LoadStaticContentAsync(new LoadStaticContentAsyncArgs()) : phase == 1 ? providers[i].GenerateContentPackAsync(new GetContentPackAsyncArgs { output = packs[i] }) : providers[i].FinalizeAsync(new FinalizeAsyncArgs());
                    while (step.MoveNext()) yield return step.Current;
                }
            Catalogs.Set(packs);
        }
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName = "", skillNameToken = "", skillDescriptionToken = "", activationStateMachineName = "";
        public EntityStates.SerializableEntityStateType activationState;
        public int baseMaxStock = 1, requiredStock = 1, stockToConsume = 1;
        public float baseRechargeInterval = 1f;
        public bool isCombatSkill = true;
        public Sprite icon;
    }
    public partial class SkillFamily : ScriptableObject
    {
        [Serializable] public partial struct Variant { public SkillDef skillDef; }
        public Variant[] variants = Array.Empty<Variant>();
    }
}

namespace RoR2.Projectile
{
    public partial struct FireProjectileInfo
    {
        public GameObject projectilePrefab, owner, target;
        public Vector3 position;
        public Quaternion rotation;
        public float damage;
        public bool crit;
    }

    /// <summary>A projectile flies at 40 m/s to its target (or ahead, for 5 s) and deals its damage when it arrives.</summary>
    public partial class ProjectileController : MonoBehaviour
    {
        public GameObject owner, target;
        public float damage, speed = 40f, lifetime = 5f;
        public bool crit;
        void FixedUpdate()
        {
            lifetime -= Time.fixedDeltaTime;
            var goal = target ? target.transform.position : transform.position + transform.forward * speed * Time.fixedDeltaTime;
            transform.position = Vector3.MoveTowards(transform.position, goal, speed * Time.fixedDeltaTime);
            var health = target ? target.GetComponent<HealthComponent>() : null;
            if (health && (transform.position - goal).sqrMagnitude < 0.01f) { health.TakeDamage(new DamageInfo { attacker = owner, inflictor = gameObject, damage = damage, crit = crit, position = transform.position, procCoefficient = 0f }); Destroy(gameObject); }
            else if (lifetime <= 0f) Destroy(gameObject);
        }
    }

    public partial class ProjectileManager : MonoBehaviour
    {
        static ProjectileManager current;
        public static ProjectileManager instance => Managers.Get(ref current);
        /// <summary>Makes the projectile (from its prefab, else a plain one) at the info's position.</summary>
        public void FireProjectile(FireProjectileInfo fireProjectileInfo) => On.RoR2.Projectile.ProjectileManager.fireProjectile.Run((self, info) =>
        {
            var go = info.projectilePrefab ? Instantiate(info.projectilePrefab, info.position, info.rotation) : new GameObject("Projectile");
            go.transform.SetPositionAndRotation(info.position, info.rotation); go.SetActive(true);
            var projectile = go.GetComponent<ProjectileController>() ?? go.AddComponent<ProjectileController>();
            projectile.owner = info.owner; projectile.target = info.target; projectile.damage = info.damage; projectile.crit = info.crit;
        })(this, fireProjectileInfo);
    }
}

namespace RoR2.Orbs
{
    /// <summary>Something that travels from its origin to its target at 60 m/s and acts when it arrives.</summary>
    public abstract partial class Orb
    {
        public Vector3 origin;
        public HurtBox target;
        internal float arrivalTime;
        public virtual void OnArrival() { }
    }
    public partial class LightningOrb : Orb
    {
        public GameObject attacker;
        public float damageValue;
        public bool isCrit;
        public override void OnArrival()
        {
            var health = target ? target.healthComponent : null;
            if (health) health.TakeDamage(new DamageInfo { attacker = attacker, damage = damageValue, crit = isCrit, position = target.transform.position, procCoefficient = 0f });
        }
    }
    public partial class OrbManager : MonoBehaviour
    {
        static OrbManager current;
        readonly List<Orb> travelling = new List<Orb>();
        public static OrbManager instance => Managers.Get(ref current);
        public void AddOrb(Orb orb) => On.RoR2.Orbs.OrbManager.addOrb.Run((self, o) => { o.arrivalTime = Time.fixedTime + (o.target ? Vector3.Distance(o.origin, o.target.transform.position) / 60f : 0f); self.travelling.Add(o); })(this, orb);
        void FixedUpdate() { foreach (var orb in travelling.Where(o => o.arrivalTime <= Time.fixedTime).ToList()) { travelling.Remove(orb); orb.OnArrival(); } }
    }
}

namespace RoR2.CharacterAI
{
    /// <summary>A master's AI: its current enemy is whoever last damaged its body, else (searched every half
    /// second) the nearest hostile its body can find.</summary>
    public partial class BaseAI : MonoBehaviour
    {
        public partial class Target
        {
            public GameObject gameObject { get; set; }
            public CharacterBody characterBody => gameObject ? gameObject.GetComponent<CharacterBody>() : null;
            public void Reset() => gameObject = null;
        }
        public Target currentEnemy { get; } = new Target();
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;
        float searchAt;
        void FixedUpdate() { if (NetworkServer.active && Time.fixedTime >= searchAt) { searchAt = Time.fixedTime + 0.5f; UpdateTargets(); } }
        public void UpdateTargets() => On.RoR2.CharacterAI.BaseAI.updateTargets.Run(self =>
        {
            var me = self.body; var enemy = self.currentEnemy.characterBody;
            if (!me) { self.currentEnemy.Reset(); return; }
            if (enemy && enemy.healthComponent.alive) return;
            var box = new BullseyeSearch { viewer = me, searchOrigin = me.corePosition }.GetResults().FirstOrDefault();
            self.currentEnemy.gameObject = box ? box.healthComponent.gameObject : null;
        })(this);
        public void OnBodyDamaged(DamageReport damageReport) => On.RoR2.CharacterAI.BaseAI.onBodyDamaged.Run((self, report) =>
        {
            var me = self.body;
            if (me && report.attackerBody && TeamManager.IsTeamEnemy(me.teamComponent.teamIndex, report.attackerBody.teamComponent.teamIndex)) self.currentEnemy.gameObject = report.attacker;
        })(this, damageReport);
    }
}

namespace RoR2.Networking
{
    /// <summary>The game's network manager. With the host started (StartHost), players join: the host's own
    /// player through its local client, a remote player through a new loopback client.</summary>
    public partial class NetworkManagerSystem : NetworkManager
    {
        public NetworkUser AddLocalPlayer(LocalUser localUser, string userName) => NetworkUser.Create(NetworkServer.hostConnection, userName, localUser);
        public NetworkUser AddRemotePlayer(string userName, out NetworkClient remoteClient)
        {
            remoteClient = NetworkServer.ConnectLoopbackClient();
            return NetworkUser.Create(remoteClient.serverSideConnection, userName, null);
        }
    }
}

namespace RoR2.Artifacts
{
    public static partial class CommandArtifactManager
    {
        /// <summary>The Artifact of Command: set by the host when the run uses it.</summary>
        public static bool IsCommandArtifactEnabled { get; set; }
    }
}
