/*
 * Registers a survivor whose body is invisible and rejects damage unless its ArcadeActor is
 * eliminating, and whose four skill slots run a state that only steps back to main. Awake reads
 * clamped host settings and queues a content pack provider built around this plugin. BuildContent
 * clones a template body and display, gives each skill slot its own family, and registers a Paper
 * Clip item and language tokens. When the game finishes loading, ApplicationLoaded installs the
 * runtime systems and a damage hook once, and Update then ticks them each frame. Until then,
 * Update only logs a heartbeat.
 */
using BepInEx;
using System.Diagnostics;
using EntityStates;
using R2API;
using R2API.Utils;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace EntertainmentPack
{
    /// <summary>
    /// Every player must run this same mod version, because the survivor, its states and its item
    /// are added to the shared content catalogs.
    /// </summary>
    [BepInPlugin(Guid, "Entertainment Pack", Version)]
    [BepInDependency("com.bepis.r2api.content_management")]
    [BepInDependency(R2API.LanguageAPI.PluginGUID)]
    [BepInDependency(R2API.PrefabAPI.PluginGUID)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.EveryoneNeedSameModVersion)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "local.entertainmentpack.survivor";
        public const string Version = "0.23.0";
        /// <summary>
        /// Set once in Awake from config, each clamped: microgame time 2 to 15 seconds, interaction
        /// time 10 to 120 seconds, and both volumes 0 to 1.
        /// </summary>
        internal static float GameSeconds, OfferSeconds, BonziVolume, FeedbackVolume;
        internal static int StartingIntegrity;
        internal static float DeployMoveSpeed, DeployJumpPower, DeployRootSpeed;
        internal static Vector3 DeployOffset, DeployScale;
        internal static Quaternion DeployRotation;
        /// <summary>
        /// startupStep holds the last message passed to StartupStep, so the heartbeat can show
        /// where loading stalled.
        /// </summary>
        readonly Stopwatch startupClock = new Stopwatch(); string startupStep = "Plugin Awake";
        internal static int LargeChestBaseCost = 50;
        internal static Sprite Icon; internal static ItemDef PaperClip; internal static GameObject DeployModel; internal static Material DeployGhostMaterial;
        /// <summary>
        /// hooksInstalled keeps ApplicationLoaded to a single run and switches Update from
        /// heartbeat logging to ticking. nextStartupReport starts at 0, so the first Update logs at
        /// once.
        /// </summary>
        GameObject bodyPrefab; bool hooksInstalled; double nextStartupReport;

        /// <summary>
        /// Awake only binds settings and subscribes to events. All assets are built later, when the
        /// content provider is collected.
        /// </summary>
        void Awake()
        {
            startupClock.Start();
            SceneManager.sceneLoaded += SceneLoaded;
            // A configured 1 becomes 2 and a configured 20 becomes 15.
            GameSeconds = Mathf.Clamp(Config.Bind("Prototype", "MicrogameSeconds", 4.5f, "Time to finish a microgame after its command cue. Host setting.").Value, 2f, 15f);
            OfferSeconds = Mathf.Clamp(Config.Bind("Prototype", "InteractionSeconds", 25f, "Time to consider an interactable encounter. Timeout continues without penalty. Host setting.").Value, 10f, 120f);
            // Clamped to 1 through 10. The passive text added in BuildContent always says 3,
            // whatever this value is.
            StartingIntegrity = Mathf.Clamp(Config.Bind("Prototype", "Integrity", 3, "Failed microgames before elimination for this stage. Host setting.").Value, 1, 10);
            BonziVolume = Mathf.Clamp01(Config.Bind("Audio", "BonziSpeechVolume", 0.8f, "Local bundled speech volume, 0 to 1. Uses the OS output independently of Wwise game volume.").Value);
            FeedbackVolume = Mathf.Clamp01(Config.Bind("Audio", "FeedbackVolume", 0.8f, "Local result and Clippy summon volume, 0 to 1.").Value);
            RoR2.ContentManagement.ContentManager.collectContentPackProviders += AddProvider;
            RoR2Application.onLoad += ApplicationLoaded;
            StartupStep("Content provider queued; no Unity assets created during Awake");
        }
        void AddProvider(RoR2.ContentManagement.ContentManager.AddContentPackProviderDelegate add) => add(new ArcadeContent(this));

        /// <summary>
        /// Fills the content pack from a native template body and a source survivor's display. It
        /// also sets the static Icon and PaperClip that other classes read.
        /// </summary>
        internal void BuildContent(GameObject template, SurvivorDef source, RoR2.ContentManagement.ContentPack pack)
        {
            StartupStep("Native templates loaded; building content"); Icon = MakeIcon();
            // The clone has 1 health, no growth, regen, movement, jump or shield, and no drop pod,
            // so it acts only through added components.
            bodyPrefab = template.InstantiateClone("EntertainmentPackBody"); CharacterBody bc = bodyPrefab.GetComponent<CharacterBody>();
            bc.baseNameToken = "EP_NAME"; bc.subtitleNameToken = "EP_SUBTITLE"; bc.portraitIcon = Icon.texture;
            bc.preferredPodPrefab = null; bc.hideCrosshair = true; bc.baseMaxHealth = 1f; bc.levelMaxHealth = 0f;
            bc.baseRegen = bc.levelRegen = 0f; bc.baseMoveSpeed = bc.baseJumpPower = bc.baseMaxShield = 0f;
            bodyPrefab.AddComponent<InvisibleAvatar>(); bodyPrefab.AddComponent<ArcadeActor>();
            // Only the state machine named "Body" gets the empty ArcadeMain as its main state, so
            // the body idles instead of running the template's behaviour.
            foreach (EntityStateMachine esm in bodyPrefab.GetComponents<EntityStateMachine>())
                if (esm.customName == "Body") esm.mainStateType = new SerializableEntityStateType(typeof(ArcadeMain));
            // The two custom states are added to the pack so the state catalog knows them and
            // skill definitions can refer to them.
            pack.entityStateTypes.Add(new[] { typeof(ArcadeMain), typeof(CursorSkill) });
            SkillLocator locator = bodyPrefab.GetComponent<SkillLocator>(); locator.passiveSkill.enabled = true; locator.passiveSkill.icon = Icon;
            locator.passiveSkill.skillNameToken = "EP_PASSIVE"; locator.passiveSkill.skillDescriptionToken = "EP_PASSIVE_DESC";
            // n numbers the skills EntertainmentCursor0 to 3, for primary, secondary, utility and
            // special.
            int n = 0;
            foreach (GenericSkill slot in new[] { locator.primary, locator.secondary, locator.utility, locator.special })
            {
                SkillDef def = ScriptableObject.CreateInstance<SkillDef>();
                def.skillName = "EntertainmentCursor" + n++; def.name = def.skillName; def.skillNameToken = "EP_CURSOR"; def.skillDescriptionToken = "EP_CURSOR_DESC";
                def.icon = Icon; def.activationState = new SerializableEntityStateType(typeof(CursorSkill)); def.activationStateMachineName = "Weapon";
                // A stock of 1 with zero recharge and zero stock consumed means activating a skill
                // never drains it.
                def.baseMaxStock = 1; def.baseRechargeInterval = 0f; def.requiredStock = 1; def.stockToConsume = 0; def.isCombatSkill = false;
                SkillFamily family = ScriptableObject.CreateInstance<SkillFamily>(); family.name = def.skillName + "Family"; family.variants = new[] { new SkillFamily.Variant { skillDef = def } };
                // Writes the private family field by reflection, so each slot uses its new
                // single-variant family instead of the template's skills.
                typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(slot, family);
                pack.skillDefs.Add(new[] { def }); pack.skillFamilies.Add(new[] { family });
            }
            // The second argument tells InstantiateClone not to register the display clone for
            // networking. The display is only shown locally on the character select screen.
            GameObject display = source.displayPrefab.InstantiateClone("EntertainmentPackDisplay", false); display.AddComponent<ArcadeDisplay>();
            SurvivorDef survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.cachedName = "EntertainmentPack"; survivor.bodyPrefab = bodyPrefab; survivor.displayPrefab = display;
            survivor.displayNameToken = "EP_NAME"; survivor.descriptionToken = "EP_DESC"; survivor.outroFlavorToken = "EP_OUTRO"; survivor.mainEndingEscapeFailureFlavorToken = "EP_OUTRO";
            survivor.primaryColor = new Color(.15f, .8f, .7f); survivor.desiredSortPosition = 74f;
            LanguageAPI.Add("EP_NAME", "MICRO-GAMER"); LanguageAPI.Add("EP_SUBTITLE", "JUST ONE MORE GAME");
            LanguageAPI.Add("EP_DESC", "An invisible cursor who fights through quick desktop microgames.\n\nChoose your next action between games. Boss attacks require three wins in a row.");
            LanguageAPI.Add("EP_PASSIVE", "INTEGRITY"); LanguageAPI.Add("EP_PASSIVE_DESC", "Start with <style=cIsHealing>3 Integrity</style>. Failed microgames cost one. At zero, you die.");
            LanguageAPI.Add("EP_CURSOR", "MICROGAMES"); LanguageAPI.Add("EP_CURSOR_DESC", "Follow the prompt. Each game shows its controls before it begins.");
            LanguageAPI.Add("EP_OUTRO", "...and so they left, with unsaved progress.");
            PaperClip = ScriptableObject.CreateInstance<ItemDef>(); PaperClip.name = "EP_PaperClip"; PaperClip.nameToken = "EP_PAPERCLIP_NAME";
            // The tier is written by reflection to the field named deprecatedTier, searched among
            // both public and non-public members, and set to NoTier.
            PaperClip.pickupToken = "EP_PAPERCLIP_PICKUP"; PaperClip.descriptionToken = "EP_PAPERCLIP_DESC"; typeof(ItemDef).GetField("deprecatedTier", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).SetValue(PaperClip, ItemTier.NoTier);
            PaperClip.canRemove = false; PaperClip.hidden = false; PaperClip.tags = new[] { ItemTag.Utility }; PaperClip.pickupIconSprite = MakePaperClipIcon();
            LanguageAPI.Add("EP_PAPERCLIP_NAME", "Paper Clip"); LanguageAPI.Add("EP_PAPERCLIP_PICKUP", "Clippy can hide one more microgame.");
            LanguageAPI.Add("EP_PAPERCLIP_DESC", "Clippy can hide one additional microgame per Paper Clip. At capacity, the oldest hidden game returns. At least two microgames remain playable.");
            pack.itemDefs.Add(new[] { PaperClip }); pack.bodyPrefabs.Add(new[] { bodyPrefab }); pack.survivorDefs.Add(new[] { survivor });
            Logger.LogInfo("Entertainment Pack: survivor content built.");
        }

        void ApplicationLoaded()
        {
            if (hooksInstalled) return; hooksInstalled = true;
            // Authored content loads first and the network gets one Tick before the other systems
            // install. After that, Update keeps ticking the network, view and reward delivery.
            AuthoredContent.Load(message => Logger.LogInfo(message)); ArcadeNetwork.Tick(); ArcadeView.Install(); RewardDelivery.Install(); ItemPolicy.Install(); ArcadeProgress.Install(); WorldPresence.Install(); ProgressZones.Install();
            On.RoR2.HealthComponent.TakeDamage += Damage;
            Logger.LogInfo($"Entertainment Pack 0.23.0: catalogs ready; runtime hooks installed. Body index={BodyCatalog.FindBodyIndex(bodyPrefab)}");
        }
        /// <summary>
        /// Wraps every HealthComponent.TakeDamage call. The body's own actor is untouchable unless
        /// eliminating. Boss hits by a lone actor can freeze the boss's healing.
        /// </summary>
        static void Damage(On.RoR2.HealthComponent.orig_TakeDamage orig, HealthComponent health, DamageInfo damage)
        {
            ArcadeActor hidden = health.body ? health.body.GetComponent<ArcadeActor>() : null;
            // Rejecting the damage and returning skips the original call, so an actor's body loses
            // nothing outside elimination.
            if (hidden && !hidden.Eliminating) { damage.rejected = true; return; }
            ArcadeActor attacker = damage.attacker ? damage.attacker.GetComponent<ArcadeActor>() : null;
            // Judged before the damage lands and only on the server. The target must be a boss or
            // champion, and WorldPresence.Alone must hold for the attacker.
            bool bossAttack = NetworkServer.active && attacker && health.body && (health.body.isBoss || health.body.isChampion) && WorldPresence.Alone(attacker);
            float beforeHealth = health.combinedHealth;
            // The original damage call is passed into ItemPolicy.InCombat with the hit position.
            // The health check below only sees a drop if that callback ran.
            ItemPolicy.InCombat(attacker, damage.position, () => orig(health, damage));
            // If a boss goes from 500 to 480 combined health, its healing is locked. A hit that
            // leaves health at 500 changes nothing.
            if (bossAttack && health.combinedHealth < beforeHealth) WorldPresence.LockBossHealing(health.body);
        }
        internal void StartupStep(string step) { startupStep = step; Logger.LogInfo($"Startup 0.23.0 +{startupClock.Elapsed.TotalSeconds:F1}s: {step}"); }
        /// <summary>
        /// Scene loads are logged only while startup is still in progress.
        /// </summary>
        void SceneLoaded(Scene scene, LoadSceneMode mode) { if (!hooksInstalled) StartupStep("Scene loaded: " + scene.name); }
        void Update()
        {
            if (hooksInstalled) { ArcadeNetwork.Tick(); ArcadeView.Tick(); RewardDelivery.Tick(); return; }
            // Logs every 10 seconds of elapsed startup time until hooks are installed.
            if (startupClock.Elapsed.TotalSeconds >= nextStartupReport) { nextStartupReport = startupClock.Elapsed.TotalSeconds + 10; Logger.LogInfo($"Startup heartbeat +{startupClock.Elapsed.TotalSeconds:F1}s; active scene={SceneManager.GetActiveScene().name}; last step={startupStep}"); }
        }

        void OnApplicationQuit() => Logger.LogInfo("Application quit callback received.");
        /// <summary>
        /// Removes the subscriptions made in Awake and ApplicationLoaded, then uninstalls each
        /// runtime system.
        /// </summary>
        void OnDestroy()
        {
            SceneManager.sceneLoaded -= SceneLoaded;
            RoR2.ContentManagement.ContentManager.collectContentPackProviders -= AddProvider;
            RoR2Application.onLoad -= ApplicationLoaded;
            On.RoR2.HealthComponent.TakeDamage -= Damage; ArcadeView.Uninstall(); ArcadeNetwork.Shutdown(); RewardDelivery.Uninstall(); ItemPolicy.Uninstall(); ArcadeProgress.Uninstall(); ProgressZones.Uninstall(); WorldPresence.Uninstall();
        }
        /// <summary>
        /// Draws a 64 by 64 paper clip from a 14-point polyline. Each pixel takes its distance to
        /// the nearest of the 13 segments: under 1.5 is a light core, under 2.6 a dark outline, and
        /// anything else transparent.
        /// </summary>
        static Sprite MakePaperClipIcon()
        {
            Texture2D image = new Texture2D(64, 64, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            Vector2[] p = { new Vector2(25, 19), new Vector2(25, 43), new Vector2(29, 48), new Vector2(35, 48), new Vector2(40, 43), new Vector2(40, 16), new Vector2(35, 10), new Vector2(25, 10), new Vector2(18, 17), new Vector2(18, 46), new Vector2(24, 54), new Vector2(36, 54), new Vector2(45, 45), new Vector2(45, 20) };
            for (int y = 0; y < 64; y++) for (int x = 0; x < 64; x++)
                {
                    float d = 999; Vector2 point = new Vector2(x, y);
                    // t projects the pixel onto the segment and is clamped to its ends. Pixel
                    // (25,30) lies on the segment from (25,19) to (25,43), so d is 0 and it is
                    // light. Pixel (27,30) has d of 2, so it is outline. Pixel (29,30) has d of 4,
                    // so it is clear.
                    for (int i = 1; i < p.Length; i++) { Vector2 s = p[i] - p[i - 1]; float t = Mathf.Clamp01(Vector2.Dot(point - p[i - 1], s) / s.sqrMagnitude); d = Mathf.Min(d, Vector2.Distance(point, p[i - 1] + s * t)); }
                    image.SetPixel(x, y, d < 2.6f ? (d < 1.5f ? new Color(.85f, .9f, .95f) : new Color(.2f, .25f, .3f)) : Color.clear);
                }
            // 64 pixels per unit makes the sprite one unit wide.
            image.Apply(); return Sprite.Create(image, new Rect(0, 0, 64, 64), new Vector2(.5f, .5f), 64);
        }
        /// <summary>
        /// Pixels per unit equals the texture width, so the icon is one unit wide at any
        /// resolution.
        /// </summary>
        static Sprite MakeIcon() { Texture2D texture = DiskArt.Get("micro_gamer"); return Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(.5f, .5f), texture.width); }
    }

    /// <summary>
    /// The body's idle state, with no behaviour of its own.
    /// </summary>
    public sealed class ArcadeMain : BaseState { }
    /// <summary>
    /// Each skill activation enters this state. Only the instance with authority steps back to main
    /// at once, so pressing a skill does nothing else.
    /// </summary>
    public sealed class CursorSkill : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (isAuthority) outer.SetNextStateToMain();
        }
    }
    /// <summary>
    /// Hides the displayed model and shows the survivor icon instead, 1.5 units above the display
    /// at three times its scale, turned toward the camera.
    /// </summary>
    public sealed class ArcadeDisplay : MonoBehaviour
    {
        void Start()
        {
            gameObject.AddComponent<InvisibleAvatar>();
            GameObject marker = new GameObject("Desktop");
            marker.transform.SetParent(transform, false);
            marker.transform.localPosition = Vector3.up * 1.5f;
            marker.transform.localScale = Vector3.one * 3f;
            marker.AddComponent<SpriteRenderer>().sprite = Plugin.Icon;
            marker.AddComponent<DisplayBillboard>();
        }
    }
    /// <summary>
    /// Unity calls this for each camera that renders this object's renderer. Copying that camera's
    /// rotation keeps the sprite facing each view.
    /// </summary>
    public sealed class DisplayBillboard : MonoBehaviour
    {
        void OnWillRenderObject() { if (Camera.current) transform.rotation = Camera.current.transform.rotation; }
    }
    /// <summary>
    /// Records zone ids. Accept returns true only the first time a zone is added and false for a
    /// duplicate.
    /// </summary>
    public sealed class ProgressConsent
    {
        readonly HashSet<int> accepted = new HashSet<int>();
        public bool Accepted(int zone) => accepted.Contains(zone);
        public bool Accept(int zone) => accepted.Add(zone);
    }
    public static class ProgressRules
    {
        /// <summary>
        /// Target names must end with one of the controller suffixes, matched case-sensitively.
        /// Method names match on any listed fragment, ignoring case. ("ArenaMissionController",
        /// "Foo") and ("Door", "enterarenaNow") both return true. A null or empty argument returns
        /// false.
        /// </summary>
        public static bool IsProgressCallback(string target, string method)
        {
            if (string.IsNullOrEmpty(target) || string.IsNullOrEmpty(method)) return false;
            return target.EndsWith("MissionController", StringComparison.Ordinal) ||
                   target.EndsWith("EncounterController", StringComparison.Ordinal) ||
                   method.IndexOf("BeginEncounter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   method.IndexOf("EnterArena", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   method.IndexOf("StartEncounter", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   method.IndexOf("BeginPhase", StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
