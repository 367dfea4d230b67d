// The start: does BepInEx's part (config folder, console logger, the plug-in created from its [BepInPlugin]) and
// the game's part (templates loaded by address, content loading, catalogs, RoR2Application.onLoad, character
// select, a run on a stage with the MICRO-GAMER body and a world), then runs frames and takes typed commands as
// the local player's input. In the game, BepInEx and the game itself do this.
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using EntertainmentPack;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using Object = UnityEngine.Object;

namespace Host;

/// <summary>
/// Owns one session: the constructor prepares the data folders, Boot builds the templates, loads
/// content and starts a hosted run, and Run and Status read User, Master, Ally and Rig, which only
/// Boot sets, so Boot must come first.
/// </summary>
public sealed class Game
{
    /// <summary>
    /// One simulated frame in seconds; commands convert time at the same 60 per second, so wait 0.5
    /// runs 30 frames.
    /// </summary>
    const float Frame = 1f / 60f;
    /// <summary>
    /// Index i also sets the price, 40 + 20 * i, so Drone1Broken costs 40 and MegaDroneBroken 140;
    /// replacing Broken gives each drone's body and master names.
    /// </summary>
    static readonly string[] Drones = { "Drone1Broken", "Drone2Broken", "MissileDroneBroken", "FlameDroneBroken", "EmergencyDroneBroken", "MegaDroneBroken" };
    readonly TextWriter output;
    /// <summary>
    /// Built by Templates and kept for the session: holder parents every template, commando is the
    /// allies' body, and lemurianMaster feeds the enemies, director, boss and encounter.
    /// </summary>
    GameObject holder, commando, lemurianMaster;
    NetworkManagerSystem network;
    internal LocalUser User;
    internal CharacterMaster Master, Ally, SecondAlly;
    internal NetworkClient AllyClient;
    internal CameraRigController Rig;
    internal Plugin Plugin;
    /// <summary>
    /// Null while the player's master has no body, as before it spawns; Status checks it before
    /// reading anything else.
    /// </summary>
    internal ArcadeActor Actor => Master && Master.GetBody() ? Master.GetBody().GetComponent<ArcadeActor>() : null;

    /// <summary>
    /// Binds the C library's setenv; a last argument of 1 replaces any value already set.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);

    /// <summary>
    /// Must run before Boot: the plug-in's base constructor builds its .cfg path from
    /// Paths.ConfigPath, so the folder set here decides where the config is read and written.
    /// </summary>
    public Game(string data, TextWriter output)
    {
        this.output = output;
        Directory.CreateDirectory(data);
        Application.persistentDataPath = data;
        BepInEx.Paths.ConfigPath = Path.Combine(data, "BepInEx", "config");
        Directory.CreateDirectory(BepInEx.Paths.ConfigPath);
        // The audio device's stand-in (native) reads its folder from the process environment.
        Directory.CreateDirectory(Path.Combine(data, "sounds")); setenv("WINMM_OUT_DIR", Path.Combine(data, "sounds"), 1);
    }

    /// <summary>
    /// Templates hang under one inactive holder, so their components do not wake until a copy is
    /// instantiated; the holder is made on first use and kept across scene loads, so templates
    /// outlive stage changes.
    /// </summary>
    GameObject Prefab(string name)
    {
        if (!holder) { holder = new GameObject("Templates"); holder.SetActive(false); Object.DontDestroyOnLoad(holder); }
        var prefab = new GameObject(name); prefab.transform.SetParent(holder.transform, false); return prefab;
    }

