using System;
using System.IO;
using CubeData.Algorithms;

namespace CubeData
{
    /// <summary>
    /// One bit per cubelet (1 = present), bit x&amp;7 of byte y*Stride + x/8, kept in a file under
    /// the persistent data path so a face survives a restart.
    /// </summary>
    public class Raw
    {
        private MMapData m_data;
        private int m_stride;
        private int m_dimen;

        public Raw(int capacity, string fileName)
        {
            m_stride = (capacity + 7) / 8;
            m_dimen = capacity;
            Directory.CreateDirectory(Path.GetDirectoryName(fileName));
            m_data = new MMapData(m_stride * capacity, fileName, 0xFF);
        }

        public MMapData Data
        {
            get { return m_data; }
        }

        public int Stride
        {
            get { return m_stride; }
        }

        public int Dimen
        {
            get { return m_dimen; }
            internal set { m_dimen = value; }
        }

        public bool Get(Point p)
        {
            if (p.X < 0 || p.Y < 0 || p.X >= m_dimen || p.Y >= m_dimen)
            {
                return false;
            }
            return (m_data[p.Y * m_stride + (p.X >> 3)] & (1 << (p.X & 7))) != 0;
        }

        /// <summary>
        /// Clears the cubelets of [x0,x1) x [y0,y1) that lie on the face.
        /// </summary>
        internal void ClearRect(int x0, int y0, int x1, int y1)
        {
            x0 = Math.Max(x0, 0);
            y0 = Math.Max(y0, 0);
            x1 = Math.Min(x1, m_dimen);
            y1 = Math.Min(y1, m_dimen);
            for (int y = y0; y < y1; y++)
            {
                int row = y * m_stride;
                for (int x = x0; x < x1; )
                {
                    if ((x & 7) == 0 && x + 8 <= x1)
                    {
                        m_data[row + (x >> 3)] = 0;
                        x += 8;
                    }
                    else
                    {
                        m_data[row + (x >> 3)] &= (byte)~(1 << (x & 7));
                        x++;
                    }
                }
            }
        }

        internal void Fill()
        {
            for (int i = 0; i < m_data.Length; i++)
            {
                m_data[i] = 0xFF;
            }
        }
    }
}
