using System;
using System.Collections.Generic;
using System.Linq;
using EntertainmentPack;
using Host;
using RoR2;
using Xunit;
using static EntertainmentPack.MicrogameKind;
using U = UnityEngine;

/// <summary>
/// J4-J7: microgames dealt from the action menu of the host's game, played through the tile codes
/// ArcadeView sends (ArcadeNetwork.Send) and the keys it reads (Game.Run("key ...")).
/// </summary>
public class MicrogameJobTests
{
    static MicrogameJobTests() => _ = HostWorld.Game;
    static Game G => HostWorld.Game;
    static ArcadeActor A => G.Actor;
    static IntegrityProgress State => ArcadeProgress.State(A);
    static void Send(int tile) => ArcadeNetwork.Send(A, tile);
    static void Until(Func<bool> done, float seconds)
    {
        for (int i = 0; i < seconds * 60 && !done(); i++) G.Frames(1);
        Assert.True(done());
    }
    /// <summary>A fresh stage: a new body that reaches the main menu.</summary>
    static ArcadeActor Fresh() { G.Run("stage"); G.Run("wait 3.2"); Assert.Equal(ArcadePhase.Menu, A.Phase); return A; }
    /// <summary>ATTACK (and BOSS -100 or ENEMY -101 on the attack page) on to the game; with no enemy
    /// left, the director sends more.</summary>
    static void Attack(int? page = null)
    {
        Until(() => A.Phase == ArcadePhase.Menu && A.OfferEnabled[0], 15);
        Send(-100); if (page == null) Assert.Equal(ArcadePhase.Pan, A.Phase);
        else { Assert.Equal((ActionPage.Attack, "BOSS|ENEMY"), (A.MenuPage, string.Join("|", A.OfferLabels))); Send(page.Value); }
        Until(() => A.Phase == ArcadePhase.Playing, 4);
    }
    static bool BuiltIn(MicrogameKind kind) => Array.IndexOf(Microgames.Active, kind) is >= 0 and < 14;
    static bool Survival(MicrogameKind kind) => kind is Tetris or SkiFree or Pinball;

