namespace CubeData
{
    /// <summary>
    /// Coverage map of one level (2: a cell per 4x4 cubelets, 4: per 16x16), 0 = empty .. 255 =
    /// full, Stride x Stride bytes of which Dimen x Dimen are live.
    /// </summary>
    public class Lod
    {
        private int m_lod;
        private int m_stride;
        private int m_dimen;
        private int m_rawDimen;
        private byte[] m_data;

        public Lod(int lod, int capacity)
        {
            m_lod = lod;
            m_stride = (capacity + (1 << lod) - 1) >> lod;
            m_data = new byte[m_stride * m_stride];
            Resize(capacity);
            Fill();
        }

        public byte[] Data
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
        }

        /// <summary>
        /// Texture coordinates of the face's far edge: the face spans rawDimen / 2^lod texels of
        /// the Stride-wide texture.
        /// </summary>
        public float TextureScale
        {
            get { return (float)m_rawDimen / (m_stride << m_lod); }
        }

        public void Inject4bppData(byte[] src, int offset, int srcStride)
        {
            Algorithms.Algorithms.Functions.Inject4bppSubSampledData(m_dimen, src, offset, srcStride, m_data, m_stride);
        }

        internal void Resize(int rawDimen)
        {
            m_rawDimen = rawDimen;
            m_dimen = (rawDimen + (1 << m_lod) - 1) >> m_lod;
        }

        internal void Fill()
        {
            for (int i = 0; i < m_data.Length; i++)
            {
                m_data[i] = 255;
            }
        }

        internal void Update(Raw raw, int x, int y)
        {
            Algorithms.Algorithms.Functions.UpdateSubSampledData(raw.Data, raw.Stride, raw.Dimen, m_lod, m_data, m_stride, x >> m_lod, y >> m_lod);
        }

        internal void Rebuild(Raw raw)
        {
            Fill();
            Algorithms.Algorithms.Functions.UpdateSubSampledData(raw.Data, raw.Stride, raw.Dimen, m_lod, m_data, m_stride);
        }
    }
}
