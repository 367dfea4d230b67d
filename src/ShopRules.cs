/*
 * Stateless helpers that pick a shop keeper from a roll, scale prices, and build a seeded string
 * of random symbols. Callers supply every roll or seed.
 */
using System;

namespace EntertainmentPack;

public static class ShopRules
{
    public const int Clippy = 0, Bonzi = 1, Corrupted = 2;
    public const string ClippyDialogue = "Looks like you're trying to sacrifice your integrity. Want some help with that?";

    /// <summary>
    /// With roll in [0,1): below .01 gives Corrupted, .01 up to .06 gives Clippy, and everything
    /// else gives Bonzi.
    /// </summary>
    public static int Keeper(double roll) => roll < .01 ? Corrupted : roll < .06 ? Clippy : Bonzi;

    public static uint UpgradePrice(uint largeChest) => Scale(largeChest, 2.0);
    /// <summary>
    /// A nonzero basis never yields 0. For example, 1 × .2 rounds to 0 and is raised to 1. Results
    /// clamp at uint.MaxValue.
    /// </summary>
    public static uint Scale(uint basis, double multiplier) =>
        (uint)Math.Min(uint.MaxValue, Math.Max(basis == 0 ? 0 : 1, Math.Round(basis * multiplier, MidpointRounding.AwayFromZero)));

    public static double CorruptMultiplier(double roll) => .2 + 1.8 * Math.Max(0, Math.Min(1, roll));
    public static int CorruptGain(int roll) => 1 + Math.Max(0, Math.Min(2, roll));

    public static string Garble(int seed)
    {
        var random = new Random(seed);
        var source = "!@#$%&*+-=[]{}?/\\0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        var value = new char[106];
        for (int i = 0; i < value.Length; i++)
            value[i] = i % 18 == 17 ? ' ' : source[random.Next(source.Length)];
        return new string(value);
    }
}
