/*
 * Polls the server for one face's LOD2 data and applies only full-size payloads. It writes each
 * payload into the face's LOD2 store and derives the face's microcube data from it. The request
 * args encode the dimension and the face in hex.
 */
using UnityEngine;

namespace CubeData
{
	public class LOD2Downloader : LODDownloaderBase
	{
		private bool m_interested;
		private int m_face;
		
		public LOD2Downloader(CubeManager cubeManager, int face)
			:base(cubeManager, 2, NetworkAccess.Api.LOD2) {
			m_face = face;
			PollPeriod = 1f;
		}
		
		public void SetInterested() {
			m_interested = true;
		}
		public void SetUninterested() {
			m_interested = false;
		}
		
		protected override string RequestArgs {
			get {
				return RequestedDimension.ToString("x4") + "." + m_face.ToString("x1");
			}
		}
		
		protected override bool IsInterested () {
			return m_interested;
		}
		
		protected override void ApplyPatch (byte[] data)
		{
			
			// only accept full updates
			if( data.Length != ExpectedPayload ) {
				return;
			}

			IntegratedFace face = Manager.Cube.GetFace(m_face);
			face.LOD2.Inject4bppData(data, 0, ExpectedStride);
			face.StandaloneFace.SetMicrocubeDataFromLOD2(face.LOD2.Dimen, data, ExpectedStride);
		}
		
		private int ExpectedStride {
			get {
				// Two 4-bit cells per byte: dimension 100 gives 25 cells per row packed into 13
				// bytes, so the payload is 13 times 25, or 325 bytes.
				int stride = RequestedDimension/4 + (RequestedDimension%4==0?0:1);
				return stride/2 + (stride&1);
			}
		}
		public override int ExpectedPayload {
			get {
				int wholeStride = RequestedDimension/4 + (RequestedDimension%4==0?0:1);
				int totalStride = wholeStride/2 + (wholeStride&1);
				return totalStride * wholeStride;
			}
		}
	}
}
