/*
 * Decides which kind of encounter comes next in each area and keeps the bookkeeping around it.
 * EncounterCycle is a small state machine: each Next call returns a step and also advances its
 * position. Callers report the end of an interactable group or portal group back through
 * FinishedInteractables and FinishedPortals. VisitRotation picks values without repeats until a
 * set is used up. EncounterSchedule bundles one cycle, one shared Random, three rotations and
 * simple counters.
 */
using System;
using System.Collections.Generic;

namespace EntertainmentPack
{
    public sealed class EncounterCycle
    {
        public readonly CycleArea Area;
        public int Phase { get; private set; } = 1;
        /// <summary>
        /// Position within whichever sequence the current area uses; Phase matters only in the
        /// Stage area.
        /// </summary>
        private int index;
        private static readonly EncounterStep[] First = {
            EncounterStep.Enemy, EncounterStep.Interactable, EncounterStep.Enemy, EncounterStep.Interactable,
            EncounterStep.Enemy, EncounterStep.Support, EncounterStep.Progress, EncounterStep.Shop };
        private static readonly EncounterStep[] Second = {
            EncounterStep.Enemy, EncounterStep.Interactable, EncounterStep.Enemy, EncounterStep.Interactable,
            EncounterStep.Enemy, EncounterStep.Support, EncounterStep.Progress, EncounterStep.Teleporter };
        private static readonly EncounterStep[] Other = {
            EncounterStep.Enemy, EncounterStep.Interactable, EncounterStep.Progress, EncounterStep.Boss,
            EncounterStep.Support, EncounterStep.Portal, EncounterStep.Shop };

        public EncounterCycle(CycleArea area = CycleArea.Stage) { Area = area; }

        public EncounterStep Next(bool bossFightStarted, bool bossAlive)
        {
            // Bazaar: AllInteractables repeats until FinishedInteractables sets index to 1. The
            // next call yields Progress once, then Portal repeats until FinishedPortals returns
            // index to 0.
            if (Area == CycleArea.Bazaar)
            {
                if (index == 0) return EncounterStep.AllInteractables;
                if (index == 1) return AdvanceProgress();
                return EncounterStep.Portal;
            }
            // Void fields loop over eleven slots. Slots 0 to 8 rotate Enemy, Interactable, Vent;
            // slot 9 is Progress and slot 10 is Portal, then slot 0 comes again. For example, slot
            // 7 gives 7 % 3 = 1, which is Interactable.
            if (Area == CycleArea.VoidFields)
            {
                int slot = index;
                index = (index + 1) % 11;
                if (slot == 9) return EncounterStep.Progress;
                if (slot == 10) return EncounterStep.Portal;
                return slot % 3 == 0 ? EncounterStep.Enemy : slot % 3 == 1 ? EncounterStep.Interactable : EncounterStep.Vent;
            }
            if (Area == CycleArea.Other)
            {
                // While the boss lives, the same index drives a three-step Enemy, Vent, Shop loop
                // and stays within 0 to 2. The regular sequence then resumes from that position.
                if (bossAlive) { var step = index % 3 == 0 ? EncounterStep.Enemy : index % 3 == 1 ? EncounterStep.Vent : EncounterStep.Shop; index = (index + 1) % 3; return step; }
                EncounterStep normal = Other[index];
                index = (index + 1) % Other.Length;
                return normal;
            }
            // Stage: the first eight steps end in Shop and the second eight end in Teleporter.
            // After that, Portal repeats until FinishedPortals is called. If the boss fight
            // started, phase 3 loops Enemy, Vent, Shop until a call sees the boss dead, which
            // restarts phase 1.
            if (Phase == 3 && !bossAlive) { Phase = 1; index = 0; }
            if (Phase == 1)
            {
                EncounterStep step = First[index++];
                if (index == First.Length) { Phase = 2; index = 0; }
                return step;
            }
            if (Phase == 2)
            {
                if (index >= Second.Length) return EncounterStep.Portal;
                return Second[index++];
            }
            var boss = index == 0 ? EncounterStep.Enemy : index == 1 ? EncounterStep.Vent : EncounterStep.Shop;
            index = (index + 1) % 3;
            return boss;
        }

        private EncounterStep AdvanceProgress()
        {
            index = 2;
            return EncounterStep.Progress;
        }

        public void FinishedInteractables() { if (Area == CycleArea.Bazaar) index = 1; }

        public void FinishedPortals(bool bossFightStarted)
        {
            if (Area == CycleArea.Bazaar) index = 0;
            else if (Area == CycleArea.Stage) { Phase = bossFightStarted ? 3 : 1; index = 0; }
        }

        /// <summary>
        /// True while Next is only handing out Portal steps, either in the Bazaar or after the
        /// Stage's second sequence.
        /// </summary>
        public bool PortalGroup => (Area == CycleArea.Bazaar && index == 2) || (Area == CycleArea.Stage && Phase == 2 && index >= Second.Length);
    }

    public sealed class VisitRotation
    {
        private readonly HashSet<int> seen = new HashSet<int>();

        public void Clear() => seen.Clear();

        /// <summary>
        /// Candidates are the distinct values in available that have not been picked yet. When
        /// every value has been picked and restarting is allowed, the memory is cleared. With
        /// nothing to offer, 0 is returned. Example: available {3, 5} with 3 already seen returns
        /// 5, and the next call clears the memory and picks either value.
        /// </summary>
        public int Pick(int[] available, Random random, bool restartWhenExhausted = true)
        {
            var unseen = new List<int>();
            foreach (int value in available) if (!seen.Contains(value) && !unseen.Contains(value)) unseen.Add(value);
            if (unseen.Count == 0 && restartWhenExhausted && available.Length > 0)
            {
                seen.Clear();
                foreach (int value in available) if (!unseen.Contains(value)) unseen.Add(value);
            }
            if (unseen.Count == 0) return 0;
            int selected = unseen[random.Next(unseen.Count)];
            seen.Add(selected);
            return selected;
        }
    }

    public sealed class EncounterSchedule
    {
        public readonly EncounterCycle Cycle;
        public readonly Random Random;
        public readonly VisitRotation Interactables = new VisitRotation();
        public readonly VisitRotation Portals = new VisitRotation();
        public readonly VisitRotation ProgressVisits = new VisitRotation();
        public readonly ProgressConsent Progress = new ProgressConsent();
        public int Defeats { get; private set; }
        public int Turns { get; private set; }
        public int ShopVisits { get; private set; }

        public EncounterSchedule(CycleArea area = CycleArea.Stage, int? seed = null)
        {
            Cycle = new EncounterCycle(area);
            // A given seed makes every draw from this shared Random repeatable; otherwise the tick
            // count is mixed with a fresh GUID hash.
            Random = new Random(seed ?? Environment.TickCount ^ Guid.NewGuid().GetHashCode());
        }

        public void DefeatedEnemy() => Defeats++;
        public void SelectedTurn() => Turns++;
        public void OfferedShop() => ShopVisits++;
    }
}
