/*
 * Generates repeatable pseudo-random ints in [0, range) from a 32-bit linear congruential step,
 * seed * 134775813 + 1.
 */
using System;

namespace VALRELIO.Services.FileService
{
    class RandomSequence
    {
        const int SEED_NUMBER = 134775813;
        int _randSeed;
        int _randRange;
        internal RandomSequence(int seed, int range)
        {
            _randSeed = seed;
            _randRange = range;
        }
        public int Next()
        {
            int l1 = 0, l2 = 0;
            l1 = _randSeed * SEED_NUMBER;
            l1++;
            _randSeed = l1;
            // Scales the signed state to [-range/2, range/2), then shifts negatives up. With range
            // 192, state -1 gives -1, then 191.
            l2 = (int)((long)l1 * _randRange >> 32);
            if (l2 < 0)
            {
                l2 = _randRange + l2;
            }
            return l2;
        }
    }
}
