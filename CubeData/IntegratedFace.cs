/*
 * Keeps a face's file-backed cubelet bits and its two coverage maps consistent. Single clears go
 * through ClearMicrocube, which recomputes only the LOD cells over that cubelet, while bulk
 * changes rebuild the maps from Raw. Server LOD0 data never clears bits directly: differences go
 * into the shared Lod0DelayedDiffs queue and are applied by FlushLod0DelayedDiffs. StandaloneFace
 * wraps the same Raw, so its clears change these bits without touching m_lod2 or m_lod4.
 */
using System.IO;
using UnityEngine;

namespace CubeData
{
    /// <summary>
    /// One face: its cubelet bits and the LOD2 and LOD4 coverage maps kept in step with them.
    /// </summary>
    public class IntegratedFace
    {
        private int m_faceIndex;
        private Raw m_raw;
        private Lod m_lod2;
        private Lod m_lod4;
        private StandaloneFace m_standaloneFace;

        public IntegratedFace(int faceIndex, int capacity)
        {
            m_faceIndex = faceIndex;
            // Each face keeps its bits in its own file, f0.lod0 to f5.lod0, under the persistent
            // data path.
            m_raw = new Raw(capacity, Path.Combine(Application.persistentDataPath, "f" + faceIndex + ".lod0"));
            m_lod2 = new Lod(2, capacity);
            m_lod4 = new Lod(4, capacity);
            m_standaloneFace = new StandaloneFace(m_raw);
        }

        public int FaceIndex
        {
            get { return m_faceIndex; }
        }

        public Raw Raw
        {
            get { return m_raw; }
        }

        public Lod LOD2
        {
            get { return m_lod2; }
        }

        public Lod LOD4
        {
            get { return m_lod4; }
        }

        public StandaloneFace StandaloneFace
        {
            get { return m_standaloneFace; }
        }

        public bool GetMicrocube(Point p)
        {
            return m_raw.Get(p);
        }

        public void ClearMicrocube(Point p)
        {
            // Absent or off-face cubelets return here, so the maps are updated only on a real
            // change.
            if (!m_raw.Get(p))
            {
                return;
            }
            m_raw.ClearRect(p.X, p.Y, p.X + 1, p.Y + 1);
            // Update recomputes just the cell at x >> lod, y >> lod: cubelet (37, 5) touches LOD2
            // cell (9, 1) and LOD4 cell (2, 0).
            m_lod2.Update(m_raw, p.X, p.Y);
            m_lod4.Update(m_raw, p.X, p.Y);
        }

        /// <summary>
        /// Takes the server's LOD0 of an area (1 bit per cubelet, 1 = present, rows of
        /// ceil(width/8) bytes). Cubelets gone there but present here are queued as delayed diffs
        /// rather than cleared; returns whether any were.
        /// </summary>
        public bool SetMicrocubeData(byte[] data, int startx, int starty, int width, int height)
        {
            bool differed = false;
            // Rows are whole bytes, so width 10 gives 2 bytes per row with the last 6 bits unused.
            int rowBytes = (width + 7) / 8;
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Only cubelets present here but absent on the server count; the reverse never
                    // restores one. Off-face points read as absent and are skipped.
                    if ((data[y * rowBytes + (x >> 3)] & (1 << (x & 7))) == 0 && m_raw.Get(new Point(startx + x, starty + y)))
                    {
                        Lod0DelayedDiffs.Instance.Add(startx + x, starty + y);
                        differed = true;
                    }
                }
            }
            return differed;
        }

        public void FlushLod0DelayedDiffs()
        {
            int x, y;
            // The queue holds no face index, so its points are cleared on this face. Points that
            // are already cleared do nothing in ClearMicrocube.
            while (Lod0DelayedDiffs.Instance.Size() > 0)
            {
                Lod0DelayedDiffs.Instance.PopRandomXY(out x, out y);
                ClearMicrocube(new Point(x, y));
            }
        }

        public void DebugClearRegion(Rectangle rect)
        {
            // Clipped to the live dimension, after which the maps are rebuilt whole rather than
            // cell by cell.
            rect.Intersect(new Rectangle(m_raw.Dimen));
            m_raw.ClearRect(rect.X, rect.Y, rect.X + rect.Width, rect.Y + rect.Height);
            m_lod2.Rebuild(m_raw);
            m_lod4.Rebuild(m_raw);
        }

        /// <summary>
        /// A random LOD4 cell: its index in LOD4.Data, its value and its position on the LOD4 map.
        /// </summary>
        public void GetRandomLocationAndData(out int index, out byte data, out int x, out int y, System.Random random)
        {
            x = random.Next(m_lod4.Dimen);
            y = random.Next(m_lod4.Dimen);
            // The index uses Stride, the allocated width, while x and y stay inside the live
            // Dimen. For example, capacity 4096 with dimen 100 gives a stride of 256 and a Dimen
            // of 7.
            index = y * m_lod4.Stride + x;
            data = m_lod4.Data[index];
        }

        internal void Resize(int dimen)
        {
            // Storage keeps its capacity; only the live dimensions shrink or grow.
            m_raw.Dimen = dimen;
            m_lod2.Resize(dimen);
            m_lod4.Resize(dimen);
        }

        internal void Reset(bool clear)
        {
            if (clear)
            {
                m_raw.Fill();
                m_lod2.Fill();
                m_lod4.Fill();
            }
            else
            {
                // The bits on disk are kept and both maps are recomputed from them.
                m_lod2.Rebuild(m_raw);
                m_lod4.Rebuild(m_raw);
            }
        }
    }
}
