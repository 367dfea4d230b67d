/*
 * Deals microgame kinds from a seeded shuffle bag in which each refill holds every kind once, and
 * the same kind is never dealt twice in a row. Next and NextHidden only build an exclusion
 * predicate. Deal checks that something can be dealt, refills and reshuffles the bag when it is
 * empty, and draws from its end, discarding excluded kinds and the last kind dealt.
 */
namespace EntertainmentPack;
using System;
using System.Collections.Generic;

/// <summary>Shuffle bag over the active microgames; the same kind is never dealt twice in a row.</summary>
public sealed class MicrogameDeck
{
    private readonly Random random;
    /// <summary>
    /// Sized from Active when the deck is built; dealing reads only the first bag.Length entries of
    /// Active.
    /// </summary>
    private readonly MicrogameKind[] bag = new MicrogameKind[Microgames.Active.Length];
    private int remaining;
    private MicrogameKind last;
    private bool dealt;

    public MicrogameDeck(int seed) => random = new Random(seed);

    public MicrogameKind Next(MicrogameKind? excluded = null) => Deal(g => excluded is { } exclusion && g == exclusion);

    /// <summary>Deals while skipping hidden kinds; at least two must remain playable.</summary>
    public MicrogameKind NextHidden(IReadOnlyList<int> hidden)
    {
        int playable = 0;
        foreach (var candidate in Microgames.Active)
        {
            bool hide = false;
            // Hidden entries are matched against each kind's byte value.
            for (int i = 0; i < hidden.Count; i++) hide |= hidden[i] == (byte)candidate;
            if (!hide) playable++;
        }
        // With only one playable kind, nothing could follow once that kind had been dealt, because
        // the last kind dealt is skipped.
        if (playable < 2) throw new ArgumentException("At least two microgames must remain playable.", nameof(hidden));
        return Deal(g =>
        {
            for (int i = 0; i < hidden.Count; i++) if (hidden[i] == (byte)g) return true;
            return false;
        });
    }

    private MicrogameKind Deal(Predicate<MicrogameKind> excluded)
    {
        MicrogameKind next;
        // A deal that no kind but the last one, or none, may pass would spin forever.
        bool dealable = false;
        for (int i = 0; i < bag.Length; i++) dealable |= !excluded(Microgames.Active[i]) && !(dealt && Microgames.Active[i] == last);
        if (!dealable) throw new ArgumentException("No microgame can be dealt without repeating the last one.");
        do
        {
            if (remaining == 0)
            {
                for (int i = 0; i < bag.Length; i++) bag[i] = Microgames.Active[i];
                for (int i = bag.Length - 1; i > 0; i--)
                {
                    int swap = random.Next(i + 1);
                    (bag[i], bag[swap]) = (bag[swap], bag[i]);
                }
                // The bag is drawn from its end, so if its last entry equals the kind just dealt,
                // it is swapped to the front to avoid a repeat across refills.
                if (dealt && bag[bag.Length - 1] == last) (bag[bag.Length - 1], bag[0]) = (bag[0], bag[bag.Length - 1]);
                remaining = bag.Length;
            }
            next = bag[--remaining];
        }
        while (excluded(next) || (dealt && next == last));
        dealt = true;
        return last = next;
    }
}
