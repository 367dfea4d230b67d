/*
 * Holds small pure rules: a block chance with diminishing returns, a capped shop price, a dialogue
 * shuffle without back-to-back repeats, and a boss-drop recipient.
 */
using System;

namespace EntertainmentPack
{
    public static class IntegrityRules
    {
        public static float BlockChance(int bears)
        {
            // The chance approaches 100 but never reaches it. One bear gives 15 / 1.15, about 13.0
            // percent, and four give 60 / 1.6 = 37.5.
            if (bears <= 0) return 0f;
            float fraction = 0.15f * bears;
            return 100f * fraction / (1f + fraction);
        }

        public static uint ShopPrice(int chestCost)
        {
            // The multiplication is done in long so that ten times any int fits. Negative costs
            // give 0, and a cost of 25 gives 250.
            long product = Math.Max(0L, chestCost) * 10L;
            return unchecked((uint)Math.Min(uint.MaxValue, product));
        }
    }

    public sealed class DialogueDeck
    {
        private readonly Random random;
        private readonly int[] bag = new int[8];
        private int remaining;
        private int last = -1;

        public DialogueDeck(int seed) { random = new Random(seed); }

        /// <summary>
        /// Each refill deals all eight values once, taken from the end of the bag. If the new bag's
        /// first draw equals the previous draw, that value is swapped to the front so it is dealt
        /// last.
        /// </summary>
        public int Next()
        {
            if (remaining == 0)
            {
                for (int index = 0; index < bag.Length; index++) bag[index] = index;
                for (int index = bag.Length - 1; index > 0; index--)
                {
                    int other = random.Next(index + 1);
                    int tmp = bag[index]; bag[index] = bag[other]; bag[other] = tmp;
                }
                if (bag[bag.Length - 1] == last) { int tmp = bag[0]; bag[0] = bag[bag.Length - 1]; bag[bag.Length - 1] = tmp; }
                remaining = bag.Length;
            }
            return last = bag[--remaining];
        }
    }

    public static class BossRewardRules
    {
        /// <summary>
        /// Negative drops count as 0, and -1 means there are no players. For example, drop 7 with 3
        /// players gives index 1.
        /// </summary>
        public static int Recipient(int drop, int players) => players > 0 ? Math.Max(0, drop) % players : -1;
    }
}
