using System;
using System.Collections.Generic;

namespace CubeData
{
    /// <summary>
    /// Cubelets of the face of interest that the server's LOD0 shows gone but that are still
    /// present here; the game pops them one by one as other players' clears.
    /// </summary>
    public class Lod0DelayedDiffs
    {
        public static readonly Lod0DelayedDiffs Instance = new Lod0DelayedDiffs();

        private List<int> m_list = new List<int>();
        private HashSet<int> m_set = new HashSet<int>();
        private Random m_random = new Random();

        internal void Add(int x, int y)
        {
            int key = (y << 16) | x;
            if (m_set.Add(key))
            {
                m_list.Add(key);
            }
        }

        public int Size()
        {
            return m_list.Count;
        }

        /// <summary>
        /// Gives -1, -1 when there is nothing left.
        /// </summary>
        public void PopRandomXY(out int x, out int y)
        {
            if (m_list.Count == 0)
            {
                x = -1;
                y = -1;
                return;
            }
            int index = m_random.Next(m_list.Count);
            int key = m_list[index];
            m_list[index] = m_list[m_list.Count - 1];
            m_list.RemoveAt(m_list.Count - 1);
            m_set.Remove(key);
            x = key & 0xFFFF;
            y = key >> 16;
        }

        public void PopAll(out int count)
        {
            count = m_list.Count;
            m_list.Clear();
            m_set.Clear();
        }
    }
}
