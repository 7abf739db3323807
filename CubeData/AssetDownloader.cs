/*
 * Downloads assets one at a time for AssetManager. Ids queued by RequestAssetDownload are taken
 * one per request in BuildRequest and sent to the "get_asset" script. Each outcome goes back
 * through Manager.AssetManager.HandleAssetDownloaded, with the payload bytes or with null on a
 * server error code. A malformed response puts the id back at the queue's tail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace CubeData
{
    public class AssetDownloader : AsyncDownloaderBase
    {
        private Queue<int> m_assetRequests;
        private int m_currentAssetRequest;

        public AssetDownloader(CubeManager cubeManager)
            : base(cubeManager, "ASSET_DOWNLOADER", NetworkAccess.Api.AssetDownloader, "get_asset")
        {
            this.m_assetRequests = new Queue<int>();
            // With a zero poll period, the base Update starts a new request once the previous one
            // is done and the whole-second clock has moved past the last request time; a request
            // sent at second 12 lets the next one start at second 13.
            base.PollPeriod = 0f;
        }

        protected override bool BuildRequest(WWWForm form)
        {
            if (base.Manager.GameOver)
            {
                return false;
            }
            if (!base.Manager.RegisteredAndActive)
            {
                return false;
            }
            if (this.m_assetRequests.Count == 0)
            {
                return false;
            }


            // The id leaves the queue here, before the request is sent, and is remembered so the
            // response handlers know which asset the reply belongs to.
            m_currentAssetRequest = this.m_assetRequests.Dequeue();
            form.AddField("asset", m_currentAssetRequest.ToString());
            form.AddField("extension",Manager.Extension);
            return true;
        }

        protected override void HandleBadServerResponse(NetworkAccess.BadServerResponseException ex)
        {
            this.m_assetRequests.Enqueue(m_currentAssetRequest);
            this.m_currentAssetRequest = -1;
        }

        protected override void HandleServerErrorCode(int code)
        {
            // A null payload makes AssetManager mark the asset Error, which it retries only after
            // its error timeout.
            Manager.AssetManager.HandleAssetDownloaded(m_currentAssetRequest, null);
            this.m_currentAssetRequest = -1;
        }

        protected override void ProcessResponse(NetworkAccess.ServerResponse response)
        {
            // Bandwidth is charged for the whole response buffer, while only PayloadLength bytes
            // starting at DataOffset are copied out as the asset.
            NetworkAccess.m_DownloadBandwidth.Used(response.Data.Length);
            byte[] data = new byte[response.PayloadLength];
            Buffer.BlockCopy(response.Data, response.DataOffset, data, 0, data.Length);
            Manager.AssetManager.HandleAssetDownloaded(m_currentAssetRequest, data);
            this.m_currentAssetRequest = -1;
        }

        public void RequestAssetDownload(int revision)
        {
            // Skips ids already queued or currently in flight, so repeated requests for one
            // revision produce a single download.
            if (!this.m_assetRequests.Contains(revision) && (this.m_currentAssetRequest != revision))
            {
                this.m_assetRequests.Enqueue(revision);
            }
        }
    }
}
