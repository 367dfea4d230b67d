using System;
using System.Collections.Generic;

namespace EntertainmentPack
{
    /// <summary>
    /// Deterministic difficulty rules shared by every stage: a named tier
    /// derived from the ambient level, puzzle durations and survival speeds
    /// scaled by difficulty mode and tier.
    /// </summary>
    public static class DifficultyRules
    {
        public const int LastNamedTier = 7;

        public static int NamedTier(float ambientLevel, float levelsPerSegment = 3f)
        {
            // Tier = floor((level - 1) / segment), clamped to 0-7; for example, level 10 with
            // segment 3 gives tier 3.
            return Math.Max(0, Math.Min(LastNamedTier,
                (int)Math.Floor((ambientLevel - 1f) / Math.Max(.1f, levelsPerSegment))));
        }

        /// <summary>difficulty mode: 0 Normal, 1 Hard, 2 Chaos.</summary>
        public static float PuzzleSeconds(float baseline, int mode, int tier)
        {
            float minimum = 2f;
            float factor = mode == 1 ? 1.5f : mode == 0 ? 2f : 1f;
            float levelReduction = .1f * Math.Max(0, Math.Min(LastNamedTier, tier));
            // For example, a baseline of 4 in Normal at tier 3 gives 8 - 0.3 = 7.7 s; the result
            // is never below 2 s.
            return Math.Max(minimum, baseline * factor - levelReduction);
        }

        /// <summary>Finite-survival step multiplier after normal 1.0-2.0x scaling.</summary>
        public static float SurvivalSpeed(int mode, int tier)
        {
            float modeFactor = mode == 1 ? 1.5f : mode == 0 ? 1f : 2f;
            // For example, Chaos at tier 7 gives 2 + 0.7 = 2.7; the tier is clamped to 0-7.
            return modeFactor + .1f * Math.Max(0, Math.Min(LastNamedTier, tier));
        }

        public static float SkiProgress(float elapsed, float duration, float speed)
        {
            // The first 0.8 s give no progress; for example, elapsed 2.8 s, speed 1 and duration 4
            // give 0.5.
            return Math.Max(0, elapsed - .8f) * speed / duration;
        }
    }

    /// <summary>
    /// Integrity progression reducer used by both UI and validation.
    ///
    /// A stage grants at most one Integrity reward, and only for a completed
    /// Normal-mode microgame without Integrity loss. Completed microgames may
    /// be filed (hidden); paper clips widen how many can stay hidden.
    /// </summary>
    public sealed class IntegrityProgress
    {
        public const int Cap = 10;
        bool rewarded;
        public int Maximum { get; private set; }
        public bool StageLostIntegrity { get; private set; }
        readonly List<int> hidden = new List<int>();
        public IReadOnlyList<int> HiddenGames => hidden;
        public int? FiledGame
        {
            get { return hidden.Count == 0 ? (int?)null : hidden[hidden.Count - 1]; }
        }
        /// <summary>Paper clips permanently displace maximum Integrity progress.</summary>
        public int PaperClips { get; private set; }
        /// <summary>How many most-recently-completed microgames may be hidden.</summary>
        public int HideCapacity { get { return Math.Min(Microgames.Active.Length - 2, 1 + PaperClips); } }
        public bool NormalUpgradeBought { get; private set; }
        public bool CanBuyPaperClip { get { return Maximum > 1 && PaperClips < Microgames.Active.Length - 3; } }
        /// <summary>Microgame whose Integrity loss is currently being reported.</summary>
        public int? NoticeGame { get; private set; }
        /// <summary>Monotonic notice identity so repeated warnings are unambiguous.</summary>
        public uint NoticeId { get; private set; }

        public IntegrityProgress(int starting)
        {
            // The starting value is clamped to 1-10.
            Maximum = Math.Max(1, Math.Min(Cap, starting));
        }

        public void BeginStage()
        {
            StageLostIntegrity = false;
            rewarded = false;
            NormalUpgradeBought = false;
        }

        public void LoseIntegrity(int game = -1)
        {
            StageLostIntegrity = true;
            // The notice id changes only when a specific game is named.
            if (game >= 0) { NoticeGame = game; NoticeId++; }
        }

        public void ClearNotice() { NoticeGame = null; }

        public bool IncreaseTotal()
        {
            if (Maximum >= Cap) return false;
            Maximum++;
            return true;
        }

        /// <summary>
        /// Apply the single stage reward after a completed Normal-mode
        /// microgame, unless Integrity was lost or the reward was already given.
        /// </summary>
        public bool CompleteStage(bool normal)
        {
            // rewarded is set even when the cap stops the increase, so the stage cannot retry.
            if (!normal || StageLostIntegrity || rewarded) return false;
            rewarded = true;
            return IncreaseTotal();
        }

        public bool BuyNormalUpgrade()
        {
            if (NormalUpgradeBought || !IncreaseTotal()) return false;
            NormalUpgradeBought = true;
            return true;
        }

        public bool IncreaseTotal(int count)
        {
            // Adding stops at the cap as a whole; a count that would overshoot adds nothing.
            if (count < 1 || Maximum + count > Cap) return false;
            Maximum += count;
            return true;
        }

        public void SetPaperClips(int count)
        {
            PaperClips = Math.Max(0, Math.Min(Microgames.Active.Length - 3, count));
            while (hidden.Count > HideCapacity) hidden.RemoveAt(0);
        }

        /// <summary>Permanently spend one point of maximum Integrity.</summary>
        public bool SpendMaximum()
        {
            if (Maximum <= 1) return false;
            Maximum--;
            return true;
        }

        public bool TradeForPaperClip()
        {
            if (!CanBuyPaperClip) return false;
            // CanBuyPaperClip guarantees Maximum is above 1 here.
            Maximum--;
            SetPaperClips(PaperClips + 1);
            return true;
        }

        /// <summary>Hide one active microgame. Re-filing a hidden one is rejected.</summary>
        public bool File(int kind)
        {
            if (!Array.Exists(Microgames.Active, g => (int)g == kind) || hidden.Contains(kind)) return false;
            hidden.Add(kind);
            while (hidden.Count > HideCapacity) hidden.RemoveAt(0);
            return true;
        }
    }
}
