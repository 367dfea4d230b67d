/*
 * Lets a player's master move money between the in-game wallet, a debit balance and an off-shore
 * balance. BankRules holds the pure arithmetic: transfer checks, off-shore pricing and the largest
 * affordable amount, with overflow guarded at each step. ArcadeBank applies wallet and debit
 * transfers at once. An off-shore transfer instead becomes a single pending record: its cost is
 * taken up front, and Tick sends a SaveOffshore FinanceMessage and repeats it every 2 seconds.
 * This continues until Acknowledge receives a reply carrying the same transaction ID, which either
 * commits the new off-shore balance or refunds the cost. The bank also rolls drone-shop stock once
 * per scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace EntertainmentPack
{
    // -------------------------------------------------- banking --

    public sealed class FinanceMessage : MessageBase
    {
        public NetworkInstanceId BodyId;
        public uint Round;
        public uint Revision;
        public uint Amount;
        public uint Before;
        public bool Success;
        /// <summary>
        /// Off-shore generation the request was based on; a commit sets the local generation to
        /// this value plus one.
        /// </summary>
        public ulong Generation;
        /// <summary>
        /// Holds a FinanceResponse value cast to byte.
        /// </summary>
        public byte Operation;
        public string Transaction = "";
        /// <summary>
        /// The write order here must match Deserialize exactly, because the reader takes values in
        /// the order they were written; Operation comes before Amount, not in field declaration
        /// order.
        /// </summary>
        public override void Serialize(NetworkWriter writer)
        {
            writer.Write(BodyId); writer.Write(Round);
            writer.Write(Revision);
            writer.Write(Operation);
            writer.Write(Amount);
            writer.Write(Before);
            writer.Write(Transaction);
            writer.Write(Success);
            writer.Write(Generation);
        }
        public override void Deserialize(NetworkReader reader)
        {
            BodyId = reader.ReadNetworkId();
            Round = reader.ReadUInt32();
            Revision = reader.ReadUInt32();
            Operation = reader.ReadByte();
            Amount = reader.ReadUInt32();
            Before = reader.ReadUInt32();
            Transaction = reader.ReadString();
            Success = reader.ReadBoolean();
            Generation = reader.ReadUInt64();
        }
    }

    public readonly struct BankBalances
    {
        public readonly uint Wallet;
        public readonly uint Debit;
        public readonly uint Offshore;
        public BankBalances(uint wallet, uint debit, uint offshore)
        {
            Wallet = wallet;
            Debit = debit;
            Offshore = offshore;
        }
    }

    // The off-shore rate starts at 100 and rises by 10 % (rounded up) for
    // every full 100 CR already parked.
    public static class BankRules
    {
        /// <summary>
        /// Price per CR for the next off-shore unit: 100, multiplied by 1.1 and rounded up once for
        /// each full 100 already held, capped at 2^32. Example: balance 250 gives two steps, 100 →
        /// 110 → 121.
        /// </summary>
        public static ulong Rate(uint balance)
        {
            ulong result = 100;
            for (uint hundreds = balance / 100, step = 0; step < hundreds; step++)
            {
                // Once the rate exceeds uint.MaxValue it is returned capped, which ends the loop
                // early for huge balances.
                if (result > uint.MaxValue)
                {
                    return Math.Min(1UL << 32, result);
                }
                // Integer form of ceiling(result × 1.1), e.g. (110 × 11 + 9) / 10 = 121.
                result = (result * 11 + 9) / 10;
            }
            return Math.Min(1UL << 32, result);
        }
        /// <summary>
        /// Total cost of adding amount to an off-shore balance, with each CR charged at the rate of
        /// the hundred it lands in. Returns ulong.MaxValue when the balance would overflow uint or
        /// the cost exceeds it. Example: balance 90 and amount 20 cost 10 × 100 + 10 × 110 = 2100.
        /// </summary>
        public static ulong Quote(uint balance, uint amount)
        {
            if (amount > uint.MaxValue - balance)
            {
                return ulong.MaxValue;
            }
            ulong currentRate = Rate(balance);
            ulong total = 0;
            uint sum = balance, remaining = amount;
            while (remaining > 0)
            {
                if (currentRate > uint.MaxValue)
                {
                    return ulong.MaxValue;
                }
                // Each chunk runs to the next multiple of 100, so the rate rises exactly when a
                // hundred boundary is crossed.
                uint chunk = Math.Min(remaining, 100U - sum % 100U);
                // chunk is at most 100 and the rate at most uint.MaxValue here, so the product
                // fits in ulong; the total is checked after every chunk.
                total += chunk * currentRate;
                if (total > uint.MaxValue)
                {
                    return ulong.MaxValue;
                }
                remaining -= chunk;
                sum += chunk;
                if (remaining > 0)
                {
                    currentRate = (currentRate * 11 + 9) / 10;
                }
            }
            return total;
        }
        /// <summary>
        /// Computes the balances after moving amount. It returns false and leaves next equal to old
        /// on a zero amount, too little money, destination overflow, an unknown direction, or an
        /// off-shore cost above uint. Off-shore deposits take the quoted cost but credit only
        /// amount; off-shore withdrawals are one to one.
        /// </summary>
        public static bool Transfer(
            BankBalances old, BankTransfer direction, uint amount, out BankBalances next)
        {
            next = old;
            if (amount == 0)
            {
                return false;
            }
            uint wallet = old.Wallet, debit = old.Debit, offshore = old.Offshore;
            bool ok;
            switch (direction)
            {
                case BankTransfer.WalletToDebit: ok = Charge(ref wallet, ref debit, amount, amount); break;
                case BankTransfer.DebitToWallet: ok = Charge(ref debit, ref wallet, amount, amount); break;
                case BankTransfer.OffshoreToDebit: ok = Charge(ref offshore, ref debit, amount, amount); break;
                case BankTransfer.WalletToOffshore:
                case BankTransfer.DebitToOffshore:
                    ulong cost = Quote(offshore, amount);
                    if (cost > uint.MaxValue) { return false; }
                    ok = direction == BankTransfer.WalletToOffshore
                        ? Charge(ref wallet, ref offshore, (uint)cost, amount)
                        : Charge(ref debit, ref offshore, (uint)cost, amount);
                    break;
                default: return false;
            }
            if (ok) { next = new BankBalances(wallet, debit, offshore); }
            return ok;
        }
        /// <summary>
        /// Binary search for the largest amount Transfer accepts; it relies on larger amounts never
        /// being easier to pay. Zero is always rejected, so the result is 0 when nothing fits.
        /// </summary>
        public static uint Maximum(BankBalances balances, BankTransfer direction)
        {
            ulong low = 0, high = uint.MaxValue;
            while (low < high)
            {
                // Rounding the midpoint up guarantees low = mid makes progress; ulong keeps low +
                // high + 1 from overflowing.
                ulong mid = (low + high + 1) / 2;
                if (Transfer(balances, direction, (uint)mid, out _)) { low = mid; }
                else { high = mid - 1; }
            }
            return (uint)low;
        }
        /// <summary>
        /// Moves cost out of from and received into to only when from covers cost and to cannot
        /// overflow; otherwise neither value changes.
        /// </summary>
        internal static bool Charge(ref uint from, ref uint to, uint cost, uint received)
        {
            if (from < cost || received > uint.MaxValue - to)
            {
                return false;
            }
            from -= cost; to += received;
            return true;
        }
    }

    public readonly struct BankSave
    {
        public readonly uint Balance;
        public readonly string Transaction;
        public readonly ulong Generation;
        public BankSave(uint balance, string transaction, ulong generation = 0)
        {
            Balance = balance;
            Transaction = transaction;
            Generation = generation;
        }
    }
    internal sealed class BankPending
    {
        /// <summary>
        /// A random 32-hex-digit ID used to match a server reply to this transfer.
        /// </summary>
        internal string Id = Guid.NewGuid().ToString("N");
        internal BankTransfer Direction;
        internal uint Amount, Before, After, Cost;
        internal ulong Generation;
        /// <summary>
        /// Unscaled time of the next send; the default of zero makes the first Tick send at once.
        /// </summary>
        internal float SendAt;
    }
    internal sealed class ArcadeBank : MonoBehaviour
    {
        /// <summary>
        /// Revision is incremented on every state change in this class.
        /// </summary>
        internal uint Debit, Offshore, Revision = 1;
        internal ulong Generation;
        /// <summary>
        /// Off-shore transfers are refused while this is false; a failed save sets it back to
        /// false.
        /// </summary>
        internal bool OffshoreReady;
        internal string Status = "";
        internal int[] Drones = Array.Empty<int>();
        internal bool Initialized;
        private int scene = -1;
        internal BankPending Pending;
        /// <summary>
        /// Gets or adds the bank on the actor's master rather than its body, then refreshes
        /// per-scene state.
        /// </summary>
        internal static ArcadeBank For(ArcadeActor actor)
        {
            ArcadeBank bank = actor.Body.master.GetComponent<ArcadeBank>();
            if (!bank) { bank = actor.Body.master.gameObject.AddComponent<ArcadeBank>(); }
            bank.Ensure();
            return bank;
        }
        /// <summary>
        /// On the first call in each new active scene, rerolls drone stock from the products whose
        /// Master is set, using a seed mixed from tick count and instance ID.
        /// </summary>
        private void Ensure()
        {
            int handle = UnityEngine.SceneManagement.SceneManager.GetActiveScene().handle;
            if (scene != handle)
            {
                scene = handle; Revision++;
                List<int> candidates = new List<int>();
                for (int i = 0; i < DroneStore.Products.Length; i++)
                {
                    if (DroneStore.Products[i].Master) { candidates.Add(i); }
                }
                Drones = DroneShopRules.Stock(candidates.ToArray(), new System.Random(
                    Environment.TickCount ^ GetInstanceID()));
            }
        }
        /// <summary>
        /// Returns false while another transfer is pending or the rules reject it. Wallet and debit
        /// moves finish here; off-shore moves only start here.
        /// </summary>
        internal bool Transfer(ArcadeActor actor, BankTransfer direction, uint amount)
        {
            if (Pending != null) { return false; }
            bool offshore = direction == BankTransfer.OffshoreToDebit ||
                direction == BankTransfer.WalletToOffshore || direction == BankTransfer.DebitToOffshore;
            if (offshore && !OffshoreReady)
            {
                Status = "OFF-SHORE SAVE UNAVAILABLE";
                return false;
            }
            // The wallet is the master's money.
            BankBalances before = new BankBalances(actor.Body.master.money, Debit, Offshore), after;
            if (!BankRules.Transfer(before, direction, amount, out after))
            {
                Status = "TRANSFER COULD NOT BE COMPLETED"; Revision++; return false;
            }
            if (!offshore)
            {
                actor.Body.master.money = after.Wallet;
                Debit = after.Debit;
                Revision++;
                Status = "TRANSFER COMPLETE";
                return true;
            }
            // Withdrawals from off-shore cost nothing up front; the debit is credited only when
            // the save is committed.
            ulong quote = direction == BankTransfer.OffshoreToDebit ? 0 : BankRules.Quote(Offshore, amount);
            uint cost = quote > uint.MaxValue ? 0 : (uint)quote;
            Pending = new BankPending
            {
                Direction = direction,
                Amount = amount,
                Before = Offshore,
                After = after.Offshore,
                Cost = cost,
                Generation = Generation
            };
            // The cost leaves the wallet or debit immediately so it cannot be spent while the save
            // is pending; Acknowledge refunds it on failure.
            if (direction == BankTransfer.WalletToOffshore) { actor.Body.master.money -= cost; }
            if (direction == BankTransfer.DebitToOffshore) { Debit -= cost; }
            Revision++;
            Status = "SAVING OFF-SHORE TRANSFER...";
            return true;
        }
        /// <summary>
        /// Does nothing without a pending transfer; otherwise it sends when due and schedules a
        /// resend 2 s of unscaled time later, until Acknowledge clears Pending.
        /// </summary>
        internal void Tick(ArcadeActor actor)
        {
            BankPending pending = Pending;
            if (pending == null || Time.unscaledTime < pending.SendAt) { return; }
            pending.SendAt = Time.unscaledTime + 2;
            // Amount carries the target off-shore balance, not the transferred amount.
            ArcadeNetwork.SaveBank(actor, new FinanceMessage
            {
                BodyId = actor.netId,
                Operation = (byte)FinanceResponse.SaveOffshore,
                Before = pending.Before,
                Amount = pending.After,
                Transaction = pending.Id,
                Generation = pending.Generation
            });
        }
        internal void Acknowledge(ArcadeActor actor, FinanceMessage input)
        {
            BankPending pending = Pending;
            // Replies for another transaction, or for one already finished, are ignored, so
            // duplicate replies to resends have no effect.
            if (pending == null || pending.Id != input.Transaction) { return; }
            if (input.Operation == (byte)FinanceResponse.OffshoreCommitted)
            {
                Offshore = pending.After;
                // Advancing the generation bases the next request on the committed state.
                Generation = pending.Generation + 1;
                if (pending.Direction == BankTransfer.OffshoreToDebit) { Debit += pending.Amount; }
                Status = "TRANSFER COMPLETE";
            }
            else
            {
                // The wallet refund is clamped at uint.MaxValue.
                if (pending.Direction == BankTransfer.WalletToOffshore)
                { actor.Body.master.money = (uint)Math.Min(uint.MaxValue, (ulong)actor.Body.master.money + pending.Cost); }
                if (pending.Direction == BankTransfer.DebitToOffshore) { Debit += pending.Cost; }
                Status = "OFF-SHORE SAVE FAILED; TRANSFER CANCELLED";
                // A failure blocks further off-shore transfers.
                OffshoreReady = false;
            }
            Pending = null;
            Revision++;
        }
    }

    public static class DroneShopRules
    {
        // Candidates in first-appearance order; at most four are stocked.
        public static int[] Stock(int[] available, System.Random random)
        {
            // Product 0 must be among the available products, with at least three distinct others;
            // otherwise the shop is empty. Product 0 always comes first, followed by up to three
            // others drawn at random without replacement. Example: {0, 2, 5, 5, 7} gives
            // candidates 2, 5, 7 and returns 0 followed by all three in random order.
            List<int> candidates = new List<int>();
            foreach (int product in available)
            {
                if (product != 0 && !candidates.Contains(product)) { candidates.Add(product); }
            }
            if (Array.IndexOf(available, 0) < 0 || candidates.Count < 3) { return Array.Empty<int>(); }
            List<int> chosen = new List<int> { 0 };
            while (candidates.Count > 0 && chosen.Count < 4)
            {
                int pick = random.Next(candidates.Count);
                chosen.Add(candidates[pick]);
                candidates.RemoveAt(pick);
            }
            return chosen.ToArray();
        }
        /// <summary>
        /// Drone price is three times the normal price, computed in ulong and capped at
        /// uint.MaxValue.
        /// </summary>
        public static uint Price(uint normal) { return (uint)Math.Min(uint.MaxValue, normal * 3UL); }
    }
}
