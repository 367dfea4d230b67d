/*
 * Checks the mod's rules without a world. These cover dealing microgames and dialogue lines from
 * shuffled bags, the integrity maximum with its stage rewards, paper clips and hidden games, the
 * browser's history, and WAV decoding. Each test builds its own objects and seeds anything random,
 * so results repeat from run to run. Wav writes a small RIFF file field by field, with switches
 * that break one field at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntertainmentPack;
using Xunit;

public class RulesTests
{
    [Fact]
    public void DeckDealsEachKindOncePerBagAndNeverTheSameKindTwice()
    {
        // Seed 42 makes the deal repeat from run to run; an empty hidden list hides nothing.
        var deck = new MicrogameDeck(42); var none = new List<int>(); int n = Microgames.Active.Length;
        // Nothing hidden: each bag deals every kind once (14, and the authored games once loaded), and bags never
        // join on a repeat.
        var dealt = Enumerable.Range(0, n * 20).Select(_ => deck.NextHidden(none)).ToList();
        // Each block of n deals holds n different kinds.
        for (int bag = 0; bag < 20; bag++) Assert.Equal(n, dealt.Skip(bag * n).Take(n).Distinct().Count());
        // The most Clippy can hide leaves two kinds, which then alternate.
        var clippy = new IntegrityProgress(10); clippy.SetPaperClips(99);
        // Filing every kind keeps only the newest ones that fit in the capacity.
        foreach (var kind in Microgames.Active) clippy.File((int)kind);
        for (int i = 0; i < 100; i++) dealt.Add(deck.NextHidden(clippy.HiddenGames));
        Assert.Equal(2, dealt.Skip(n * 20).Distinct().Count());
        // No two consecutive deals match anywhere in the run, across bag joins and across the
        // switch to the hidden list.
        Assert.All(dealt.Zip(dealt.Skip(1)), pair => Assert.NotEqual(pair.First, pair.Second));
        // A hidden list that leaves only one kind is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => deck.NextHidden(Microgames.Active.Skip(1).Select(k => (int)k).ToList()));
    }

    [Fact]
    public void IntegrityRewardsOneCleanNormalStage()
    {
        // The maximum starts at 3.
        var p = new IntegrityProgress(3);
        // A stage that was not clean gives nothing; the first clean one returns true, and
        // completing again without BeginStage gives nothing.
        Assert.False(p.CompleteStage(false));
        Assert.True(p.CompleteStage(true)); Assert.False(p.CompleteStage(true));
        p.BeginStage(); p.LoseIntegrity((int)MicrogameKind.Tetris); p.LoseIntegrity();
        Assert.False(p.CompleteStage(true));
        // The maximum is 4 after the earlier reward, and the notice is number 1 and names Tetris.
        Assert.Equal((4, 1u, (int?)MicrogameKind.Tetris), (p.Maximum, p.NoticeId, p.NoticeGame));
        // The upgrade can be bought once per stage, and a stage with one still completes clean.
        p.BeginStage(); Assert.True(p.BuyNormalUpgrade()); Assert.False(p.BuyNormalUpgrade());
        Assert.True(p.CompleteStage(true));
        // Raises stop at 10 as a whole, spending stops at 1.
        Assert.False(p.IncreaseTotal(5)); Assert.True(p.IncreaseTotal(4));
        // Before these raises the maximum was 6 (4, then the upgrade, then the reward), so +5
        // would have reached 11 and was refused whole, while +4 landed exactly on 10; at 10,
        // neither another raise nor an upgrade is allowed.
        Assert.Equal(10, p.Maximum); Assert.False(p.IncreaseTotal()); p.BeginStage(); Assert.False(p.BuyNormalUpgrade());
        while (p.SpendMaximum()) { }
        // At a maximum of 1 there is nothing left to trade for a clip.
        Assert.Equal(1, p.Maximum); Assert.False(p.TradeForPaperClip());
    }

    [Fact]
    public void IntegrityFilingKeepsTheNewestWithinCapacity()
    {
        // Capacity starts at one hidden game.
        var p = new IntegrityProgress(5);
        // JezzBall cannot be filed; kind 0 files once, and filing it again is refused.
        Assert.False(p.File((int)MicrogameKind.JezzBall));
        Assert.True(p.File(0)); Assert.False(p.File(0));
        // Filing kind 1 pushes kind 0 out, since only one game fits.
        Assert.True(p.File(1)); Assert.Equal(new[] { 1 }, p.HiddenGames);
        // A paper clip costs a maximum point and makes room for one more hidden game.
        Assert.True(p.TradeForPaperClip()); p.File(2); p.File(3);
        // The maximum goes from 5 to 4 for one clip, giving room for two, so filing 2 and 3 drops
        // 1 as the oldest.
        Assert.Equal((4, 1, 2, (int?)3), (p.Maximum, p.PaperClips, p.HideCapacity, p.FiledGame));
        Assert.Equal(new[] { 2, 3 }, p.HiddenGames);
        // Taking the clips away trims the list down to its newest entry.
        p.SetPaperClips(0); Assert.Equal(new[] { 3 }, p.HiddenGames);
        p.SetPaperClips(99);
        int kinds = Microgames.Active.Length;
        // 99 clips is capped at the number of kinds minus 3, which leaves room to hide all but two
        // kinds.
        Assert.Equal((kinds - 3, kinds - 2, false), (p.PaperClips, p.HideCapacity, p.CanBuyPaperClip));
    }

    [Fact]
    public void BrowserHistoryGoesBackForwardAndHome()
    {
        var h = new BrowserHistory();
        // Navigating to a known page returns true; an unknown address is refused and no entry is
        // added.
        Assert.Equal(BrowserPages.Home, h.Address);
        Assert.True(h.Navigate(BrowserPages.Home)); Assert.False(h.Navigate("http://nowhere.micro/"));
        // Case and a trailing slash are normalized, so both games addresses are the same page and
        // the repeat adds no entry.
        h.Navigate("http://guide.micro/"); h.Navigate("HTTP://GAMES.MICRO"); h.Navigate("http://games.micro/");
        h.Back(); Assert.Equal("http://guide.micro", h.Address);
        // The third Back stays at home, because the earlier repeat added nothing.
        h.Back(); h.Back(); Assert.Equal(BrowserPages.Normalize(BrowserPages.Home), h.Address);
        Assert.False(h.CanBack);
        // Forward stops at the newest entry.
        h.Forward(); h.Forward(); h.Forward(); Assert.Equal("http://games.micro", h.Address);
        // Navigating after going back drops the forward pages.
        h.Back(); h.Back(); h.Navigate(BrowserPages.Bank);
        // After Bank, only home is left behind it.
        Assert.False(h.CanForward); h.Back(); h.Back();
        Assert.Equal(BrowserPages.Normalize(BrowserPages.Home), h.Address);
        // At most 64 entries are kept: of home then 70 pages, the oldest seven go.
        for (int i = 0; i < 70; i++) h.Navigate(i % 2 == 0 ? BrowserPages.Bank : BrowserPages.Drones);
        int backs = 0; while (h.CanBack) { h.Back(); backs++; }
        // 63 Back steps mean 64 entries remain, and the oldest one kept is a Bank page.
        Assert.Equal((63, BrowserPages.Normalize(BrowserPages.Bank)), (backs, h.Address));
    }

    [Fact]
    public void DialogueDeckSaysEveryLineOncePerBagWithoutRepeats()
    {
        // Seed 3, with eight lines in each bag.
        var deck = new DialogueDeck(3); int last = -1;
        for (int bag = 0; bag < 200; bag++)
        {
            var lines = Enumerable.Range(0, 8).Select(_ => deck.Next()).ToArray();
            // The sorted bag equals 0 to 7, so each line comes exactly once.
            Assert.Equal(Enumerable.Range(0, 8), lines.OrderBy(l => l));
            // A bag never opens with the line that ended the bag before it.
            Assert.NotEqual(last, lines[0]); last = lines[7];
        }
    }

    /// <summary>
    /// Writes a WAV image: a RIFF header, an optional 16-byte fmt chunk, an odd-sized LIST chunk,
    /// then the data chunk. riffSlack and dataSlack make the declared sizes disagree with the real
    /// bytes, and fmt false leaves out the format chunk.
    /// </summary>
    static byte[] Wav(ushort format, ushort channels, int rate, ushort bits, byte[] data, int riffSlack = 0, int dataSlack = 0, bool fmt = true)
    {
        var s = new MemoryStream(); var w = new BinaryWriter(s);
        void Tag(string t) => w.Write(System.Text.Encoding.ASCII.GetBytes(t));
        Tag("RIFF"); w.Write(0); Tag("WAVE");
        // Byte rate and block align come from rate, channels and bits: 8000 Hz mono 16-bit gives
        // 16000 bytes per second and 2 bytes per frame.
        if (fmt) { Tag("fmt "); w.Write(16); w.Write(format); w.Write(channels); w.Write(rate); w.Write(rate * channels * bits / 8); w.Write((ushort)(channels * bits / 8)); w.Write(bits); }
        // An odd-sized chunk is padded to even length before the data chunk.
        Tag("LIST"); w.Write(3); w.Write(new byte[4]);
        // The declared data length is the real length plus dataSlack.
        Tag("data"); w.Write(data.Length + dataSlack); w.Write(data);
        // The RIFF size is filled in last: the file length minus the 8-byte RIFF header, plus
        // riffSlack.
        s.Position = 4; w.Write((int)s.Length - 8 + riffSlack);
        return s.ToArray();
    }

    [Fact]
    public void WaveAudioDecodesPcmAndRejectsBadFiles()
    {
        // Little-endian 16-bit samples are divided by 32768: 0x0000 gives 0, 0x4000 gives 0.5 and
        // 0x8000 gives -1.
        var mono = WaveAudio.Decode(Wav(1, 1, 8000, 16, new byte[] { 0, 0, 0, 0x40, 0, 0x80 }));
        Assert.Equal((1, 8000), (mono.Channels, mono.Rate)); Assert.Equal(new[] { 0f, .5f, -1f }, mono.Samples);
        // 8-bit samples are unsigned around 128: 255 gives 127/128, 0 gives -1 and 64 gives -0.5;
        // stereo frames stay interleaved.
        var stereo = WaveAudio.Decode(Wav(1, 2, 48000, 8, new byte[] { 128, 255, 0, 64, 128, 128 }));
        Assert.Equal(2, stereo.Channels); Assert.Equal(new[] { 0f, 127 / 128f, -1f, -.5f, 0f, 0f }, stereo.Samples);
        var pcm = new byte[12];
        // Each of these must be rejected: a file cut short, a wrong RIFF size, a wrong data size,
        // format 3, three channels, rate 7999, 24 bits, 6 bytes of stereo 16-bit data (not whole
        // 4-byte frames), no samples, and no fmt chunk.
        foreach (var bad in new[] {
            Wav(1, 1, 8000, 16, pcm)[..43], Wav(1, 1, 8000, 16, pcm, riffSlack: 1), Wav(1, 1, 8000, 16, pcm, dataSlack: 1),
            Wav(3, 1, 8000, 16, pcm), Wav(1, 3, 8000, 16, pcm), Wav(1, 1, 7999, 16, pcm), Wav(1, 1, 8000, 24, pcm),
            Wav(1, 2, 8000, 16, new byte[6]), Wav(1, 1, 8000, 16, new byte[0]), Wav(1, 1, 8000, 16, new byte[24], fmt: false) })
            Assert.Throws<InvalidDataException>(() => WaveAudio.Decode(bad));
        // Overwrites a byte of the RIFF tag so the file no longer starts with "RIFF".
        var riff = Wav(1, 1, 8000, 16, pcm); riff[3] = (byte)'X';
        Assert.Throws<InvalidDataException>(() => WaveAudio.Decode(riff));
    }
}
