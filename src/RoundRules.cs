/*
 * Pure checks that decide whether a round accepts a click, whether an execute applies, and whether
 * a deadline has passed.
 */
namespace EntertainmentPack;

/// <summary>Small arbitration rules for rounds.</summary>
public static class RoundRules
{
    /// <summary>
    /// A click at exactly zero remaining time is rejected.
    /// </summary>
    public static bool AcceptClick(ArcadePhase phase, uint expectedRound, uint receivedRound, float remaining, bool teamWiped) =>
        phase == ArcadePhase.Playing && expectedRound == receivedRound && remaining > 0f && !teamWiped;

    public static bool CanExecute(bool alive, bool enemy, bool boss, bool inRange) => alive && enemy && !boss && inRange;

    /// <summary>
    /// A time equal to the deadline counts as expired.
    /// </summary>
    public static bool IsExpired(float now, float deadline) => now >= deadline;
}
