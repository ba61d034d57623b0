/*
 * Scrambles and restores pixel bytes by reordering whole pixels. getRandomSequence turns a seed
 * into a repeatable permutation of pixel indices using xkRandom. randomSwap gathers each output
 * pixel from the input pixel the permutation names, and randomSwapReverse puts them back. Undoing
 * a scramble needs the same seed and pixel count.
 */
using System;
using System.Collections.Generic;

namespace ReversibleMosaic
{
    public partial class MainWindow
    {
        public class xkRandom
        {
            /// <summary>
            /// Advanced on every draw, so each result depends on the seed and on how many draws
            /// came before.
            /// </summary>
            private ulong randSeed;
            public xkRandom(ulong seed = 0)
            {
                randSeed = seed;
            }
            public xkRandom(int seed = 0)
            {
                randSeed = (ulong)seed;
            }

            public int Next(int maxValue = Int32.MaxValue)
            {
                return (int)rand((ulong)maxValue);
            }

            /// <summary>
            /// Steps the seed by multiply, add and modulo, then maps it into [minValue, maxValue).
            /// If maxValue equals minValue, range is zero and the modulo throws.
            /// </summary>
            private ulong rand(ulong maxValue = UInt64.MaxValue, ulong minValue = 0)
            {
                ulong a = 1121899819;
                ulong c = 1559595546;
                ulong m = 2147483647;
                randSeed = (randSeed * a + c) % m;
                ulong range = maxValue - minValue;
                return (randSeed % range) + minValue;
            }
        }

        public List<int> getRandomSequence(ulong seed, int count)
        {
            List<int> lstIndex = new List<int>();
            for (int i = 0; i < count; i++)
            {
                lstIndex.Add(i);
            }

            xkRandom random = new xkRandom(seed);

            // Each step swaps two entries, so the list stays a permutation of 0..count-1. A count
            // of 0 skips the loop and returns an empty list.
            for (int i = 0; i < lstIndex.Count; i++)
            {
                int n = random.Next(lstIndex.Count);
                int tmp = lstIndex[i];
                lstIndex[i] = lstIndex[n];
                lstIndex[n] = tmp;
            }

            return lstIndex;
        }

        public byte[] randomSwap(byte[] bs, List<int> lstIndex, int bitsPerPixel)
        {
            int bytesPerPixel = bitsPerPixel / 8;

            byte[] bsOut = new byte[bs.Length];

            int i = 0;
            while (i < bs.Length)
            {
                // At 24 bits per pixel, i = 6 is pixel 2 and copies input bytes 3n to 3n+2.
                // bs.Length must be a multiple of bytesPerPixel.
                int n = lstIndex[i / bytesPerPixel];

                for (int j = 0; j < bytesPerPixel; j++)
                {
                    bsOut[i + j] = bs[n * bytesPerPixel + j];
                }

                i += bytesPerPixel;
            }

            return bsOut;
        }

        private static byte[] randomSwapReverse(byte[] bs, List<int> lstIndex, int bitsPerPixel)
        {
            int bytesPerPixel = bitsPerPixel / 8;

            byte[] bsOut = new byte[bs.Length];

            int i = 0;
            while (i < bs.Length)
            {
                int n = lstIndex[i / bytesPerPixel];

                for (int j = 0; j < bytesPerPixel; j++)
                {
                    // Writes each pixel back to the spot randomSwap read it from, so the same list
                    // restores the original bytes.
                    bsOut[n * bytesPerPixel + j] = bs[i + j];
                }

                i += bytesPerPixel;
            }

            return bsOut;
        }
    }
}