    /// <summary>
    /// Winning (or losing) moves solved from the dealt board: tiles as its clicks send them, keys as
    /// ArcadeView.Tick reads them. A loss with no wrong move is left to the clock.
    /// </summary>
    static void Play(ArcadeActor a, bool win)
    {
        int Pick(int n, Func<int, bool> good) => Enumerable.Range(0, n).First(i => good(i) == win);
        void Pair(int[] free, Func<int, int, bool> match) { int p = free.First(i => free.Any(j => j != i && match(i, j))); Send(p); Send(free.First(j => j != p && match(p, j) == win)); }
        void Keys(IEnumerable<int> moves, string wait) { foreach (var d in moves) { G.Run("key " + "WDSA"[d]); G.Run(wait); } }
        switch (a.Kind)
        {
            case Taipei: Pair(new[] { 0, 2, 3, 5 }, (i, j) => a.Tiles[i] == a.Tiles[j]); break;
            case Tut: Pair(new[] { 3, 4, 5 }, (i, j) => a.Tomb.Cards[i] + a.Tomb.Cards[j] == 13); break;
            case TetraVex: Send(Pick(3, i => a.Vex.Fits(a.Vex.Choices[i]))); break;
            case PipeDream: Send(Pick(6, i => PipeBoard.Pieces[i] == a.Pipes.Required)); break;
            case Minesweeper: Send(Enumerable.Range(0, 64).First(i => a.Mines.Hidden[i] && a.Mines.Mines[i] != win)); break;
            case Blackjack: Send(Pick(2, c => a.Blackjack.Player + (c == 0 ? Math.Min(10, GolfBoard.Rank(a.Blackjack.Next)) : 0) is var v && v <= 21 && v > a.Blackjack.Dealer)); break;
            case Golf: while (!a.GameResolved) Send(Enumerable.Range(0, 7).First(c => (a.Golf.Mask & 1 << c) == 0 && (Math.Abs(GolfBoard.Rank(a.Golf.Cards[c]) - a.Golf.Top) == 1) == win)); break;
            case StartMenu: Send(0); Send(1 + (a.StartMenu.Target + (win ? 0 : 1)) % 6); break;
            case Paint: Send(0); Send(10 + (a.Paint.Target + (win ? 0 : 1)) % 6); Send(2); break;
            case Tetris:
                int column = a.Blocks.SolutionColumn + (win ? 0 : a.Blocks.SolutionColumn > 0 ? -1 : 1);
                while (a.Falling.Rotation != a.Blocks.SolutionRotation) { G.Run("key E"); G.Run("wait 0.05"); }
                while (a.Falling.Column != column) { G.Run(a.Falling.Column < column ? "key D" : "key A"); G.Run("wait 0.05"); }
                G.Run("key W"); break;
            case SkiFree:
                while (!a.GameResolved)
                    if (a.Ski.Passed < 5 && (a.Ski.Lane == a.Ski.Blocked[a.Ski.Passed]) == win) G.Run(a.Ski.Lane == 2 || !win && a.Ski.Blocked[a.Ski.Passed] < a.Ski.Lane ? "key A" : "key D");
                    else G.Frames(1);
                break;
            case Pinball:
                Until(() => a.Duration - a.Remaining >= a.Pinball.ContactAt, 12);
                if (win) G.Run(a.Pinball.NeededMask == 1 ? "key A" : "key D"); break;
            case Rodent when win: Keys(Solve(() => new RodentBoard(a.GameSeed), (b, d) => b.Move(d), b => (b.X, b.Y, b.BoxX, b.BoxY)), "wait 0.02"); break;
            case Chips when win: Keys(Solve(() => new ChipsBoard(a.GameSeed), (b, d) => b.Move(d), b => (b.X, b.Y, b.HasKey)), "wait 0.12"); break;
            default: if (a.CustomRound != null && win) Send(0); break;
        }
    }
    /// <summary>Shortest winning moves, each route replayed on a fresh board of the game's seed.</summary>
    static int[] Solve<T>(Func<T> make, Func<T, int, int> move, Func<T, object> state)
    {
        var seen = new HashSet<object>(); var routes = new Queue<int[]>(); routes.Enqueue(new int[0]);
        while (true)
        {
            var route = routes.Dequeue();
            for (int d = 0; d < 4; d++)
            {
                var next = route.Append(d).ToArray(); var board = make(); int result = 0;
                foreach (var m in next) result = move(board, m);
                if (result > 0) return next;
                if (seen.Add(state(board))) routes.Enqueue(next);
            }
        }
    }
    /// <summary>Plays the dealt game to its end; its outcome, read before the next phase resets it.</summary>
    static bool Finish(bool win, bool menu = true)
    {
        Play(A, win); Until(() => A.GameResolved, 40);
        bool won = A.Won; Until(() => A.Phase is ArcadePhase.Won or ArcadePhase.Lost, 2);
        if (menu) Until(() => A.Phase == ArcadePhase.Menu, 4);
        return won;
    }

    static ItemIndex Clip => Plugin.PaperClip.itemIndex;
    static ItemIndex Bear => RoR2Content.Items.Bear.itemIndex;
    static int Hold(ItemIndex item, int count)
    {
        var items = G.Master.inventory; int held = items.GetItemCountPermanent(item);
        items.RemoveItemPermanent(item, held); items.GiveItemPermanent(item, count); G.Run("wait 0.2"); return held;
    }
    /// <summary>Takes the items away (and makes room for three losses); the action gives them back.</summary>
    static Action Without(params ItemIndex[] items)
    {
        while (State.Maximum < 3) State.IncreaseTotal();
        var held = items.Select(i => Hold(i, 0)).ToList(); return () => { for (int i = 0; i < items.Length; i++) Hold(items[i], held[i]); };
    }

    [Fact]
    public void AttackWinsEveryDealtKindByItsClicksOrKeys()
    {
        var restore = Without(Clip, Bear); bool filing = false;
        var won = new HashSet<MicrogameKind>();
        try
        {
            // Two enemies at first on each stage. A kind already won is lost while integrity allows,
            // and filed by Clippy (with Paper Clips once a first filing pushed out whatever was
            // hidden), so the deck deals the others.
            for (int stage = 0; won.Count < 14 && stage < 40; stage++)
                for (var a = Fresh(); won.Count < 14 && a.OfferEnabled[0];)
                {
                    Attack();
                    var target = a.Target; var kind = a.Kind;
                    int wins = a.AttackWins, fights = a.StageFights, integrity = a.Integrity;
                    bool win = BuiltIn(kind) && !won.Contains(kind) || integrity <= 1;
                    bool result = Finish(win);
                    Assert.True(result || !win, kind + " not won");
                    if (!result) { Assert.Equal(integrity - 1, a.Integrity); Send(BuiltIn(kind) ? -30 : -31); if (!filing) Hold(Clip, 11); filing = true; continue; }
                    Assert.False(target && target.healthComponent.alive);
                    Assert.Equal((Math.Min(5, wins + 1), fights + 1, integrity), (a.AttackWins, a.StageFights, a.Integrity));
                    if (BuiltIn(kind)) won.Add(kind);
                }
        }
        finally { restore(); }
        Assert.Equal(Microgames.Active.Take(14).OrderBy(k => k), won.OrderBy(k => k));
    }

