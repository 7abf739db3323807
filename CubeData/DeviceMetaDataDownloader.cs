/*
 * Each poll reports the player's best chain values with a signature, and each reply is used in two
 * stages. local_shards_earnt resets the tap packetiser at once, while the shard totals and
 * personalised text wait for CheckForNewMetaData, which copies a reply at most once. For an
 * unregistered player, BuildRequest adds no fields and returns false.
 */
using System;
using System.Text;
using UnityEngine;

namespace CubeData
{
    /// <summary>
    /// Polls the player's own meta data (get_device_meta), reporting the player's chains with
    /// each request.
    /// </summary>
    public class DeviceMetaDataDownloader : ParameterDownloaderBase
    {
        private bool m_newData;

        public event GetChainInfoDelegate GetChainInfo;

        public DeviceMetaDataDownloader(CubeManager cubeManager)
            : base(cubeManager, "DEVICE_META_DOWNLOADER", NetworkAccess.Api.DeviceMetaGet, "get_device_meta")
        {
        }

        /// <summary>
        /// Sends both chain values and a signature of "max,sinceLast" under the meta key.
        /// </summary>
        protected override bool BuildRequest(WWWForm form)
        {
            if (!Manager.RegisteredPlayer())
            {
                return false;
            }
            int maxChain = 0;
            int maxChainSinceLast = 0;
            // With no handler both values stay 0; with several handlers, the out values come from
            // the last one called.
            if (GetChainInfo != null)
            {
                GetChainInfo(out maxChain, out maxChainSinceLast);
            }
            // The signed text is ASCII, so 12 and 3 give "12,3". The signature bytes go out as
            // lowercase hex without dashes, turning BitConverter's "AB-01" into "ab01".
            byte[] signed = Encoding.ASCII.GetBytes(maxChain + "," + maxChainSinceLast);
            byte[] signature = Manager.Facebook.CalculateMetaSignature(signed, signed.Length);
            form.AddField("maxShardsInChain", maxChain);
            form.AddField("maxShardsInChainSinceDownload", maxChainSinceLast);
            form.AddField("sig", BitConverter.ToString(signature).ToLower().Replace("-", string.Empty));
            return true;
        }

        protected override void ProcessResponse(NetworkAccess.ServerResponse response)
        {
            m_responseParameters = response.Parameters;
            m_newData = true;
            // Applied on arrival, unlike the fields read in CheckForNewMetaData.
            long localShards = 0;
            if (ExtractInt64Parameter("local_shards_earnt", ref localShards))
            {
                Manager.TapPacketiser.ResetLocalShardsEarnt(localShards);
            }
        }

        public bool CheckForNewMetaData(ref CubeLayerMetaData metaData)
        {
            if (!m_newData)
            {
                return false;
            }
            // Cleared first, so each reply is copied into metaData at most once.
            m_newData = false;
            string text = string.Empty;
            ExtractInt64Parameter("net_shards", ref metaData.NetShards);
            ExtractInt64Parameter("rd_earnt_shards", ref metaData.RegisteredDeviceEarntShards);
            if (ExtractStringParameter("personalised_text", ref text))
            {
                metaData.PersonalisedText = DecodeHtmlChars(text);
            }
            return true;
        }
    }
}
