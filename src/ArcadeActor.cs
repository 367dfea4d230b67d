/*
 * Runs a player-owned, hidden body as a cursor-driven controller through a server-side state
 * machine. The phases cover an action menu, a camera pan toward a chosen enemy, ally, world object
 * or shop, short microgames whose outcome either damages the target or costs integrity, a bank and
 * market browser, and an optional walking mode. FixedUpdate on the server compares Time.fixedTime
 * with a deadline that ChangePhase sets, and dispatches on the phase that expired. Client input
 * arrives through AcceptControl, AcceptClick, AcceptFinance and AcceptBankSync, and clicks carry a
 * round number that must equal Round, which is incremented whenever a new menu, encounter or game
 * starts, so stale clicks are dropped. Shared state goes out in OnSerialize and comes back in
 * OnDeserialize in the same field order, with the action, bank and market blocks nested inside;
 * clients rebuild every microgame board from GameSeed when the round, seed or kind changes.
 */
using KinematicCharacterController;
using RoR2;
using RoR2.Networking;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace EntertainmentPack
{
    public sealed class ArcadeActor : NetworkBehaviour
    {
        /// <summary>
        /// Reflection handle for the roulette chest's non-public instance property isCycling. It
        /// can be null when the lookup fails, so TickRoulette and StopRoulette read it through ?.
        /// and pattern-match the result to bool.
        /// </summary>
        private static readonly PropertyInfo cycling = typeof(RouletteChestController).GetProperty("isCycling", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// MenuPage names the page whose entries fill OfferLabels. AttackWins mirrors the success
        /// count from ArcadeProgress. BossCompleted and BossWins count the games played and won
        /// during one boss attack; NextAfterResult replays until BossCompleted reaches 3.
        /// </summary>
        internal ActionPage MenuPage; internal int AttackWins;internal int BossCompleted;internal int BossWins;
        internal int StageFights;
        /// <summary>
        /// SupportAlive needs the master, its current body, that body's health component and the
        /// component's alive flag. Any missing link reads as not alive, which disables FULL HEAL
        /// and GIVE ITEM and opens the REBOOT path.
        /// </summary>
        internal bool BossAttack; internal bool SupportChallenge; internal CharacterMaster SupportMaster; internal bool SupportAlive { get { return SupportMaster && SupportMaster.GetBody() && SupportMaster.GetBody().healthComponent && SupportMaster.GetBody().healthComponent.alive; } }
        internal bool BrowserShopReady;
        /// <summary>
        /// Item indices for the gift menu, parallel to OfferLabels; RefreshOffer fills it only
        /// while GiftMenu is set, and ShowMenu and ResetEncounter empty it.
        /// </summary>
        internal int[] OfferIcons = Array.Empty<int>();
        /// <summary>
        /// roulette is the adaptive chest watched during the Roulette phase; rouletteAt is when
        /// watching began and gives TickRoulette a one-second grace period before it trusts the
        /// cycling flag.
        /// </summary>
        RouletteChestController roulette; float rouletteAt;
        internal CharacterBody Body;
        internal CharacterBody Target;
        /// <summary>
        /// These lists keep the objects behind the current menu labels, so a clicked option index
        /// maps back to the same object; MenuSignature folds their instance ids into the change
        /// check.
        /// </summary>
        List<MonoBehaviour> menuObjects = new List<MonoBehaviour>();
        List<CharacterMaster> menuPlayers = new List<CharacterMaster>();
        internal ArcadePhase Phase;
        internal uint Round;
        internal int Integrity;
        /// <summary>
        /// -1 means no tile is selected; only the Tut board and the match board write it after a
        /// click.
        /// </summary>
        internal int Selected = -1;
        internal int MaxIntegrity;
        /// <summary>
        /// -1 means no pending notice; Resolve sets it to the lost game's kind, and Start restores
        /// it from saved state.
        /// </summary>
        internal int NoticeGame = -1;
        internal bool GameResolved;
        internal bool ClippyNotice;
        internal uint NoticeId;
        /// <summary>
        /// -1 means no game is filed; SyncFiling copies it from IntegrityProgress.FiledGame.
        /// </summary>
        internal int FiledGame = -1;
        /// <summary>
        /// Last tile clicked in a built-in microgame; PrepareGame resets it to -1 and it is sent to
        /// clients.
        /// </summary>
        internal int CommittedChoice = -1;
        /// <summary>
        /// Stays 1 for puzzle games; PrepareGame sets a difficulty-scaled multiplier for survival
        /// games, and it is passed to the stepping boards and to the authored round.
        /// </summary>
        internal float GameSpeed = 1f;
        /// <summary>
        /// Copy of the match board's tiles, taken in CreateBoard so it can be sent as one byte per
        /// tile; its length fixes how many bytes OnSerialize writes and OnDeserialize reads.
        /// </summary>
        internal readonly int[] Tiles = new int[6];
        /// <summary>
        /// ResultAge counts seconds since the game resolved and drives the preview timeout;
        /// ResolvedElapsed is how much of Duration had passed at that moment.
        /// </summary>
        internal float ResultAge;
        internal float ResolvedElapsed;
        float resultAt;
        /// <summary>
        /// Visible countdown. The server recomputes it from deadline each tick; clients only
        /// decrement it locally between updates.
        /// </summary>
        internal float Remaining = 2f;
        internal float Duration = 4.5f;
        internal bool Won;
        /// <summary>
        /// Set once Eliminate runs; it stops FixedUpdate's server logic and makes every Accept
        /// method ignore input.
        /// </summary>
        internal bool Eliminating;
        /// <summary>
        /// World point the view centres on; FixedUpdate re-aims it each tick at the target, offer
        /// or actor, depending on the encounter.
        /// </summary>
        internal Vector3 Focus;
        internal bool Exploring;
        internal bool FastForward;
        internal string TargetName = "";
        internal StartMenuBoard StartMenu;
        internal PaintBoard Paint;
        internal PinballBoard Pinball;
        /// <summary>
        /// Latest movement input, clamped to length 1. FixedUpdate and TickDeployed use it only for
        /// 0.3 seconds after inputAt.
        /// </summary>
        Vector3 moveInput;
        float inputAt;
        /// <summary>
        /// Cooldown time for explore clicks and deployed interact or attack presses.
        /// </summary>
        float interactAt;
        /// <summary>
        /// Network id of Target. Clients resolve Target from it every tick, because only the id is
        /// serialized.
        /// </summary>
        NetworkInstanceId targetId;
        /// <summary>
        /// Optional kinematic motor. When present, MoveWorld positions the body through it rather
        /// than writing the transform directly.
        /// </summary>
        KinematicCharacterMotor motor;
        MatchBoard board;
        internal MicrogameKind Kind;
        internal int GameSeed;
        internal TombBoard Tomb;
        internal VexBoard Vex;
        internal BlockBoard Blocks;
        internal SkiBoard Ski;
        internal PipeBoard Pipes;
        internal RodentBoard Rodent;
        internal MineBoard Mines;
        internal FallingBlock Falling = new FallingBlock();
        internal ChipsBoard Chips;
        internal GolfBoard Golf;
        internal BlackjackBoard Blackjack;
        /// <summary>
        /// Encounter flags: IsInteraction marks offers and menus rather than fights; IsAlly marks
        /// player support; IsShop marks an integrity shop; DamageBlocked records that a lost game
        /// cost nothing.
        /// </summary>
        internal bool IsInteraction, CanInteract, IsAlly, GiftMenu, IsShop, DamageBlocked;
        internal int ShopKeeper;
        internal int ShopGain;
        internal int PaperClips;
        internal int HiddenCount;
        internal int HideCapacity;
        internal uint ShopUpgradeCost;
        internal uint ShopPayout;
        internal uint ShopRevision;
        internal uint ShopCost;
        internal uint Money;
        internal uint LunarCoins;
        internal uint VoidCoins;
        /// <summary>
        /// True only when the shop was opened from the browser and the bank still has a pending
        /// operation; RefreshOffer then disables every shop option.
        /// </summary>
        bool ShopBankLocked { get { return ShopFromBrowser && ArcadeBank.For(this).Pending != null; } }
        /// <summary>
        /// The shop charges the bank's Debit when opened from the browser, and the master's money
        /// otherwise.
        /// </summary>
        uint ShopFunds { get { return ShopFromBrowser ? ArcadeBank.For(this).Debit : Body.master.money; } }
        /// <summary>
        /// Subtracts from the same source ShopFunds reads. The bank path bumps Revision so requests
        /// made against the old balance are rejected, then mirrors the bank. Callers reach it only
        /// through OfferEnabled checks that funds cover the cost, because these values are
        /// unsigned.
        /// </summary>
        void PayShop(uint amount) { if (ShopFromBrowser) { var b = ArcadeBank.For(this); b.Debit -= amount; b.Revision++; RefreshBank(); } else Body.master.money -= amount; }
        /// <summary>
        /// Checks for headroom before adding to funds. With 4,294,967,000 in funds the headroom is
        /// 295, so a payout of 300 is refused and 295 is allowed.
        /// </summary>
        bool CanShopPayout(uint amount) { return amount <= uint.MaxValue - ShopFunds; }
        /// <summary>
        /// Credits whichever source ShopFunds reads; like PayShop, the bank path bumps Revision.
        /// </summary>
        void ShopCredit(uint amount) { if (ShopFromBrowser) { var b = ArcadeBank.For(this); b.Debit += amount; b.Revision++; RefreshBank(); } else Body.master.money += amount; }
        internal string[] OfferLabels = Array.Empty<string>();
        internal bool[] OfferEnabled = Array.Empty<bool>();
        float gameInputAt;
        internal bool IsProgress;
        /// <summary>
        /// World object offered in the current interaction. A ProgressZoneOffer is focused on its
        /// zone centre rather than on its transform.
        /// </summary>
        MonoBehaviour offer;
        /// <summary>
        /// Terminals of a multishop offer, resolved once per offer in RefreshOffer; an empty array
        /// means a single offer accepted with tile -10.
        /// </summary>
        PurchaseInteraction[] shops = Array.Empty<PurchaseInteraction>();
        /// <summary>
        /// Chooses the next microgame kind; it exists only on the server, created in Start.
        /// </summary>
        MicrogameDeck deck;
        /// <summary>
        /// Items captured when GIVE ITEM opens, so option indices keep pointing at the same items
        /// while the gift menu is shown.
        /// </summary>
        List<ItemIndex> gifts = new List<ItemIndex>();
        /// <summary>
        /// Client's menu-open flag. It freezes deployed movement and makes OpenActionMenu wait.
        /// </summary>
        bool menuOpen;
        /// <summary>
        /// Absolute fixed time at which the current phase expires; it is positive infinity for
        /// phases that end only on input.
        /// </summary>
        float deadline;
        /// <summary>
        /// Throttles SyncCurrency to one run per 0.1 seconds.
        /// </summary>
        float syncAt;
        /// <summary>
        /// Authored game for the current Kind, if AuthoredCatalog has one. When it is non-null,
        /// game clicks go to it instead of the built-in boards, and its state is sent first in
        /// OnSerialize.
        /// </summary>
        internal AuthoredRound CustomRound;
        /// <summary>
        /// Clears per-encounter flags, offer arrays, boss counters and the target. It also cancels
        /// a held win, but leaves Phase, Round and deadline alone, so callers set those afterwards.
        /// </summary>
        void ResetEncounter()
        {
            Won = false;Selected=-1;
            IsInteraction = IsAlly = GiftMenu = IsShop = DamageBlocked = IsProgress = SupportChallenge = BossAttack = ShopFromBrowser = false;
            BossCompleted = BossWins = 0;
            offer = null;
            SupportMaster = null;
            shops = Array.Empty<PurchaseInteraction>();OfferLabels = Array.Empty<string>();OfferEnabled = Array.Empty<bool>();OfferIcons = Array.Empty<int>();heldWin = false;GameResolved=false;SetTarget(null);
        }
        float offerStatusAt;
        /// <summary>
        /// The hub every encounter returns to. While deployed it parks in Deployed with no
        /// deadline. While exploring or with the client menu open it waits 0.3 seconds;
        /// FixedUpdate's Waiting expiry then calls NewEncounter, which lands here again, so it
        /// polls until the player is free.
        /// </summary>
        void OpenActionMenu()
        {
            ResetEncounter();
            if (Deployed) { ChangePhase(ArcadePhase.Deployed, float.PositiveInfinity); return; }
            if (Exploring || menuOpen) { ChangePhase(ArcadePhase.Waiting, 0.3f); return; }
            ShowMenu(ActionPage.Main);
        }
        /// <summary>
        /// Rebuilds labels and enabled flags for a page. FixedUpdate calls it every 0.5 seconds
        /// with refresh set; then Round and the phase change only when the signature differs, so an
        /// unchanged menu keeps its Round and clicks in flight stay valid. Pages that have become
        /// empty fall back to a parent page.
        /// </summary>
        void ShowMenu(ActionPage page, bool refresh = false)
        {
            // The old signature is taken before any field changes, so the comparison at the end
            // sees the previous menu.
            var old = MenuSignature();MenuPage = page;IsInteraction = false;GiftMenu = false;OfferIcons = Array.Empty<int>();
            AttackWins = ArcadeProgress.Attacks(this).Successes;
            StageFights = ArcadeProgress.StageFights(this);
            // Two parallel lists behind one local; Add appends to both, so each label index
            // matches its enabled flag.
            var a=new {labels=new List<string>(),enabled=new List<bool>()};
            void Add(string label, bool available = true){a.labels.Add(label);a.enabled.Add(available);}
            TargetName = page == ActionPage.Main ? "CHOOSE AN ACTION" : page.ToString().ToUpperInvariant();
            if (page == ActionPage.Main)
            {
                // AcceptMenu relies on this order: 0 ATTACK, 1 SUPPORT, 2 INTERACT, 3 E-SHOP, 4
                // DEPLOY, 5 BROWSE. BROWSE is always enabled.
                Add("ATTACK", FindTarget() != null);Add("SUPPORT", OtherPlayers().Count > 0);Add("INTERACT", HasInteractables());
                Add("E-SHOP\n" + AttackWins + " / 5", ShopAllowed() && ArcadeProgress.Attacks(this).ShopReady);Add("DEPLOY", CanDeploy());Add("BROWSE");
            }
            else if (page == ActionPage.Attack)
            {
                // With no boss or champion eligible, a periodic refresh falls back to Main, while
                // a fresh open starts an ordinary enemy attack directly.
                if (FindTarget(true) == null) { if (refresh) ShowMenu(ActionPage.Main); else BeginAttack(false); return; }
                // Option 0 becomes BeginAttack(true) and option 1 BeginAttack(false); ENEMY is
                // enabled only if a non-boss target exists.
                Add("BOSS");Add("ENEMY", FindTarget(false, true) != null);
            }
            else if (page == ActionPage.Interact)
            {
                // The order must match AcceptMenu's ActionPage.Chest + action, so these five pages
                // need consecutive enum values in this order. The teleport entry shows the stage
                // fight count while the teleporter is idle.
                foreach (var entry in new[]{ActionPage.Chest,ActionPage.Item,ActionPage.Teleport,ActionPage.Shrine,ActionPage.Drone})
                    Add(entry==ActionPage.Teleport&&TeleporterInteraction.instance&&TeleporterInteraction.instance.isIdle?"TELEPORT\n"+StageFights+" / 10 FIGHTS":entry.ToString().ToUpperInvariant(),WorldInteraction.List(this,entry).Count>0);
            }
            else if (page == ActionPage.Players)
            {
                // The player list is rebuilt on every call; if no teammates remain, the menu falls
                // back to Main.
                menuPlayers=OtherPlayers();if(menuPlayers.Count==0){ShowMenu(ActionPage.Main);return;}
                // The label prefers the network user name, then the body name, then "Player". "
                // (DOWN)" is added when the body is missing or dead.
                foreach(var p in menuPlayers){var b=p.GetBody();var c=p.GetComponent<PlayerCharacterMasterController>();Add((c&&c.networkUser?c.networkUser.userName:b?Util.GetBestBodyName(b.gameObject):"Player")+(b&&b.healthComponent.alive?"":" (DOWN)"));}
            }
            else
            {
                // Every other page lists world objects of that kind; an empty list falls back to
                // Interact.
                menuObjects = WorldInteraction.List(this, page);if(menuObjects.Count==0){ShowMenu(ActionPage.Interact);return;}
                foreach(var o in menuObjects){WorldInteraction.Describe(this,o,out var t,out var d);Add(t+(string.IsNullOrEmpty(d)?"":"\n"+d),WorldInteraction.Available(this,o));}
            }
            // OfferContext shows a placeholder line only when the page produced no entries at all.
            OfferLabels=a.labels.ToArray();OfferEnabled=a.enabled.ToArray();OfferContext = a.labels.Count == 0 ? "Nothing available." : "";
            // A new or changed menu bumps Round, so clicks aimed at the previous layout no longer
            // match.
            if (!refresh || old != MenuSignature()) { Round++; ChangePhase(ArcadePhase.Menu, float.PositiveInfinity); }
        }
        /// <summary>
        /// Passes area flags (Bazaar, a normal stage scene, Void Fields) and whether any enemy
        /// target exists to ActionRules, which decides.
        /// </summary>
        bool ShopAllowed()
        {
            var scene=SceneCatalog.mostRecentSceneDef;
            return ActionRules.ShopAreaAllowed(WorldInteraction.Area == CycleArea.Bazaar,scene&&scene.sceneType==SceneType.Stage,WorldInteraction.Area == CycleArea.VoidFields,FindTarget()!=null);
        }
        /// <summary>
        /// Mirrors bank, market and attack progress for the browser screen and marks state dirty;
        /// FixedUpdate calls it every 0.5 seconds while browsing.
        /// </summary>
        void RefreshBrowser() { RefreshBank();RefreshMarket();AttackWins = ArcadeProgress.Attacks(this).Successes;BrowserShopReady = ShopAllowed() && ArcadeProgress.Attacks(this).ShopReady;SetDirtyBit(1); }
        bool HasInteractables()
        {
            // True as soon as any one of the five interaction kinds lists an object.
            foreach(var kind in new[]{ActionPage.Chest,ActionPage.Item,ActionPage.Teleport,ActionPage.Shrine,ActionPage.Drone})if(WorldInteraction.List(this,kind).Count>0)return true;
            return false;
        }
        /// <summary>
        /// Concatenates the page, labels, enabled flags and the instance ids of the backing objects
        /// and players, with 0 for destroyed ones; any difference counts as a changed menu.
        /// </summary>
        string MenuSignature()
        {
            string v=MenuPage+"|"+string.Join("|",OfferLabels)+"|"+string.Join("|",OfferEnabled);foreach(var o in menuObjects)v+="|"+(o?o.GetInstanceID():0);foreach(var p in menuPlayers)v+="|"+(p?p.GetInstanceID():0);return v;
        }
        /// <summary>
        /// Tile -11 returns to Main. Option tiles encode an index as -100 minus the index, so -100
        /// is option 0 and -103 is option 3; out-of-range or disabled options are ignored.
        /// </summary>
        void AcceptMenu(int tile)
        {
            if (tile == -11) { ShowMenu(ActionPage.Main); return; }
            int action = -100 - tile;
            if (action < 0 || action >= OfferEnabled.Length || !OfferEnabled[action]) return;
            // Main-page dispatch. For E-SHOP, Visit is evaluated only after ShopAllowed passes,
            // because of the && order. BROWSE resets the encounter and opens the browser with no
            // deadline.
            if(MenuPage==ActionPage.Main){if(action==0)ShowMenu(ActionPage.Attack);if(action==1)ShowMenu(ActionPage.Players);if(action==2)ShowMenu(ActionPage.Interact);if(action==4){BeginDeploy();return;}if(action==5){ResetEncounter();RefreshBrowser();Round++;ChangePhase(ArcadePhase.Browser, float.PositiveInfinity);return;}if(action==3&&ShopAllowed()&&ArcadeProgress.Attacks(this).Visit()){ResetEncounter();BeginShop();return;}}
            else if (MenuPage == ActionPage.Attack) BeginAttack(action == 0);
            else if (MenuPage == ActionPage.Interact) ShowMenu(ActionPage.Chest + action);
            else if (MenuPage == ActionPage.Players)
            {
                // The index and the player are checked again because the list may have changed.
                // The player's body becomes the target, and the 1.85-second Pan phase leads to the
                // Offer phase because IsInteraction is set.
                if(action>=menuPlayers.Count||!menuPlayers[action]){ShowMenu(MenuPage);return;}var p=menuPlayers[action];ResetEncounter();SupportMaster=p;Round++;IsInteraction=IsAlly=true;SetTarget(p.GetBody());TargetName=OfferLabels.Length>action?OfferLabels[action]:"PLAYER";var c=p.GetComponent<PlayerCharacterMasterController>();if(c&&c.networkUser)TargetName=c.networkUser.userName;RefreshOffer();ChangePhase(ArcadePhase.Pan,1.85f);
            }
            else
            {
                // The object is checked again for availability at click time; a stale choice just
                // redraws the page.
                if(action>=menuObjects.Count||!WorldInteraction.Available(this,menuObjects[action])){ShowMenu(MenuPage);return;}var o = menuObjects[action];
                // Plain chests are used at once. The position is taken before Use because the code
                // checks o again afterwards. Roulette chests switch to the roulette phase; others
                // play a 1.8-second interlude. Multishops and every other kind become an offer.
                if(MenuPage == ActionPage.Chest && !(o is MultiShopController)){var position=o.transform.position+Vector3.up;if(!WorldInteraction.Use(this,o)){ShowMenu(MenuPage);return;}if(o&&o.GetComponent<RouletteChestController>()){BeginRoulette(o);return;}ResetEncounter();Focus=position;Round++;ChangePhase(ArcadePhase.Interlude,1.8f);}else{ResetEncounter();offer = o;BeginWorldOffer();}
            }
        }
        /// <summary>
        /// A boss attack picks only bosses or champions; otherwise bosses are excluded. With no
        /// target the menu reopens.
        /// </summary>
        void BeginAttack(bool boss) { var t = FindTarget(boss, !boss); if (t == null) { ShowMenu(ActionPage.Main); return; } ResetEncounter();BossAttack = boss;Round++;SetTarget(t);ChangePhase(ArcadePhase.Pan, 1.85f); }
        /// <summary>
        /// A boss attack replays games against the same target until three have been played or the
        /// target stops being eligible; each replay bumps Round first.
        /// </summary>
        void NextAfterResult() { if (BossAttack && BossCompleted < 3 && Eligible(Target)) { Round++;PrepareGame(); } else NewEncounter(); }
        /// <summary>
        /// Collects player masters on this body's team, excluding this body's own master.
        /// </summary>
        List<CharacterMaster> OtherPlayers(){var a=new List<CharacterMaster>();foreach(var p in PlayerCharacterMasterController.instances)if(p&&p.master&&p.master!=Body.master&&p.master.teamIndex==Body.teamComponent.teamIndex)a.Add(p.master);return a;}
        /// <summary>
        /// Returns false when there are no other players, so a solo run never triggers it; true
        /// only when every teammate is dead and out of lives.
        /// </summary>
        bool TeamWiped(){var a=OtherPlayers();if(a.Count==0)return false;foreach(var p in a)if(!p.IsDeadAndOutOfLivesServer())return false;return true;}
        /// <summary>
        /// Reboots a fallen ally only when they are dead and out of lives and MaxIntegrity is above
        /// 1. It respawns them at their death position, then spends one point of maximum integrity
        /// and clamps current integrity: 3/3 with the maximum dropping to 2 becomes 2/2.
        /// </summary>
        bool RebootSupport()
        {
            if (!SupportMaster || SupportAlive || !SupportMaster.IsDeadAndOutOfLivesServer() || MaxIntegrity <= 1) return false;
            var player=SupportMaster;
            if (!player.Respawn(player.deathFootPosition, Quaternion.identity, true)) return false;
            if (!ArcadeProgress.State(this).SpendMaximum()) return false;
            MaxIntegrity = ArcadeProgress.State(this).Maximum;Integrity = Mathf.Min(Integrity, MaxIntegrity);
            return true;
        }
        /// <summary>
        /// The field order here must match ReadActions exactly; OfferIcons is prefixed by a ushort
        /// count.
        /// </summary>
        void WriteActions(NetworkWriter writer)
        {
            WriteBank(writer);writer.Write(Deployed);writer.Write(DeployFacing);writer.Write(DeployGrounded);writer.Write(DeployAim);writer.Write(DeployVelocity);WriteMarket(writer);writer.Write(StageFights);writer.Write(BrowserShopReady);writer.Write((byte)MenuPage);writer.Write(AttackWins);writer.Write(BossAttack);writer.Write(BossCompleted);writer.Write(BossWins);writer.Write(SupportChallenge);writer.Write((ushort)OfferIcons.Length);for(int i=0;i<OfferIcons.Length;i++)writer.Write(OfferIcons[i]);
        }
        /// <summary>
        /// Reads the block WriteActions writes, in the same order.
        /// </summary>
        void ReadActions(NetworkReader reader)
        {
            ReadBank(reader);
            Deployed=reader.ReadBoolean();
            DeployFacing=reader.ReadSingle();DeployGrounded=reader.ReadBoolean();DeployAim=reader.ReadVector3();DeployVelocity=reader.ReadVector3();
            ReadMarket(reader);
            StageFights=reader.ReadInt32();BrowserShopReady=reader.ReadBoolean();
            MenuPage=(ActionPage)reader.ReadByte();
            AttackWins=reader.ReadInt32();BossAttack=reader.ReadBoolean();BossCompleted=reader.ReadInt32();BossWins=reader.ReadInt32();SupportChallenge=reader.ReadBoolean();
            // The array is sized from the count that was sent, then filled element by element.
            OfferIcons=new int[reader.ReadUInt16()];for(int i=0;i<OfferIcons.Length;i++)OfferIcons[i]=reader.ReadInt32();
        }
        /// <summary>
        /// Disposes the walker and marks the actor as eliminating. godMode, switched on in Start,
        /// is turned off before Suicide so the body actually dies.
        /// </summary>
        void Eliminate(){DisposeWalkerMotor();Eliminating=true;heldWin=false;ChangePhase(ArcadePhase.Eliminated, 0f);Body.healthComponent.godMode=false;Body.healthComponent.Suicide(null,null,(DamageTypeCombo)DamageType.Generic);}
        /// <summary>
        /// Clients only resolve the target and advance the countdown and result age. The server
        /// checks for a team wipe, ticks bank and currency, lets deployed and roulette phases run
        /// on their own, refreshes menus and offers, steps continuous games, and finally acts on
        /// the phase whose deadline passed.
        /// </summary>
        void FixedUpdate()
        {
            if (!Body || !Body.healthComponent || !Body.healthComponent.alive) return;
            UpdateWalker();
            // The equipment slot is enabled only while the held equipment is the multishop card.
            var slot = GetComponent<EquipmentSlot>();if (slot) slot.enabled = Body.inventory && Body.inventory.currentEquipmentIndex == DLC1Content.Equipment.MultiShopCard.equipmentIndex;
            if (!NetworkServer.active)
            {
                // Clients only receive targetId, so Target is resolved locally each tick.
                Target = ResolveBody(targetId);
                Remaining = Mathf.Max(0f, Remaining - Time.fixedDeltaTime);
                if (GameResolved) ResultAge += Time.fixedDeltaTime;
                return;
            }
            // Server logic stops once the run is over or elimination has begun.
            if (Eliminating || !Run.instance || Run.instance.isGameOverServer) return;
            // When every teammate is down for good, this body is eliminated as well.
            if (TeamWiped()) { Eliminate();return;}
            TickBank();SyncCurrency();
            // Deployed and Roulette have infinite deadlines and handle their own ticks, so they
            // skip the rest.
            if (Phase == ArcadePhase.Deployed) { TickDeployed(); return; }
            if (Phase == ArcadePhase.Roulette) { TickRoulette(); return; }
            // Free exploration moves at 25 units per second, but only on input received in the
            // last 0.3 seconds.
            if (Time.fixedTime - inputAt < 0.3f && Exploring && Phase == ArcadePhase.Waiting)
            MoveWorld(base.transform.position+moveInput*25f*Time.fixedDeltaTime);
            // Browser, menu and offer screens refresh on their own timers (0.5, 0.5 and 0.3
            // seconds) so availability follows changes in the world.
            if(Phase==ArcadePhase.Browser&&Time.fixedTime>=offerStatusAt){offerStatusAt=Time.fixedTime+0.5f;RefreshBrowser();}
            if(Phase==ArcadePhase.Menu&&Time.fixedTime>=offerStatusAt){offerStatusAt=Time.fixedTime+0.5f;ShowMenu(MenuPage,true);}
            if (IsShop) { if (Time.fixedTime >= offerStatusAt) { offerStatusAt = Time.fixedTime + 0.3f; RefreshOffer(); } }
            else if (IsAlly && (Phase == ArcadePhase.Pan || Phase == ArcadePhase.Offer))
            {
                // If the ally's master disappears during the pan or offer, the offer closes;
                // otherwise the focus follows the ally's current body.
                if (!SupportMaster) { FinishOffer();return;}
                Target=SupportMaster.GetBody();if(Target)Focus=Target.corePosition;
                if(Time.fixedTime>=offerStatusAt){offerStatusAt=Time.fixedTime+0.3f;RefreshOffer();}
            }
            else if (IsInteraction && offer) { Focus = offer is ProgressZoneOffer progress ? ProgressZones.Center(progress.Source) : offer.transform.position + Vector3.up;if(Time.fixedTime>=offerStatusAt){offerStatusAt=Time.fixedTime+0.3f;RefreshOffer();}}
            else if (Target && Target.healthComponent.alive) Focus = Target.corePosition;
            else if (Phase == ArcadePhase.Waiting || Phase==0) Focus = base.transform.position;
            // Remaining is derived from the absolute deadline, so it never goes below zero.
            Remaining = Mathf.Max(0f, deadline - Time.fixedTime);
            if (Phase == ArcadePhase.Playing && !GameResolved)
            {
                int result=0;
                if (CustomRound != null)
                {
                    // The authored round receives movement only from recent input, with z negated
                    // to form its vertical axis.
                    result=CustomRound.Step(Time.fixedDeltaTime,GameSpeed,Duration,Time.fixedTime-inputAt<0.3f?moveInput.x:0f,Time.fixedTime-inputAt<0.3f?-moveInput.z:0f);
                }
                // Continuous built-in games advance every tick. A positive result is a win, a
                // negative one a loss, and 0 means still running.
                if (Kind == MicrogameKind.Pinball) result=Pinball.Step(Time.fixedDeltaTime,GameSpeed);
                if (Kind == MicrogameKind.Tetris) result=Falling.Step(Blocks, Time.fixedDeltaTime,false,GameSpeed);
                if (Kind == MicrogameKind.SkiFree) result=Ski.Advance(DifficultyRules.SkiProgress(Duration - Remaining, Duration, GameSpeed));
                if (result != 0) FinishGame(result>0);
            }
            // After a resolved game, the preview keeps animating (pinball only) until WorldRules
            // says it has played out.
            if (GameResolved && Phase == ArcadePhase.Playing)
            {
                if (Kind == MicrogameKind.Pinball) Pinball.AdvancePreview(Time.fixedDeltaTime);
                ResultAge = Time.fixedTime - resultAt;
                if (WorldRules.PreviewFinished(ResultAge, FastForward)) EndPreview();
            }
            // A held win survives Resolve only when no target was found and the actor went to
            // Waiting. It then retries until heldUntil, five seconds after EndPreview, and gives
            // up with a new encounter.
            if (heldWin && Time.fixedTime >= heldUntil)
            {
                heldWin = Won = false;NewEncounter();return;
            }
            // Acts when the current phase's deadline has passed.
            if (RoundRules.IsExpired(Time.fixedTime, deadline))
            {
                if (Phase == ArcadePhase.Ready) NewEncounter();
                else if (Phase == ArcadePhase.Waiting)
                {
                    // While a win is held, each 0.3-second wait retries for a non-boss target and
                    // resolves the win against it.
                    if (heldWin)
                    {
                        SetTarget(FindTarget(false, true));
                        if (Target) Resolve();else ChangePhase(ArcadePhase.Waiting,0.3f);
                    }
                    else NewEncounter();
                }
                else if (Phase == ArcadePhase.Pan)
                {
                    // Interactions move on to the Offer phase unless the offered object vanished;
                    // fights move on to a game only while the target is still eligible.
                    if (IsInteraction) { if(!offer&&!IsAlly&&!IsShop){NewEncounter();return;}ChangePhase(ArcadePhase.Offer, Plugin.OfferSeconds); }
                    else if (!Eligible(Target)) NewEncounter();
                    else PrepareGame();
                }
                else if (Phase == ArcadePhase.Prompt) { if (SupportChallenge ? !SupportAlive : !Eligible(Target)) NewEncounter();else ChangePhase(ArcadePhase.Playing, Duration); }
                else if (Phase == ArcadePhase.Offer) FinishOffer();
                else if (Phase == ArcadePhase.Interlude) NewEncounter();
                else if (Phase == ArcadePhase.Playing)
                {
                    // Time running out on an authored round in survive mode counts as a win; in
                    // every other case expiry resolves as a loss.
                    if (!GameResolved) FinishGame(CustomRound?.Game.mode=="survive");
                }
                else if (Phase == ArcadePhase.Reveal) Resolve();
                else if (Phase == ArcadePhase.Won) NextAfterResult();
                else if (Phase == ArcadePhase.Lost) { if (Integrity <= 0) Eliminate();else NextAfterResult(); }
            }
        }
        /// <summary>
        /// Writes the inventory's permanent paper-clip count into progress first, then mirrors the
        /// filing fields for clients.
        /// </summary>
        void SyncFiling(IntegrityProgress state)
        {
            if(Plugin.PaperClip&&Body.inventory)state.SetPaperClips(Body.inventory.GetItemCountPermanent(Plugin.PaperClip.itemIndex));
            // A null FiledGame maps to -1.
            FiledGame=state.FiledGame??-1;PaperClips=state.PaperClips;HiddenCount=state.HiddenGames.Count;HideCapacity=state.HideCapacity;
        }
        /// <summary>
        /// Runs at most every 0.1 seconds; a missing master or user reads as zero currency.
        /// </summary>
        void SyncCurrency()
        {
            if(Time.fixedTime<syncAt)return;
            SyncFiling(ArcadeProgress.State(this));
            Money=Body.master?Body.master.money:0u;
            var user=PlayerSupport.User(Body);
            LunarCoins=user?user.lunarCoins:0u;
            VoidCoins=Body.master?Body.master.voidCoins:0u;
            syncAt=Time.fixedTime+0.1f;SetDirtyBit(1);
        }
        /// <summary>
        /// Server-only entry for continuous cursor input. Input from a dead or eliminating body is
        /// ignored, and so is any vector containing NaN or infinity.
        /// </summary>
        internal void AcceptControl(CursorControl input)
        {
            if (!NetworkServer.active || !Body.healthComponent.alive || Eliminating) return;
            if (!Finite(input.Move) || !Finite(input.Origin) || !Finite(input.Direction)) return;
            menuOpen=input.MenuOpen;
            // During an authored game the input only feeds movement, zeroed while the client menu
            // is open, and nothing else is processed.
            if (Phase == ArcadePhase.Playing && CustomRound != null) { moveInput=input.MenuOpen?Vector3.zero:Vector3.ClampMagnitude(input.Move,1f);inputAt=Time.fixedTime;return; }
            if (Deployed) { AcceptDeployed(input);return; }
            // Turning exploration on while in the menu sends the actor back through
            // OpenActionMenu, which then waits.
            if (input.ToggleExplore) { Exploring=!Exploring; if (Exploring && Phase == ArcadePhase.Menu) OpenActionMenu(); }
            moveInput=Vector3.ClampMagnitude(input.Move,1f);inputAt=Time.fixedTime;
            // An explore click needs the 0.3-second cooldown to have passed, a ray origin within
            // 100 units (10000 is 100 squared), and a direction of roughly unit length (squared
            // length between 0.9 and 1.1).
            if(input.Click&&Exploring&&Phase==ArcadePhase.Waiting&&Time.fixedTime>=interactAt&&(input.Origin-transform.position).sqrMagnitude<10000f&&input.Direction.sqrMagnitude>0.9f&&input.Direction.sqrMagnitude<1.1f)
            {interactAt=Time.fixedTime+0.3f;WorldInteraction.Click(this,new Ray(input.Origin,input.Direction.normalized));}
            SetDirtyBit(1);
        }
        /// <summary>
        /// With a kinematic motor the position goes through SetPosition, so the motor stays in step
        /// with the transform.
        /// </summary>
        internal void MoveWorld(Vector3 position)
        {
            if(motor){motor.SetPosition(position,true);return;}
            transform.position=position;
        }
        /// <summary>
        /// True only when no component is NaN or infinite.
        /// </summary>
        static bool Finite(Vector3 value)
        {
            return !float.IsNaN(value.x)&&!float.IsNaN(value.y)&&!float.IsNaN(value.z)&&!float.IsInfinity(value.x)&&!float.IsInfinity(value.y)&&!float.IsInfinity(value.z);
        }
        /// <summary>
        /// A target must have health and team components and be on a team other than Neutral or
        /// None; RoundRules then combines alive and enemy status. The bank fields that follow are
        /// mirrored from ArcadeBank by RefreshBank.
        /// </summary>
        internal bool Eligible(CharacterBody body) { return body && body.healthComponent && body.teamComponent && body.teamComponent.teamIndex!=TeamIndex.Neutral&&body.teamComponent.teamIndex!=TeamIndex.None&&RoundRules.CanExecute(body.healthComponent.alive, TeamManager.IsTeamEnemy(Body.teamComponent.teamIndex, body.teamComponent.teamIndex), false, true); } internal uint Debit; internal uint Offshore;internal uint FinanceRevision;internal bool OffshoreReady;internal bool BankInitialized, BankPending;internal string BankStatus = "";
        internal int[] DroneStock = Array.Empty<int>();
        internal uint[] DronePrices = Array.Empty<uint>();
        internal bool ShopFromBrowser;
        internal bool Deployed;
        internal float DeployFacing;
        internal Vector3 DeployAim = Vector3.forward;
        internal bool DeployGrounded;
        internal Vector3 DeployVelocity;
        /// <summary>
        /// Walker state: walkerMotor is a separate CharacterController that does the physics,
        /// walkerShell is the visible model, and walkerStats records which movement stats
        /// UpdateWalker last applied.
        /// </summary>
        CharacterController walkerMotor;
        DeployVisual walkerShell;
        bool walkerStats;
        /// <summary>
        /// spawnAnchor is where the body stood in Start and serves as a fallback ground probe.
        /// lastWalkerGround is the last grounded position, used to recover from long falls.
        /// </summary>
        Vector3 spawnAnchor;
        Vector3 lastWalkerGround;
        Vector3 jumpBurst;
        bool jumpQueued;
        bool sprintInput;
        /// <summary>
        /// Picks uniformly at random among eligible bodies that share the highest priority. A
        /// higher priority resets the match count. For priorities 2, 3, 3: A is chosen, then B
        /// replaces it (Range(0,1) is always 0), then C replaces B with probability 1/2.
        /// </summary>
        CharacterBody FindTarget(bool bossOnly = false, bool excludeBoss = false)
        {
            CharacterBody chosen=null;int matches=0;int best=-1;bool anomaly=WorldPresence.ActiveVoidSeed();
            foreach (var b in CharacterBody.readOnlyInstancesList)
            {
                if (!Eligible(b) || (bossOnly && !(b.isBoss || b.isChampion)) || (excludeBoss && (b.isBoss || b.isChampion))) continue;
                int priority=WorldRules.EnemyPriority(b.isBoss||b.isChampion,b.teamComponent.teamIndex==TeamIndex.Void,anomaly,b.HasBuff(DLC1Content.Buffs.EliteEarth),b.isElite);
                if (priority < best) continue;
                if (priority > best) { best=priority;matches=0; }
                if (UnityEngine.Random.Range(0, ++matches) == 0) chosen = b;
            }
            return chosen;
        }
        /// <summary>
        /// Changing the target also moves the hidden body to it unless deployed. Clearing it sends
        /// an invalid id.
        /// </summary>
        void SetTarget(CharacterBody target)
        {
            Target = target;
            targetId = target ? target.netId : NetworkInstanceId.Invalid;
            if (target) { Focus = target.corePosition;TargetName = Util.GetBestBodyName(target.gameObject);if(!Deployed)MoveWorld(Focus); }
            SetDirtyBit(1);
        }
        /// <summary>
        /// Stretches or shrinks the duration by the fast-forward scale for the phase and stores an
        /// absolute deadline; positive infinity stays infinite.
        /// </summary>
        void ChangePhase(ArcadePhase phase, float duration) { Phase = phase; Remaining = duration * TransitionTiming.Scale(phase,FastForward); deadline = Time.fixedTime + Remaining; SetDirtyBit(1); }
        void NewEncounter() { OpenActionMenu(); }
        /// <summary>
        /// Falls back to the menu when the shop isn't allowed. The keeper is rolled from progress
        /// randomness, and the corrupted keeper gets random gains and prices; the others get a gain
        /// of 1 and an upgrade price based on the large chest cost.
        /// </summary>
        void BeginShop()
        {
            if (!ShopAllowed()) { OpenActionMenu(); return; }
            ArcadeProgress.For(this).OfferedShop();
            Round++;IsInteraction=IsShop=true;
            var random=ArcadeProgress.For(this).Random;
            ShopKeeper=ShopRules.Keeper(random.NextDouble());
            if(ShopKeeper==ShopRules.Corrupted) RollCorruptStock();
            else{ShopGain=1;ShopUpgradeCost=ShopRules.UpgradePrice(RunDifficulty.LargeChestCost);}
            SetTarget(null);Focus=base.transform.position;
            ArcadeProgress.For(this).SelectedTurn();RefreshOffer();ChangePhase(ArcadePhase.Pan,1.85f);
        }
        /// <summary>
        /// Rerolls the corrupted gain, upgrade price and payout, and bumps ShopRevision so a click
        /// made against the old prices is rejected in AcceptClick.
        /// </summary>
        void RollCorruptStock(){var random=ArcadeProgress.For(this).Random;ShopGain=ShopRules.CorruptGain(random.Next(3));ShopUpgradeCost=ShopRules.Scale(ShopRules.UpgradePrice(RunDifficulty.LargeChestCost),ShopRules.CorruptMultiplier(random.NextDouble()));ShopPayout=ShopRules.Scale(RunDifficulty.LargeChestCost,ShopRules.CorruptMultiplier(random.NextDouble()));ShopRevision++;}
        /// <summary>
        /// Progress zones focus on their zone centre and leave the body in place; other offers move
        /// the body next to the object.
        /// </summary>
        void BeginWorldOffer()
        {
            Round++;ArcadeProgress.For(this).SelectedTurn();
            IsInteraction = true;
            SetTarget(null);IsProgress=offer is ProgressZoneOffer;Focus=offer is ProgressZoneOffer progress?ProgressZones.Center(progress.Source):offer.transform.position+Vector3.up;if(!IsProgress)MoveWorld(Focus);
            RefreshOffer();
            ChangePhase(ArcadePhase.Pan, 1.85f);
        }
        /// <summary>
        /// Rebuilds offer labels and enabled flags for the shop, ally or world offer. It runs on a
        /// 0.3-second timer and just before shop purchases, so the flags reflect current funds and
        /// state.
        /// </summary>
        void RefreshOffer()
        {
            if (IsShop)
            {
                // The heal price follows the normal chest cost of the current run difficulty.
                var progress=ArcadeProgress.State(this);SyncFiling(progress);ShopCost = RunDifficulty.NormalChestCost;
                if(ShopKeeper==ShopRules.Clippy){
                    TargetName="Clippy's Shop";OfferContext="PAPER CLIPS  "+PaperClips+"     HIDDEN  "+HiddenCount+" / "+HideCapacity;
                    OfferLabels=new[]{"1 PAPER CLIP\nCOST: 1 MAX INTEGRITY"};
                    OfferEnabled=new[]{progress.CanBuyPaperClip};
                }else if(ShopKeeper==ShopRules.Corrupted){
                    TargetName="Corrupted BonziBUDDY";OfferContext="";
                    OfferLabels=new[]{"MAX INTEGRITY +"+ShopGain+"\n$"+ShopUpgradeCost,"GAIN $"+ShopPayout+"\nLOSE 1 INTEGRITY"+(Integrity==1?" (LETHAL)":"")};
                    // Upgrade needs funds and must stay within IntegrityProgress.Cap. Payout needs
                    // integrity above 0 and no overflow; the label warns when integrity is 1,
                    // since losing it eliminates.
                    OfferEnabled=new[]{Body.master&&ShopFunds>=ShopUpgradeCost&&MaxIntegrity+ShopGain<=IntegrityProgress.Cap,Integrity>0&&CanShopPayout(ShopPayout)};
                }else{
                    TargetName="BonziBUDDY's Shop";OfferContext="Patch things up, or make room for one more mistake.";
                    OfferLabels=new[]{"INTEGRITY HEAL\n$"+ShopCost,"INCREASE TOTAL +1\n$"+ShopUpgradeCost};
                    // The normal upgrade is allowed once, tracked by NormalUpgradeBought.
                    OfferEnabled=new[]{Body.master&&ShopFunds>=ShopCost&&Integrity<MaxIntegrity,Body.master&&ShopFunds>=ShopUpgradeCost&&MaxIntegrity<IntegrityProgress.Cap&&!progress.NormalUpgradeBought};
                }
                // A pending bank operation disables every option until it settles.
                if (ShopBankLocked) { for (int i = 0; i < OfferEnabled.Length; i++) OfferEnabled[i] = false; }
                CanInteract = Array.Exists(OfferEnabled, delegate (bool enabled) { return enabled; });
                SetDirtyBit(1);
            }
            else if (IsAlly)
            {
                // An ally offer is available only while the master exists and isn't this body's
                // own master.
                CanInteract = SupportMaster && SupportMaster != Body.master;
                OfferContext = CanInteract ? (GiftMenu ? "Choose one item to transfer one copy." : "Heal through a microgame, give an item, or reboot a fallen player.") : "Player is no longer available.";
                // Each gift shows the current permanent count and is enabled only while the ally
                // lives and at least one copy remains.
                if (GiftMenu) { OfferLabels = new string[gifts.Count]; OfferEnabled = new bool[gifts.Count]; for (int i = 0; i < gifts.Count; i++) { OfferLabels[i] = Language.GetString(ItemCatalog.GetItemDef(gifts[i]).nameToken) + " x" + Body.inventory.GetItemCountPermanent(gifts[i]); OfferEnabled[i] = CanInteract && SupportAlive && Body.inventory.GetItemCountPermanent(gifts[i]) > 0; } }
                else { OfferLabels = new[] { "FULL HEAL", "GIVE ITEM", "REBOOT\nCOST: 1 MAX INTEGRITY" }; OfferEnabled = new[] { SupportAlive, SupportAlive && PlayerSupport.GiftItems(this).Count > 0, CanInteract && !SupportAlive && MaxIntegrity > 1 && SupportMaster.IsDeadAndOutOfLivesServer() }; }
                OfferIcons = GiftMenu ? gifts.ConvertAll(item => (int)item).ToArray() : Array.Empty<int>();
                SetDirtyBit(1);
            }
            else
            {
                // A destroyed offer leaves the labels as they were and only disables interaction;
                // FixedUpdate's Pan expiry then ends the encounter.
                if (!offer) { CanInteract = false; return; }
                WorldInteraction.Describe(this, offer, out TargetName, out OfferContext);
                CanInteract = WorldInteraction.Available(this, offer);
                // Multishop terminals are resolved once and cached; a destroyed terminal shows as
                // UNAVAILABLE.
                if (shops.Length == 0) shops = WorldInteraction.ShopChoices(offer);
                OfferLabels = new string[shops.Length]; OfferEnabled = new bool[shops.Length];
                for (int i = 0; i < shops.Length; i++) { OfferLabels[i] = shops[i] ? WorldInteraction.ShopLabel(this, shops[i]) : "UNAVAILABLE"; OfferEnabled[i] = WorldInteraction.Available(this, shops[i]); }
                if (shops.Length > 0) { TargetName = "Multi-shop"; OfferContext = "Choose one terminal. Native prices and shop rules apply."; }
                SetDirtyBit(1);
            }
        }
        /// <summary>
        /// Picks the next kind from the deck given the hidden games, then sets the time limit. With
        /// GameSeconds 5, Tetris gets 7, Pinball 9, Paint 7, others 5. Survival kinds keep their
        /// seconds and gain a speed multiplier; puzzle kinds keep speed 1 and get difficulty-scaled
        /// seconds. An authored entry overrides seconds and mode.
        /// </summary>
        void PrepareGame()
        {
            var state=ArcadeProgress.State(this);
            SyncFiling(state);
            Kind=deck.NextHidden(state.HiddenGames);
            float seconds=Kind==MicrogameKind.Tetris||Kind==MicrogameKind.Rodent||Kind==MicrogameKind.Minesweeper||Kind==MicrogameKind.SkiFree||Kind==MicrogameKind.Chips||Kind==MicrogameKind.Golf?Mathf.Max(7f,Plugin.GameSeconds):Plugin.GameSeconds;
            bool survival=Kind==MicrogameKind.SkiFree||Kind==MicrogameKind.Tetris||Kind==MicrogameKind.Pinball;
            if(Kind==MicrogameKind.Pinball)seconds=Mathf.Max(9f,Plugin.GameSeconds);
            if(Kind==MicrogameKind.Paint)seconds=Mathf.Max(7f,Plugin.GameSeconds);
            int tier=RunDifficulty.Tier(); GameSpeed = survival?DifficultyRules.SurvivalSpeed(RunDifficulty.Mode,tier):1f;
            var authored=AuthoredCatalog.Game((byte)Kind);
            if(authored!=null){seconds=authored.seconds;survival=authored.mode=="survive";GameSpeed=survival?DifficultyRules.SurvivalSpeed(RunDifficulty.Mode,tier):1f;}
            Duration = survival?seconds:DifficultyRules.PuzzleSeconds(seconds,RunDifficulty.Mode,tier);
            GameResolved=false;CommittedChoice=-1;ResultAge=0f;
            // The seed comes from Round and netId with wrapping arithmetic. Round 2 and netId 5
            // give 2207030490, which reinterprets as -2087936806, plus 61725, for -2087875081.
            GameSeed = (int)(Round * 1103515245U) + (int)netId.Value * 12345;
            CreateBoard();
            Selected = -1;
            // The 1.15-second Prompt phase precedes play; its expiry starts the Playing phase.
            ChangePhase(ArcadePhase.Prompt, 1.15f);
        }
        /// <summary>
        /// Builds every board, not only the active kind, from one seed, so serialization can read
        /// any board's fields. Clients call this with the received seed, so their boards start from
        /// the same seed as the server's.
        /// </summary>
        void CreateBoard()
        {
            var authored=AuthoredCatalog.Game((byte)Kind);CustomRound=authored!=null?new AuthoredRound(authored):null;StartMenu=new StartMenuBoard(GameSeed);Paint=new PaintBoard(GameSeed);Pinball=new PinballBoard(GameSeed);Chips=new ChipsBoard(GameSeed);Golf=new GolfBoard(GameSeed);Blackjack=new BlackjackBoard(GameSeed);Falling = new FallingBlock();Ski = new SkiBoard(GameSeed); Pipes = new PipeBoard(GameSeed); Rodent = new RodentBoard(GameSeed); Mines = new MineBoard(GameSeed); board = new MatchBoard(GameSeed); Tomb = new TombBoard(GameSeed); Vex = new VexBoard(GameSeed); Blocks = new BlockBoard(GameSeed);
            Array.Copy(board.Tiles, Tiles, Tiles.Length);
        }
        /// <summary>
        /// Server entry for discrete clicks. Special tiles: -41 toggles fast forward, -30 and -31
        /// answer a notice, -42 stops the roulette, -11 backs out, -50 opens the shop from the
        /// browser, -1000 and below trade in the market, -100 and below pick an option, -10 accepts
        /// a single offer. Tiles 0 and up go to the game.
        /// </summary>
        internal void AcceptClick(uint round,int tile,uint notice=0,uint shopRevision=0,uint marketRevision=0)
        {
            if (!NetworkServer.active || !Body.healthComponent.alive || Eliminating) return;
            // Converts the time left to the new scale. If the old scale were 1 and the new one
            // 0.5, 2 seconds left would become 1. Turning it on during a result preview skips the
            // preview.
            if(tile==-41&&round==Round){float scale=TransitionTiming.Scale(Phase,FastForward);FastForward=!FastForward;ArcadeProgress.SetFast(this,FastForward);float remaining=Mathf.Max(0f,deadline-Time.fixedTime);deadline=Time.fixedTime+remaining*TransitionTiming.Scale(Phase,FastForward)/scale;Remaining=deadline-Time.fixedTime;if(FastForward&&GameResolved&&Phase==ArcadePhase.Playing)EndPreview();SetDirtyBit(1);return;}
            // Answers only the notice currently shown (matching NoticeId): -30 files the noticed
            // game, and both tiles clear the notice.
            if ((tile==-30||tile==-31)&&ClippyNotice&&notice==NoticeId)
            {
                if(tile==-30){var progress=ArcadeProgress.State(this);progress.File(NoticeGame);SyncFiling(progress);}
                ArcadeProgress.State(this).ClearNotice();ClippyNotice=false;SetDirtyBit(1);return;
            }
            if(Phase==ArcadePhase.Roulette&&round==Round)
            {
                if(tile==-42)StopRoulette();
                return;
            }
            // Browser clicks must carry the current round; the shop still has to pass ShopAllowed
            // and a visit, and is funded from the bank.
            if(Phase==ArcadePhase.Browser&&round==Round)
            {
                if(tile<=-1000){AcceptMarket(tile,marketRevision);return;}
                if(tile==-11){OpenActionMenu();return;}
                if(tile==-50&&ShopAllowed()&&ArcadeProgress.Attacks(this).Visit())
                {ResetEncounter();ShopFromBrowser=true;RefreshBank();BeginShop();}
                return;
            }
            if(Phase==ArcadePhase.Menu&&round==Round){AcceptMenu(tile);return;}
            // Offer clicks count only before the offer's deadline.
            if (Phase == ArcadePhase.Offer && round == Round && deadline > Time.fixedTime)
            {
                if(tile==-11){FinishOffer();return;}
                if (tile <= -100)
                {
                    // A corrupted shop rejects clicks made against an older stock roll.
                    if (IsShop&&ShopKeeper==ShopRules.Corrupted&&shopRevision!=ShopRevision) return;
                    int option = -100 - tile;
                    if (IsShop)
                    {
                        // Availability is recomputed before the option is checked, so a purchase
                        // can't use stale funds or flags.
                        RefreshOffer();var progress=ArcadeProgress.State(this);
                        if(option<0||option>=OfferEnabled.Length||!OfferEnabled[option])return;
                        // Clippy trades one maximum integrity for a paper clip, then clamps
                        // integrity to the lowered maximum.
                        if(ShopKeeper==ShopRules.Clippy){if(option==0&&progress.TradeForPaperClip()){Body.inventory.GiveItemPermanent(Plugin.PaperClip.itemIndex,1);MaxIntegrity=progress.Maximum;Integrity=Mathf.Min(Integrity,MaxIntegrity);SyncFiling(progress);FinishOffer();}}
                        else if(ShopKeeper==ShopRules.Corrupted){if(option==0&&progress.IncreaseTotal(ShopGain)){PayShop(ShopUpgradeCost);MaxIntegrity=progress.Maximum;Integrity=Mathf.Min(MaxIntegrity,Integrity+ShopGain);RollCorruptStock();RefreshOffer();}else if(option==1){ShopCredit(ShopPayout);Integrity=Mathf.Max(0,Integrity-1);progress.LoseIntegrity(-1);if(Integrity<=0){FinishOffer();Eliminate();}else{RollCorruptStock();RefreshOffer();}}}
                        else{if(option==0){PayShop(ShopCost);Integrity=Mathf.Min(MaxIntegrity,Integrity+1);FinishOffer();}else if(option==1&&progress.BuyNormalUpgrade()){PayShop(ShopUpgradeCost);MaxIntegrity=progress.Maximum;Integrity=Mathf.Min(MaxIntegrity,Integrity+1);FinishOffer();}}
                    }
                    else if (IsAlly)
                    {
                        if(!SupportMaster){FinishOffer();return;}
                        // A successful gift closes the offer; a failed one just redraws the list.
                        if(GiftMenu){if(option>=0&&option<gifts.Count&&PlayerSupport.Give(this,gifts[option]))FinishOffer();else RefreshOffer();return;}
                        // Healing an ally runs a microgame: it leaves the interaction and starts a
                        // game with SupportChallenge set, so winning heals instead of dealing
                        // damage.
                        if(option==0&&SupportAlive){SupportChallenge=true;IsInteraction=false;Round++;PrepareGame();}
                        else if(option==1&&SupportAlive){gifts=PlayerSupport.GiftItems(this);GiftMenu=true;Round++;RefreshOffer();}
                        else if(option==2&&RebootSupport()){FinishOffer();}
                        else RefreshOffer();
                    }
                    else if (option >= 0 && option < shops.Length) { if (WorldInteraction.Use(this, shops[option])) FinishOffer(); else RefreshOffer(); }
                    return;
                }
                // Tile -10 accepts a plain offer that has no terminals; ally and shop offers
                // ignore it.
                if (tile == -10 && !IsAlly && !IsShop && shops.Length == 0) { if (WorldInteraction.Use(this, offer)) FinishOffer(); else RefreshOffer(); }
                return;
            }
            // Game clicks are validated by RoundRules against the phase, round, time left and
            // elimination; resolved games ignore further clicks.
            if (GameResolved||board==null||!RoundRules.AcceptClick(Phase, Round, round, deadline - Time.fixedTime, Eliminating)) return;
            // An authored round handles its own clicks; a nonzero result ends the game.
            if(CustomRound!=null){int result=CustomRound.Click(tile);SetDirtyBit(1);if(result!=0)FinishGame(result>0);return;}
            CommittedChoice=tile;
            int victory;
            if (Kind == MicrogameKind.StartMenu) victory=StartMenu.Click(tile);
            else if (Kind == MicrogameKind.Paint) victory=Paint.Click(tile);
            else if (Kind == MicrogameKind.Pinball) victory=Pinball.Flippers(tile);
            else if (Kind == MicrogameKind.Chips){if(Time.fixedTime<gameInputAt)return;gameInputAt=Time.fixedTime+0.075f;victory=Chips.Move(tile);}
            else if (Kind == MicrogameKind.Golf) victory=Golf.Click(tile);
            else if (Kind == MicrogameKind.Blackjack) victory=Blackjack.Click(tile);
            else if (Kind == MicrogameKind.Tut) { victory=Tomb.Click(tile);Selected=Tomb.Selected; }
            else if (Kind == MicrogameKind.TetraVex) victory=Vex.Click(tile);
            else if (Kind == MicrogameKind.Tetris) { if(Time.fixedTime<gameInputAt)return;gameInputAt=Time.fixedTime+0.055f;victory=0;switch(tile){case 0:Falling.Move(Blocks,-1,0);break;case 1:Falling.Move(Blocks,1,0);break;case 2:Falling.Move(Blocks,0,-1);break;case 3:Falling.Move(Blocks,0,1);break;case 4:victory=Falling.Step(Blocks,0.07f,true,1f);break;case 5:victory=Falling.Drop(Blocks);break;}}
            else if (Kind == MicrogameKind.SkiFree) { if(tile==0||tile==1)Ski.Move(tile==0?-1:1);victory=0; }
            else if (Kind == MicrogameKind.PipeDream) victory=Pipes.Click(tile);
            else if (Kind == MicrogameKind.Rodent) victory=Rodent.Move(tile);
            else if (Kind == MicrogameKind.Minesweeper) victory=Mines.Click(tile);
            else{victory=board.Click(tile);Selected=board.Selected;}
            SetDirtyBit(1);
            if (victory != 0) FinishGame(victory>0);
        }
        /// <summary>
        /// Clears every offer flag and array, then plays a 1.8-second interlude before the next
        /// encounter.
        /// </summary>
        void FinishOffer() { offer = null; IsInteraction = IsAlly = GiftMenu = IsShop = IsProgress=false; OfferLabels = Array.Empty<string>(); OfferEnabled = Array.Empty<bool>(); SetTarget(null); ChangePhase(ArcadePhase.Interlude, 1.8f); }
        /// <summary>
        /// Only the first resolution counts. Elapsed time and the result timestamp feed the
        /// preview, and fast forward skips the preview.
        /// </summary>
        void FinishGame(bool win)
        {
            if(GameResolved)return;
            Won=win;
            GameResolved=true;ResolvedElapsed=Duration-Remaining;resultAt=Time.fixedTime;ResultAge=0f;SetDirtyBit(1);
            if(FastForward)EndPreview();
        }
        /// <summary>
        /// A plain attack win is held for five seconds before Resolve; boss and support wins are
        /// not held.
        /// </summary>
        void EndPreview()
        {
            if (Won&&!SupportChallenge&&!BossAttack){heldWin=true;heldUntil=Time.fixedTime+5f;}
            Resolve();
        }
        float heldUntil;
        bool heldWin;
        /// <summary>
        /// Boss counters update before anything else, so ActionRules.BossDamage sees the game just
        /// finished.
        /// </summary>
        void Resolve()
        {
            if(BossAttack){BossCompleted++;if(Won)BossWins++;}
            if (Won)
            {
                // A won support challenge heals the ally and deals no damage.
                if (SupportChallenge) { PlayerSupport.Heal(this);ChangePhase(ArcadePhase.Won,1.8f);return;}
                // During a boss attack only some wins deal damage, as ActionRules.BossDamage
                // decides from games played and won.
                if(BossAttack&&!ActionRules.BossDamage(BossCompleted,BossWins)){ChangePhase(ArcadePhase.Won,1.8f);return;}
                if (!Eligible(Target))
                {if(BossAttack){heldWin=false;ChangePhase(ArcadePhase.Won,1.8f);return;}SetTarget(FindTarget(false,true));if(!Target){ChangePhase(ArcadePhase.Waiting,0.3f);return;}}
                heldWin=false;
                var health = Target.healthComponent;
                bool boss = Target.isBoss || Target.isChampion;
                // The crit roll runs inside ItemPolicy.InCombat around the target's position.
                bool critical=false;ItemPolicy.InCombat(this,Target.corePosition,()=>{critical=Util.CheckRoll(Body.crit, Body.master);});
                // Bosses and champions take 20% of full combined health per win; any other target
                // takes 101%, so one win kills it.
                DamageInfo info = new DamageInfo { attacker = Body.gameObject, inflictor = Body.gameObject, damage = health.fullCombinedHealth * (boss ? 0.2f : 1.01f), procCoefficient = 1f, crit = critical, position = Target.corePosition, damageType = boss ? DamageType.Generic : (DamageType)262146};
                health.TakeDamage(info);
                // Hit events are raised after TakeDamage so on-hit and on-hit-all effects run for
                // this damage.
                if (GlobalEventManager.instance) { GlobalEventManager.instance.OnHitEnemy(info, Target.gameObject);GlobalEventManager.instance.OnHitAll(info, Target.gameObject); }
                ArcadeProgress.WonFight(this);
                ChangePhase(ArcadePhase.Won, 1.8f);
            }
            else
            {
                // Unless ItemPolicy blocks the failure, a loss costs one integrity, records the
                // game in progress and raises a Clippy notice for it.
                DamageBlocked = ItemPolicy.BlocksFailure(this);
                if (!DamageBlocked) { Integrity = Mathf.Max(0, Integrity - 1);ArcadeProgress.State(this).LoseIntegrity((byte)Kind);NoticeGame=(byte)Kind;NoticeId=ArcadeProgress.State(this).NoticeId;ClippyNotice=true; }
                ChangePhase(ArcadePhase.Lost, 1.95f);
            }
        }
        /// <summary>
        /// Caches the body and optional kinematic motor before Start and any serialization use
        /// them.
        /// </summary>
        void Awake()
        {
            Body=GetComponent<CharacterBody>();
            motor = GetComponent<KinematicCharacterMotor>();
        }
        /// <summary>
        /// Stops every normal movement, network transform, interaction and equipment component,
        /// hides the avatar, and disables all colliders and hurtboxes so the body can't be hit. The
        /// motor is removed from KinematicCharacterSystem so it stops simulating.
        /// </summary>
        void Start()
        {
            var characterMotor = GetComponent<CharacterMotor>();
            if (characterMotor) { characterMotor.velocity = Vector3.zero; characterMotor.enabled = false; }
            if (motor) { motor.enabled = false; KinematicCharacterSystem.CharacterMotors.Remove(motor); }
            var network = GetComponent<CharacterNetworkTransform>();
            if (network) network.enabled = false;
            var interactor = GetComponent<InteractionDriver>();
            if (interactor) interactor.enabled = false;
            var slot = GetComponent<EquipmentSlot>();
            if (slot) slot.enabled = false;
            GetComponent<InvisibleAvatar>().Hide();
            foreach(var collider in GetComponentsInChildren<Collider>(true))collider.enabled=false;
            foreach(var box in GetComponentsInChildren<HurtBox>(true))box.enabled=false;
            spawnAnchor=transform.position;
            Focus = transform.position;
            if (Body.inventory) ItemPolicy.Refresh(Body.inventory);
            if (NetworkServer.active)
            {
                // The server restores fast-forward, integrity and any pending notice from saved
                // progress. It starts at full integrity with godMode and Cloak, and enters Ready
                // for 3 seconds, whose expiry opens the first encounter.
                FastForward=ArcadeProgress.Fast(this);var state=ArcadeProgress.State(this);
                MaxIntegrity = state.Maximum;Integrity = MaxIntegrity;SyncFiling(state);
                ClippyNotice=state.NoticeGame!=null;NoticeGame=state.NoticeGame??-1;NoticeId=state.NoticeId;
                Duration = Plugin.GameSeconds;
                Body.healthComponent.godMode = true;if(!Body.HasBuff(RoR2Content.Buffs.Cloak))Body.AddBuff(RoR2Content.Buffs.Cloak);
                // The deck seed mixes the tick count with netId.
                deck = new MicrogameDeck(Environment.TickCount ^ (int)netId.Value);
                ChangePhase(ArcadePhase.Ready, 3f);
            }
        }
        /// <summary>
        /// The roulette counts as running while the chest exists and either less than one second
        /// has passed, the cycling flag can't be read, or it reads true; when it stops, the offer
        /// closes.
        /// </summary>
        void TickRoulette()
        {
            bool running=roulette&&(Time.fixedTime-rouletteAt<=1f||!(cycling?.GetValue(roulette) is bool value)||value);
            if(!running)
            {
                roulette=null;FinishOffer();
                return;
            }
            Focus=roulette.transform.position+Vector3.up*1.2f;
        }
        /// <summary>
        /// Acts only while the chest reports cycling; the interaction goes through this body's
        /// Interactor, then the offer closes.
        /// </summary>
        void StopRoulette()
        {
            if (!roulette || !(cycling?.GetValue(roulette) is bool value) || !value) return;
            roulette.HandleInteractionServer(GetComponent<Interactor>());
            roulette=null;FinishOffer();
        }
        /// <summary>
        /// Enters a roulette phase with no deadline; TickRoulette or StopRoulette ends it.
        /// </summary>
        void BeginRoulette(MonoBehaviour candidate)
        {
            ResetEncounter();roulette=candidate.GetComponent<RouletteChestController>();offer=candidate;
            IsInteraction=true;Round++;TargetName="ADAPTIVE CHEST";Focus=candidate.transform.position+Vector3.up*1.2f;rouletteAt=Time.fixedTime;ChangePhase(ArcadePhase.Roulette,float.PositiveInfinity);
        }
        /// <summary>
        /// The walker objects are destroyed with the actor; if the body is dead at that point,
        /// ArcadeView is told.
        /// </summary>
        void OnDestroy()
        {
            DisposeWalkerMotor();
            if (Body && Body.healthComponent && !Body.healthComponent.alive) ArcadeView.NotifyDeath(this);
        }
        /// <summary>
        /// Mirrors the bank into serialized fields; drone prices are looked up per stock entry.
        /// </summary>
        void RefreshBank()
        {
            var bank=ArcadeBank.For(this);
            Debit = bank.Debit;Offshore=bank.Offshore;FinanceRevision=bank.Revision;OffshoreReady=bank.OffshoreReady;
            BankInitialized=bank.Initialized;BankPending=bank.Pending!=null;BankStatus=bank.Status;DroneStock=bank.Drones;DronePrices=new uint[DroneStock.Length];
            for(int i=0;i<DroneStock.Length;i++)DronePrices[i]=DroneStore.Price(DroneStock[i]);
        }
        /// <summary>
        /// Ticks the bank, then refreshes and marks dirty only when its revision moved.
        /// </summary>
        void TickBank()
        {
            var bank=ArcadeBank.For(this);bank.Tick(this);if(FinanceRevision!=bank.Revision){RefreshBank();SetDirtyBit(1);}
        }
        /// <summary>
        /// Browser-only, round-checked finance request. A pending operation or an old revision just
        /// resends state. Operations 0–4 are transfers, 10–13 buy drone slots 0–3, and anything
        /// else is ignored.
        /// </summary>
        internal void AcceptFinance(uint round,uint revision,byte operation,uint amount)
        {
            if(!NetworkServer.active||!Body||!Body.master||!Body.healthComponent.alive||Eliminating||Phase!=ArcadePhase.Browser||Round!=round)return;
            var bank=ArcadeBank.For(this);
            if(bank.Pending!=null||revision!=bank.Revision){RefreshBank();SetDirtyBit(1);return;}
            if(operation<=4)
                bank.Transfer(this,(BankTransfer)operation,amount);
            else if(operation>=10&&operation<14)
            {
                int slot=operation-10;
                if(slot>=bank.Drones.Length)return;
                int product=bank.Drones[slot];uint price=DroneStore.Price(product);
                // Debit is charged only after Deliver succeeds; a failure or exception sets a
                // status and charges nothing.
                if(bank.Debit<price){bank.Status="INSUFFICIENT DEBIT FUNDS";RefreshBank();SetDirtyBit(1);return;}
                try{if(!DroneStore.Deliver(this,product))bank.Status="DRONE DELIVERY UNAVAILABLE";else{bank.Debit-=price;bank.Revision++;bank.Status="DRONE DELIVERED";}}
                catch(Exception e){bank.Status="DRONE DELIVERY UNAVAILABLE";UnityEngine.Debug.LogError("MICRO-GAMER drones: "+e.Message);}
            }
            else return;
            bank.Tick(this);Money=Body.master.money;RefreshBank();SetDirtyBit(1);
        }
        /// <summary>
        /// Operation 200 initializes the bank once, with the offshore balance if the load
        /// succeeded. Later messages are passed to Acknowledge.
        /// </summary>
        internal void AcceptBankSync(FinanceMessage input)
        {
            if(!NetworkServer.active||!Body||!Body.master)return;
            var bank=ArcadeBank.For(this);
            if(input.Operation==200&&!bank.Initialized){bank.Initialized=true;bank.OffshoreReady=input.Success;bank.Offshore=input.Success?input.Amount:0U;bank.Generation=input.Generation;bank.Revision++;if(!input.Success)bank.Status="OFF-SHORE SAVE UNAVAILABLE";}
            else if(input.Operation==(byte)FinanceResponse.OffshoreCommitted||input.Operation==203)bank.Acknowledge(this,input);
            RefreshBank();Money=Body.master.money;SetDirtyBit(1);
        }
        /// <summary>
        /// Must match ReadBank's order; the drone count is sent as a byte, so only up to 255
        /// entries fit.
        /// </summary>
        void WriteBank(NetworkWriter writer)
        {
            writer.Write(Debit);writer.Write(Offshore);writer.Write(FinanceRevision);writer.Write(OffshoreReady);writer.Write(BankInitialized);writer.Write(BankPending);writer.Write(BankStatus);writer.Write(ShopFromBrowser);writer.Write((byte)DroneStock.Length);
            for(int i=0;i<DroneStock.Length;i++){writer.Write(DroneStock[i]);writer.Write(DronePrices[i]);}
        }
        void ReadBank(NetworkReader reader)
        {
            Debit=reader.ReadUInt32();Offshore=reader.ReadUInt32();FinanceRevision=reader.ReadUInt32();OffshoreReady=reader.ReadBoolean();BankInitialized=reader.ReadBoolean();BankPending=reader.ReadBoolean();BankStatus=reader.ReadString();ShopFromBrowser=reader.ReadBoolean();int count=reader.ReadByte();DroneStock=new int[count];DronePrices=new uint[count];
            for(int i=0;i<count;i++){DroneStock[i]=reader.ReadInt32();DronePrices[i]=reader.ReadUInt32();}
        }
        /// <summary>
        /// Casts down from 5 units above the current position, then from the spawn anchor, and
        /// places the point 1.1 units above the hit; otherwise it reports failure with the current
        /// position.
        /// </summary>
        bool FindDeployGround(out Vector3 point)
        {
            foreach(var source in new[]{base.transform.position,spawnAnchor})
            {
                var origin=source+Vector3.up*5f;
                if(Physics.Raycast(origin,Vector3.down,out var hit,1000f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))
                {point=hit.point+Vector3.up*1.1f;return true;}
            }
            point=base.transform.position;return false;
        }
        bool CanDeploy()
        {
            return Plugin.DeployModel && FindDeployGround(out _);
        }
        /// <summary>
        /// Creates a separate CharacterController (height 2, radius 0.5) that carries the physics.
        /// The hidden body follows it through MoveWorld, and the walker's jump and burst state
        /// start from zero.
        /// </summary>
        void BeginDeploy()
        {
            if(!CanDeploy()||!FindDeployGround(out var origin)){ShowMenu(ActionPage.Main);return;}
            ResetEncounter();Exploring=false;
            DeployFacing=base.transform.eulerAngles.y;Deployed=true;Round++;
            var motorRoot=new GameObject("MICRO-GAMER Walking Motor");
            motorRoot.layer=LayerIndex.defaultLayer.intVal;
            motorRoot.transform.position=origin;
            walkerMotor=motorRoot.AddComponent<CharacterController>();
            walkerMotor.height=2f;walkerMotor.radius=0.5f;walkerMotor.center=Vector3.zero;
            walkerMotor.stepOffset=0.35f;walkerMotor.slopeLimit=55f;walkerMotor.skinWidth=0.05f;
            lastWalkerGround=origin;
            walkerJump.Reset();jumpBurst=Vector3.zero;
            moveInput=Vector3.zero;jumpQueued=false;
            MoveWorld(origin);
            UpdateWalker();
            Focus=origin;
            ChangePhase(ArcadePhase.Deployed,float.PositiveInfinity);
        }
        /// <summary>
        /// Leaves walking mode, destroys the walker, restores zero movement stats and returns to
        /// the menu with a new round.
        /// </summary>
        void RecallWalker()
        {
            Deployed=false;DisposeWalkerMotor();UpdateWalker();Round++;OpenActionMenu();
        }
        void DisposeWalkerMotor()
        {
            if(walkerMotor)Destroy(walkerMotor.gameObject);walkerMotor=null;
            if(walkerShell)Destroy(walkerShell.gameObject);walkerShell=null;
        }
        /// <summary>
        /// Stats are swapped only when Deployed changes: base speed and jump power drop to 0
        /// outside walking mode. Colliders and hurtboxes are disabled again after RecalculateStats.
        /// </summary>
        void UpdateWalker()
        {
            if(walkerStats!=Deployed)
            {
                walkerStats=Deployed;
                Body.baseMoveSpeed=Deployed?Plugin.DeployMoveSpeed:0f;
                Body.baseJumpPower=Deployed?Plugin.DeployJumpPower:0f;
                if(!Deployed)Body.isSprinting=false;
                ItemPolicy.RefreshMovement(Body);Body.RecalculateStats();
                foreach(var collider in GetComponentsInChildren<Collider>(true))collider.enabled=false;
                foreach(var box in GetComponentsInChildren<HurtBox>(true))box.enabled=false;
            }
            // The visible shell is created lazily and shown only while deployed.
            if(Deployed&&!walkerShell&&Plugin.DeployModel)walkerShell=DeployVisual.Create(this,Plugin.DeployModel);
            if(walkerShell)walkerShell.gameObject.SetActive(Deployed);
        }
        /// <summary>
        /// Walking-mode input. Movement is flattened to the ground plane, jump presses accumulate
        /// until the next tick, and an aim of unit length sets facing.
        /// </summary>
        void AcceptDeployed(CursorControl input)
        {
            if(Phase!=ArcadePhase.Deployed)return;
            if(input.Recall){RecallWalker();return;}
            if(input.MenuOpen){moveInput=Vector3.zero;DeployVelocity=Vector3.zero;return;}
            moveInput=Vector3.ClampMagnitude(new Vector3(input.Move.x,0,input.Move.z),1f);
            inputAt=Time.fixedTime;jumpQueued|=input.Jump;sprintInput=input.Sprint;
            if(input.Direction.sqrMagnitude>0.9f&&input.Direction.sqrMagnitude<1.1f)
            {
                DeployAim=input.Direction.normalized;
                var horizontal=new Vector3(DeployAim.x,0,DeployAim.z);
                if(horizontal.sqrMagnitude>0.0001f)DeployFacing=Quaternion.LookRotation(horizontal).eulerAngles.y;
            }
            // Interact and attack need a 0.25-second cooldown and a ray origin within 35 units
            // (1225 is 35 squared).
            if(input.Interact&&Time.fixedTime>=interactAt&&(input.Origin-transform.position).sqrMagnitude<=1225f&&input.Direction.sqrMagnitude>0.9f&&input.Direction.sqrMagnitude<1.1f)
            {interactAt=Time.fixedTime+0.25f;WorldInteraction.Use(this,WorldInteraction.Nearby(this,new Ray(input.Origin,input.Direction)));return;}
            if(!input.Attack||Time.fixedTime<interactAt||(input.Origin-transform.position).sqrMagnitude>1225f||input.Direction.sqrMagnitude<0.9f||input.Direction.sqrMagnitude>1.1f)return;
            interactAt=Time.fixedTime+0.25f;
            // An aimed machine takes precedence over attacking.
            var machine=WorldInteraction.Aimed(this,new Ray(input.Origin,input.Direction));
            if(machine){WorldInteraction.Use(this,machine);return;}
            // The sphere cast stops at the first world hit, or at 300 units, so targets behind
            // walls are skipped.
            float limit=Physics.Raycast(input.Origin,input.Direction,out var world,300f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)?world.distance:300f;
            var hits=Physics.SphereCastAll(new Ray(input.Origin,input.Direction),0.4f,limit,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide);
            // Hits are sorted nearest first, so the closest eligible body becomes the target; a
            // boss or champion turns it into a boss attack.
            Array.Sort(hits,delegate(RaycastHit a,RaycastHit b){return a.distance.CompareTo(b.distance);});
            foreach(var hit in hits)
            {
                var box=hit.collider.GetComponent<HurtBox>();
                var candidate=box&&box.healthComponent?box.healthComponent.body:hit.collider.GetComponentInParent<CharacterBody>();
                if(!Eligible(candidate))continue;
                ResetEncounter();BossAttack=candidate.isBoss||candidate.isChampion;Round++;
                SetTarget(candidate);ChangePhase(ArcadePhase.Pan,1.85f);return;
            }
        }
        /// <summary>
        /// Without a walker motor the actor recalls itself. While the menu is open velocity is
        /// zeroed, and input older than 0.3 seconds is dropped.
        /// </summary>
        void TickDeployed()
        {
            if(!walkerMotor){RecallWalker();return;}
            if(menuOpen){DeployVelocity=Vector3.zero;SetDirtyBit(1);return;}
            if(Time.fixedTime-inputAt>0.3f){moveInput=Vector3.zero;sprintInput=false;jumpQueued=false;}
            Body.isSprinting=sprintInput&&moveInput.sqrMagnitude>0.01f;
            bool grounded=walkerMotor.isGrounded;DeployGrounded=grounded;
            // The ground position is recorded only when grounded and not rising, which gives the
            // fall-recovery point.
            if(grounded&&walkerJump.Velocity<=0f){lastWalkerGround=walkerMotor.transform.position;jumpBurst=Vector3.zero;}
            bool startedJump=walkerJump.Step(Time.fixedDeltaTime,grounded,jumpQueued,Body.maxJumpCount,Body.jumpPower,Physics.gravity.y);
            // A sprinting jump from the ground adds a horizontal burst of 10 per effective
            // jump-boost item: with 2 items and input (1,0,0) the burst is (20,0,0).
            if(startedJump&&grounded&&Body.isSprinting)
            {
                int boots=Body.inventory.GetItemCountEffective(RoR2Content.Items.JumpBoost);
                jumpBurst=moveInput*(10f*boots);
            }
            jumpQueued=false;
            var before=walkerMotor.transform.position;
            walkerMotor.Move((moveInput*Mathf.Max(0f,Body.moveSpeed)+jumpBurst+Vector3.up*walkerJump.Velocity)*Time.fixedDeltaTime);
            // Falling more than 150 units below the last ground teleports the walker back. The
            // controller is disabled around the move so the new position sticks.
            if(walkerMotor.transform.position.y<lastWalkerGround.y-150f)
            {
                walkerMotor.enabled=false;
                walkerMotor.transform.position=lastWalkerGround;
                walkerMotor.enabled=true;
                walkerJump.Reset();
                jumpBurst=Vector3.zero;
            }
            // Velocity comes from the actual displacement this tick, so collisions are reflected
            // in it.
            DeployVelocity=(walkerMotor.transform.position-before)/Time.fixedDeltaTime;
            MoveWorld(walkerMotor.transform.position);
            Focus=transform.position;SetDirtyBit(1);
        }
        /// <summary>
        /// Returns null when the id doesn't resolve to a spawned object or has no CharacterBody.
        /// </summary>
        static CharacterBody ResolveBody(NetworkInstanceId id)
        {
            var found = Util.FindNetworkObject(id);
            if (!found) return null;
            return found.GetComponent<CharacterBody>();
        }
        void RefreshMarket()
        {
            var market=ArcadeMarket.For(this);
            MarketRevision=market.Revision;MarketChestPrice=market.ChestPrice;MarketBuying=market.Buying;MarketSelling=market.Selling;
        }
        /// <summary>
        /// Trades one item against bank Debit. Tiles -1000 to -1019 pick MarketBuying slots (-1003
        /// is slot 3); -1100 to -1104 pick MarketSelling slots 0–4. The revision must match and the
        /// bank must be idle.
        /// </summary>
        void AcceptMarket(int tile,uint revision)
        {
            if(!NetworkServer.active||Phase!=ArcadePhase.Browser||!Body.inventory||!Body.master)return;
            var market=ArcadeMarket.For(this);if(revision!=market.Revision)return;
            bool buying=tile<=-1000&&tile>-1020;
            bool selling=tile<=-1100&&tile>-1105;
            if(!buying&&!selling)return;
            int slot=buying?-1000-tile:-1100-tile;
            var listings=buying?market.Buying:market.Selling;
            if(slot<0||slot>=listings.Length)return;
            var listing=listings[slot];var item=(ItemIndex)listing.Item;
            if(!ItemCatalog.GetItemDef(item))return;
            int quantity=Body.inventory.GetItemCountPermanent(item);
            var bank=ArcadeBank.For(this);if(bank.Pending!=null)return;
            // TryTrade decides from current debit and held quantity and returns the new debit.
            if(!listing.TryTrade(buying,bank.Debit,quantity,out uint debit))return;
            bank.Debit=debit;bank.Revision++;
            // A MarketBuying trade takes one item from the inventory; a MarketSelling trade gives
            // one.
            if(buying)Body.inventory.RemoveItemPermanent(item,1);else Body.inventory.GiveItemPermanent(item,1);
            RefreshBank();RefreshMarket();SetDirtyBit(1);
        }
        void WriteMarket(NetworkWriter writer)
        {
            writer.Write(MarketRevision);writer.Write(MarketChestPrice);WriteRows();
            void WriteRows()
            {
                // Each list is prefixed by a byte count, and each row is written as item, rarity,
                // price, completed.
                void Rows(MarketListing[] rows){writer.Write((byte)rows.Length);foreach(var row in rows){writer.Write(row.Item);writer.Write((byte)row.Rarity);writer.Write(row.Price);writer.Write(row.Completed);}}
                Rows(MarketBuying);Rows(MarketSelling);
            }
        }
        void ReadMarket(NetworkReader reader)
        {
            MarketRevision=reader.ReadUInt32();MarketChestPrice=reader.ReadUInt32();MarketBuying=ReadRows();MarketSelling=ReadRows();
            // Reads rows in the same order WriteRows writes them.
            MarketListing[] ReadRows(){var rows=new MarketListing[reader.ReadByte()];for(int i=0;i<rows.Length;i++)rows[i]=new MarketListing(reader.ReadInt32(),(MarketRarity)reader.ReadByte(),reader.ReadUInt32(),reader.ReadBoolean());return rows;}
        }
        readonly WalkerJump walkerJump=new WalkerJump();
        internal string OfferContext = "";
        internal uint MarketRevision;
        internal uint MarketChestPrice;
        internal MarketListing[] MarketBuying=Array.Empty<MarketListing>();internal MarketListing[] MarketSelling=Array.Empty<MarketListing>();
        /// <summary>
        /// Always writes full state and returns true, whatever the dirty bits say. The order must
        /// match OnDeserialize field for field; boards not yet created send defaults.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initialState)
        {
            // Authored-round state goes first, followed by the actions, bank and market block.
            writer.Write(CustomRound?.Mask??0ul);writer.Write(CustomRound?.X??0f);writer.Write(CustomRound?.Y??0f);WriteActions(writer);
            writer.Write(FastForward);writer.Write(IsProgress);
            writer.Write((StartMenu?.Open) ?? false);
            writer.Write((StartMenu?.Chosen) ?? -1);
            writer.Write((Paint?.Bucket) ?? false);
            writer.Write((Paint?.Selected) ?? -1);
            writer.Write((Paint?.Fill) ?? -1);
            writer.Write((Pinball?.X) ?? 0.5f);
            writer.Write((Pinball?.Y) ?? 0.86f);
            writer.Write((Pinball?.Outcome) ?? 0);
            writer.Write((Pinball?.Left) ?? 0f);
            writer.Write((Pinball?.Right) ?? 0f);
            writer.Write((byte)Phase);
            writer.Write(Round);
            writer.Write(targetId);
            // Shop state is sent so clients can show prices and keep ShopRevision for
            // corrupted-shop clicks.
            writer.Write(IsShop);writer.Write(ShopKeeper);writer.Write(ShopRevision);
            writer.Write(ShopCost);writer.Write(PaperClips);writer.Write(HiddenCount);writer.Write(HideCapacity);
            writer.Write(DamageBlocked);
            writer.Write(IsAlly);
            writer.Write(GiftMenu);
            writer.Write(Money);writer.Write(LunarCoins);writer.Write(VoidCoins);
            writer.Write((ushort)OfferLabels.Length);
            for (int i = 0; i < OfferLabels.Length; i++) { writer.Write(OfferLabels[i]);writer.Write(OfferEnabled[i]); }
            // Falling is always allocated, so its fields are written without null checks.
            writer.Write(Falling.Column);writer.Write(Falling.Rotation);writer.Write(Falling.Row);
            writer.Write(Ski?.Lane ?? 1);writer.Write(Ski?.Passed ?? 0);
            writer.Write(Rodent?.X ?? 0);
            writer.Write(Rodent?.Y ?? 0);
            writer.Write(Rodent?.BoxX ?? 0);
            writer.Write(Rodent?.BoxY ?? 0);
            writer.Write(Chips?.X ?? 0);
            writer.Write(Chips?.Y ?? 0);writer.Write(Chips?.Facing ?? 2);writer.Write(Chips?.HasKey ?? false);writer.Write(Chips?.DoorOpen ?? false);
            writer.Write(Golf?.TopCard ?? 0);writer.Write(Golf?.Mask ?? 0);writer.Write(Golf?.Cleared ?? 0);
            writer.Write((byte)Kind);
            writer.Write(GameSeed);
            writer.Write(IsInteraction);
            writer.Write(CanInteract);
            writer.Write(OfferContext);
            writer.Write(MaxIntegrity);
            writer.Write(GameResolved);
            writer.Write(GameSpeed);
            writer.Write(ResultAge);writer.Write(ResolvedElapsed);writer.Write(CommittedChoice);writer.Write(ClippyNotice);writer.Write(NoticeId);writer.Write(NoticeGame);writer.Write(FiledGame);
            writer.Write(Integrity);
            writer.Write(Selected);
            writer.Write(Remaining);
            writer.Write(Duration);
            writer.Write(Won);
            writer.Write(Exploring);
            writer.Write(transform.position);
            writer.Write(Focus);
            writer.Write(TargetName);
            // Match tiles go out as one byte each.
            for (int i = 0; i < Tiles.Length; i++) writer.Write((byte)Tiles[i]);
            return true;
        }
        /// <summary>
        /// The previous round, seed and kind are remembered so a board rebuild happens only when
        /// one of them changed.
        /// </summary>
        public override void OnDeserialize(NetworkReader reader, bool initialState)
        {
            var previousRound = Round;var previousSeed=GameSeed;var previousKind=Kind;
            // Board values are read into locals first, because CreateBoard may replace the boards
            // before they are applied.
            ulong mask=reader.ReadUInt64();float customX=reader.ReadSingle();float customY=reader.ReadSingle();
            ReadActions(reader);
            FastForward = reader.ReadBoolean();
            this.IsProgress=reader.ReadBoolean();
            bool startMenuOpen = reader.ReadBoolean();
            int startMenuChoice = reader.ReadInt32();
            bool paintBucket = reader.ReadBoolean();
            int selectedCell = reader.ReadInt32();
            int fillCell = reader.ReadInt32();
            float pinballX = reader.ReadSingle();
            float pinballY = reader.ReadSingle();
            int pinballOutcome = reader.ReadInt32();
            float pinballLeft = reader.ReadSingle();
            float pinballRight = reader.ReadSingle();
            Phase = (ArcadePhase)reader.ReadByte();
            Round = reader.ReadUInt32();
            targetId = reader.ReadNetworkId();
            IsShop = reader.ReadBoolean();ShopKeeper=reader.ReadInt32();
            ShopRevision=reader.ReadUInt32();ShopCost=reader.ReadUInt32();PaperClips=reader.ReadInt32();HiddenCount=reader.ReadInt32();HideCapacity=reader.ReadInt32();
            DamageBlocked = reader.ReadBoolean();
            IsAlly=reader.ReadBoolean();
            GiftMenu=reader.ReadBoolean();
            Money=reader.ReadUInt32();LunarCoins=reader.ReadUInt32();VoidCoins=reader.ReadUInt32();
            int count=reader.ReadUInt16();
            OfferLabels=new string[count];OfferEnabled=new bool[count];
            for (int i = 0; i < count; i++) { OfferLabels[i] = reader.ReadString(); OfferEnabled[i] = reader.ReadBoolean(); }
            int fallColumn = reader.ReadInt32();
            int fallRotation = reader.ReadInt32();
            int fallRow = reader.ReadInt32();
            int skiLane = reader.ReadInt32();
            int skiPassed=reader.ReadInt32();
            int rodentX = reader.ReadInt32();
            int rodentY = reader.ReadInt32();
            int boxX = reader.ReadInt32();
            int boxY = reader.ReadInt32();
            int chipsX=reader.ReadInt32();int chipsY=reader.ReadInt32();int chipsFacing=reader.ReadInt32();
            bool chipsHasKey=reader.ReadBoolean();bool chipsDoorOpen=reader.ReadBoolean();
            int golfCard=reader.ReadInt32();
            int golfMask=reader.ReadInt32();int golfCleared=reader.ReadInt32();
            Kind = (MicrogameKind)reader.ReadByte();
            GameSeed = reader.ReadInt32();
            IsInteraction = reader.ReadBoolean();
            CanInteract = reader.ReadBoolean();
            OfferContext = reader.ReadString();
            // Clients rebuild boards on the first update or when round, seed or kind changes;
            // otherwise the received values overwrite the existing boards.
            if (initialState || previousRound != Round || previousSeed != GameSeed || previousKind != Kind) CreateBoard();
            if(CustomRound!=null){CustomRound.Mask=mask;CustomRound.X=customX;CustomRound.Y=customY;}
            if (StartMenu != null) { StartMenu.Open = startMenuOpen; StartMenu.Chosen = startMenuChoice; }
            if (Paint != null) { Paint.Bucket = paintBucket; Paint.Selected = selectedCell; Paint.Fill = fillCell; }
            if (Pinball != null) { Pinball.X = pinballX; Pinball.Y = pinballY; Pinball.Outcome = pinballOutcome; Pinball.Left = pinballLeft; Pinball.Right = pinballRight; }
            if (Chips != null) { Chips.X = chipsX;Chips.Y = chipsY;Chips.Facing = chipsFacing;Chips.HasKey = chipsHasKey;Chips.DoorOpen = chipsDoorOpen; }
            // Golf.Top isn't sent; it is derived here from the received card through
            // GolfBoard.Rank.
            if (Golf != null) { Golf.TopCard = golfCard;Golf.Top = GolfBoard.Rank(golfCard);Golf.Mask = golfMask;Golf.Cleared = golfCleared; }
            Falling.Column = fallColumn;
            Falling.Rotation = fallRotation;
            Falling.Row = fallRow;
            if (Ski != null) { Ski.Lane = skiLane;Ski.Passed=skiPassed; }
            if (Rodent != null) { Rodent.X = rodentX; Rodent.Y = rodentY; Rodent.BoxX = boxX; Rodent.BoxY = boxY; }
            MaxIntegrity = reader.ReadInt32();
            GameResolved=reader.ReadBoolean();
            GameSpeed = reader.ReadSingle();
            ResultAge = reader.ReadSingle();
            ResolvedElapsed=reader.ReadSingle();
            CommittedChoice=reader.ReadInt32();
            ClippyNotice=reader.ReadBoolean();NoticeId=reader.ReadUInt32();NoticeGame=reader.ReadInt32();FiledGame=reader.ReadInt32();
            Integrity = reader.ReadInt32();
            Selected=reader.ReadInt32();
            Remaining=reader.ReadSingle();
            Duration=reader.ReadSingle();
            Won=reader.ReadBoolean();
            Exploring=reader.ReadBoolean();
            var position=reader.ReadVector3();
            // The position goes through the kinematic motor when there is one, as MoveWorld does
            // on the server.
            if(motor)motor.SetPosition(position,true);else transform.position=position;
            Focus=reader.ReadVector3();
            TargetName=reader.ReadString();
            // Reads the same number of tile bytes OnSerialize wrote, set by the Tiles array
            // length.
            for (int i = 0; i < Tiles.Length; i++) Tiles[i] = reader.ReadByte();
        }
    }
}
