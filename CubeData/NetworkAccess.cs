/*
 * Sends form posts to per-API server scripts and turns each reply into a header table plus a
 * trailing binary payload. A static manifest, loaded by SetApiManifest, maps each Api value to a
 * protocol, domain, path prefix and credential mode. GetApi serves the two Facebook Apis from
 * fixed entries and every other Api from that table, so the manifest must be loaded before GetWWW
 * or GetUrl is used for them. GetWWW adds credentials, builds the URL and counts uploaded bytes.
 * Once the operation is done, SafeExtractResponse checks it, counts downloaded bytes, parses the
 * JSON header and returns a ServerResponse or throws. Byte totals and the per-category network
 * switch persist in PlayerPrefs.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using Ionic.Zlib;
using UnityEngine;
using System.Collections;
using System.Collections.Generic;

namespace CubeData
{
    public abstract class NetworkAccess
    {
        public static readonly int CURIOSITY_ERROR_SERVER_AHEAD_OF_CLIENT = 100001;
        public static readonly int CURIOSITY_ERROR_MYSQL = 100002;
        public static readonly int CURIOSITY_ERROR_REPLAY_DETECTED = 402;
        public static readonly int CURIOSITY_ERROR_AUTHENTICATION_FAILED = 401;

        /// <summary>
        /// Endpoint groups. Every value except FacebookRegistration and FacebookTest must appear in
        /// the manifest given to SetApiManifest, and those two cannot be named there because
        /// ParseApi has no token for them.
        /// </summary>
        public enum Api
        {
            FacebookRegistration,
            FacebookTest,
            AssetDownloader,
            Shop,
            ItemGet,
            VerifyPurchase,
            TapUpload,
            LOD0,
            LOD2,
            LOD4,
            CubeMetaGet,
            DeviceMetaGet,
            RemoteNotificationTokenUpload
        }

        /// <summary>
        /// Thrown by ParseApi for an unknown manifest token and by GetApi for an Api the manifest
        /// did not define.
        /// </summary>
        public class ApiInvalidException : Exception
        {
            public ApiInvalidException(string msg)
                : base(msg)
            {
            }
        }

        public class Bandwidth
        {
            static private bool m_LowBandwidthMode = false;

            private int m_timeOfLastUpdate;

            private int m_Available = 0x8000; //32K
            public int Rate = 0x400; //1k
            public int Limit = 0xC800; //50k

            private int m_WiFiAllowance = 0x1400;//5k
            private int m_WiFiMaxBurst = 0x40000;//256k

            /// <summary>
            /// Records the creation time in whole seconds, truncating Time.time.
            /// </summary>
            public Bandwidth()
            {
                m_timeOfLastUpdate = (int)Time.time;
            }

            public bool Permission(int byteCount)
            {
                return true;
            }

            /// <summary>
            /// Subtracts with no lower bound, so m_Available can go negative after large transfers.
            /// </summary>
            public void Used(int byteCount)
            {
                m_Available -= byteCount;
            }
        }

        /// <summary>
        /// One manifest entry: URL scheme, host (empty means use Manager.ServerURL), path prefix
        /// and credential mode. The modes "unreg" and "reg" select which login fields GetWWW adds.
        /// </summary>
        private class ApiData
        {
            public string protocol;
            public string domain;
            public string prefix;
            public string registered;

            public ApiData(string pro, string dom, string pre, string reg)
            {
                protocol = pro;
                domain = dom;
                prefix = pre;
                registered = reg;
            }
        }

        /// <summary>
        /// Raised for transport failures, unreadable headers, or headers that are neither error nor
        /// success. ErrorCode stays -1 unless a code is passed in.
        /// </summary>
        protected class BadServerResponseException : Exception
        {
            private int m_errorCode = -1;

            public BadServerResponseException(string message)
                : base(message)
            {
            }

            public BadServerResponseException(int errorCode, string message)
                : base(message)
            {
                m_errorCode = errorCode;
            }

            public int ErrorCode
            {
                get
                {
                    return m_errorCode;
                }
            }
        }
        protected class HandledBadServerResponseException : Exception
        {
            private int m_errorCode = -1;

            public HandledBadServerResponseException(string message)
                : base(message)
            {
            }
        }

        /// <summary>
        /// Raised when the server's header itself reports an error, carrying the header's id as
        /// ErrorCode.
        /// </summary>
        protected class ServerSpecifiedError : BadServerResponseException
        {
            public ServerSpecifiedError(int errorCode, string message)
                : base(errorCode, message)
            {
            }
        }

        /// <summary>
        /// Parameters is the "success" object of the JSON header, and Data is the whole received
        /// buffer, with the binary payload starting at DataOffset.
        /// </summary>
        public struct ServerResponse
        {
            public Hashtable Parameters;
            public Byte[] Data;
            public int DataOffset;

            public ServerResponse(Hashtable parameters, Byte[] data, int dataOffset)
            {
                Parameters = parameters;
                Data = data;
                DataOffset = dataOffset;
            }

            /// <summary>
            /// Counts the bytes after the JSON header; for example, 100 received bytes with the
            /// header ending at 40 give 60.
            /// </summary>
            public int PayloadLength
            {
                get
                {
                    return (Data.Length - DataOffset);
                }
            }

            /// <summary>
            /// Returns false when the key is missing, its value is null, or its text does not
            /// parse, and value is 0 in every one of these cases. Numbers and numeric strings both
            /// work because the value goes through ToString.
            /// </summary>
            public bool TryGetInt32(string param, out int value)
            {
                value = 0;
                if (!Parameters.ContainsKey(param))
                {
                    return false;
                }
                object obj = Parameters[param];
                if (obj == null)
                {
                    return false;
                }
                return Int32.TryParse(obj.ToString(), out value);
            }

            /// <summary>
            /// Same rules as TryGetInt32, for 64-bit values.
            /// </summary>
            public bool TryGetInt64(string param, out Int64 value)
            {
                value = 0;
                if (!Parameters.ContainsKey(param))
                {
                    return false;
                }
                object obj = Parameters[param];
                if (obj == null)
                {
                    return false;
                }
                return Int64.TryParse(obj.ToString(), out value);
            }

            /// <summary>
            /// Any non-null value succeeds, so a numeric 5 yields "5". A missing or null value
            /// leaves String.Empty and returns false.
            /// </summary>
            public bool TryGetString(string param, out string value)
            {
                value = String.Empty;
                if (!Parameters.ContainsKey(param))
                {
                    return false;
                }
                object obj = Parameters[param];
                if (obj == null)
                {
                    return false;
                }
                value = obj.ToString();
                return true;
            }


        }

        private string m_networkCategory;

        private CubeManager m_cubeManager;
        /// <summary>
        /// Defaults to enabled when no preference has been saved for this category.
        /// </summary>
        private bool m_networkEnabledCache = true;

        public NetworkAccess(CubeManager cubeManager, string networkCategory)
        {
            m_cubeManager = cubeManager;
            m_networkCategory = networkCategory;


            // check for an existing network enabled preference
            if (PlayerPrefs.HasKey(PlayerPrefsKey))
            {
                // Any stored value above zero counts as enabled, matching the 1/0 written by the
                // NetworkEnabled setter.
                m_networkEnabledCache = (PlayerPrefs.GetInt(PlayerPrefsKey) > 0);
            }
        }

        /// <summary>
        /// Adds to a lifetime total kept in PlayerPrefs under one key shared by every category; the
        /// total is a 32-bit int that is read and rewritten on each call.
        /// </summary>
        protected void AddDownloadBytes(int byteCount, string from = null)
        {
            string downloadKey = "bytes_downloaded";

            int bytesDownloaded = 0;
            if (PlayerPrefs.HasKey(downloadKey))
            {
                bytesDownloaded = PlayerPrefs.GetInt(downloadKey);
            }
            bytesDownloaded += byteCount;
            PlayerPrefs.SetInt(downloadKey, bytesDownloaded);
        }

        /// <summary>
        /// Same running total as AddDownloadBytes, for bytes sent; GetWWW calls it with the form
        /// size when an operation is created.
        /// </summary>
        protected void AddUploadBytes(int byteCount)
        {
            string uploadKey = "bytes_uploaded";
            int bytesUploaded = 0;
            if (PlayerPrefs.HasKey(uploadKey))
            {
                bytesUploaded = PlayerPrefs.GetInt(uploadKey);
            }
            bytesUploaded += byteCount;
            PlayerPrefs.SetInt(uploadKey, bytesUploaded);
        }

        protected CubeManager Manager
        {
            get
            {
                return m_cubeManager;
            }
        }

        /// <summary>
        /// Static, so every NetworkAccess subclass shares these two budgets.
        /// </summary>
        public static Bandwidth m_UploadBandwidth = new NetworkAccess.Bandwidth();
        public static Bandwidth m_DownloadBandwidth = new NetworkAccess.Bandwidth();
        
        public static readonly int HMAC_BYTE_LENGTH = 12;
        /// <summary>
        /// Filled only by SetApiManifest and shared by all instances.
        /// </summary>
        private static Dictionary<NetworkAccess.Api, NetworkAccess.ApiData> m_APIs = new Dictionary<NetworkAccess.Api, NetworkAccess.ApiData>();
        private static NetworkAccess.ApiData m_FacebookRegistration = new NetworkAccess.ApiData("https", string.Empty, "unregistered", "unreg");
        private static NetworkAccess.ApiData m_FacebookTest = new NetworkAccess.ApiData("https", string.Empty, "registered_account", "reg");

        /// <summary>
        /// Case-insensitive mapping from manifest token to Api; for example, "LOD2" and "lod2" both
        /// give Api.LOD2. Any other token, including an empty one, throws ApiInvalidException.
        /// </summary>
        private static Api ParseApi(string apiString)
        {
            if (String.Compare(apiString, "asset", true) == 0)
            {
                return Api.AssetDownloader;
            }
            else if (String.Compare(apiString, "itemget", true) == 0)
            {
                return Api.ItemGet;
            }
            else if (String.Compare(apiString, "verifypurchase", true) == 0)
            {
                return Api.VerifyPurchase;
            }
            else if (String.Compare(apiString, "shop", true) == 0)
            {
                return Api.Shop;
            }
            else if (String.Compare(apiString, "upload", true) == 0)
            {
                return Api.TapUpload;
            }
            else if (String.Compare(apiString, "lod0", true) == 0)
            {
                return Api.LOD0;
            }
            else if (String.Compare(apiString, "lod2", true) == 0)
            {
                return Api.LOD2;
            }
            else if (String.Compare(apiString, "lod4", true) == 0)
            {
                return Api.LOD4;
            }
            else if (String.Compare(apiString, "cubemeta", true) == 0)
            {
                return Api.CubeMetaGet;
            }
            else if (String.Compare(apiString, "devicemeta", true) == 0)
            {
                return Api.DeviceMetaGet;
            }
            else if (String.Compare(apiString, "remotenotificationtokenupload", true) == 0)
            {
                return Api.RemoteNotificationTokenUpload;
            }
            else
            {
                throw new ApiInvalidException("Token " + apiString + " is not a valid API name");
            }
        }

        /// <summary>
        /// Clears the table first, so a throw partway through leaves only the entries parsed before
        /// the bad descriptor. Each '&amp;'-separated descriptor must have exactly five ':' tokens,
        /// name:protocol:domain:prefix:mode. For example, "lod0:https::cube:reg" maps LOD0 to
        /// https, an empty domain, prefix cube and mode reg. A repeated name keeps its last entry.
        /// </summary>
        public static void SetApiManifest(string manifestDescriptor)
        {
            m_APIs.Clear();
            //split manifest into ampersand delimited API descriptors
            string[] manifestApis = manifestDescriptor.Split('&');
            foreach (string apiDescriptor in manifestApis)
            {
                //split API descriptor into colon delimited tokens
                string[] apiTokens = apiDescriptor.Split(':');
                if (apiTokens.Length != 5)
                {
                    throw new System.Exception("Unable to parse ApiManifest (" + manifestDescriptor + "). Expected 5 tokens per APIDESC.");
                }

                NetworkAccess.Api api = ParseApi(apiTokens[0]);
                string protocol = apiTokens[1];
                string domain = apiTokens[2];
                string prefix = apiTokens[3];
                string registered = apiTokens[4];

                m_APIs[api] = new NetworkAccess.ApiData(protocol, domain, prefix, registered);
            }

            //assert we have entries (even if undefined) for every Api type
            foreach (NetworkAccess.Api api in Enum.GetValues(typeof(NetworkAccess.Api)))
            {
                GetApi(api); //will throw if not defined
            }
        }

        private static NetworkAccess.ApiData GetApi(NetworkAccess.Api api)
        {
            if (api == Api.FacebookRegistration)
            {
                return m_FacebookRegistration;
            }
            else if (api == Api.FacebookTest)
            {
                return m_FacebookTest;
            }
            else
            {
                if (!m_APIs.ContainsKey(api))
                {
                    throw new ApiInvalidException("Api " + api + " has not been configured!");
                }
                return m_APIs[api];

            }
        }

        /// <summary>
        /// The credential mode decides the login fields: "unreg" adds a fixed account, "reg" adds
        /// the player's Facebook ID and authorisation password, and any other mode adds none. The
        /// fields are added before the NetworkOperation is built, so they are in the form it
        /// receives and in the PostDataLength counted below.
        /// </summary>
        protected NetworkOperation GetWWW(Api api, string scriptName, WWWForm form)
        {
            ApiData data = GetApi(api);
            if (data.registered == "unreg")
            {
                form.AddField("username", "evteto");
                form.AddField("password", "YOUR_API_PASSWORD");
            }
            else if (data.registered == "reg")
            {
                form.AddField("username", Manager.Facebook.ID.ToString());
                form.AddField("password", Manager.Facebook.AuthorisationPassword);
            }
            string url = GetUrl(api, scriptName);
            NetworkOperation operation = new NetworkOperation(url, form);
            // Upload bytes are counted when the operation is created, not when it completes or
            // succeeds.
            AddUploadBytes(operation.PostDataLength);
            return operation;
        }

        public string GetUrl(Api api, string scriptName)
        {
            return GetApiUrl(api) + scriptName + ".php";
        }

        public string GetApiUrl(Api api)
        {
            ApiData data = GetApi(api);
            if (string.IsNullOrEmpty(data.domain))
            {
                return string.Format("{0}://{1}/{2}/", data.protocol, Manager.ServerURL, data.prefix);
            }
            else
            {
                return string.Format("{0}://{1}/{2}/", data.protocol, data.domain, data.prefix);
            }
        }

        /// <summary>
        /// Returns null instead of throwing on any failure, so callers must check the result. On
        /// iPhone the buffer is inflated in one call sized by expectedOutputSize; elsewhere the
        /// stream is copied into a growing MemoryStream and expectedOutputSize is not used.
        /// </summary>
        public static byte[] Decompress(byte[] compressed, int index, int count, int expectedOutputSize)
        {
            byte[] decompressedResponse;
            try
            {
                if (Application.platform == RuntimePlatform.IPhonePlayer)
                {
                    decompressedResponse = GZipStream.UncompressBufferPartial(compressed, index, count, expectedOutputSize);
                }
                else
                {
                    var br = new System.IO.MemoryStream();
                    // Reads only compressed[index .. index+count), so a payload can be inflated in
                    // place from inside a larger buffer, for example ServerResponse.Data starting
                    // at DataOffset.
                    using (var decompressor = new GZipStream(new System.IO.MemoryStream(compressed, index, count), Ionic.Zlib.CompressionMode.Decompress))
                    {
                        decompressor.CopyTo(br);
                    }
                    decompressedResponse = br.ToArray();
                }
            }
            catch (Exception)
            {
                decompressedResponse = null;
            }

            return decompressedResponse;
        }

        /// <summary>
        /// Gzip-compresses raw[index .. index+count) and returns null on any failure.
        /// </summary>
        public static byte[] Compress(byte[] raw, int index, int count)
        {
            byte[] compressedBytes;
            try
            {
                var ms = new System.IO.MemoryStream(raw, index, count);
                var compressedStream = new System.IO.MemoryStream();
                using (var compressor = new GZipStream(compressedStream, Ionic.Zlib.CompressionMode.Compress))
                {
                    ms.CopyTo(compressor);
                }
                // ToArray runs after the compressor is disposed, so the gzip trailer written on
                // close is included.
                compressedBytes = compressedStream.ToArray();
            }
            catch (Exception)
            {
                compressedBytes = null;
            }

            return compressedBytes;
        }

        /// <summary>
        /// Must be called only once the operation is done. The checks run in this order: not done,
        /// transport error, unparsable header, server error, missing success. The reply must begin
        /// with a JSON object holding exactly one key, "error" or "success"; any bytes after that
        /// object are kept as binary payload.
        /// </summary>
        protected ServerResponse SafeExtractResponse(NetworkOperation response)
{
		    if (!response.IsDone)
		    {
		        throw new BadServerResponseException(m_networkCategory+": WWW response not ready yet!");
		    }

		    int transportError = 0;
		    string errorString = string.Empty;
		    if (response.HasError(ref transportError, ref errorString))
		    {
		        throw new BadServerResponseException(transportError, m_networkCategory+": "+response.ServerURL+" transport error ("+errorString+")");
		    }

		    Byte[] receivedBytes = response.ResponseData;
		    // Downloaded bytes are counted before parsing, so replies that then fail to parse are
		    // still tallied.
		    AddDownloadBytes(receivedBytes.Length, m_networkCategory);

		    string debugString = Encoding.UTF8.GetString(receivedBytes);


		    int endOfJsonIndex = 0;
		    // endOfJsonIndex is passed by ref and becomes the result's DataOffset, marking where
		    // the payload after the header begins.
		    var parsedResponse = MiniJSON.jsonDecode(receivedBytes, ref endOfJsonIndex) as Hashtable;

		    // An object with extra keys, such as both error and success, is rejected here.
		    if ((parsedResponse == null) || (parsedResponse.Count != 1))
		    {
		        throw new BadServerResponseException(m_networkCategory + ": " + response.ServerURL + " unable to extract JSON header (" + receivedBytes.Length + " bytes) - " + debugString);
		    }

		    if (parsedResponse.ContainsKey("error"))
		    {
		        var error = parsedResponse["error"] as Hashtable;
		        // errorCode stays -1 when id is absent, but becomes 0 when id is present and not
		        // an integer, because TryParse zeroes its output on failure.
		        int errorCode = -1;
		        string message = "undefined";
		        string trace = "undefined";
		        if (error.ContainsKey("id"))
		        {
		            int.TryParse(error["id"].ToString(), out errorCode);
		        }
		        if (error.ContainsKey("message"))
		        {
		            message = error["message"].ToString();
		        }
		        if (error.ContainsKey("trace"))
		        {
		            trace = error["trace"].ToString();
		        }

		        throw new ServerSpecifiedError(errorCode, m_networkCategory + ": " + response.ServerURL + " TRACE(" + trace + "): EID(" + errorCode + ") " + message);
		    }

		    if (!parsedResponse.ContainsKey("success"))
		    {
		        throw new BadServerResponseException(m_networkCategory+": "+response.ServerURL+" Expected response to be either error or success:" );
		    }

		    // A success value that is not an object, such as null or a plain value, becomes an
		    // empty table, so ServerResponse lookups simply return false.
		    var success = parsedResponse["success"] as Hashtable;
		    if (success == null)
		    {
		        success = new Hashtable();
		    }

		    return new ServerResponse(success, receivedBytes, endOfJsonIndex);
}

        #region Network Enabled

        /// <summary>
        /// Writes to PlayerPrefs at once so the choice survives restarts; reads come from the cache
        /// loaded in the constructor.
        /// </summary>
        public bool NetworkEnabled
        {
            get
            {
                return m_networkEnabledCache;
            }
            set
            {
                PlayerPrefs.SetInt(PlayerPrefsKey, value ? 1 : 0);
                m_networkEnabledCache = value;
            }
        }

        /// <summary>
        /// Per-category key; for example, category PLAYERCOUNTDOWNLOADER gives
        /// CUBE_DATA_PLAYERCOUNTDOWNLOADER_NETWORK_ENABLED.
        /// </summary>
        private string PlayerPrefsKey
        {
            get
            {
                return "CUBE_DATA_" + m_networkCategory + "_NETWORK_ENABLED";
            }
        }
        #endregion



    }
}