    /// <summary>
    /// Health stays at the given value at every level because levelMaxHealth is 0; the hurt box
    /// sits on the entityPrecise layer, and only survivors get the four skill slots and the Body
    /// and Weapon state machines.
    /// </summary>
    GameObject Body(string name, float health, bool survivor)
    {
        var prefab = Prefab(name);
        var body = prefab.AddComponent<CharacterBody>(); body.baseMaxHealth = health; body.levelMaxHealth = 0; body.baseNameToken = name;
        prefab.AddComponent<Interactor>(); prefab.AddComponent<InteractionDriver>(); prefab.AddComponent<CharacterMotor>(); prefab.AddComponent<KinematicCharacterController.KinematicCharacterMotor>();
        prefab.AddComponent<CharacterNetworkTransform>(); prefab.AddComponent<EquipmentSlot>();
        prefab.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        var hurtBox = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal }; hurtBox.transform.SetParent(prefab.transform, false); hurtBox.AddComponent<HurtBox>(); hurtBox.AddComponent<BoxCollider>().size = new Vector3(1, 2, 1);
        var model = new GameObject("mdl" + name); model.transform.SetParent(prefab.transform, false); model.AddComponent<CharacterModel>();
        prefab.AddComponent<ModelLocator>().modelTransform = model.transform;
        if (!survivor) return prefab;
        var skills = prefab.AddComponent<SkillLocator>();
        skills.primary = prefab.AddComponent<GenericSkill>(); skills.secondary = prefab.AddComponent<GenericSkill>(); skills.utility = prefab.AddComponent<GenericSkill>(); skills.special = prefab.AddComponent<GenericSkill>();
        prefab.AddComponent<EntityStateMachine>().customName = "Body"; prefab.AddComponent<EntityStateMachine>().customName = "Weapon";
        return prefab;
    }

    GameObject MasterOf(string name, GameObject body)
    {
        // A master template whose spawned copy brings the given body and is driven by BaseAI.
        var master = Prefab(name); master.AddComponent<CharacterMaster>().bodyPrefab = body; master.AddComponent<RoR2.CharacterAI.BaseAI>(); return master;
    }

    /// <summary>The assets the mod loads by address.</summary>
    void Templates()
    {
        // Commando is both the survivor registered by address and the body Boot gives to both
        // allies.
        commando = Body("CommandoBody", 110, true);
        var survivor = ScriptableObject.CreateInstance<SurvivorDef>(); survivor.cachedName = "Commando"; survivor.bodyPrefab = commando; survivor.displayPrefab = Prefab("CommandoDisplay");
        new GameObject("mdlCommando", typeof(MeshRenderer)).transform.SetParent(survivor.displayPrefab.transform, false);
        Addressables.Register("RoR2/Base/Commando/Commando.asset", survivor);
        Addressables.Register("RoR2/Base/Commando/CommandoBody.prefab", commando);
        // Chest2 is a ready template with base cost 50 and a Tier2 drop; World copies it as it
        // would a loaded asset.
        var chest = Prefab("Chest2"); chest.AddComponent<PurchaseInteraction>().cost = 50; chest.AddComponent<ChestBehavior>().dropTier = ItemTier.Tier2; chest.AddComponent<BoxCollider>();
        Addressables.Register("RoR2/Base/Chest2/Chest2.prefab", chest);
        var toolbot = Body("ToolbotBody", 200, false);
        var model = toolbot.GetComponent<ModelLocator>().modelTransform.gameObject;
        model.AddComponent<SkinnedMeshRenderer>(); model.AddComponent<MeshRenderer>();
        // One layer named Body with three states, plus bool parameters for grounded, moving and
        // sprinting.
        model.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController
        {
            layers = new[] { ("Body", new[] { "Idle", "Run", "Jump" }) },
            parameters = new[] { new AnimatorControllerParameter { name = "isGrounded", type = AnimatorControllerParameterType.Bool }, new AnimatorControllerParameter { name = "isMoving", type = AnimatorControllerParameterType.Bool }, new AnimatorControllerParameter { name = "isSprinting", type = AnimatorControllerParameterType.Bool } },
        };
        Addressables.Register("RoR2/Base/Toolbot/ToolbotBody.prefab", toolbot);
        var ghost = new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")); ghost.SetFloat("_PrintOn", 1f); ghost.SetFloat("_Fade", 1f);
        Addressables.Register("RoR2/Base/Common/VFX/matGhostEffect.mat", ghost);
        for (int i = 0; i < Drones.Length; i++)
        {
            var drone = Prefab(Drones[i]); drone.AddComponent<PurchaseInteraction>().cost = 40 + 20 * i; drone.AddComponent<BoxCollider>();
            // Each broken drone's purchase summons its own master, which brings the matching body
            // of 100 health.
            drone.AddComponent<SummonMasterBehavior>().masterPrefab = MasterOf(Drones[i].Replace("Broken", "Master"), Body(Drones[i].Replace("Broken", "Body"), 100, false));
            Addressables.Register("RoR2/Base/Drones/" + Drones[i] + ".prefab", drone);
        }
        // The lemurian master is not registered by address; it is kept in the field for World and
        // the classes World sets up.
        lemurianMaster = MasterOf("LemurianMaster", Body("LemurianBody", 80, false));
    }

    /// <summary>The game's own content: the stages.</summary>
    sealed class Stages : IContentPackProvider
    {
        public string identifier => "host.stages";
        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { yield break; }
        /// <summary>
        /// The three stage scenes of the run: Boot starts on golemplains, and the stage command
        /// goes to whichever the run names as next.
        /// </summary>
        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { args.output.sceneDefs.Add(new[] { Scene("golemplains"), Scene("blackbeach"), Scene("goolake") }); yield break; }
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { yield break; }
        static SceneDef Scene(string name) { var scene = ScriptableObject.CreateInstance<SceneDef>(); scene.cachedName = name; scene.sceneType = SceneType.Stage; return scene; }
    }

    /// <summary>
    /// Order matters: templates are registered before the plug-in is created, the provider is added
    /// before content loading so the stages reach the scene catalog, and the load iterator is
    /// stepped one engine frame per step until it finishes.
    /// </summary>
    public void Boot()
    {
        Templates();
        ContentManager.collectContentPackProviders += add => add(new Stages());
        Plugin = (Plugin)BepInEx.Bootstrap.Chainloader.Load(typeof(Plugin));
        var load = ContentManager.LoadContentPacks(); while (load.MoveNext()) Engine.Frame(Frame);
        RoR2Application.RaiseLoad();
        // First throws if no survivor of that name was registered during loading, which ends Boot.
        SurvivorDef survivor = SurvivorCatalog.allSurvivorDefs.First(s => s.cachedName == "EntertainmentPack");
        // Character select: the survivor's display stands before a camera, then goes with the lobby.
        var lobby = new GameObject("Character Select");
        new GameObject("Lobby Camera", typeof(Camera)) { tag = "MainCamera" }.transform.SetParent(lobby.transform, false);
        lobby.transform.Find("Lobby Camera").position = new Vector3(0, 1, -4);
        Object.Instantiate(survivor.displayPrefab, lobby.transform).transform.localPosition = Vector3.zero;
        // Thirty frames, half a second, run with the display before the camera and lobby are
        // destroyed.
        Frames(30);
        output.WriteLine("Character select: " + Language.GetString(survivor.displayNameToken));
        Object.Destroy(lobby);
        network = new GameObject("NetworkManager").AddComponent<NetworkManagerSystem>(); Object.DontDestroyOnLoad(network.gameObject);
        // This process hosts; the local player and both allies join as network users of this host.
        network.StartHost();
        User = new LocalUser(); User.userProfile.fileName = "host-player";
        NetworkUser user = network.AddLocalPlayer(User, "Player");
        // Each stage that begins on the server gets its world once, whatever began it (the run, `stage`, the teleporter).
        Stage.onServerStageBegin += _ => World();
        new GameObject("Run").AddComponent<RoR2.Run>();
        RoR2.Run.instance.AdvanceStage(SceneCatalog.GetSceneDefFromSceneName("golemplains"));
        // The player spawns at the origin with 300 money; the allies stand 3 and 6 m along x, both
        // with the Commando body.
        Master = RoR2.Run.instance.AddPlayer(user, survivor.bodyPrefab, Vector3.zero); Master.money = 300;
        // AllyClient keeps the first ally's network client; the second ally's is discarded.
        Ally = RoR2.Run.instance.AddPlayer(network.AddRemotePlayer("Ally", out AllyClient), commando, new Vector3(3, 0, 0));
        SecondAlly = RoR2.Run.instance.AddPlayer(network.AddRemotePlayer("Ally 2", out _), commando, new Vector3(6, 0, 0));
        // The event system and camera rig are kept across scene loads, since the commands and
        // Status read them on every stage.
        var events = new GameObject("MPEventSystem").AddComponent<RoR2.UI.MPEventSystem>(); events.localUser = User; User.eventSystem = events; Object.DontDestroyOnLoad(events.gameObject);
        Rig = new GameObject("Camera Rig").AddComponent<CameraRigController>(); Rig.localUserViewer = User; Object.DontDestroyOnLoad(Rig.gameObject);
        Frames(2);
    }

    static GameObject Place(string name, Vector3 position, Vector3 size)
    {
        var thing = new GameObject(name); thing.transform.position = position; thing.AddComponent<BoxCollider>().size = size; return thing;
    }

    /// <summary>An object for sale made as from a template: its base cost is set before it wakes (and scales with the run).</summary>
    GameObject ForSale(string name, Vector3 position, int cost, Type behaviour)
    {
        // A fresh template per call: its cost is set while it is inactive under the holder, the
        // copy takes the plain name without (Clone), and the template is destroyed once copied.
        var prefab = Prefab(name); prefab.AddComponent<BoxCollider>(); prefab.AddComponent<PurchaseInteraction>().cost = cost; prefab.AddComponent(behaviour);
        var thing = Object.Instantiate(prefab, position, Quaternion.identity); thing.name = name; Object.Destroy(prefab); return thing;
    }

    /// <summary>A monster standing on the ground at the point (its middle 1 m up, as the walker's).</summary>
    static CharacterMaster Monster(GameObject prefab, Vector3 ground) => new MasterSummon { masterPrefab = prefab, position = ground + Vector3.up, teamIndexOverride = TeamIndex.Monster }.Perform();

    /// <summary>The stage's two enemies, where they first stand and where more come.</summary>
    static void Enemies(GameObject monster) { for (int i = 0; i < 2; i++) Monster(monster, new Vector3(10 + 5 * i, 0, 10)); }

    /// <summary>The stage: ground, enemies (more come when they are gone), a teleporter whose boss comes when it
    /// starts, chests, a multishop, a shrine, a drone, an item on the ground and a dormant event.</summary>
    void World()
    {
        // A 500 m square slab 1 m thick centred at y -0.5, so its top is at y 0 where everything
        // else stands; it is put on the world layer.
        Place("Ground", new Vector3(0, -0.5f, 0), new Vector3(500, 1, 500)).layer = LayerIndex.world.intVal;
        // Two lemurians at (10, 0, 10) and (15, 0, 10); the director brings more once the stage is
        // clear.
        Enemies(lemurianMaster);
        new GameObject("Director").AddComponent<Director>().monster = lemurianMaster;
        var teleporter = Place("Teleporter", new Vector3(40, 0, 40), new Vector3(4, 1, 4));
        // Charging takes 10 s once started; BossArrival reads the BossGroup and
        // TeleporterInteraction on this same object.
        teleporter.AddComponent<HoldoutZoneController>().baseChargeDuration = 10f; teleporter.AddComponent<BossGroup>();
        teleporter.AddComponent<TeleporterInteraction>(); teleporter.AddComponent<BossArrival>().boss = lemurianMaster;
        // Base prices: Chest1 25, Chest2 50, casino chest 30, each terminal 25, shrine 17, drone
        // 40.
        ForSale("Chest1", new Vector3(-5, 0, 5), 25, typeof(ChestBehavior));
        Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Chest2/Chest2.prefab").Result, new Vector3(-8, 0, 5), Quaternion.identity);
        ForSale("CasinoChest", new Vector3(-11, 0, 5), 30, typeof(RouletteChestController));
        var shop = Place("TripleShop", new Vector3(5, 0, -8), Vector3.one);
        // Three terminals side by side at x 4, 5 and 6 form one multishop's choices.
        shop.AddComponent<MultiShopController>().terminalGameObjects = Enumerable.Range(0, 3).Select(i => ForSale("MultiShopTerminal", new Vector3(4 + i, 0, -8), 25, typeof(ShopTerminalBehavior))).ToArray();
        ForSale("ShrineChance", new Vector3(8, 0, -4), 17, typeof(ShrineChanceBehavior));
        Object.Instantiate(Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Drones/Drone1Broken.prefab").Result, new Vector3(-4, 0, -4), Quaternion.identity);
        var item = new GenericPickupController.CreatePickupInfo { pickup = new UniquePickup(PickupCatalog.FindPickupIndex(RoR2Content.Items.Hoof.itemIndex)), position = new Vector3(2, 0, 6) };
        GenericPickupController.CreatePickup(ref item);
        // Marked as a trigger, so bodies pass into the cube rather than collide with it.
        var zone = Place("CheckpointZone", new Vector3(-30, 0, -30), Vector3.one * 10); zone.GetComponent<BoxCollider>().isTrigger = true;
        var encounter = new GameObject("Encounter").AddComponent<ScriptedCombatEncounter>(); encounter.spawnMasterPrefabs = new[] { lemurianMaster };
        // The listener is found by method name, so the first qualifying body to enter begins the
        // encounter whose spawn list holds the lemurian master.
        zone.AddComponent<MultiBodyTrigger>().onFirstQualifyingBodyEnter.AddPersistentListener(encounter, "BeginEncounter");
    }

    /// <summary>The stage's combat director: 10 s after the last monster falls, two more lemurians come.</summary>
    sealed class Director : MonoBehaviour
    {
        /// <summary>
        /// float.MaxValue means not cleared; any real time is smaller, so Min keeps the first step
        /// the stage was seen empty.
        /// </summary>
        internal GameObject monster; float clearedAt = float.MaxValue;
        void FixedUpdate()
        {
            // While any living monster remains the timer resets. Example: the last one falls at
            // fixed time 20, clearedAt becomes 20, and at 30 two come; on the next step they are
            // alive and the timer resets again.
            if (CharacterBody.readOnlyInstancesList.Any(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive)) { clearedAt = float.MaxValue; return; }
            clearedAt = Mathf.Min(clearedAt, Time.fixedTime);
            if (Time.fixedTime - clearedAt >= 10f) Enemies(monster);
        }
    }

    /// <summary>The teleporter event's boss: it arrives when the teleporter starts charging.</summary>
    sealed class BossArrival : MonoBehaviour
    {
        /// <summary>
        /// arrived makes the boss come once, even though FixedUpdate keeps running while the
        /// teleporter charges.
        /// </summary>
        internal GameObject boss; bool arrived;
        void FixedUpdate()
        {
            var teleporter = GetComponent<TeleporterInteraction>();
            if (arrived || teleporter.isIdle) return;
            arrived = true;
            // The boss stands 6 m along x from the teleporter, is made a champion and is added to
            // the boss group.
            CharacterMaster master = Monster(boss, transform.position + new Vector3(6, 0, 0));
            master.GetBody().isChampion = true; GetComponent<BossGroup>().AddBossMemory(master);
        }
    }

    /// <summary>
    /// Events go only into the first frame; the rest run with none, so a key event is sent once
    /// even across many frames.
    /// </summary>
    internal void Frames(int count, params Event[] events)
    {
        for (int i = 0; i < count; i++) Engine.Frame(Frame, i == 0 ? events : Array.Empty<Event>());
    }

    /// <summary>A point of ArcadeView's 960x540 canvas in screen pixels (bottom-left origin).</summary>
    static Vector3 Screen(float x, float y)
    {
        // Fits the 960x540 canvas inside the screen at one scale, centred with equal bars.
        // Example: 1920x1200 gives scale 2, left 0 and top 60, so canvas (0, 0) maps to screen (0,
        // 1140).
        float scale = Mathf.Min(UnityEngine.Screen.width / 960f, UnityEngine.Screen.height / 540f);
        float left = (UnityEngine.Screen.width - 960f * scale) * .5f, top = (UnityEngine.Screen.height - 540f * scale) * .5f;
        // Canvas y grows downward and screen y upward, hence subtracting from the height.
        return new Vector3(left + x * scale, UnityEngine.Screen.height - (top + y * scale));
    }

    static Event Key(EventType type, string name)
    {
        // A single digit maps to its Alpha key; any other name is parsed as a KeyCode ignoring
        // case, and an unknown name throws ArgumentException, which Run reports.
        KeyCode code = name.Length == 1 && char.IsDigit(name[0]) ? KeyCode.Alpha0 + (name[0] - '0') : (KeyCode)Enum.Parse(typeof(KeyCode), name, true);
        // Only letters (as lower case), digits and space carry a typed character; other keys send
        // '\0'.
        char character = code >= KeyCode.A && code <= KeyCode.Z ? (char)('a' + (code - KeyCode.A)) : code >= KeyCode.Alpha0 && code <= KeyCode.Alpha9 ? (char)('0' + (code - KeyCode.Alpha0)) : code == KeyCode.Space ? ' ' : '\0';
        return new Event { type = type, keyCode = code, character = character };
    }

    /// <summary>
    /// Invariant culture, so 0.5 parses the same in any locale; bad text throws FormatException,
    /// which Run reports.
    /// </summary>
    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    /// <summary>Runs one command line; false for quit.</summary>
    public bool Run(string line)
    {
        // Text after # is dropped before splitting on any whitespace, so a line of only a comment
        // or spaces does nothing.
        string[] words = line.Split('#')[0].Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return true;
        try
        {
            switch (words[0].ToLowerInvariant())
            {
                case "quit": return false;
                // Seconds become frames, at least one: wait 0 runs 1 frame, wait 1.5 runs 90.
                case "wait": Frames(Mathf.Max(1, Mathf.RoundToInt(Number(words[1]) * 60f))); break;
                case "move": Input.mousePosition = Screen(Number(words[1]), Number(words[2])); Frames(1); break;
                case "click": case "rclick":
                    Input.mousePosition = Screen(Number(words[1]), Number(words[2]));
                    int button = words[0] == "click" ? 0 : 1;
                    // Press and release go in separate frames, after the cursor has been placed.
                    Frames(1, new Event { type = EventType.MouseDown, button = button }); Frames(1, new Event { type = EventType.MouseUp, button = button }); break;
                case "key": Frames(1, Key(EventType.KeyDown, words[1])); Frames(1, Key(EventType.KeyUp, words[1])); break;
                case "hold": Frames(1, Key(EventType.KeyDown, words[1])); break;
                case "release": Frames(1, Key(EventType.KeyUp, words[1])); break;
                case "type":
                    // Reads the raw line after the word type, so inner spacing and anything after
                    // a # are typed too; letters and digits go as keys, other characters as text
                    // with no key code.
                    foreach (char c in line.Substring(line.IndexOf("type", StringComparison.OrdinalIgnoreCase) + 4).TrimStart())
                    { var down = char.IsLetterOrDigit(c) ? Key(EventType.KeyDown, c.ToString()) : new Event { type = EventType.KeyDown, character = c }; Frames(1, down); Frames(1, new Event { type = EventType.KeyUp, keyCode = down.keyCode }); }
                    break;
                case "scroll": Frames(1, new Event { type = EventType.ScrollWheel, delta = new Vector2(0, Number(words[1])) }); break;
                // The button is held for exactly one frame, then released for one.
                case "button": User.inputPlayer.SetButton(int.Parse(words[1]), true); Frames(1); User.inputPlayer.SetButton(int.Parse(words[1]), false); Frames(1); break;
                // Unlike button, the axis keeps its value until set again.
                case "axis": User.inputPlayer.SetAxis(int.Parse(words[1]), Number(words[2])); Frames(1); break;
                case "damage":
                    if (words.Length < 3 || words[1] != "ally") throw new FormatException("usage: damage ally AMOUNT");
                    CharacterBody enemy = CharacterBody.readOnlyInstancesList.FirstOrDefault(b => b.teamComponent.teamIndex == TeamIndex.Monster && b.healthComponent.alive);
                    // The damage is credited to a living monster if there is one, otherwise to no
                    // attacker.
                    Ally.GetBody()?.healthComponent.TakeDamage(new DamageInfo { damage = Number(words[2]), attacker = enemy ? enemy.gameObject : null, position = Ally.GetBody().corePosition });
                    Frames(1); break;
                case "stage":
                    // The stage begin hook builds the new stage's world; two frames pass before
                    // the scene's name is printed.
                    Stage.instance.BeginAdvanceStage(RoR2.Run.instance.nextStageScene); Frames(2);
                    output.WriteLine("Stage: " + SceneCatalog.mostRecentSceneDef.cachedName);
                    break;
                case "status": output.Write(Status()); break;
                default: throw new FormatException("unknown command: " + words[0]);
            }
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is OverflowException)
        {
            output.WriteLine("error: " + e.Message);
        }
        return true;
    }

    /// <summary>The local player's state.</summary>
    internal string Status()
    {
        var text = new System.Text.StringBuilder();
        ArcadeActor actor = Actor;
        // Without a body the rest is skipped, as all of it reads the actor.
        if (!actor) return "no MICRO-GAMER body\n";
        // Labels are flattened to one line; an option shows (off) when its flag is false or
        // missing from OfferEnabled.
        var options = actor.OfferLabels.Select((label, i) => "[" + label.Replace("\n", " ") + (i < actor.OfferEnabled.Length && actor.OfferEnabled[i] ? "" : " (off)") + "]");
        text.AppendLine($"phase {actor.Phase}  page {actor.MenuPage}  target {actor.TargetName}");
        text.AppendLine("options " + string.Join(" ", options));
        text.AppendLine($"game {actor.Kind} \"{Microgames.Title(actor.Kind)}\" seed {actor.GameSeed} left {actor.Remaining.ToString("0.0", CultureInfo.InvariantCulture)}");
        text.AppendLine($"integrity {actor.Integrity} / {actor.MaxIntegrity}  attack wins {actor.AttackWins}  stage fights {actor.StageFights}");
        text.AppendLine($"money {Master.money}  debit {actor.Debit}  off-shore {actor.Offshore}  bank {actor.BankStatus}");
        // Reads ArcadeView's private static browser field by reflection to show its current
        // address.
        text.AppendLine("browser " + ((BrowserHistory)typeof(ArcadeView).GetField("browser", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Address);
        // Only items with a permanent count above zero, in the order they were first acquired.
        text.AppendLine("items " + string.Join(", ", Master.inventory.itemAcquisitionOrder.Where(i => Master.inventory.GetItemCountPermanent(i) > 0).Select(i => ItemCatalog.GetItemDef(i).name + " x" + Master.inventory.GetItemCountPermanent(i))));
        foreach (var (name, master) in new[] { ("ally", Ally), ("ally 2", SecondAlly) })
        {
            HealthComponent ally = master.GetBody() ? master.GetBody().healthComponent : null;
            // An ally without a body prints down; its item list also shows counts of zero.
            text.AppendLine(name + " " + (ally ? $"health {ally.health:0} / {ally.fullHealth:0}" : "down") + "  items " + string.Join(", ", master.inventory.itemAcquisitionOrder.Select(i => ItemCatalog.GetItemDef(i).name + " x" + master.inventory.GetItemCountPermanent(i))));
        }
        // HUD alpha reads 1 when there is no HUD or no CanvasGroup on it.
        var hud = Rig.hud ? Rig.hud.GetComponent<CanvasGroup>() : null;
        text.AppendLine($"explore {actor.Exploring}  deployed {actor.Deployed}  camera {Rig.sceneCam.transform.position}  hud alpha {(hud ? hud.alpha : 1f)}  cursor visible {Cursor.visible} lock {Cursor.lockState} game cursor {User.eventSystem.isCursorVisible}");
        return text.ToString();
    }
}
