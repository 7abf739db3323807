/*
 * Handles lod 2 over the whole grid by reading each raw byte once per row and splitting it into
 * two nibbles; each nibble is four columns of one 4×4 LOD cell. Update_LOD2 pins the destination
 * array and hands raw pointers to Update_LOD2_Pointers, while single-cell updates go to the
 * general code. Counts, scaling and the lower-only write match the other implementations.
 */
using System;
using System.Linq;

using CubeData.Algorithms;

namespace CubeData
{
    public static class SubSampledLOD_Lod2Optimised
    {
        public static int CalculateScaled(int count, int subSampleMax)
        {
            if (count == 0)
            {
                return 0;
            }
            if (subSampleMax == 1)
            {
                return 1;
            }
            else
            {
                return ((count - 1) * 14) / (subSampleMax - 1) + 1;
            }
        }

        /// <summary>
        /// Clears the lowest set bit on each pass, so the loop runs once per set bit; 0xA0 takes
        /// two passes.
        /// </summary>
        public static int SparseBitcount(int n)
        {
            int count = 0;
            while (n != 0)
            {
                count++;
                n &= n - 1;
            }
            return count;
        }

        public static unsafe void Update_LOD2(MMapData raw, int rawStride, int rawDimen, byte[] lodBuffer, int lodStride)
        {
            // fixed keeps the array from moving while its address is in use. (rawDimen + 3) / 4 is
            // the LOD size, 3 for rawDimen 10.
            fixed (byte* dst = lodBuffer)
            {
                Update_LOD2_Pointers(raw.Ptr, rawStride, rawDimen, dst, lodStride, 4, (rawDimen + 3) / 4);
            }
        }

        public static void Update_LOD2Texel(MMapData raw, int rawStride, int rawDimen, byte[] lodBuffer, int lodStride, int lodX, int lodY)
        {
            SubSampledLOD_GeneralOptimised.Update_GeneralSolutionTexel(raw, rawStride, rawDimen, 2, lodBuffer, lodStride, lodX, lodY);
        }

        private static unsafe void Update_LOD2_Pointers(byte* srcData, int rawStride, int rawDimen, byte* dstData, int dstStride, int subSampleDimen, int lodDimen)
        {
            byte* currentDst = dstData;
            int fullBlockCount = rawDimen / 8;
            // Each raw byte yields two LOD cells, so each row writes 2 × masksBlockCount bytes.
            // For rawDimen 10 that is 4, one more than lodDimen, so dstStride must leave room for
            // them.
            int masksBlockCount = (rawDimen + 7) / 8; // Actual block count (for masks)
            for (int y = 0; y < lodDimen; y++)
            {
                byte* currentDstP0 = currentDst;
                // Rows past the grid are clipped: with rawDimen 10, only 2 rows remain for y = 2.
                int yMax = Math.Min(4, rawDimen - y * 4);

                for (int x = 0; x < masksBlockCount; x++)
                {
                    int blockCountA = 0;
                    int blockCountB = 0;

                    // Top byte of the block: row y * 4, raw columns 8x to 8x + 7.
                    byte* currentSrc = srcData + (rawStride * (y * 4) + x);

                    int threshold = 4;
                    int highTreshold = 4;

                    int mask = 0xff;

                    if (x < fullBlockCount)
                    {
                        // Perfect full lod2 point
                    }
                    else if (x == fullBlockCount)
                    {
                        // raw_x is how many columns of the last byte lie inside the grid. rawDimen
                        // 14 gives 6, so the low nibble has 4 valid columns and the high one 2,
                        // and mask 0x3F drops the rest.
                        int raw_x = (rawDimen - 1) % 8 + 1;
                        threshold = Math.Min(raw_x, 4);
                        highTreshold = Math.Max(0, raw_x - 4);

                        mask = (1 << raw_x) - 1;
                    }
                    else
                    {
                        // lod2 block without any valid values in it, so leave as zero (bitcounts will be set to zero) and move on.
                        threshold = 0;
                        highTreshold = 0;
                        mask = 0;
                    }

                    for (int offsetY = 0; offsetY < yMax; offsetY++)
                    {
                        byte srcValue = (byte)(*currentSrc & mask);
                        currentSrc += rawStride;

                        byte srcValueLowNibble = (byte)(srcValue & 0x0f);
                        // The high nibble is counted in place without shifting, since only the
                        // number of set bits matters.
                        byte srcValueHighNibble = (byte)(srcValue & 0xf0);

                        blockCountA += SparseBitcount(srcValueLowNibble);
                        blockCountB += SparseBitcount(srcValueHighNibble);
                    }
                    // The valid-cell count is columns times rows. A nibble with no valid columns
                    // has count 0, which maps to 0.
                    blockCountA = SubSampledLOD_Lod2Optimised.CalculateScaled(blockCountA, threshold * yMax);
                    blockCountB = SubSampledLOD_Lod2Optimised.CalculateScaled(blockCountB, highTreshold * yMax);

                    blockCountA = (blockCountA * 255) / 15;
                    blockCountB = (blockCountB * 255) / 15;

                    // Cell 2x takes the low nibble and cell 2x + 1 the high one, and each is
                    // written only if lower than the current byte.
                    if (*currentDstP0 > (byte)blockCountA)
                    {
                        *currentDstP0 = (byte)blockCountA;
                    }
                    currentDstP0++;
                    if (*currentDstP0 > (byte)blockCountB)
                    {
                        *currentDstP0 = (byte)blockCountB;
                    }
                    currentDstP0++;
                }

                currentDst += dstStride;
            }
        }
    }
}
