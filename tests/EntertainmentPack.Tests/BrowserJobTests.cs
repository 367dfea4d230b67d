using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using EntertainmentPack;
using RoR2;
using Xunit;

public class BrowserJobTests
{
    static Host.Game G => HostWorld.Game;
    const MicrogameKind Authored = (MicrogameKind)128;
    static ArcadeActor Menu() { G.Run("stage"); G.Run("wait 3.2"); Assert.Equal(ArcadePhase.Menu, G.Actor.Phase); G.Master.money = 1_000_000; return G.Actor; }
    static string Address => ((BrowserHistory)typeof(ArcadeView).GetField("browser", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Address;
    // BROWSE, then a home-page link by its row (0 ebayzaar, 1 bank, 2 drones); clicks keep off Clippy's corner.
    static void Browse(int link) { G.Run("click 635 490"); Assert.Equal(ArcadePhase.Browser, G.Actor.Phase); G.Run($"click 300 {303 + 31 * link}"); }
    static void Confirm() { G.Run("move 480 300"); G.Run("scroll 5"); G.Run("click 172 418"); G.Run("scroll -5"); }
    static void Until(Func<bool> done) { for (int i = 0; i < 600 && !done(); i++) G.Run("wait 0.1"); }
    static void Attack() { G.Run("click 315 386"); G.Run("wait 3.1"); Assert.Equal(ArcadePhase.Playing, G.Actor.Phase); }
    // Wins the two kinds Narrow leaves: the authored click game and the Start menu.
    static void Win(ArcadeActor a) { if (a.Kind == Authored) G.Run("click 480 295"); else { G.Run("click 178 462"); G.Run($"click 230 {312 + 16.33 * a.StartMenu.Target:0}"); } }

    /// <summary>Clippy's own filing hides every built-in kind but the Start menu; the returned action restores the
    /// clips and the hidden list (plus the authored kind).</summary>
    static Action Narrow()
    {
        var state = ArcadeProgress.State(G.Actor); var inv = G.Master.inventory; var clip = Plugin.PaperClip.itemIndex;
        var before = state.HiddenGames.ToList(); int clips = inv.GetItemCountPermanent(clip);
        if (clips < 12) inv.GiveItemPermanent(clip, 12 - clips);
        state.SetPaperClips(12);
        foreach (var kind in Microgames.Active.Where(k => k != MicrogameKind.StartMenu && k != Authored)) state.File((int)kind);
        return () =>
        {
            inv.RemoveItemPermanent(clip, inv.GetItemCountPermanent(clip)); state.SetPaperClips(0); state.File((int)Authored);
            if (clips > 0) inv.GiveItemPermanent(clip, clips);
            state.SetPaperClips(clips); before.ForEach(k => state.File(k));
        };
    }

    /// <summary>Five attack wins, the keeper rolled from a schedule seed that fits, E-SHOP, the offer.</summary>
    static void Shop(ArcadeActor a, Func<Random, bool> fits, int keeper)
    {
        var wins = ArcadeProgress.Attacks(a); while (!wins.ShopReady) wins.Succeed();
        G.Run("wait 0.6");
        Assert.Equal(("E-SHOP\n5 / 5", true), (a.OfferLabels[3], a.OfferEnabled[3]));
        typeof(ArcadeProgress).GetField("schedule", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(G.Master.GetComponent<ArcadeProgress>(),
            new EncounterSchedule(CycleArea.Stage, Enumerable.Range(0, 1 << 20).First(s => fits(new Random(s)))));
        G.Run("click 635 438");
        Assert.Equal(0, wins.Successes);
        G.Run("wait 1.9");
        Assert.Equal((ArcadePhase.Offer, keeper), (a.Phase, a.ShopKeeper));
    }

    [Fact]
    public void EShopKeepersTradeIntegrityAndPaperClipsAndShoppingResetsTheWins()
    {
        var a = Menu(); var inv = G.Master.inventory; var clip = Plugin.PaperClip.itemIndex;
        int max = a.MaxIntegrity, clips = inv.GetItemCountPermanent(clip), integrity = max - 1;
        Assert.True(max >= 3);
        Shop(a, r => ShopRules.Keeper(r.NextDouble()) == ShopRules.Clippy, ShopRules.Clippy);
        G.Run("click 587 446");
        Assert.Equal((max - 1, integrity, clips + 1, ArcadePhase.Interlude), (a.MaxIntegrity, a.Integrity, inv.GetItemCountPermanent(clip), a.Phase));
        G.Run("wait 2");
        // The corrupted keeper: money for an integrity point, then (restocked at +1) a maximum point for money.
        Shop(a, r => ShopRules.Keeper(r.NextDouble()) == ShopRules.Corrupted && r.Next(3) + r.NextDouble() + r.NextDouble() >= 0 && r.Next(3) == 0, ShopRules.Corrupted);
        uint money = G.Master.money, payout = a.ShopPayout;
        G.Run("click 587 446");
        Assert.Equal((money + payout, integrity - 1), (G.Master.money, a.Integrity));
        money = G.Master.money; uint cost = a.ShopUpgradeCost;
        G.Run("click 587 396");
        Assert.Equal((money - cost, max, integrity), (G.Master.money, a.MaxIntegrity, a.Integrity));
        G.Run("click 587 504"); G.Run("wait 2");
        Shop(a, r => ShopRules.Keeper(r.NextDouble()) == ShopRules.Bonzi, ShopRules.Bonzi);
        money = G.Master.money;
        G.Run("click 587 396");
        Assert.Equal((money - a.ShopCost, integrity + 1), (G.Master.money, a.Integrity));
    }

    [Fact]
    public void ResultsClippyAndBonziArePlayedThroughTheAudioDevice()
    {
        var a = Menu(); var restore = Narrow(); var console = Console.Out; var log = new StringWriter(); var line = BonziLines.At(0);
        string dir = Environment.GetEnvironmentVariable("WINMM_OUT_DIR");
        string[] Played() => Directory.GetFiles(dir, "sound-*.wav").OrderBy(f => f).ToArray();
        int before = Played().Length;
        Console.SetOut(log);
        try
        {
            Attack(); Win(a); Until(() => a.Phase != ArcadePhase.Playing);
            Assert.Equal((ArcadePhase.Won, before + 1), (a.Phase, Played().Length));
            Until(() => a.Phase == ArcadePhase.Menu); Attack(); Until(() => a.Phase != ArcadePhase.Playing);
            Assert.Equal((ArcadePhase.Lost, true, before + 3), (a.Phase, a.ClippyNotice, Played().Length));
            Until(() => a.Phase == ArcadePhase.Menu);
            Shop(a, r => ShopRules.Keeper(r.NextDouble()) == ShopRules.Bonzi, ShopRules.Bonzi);
            line = Enumerable.Range(0, BonziLines.Count).Select(BonziLines.At).Single(l => l.Text == UnityEngine.Object.FindObjectOfType<BonziVoice>().Message);
            Assert.Equal(before + 4, Played().Length);
            // What the device got is the line's clip at the Bonzi volume, as 16-bit samples.
            using var clip = new MemoryStream(); typeof(Plugin).Assembly.GetManifestResourceStream("EntertainmentPack.Audio." + line.Resource + ".wav").CopyTo(clip);
            var expected = WaveAudio.Decode(clip.ToArray()); var got = WaveAudio.Decode(File.ReadAllBytes(Played().Last()));
            Assert.Equal((expected.Channels, expected.Rate), (got.Channels, got.Rate));
            Assert.Equal(expected.Samples.Select(s => (short)Math.Round(Math.Clamp(s * Plugin.BonziVolume, -1f, 1f) * 32767f) / 32768f), got.Samples);
            G.Run("click 587 504");
        }
        finally { Console.SetOut(console); restore(); }
        foreach (var sound in new[] { "feedback Success", "feedback Failure", "feedback ClippySummon", "waveOut: " + line.Resource }) Assert.Contains(sound, log.ToString());
    }

    [Fact]
    public void BrowserMovesBetweenPagesAndCloses()
    {
        Menu();
        Browse(0); Assert.Equal("http://ebayzaar.micro", Address);
        G.Run("click 57 119"); Assert.Equal("http://home.micro", Address);
        G.Run("click 134 119"); Assert.Equal("http://ebayzaar.micro", Address);
        G.Run("click 292 119"); Assert.Equal("http://home.micro", Address);
        G.Run("click 374 119"); G.Run("click 180 285"); Assert.Equal("http://guide.micro", Address);
        G.Run("click 924 81"); Assert.Equal(ArcadePhase.Menu, G.Actor.Phase);
    }

    [Fact]
    public void EbayzaarSellsForDebitAndBuysWithDebit()
    {
        var a = Menu(); var inv = G.Master.inventory;
        Browse(0); ArcadeNetwork.Finance(a, (byte)BankTransfer.WalletToDebit, 100_000);
        G.Run("click 678 274"); Assert.Equal("http://ebayzaar.micro/selling", Address);
        int i = Array.FindIndex(a.MarketSelling, l => !l.Completed); var sold = a.MarketSelling[i]; var item = (ItemIndex)sold.Item;
        int have = inv.GetItemCountPermanent(item); uint debit = a.Debit;
        ArcadeNetwork.Send(a, -1100 - i);
        Assert.Equal((have + 1, debit - sold.Price), (inv.GetItemCountPermanent(item), a.Debit));
        G.Run("click 492 274"); Assert.Equal("http://ebayzaar.micro/buying", Address);
        var wanted = a.MarketBuying[0]; item = (ItemIndex)wanted.Item;
        if (inv.GetItemCountPermanent(item) == 0) inv.GiveItemPermanent(item, 1);
        have = inv.GetItemCountPermanent(item); debit = a.Debit;
        ArcadeNetwork.Send(a, -1000);
        Assert.Equal((have - 1, debit + wanted.Price), (inv.GetItemCountPermanent(item), a.Debit));
    }

    [Fact]
    public void BankMovesWalletAndDebitAtOnceAndKeepsOffshoreForALaterRun()
    {
        var a = Menu(); G.Master.money = 1000;
        Browse(1); Assert.Equal("http://bankofaurelionite.micro", Address); Assert.True(a.OffshoreReady);
        uint debit = a.Debit, offshore = a.Offshore; uint cost = (uint)BankRules.Quote(offshore, 1);
        G.Run("click 591 313"); G.Run("click 256 362"); Confirm();
        Assert.Equal((900u, debit + 100), (G.Master.money, a.Debit));
        G.Run("click 516 313"); G.Run("click 700 402"); Confirm();
        Assert.Equal((900 - cost, offshore + 1, "TRANSFER COMPLETE"), (G.Master.money, a.Offshore, a.BankStatus));
        string data = UnityEngine.Application.persistentDataPath;
        Assert.Equal((offshore + 1).ToString(), File.ReadAllLines(Directory.GetFiles(Path.Combine(data, "MicroGamer", "Bank"), "*.account").Single())[2]);
        // A later run of the host on the same data loads the off-shore balance again.
        using var later = Process.Start(new ProcessStartInfo("dotnet", $"\"{typeof(Host.Game).Assembly.Location}\" --data \"{data}\"") { RedirectStandardInput = true, RedirectStandardOutput = true });
        later.StandardInput.Write("wait 3.2\nstatus\nquit\n"); later.StandardInput.Close();
        Assert.Contains($"off-shore {offshore + 1}  bank", later.StandardOutput.ReadToEnd());
        later.WaitForExit();
    }

    [Fact]
    public void DronesRUsChargesDebitAndSpawnsAnAlliedDrone()
    {
        var a = Menu();
        Browse(2); ArcadeNetwork.Finance(a, (byte)BankTransfer.WalletToDebit, 100_000); Assert.Equal("http://drones-r-us.micro", Address);
        string body = DroneStore.Products[a.DroneStock[0]].Master.GetComponent<CharacterMaster>().bodyPrefab.name;
        int Drones() => CharacterBody.readOnlyInstancesList.Count(b => b.name.StartsWith(body) && b.teamComponent.teamIndex == a.Body.teamComponent.teamIndex);
        uint debit = a.Debit, price = a.DronePrices[0]; int drones = Drones();
        G.Run("click 403 403");
        Assert.Equal((debit - price, drones + 1, "DRONE DELIVERED"), (a.Debit, Drones(), a.BankStatus));
    }

    [Fact]
    public void AuthoredPackPageIsLinkedFromHomeAndItsMicrogameIsDealtAndWon()
    {
        var a = Menu();
        Assert.Contains(BrowserPages.Find(BrowserPages.Home).Links, l => l.Address == "http://sample.micro/");
        G.Run("click 635 490"); G.Run("move 480 300"); G.Run("scroll 5"); G.Run("click 250 460");
        Assert.Equal("http://sample.micro", Address);
        G.Run("click 250 175"); Assert.Equal("http://home.micro", Address);
        G.Run("click 924 81");
        var restore = Narrow();
        try
        {
            Attack();
            if (a.Kind != Authored) { Win(a); Until(() => a.Phase == ArcadePhase.Menu); Attack(); }
            Assert.Equal((Authored, "Sample Click"), (a.Kind, Microgames.Title(a.Kind)));
            var target = a.Target.healthComponent; int fights = a.StageFights;
            Win(a); Until(() => a.Phase != ArcadePhase.Playing);
            Assert.Equal((ArcadePhase.Won, false, fights + 1), (a.Phase, target.alive, a.StageFights));
        }
        finally { restore(); }
    }
}