    [Fact]
    public void BossAttackPlaysThreeGamesOnlyThreeWinsHitAndASoloHitLocksHealing()
    {
        var a = Fresh(); G.Run("wait 0.5");
        // The ally starts the teleporter and its boss arrives.
        TeleporterInteraction.instance.OnInteractionBegin(G.Ally.GetBody().GetComponent<Interactor>()); G.Run("wait 0.6");
        var boss = CharacterBody.readOnlyInstancesList.Single(b => b.isChampion && b.healthComponent.alive);
        var health = boss.healthComponent;
        float Attack3(params bool[] wins)
        {
            float before = health.health, full = health.fullCombinedHealth; int fights = a.StageFights;
            Attack(-100); Assert.True(a.BossAttack && a.Target == boss);
            for (int game = 0; game < 3; game++)
            {
                Assert.Equal(wins[game], Finish(wins[game], game == 2));
                if (game < 2) { Until(() => a.Phase == ArcadePhase.Playing, 6); Assert.Equal((game + 1, before), (a.BossCompleted, health.health)); }
            }
            Assert.Equal(fights + (wins.All(w => w) ? 1 : 0), a.StageFights);
            return (before - health.health) / full;
        }
        try
        {
            // With the ally alive, a hit (a fifth of the boss, more with a crit or procs) leaves its
            // healing alone; a loss among the three deals nothing.
            Assert.InRange(Attack3(true, true, true), 0.2f, 0.99f);
            Assert.True(health.Heal(1f, default) > 0f);
            Assert.Equal(0f, Attack3(true, false, true));
            // Alone (the allies' bodies gone, not dead), a hit locks the boss's healing.
            U.Object.Destroy(G.Ally.GetBody().gameObject); U.Object.Destroy(G.SecondAlly.GetBody().gameObject); G.Frames(1);
            Assert.InRange(Attack3(true, true, true), 0.2f, 0.99f);
            Assert.Equal((0f, health.health), (health.Heal(10f, default), health.health));
            Assert.True(boss.HasBuff(RoR2Content.Buffs.HealingDisabled));
        }
        finally { foreach (var ally in new[] { G.Ally, G.SecondAlly }) if (!ally.GetBody()) ally.Respawn(new U.Vector3(3, 0, 0), U.Quaternion.identity); Fresh(); }
    }

    [Fact]
    public void LostOrTimedOutGamesCostIntegrityTougherTimesMayBlockAndZeroKillsTheBody()
    {
        var restore = Without(Bear, RoR2Content.Items.ExtraLife.itemIndex, DLC1Content.Items.ExtraLifeVoid.itemIndex); bool fast = A.FastForward;
        try
        {
            var a = Fresh();
            // Left to the clock, a puzzle is lost: integrity -1, and Clippy notices the kind.
            do { Attack(); if (Survival(a.Kind)) Finish(false); } while (a.Phase != ArcadePhase.Playing);
            var kind = a.Kind; int integrity = a.Integrity;
            Until(() => a.Phase == ArcadePhase.Lost, 40);
            Assert.Equal((false, Math.Round(a.Duration, 1), integrity - 1, true, (int)kind), (a.Won, Math.Round(a.ResolvedElapsed, 1), a.Integrity, a.ClippyNotice, a.NoticeGame));
            Until(() => a.Phase == ArcadePhase.Menu, 4); Send(-31);
            // Fast forward resolves a losing click at once. A hundred million bears block all but one Tougher Times
            // roll in ten million: a blocking roll keeps integrity (BLOCKED!, no notice); with none, the loss costs one.
            if (!fast) Send(-41);
            foreach (bool blocks in new[] { true, false })
            {
                Hold(Bear, blocks ? 100_000_000 : 0);
                do { Attack(); if (!BuiltIn(a.Kind) || Survival(a.Kind) || a.Kind is Rodent or Chips) Finish(true); } while (a.Phase != ArcadePhase.Playing);
                integrity = a.Integrity;
                Play(a, false);
                Assert.Equal((ArcadePhase.Lost, blocks, integrity - (blocks ? 0 : 1), !blocks), (a.Phase, a.DamageBlocked, a.Integrity, a.ClippyNotice));
                Until(() => a.Phase == ArcadePhase.Menu, 4); Send(-31);
            }
            // Lost down to zero integrity: the body dies once the loss is shown.
            while (a.Integrity > 0) { Attack(); Assert.False(Finish(false, a.Integrity > 1)); }
            Until(() => !G.Master.GetBody(), 3);
            Assert.True(a.Eliminating && G.Master.IsDeadAndOutOfLivesServer());
        }
        finally { Fresh(); if (A.FastForward != fast) Send(-41); restore(); }
    }

