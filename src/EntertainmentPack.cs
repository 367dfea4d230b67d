/*
 * Keeps per-player arcade progress on the player's CharacterMaster, carries a player's tile
 * clicks, cursor input and finance requests to the server, and loads game templates into a content
 * pack. AttackProgress and FightProgress are capped counters that ArcadeProgress updates and
 * resets. ActionRules holds pure helpers for menu layout and for sorting interactables by
 * lowercase substrings of their names. On a host, ArcadeNetwork calls the actor's Accept methods
 * directly. On a client it sends messages, and the server accepts them only from the connection
 * that owns the body. ArcadeNetwork.Tick must be called repeatedly so that its handlers get
 * registered.
 */
using System;
using System.Collections;
using RoR2;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using UnityEngine.Networking;
namespace EntertainmentPack;
/// <summary>
/// Counts successes toward a shop visit, capped at 5, and is cleared only by a visit that succeeds.
/// </summary>
public sealed class AttackProgress {
    public int Successes { get; private set; }
    public bool ShopReady => Successes >= 5;
    public void Succeed() => Successes = Math.Min(5, Successes + 1);
    /// <summary>
    /// A visit uses up the progress: with 5 successes it returns true and sets the count to 0, so
    /// an immediate second Visit returns false; below 5 nothing changes.
    /// </summary>
    public bool Visit() { if (!ShopReady) return false; Successes = 0; return true; }
}
public static class ActionRules {
    /// <summary>
    /// Clamps options to 0..6, then rounds the division by columns up, with at least one row; for
    /// example 7 options in 4 columns gives min 6, then (6+3)/4 = 2 rows. A columns value of 0
    /// throws DivideByZeroException.
    /// </summary>
    public static int ChoiceRows(int options, int columns) => Math.Max(1, (Math.Min(6, Math.Max(0, options)) + columns - 1) / columns);
    /// <summary>
    /// Sums the header, the rows times rowHeight, 40 for a footer and 10 of padding; for example
    /// header 30 with 2 rows of 50 and a footer gives 30+100+40+10 = 180.
    /// </summary>
    public static float ChoiceHeight(int options, int columns, float header, float rowHeight, bool footer) => header + ChoiceRows(options, columns) * rowHeight + (footer ? 40 : 0) + 10f;
    /// <summary>
    /// Keeps the panel's bottom edge at 530, so a 180-high panel starts at 350.
    /// </summary>
    public static float ChoiceTop(float height) => 530f - height;
    /// <summary>
    /// Only an exact, case-insensitive "Barrel1" is renamed; names such as "Barrel1(Clone)" pass
    /// through unchanged.
    /// </summary>
    public static string DisplayName(string name) => string.Equals(name, "Barrel1", StringComparison.OrdinalIgnoreCase) ? "Barrel" : name;
    /// <summary>
    /// A bazaar always rules out the shop; anywhere else, any one of the three flags allows it.
    /// </summary>
    public static bool ShopAreaAllowed(bool bazaar, bool normalStage, bool voidFields, bool enemyPresent) => !bazaar && (normalStage || voidFields || enemyPresent);
    /// <summary>
    /// The flags are checked in priority order, so portal beats pickup, pickup beats drone, and so
    /// on; when all are false the result is Shrine.
    /// </summary>
    public static ActionPage Category(bool portal, bool pickup, bool drone, bool itemReward) => portal ? ActionPage.Teleport : pickup ? ActionPage.Item : drone ? ActionPage.Drone : itemReward ? ActionPage.Chest : ActionPage.Shrine;
    public static bool DroneName(string name) { name = name.ToLowerInvariant(); return name.Contains("drone") || name.Contains("turret") || name.Contains("sentry") || name.Contains("tc280"); }
    /// <summary>
    /// Matches if the lowercased name contains any of the eleven tokens. A null name throws,
    /// because ToLowerInvariant is called on it.
    /// </summary>
    public static bool ItemRewardName(string name) { name = name.ToLowerInvariant(); foreach (string value in new[] { "chest", "shrinechance", "shrinecleanse", "shrinedread", "halcyoniteshrine", "cleansingpool", "duplicator", "scrapper", "lockbox", "cauldron", "lunarshopterminal" }) if (name.Contains(value)) return true; return false; }
    /// <summary>
    /// Ranks 0 for barrels and money, 1 for small chests, 2 for multishops, 3 for large chests and
    /// 4 for anything else, in that order of checks. "Chest1(Clone)" gives 1, and "barrel10"
    /// matches no rule and gives 4, since barrel1 must match exactly or be followed by "(".
    /// </summary>
    public static int ChestRank(string name) { name = name.ToLowerInvariant(); return name.Contains("goldbarrel") || name == "barrel1" || name.StartsWith("barrel1(") || name.Contains("money") ? 0 : name.Contains("chest1") || name.Contains("normalchest") || name == "chest" ? 1 : name.Contains("multishop") || name.Contains("triple") ? 2 : name.Contains("chest2") || name.Contains("largechest") ? 3 : 4; }
    /// <summary>
    /// The base category runs from boss 0 through tier3, tier2 and tier1 to equipment 4, with 5 for
    /// anything else; ethereal adds 200 and overrides temporary's 100. For example a temporary
    /// "Tier2" item gives 102.
    /// </summary>
    public static int ItemRank(string tier, bool equipment, bool temporary, bool ethereal) { tier = tier.ToLowerInvariant(); int category = tier.Contains("boss") ? 0 : tier.Contains("tier3") ? 1 : tier.Contains("tier2") ? 2 : tier.Contains("tier1") ? 3 : equipment ? 4 : 5; return (ethereal ? 200 : temporary ? 100 : 0) + category; }
    /// <summary>
    /// True only when both counts are exactly 3.
    /// </summary>
    public static bool BossDamage(int completed, int wins) => completed == 3 && wins == 3;
}
/// <summary>
/// Counts fight wins up to Required; ArcadeProgress resets it at every scene change.
/// </summary>
public sealed class FightProgress {
    public const int Required = 10;
    public int Successes { get; private set; }
    public bool Ready => Successes >= Required;
    public void Succeed() => Successes = Math.Min(Required, Successes + 1);
    public void Reset() => Successes = 0;
}
static class ArcadeNetwork {
    /// <summary>
    /// FinanceMessageId serves three paths: client-to-server finance operations, bank sync
    /// (operation codes 200 and up), and server-to-client save requests.
    /// </summary>
    const short ClickMessageId = 29123;
    const short ControlMessageId = 29124;
    const short FinanceMessageId = 29125;
    /// <summary>
    /// Set once the server handlers are registered; cleared whenever no server is running, so the
    /// next host session registers them again.
    /// </summary>
    static bool registered;
    /// <summary>
    /// The client that ReceiveBankSave was last registered on, compared by reference to spot a new
    /// client.
    /// </summary>
    static NetworkClient financeClient;
    /// <summary>
    /// Needs repeated calls; each call registers only what has changed since the last one, then
    /// advances LocalBankClient.
    /// </summary>
    internal static void Tick() {
        if (NetworkServer.active && !registered) { NetworkServer.RegisterHandler(ClickMessageId, Receive); NetworkServer.RegisterHandler(ControlMessageId, ReceiveControl); NetworkServer.RegisterHandler(FinanceMessageId, ReceiveFinance); registered = true; }
        if (!NetworkServer.active) registered = false;
        NetworkClient current = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        // A newly seen client gets the save handler; when the client becomes null the field is
        // cleared and nothing is registered.
        if (current != financeClient) { financeClient = current; if (current != null) current.RegisterHandler(FinanceMessageId, ReceiveBankSave); }
        LocalBankClient.Tick();
    }
    /// <summary>
    /// Only the authoritative copy sends. A host applies the click immediately, and a client that
    /// is not connected drops it without notice.
    /// </summary>
    internal static void Send(ArcadeActor actor, int tile) {
        if (!actor.hasAuthority) return;
        // Carries the actor's current round, notice and revision counters unchanged, so that
        // AcceptClick receives the values the player acted on.
        TileClick message = new TileClick { BodyId = actor.netId, Round = actor.Round, Tile = tile, NoticeId = actor.NoticeId, ShopRevision = actor.ShopRevision, MarketRevision = actor.MarketRevision };
        if (NetworkServer.active) { actor.AcceptClick(message.Round, message.Tile, message.NoticeId, message.ShopRevision, message.MarketRevision); return; }
        NetworkClient client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        if (client != null && client.isConnected) client.Send(ClickMessageId, message);
    }
    /// <summary>
    /// Finds the body by network id and needs both an ArcadeActor and a master; otherwise the
    /// message is ignored.
    /// </summary>
    static void Receive(NetworkMessage message) {
        TileClick click = message.ReadMessage<TileClick>();
        GameObject owner = Util.FindNetworkObject(click.BodyId);
        ArcadeActor actor = owner ? owner.GetComponent<ArcadeActor>() : null;
        if (!actor || !actor.Body.master) return;
        PlayerCharacterMasterController master = actor.Body.master.GetComponent<PlayerCharacterMasterController>();
        // Accepts the sender only if it is the actor's own connection or the connection of the
        // NetworkUser behind the body's player master, so one client cannot drive another player's
        // body.
        if (actor.connectionToClient != message.conn && !(master && master.networkUser && master.networkUser.connectionToClient == message.conn)) return;
        actor.AcceptClick(click.Round, click.Tile, click.NoticeId, click.ShopRevision, click.MarketRevision);
    }
    /// <summary>
    /// Writes BodyId into the caller's input object before applying or sending it.
    /// </summary>
    internal static void Control(ArcadeActor actor, CursorControl input) {
        if (!actor.hasAuthority) return;
        input.BodyId = actor.netId;
        if (NetworkServer.active) { actor.AcceptControl(input); return; }
        NetworkClient client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        if (client != null && client.isConnected) client.Send(ControlMessageId, input);
    }
    static void ReceiveControl(NetworkMessage message) {
        CursorControl input = message.ReadMessage<CursorControl>();
        GameObject owner = Util.FindNetworkObject(input.BodyId);
        ArcadeActor actor = owner ? owner.GetComponent<ArcadeActor>() : null;
        if (!actor || !actor.Body.master) return;
        PlayerCharacterMasterController master = actor.Body.master.GetComponent<PlayerCharacterMasterController>();
        if (actor.connectionToClient != message.conn && !(master && master.networkUser && master.networkUser.connectionToClient == message.conn)) return;
        actor.AcceptControl(input);
    }
    /// <summary>
    /// Stamps the actor's round and finance revision so that AcceptFinance gets them together with
    /// the operation and amount.
    /// </summary>
    internal static void Finance(ArcadeActor actor, byte operation, uint amount) {
        if (!actor.hasAuthority) return;
        FinanceMessage message = new FinanceMessage { BodyId = actor.netId, Round = actor.Round, Revision = actor.FinanceRevision, Operation = operation, Amount = amount };
        if (NetworkServer.active) { actor.AcceptFinance(message.Round, message.Revision, message.Operation, message.Amount); return; }
        NetworkClient client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        if (client != null && client.isConnected) client.Send(FinanceMessageId, message);
    }
    static void ReceiveFinance(NetworkMessage message) {
        FinanceMessage finance = message.ReadMessage<FinanceMessage>();
        GameObject owner = Util.FindNetworkObject(finance.BodyId);
        ArcadeActor actor = owner ? owner.GetComponent<ArcadeActor>() : null;
        if (!actor || !actor.Body.master) return;
        PlayerCharacterMasterController master = actor.Body.master.GetComponent<PlayerCharacterMasterController>();
        if (actor.connectionToClient != message.conn && !(master && master.networkUser && master.networkUser.connectionToClient == message.conn)) return;
        // Operation codes of 200 and up go down the bank sync path; lower codes are finance
        // operations.
        if (finance.Operation >= 200) actor.AcceptBankSync(finance); else actor.AcceptFinance(finance.Round, finance.Revision, finance.Operation, finance.Amount);
    }
    /// <summary>
    /// Unlike the other senders this one does not set BodyId, so the caller's message must already
    /// carry it for the server's lookup.
    /// </summary>
    internal static void BankSync(ArcadeActor actor, FinanceMessage input) {
        if (!actor.hasAuthority) return;
        if (NetworkServer.active) { actor.AcceptBankSync(input); return; }
        NetworkClient client = NetworkManager.singleton ? NetworkManager.singleton.client : null;
        if (client != null && client.isConnected) client.Send(FinanceMessageId, input);
    }
    /// <summary>
    /// Saves locally when the body's user is local to this process, otherwise sends the data to
    /// that user's connection; a body with neither is ignored.
    /// </summary>
    internal static void SaveBank(ArcadeActor actor, FinanceMessage input) {
        NetworkUser user = PlayerSupport.User(actor.Body);
        if (user && user.localUser != null) LocalBankClient.Save(actor, input);
        else if (user && user.connectionToClient != null) user.connectionToClient.Send(FinanceMessageId, input);
    }
    /// <summary>
    /// Ignores every operation except SaveOffshore, and saves only for an actor this client has
    /// authority over.
    /// </summary>
    static void ReceiveBankSave(NetworkMessage message) {
        FinanceMessage finance = message.ReadMessage<FinanceMessage>();
        if (finance.Operation != (byte)FinanceResponse.SaveOffshore) return;
        GameObject owner = Util.FindNetworkObject(finance.BodyId);
        ArcadeActor actor = owner ? owner.GetComponent<ArcadeActor>() : null;
        if (actor && actor.hasAuthority) LocalBankClient.Save(actor, finance);
    }
    /// <summary>
    /// Unregisters server handlers only while the server is still active, then clears the client,
    /// the flag and LocalBankClient, so that a later Tick starts over.
    /// </summary>
    internal static void Shutdown() { if (registered && NetworkServer.active) { NetworkServer.UnregisterHandler(ClickMessageId); NetworkServer.UnregisterHandler(ControlMessageId); NetworkServer.UnregisterHandler(FinanceMessageId); } if (financeClient != null) financeClient.UnregisterHandler(FinanceMessageId); financeClient = null; registered = false; LocalBankClient.Clear(); }
}
/// <summary>
/// Serialize and Deserialize must keep the same field order, which puts Tile right after Round
/// rather than in declaration order.
/// </summary>
public sealed class TileClick : MessageBase {
    public NetworkInstanceId BodyId;
    public uint Round, NoticeId, ShopRevision, MarketRevision;
    public int Tile;
    public override void Serialize(NetworkWriter writer) { writer.Write(BodyId); writer.Write(Round); writer.Write(Tile); writer.Write(NoticeId); writer.Write(ShopRevision); writer.Write(MarketRevision); }
    public override void Deserialize(NetworkReader reader) { BodyId = reader.ReadNetworkId(); Round = reader.ReadUInt32(); Tile = reader.ReadInt32(); NoticeId = reader.ReadUInt32(); ShopRevision = reader.ReadUInt32(); MarketRevision = reader.ReadUInt32(); }
}
/// <summary>
/// Three vectors followed by eight flags, written and read in the same fixed order.
/// </summary>
public sealed class CursorControl : MessageBase {
    public NetworkInstanceId BodyId;
    public Vector3 Move, Origin, Direction;
    public bool ToggleExplore, Click, MenuOpen, Attack, Recall, Jump, Sprint, Interact;
    public override void Serialize(NetworkWriter writer) { writer.Write(BodyId); writer.Write(Move); writer.Write(Origin); writer.Write(Direction); writer.Write(ToggleExplore); writer.Write(Click); writer.Write(MenuOpen); writer.Write(Attack); writer.Write(Recall); writer.Write(Jump); writer.Write(Sprint); writer.Write(Interact); }
    public override void Deserialize(NetworkReader reader) { BodyId = reader.ReadNetworkId(); Move = reader.ReadVector3(); Origin = reader.ReadVector3(); Direction = reader.ReadVector3(); ToggleExplore = reader.ReadBoolean(); Click = reader.ReadBoolean(); MenuOpen = reader.ReadBoolean(); Attack = reader.ReadBoolean(); Recall = reader.ReadBoolean(); Jump = reader.ReadBoolean(); Sprint = reader.ReadBoolean(); Interact = reader.ReadBoolean(); }
}
sealed class ArcadeContent : IContentPackProvider {
    readonly Plugin owner;
    readonly ContentPack pack = new ContentPack();
    internal ArcadeContent(Plugin owner) { this.owner = owner; }
    public string identifier => "local.entertainmentpack.survivor";
    /// <summary>
    /// Loads the templates one after another and throws on the first failure, which stops the
    /// content load. Progress runs 0–0.45 for the survivor and 0.45–0.9 for the body, then holds at
    /// 0.90, 0.95 and 0.98 for the later loads.
    /// </summary>
    public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) {
        owner.StartupStep("Native content phase entered; loading survivor template asynchronously");
        AsyncOperationHandle<SurvivorDef> survivorLoad = Addressables.LoadAssetAsync<SurvivorDef>("RoR2/Base/Commando/Commando.asset");
        while (!survivorLoad.IsDone) { args.ReportProgress(survivorLoad.PercentComplete * 0.45f); yield return null; }
        if (survivorLoad.Status != AsyncOperationStatus.Succeeded || !survivorLoad.Result) throw new InvalidOperationException("Entertainment Pack could not load the Commando survivor template.", survivorLoad.OperationException);
        owner.StartupStep("Survivor template loaded; loading body template asynchronously");
        AsyncOperationHandle<GameObject> bodyLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/CommandoBody.prefab");
        while (!bodyLoad.IsDone) { args.ReportProgress(0.45f + bodyLoad.PercentComplete * 0.45f); yield return null; }
        if (bodyLoad.Status != AsyncOperationStatus.Succeeded || !bodyLoad.Result) throw new InvalidOperationException("Entertainment Pack could not load the Commando body template.", bodyLoad.OperationException);
        AsyncOperationHandle<GameObject> chestLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Chest2/Chest2.prefab");
        while (!chestLoad.IsDone) { args.ReportProgress(0.90f); yield return null; }
        if (chestLoad.Status != AsyncOperationStatus.Succeeded || !chestLoad.Result) throw new InvalidOperationException("Unable to load the native large chest price.", chestLoad.OperationException);
        // Only the cost is kept from the large chest prefab's PurchaseInteraction.
        Plugin.LargeChestBaseCost = chestLoad.Result.GetComponent<PurchaseInteraction>().cost;
        AsyncOperationHandle<GameObject> toolbotLoad = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Toolbot/ToolbotBody.prefab");
        while (!toolbotLoad.IsDone) { args.ReportProgress(0.95f); yield return null; }
        if (toolbotLoad.Status != AsyncOperationStatus.Succeeded || !toolbotLoad.Result) throw new InvalidOperationException("Unable to load the native MUL-T deployment model.", toolbotLoad.OperationException);
        // Stores the model's position, rotation and scale relative to the prefab root, so that the
        // model can later be placed under another parent with the same relation.
        Transform deployParent = toolbotLoad.Result.transform;
        Transform deployModel = toolbotLoad.Result.GetComponent<ModelLocator>().modelTransform;
        Plugin.DeployModel = deployModel.gameObject;
        CharacterBody deployBody = toolbotLoad.Result.GetComponent<CharacterBody>();
        Plugin.DeployMoveSpeed = deployBody.baseMoveSpeed; Plugin.DeployJumpPower = deployBody.baseJumpPower;
        Plugin.DeployRootSpeed = deployBody.mainRootSpeed;
        Plugin.DeployOffset = deployParent.InverseTransformPoint(deployModel.position);
        Plugin.DeployRotation = Quaternion.Inverse(deployParent.rotation) * deployModel.rotation;
        Vector3 parentScale = deployParent.lossyScale, modelScale = deployModel.lossyScale;
        // Divides each axis of the lossy scale separately; a model at 2,2,2 under a root at 1,1,1
        // gives 2,2,2.
        Plugin.DeployScale = new Vector3(modelScale.x / parentScale.x, modelScale.y / parentScale.y, modelScale.z / parentScale.z);
        AsyncOperationHandle<Material> ghostLoad = Addressables.LoadAssetAsync<Material>("RoR2/Base/Common/VFX/matGhostEffect.mat");
        while (!ghostLoad.IsDone) { args.ReportProgress(0.98f); yield return null; }
        if (ghostLoad.Status != AsyncOperationStatus.Succeeded || !ghostLoad.Result) throw new InvalidOperationException("Unable to load the native Happiest Mask ghost material.", ghostLoad.OperationException);
        Plugin.DeployGhostMaterial = ghostLoad.Result;
        // Runs DroneStore's loader step by step and passes on what it yields, so drone loading
        // finishes before BuildContent.
        IEnumerator droneLoad = DroneStore.Load(owner);
        while (droneLoad.MoveNext()) yield return droneLoad.Current;
        // Fills the pack that GenerateContentPackAsync later copies out, so the static load must
        // finish first.
        owner.BuildContent(bodyLoad.Result, survivorLoad.Result, pack);
        args.ReportProgress(1f);
    }
    public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args) { ContentPack.Copy(pack, args.output); args.ReportProgress(1f); yield break; }
    public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { owner.StartupStep("Content pack finalized; waiting for native catalogs"); args.ReportProgress(1f); yield break; }
}
sealed class ArcadeProgress : MonoBehaviour {
    /// <summary>
    /// -1 marks that no stage has been seen yet, so the first CheckStage resets fights and builds a
    /// schedule.
    /// </summary>
    int scene = -1;
    bool fastForward;
    readonly FightProgress fights = new FightProgress();
    readonly AttackProgress attacks = new AttackProgress();
    EncounterSchedule schedule = new EncounterSchedule(CycleArea.Stage, null);
    IntegrityProgress integrity;
    internal static int StageFights(ArcadeActor actor) { ArcadeProgress p = Get(actor); p.CheckStage(); return p.fights.Successes; }
    /// <summary>
    /// Adds a win to both counters; fights reset each scene, while attacks clear only through a
    /// successful Visit. The actor receives the new fight count.
    /// </summary>
    internal static void WonFight(ArcadeActor actor) { ArcadeProgress p = Get(actor); p.CheckStage(); p.attacks.Succeed(); p.fights.Succeed(); actor.StageFights = p.fights.Successes; }
    internal static AttackProgress Attacks(ArcadeActor actor) => Get(actor).attacks;
    /// <summary>
    /// Creates integrity once from Plugin.StartingIntegrity and keeps it across stages. When the
    /// scene handle changes it resets fights, builds a schedule for the current area and begins an
    /// integrity stage.
    /// </summary>
    void CheckStage() {
        if (integrity == null) integrity = new IntegrityProgress(Plugin.StartingIntegrity);
        int current = SceneManager.GetActiveScene().handle;
        if (scene != current) { scene = current; fights.Reset(); schedule = new EncounterSchedule(WorldInteraction.Area, null); integrity.BeginStage(); }
    }
    internal EncounterSchedule Schedule { get { CheckStage(); return schedule; } }
    internal IntegrityProgress Integrity { get { CheckStage(); return integrity; } }
    /// <summary>
    /// Attaches the component to the master on first use; the actor's body must have a master.
    /// </summary>
    static ArcadeProgress Get(ArcadeActor actor) { CharacterMaster master = actor.Body.master; ArcadeProgress progress = master.GetComponent<ArcadeProgress>(); if (!progress) progress = master.gameObject.AddComponent<ArcadeProgress>(); return progress; }
    internal static bool Fast(ArcadeActor actor) => Get(actor).fastForward;
    internal static void SetFast(ArcadeActor actor, bool value) => Get(actor).fastForward = value;
    internal static EncounterSchedule For(ArcadeActor actor) => Get(actor).Schedule;
    internal static IntegrityProgress State(ArcadeActor actor) => Get(actor).Integrity;
    /// <summary>
    /// Each Install needs a matching Uninstall; installing twice would run each handler twice per
    /// event.
    /// </summary>
    internal static void Install() { GlobalEventManager.onCharacterDeathGlobal += Death; Stage.onServerStageComplete += Complete; }
    internal static void Uninstall() { GlobalEventManager.onCharacterDeathGlobal -= Death; Stage.onServerStageComplete -= Complete; }
    /// <summary>
    /// Runs on the server only, for normal stages other than the final one.
    /// </summary>
    static void Complete(Stage stage) {
        if (!NetworkServer.active || !stage.sceneDef || stage.sceneDef.sceneType != SceneType.Stage || stage.sceneDef.isFinalStage) return;
        foreach (CharacterBody body in CharacterBody.readOnlyInstancesList) {
            ArcadeActor actor = body.GetComponent<ArcadeActor>();
            // When CompleteStage reports a change, copies the new maximum and restores one point
            // without exceeding it. For example 2 of a new maximum 4 becomes 3, while 4 of 4 stays
            // 4. Dirty bit 1 then marks the change for sync.
            if (actor && body.healthComponent.alive) { IntegrityProgress progress = State(actor); if (progress.CompleteStage(true)) { actor.MaxIntegrity = progress.Maximum; actor.Integrity = Mathf.Min(actor.MaxIntegrity, actor.Integrity + 1); actor.SetDirtyBit(1u); } }
        }
    }
    /// <summary>
    /// Counts a kill on the attacker's schedule only when the attacker has an ArcadeActor and both
    /// sides have teams that are enemies of each other.
    /// </summary>
    static void Death(DamageReport report) {
        if (!NetworkServer.active || !report.attackerBody || !report.victimBody) return;
        ArcadeActor actor = report.attackerBody.GetComponent<ArcadeActor>();
        if (actor && report.victimBody.teamComponent && actor.Body.teamComponent && TeamManager.IsTeamEnemy(actor.Body.teamComponent.teamIndex, report.victimBody.teamComponent.teamIndex)) For(actor).DefeatedEnemy();
    }
}
