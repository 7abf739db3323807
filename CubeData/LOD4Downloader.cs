/*
 * Polls the server for LOD4 data covering all six faces at once. A full-size payload has each
 * face's slice injected into that face's LOD4 store, which also derives its microcube and LOD2
 * data. Interest can only be switched on here.
 */
using UnityEngine;

namespace CubeData
{
	public class LOD4Downloader : LODDownloaderBase
	{
		private bool m_interested;

		public LOD4Downloader (CubeManager cubeManager)
		: base(cubeManager, 4, NetworkAccess.Api.LOD4) {
			PollPeriod = 1f;
		}
	
		public void SetInterested() {
			m_interested = true;
		}
		
		protected override string RequestArgs {
			get {
				return RequestedDimension.ToString("x4");
			}
		}
		
		protected override bool IsInterested() {
			return m_interested;
		}

		protected override void ApplyPatch (byte[] data)
		{
			// only accept full updates
			if (data.Length != ExpectedPayload) {
				return;
			}
			
			for (int f = 0; f < 6; ++f) {
				IntegratedFace face = Manager.Cube.GetFace(f);
				// Face f's slice starts at f times ExpectedStride times the face's LOD4 dimension.
				face.LOD4.Inject4bppData (data, f * ExpectedStride * face.LOD4.Dimen, ExpectedStride);
				face.StandaloneFace.SetMicrocubeAndLOD2DataFromLOD4 (face.LOD4.Dimen, data,
				                                                     f * ExpectedStride * face.LOD4.Dimen, ExpectedStride,
				                                                     face.LOD2.Data, face.LOD2.Stride);
			}
		}
		
		private int ExpectedStride {
			get {
				int stride = RequestedDimension/16 + (RequestedDimension%16==0?0:1);
				return stride/2 + (stride&1);
			}
		}
		public override int ExpectedPayload {
			get {
				// Dimension 128 gives 8 cells, packed into 4 bytes per row, over 8 rows per face:
				// 4 times 8 times 6 is 192 bytes.
				int wholeStride = RequestedDimension/16 + (RequestedDimension%16==0?0:1);
				int totalStride = wholeStride/2 + (wholeStride&1);
				return totalStride * wholeStride * 6;
			}
		}
	}
}