    [Fact]
    public void ClippyFilesALostKindThatIsNotDealtAgainAndPaperClipsRaiseTheCapacity()
    {
        var restore = Without(Clip, Bear);
        MicrogameKind Lose() { Attack(); var kind = A.Kind; Assert.False(Finish(false)); Assert.True(A.ClippyNotice && A.NoticeGame == (int)kind); return kind; }
        try
        {
            Fresh(); Assert.Equal(1, A.HideCapacity);
            // The notice names the lost kind; X (-31) closes it and files nothing, and an accept
            // carrying an older notice is refused.
            var hidden = State.HiddenGames.ToList(); Lose();
            A.AcceptClick(A.Round, -30, A.NoticeId - 1); Assert.True(A.ClippyNotice);
            Send(-31); Assert.False(A.ClippyNotice); Assert.Equal(hidden, State.HiddenGames);
            // Accepted (-30), the kind is filed; one Paper Clip makes room for a second.
            var filed = new List<MicrogameKind>();
            while (filed.Count < 2)
            {
                Fresh(); var kind = Lose();
                if (!BuiltIn(kind)) { Send(-31); continue; }
                Send(-30); filed.Add(kind);
                Assert.Equal((false, (int)kind), (A.ClippyNotice, A.FiledGame));
                if (filed.Count == 1) { Assert.Equal(new[] { (int)kind }, State.HiddenGames); Hold(Clip, 1); Assert.Equal((1, 2), (A.PaperClips, A.HideCapacity)); }
            }
            Assert.Equal(filed.Select(k => (int)k), State.HiddenGames);
            // A new body's deck deals each other kind once before any repeat, never a filed one
            // (dealt through SUPPORT > player > FULL HEAL, each won).
            Fresh(); var dealt = new List<MicrogameKind>();
            for (int n = 0; n < Microgames.Active.Length - 2; n++)
            {
                Send(-101); Send(-100); Until(() => A.Phase == ArcadePhase.Offer, 3);
                Send(-100); Until(() => A.Phase == ArcadePhase.Playing, 3);
                dealt.Add(A.Kind); Assert.True(Finish(true));
            }
            Assert.Equal(Microgames.Active.Except(filed).OrderBy(k => k), dealt.OrderBy(k => k));
        }
        finally { restore(); }
    }

    [Fact]
    public void GameInputCountsOnlyWhilePlayingItsRoundAndCannotFlipTheResult()
    {
        var a = Fresh(); var tiles = Enumerable.Range(0, 70).ToList();
        Send(-100); Until(() => a.Phase == ArcadePhase.Prompt, 3);
        tiles.ForEach(Send);
        Until(() => a.Phase == ArcadePhase.Playing, 2);
        tiles.ForEach(t => a.AcceptClick(a.Round - 1, t));
        Assert.Equal((false, -1, 0ul), (a.GameResolved, a.CommittedChoice, a.CustomRound?.Mask ?? 0));
        var target = a.Target;
        Play(a, true); Until(() => a.GameResolved, 40); Assert.True(a.Won);
        tiles.ForEach(Send); Until(() => a.Phase != ArcadePhase.Playing, 2);
        Assert.Equal((ArcadePhase.Won, true), (a.Phase, a.Won));
        Assert.False(target && target.healthComponent.alive);
    }
}
