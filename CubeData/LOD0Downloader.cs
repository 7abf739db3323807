using UnityEngine;
using System;

namespace CubeData
{
	public class LOD0Downloader : AsyncDownloaderBase
	{
		private struct InterestedArea {
			public int Dimension;
			public int Face;
			public int X;
			public int Y;
			public int Width;
			public int Height;

			public string RequestString {
				get {
					return	Dimension.ToString("x4") + "." +
							Face.ToString("x1") + "." +
							X.ToString("x3") + "." +
							Y.ToString("x3") + "." +
							Width.ToString("x3") + "." +
							Height.ToString("x3");
				}
			}

			/// <summary>
			/// Bytes for one bit per cell, rows padded to whole bytes: width 20 gives 3 bytes per
			/// row.
			/// </summary>
			public int ExpectedPayload {
				get {
					int wholeStride = Width / 8;
					int partialStride = Width % 8 == 0 ? 0 : 1;
					int totalStride = wholeStride + partialStride;
					return totalStride * Height;
				}
			}
		}

		private InterestedArea? m_interestedArea;
		private InterestedArea? m_requestedArea;

		public LOD0Downloader(CubeManager cubeManager)
			:base(cubeManager, "LOD0_DOWNLOADER", NetworkAccess.Api.LOD0, "get_lod0") {
			PollPeriod = 1f;
		}

		/// <summary>
		/// X is rounded down to a multiple of 8; width is then rounded up to a multiple of 8, e.g.
		/// 13 becomes 16.
		/// </summary>
		public void SetInterestedArea(int face, int x, int y, int width, int height) {
			// pull to nearest cublet row/column, must be 8px wide starting on 8th px.
			width += Math.Min(x, 0);
			height += Math.Min(y, 0);
			x = Math.Max(x, 0);
			y = Math.Max(y, 0);
			width += x & 7;
			x &= ~7;
			
			width = ((width-1) | 7) + 1;
			
			m_interestedArea = new InterestedArea {
				X=x, Y=y, Width=width, Height=height, Dimension=Manager.Dimen, Face=face
			};
		}
		
		/// <summary>
		/// Delayed diffs are flushed while the area is still known, since flushing needs its face.
		/// </summary>
		public void SetUninterested() {
			FlushAllDelayedDiffData();
			m_interestedArea = null;
		}
		
		public void FlushAllDelayedDiffData() {
			if (m_interestedArea != null) {
				IFace face = Manager.GetFace(m_interestedArea.Value.Face);
				face.FlushLod0DelayedDiffs(); // flush out any LOD0 diffs waiting to be applied in expectation of an LOD0 full download.
			}
		}
		
		protected override bool BuildRequest(WWWForm form) {
			if (Manager.GameOver)
			{
				// Lodo diffs don't not contain enough information to correctly
				// reverse the clears done by this game.
				// While we could request a full Lod0 each time, the network
				// overhead would not be worth it.
				return false;
			}

			if (!Manager.RegisteredPlayer()) {
				// Too early, don't proceed
				return false;
			}
			if (!Manager.RegisteredAndActive ) {
				// Too early, don't proceed
				return false;
			}
			if(m_interestedArea==null) {
				// Not interested, don't download
				return false;
			}
			// Bandwidth is reserved per request against the expected payload.
			if(!NetworkAccess.m_DownloadBandwidth.Permission(m_interestedArea.Value.ExpectedPayload)) {
				return false;
			}
			// The area is frozen here so the response is matched to what was asked even if
			// interest changes meanwhile.
			m_requestedArea = m_interestedArea;
			form.AddField("lod","0");
			form.AddField("args", m_requestedArea.Value.RequestString);
			form.AddField("dimen", m_requestedArea.Value.Dimension);
			return true;
		}
		
		protected override void HandleServerErrorCode(int code) {
			if( code == NetworkAccess.CURIOSITY_ERROR_SERVER_AHEAD_OF_CLIENT ) {
				Manager.ResetNetworkOperationTimers();
			}
			base.HandleServerErrorCode(code);
		}
		
		protected override void ProcessResponse(NetworkAccess.ServerResponse response) {
			NetworkAccess.m_DownloadBandwidth.Used(response.Data.Length);
			InterestedArea area = m_requestedArea.Value;
			if( area.Dimension != Manager.Dimen ) {
				// not interested
				return;
			}
			
			if( !response.Parameters.ContainsKey("type" ) ) {
				return;
			}
			String pType = response.Parameters["type"].ToString();
			if( String.Compare(pType, "NULL", StringComparison.OrdinalIgnoreCase) == 0 ) {
				return;
			}
			if( String.Compare(pType, "FULL", StringComparison.OrdinalIgnoreCase ) != 0 ) {
				return;
			}
			int compressedSize = response.PayloadLength;
			byte[] decompressed = NetworkAccess.Decompress(response.Data, response.DataOffset, compressedSize, area.ExpectedPayload);
			if (decompressed == null) {
				return;
			}
			// Any size other than the exact bitmap size is dropped.
			if( decompressed.Length != area.ExpectedPayload ) {
				return;
			}

			IFace face = Manager.GetFace(area.Face);
			bool changed = face.SetMicrocubeState(decompressed, area.X, area.Y, area.Width, area.Height);
		}

		public void ClearDelayedDiffs()
		{
			int pop;
			Lod0DelayedDiffs.Instance.PopAll(out pop);
		}
	}


}
