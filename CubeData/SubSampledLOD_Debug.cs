/*
 * Reference version of the LOD operations; it tests every raw bit one at a time. The raw grid
 * stores one bit per cell, LSB first, with row y starting y * rawStride bytes in. Each LOD cell
 * covers a square of 2^lod raw cells, clipped at the grid edge. Its set-bit count is mapped to
 * 0..15 by CalculateScaled, then stretched to 0..255, and SetLOD stores it only if it is lower
 * than the buffer's current byte.
 */
using System;
using System.Linq;

using CubeData.Algorithms;

namespace CubeData
{
    public class SubSampledLOD_Debug
    {
        public static void Inject4bppSubSampledData(int lodDimen, byte[] srcBuffer, int srcByteOffset, int srcStride, byte[] dstBuffer, int dstStride)
        {
            for (int y = 0; y < lodDimen; y++)
            {
                for (int x = 0; x < lodDimen; x++)
                {
                    // Each source byte holds two 4-bit values: even x reads the low nibble and odd
                    // x the high one. For a byte 0x3A, x = 0 gives 10 and x = 1 gives 3.
                    int val = (srcBuffer[srcByteOffset + y * srcStride + ((x / 2))] >> (((x & 1) * 4))) & 0x0f;
                    // Stretches 0..15 to 0..255 in steps of 17, so 10 becomes 170.
                    int realVal = val * 255 / 15;
                    SetLOD(dstBuffer, dstStride, x, y, (byte)realVal);
                }
            }
        }

        private static int CountMicrocubesSetAtPoint(MMapData raw, int rawStride, int subSampleDimen, int x, int y, int thisSubSampleXDimen, int thisSubSampleYDimen)
        {
            int count = 0;
            int subSampleBaseXOffset = x * subSampleDimen;
            int subSampleBaseYOffset = y * subSampleDimen;

            for (int subSampleCrossY = 0; subSampleCrossY < thisSubSampleYDimen; subSampleCrossY++)
            {
                int rawY = subSampleBaseYOffset + subSampleCrossY;
                for (int subSampleCrossX = 0; subSampleCrossX < thisSubSampleXDimen; subSampleCrossX++)
                {
                    int rawX = subSampleBaseXOffset + subSampleCrossX;
                    // Cell (rawX, rawY) is bit rawX & 7 of byte rawX / 8 in its row; rawX = 13
                    // reads bit 5 of byte 1.
                    int rawValueOffset = rawY * rawStride + (rawX / 8);
                    int rawValueShift = rawX & 7;
                    if ((raw[rawValueOffset] & (1 << rawValueShift)) > 0)
                    {
                        count++;
                    }
                }
            }
            return count;
        }

        /// <summary>
        /// Maps a count of set cells out of subSampleMax to 0..15. Zero stays 0; otherwise the
        /// result is 1 + (count - 1) * 14 / (subSampleMax - 1), so a full area gives 15. For a 4×4
        /// area, 8 set cells give 7 * 14 / 15 + 1 = 7. A one-cell area returns before the division,
        /// which would otherwise divide by zero.
        /// </summary>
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
        /// Only lowers a cell: the stored value becomes the minimum of old and new. A cell already
        /// at 0 never changes, so the buffer needs a high starting value for fresh results to
        /// appear.
        /// </summary>
        private static void SetLOD(byte[] buffer, int stride, int x, int y, byte value)
        {
            int offset = (y * stride) + x;
            if (value < buffer[offset])
            {
                buffer[offset] = value;
            }
        }

        public static void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride)
        {
            int subSampleDimen = 1 << lod;
            // Ceiling division: rawDimen 10 at lod 2 gives 3 LOD cells per side.
            int lodDimen = ((rawDimen + subSampleDimen - 1) / subSampleDimen);
            for (int lodY = 0; lodY < lodDimen; lodY++)
            {
                for (int lodX = 0; lodX < lodDimen; lodX++)
                {
                    // Edge cells are clipped. With rawDimen 10 and lod 2, the last column covers
                    // 10 - 8 = 2 raw columns, so subSampleMax there is 2 × 4 = 8.
                    int thisSubSampleXDimen = Math.Min(subSampleDimen, rawDimen - (lodX * subSampleDimen));
                    int thisSubSampleYDimen = Math.Min(subSampleDimen, rawDimen - (lodY * subSampleDimen));

                    int count = CountMicrocubesSetAtPoint(rawBuffer, rawStride, subSampleDimen, lodX, lodY, thisSubSampleXDimen, thisSubSampleYDimen);
                    int subSampleMax = thisSubSampleXDimen * thisSubSampleYDimen;

                    int scaled = CalculateScaled(count, subSampleMax);

                    scaled = (scaled * 255) / 15;

                    SetLOD(lodBuffer, lodStride, lodX, lodY, (byte)scaled);
                }
            }
        }

        public static void UpdateSubSampledData(MMapData rawBuffer, int rawStride, int rawDimen, int lod, byte[] lodBuffer, int lodStride, int lodX, int lodY)
        {
            int subSampleDimen = 1 << lod;
            int lodDimen = ((rawDimen + subSampleDimen - 1) / subSampleDimen);
            // Rejects a cell outside the LOD grid before any buffer is read.
            if(lodX < 0 || lodX >= lodDimen || lodY < 0 || lodY >= lodDimen)
            {
                throw new System.ArgumentException();
            }

            int thisSubSampleXDimen = Math.Min(subSampleDimen, rawDimen - (lodX * subSampleDimen));
            int thisSubSampleYDimen = Math.Min(subSampleDimen, rawDimen - (lodY * subSampleDimen));

            int count = CountMicrocubesSetAtPoint(rawBuffer, rawStride, subSampleDimen, lodX, lodY, thisSubSampleXDimen, thisSubSampleYDimen);
            int subSampleMax = thisSubSampleXDimen * thisSubSampleYDimen;

            int scaled = CalculateScaled(count, subSampleMax);

            scaled = (scaled * 255) / 15;

            SetLOD(lodBuffer, lodStride, lodX, lodY, (byte)scaled);
        }
    }
}
