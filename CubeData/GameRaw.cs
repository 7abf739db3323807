/*
 * Exposes a Raw through IRaw by forwarding its data and stride.
 */
using CubeData.Algorithms;

namespace CubeData
{
	public class GameRaw: IRaw
	{
		private Raw m_raw;

		public GameRaw(Raw raw)
		{
			m_raw = raw;
		}

		public MMapData Data {
			get {
				return m_raw.Data;
			}
		}
		
		public int Stride {
			get {
				return m_raw.Stride;
			}
		}
	}
}
