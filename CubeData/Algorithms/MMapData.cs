/*
 * Owns a fixed-size unmanaged byte buffer from the native _MMalloc, which is given a file name and
 * a fill byte. When that library or export is missing, it falls back to Marshal.AllocHGlobal
 * filled by hand. The buffer is exposed through an indexer and as a raw pointer, Length records
 * the requested size, and SyncAll forwards to a native export that has no fallback.
 */
using System;
using System.Runtime.InteropServices;

namespace CubeData.Algorithms
{
    public class MMapData
    {
        [DllImport("native")]
        private static extern unsafe byte* _MMalloc(int nSize, [MarshalAs(UnmanagedType.LPStr)] string pFile, byte landfill);
        [DllImport("native")]
        private static extern void _MSyncAll();

        private unsafe byte* m_internal;
        private int m_length;

        public unsafe MMapData(int size, string name, byte landfill)
        {
            Console.WriteLine("MMapData {0} - {1} - {2}", size, name, 8);
            m_length = size;
            try
            {
                m_internal = _MMalloc(size, name, landfill);
            }
            catch (System.Exception e) when (e is System.EntryPointNotFoundException || e is System.DllNotFoundException)
            {
                // Fallback when _MMalloc or its library is absent; the memory is filled with landfill
                // by hand so both paths start with the same contents.
                m_internal = (byte*)Marshal.AllocHGlobal(size);
                for(int i = 0; i < size; i++)
                {
                    m_internal[i] = landfill;
                }
            }
        }

        /// <summary>
        /// There is no bounds check, so i must lie in [0, Length).
        /// </summary>
        public unsafe byte this[int i]
        {
            get { return m_internal[i]; }
            set { m_internal[i] = value; }
        }

        public int Length
        {
            get { return m_length; }
        }

        public unsafe byte* Ptr
        {
            get { return m_internal; }
        }

        public static void SyncAll()
        {
            _MSyncAll();
        }
    }
}
