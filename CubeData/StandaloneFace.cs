using System;

namespace CubeData
{
    /// <summary>
    /// The cubelet bits of one face on their own; coarser server data only ever empties them.
    /// </summary>
    public class StandaloneFace
    {
        private Raw m_raw;

        public StandaloneFace(Raw raw)
        {
            m_raw = raw;
        }

        public Raw Raw
        {
            get { return m_raw; }
        }

        /// <summary>
        /// An empty (0) LOD2 cell empties its 4x4 cubelets. d holds 4 bits per cell, low nibble
        /// first, stride bytes per row.
        /// </summary>
        public void SetMicrocubeDataFromLOD2(int lod2Dimen, byte[] d, int stride)
        {
            for (int y = 0; y < lod2Dimen; y++)
            {
                for (int x = 0; x < lod2Dimen; x++)
                {
                    if (Nibble(d, y * stride, x) == 0)
                    {
                        m_raw.ClearRect(x * 4, y * 4, x * 4 + 4, y * 4 + 4);
                    }
                }
            }
        }

        /// <summary>
        /// An empty (0) LOD4 cell empties its 16x16 cubelets and the 4x4 LOD2 cells over them.
        /// </summary>
        public void SetMicrocubeAndLOD2DataFromLOD4(int lod4Dimen, byte[] d, int offset, int stride, byte[] lod2Data, int lod2Stride)
        {
            int lod2Dimen = (m_raw.Dimen + 3) / 4;
            for (int y = 0; y < lod4Dimen; y++)
            {
                for (int x = 0; x < lod4Dimen; x++)
                {
                    if (Nibble(d, offset + y * stride, x) != 0)
                    {
                        continue;
                    }
                    m_raw.ClearRect(x * 16, y * 16, x * 16 + 16, y * 16 + 16);
                    for (int y2 = y * 4; y2 < Math.Min(y * 4 + 4, lod2Dimen); y2++)
                    {
                        for (int x2 = x * 4; x2 < Math.Min(x * 4 + 4, lod2Dimen); x2++)
                        {
                            lod2Data[y2 * lod2Stride + x2] = 0;
                        }
                    }
                }
            }
        }

        private static int Nibble(byte[] d, int rowOffset, int x)
        {
            return (d[rowOffset + (x >> 1)] >> ((x & 1) * 4)) & 0x0F;
        }
    }
}
