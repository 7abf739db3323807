/*
 * Shared request and response logic for the LOD downloaders. A request is sent only when the game
 * is not over, the player is registered and active, the subclass is interested and bandwidth
 * allows. It carries the LOD level, the last applied revision, the dimension and the subclass
 * args. Replies for a dimension that has since changed are dropped. DIFF and FULL payloads are
 * decompressed, passed to ApplyPatch and then advance the revision, while NULL replies and
 * server-ahead errors can reset it to 0.
 */
using System;
using UnityEngine;

namespace CubeData
{
	public abstract class LODDownloaderBase : AsyncDownloaderBase
	{
		private int m_requestedDimension;
		private int m_lodRev;
		private int m_lod;
		public abstract int ExpectedPayload { get; }
		protected abstract String RequestArgs { get; }
		protected abstract bool IsInterested();
		protected abstract void ApplyPatch(byte[] data);

		public LODDownloaderBase(CubeManager cubeManager, int lod, NetworkAccess.Api api = NetworkAccess.Api.LOD0)
			:base(cubeManager, "LOD"+lod+"_DOWNLOADER", api, "get_lod"+lod) {
			m_lod = lod;
		}

		public void ResetRev() {
			m_lodRev = 0;
		}

		protected int RequestedDimension {
			get {
				return m_requestedDimension;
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
			if (!IsInterested()) {
				// not subscribed to this update yet.
				return false;
			}
			// Bandwidth is asked for one eighth of the expected payload.
			if (!NetworkAccess.m_DownloadBandwidth.Permission(ExpectedPayload/8)) {
				return false;
			}
			// Captured here so ProcessResponse can ignore a reply once the manager's dimension has
			// moved on.
			m_requestedDimension = Manager.Dimen;
			form.AddField ("lod", m_lod.ToString());
			form.AddField ("rev", m_lodRev.ToString());
			form.AddField ("dimen", m_requestedDimension);
			form.AddField ("args", RequestArgs);
			return true;
		}
		
		private void ProcessDiff(int revision, NetworkAccess.ServerResponse response) {
			int dataSize = response.Data.Length - response.DataOffset;
			// A diff is decompressed twice: first with no expected size (0), then to
			// ExpectedPayload bytes. The revision moves on only if both steps return data.
			byte[] decompressed = NetworkAccess.Decompress(response.Data, response.DataOffset, dataSize, 0);
			if (decompressed == null) {
				return;
			}
			
			byte[] patch = NetworkAccess.Decompress(decompressed, 0, decompressed.Length, ExpectedPayload);
			if (patch == null) {
				return;
			}
			
			ApplyPatch (patch);
			m_lodRev = revision;

		}

		private void ProcessFull(int revision, NetworkAccess.ServerResponse response) {
			int dataSize = response.Data.Length - response.DataOffset;
			byte[] decompressed = NetworkAccess.Decompress(response.Data, response.DataOffset, dataSize, ExpectedPayload);
			if (decompressed == null) {
				return;
			}
			
			ApplyPatch(decompressed);
			m_lodRev = revision;
		}
		
		protected override void HandleServerErrorCode(int code) {
			if( code == NetworkAccess.CURIOSITY_ERROR_SERVER_AHEAD_OF_CLIENT ) {
				// Resetting to 0 has the same effect as in ProcessNull: the next request asks from
				// revision 0.
				m_lodRev=0;
				Manager.ResetNetworkOperationTimers();
			}
			base.HandleServerErrorCode(code);
		}

		private void ProcessNull(int revision, NetworkAccess.ServerResponse response) {
			// if the server thought we were up to date, but we don't think we are,
			// trigger a rebootstrap.
			if( revision != m_lodRev ) {
				m_lodRev = 0;
			}
		}

		protected override void ProcessResponse(NetworkAccess.ServerResponse response) {
			NetworkAccess.m_DownloadBandwidth.Used(response.Data.Length);
			if( Manager.Dimen != m_requestedDimension ) {
				// not interested
				return;
			}
			
			if( !response.Parameters.ContainsKey("type" ) ) {
				return;
			}
			int revision;
			// Replies without a readable revision are ignored, and a type other than DIFF, FULL or
			// NULL does nothing.
			if( !response.TryGetInt32("revision", out revision) ) {
				return;
			}
			String pType = response.Parameters["type"].ToString();
			if( String.Compare(pType, "DIFF", StringComparison.OrdinalIgnoreCase) == 0 ) {
				ProcessDiff(revision, response);
			} else if( String.Compare(pType, "FULL", StringComparison.OrdinalIgnoreCase ) == 0 ) {
				ProcessFull(revision, response);
			} else if( String.Compare(pType, "NULL", StringComparison.OrdinalIgnoreCase) == 0 ) {
				ProcessNull(revision, response);
			}
		}
	}
}
