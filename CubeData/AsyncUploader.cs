/*
 * Sends queued update packets one at a time. About once a second, when idle, synced, registered
 * and allowed by upload bandwidth, it peeks the head packet, signs it through the manager and
 * posts it. The packet leaves the queue only once the server accepts it or reports a replay, so
 * any other failure resends the same packet on a later tick.
 */
using UnityEngine;
using System;

namespace CubeData
{
    public class AsyncUploader : NetworkAccess {
        NetworkOperation m_www;
        
        bool m_responsePending;
        DateTime m_LastServeTime;

        /// <summary>
        /// Packet being sent; it stays at the head of UpdateCache until Update dequeues it by its
        /// Data.
        /// </summary>
        SequencedPacket? m_peekedPacketPending;

        public AsyncUploader(CubeManager manager) : base(manager, "UPLOADER") {
            m_LastServeTime = DateTime.UtcNow;
        }

        void AsyncProcessList() {
            if (!Manager.UpdateCache.IsSynced) {
                return;
            }

            if (!Manager.RegisteredAndActive || !NetworkEnabled) {
                return;
            }

            m_peekedPacketPending = Manager.UpdateCache.PeekDequeuePacket();
            if (!m_peekedPacketPending.HasValue) {
                return;
            }

            // Permission is checked against the unsigned packet size, while Used below is charged
            // with the signed size.
            if (!m_UploadBandwidth.Permission(m_peekedPacketPending.Value.Data.Length))
                return;

            byte[] signedData = Manager.Facebook.SignUploadPayload(m_peekedPacketPending.Value);
            WWWForm form = new WWWForm();
            form.AddBinaryData("payload", signedData);

            if (m_www != null) {
                m_www.Dispose();
                m_www = null;
            }
            m_www = GetWWW(Api.TapUpload, "serv", form);
            m_responsePending = true;
            m_UploadBandwidth.Used(signedData.Length);
        }

        public void Update() {
            if (m_responsePending) {
                if (m_www.IsDone) {
                    try {
                        var response = SafeExtractResponse(m_www);
                        Manager.UpdateCache.DequeuePacket(m_peekedPacketPending.Value.Data);
                        m_peekedPacketPending = null;
                    }
                    catch (BadServerResponseException ex) {
                        // A replay error means the server already has this packet, so it is
                        // dropped as on success.
                        if (ex.ErrorCode == CURIOSITY_ERROR_REPLAY_DETECTED) {
                            Manager.UpdateCache.DequeuePacket(m_peekedPacketPending.Value.Data);
                            m_peekedPacketPending = null;
                        }
                    }
                    finally {
                        m_responsePending = false;
                        m_www.Dispose();
                        m_www = null;
                    }
                }
            }
            else {
                //We're NOT waiting on a response. Should we start waiting on one?
                TimeSpan gap = DateTime.UtcNow.Subtract(m_LastServeTime);
                // The one-second gap counts from the last attempt, whether or not that attempt
                // sent anything.
                if (gap.TotalSeconds >= 1) {
                    m_LastServeTime = DateTime.UtcNow;
                    AsyncProcessList();
                }
            }
        }
    }
}
