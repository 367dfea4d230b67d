/*
 * Drives the booted host through its text commands (click, move, scroll, wait, key) and through
 * reflection, and checks the arcade's browser pages, e-shop keepers, bank, market and drone store.
 * Most tests start from Menu, which resets the shared world to a new run standing at the action
 * menu. Narrow and Shop rewrite shared state, the filed kinds and the private encounter schedule,
 * so that a known microgame or keeper comes up; Narrow's returned action undoes the filing in a
 * finally block. The bank pricing test and the bank store test call BankRules and a BankStore in a
 * temporary directory directly; the store test never touches the host.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using EntertainmentPack;
using RoR2;
using Xunit;
using BT = EntertainmentPack.BankTransfer;

public class BrowserJobTests
{
    static Host.Game G => HostWorld.Game;
    /// <summary>
    /// Reads and writes the master's money field directly, so a test can start from a known wallet
    /// such as 1000.
    /// </summary>
    static uint Money { get => G.Master.money; set => G.Master.money = value; }
    static int Count(ItemIndex item) => G.Master.inventory.GetItemCountPermanent(item);
    /// <summary>
    /// The authored pack's kind; a later test checks that its title is "Sample Click".
    /// </summary>
    const MicrogameKind Authored = (MicrogameKind)128;
    /// <summary>
    /// HostWorld.Fresh clears progress, bank, items and non-player masters, then rebuilds the run
    /// and stage, so earlier tests don't leak in.
    /// </summary>
    static ArcadeActor Menu() => HostWorld.Fresh();
    // The address the browser's address bar shows.
    static void At(string site) => Assert.Equal("http://" + site, ((BrowserHistory)typeof(ArcadeView).GetField("browser", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Address);
    // BROWSE, then a home-page link by its row (0 ebayzaar, 1 bank, 2 drones); clicks keep off Clippy's corner.
    static void Browse(int link) { G.Run("click 635 490"); Assert.Equal(ArcadePhase.Browser, G.Actor.Phase); G.Run($"click 300 {303 + 31 * link}"); }
    /// <summary>
    /// Clicks 172 418 while the page is scrolled by 5, then scrolls by -5 so later clicks land on
    /// the unscrolled layout.
    /// </summary>
    static void Confirm() { G.Run("move 480 300"); G.Run("scroll 5"); G.Run("click 172 418"); G.Run("scroll -5"); }
    /// <summary>
    /// Polls for at most 600 steps of 0.1 s, so 60 s of game time, and returns silently on a
    /// timeout; callers assert afterwards.
    /// </summary>
    static void Until(Func<bool> done) { for (int i = 0; i < 600 && !done(); i++) G.Run("wait 0.1"); }
    /// <summary>
    /// The 3.1 s wait covers the pan and prompt before play starts.
    /// </summary>
    static void Attack() { G.Run("click 315 386"); G.Run("wait 3.1"); Assert.Equal(ArcadePhase.Playing, G.Actor.Phase); }
    // Wins the two kinds Narrow leaves: the authored click game and the Start menu.
    static void Win(ArcadeActor a) { if (a.Kind == Authored) G.Run("click 480 295"); else { G.Run("click 178 462"); G.Run($"click 230 {312 + 16.33 * a.StartMenu.Target:0}"); } }

    // Clippy's filing hides every built-in kind but the Start menu; the returned action puts clips and hidden kinds back (+ authored).
    static Action Narrow()
    {
        // Saves the hidden kinds and the clip count so the restore action can put them back.
        var state = ArcadeProgress.State(G.Actor); var inv = G.Master.inventory; var clip = Plugin.PaperClip.itemIndex;
        var before = state.HiddenGames.ToList(); int clips = Count(clip);
        // Tops the paper clips up to 12 (holding 3 gives 9 more) and sets the state's count to
        // match, so that filing every other kind has room.
        inv.GiveItemPermanent(clip, 12 - clips); state.SetPaperClips(12);
        // Files every active kind except the Start menu and the authored one, so only those two
        // can be dealt.
        foreach (var kind in Microgames.Active.Where(k => k != MicrogameKind.StartMenu && k != Authored)) state.File((int)kind);
        return () =>
        {
            inv.RemoveItemPermanent(clip, Count(clip)); state.SetPaperClips(0); state.File((int)Authored);
            inv.GiveItemPermanent(clip, clips); state.SetPaperClips(clips); before.ForEach(k => state.File(k));
        };
    }

    // Five attack wins, the keeper rolled from a schedule seed that fits, E-SHOP, the offer.
    static void Shop(ArcadeActor a, int keeper, Func<Random, bool> more = null)
    {
        // Marks attack wins directly, without playing, until the shop is ready.
        var wins = ArcadeProgress.Attacks(a); while (!wins.ShopReady) wins.Succeed();
        // Gives the menu time to refresh its offer labels.
        G.Run("wait 0.6");
        Assert.Equal(("E-SHOP\n5 / 5", true), (a.OfferLabels[3], a.OfferEnabled[3]));
        // Swaps the private schedule for one whose seed is the first in 0..2^20 where the seed's
        // first NextDouble picks the wanted keeper and the optional check on the following draws
        // passes; First throws if no seed fits.
        typeof(ArcadeProgress).GetField("schedule", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(G.Master.GetComponent<ArcadeProgress>(),
            new EncounterSchedule(CycleArea.Stage, Enumerable.Range(0, 1 << 20).First(s => { var r = new Random(s); return ShopRules.Keeper(r.NextDouble()) == keeper && (more?.Invoke(r) ?? true); })));
        // Clicking E-SHOP spends the five wins, so the count returns to 0.
        G.Run("click 635 438");
        Assert.Equal(0, wins.Successes);
        G.Run("wait 1.9");
        Assert.Equal((ArcadePhase.Offer, keeper), (a.Phase, a.ShopKeeper));
    }

    /// <summary>
    /// Starting from maximum m, two Clippy buys take it to m-2, Bonzi's +1 makes it m-1, the
    /// corrupted keeper trades one integrity for money and then sells a maximum point, and Bonzi
    /// heals to m.
    /// </summary>
    [Fact]
    public void EShopKeepersTradeIntegrityAndPaperClipsAndShoppingResetsTheWins()
    {
        var a = Menu(); var clip = Plugin.PaperClip.itemIndex; int m = a.MaxIntegrity, clips = Count(clip);
        // The test takes the maximum down by two, so it needs at least 3.
        Assert.True(m >= 3);
        // Buy's expected values, including any expression using Money, are evaluated before the
        // click, so "Money - cost" means the wallet before the purchase minus the cost.
        void Buy(int y, int max, int integrity, uint money) { G.Run("click 587 " + y); Assert.Equal((max, integrity, money), (a.MaxIntegrity, a.Integrity, Money)); }
        // Clippy twice (a maximum point for a paper clip each), Bonzi's +1 total, the corrupted keeper's money for an integrity
        // point and (restocked at +1) a maximum point for money, Bonzi's heal.
        for (int i = 1; i <= 2; i++) { Shop(a, ShopRules.Clippy); Buy(446, m - i, m - i, Money); G.Run("wait 2"); }
        // Each Clippy trade hands out one paper clip.
        Assert.Equal(clips + 2, Count(clip));
        Shop(a, ShopRules.Bonzi); Buy(446, m - 1, m - 1, Money - a.ShopUpgradeCost); G.Run("wait 2");
        Shop(a, ShopRules.Corrupted, r => r.Next(3) + r.NextDouble() + r.NextDouble() >= 0 && r.Next(3) == 0);
        // Row 446 trades one integrity point for ShopPayout; row 396 then buys back a maximum
        // point for ShopUpgradeCost.
        Buy(446, m - 1, m - 2, Money + a.ShopPayout); Buy(396, m, m - 1, Money - a.ShopUpgradeCost);
        // Row 504 leaves the offer, as it does after Bonzi in the audio test.
        G.Run("click 587 504"); G.Run("wait 2");
        // Bonzi's row 396 restores integrity to m for ShopCost.
        Shop(a, ShopRules.Bonzi); Buy(396, m, m, Money - a.ShopCost);
    }

    [Fact]
    public void ResultsClippyAndBonziArePlayedThroughTheAudioDevice()
    {
        // The device stand-in writes each played sound to WINMM_OUT_DIR; the log names what was played.
        var a = Menu(); var restore = Narrow(); var console = Console.Out; var log = new StringWriter(); var line = BonziLines.At(0);
        // Each sound played through the device appears as a new sound-*.wav under
        // persistentDataPath/sounds, so counting files counts plays.
        string[] Played() => Directory.GetFiles(Path.Combine(UnityEngine.Application.persistentDataPath, "sounds"), "sound-*.wav");
        int before = Played().Length;
        // The host's log goes to the console; capturing it lets the final loop check which sounds
        // were named. The finally block puts the old writer back.
        Console.SetOut(log);
        try
        {
            Attack(); Win(a); Until(() => a.Phase != ArcadePhase.Playing);
            // A win plays one sound.
            Assert.Equal((ArcadePhase.Won, before + 1), (a.Phase, Played().Length));
            Until(() => a.Phase == ArcadePhase.Menu); Attack(); Until(() => a.Phase != ArcadePhase.Playing);
            // A loss plays two more, matching the "feedback Failure" and "feedback ClippySummon"
            // entries, and raises the Clippy notice.
            Assert.Equal((ArcadePhase.Lost, true, before + 3), (a.Phase, a.ClippyNotice, Played().Length));
            Until(() => a.Phase == ArcadePhase.Menu);
            Shop(a, ShopRules.Bonzi);
            // Finds the Bonzi line whose text matches the voice's current message; Single throws
            // unless exactly one line matches.
            line = Enumerable.Range(0, BonziLines.Count).Select(BonziLines.At).Single(l => l.Text == UnityEngine.Object.FindObjectOfType<BonziVoice>().Message);
            Assert.Equal(before + 4, Played().Length);
            G.Run("click 587 504");
        }
        finally { Console.SetOut(console); restore(); }
        foreach (var sound in new[] { "feedback Success", "feedback Failure", "feedback ClippySummon", "waveOut: " + line.Resource }) Assert.Contains(sound, log.ToString());
    }

    [Fact]
    public void BrowserMovesBetweenPagesAndCloses()
    {
        // Row 0 of the home page is ebayzaar.
        Menu(); Browse(0); At("ebayzaar.micro");
        // Back, forward, home, favorites > field guide.
        foreach (var (click, address) in new[] { ("57 119", "home.micro"), ("134 119", "ebayzaar.micro"), ("292 119", "home.micro"), ("374 119", "home.micro"), ("180 285", "guide.micro") })
        { G.Run("click " + click); At(address); }
        // 924 81 closes the browser and returns to the action menu.
        G.Run("click 924 81"); Assert.Equal(ArcadePhase.Menu, G.Actor.Phase);
    }

    [Fact]
    public void EbayzaarSellsForDebitAndBuysWithDebit()
    {
        var a = Menu();
        // Moves 100,000 from the wallet (Fresh sets 1,000,000) into debit, since the market pays
        // and charges only debit.
        Browse(0); ArcadeNetwork.Finance(a, (byte)BT.WalletToDebit, 100_000);
        // BUY AN ITEM (sellers' listings): the first one; SELL YOUR ITEMS (buyers): the first one, with the item at hand.
        G.Run("click 678 274"); At("ebayzaar.micro/selling");
        // Records the first listing, its item count and the debit before buying.
        var sold = a.MarketSelling[0]; var item = (ItemIndex)sold.Item; int have = Count(item); uint debit = a.Debit;
        // Tile -1100 buys the first seller's listing; the item count rises by one and its price
        // leaves debit.
        ArcadeNetwork.Send(a, -1100);
        Assert.Equal((have + 1, debit - sold.Price), (Count(item), a.Debit));
        G.Run("click 492 274"); At("ebayzaar.micro/buying");
        // Gives one of the first buyer's wanted item so there is something to sell.
        var wanted = a.MarketBuying[0]; item = (ItemIndex)wanted.Item; G.Master.inventory.GiveItemPermanent(item, 1); have = Count(item); debit = a.Debit;
        // Tile -1000 sells to the first buyer; one item goes and the price is credited to debit.
        ArcadeNetwork.Send(a, -1000);
        Assert.Equal((have - 1, debit + wanted.Price), (Count(item), a.Debit));
    }

    [Fact]
    public void BankMovesWalletAndDebitAtOnceAndKeepsOffshoreForALaterRun()
    {
        // Starts the wallet at 1000 so each transfer's effect on it is exact.
        var a = Menu(); Money = 1000;
        Browse(1); At("bankofaurelionite.micro"); Assert.True(a.OffshoreReady);
        // The expected off-shore cost of one unit at the current balance, for example 100 at a
        // balance of 0.
        uint debit = a.Debit, offshore = a.Offshore, cost = (uint)BankRules.Quote(offshore, 1);
        G.Run("click 591 313"); G.Run("click 256 362"); Confirm(); // 100, WALLET > DEBIT
        Assert.Equal((900u, debit + 100), (Money, a.Debit));
        G.Run("click 516 313"); G.Run("click 700 402"); Confirm(); // 1, WALLET > OFF-SHORE
        // Moving one unit off-shore takes its quoted cost from the 900 left after the first
        // transfer.
        Assert.Equal((900 - cost, offshore + 1, "TRANSFER COMPLETE"), (Money, a.Offshore, a.BankStatus));
        string data = UnityEngine.Application.persistentDataPath;
        // The off-shore balance is persisted as the third line of the single account file.
        Assert.Equal($"{offshore + 1}", File.ReadAllLines(Directory.GetFiles(Path.Combine(data, "MicroGamer", "Bank"), "*.account").Single())[2]);
        // A later run of the host on the same data loads the off-shore balance again.
        using var later = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Host.Game).Assembly.Location}\" --data \"{data}\"") { RedirectStandardInput = true, RedirectStandardOutput = true });
        // A second host process waits 3.2 s for its stage, prints status and quits; closing stdin
        // ends its input.
        later.StandardInput.Write("wait 3.2\nstatus\nquit\n"); later.StandardInput.Close();
        Assert.Contains($"off-shore {offshore + 1}  bank", later.StandardOutput.ReadToEnd());
        later.WaitForExit();
    }

    [Fact]
    public void DronesRUsChargesDebitAndSpawnsAnAlliedDrone()
    {
        var a = Menu();
        Browse(2); ArcadeNetwork.Finance(a, (byte)BT.WalletToDebit, 100_000); At("drones-r-us.micro");
        // Name of the body prefab of the first stocked drone, used to recognise spawned instances.
        string body = DroneStore.Products[a.DroneStock[0]].Master.GetComponent<CharacterMaster>().bodyPrefab.name;
        // StartsWith matches spawned copies whose names carry a suffix such as Unity's "(Clone)";
        // only bodies on the player's team count.
        int Drones() => CharacterBody.readOnlyInstancesList.Count(b => b.name.StartsWith(body) && b.teamComponent.teamIndex == a.Body.teamComponent.teamIndex);
        uint debit = a.Debit, price = a.DronePrices[0]; int drones = Drones();
        // Buys the first drone.
        G.Run("click 403 403");
        Assert.Equal((debit - price, drones + 1, "DRONE DELIVERED"), (a.Debit, Drones(), a.BankStatus));
    }

    [Fact]
    public void AuthoredPackPageIsLinkedFromHomeAndItsMicrogameIsDealtAndWon()
    {
        var a = Menu();
        // BROWSE, then scrolls the home page and clicks the authored pack's link.
        G.Run("click 635 490"); G.Run("move 480 300"); G.Run("scroll 5"); G.Run("click 250 460");
        At("sample.micro");
        // The pack page links back home.
        G.Run("click 250 175"); At("home.micro");
        G.Run("click 924 81");
        // With only the Start menu and the authored game left, the authored one is dealt within
        // two attacks.
        var restore = Narrow();
        try
        {
            Attack();
            // If the Start menu came first, it is won and a second attack follows, which the
            // assertion expects to deal the authored kind.
            if (a.Kind != Authored) { Win(a); Until(() => a.Phase == ArcadePhase.Menu); Attack(); }
            Assert.Equal((Authored, "Sample Click"), (a.Kind, Microgames.Title(a.Kind)));
            var target = a.Target.healthComponent; int fights = a.StageFights;
            Win(a); Until(() => a.Phase != ArcadePhase.Playing);
            // Winning kills the target and counts one more stage fight.
            Assert.Equal((ArcadePhase.Won, false, fights + 1), (a.Phase, target.alive, a.StageFights));
        }
        finally { restore(); }
    }

    [Fact]
    public void BankRulesPriceOffshoreByTheHundredAndRefuseWhatCannotBePaidOrHeld()
    {
        // The rate grows tenfold per full hundred held: 0 and 99 give 100, 100 gives 110, and 250
        // gives 121.
        Assert.Equal(new ulong[] { 100, 100, 110, 121, 1UL << 32 }, new uint[] { 0, 99, 100, 250, uint.MaxValue }.Select(BankRules.Rate));
        // Each unit is priced at the rate of the balance before it: (0,101) costs 100×100 + 110 =
        // 10110, and (90,20) costs 10×100 + 10×110 = 2100. A result past ulong's range reads as
        // ulong.MaxValue.
        Assert.Equal(new ulong[] { 2100, 10000, 10110, ulong.MaxValue, ulong.MaxValue }, new (uint, uint)[] { (90, 20), (0, 100), (0, 101), (uint.MaxValue, 1), (0, 1_000_000) }.Select(q => BankRules.Quote(q.Item1, q.Item2)));
        // Fields run Wallet, Debit, Offshore, as the assertion after the next transfer shows.
        var b = new BankBalances(250, 2100, 90); var full = new BankBalances(10, uint.MaxValue - 5, 0);
        // Debit pays Quote(90,20) = 2100, so debit falls to 0 and off-shore rises to 110.
        Assert.True(BankRules.Transfer(b, BT.DebitToOffshore, 20, out var next));
        Assert.Equal((250u, 0u, 110u), (next.Wallet, next.Debit, next.Offshore));
        // Refused cases: zero, 251 > 250 wallet, 91 > 90 off-shore, three units costing 300 > 250,
        // an unknown direction, and a debit that would pass uint.MaxValue. A refusal returns the
        // input unchanged.
        foreach (var (from, way, amount) in new (BankBalances, BT, uint)[] { (b, BT.WalletToDebit, 0), (b, BT.WalletToDebit, 251), (b, BT.OffshoreToDebit, 91), (b, BT.WalletToOffshore, 3), (b, (BT)9, 1), (full, BT.WalletToDebit, 6) })
        { Assert.False(BankRules.Transfer(from, way, amount, out next)); Assert.Equal(from, next); }
        // Two units cost 200 ≤ 250 while three cost 300, so the maximum is 2; off-shore to debit
        // is capped by the 90 held; full debit has room for 5.
        Assert.Equal((2u, 90u, 5u), (BankRules.Maximum(b, BT.WalletToOffshore), BankRules.Maximum(b, BT.OffshoreToDebit), BankRules.Maximum(full, BT.WalletToDebit)));
    }

    [Fact]
    public void BankStoreAppliesEachWriteOnceAndRefusesStaleTamperedOrForeignAccounts()
    {
        string dir = Directory.CreateTempSubdirectory("bank-").FullName, t1 = Guid.NewGuid().ToString("N"), t2 = Guid.NewGuid().ToString("N");
        var store = new BankStore(dir);
        try
        {
            // An owner with no file loads as a zero balance, an empty id and generation 0.
            Assert.Equal(new BankSave(0, "", 0), store.LoadRecord("a"));
            // Repeating the same write with the same id succeeds again, so a retried save is
            // harmless.
            Assert.True(store.Apply("a", 0, 50, t1, 0)); Assert.True(store.Apply("a", 0, 50, t1, 0));
            // A retry with another result, a stale balance or generation, a bad id or the last generation writes nothing.
            foreach (var (expected, balance, id, generation) in new (uint, uint, string, ulong)[] { (0, 60, t1, 0), (0, 70, t2, 1), (50, 70, t2, 0), (50, 70, "x", 1), (50, 70, t2, ulong.MaxValue) })
                Assert.False(store.Apply("a", expected, balance, id, generation));
            // A write at generation 1 stores generation 2.
            Assert.True(store.Apply("a", 50, 70, t2, 1)); Assert.Equal(new BankSave(70, t2, 2), store.LoadRecord("a"));
            Assert.Throws<InvalidDataException>(() => store.Load(""));
            // An edited balance, or a file copied over another owner's, is refused and left as it is.
            string file = Directory.GetFiles(dir, "*.account").Single(); store.Save("b", 5);
            // Overwrites owner b's account file with a's.
            File.Copy(file, Directory.GetFiles(dir, "*.account").Single(f => f != file), true);
            var lines = File.ReadAllLines(file); lines[2] = "99"; File.WriteAllLines(file, lines);
            // Both the edited file and the foreign copy throw on the next write.
            foreach (var owner in new[] { "a", "b" }) Assert.Throws<InvalidDataException>(() => store.Apply(owner, 70, 80, Guid.NewGuid().ToString("N"), 2));
            Assert.Equal(lines, File.ReadAllLines(file));
        }
        finally { Directory.Delete(dir, true); }
    }

    [Fact]
    public void LiveBankHoldsTransfersWhileASaveIsPendingAndRefundsAStaleSave()
    {
        var a = Menu(); Money = 1000; Browse(1); var bank = ArcadeBank.For(a); uint off = a.Offshore, cost = (uint)BankRules.Quote(off, 1);
        // Another run saved since, so this run's save will be refused.
        var store = new BankStore(Path.Combine(UnityEngine.Application.persistentDataPath, "MicroGamer", "Bank")); string owner = "profile:" + G.User.userProfile.fileName;
        // Pushes the stored generation 5 ahead so this run's pending save is stale.
        store.Save(owner, off, "", store.LoadRecord(owner).Generation + 5);
        Assert.True(bank.Transfer(a, BT.WalletToOffshore, 1));
        // While the off-shore save is pending, a further transfer is refused.
        Assert.False(bank.Transfer(a, BT.WalletToDebit, 1)); a.AcceptFinance(a.Round, a.FinanceRevision, 0, 5);
        a.AcceptBankSync(new FinanceMessage { Operation = 202, Transaction = "another" });
        Assert.Equal((1000 - cost, off, true), (Money, a.Offshore, a.BankPending));
        // The save is refused: the cost comes back and off-shore closes until the next load.
        G.Run("wait 0.1");
        Assert.Equal((1000u, off, false, false, "OFF-SHORE SAVE FAILED; TRANSFER CANCELLED"), (Money, a.Offshore, a.BankPending, a.OffshoreReady, a.BankStatus));
        ArcadeNetwork.Finance(a, (byte)BT.WalletToOffshore, 1);
        Assert.Equal((1000u, "OFF-SHORE SAVE UNAVAILABLE"), (Money, a.BankStatus));
        // With Initialized cleared, waiting 2.6 s brings OffshoreReady back.
        bank.Initialized = false; G.Run("wait 2.6"); Assert.True(a.OffshoreReady);
    }

    [Fact]
    public void MarketDronesAndShopsRefuseStaleUnaffordableOrUnearnedRequests()
    {
        var a = Menu(); var wins = ArcadeProgress.Attacks(a); var inv = G.Master.inventory;
        // Four wins, one short of the five the shop needs.
        wins.Visit(); for (int i = 0; i < 4; i++) wins.Succeed();
        // The -103 request with four wins changes nothing: still at the menu, wins unchanged,
        // E-SHOP disabled.
        G.Run("wait 0.6"); ArcadeNetwork.Send(a, -103); Assert.Equal((ArcadePhase.Menu, 4, false), (a.Phase, wins.Successes, a.OfferEnabled[3]));
        // Empties debit into the wallet so every debit-funded request meets zero funds.
        Browse(0); ArcadeNetwork.Finance(a, (byte)BT.DebitToWallet, a.Debit);
        // Selling what is not owned, selling against an old market, a drone without the debit; then a listing sells only once.
        var buyer = a.MarketBuying[0]; var item = (ItemIndex)buyer.Item; inv.RemoveItemPermanent(item, Count(item)); ArcadeNetwork.Send(a, -1000);
        // Both this click against an older market revision and the drone request without funds
        // leave debit at 0 and the two items in place.
        inv.GiveItemPermanent(item, 2); a.AcceptClick(a.Round, -1000, marketRevision: a.MarketRevision - 1); ArcadeNetwork.Finance(a, 10, 0);
        Assert.Equal((0u, 2, "INSUFFICIENT DEBIT FUNDS"), (a.Debit, Count(item), a.BankStatus));
        // Two sells to the same buyer: only the first goes through, so debit holds one price and
        // one item remains.
        ArcadeNetwork.Send(a, -1000); ArcadeNetwork.Send(a, -1000);
        Assert.Equal((buyer.Price, 1), (a.Debit, Count(item)));
        // A corrupted deal clicked against the old stock is ignored.
        G.Run("click 924 81"); Shop(a, ShopRules.Corrupted);
        uint money = Money; int integrity = a.Integrity;
        // A click carrying the previous shop revision leaves money and integrity untouched.
        a.AcceptClick(a.Round, -101, shopRevision: a.ShopRevision - 1);
        Assert.Equal((money, integrity), (Money, a.Integrity));
    }
}
