/*
 * Computes the same LOD values as the debug code, but counts a row's bits a byte at a time with a
 * hardware population count. Update_GeneralSolution walks every LOD cell, and
 * Update_GeneralSolutionTexel checks and updates one. Both go through UpdateTexel, which clips the
 * cell to the raw grid, scales the count to 0..255 and only ever lowers the stored byte.
 */
using System;
using System.Numerics;

using CubeData.Algorithms;

namespace CubeData
{
    public static class SubSampledLOD_GeneralOptimised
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

        public static void Update_GeneralSolution(MMapData raw, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride)
        {
            // Shift form of the ceiling division by 2^lod.
            int lodDimen = (rawDimen + (1 << lod) - 1) >> lod;
            for (int lodY = 0; lodY < lodDimen; lodY++)
            {
                for (int lodX = 0; lodX < lodDimen; lodX++)
                {
                    UpdateTexel(raw, rawStride, rawDimen, lod, lodBuffer, lodStride, lodX, lodY);
                }
            }
        }

        public static void Update_GeneralSolutionTexel(MMapData raw, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
        {
            int lodDimen = (rawDimen + (1 << lod) - 1) >> lod;
            if (lodX < 0 || lodX >= lodDimen || lodY < 0 || lodY >= lodDimen)
            {
                throw new ArgumentException();
            }
            UpdateTexel(raw, rawStride, rawDimen, lod, lodBuffer, lodStride, lodX, lodY);
        }

        /// <summary>
        /// Counts the set bits of the cell's rows a byte at a time, masking the columns outside it.
        /// </summary>
        private static unsafe void UpdateTexel(MMapData raw, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
        {
            int subSampleDimen = 1 << lod;
            int x0 = lodX * subSampleDimen;
            int y0 = lodY * subSampleDimen;
            // Clipping the far bounds to rawDimen makes edge cells smaller, and the scaling below
            // divides by this clipped area.
            int x1 = Math.Min(x0 + subSampleDimen, rawDimen);
            int y1 = Math.Min(y0 + subSampleDimen, rawDimen);
            int count = 0;
            for (int y = y0; y < y1; y++)
            {
                byte* row = raw.Ptr + y * rawStride;
                for (int x = x0; x < x1; )
                {
                    // Takes the run of columns up to the next byte boundary or the cell's end. For
                    // x0 = 4 and x1 = 12, it counts byte 0 under mask 0xF0, then byte 1 under mask
                    // 0x0F.
                    int bits = Math.Min(8 - (x & 7), x1 - x);
                    count += BitOperations.PopCount((uint)(row[x >> 3] & (((1 << bits) - 1) << (x & 7))));
                    x += bits;
                }
            }
            int scaled = (CalculateScaled(count, (x1 - x0) * (y1 - y0)) * 255) / 15;
            int offset = lodY * lodStride + lodX;
            if (scaled < lodBuffer[offset])
            {
                lodBuffer[offset] = (byte)scaled;
            }
        }
    }
}
