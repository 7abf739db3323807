namespace CubeData
{
    /// <summary>
    /// The six faces, allocated once at the size given; Resize only changes the live dimension.
    /// </summary>
    public class Cube
    {
        public const int MAX_CUBE_DIMEN = 4096;
        public const int MIN_CUBE_DIMEN = 90;

        private IntegratedFace[] m_faces = new IntegratedFace[6];
        private int m_dimen;

        public Cube(int dimen)
        {
            m_dimen = dimen;
            for (int i = 0; i < 6; i++)
            {
                m_faces[i] = new IntegratedFace(i, dimen);
            }
        }

        public int Dimen
        {
            get { return m_dimen; }
        }

        public IntegratedFace GetFace(int faceIndex)
        {
            return m_faces[faceIndex];
        }

        public void Resize(int dimen)
        {
            m_dimen = dimen;
            foreach (IntegratedFace face in m_faces)
            {
                face.Resize(dimen);
            }
        }

        /// <summary>
        /// true: a new layer, every cubelet present and the maps full. false: the cubelets kept
        /// on disk stay and the maps are rebuilt from them.
        /// </summary>
        public void Reset(bool clear)
        {
            foreach (IntegratedFace face in m_faces)
            {
                face.Reset(clear);
            }
        }
    }
}
